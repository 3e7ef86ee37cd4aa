// The host's commands (see README): the player's keys, pad, hands and feet, the passing of time, the
// level and the room, and what a player could see: the status lines and the screen as an SVG picture.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using PersonalGamepad;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Host {
	/// <summary>
	/// Runs a scripted game session from text commands and reports what a player would see. The
	/// constructor starts a fresh game: it loads the Boot scene, releases all keys, hosts with no
	/// other players, zeroes the clocks, sets the config path under the given root, builds the game
	/// and a level, and loads the two host plug-ins plus any given ones. Run drops anything after
	/// '#', splits the command word from its argument and dispatches it, turning ArgumentException
	/// and FormatException into an "error:" line. "click" needs a frame already drawn, because it
	/// aims at the centre of the last matching button in GUI.LastFrame, and "wait" steps 60 frames
	/// per second of its argument. Status and Svg read the live objects and the last frame's
	/// recorded draws, and the HUD line works out bar fill from where the yellow textures lie
	/// inside the dark slot textures.
	/// </summary>
	public sealed class Commands {
		/// <summary>A new game: the level under <paramref name="root"/>'s BepInEx/config, with HostRoleSelector, HostCharger and any other plug-ins given.</summary>
		public Commands(string root = ".", params Type[] plugins) {
			SceneManager.LoadScene("Boot", true);
			ButtonControl.ReleaseAll(); PhotonNetwork.Host(0);
			Time.time = Time.unscaledTime = 0f; Time.frameCount = 0;
			Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
			Level.BuildGame(); Level.Load("Level");
			Chainloader.Load(new[] { typeof(HostCharger.Plugin), typeof(HostRoleSeries.RoleMenu) }.Concat(plugins));
		}

		public void Run(string line) {
			line = line.Split('#')[0].Trim();
			if (line.Length == 0) return;
			string[] words = line.Split(' ', 2);
			string name = words.Length > 1 ? words[1].Trim() : "";
			try {
				switch (words[0]) {
					case "press": case "release": UnityInput.Current[Enum.Parse<KeyCode>(name)].physical = words[0] == "press"; break;
					case "pad": case "unpad": Gamepad.current[Enum.Parse<PadButton>(name).ToString()].physical = words[0] == "pad"; break;
					case "grab":
						PhysGrabObject target = Find(name).transform.GetComponentInParent<PhysGrabObject>() ?? throw new ArgumentException(name + " cannot be grabbed");
						Console.WriteLine((PhysGrabber.instance.Grab(target) ? "grabbed " : "grab refused: ") + name); break;
					case "drop": PhysGrabber.instance.Release(); break;
					case "goto": Goto(Find(name).transform); break;
					case "click":
						GUI.Draw button = GUI.LastFrame.LastOrDefault(d => d.Kind == "button" && d.Text == name) ?? throw new ArgumentException("no button " + name);
						GUI.Click = (button.Rect.x + button.Rect.width / 2f, button.Rect.y + button.Rect.height / 2f); break;
					case "wait": for (int frames = Mathf.RoundToInt(float.Parse(name) * 60f); frames > 0; frames--) Engine.Frame(); break;
					case "stage": Level.Load("Level"); break;
					case "shop": Level.Load("Shop"); break;
					case "menu": RunManager.instance.ResetProgress(); Level.Load("Main Menu"); break;
					case "multiplayer": PhotonNetwork.Host(int.Parse(name)); break;
					case "status": foreach (string status in Status()) Console.WriteLine(status); break;
					case "screen": File.WriteAllText(name, Svg()); Console.WriteLine("wrote " + name); break;
					default: Console.WriteLine("unknown command: " + words[0]); break;
				}
			} catch (Exception e) when (e is ArgumentException or FormatException) { Console.WriteLine("error: " + e.Message); }
		}

		static GameObject Find(string name) =>
			Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name)?.gameObject ?? throw new ArgumentException("no object " + name);

		/// <summary>Inside a charging station's area; before any other object, facing it, 1.5 m away.</summary>
		static void Goto(Transform target) {
			Transform player = PlayerController.instance.transform;
			if (target.GetComponent<ChargingStation>() is { } station) {
				player.position = Vector3.Scale(station.chargeArea.position, new Vector3(1f, 0f, 1f)) + Vector3.up * station.transform.position.y;
				return;
			}
			Vector3 toward = target.position - player.position; toward.y = 0f;
			if (toward.sqrMagnitude < 1e-4f) toward = player.forward;
			player.rotation = Quaternion.LookRotation(toward);
			player.position = new Vector3(target.position.x, player.position.y, target.position.z) - toward.normalized * 1.5f;
		}

		static string YesNo(bool value) => value ? "yes" : "no";

		/// <summary>A line per thing a player could see.</summary>
		public static IEnumerable<string> Status() {
			PlayerController controller = PlayerController.instance; PlayerAvatar avatar = PlayerAvatar.instance; PhysGrabber grabber = PhysGrabber.instance;
			yield return $"player: at {controller.transform.position}, speed {controller.rb.linearVelocity.magnitude:F2} (MoveSpeed {controller.MoveSpeed:F2}), tumbling {YesNo(avatar.isTumbling)}";
			yield return "held: " + (grabber.grabbed ? $"{grabber.grabbedPhysGrabObject.name}, turned {Quaternion.Angle(Quaternion.identity, grabber.grabbedPhysGrabObject.transform.rotation):F0} degrees" : "nothing");
			foreach (ItemBattery b in Object.FindObjectsOfType<ItemBattery>().Where(b => !b.transform.root.name.EndsWith("(Clone)"))) {
				string instance = b.GetComponent<ItemAttributes>()?.instanceName ?? "";
				yield return $"battery {b.name}: life {b.batteryLife:F1}%, bars {b.batteryLifeInt}/{b.batteryBars}, charging {YesNo(b.isCharging)}" +
					(StatsManager.instance.itemStatBattery.TryGetValue(instance, out int stat) ? $", stat {instance} = {stat}" : "");
			}
			foreach (ChargingStation s in Object.FindObjectsOfType<ChargingStation>())
				yield return $"station {s.name}: charge {s.chargeFloat * 100f:F1}%, total {s.chargeTotal}, crystals {s.chargeInt}, charging {YesNo(s.isCharging)}, segment {s.chargeSegmentCurrent}/{s.chargeSegments}";
			foreach (Enemy e in Object.FindObjectsOfType<Enemy>())
				yield return $"enemy {e.name}: health {e.health}, stunned {(e.StateStunned.stunTimer > 0f ? $"{e.StateStunned.stunTimer:F1} s" : "no")}, hurt by {(e.hurtBy ? e.hurtBy.name : "nobody")}";
			foreach (GameObject carrier in Object.FindObjectsOfType<Transform>().Where(t => !t.parent && t.name.EndsWith("(Clone)")).Select(t => t.gameObject)) {
				string line = $"carrier {carrier.name}: at {carrier.transform.position}, scale {carrier.transform.localScale.x}";
				if (carrier.GetComponent<ItemDrone>() is { } drone) {
					Vector3[] points = drone.lineBetweenTwoPoints.transform.Find("Line").GetComponent<LineRenderer>().positions;
					line += $", toggle {YesNo(carrier.GetComponent<ItemToggle>().toggleState)}, hit point {drone.rayHitPosition}, magnet {YesNo(drone.magnetActive)}, state {drone.currentState}, line " +
						(points.Length == 2 ? $"{points[0]} -> {points[1]}" : "not drawn");
				}
				if (carrier.GetComponent<ItemGunLaser>() is { } laser)
					line += $", state {laser.stateCurrent}, beam {(laser.semiLaser.hurtColliderRotation.GetComponentInChildren<HurtCollider>() ? "on" : "off")}, hitbox world scale {laser.semiLaser.hurtColliderRotation.lossyScale}";
				yield return line;
			}
			ParticleSystem[] sparks = Object.FindObjectsOfType<ParticleSystem>().Where(p => p.isPlaying).ToArray();
			yield return "sparks: " + (sparks.Length == 0 ? "none" : string.Join(", ", sparks.Select(p => $"{p.name} at {p.transform.position}")));
			yield return "eyes: " + (avatar.playerHealth.overrideEyeActive ? avatar.playerHealth.overrideEyeState.ToString() : "normal");
			yield return "investigate: " + (EnemyDirector.instance.investigatePoint?.ToString() ?? "none");
			yield return Hud();
		}

		static readonly Color Slot = new Color(0.22f, 0.19f, 0.05f, 1f), Yellow = new Color(1f, 0.88f, 0.18f, 1f);

		static bool Inside(Rect inner, Rect outer) =>
			inner.x >= outer.x - 0.01f && inner.y >= outer.y - 0.01f && inner.x + inner.width <= outer.x + outer.width + 0.01f && inner.y + inner.height <= outer.y + outer.height + 0.01f;

		/// <summary>The HUD as the screen shows it: how much yellow stands in the dark slots of its bars, and its label.</summary>
		static string Hud() {
			List<GUI.Draw> drawn = GUI.LastFrame, slots = drawn.Where(d => d.Kind == "texture" && d.Color.Equals(Slot)).ToList();
			if (slots.Count == 0) return "hud: none";
			double energy = 0d, laser = 0d; int full = 0, segments = 0;
			foreach (GUI.Draw slot in slots) {
				bool upright = slot.Rect.height > slot.Rect.width; if (upright) segments++;
				foreach (GUI.Draw fill in drawn.Where(d => d.Kind == "texture" && d.Color.Equals(Yellow) && Inside(d.Rect, slot.Rect))) {
					if (!upright) { laser += fill.Rect.width / slot.Rect.width; continue; }
					energy += fill.Rect.height / slot.Rect.height;
					if (fill.Rect.height >= slot.Rect.height - 0.01f) full++;
				}
			}
			string labels = string.Join(" | ", drawn.Where(d => d.Kind == "label").Select(d => d.Text));
			return $"hud: {labels}, energy {energy:F3}, {full} of {segments} segments full, laser {laser * 100d:F0}%";
		}

		static string Hex(Color c) => $"#{(int)(c.r * 255f):x2}{(int)(c.g * 255f):x2}{(int)(c.b * 255f):x2}";

		/// <summary>The last frame's draws as an SVG picture of the 1920 × 1080 screen.</summary>
		static string Svg() {
			StringBuilder svg = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{Screen.width}\" height=\"{Screen.height}\">\n<rect width=\"100%\" height=\"100%\" fill=\"#39424d\"/>\n");
			foreach (GUI.Draw d in GUI.LastFrame) {
				Rect r = d.Rect;
				if (d.Kind != "label")
					svg.Append($"<rect x=\"{r.x:F1}\" y=\"{r.y:F1}\" width=\"{r.width:F1}\" height=\"{r.height:F1}\" fill=\"{(d.Kind == "texture" ? Hex(d.Color) : "#222222")}\" fill-opacity=\"{(d.Kind == "texture" ? d.Color.a : 0.85f):F2}\" stroke=\"{(d.Kind == "button" ? Hex(d.Color) : "none")}\"/>\n");
				if (string.IsNullOrEmpty(d.Text)) continue;
				float size = d.FontSize > 0 ? d.FontSize : 18f, y = r.y + size;
				int perLine = Math.Max(8, (int)(r.width / (size * 0.55f)));
				foreach (string row in Wrap(d.Text, perLine)) {
					svg.Append($"<text x=\"{r.x + 6f:F1}\" y=\"{(d.Kind == "button" ? r.y + r.height / 2f + 6f : y):F1}\" font-family=\"sans-serif\" font-size=\"{size:F0}\" fill=\"{(d.Kind == "label" ? Hex(d.Color) : "#ffffff")}\">{SecurityElement.Escape(row)}</text>\n");
					y += size * 1.25f;
				}
			}
			return svg.Append("</svg>\n").ToString();
		}

		static IEnumerable<string> Wrap(string text, int width) {
			string row = "";
			foreach (string word in text.Split(' ')) {
				if (row.Length > 0 && row.Length + word.Length + 1 > width) { yield return row; row = ""; }
				row += (row.Length > 0 ? " " : "") + word;
			}
			yield return row;
		}
	}
}
