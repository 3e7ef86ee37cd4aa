/*
 * Runs a host or single-player role called Charger. It registers the role with RoleMenu, and each
 * LateUpdate it checks that the world and controls are ready before reading a two-button chord
 * through ChargerInput. Holding the chord with a battery item in hand recharges that item through
 * a ChargeBeam that spends energy from the shared ChargerRules. Holding it with empty hands fires
 * an eye laser that spends laser charge instead. Harmony patches are applied only while the role
 * is selected in a ready level; they scale movement speed, let truck charging stations refill the
 * Charger's energy, and stun enemies hit by the player's tumble. Every static patch reaches this
 * instance's state through Current, and StopAll is the shared teardown that any failure falls back
 * to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using HostRoleSeries;
using PersonalGamepad;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HostCharger {
	/// <summary>
	/// The dependency attribute makes BepInEx load the role selector first, so RoleMenu is
	/// available by the time Start registers the role.
	/// </summary>
	[BepInPlugin(Id, "HostCharger", "0.2.6")]
	[BepInDependency("local.dramerex.hostroleselector", "1.0.0")]
	public sealed class Plugin : BaseUnityPlugin {
		/// <summary>
		/// Id is used as the plugin GUID, the Harmony instance id and the RoleMenu key, so changing
		/// it changes all three.
		/// </summary>
		public const string Id = "local.dramerex.hostcharger";
		/// <summary>
		/// Set in Awake and cleared in OnDestroy only while it still points at this instance;
		/// static patches and speed helpers read it and treat null as inactive.
		/// </summary>
		internal static Plugin Current;
		ConfigEntry<bool> modEnabled;
		ConfigEntry<KeyboardShortcut> chargeKey, laserKey;
		LaserCarrier laser;
		Harmony harmony;
		LevelGenerator stage;
		/// <summary>
		/// hudVisible gates OnGUI. lastSelected remembers whether the role was selected on the
		/// previous frame, so deselecting stops activity only once and the first selected frame can
		/// block input.
		/// </summary>
		bool hudVisible, lastSelected;
		/// <summary>
		/// Keeps RetireDragon, which LateUpdate calls every frame, from doing its work more than
		/// once.
		/// </summary>
		bool retiredDragon;
		/// <summary>
		/// The battery held when the current chord press started; charging continues only while
		/// that same battery stays in hand.
		/// </summary>
		ItemBattery pressedBattery;
		/// <summary>
		/// retryAt delays recreating the laser for 5 seconds after an exception. nextError limits
		/// error logging to one entry per 10 seconds and is shared by the main loop, station errors
		/// and zap errors.
		/// </summary>
		float retryAt, nextError;
		/// <summary>
		/// ownsChargingVisual is true only when this code switched the item's charging toggle on,
		/// so StopCharge switches off only what it switched on.
		/// </summary>
		bool charging, ownsChargingVisual;
		ItemBattery chargeTarget;
		/// <summary>
		/// Battery percent added to the item per unit of Charger energy spent, computed from
		/// droneBars in BeginCharge.
		/// </summary>
		double chargePercent;
		ChargeBeam chargeBeam;
		/// <summary>
		/// Cached bar count of the charge drone battery, read from the item dictionary on the first
		/// charge; below 1 means it has not been read yet.
		/// </summary>
		int droneBars;
		/// <summary>
		/// Station under a ChargeAreaCheck in stationCheckFrame; KeepTruckChargeRunning compares
		/// against both.
		/// </summary>
		ChargingStation stationChecking;
		/// <summary>
		/// Station refilled in stationRecoveredFrame; KeepStationSegmentConsistent and
		/// CanRechargeAt compare against both.
		/// </summary>
		ChargingStation stationRecovered;
		/// <summary>
		/// Time before which TickZapEffects will not try again to preload a zap effect after a
		/// failure.
		/// </summary>
		float zapPrepareRetry;
		const int EnergyEyePriority = -998;
		/// <summary>
		/// The eye override is renewed every frame with this 0.2 second lease, so the glow lapses
		/// shortly after renewal stops.
		/// </summary>
		const float EnergyEyeLease = 0.2f;
		float nextEnergyEyeSync;
		readonly ChargerRules rules = new ChargerRules();
		readonly ChargerInput input = new ChargerInput();
		/// <summary>
		/// The -1 values never match a real scene handle or frame count, so the first comparisons
		/// always differ.
		/// </summary>
		int sceneHandle = -1;
		int stationCheckFrame = -1;
		int stationRecoveredFrame = -1;
		/// <summary>
		/// Pool of zap effects; entries are reused when Available, and failed or finished entries
		/// are disposed and removed.
		/// </summary>
		readonly List<ProdzapEffect> zapEffects = new List<ProdzapEffect>();
		/// <summary>
		/// Renews the local yellow eye override while laser energy allows firing. In multiplayer it
		/// at most sends a sync every 2 seconds, and only when the health component reports the
		/// yellow override as the one currently active, so a stronger override is not overwritten
		/// remotely.
		/// </summary>
		void TickLaserChargeEyes() {
			if (!rules.CanFireLaser || !ChargedRoleActive()) return;
			PlayerAvatar avatar = PlayerAvatar.instance;
			PlayerHealth health = avatar.playerHealth;
			if (!health || !health.isActiveAndEnabled || health.isMenuAvatar) return;
			health.EyeMaterialOverride(PlayerHealth.EyeOverrideState.Yellow, EnergyEyeLease, EnergyEyePriority);
			if (!SemiFunc.IsMultiplayer() || Time.unscaledTime < nextEnergyEyeSync) return;
			nextEnergyEyeSync = Time.unscaledTime + 2f;
			if (Native.Get<bool>(health, "overrideEyeActive") &&
				Native.Get<PlayerHealth.EyeOverrideState>(health, "overrideEyeState") == PlayerHealth.EyeOverrideState.Yellow)
				avatar.photonView.RPC("EyeMaterialOverrideRPC", RpcTarget.Others,
					PlayerHealth.EyeOverrideState.Yellow, true);
		}
		/// <summary>
		/// Draws the energy HUD in a 1920-wide reference space scaled to the screen: a 20-segment
		/// main bar, a laser bar to its left and a status label above. GUI matrix, colours and
		/// depth are restored in finally even if drawing throws.
		/// </summary>
		void OnGUI() {
			if (!hudVisible) return;
			Matrix4x4 oldMatrix = GUI.matrix;
			Color oldColor = GUI.color, oldContentColor = GUI.contentColor;
			int oldDepth = GUI.depth;
			try {
				const float size = 210f, height = 62f;
				// At 1920x1080, scale is 1 and hudScale 0.7, so the 210x62 panel becomes 147x43.4
				// pixels; left = 1920 - 110 - 147 = 1663 and top = 1080 - 28 - 43.4 = 1008.6.
				float scale = Screen.width / 1920f, hudScale = scale * 0.7f;
				float left = Screen.width - 110f * scale - size * hudScale;
				float top = Screen.height - 28f * scale - height * hudScale;
				GUI.matrix = Matrix4x4.TRS(new Vector3(left, top, 0f), Quaternion.identity, Vector3.one * hudScale);
				GUI.contentColor = GUI.color = Color.white; GUI.depth = -100;
				Fill(new Rect(0f, 0f, size, height), new Color(0.06f, 0.06f, 0.06f, 0.9f));
				Fill(new Rect(0f, 0f, size, 4f), EnergyYellow);
				Fill(new Rect(0f, height - 4f, size, 4f), EnergyYellow);
				Fill(new Rect(0f, 4f, 4f, height - 8f), EnergyYellow);
				Fill(new Rect(size - 4f, 4f, 4f, height - 8f), EnergyYellow);
				const int segments = 20; const float step = 9.35f, width = 7.2f, barTop = 15f, segHeight = 32f;
				for (int s = 0; s < segments; s++) {
					Fill(new Rect(12f + s * step, barTop, width, segHeight), new Color(0.22f, 0.19f, 0.05f, 1f));
					// Each segment shows one unit of energy. With Energy 10.4, segments 0 to 9 are
					// full, segment 10 is 40% full and the rest are empty.
					float fill = Mathf.Clamp01((float)rules.Energy - s);
					// The fill is anchored at the segment bottom by moving its top down by the
					// unfilled share of segHeight.
					if (fill > 0f) Fill(new Rect(12f + s * step, barTop + segHeight * (1f - fill), width, segHeight * fill), EnergyYellow);
				}
				// Negative x places the laser box to the left of the main panel in the same scaled
				// space.
				Fill(new Rect(-123f, 31f, 105f, 31f), new Color(0.06f, 0.06f, 0.06f, 0.9f));
				Fill(new Rect(-123f, 31f, 105f, 2f), EnergyYellow);
				Fill(new Rect(-123f, 60f, 105f, 2f), EnergyYellow);
				Fill(new Rect(-123f, 33f, 2f, 27f), EnergyYellow);
				Fill(new Rect(-20f, 33f, 2f, 27f), EnergyYellow);
				Fill(new Rect(-116f, 38.5f, 91f, 16f), new Color(0.22f, 0.19f, 0.05f, 1f));
				// Laser charge is clamped to 0..1 and drawn as a share of the 91-unit-wide inner
				// bar.
				float laserFill = Mathf.Clamp01((float)rules.LaserCharge);
				if (laserFill > 0f) Fill(new Rect(-116f, 38.5f, 91f * laserFill, 16f), EnergyYellow);
				// The style is built lazily because GUI.skin can only be read inside OnGUI, then
				// reused every frame.
				if (labelStyle == null) {
					labelStyle = new GUIStyle(GUI.skin.label) {
						fontSize = 25, fontStyle = FontStyle.Bold,
						alignment = TextAnchor.LowerRight,
						clipping = TextClipping.Overflow,
						padding = new RectOffset(0, 0, 0, 0),
						richText = false, wordWrap = false
					};
				}
				labelStyle.normal.textColor = Color.white;
				// LASER takes precedence while the laser fires, then RECHARGE while an item is
				// charging, otherwise CHARGER.
				GUI.Label(new Rect(-70f, -48f, 280f, 38f),
					laser != null && laser.IsFiring ? "LASER" : charging ? "RECHARGE" : "CHARGER",
					labelStyle);
			} finally {
				GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.contentColor = oldContentColor;
				GUI.depth = oldDepth;
			}
		}
		/// <summary>
		/// Tints the built-in white texture with the given colour and restores GUI.color
		/// afterwards, so callers keep their own colour.
		/// </summary>
		static void Fill(Rect rect, Color color) {
			Color old = GUI.color; GUI.color = color;
			GUI.DrawTexture(rect, Texture2D.whiteTexture);
			GUI.color = old;
		}
		static readonly Color EnergyYellow = new Color(1f, 0.88f, 0.18f, 1f);
		ConfigEntry<PadButton> gamepadCharge, gamepadLaser;
		ConfigEntry<bool> suppressGamepadConflicts;
		GamepadControls gamepad;
		GUIStyle labelStyle;
		/// <summary>
		/// Reports to the rules whether the local player is really moving in the direction of their
		/// input this frame. Any tumbling, sliding, airborne, paused or input-locked state returns
		/// early, and then no recovery is applied for that frame.
		/// </summary>
		void TickMovementRecovery(bool controlsReady) {
			PlayerAvatar avatar = PlayerAvatar.instance;
			PlayerController controller = PlayerController.instance;
			if (!controlsReady || !avatar || !controller || !RunManager.instance ||
				Native.Get<bool>(RunManager.instance, "restarting") ||
				!Native.Get<bool>(avatar, "spawned") || Native.Get<bool>(avatar, "deadSet") ||
				Native.Get<bool>(avatar, "isDisabled") || Native.Get<bool>(avatar, "isTumbling") ||
				Time.deltaTime <= 0f || Time.timeScale <= 0f || !controller.CollisionController ||
				!controller.CollisionController.Grounded || controller.Sliding ||
				Native.Get<float>(controller, "MoveForceTimer") > 0f ||
				Native.Get<float>(controller, "InputDisableTimer") > 0f) return;
			Rigidbody body = controller.rb;
			if (!body || body.isKinematic || controller.InputDirection.sqrMagnitude <= .0001f) return;
			Vector3 velocity = body.linearVelocity;
			// Platform velocity is removed so that standing on a moving platform does not count as
			// walking.
			if (Native.Get<float>(controller, "platformVelocityTimer") > 0f)
				velocity -= Native.Get<Vector3>(controller, "platformVelocity");
			velocity.y = 0f;
			Vector3 intent = controller.transform.TransformDirection(controller.InputDirection);
			intent.y = 0f;
			// Moving needs a horizontal speed above 0.05 (squared 0.0025) and a speed component
			// along the intended direction above 0.05. Pushing into a wall gives a speed near
			// zero, so it does not count.
			bool moving = velocity.sqrMagnitude > .0025f && intent.sqrMagnitude > .0001f &&
				Vector3.Dot(velocity, intent.normalized) > .05f;
			rules.RecoverMovement(Time.deltaTime, moving, controller.sprinting, laser != null && laser.IsFiring);
		}
		/// <summary>
		/// Current is set before anything else so that patches and helpers can find the instance as
		/// soon as configuration is bound.
		/// </summary>
		void Awake() {
			Current = this;
			modEnabled = Config.Bind("General", "Enabled", true, "Enable Charger for host / single-player.");
			chargeKey = Config.Bind("Controls", "ChargeKey", new KeyboardShortcut(KeyCode.R), "Hold together with LaserKey: held item = recharge, empty hands = eye laser. Release either key to stop.");
			laserKey = Config.Bind("Controls", "LaserKey", new KeyboardShortcut(KeyCode.E), "Second key for both item recharge and eye laser; hold together with ChargeKey.");
			InitializeGamepad();
		}
		/// <summary>
		/// Registers the role with its description. The availability callback checks that the
		/// plugin is alive and enabled, and the deactivation callback stops all activity when the
		/// role is turned off.
		/// </summary>
		void Start() { RoleMenu.Register(Id, "Charger",
			"20 main energy capacity; starts at 10 memories (50%) and is carried between stages. Walking restores 0.03%/s; running 0.08%/s. No full-charge stat bonuses. Native yellow eyes glow while any laser energy remains. Below 50/30/10%: movement 90/70/50% (no movement modifier in shops). With full main energy, walking/running fills the separate laser bar at 2/5% per second. " +
			"Hold R + E: held item = recharge; empty hands = eye laser after 0.08s, up to 8 seconds per full laser bar. Truck recharge and tumble zap remain available.", 2,
			() => this && isActiveAndEnabled && modEnabled.Value, a => { if (!a) StopAll(); }); }
		/// <summary>
		/// Gamepad buttons default to None, which leaves only the keyboard chord. The two
		/// reservation hooks let GamepadControls hold back native actions while the chord is in
		/// use.
		/// </summary>
		void InitializeGamepad() {
			gamepadCharge = Config.Bind("Controls", "GamepadChargeButton", PadButton.None, "Native L1/LB modifier. Combine with GamepadLaserButton. None disables this gamepad binding; keyboard bindings remain available.");
			gamepadLaser = Config.Bind("Controls", "GamepadLaserButton", PadButton.None, "Native R1/RB modifier. Hold both modifiers to recharge an item or fire the eye laser.");
			suppressGamepadConflicts = Config.Bind("Controls", "SuppressConflictingGamepadActions", true,
				"Suppress native Tumble/Rotate from the same buttons while the Charger chord is held. Does not change saved game bindings. Press L1 before R1; R1 by itself retains native tumble.");
			gamepad = new GamepadControls(() => this && isActiveAndEnabled && modEnabled.Value &&
				WorldReady() && RoleMenu.IsSelected(Id) && ControlsReady());
			// Reserves the keyboard Tumble input only while the role is active and the charge key
			// is held, so pressing the chord does not also tumble.
			GamepadControls.KeyboardReservation = key => key == InputKey.Tumble && this && isActiveAndEnabled && modEnabled.Value && WorldReady() && RoleMenu.IsSelected(Id) && ControlsReady() &&
				gamepad.Held(chargeKey.Value, PadButton.None);
			// A pad button is suppressed only when suppression is enabled, both halves of the
			// chord are held, and the button is one of the two configured buttons and is
			// physically pressed.
			GamepadControls.Reservation = (key, button) => suppressGamepadConflicts.Value && gamepad.Held(chargeKey.Value, gamepadCharge.Value) &&
				gamepad.Held(laserKey.Value, gamepadLaser.Value) && ((button == gamepadCharge.Value && gamepad.PadHeld(button)) || (button == gamepadLaser.Value && gamepad.PadHeld(button)));
		}


		/// <summary>
		/// Turns off the other role plugin's instance if it is loaded and removes its role from the
		/// menu. The unregister runs whether or not that plugin was found.
		/// </summary>
		void RetireDragon() {
			if (retiredDragon) return;
			if (Chainloader.PluginInfos.TryGetValue("local.dramerex.hostdragonborn", out PluginInfo info) && info.Instance)
				info.Instance.enabled = false;
			RoleMenu.Unregister("local.dramerex.hostdragonborn"); retiredDragon = true;
		}

		/// <summary>
		/// True only in a generated, non-menu level where this client is master or single-player;
		/// the role never acts as a non-host client.
		/// </summary>
		bool WorldReady() {
			return GameManager.instance && RunManager.instance && !SemiFunc.MenuLevel() &&
				SemiFunc.IsMasterClientOrSingleplayer() && LevelGenerator.Instance && LevelGenerator.Instance.Generated;
		}
		/// <summary>
		/// False while any menu, chat, map tool or disabled or tumbling avatar state applies, and
		/// while an IMGUI control has keyboard focus (keyboardControl is 0 when none does).
		/// </summary>
		bool ControlsReady() {
			PlayerAvatar p = PlayerAvatar.instance;
			if (!p || !PlayerController.instance || !PhysGrabber.instance || !InputManager.instance ||
				RoleMenu.InputBlocked || !GameDirector.instance || GameDirector.instance.DisableInput ||
				GameDirector.instance.currentState != GameDirector.gameState.Main || Time.timeScale <= 0f ||
				!Native.Get<bool>(p, "spawned") || Native.Get<bool>(p, "deadSet") ||
				Native.Get<bool>(p, "isDisabled") || Native.Get<bool>(p, "isTumbling") ||
				Native.Get<float>(PlayerController.instance, "InputDisableTimer") > 0f)
				return false;
			if (MenuManager.instance &&
				Native.Get<MenuManager.MenuState>(MenuManager.instance, "currentMenuState") == MenuManager.MenuState.Open)
				return false;
			if (ChatManager.instance && Native.Get<bool>(ChatManager.instance, "chatActive")) return false;
			if (p.mapToolController && Native.Get<bool>(p.mapToolController, "Active")) return false;
			return GUIUtility.keyboardControl == 0;
		}
		/// <summary>
		/// Returns the ItemBattery on the grabbed object, or null when nothing is grabbed or the
		/// object has no battery.
		/// </summary>
		static ItemBattery HeldBattery() {
			PhysGrabber grabber = PhysGrabber.instance;
			PhysGrabObject held = grabber && grabber.grabbed ?
				Native.Get<PhysGrabObject>(grabber, "grabbedPhysGrabObject") : null;
			return held ? held.GetComponent<ItemBattery>() : null;
		}
		/// <summary>
		/// Beam rendering and zap effects run in Update, separate from the LateUpdate logic; any
		/// exception here tears everything down.
		/// </summary>
		void Update() {
			try {
				chargeBeam?.Render(); TickZapEffects();
			} catch (Exception exception) {
				StopAll(); Logger.LogError("Charge beam stopped: " + exception);
			}
		}
		/// <summary>
		/// The main loop runs in a fixed order: gamepad, retirement, run reset, world check, level
		/// change, role check, Harmony setup, then input, charge and laser handling. Later steps
		/// depend on state that earlier steps have checked.
		/// </summary>
		void LateUpdate() {
			try {
				gamepad?.Tick();
				RetireDragon();
				// Returning to a menu level resets run state, so the energy carried between stages
				// starts fresh for the next run.
				if (RunManager.instance && SemiFunc.MenuLevel()) rules.ResetRun();
				// Outside a ready world, everything stops and all Harmony patches are removed, so
				// the game runs unpatched until a level is ready again.
				if (!WorldReady()) { StopAll(); stage = null; harmony?.UnpatchSelf(); harmony = null; return; }
				int activeScene = SceneManager.GetActiveScene().handle;
				// A new LevelGenerator or a reloaded scene counts as a new level, and EnterLevel
				// tears down anything left over.
				if (stage != LevelGenerator.Instance || sceneHandle != activeScene) EnterLevel(activeScene);
				if (!modEnabled.Value || !RoleMenu.IsSelected(Id)) {
					// Only the StopAll call depends on lastSelected; the hidden HUD and cleared
					// flag are set on every frame while the role is unselected.
					if (lastSelected) StopAll(); hudVisible = false; lastSelected = false; return;
				}
				if (!lastSelected) input.Block(); lastSelected = true;
				// Patches are applied lazily once the role is selected. If PatchAll throws (for
				// example from the movement transpiler's check), the partial patches are removed
				// and harmony stays null, so the next frame tries again.
				if (harmony == null) {
					harmony = new Harmony(Id);
					try { harmony.PatchAll(typeof(Plugin).Assembly); GamepadControls.Install(harmony); }
					catch { harmony.UnpatchSelf(); harmony = null; throw; }
				}
				// The HUD is shown only while controls are ready.
				bool ready = ControlsReady(); hudVisible = ready; TickMovementRecovery(ready);
				ItemBattery held = ready ? HeldBattery() : null;
				// Held returns true for a chord half from either the keyboard or the pad. The held
				// battery's instance id, or 0 when there is none, lets ChargerInput notice when
				// the item in hand changes.
				input.Step(ready, gamepad.Held(chargeKey.Value, gamepadCharge.Value), gamepad.Held(laserKey.Value, gamepadLaser.Value), ready && PhysGrabber.instance.grabbed, held ? held.GetInstanceID() : 0);
				if (!ready) {
					// When controls are not ready, laser and charge stop but the eye glow still
					// updates.
					StopActivities(); pressedBattery = null; TickLaserChargeEyes(); return;
				}
				if (input.PressStarted) pressedBattery = held;
				// Charging stops when the chord is released, the battery is dropped, or the
				// battery in hand is not the one held when the press began.
				if (!input.ChargeHeld || !held || held != pressedBattery) StopCharge();
				// Charging starts only on the frame the press begins, so grabbing a battery while
				// already holding the chord does not start it.
				if (input.PressStarted && input.ChargeHeld && held) BeginCharge(held);
				// LaserHeld cancels any charge and forgets the pressed battery.
				if (input.LaserHeld) { StopCharge(); pressedBattery = null; }
				if (input.LaserHeld && (!rules.CanFireLaser || PhysGrabber.instance.grabbed)) input.Block();
				// The laser fires only with empty hands, enough laser energy, and after any
				// post-error delay has passed.
				if (input.LaserHeld && !PhysGrabber.instance.grabbed && rules.CanFireLaser && Time.unscaledTime >= retryAt) {
					// The carrier is assigned to laser only after Create succeeds; a failed one is
					// disposed before the exception is rethrown.
					if (laser == null) { LaserCarrier created = new LaserCarrier(this); try { created.Create(); laser = created; } catch { created.Dispose(); throw; } }
					laser.Place();
					if (laser.Ready && Time.deltaTime > 0f) {
						// Energy is spent only while the laser is Ready and game time is
						// advancing, and the laser fires only if some energy was actually spent.
						if (rules.SpendLaser(Time.deltaTime) > 0d) laser.Fire();
						if (!rules.CanFireLaser) { input.Block(); StopLaser(); }
					}
				} else StopLaser();
				TickCharge(held); TickLaserChargeEyes();
			} catch (Exception e) {
				// Any failure stops everything and holds laser recreation off for 5 seconds, with
				// logging limited to one entry per 10 seconds.
				StopAll(); retryAt = Time.unscaledTime + 5f;
				if (Time.unscaledTime >= nextError) { nextError = Time.unscaledTime + 10f; Logger.LogError("Charger stopped: " + e); }
			}
		}
		/// <summary>
		/// The field is cleared before Dispose, so laser is null even if disposal throws.
		/// </summary>
		void StopLaser() {
			LaserCarrier c = laser; laser = null; if (c != null) c.Dispose();
		}
		void EnterLevel(int scene) {
			StopAll(); stage = LevelGenerator.Instance; sceneHandle = scene; retryAt = 0f;
		}
		/// <summary>
		/// The finally block ensures the charge is stopped even when laser disposal throws.
		/// </summary>
		void StopActivities() { try { StopLaser(); } finally { StopCharge(); } }
		/// <summary>
		/// Cleanup exceptions are logged as warnings rather than rethrown, because StopAll is
		/// called from catch blocks and lifecycle callbacks.
		/// </summary>
		void StopAll() {
			StopZapEffects();
			try { StopActivities(); } catch (Exception e) { Logger.LogWarning("Cleanup: " + e.Message); }
			pressedBattery = null; input.Block(); hudVisible = false; lastSelected = false;
		}
		internal void Detail(string s) { Logger.LogInfo("[Charger] " + s); }
		internal void Warn(string s) { Logger.LogWarning("[Charger] " + s); }
		/// <summary>
		/// True when the component belongs to the laser, the charge beam or a zap effect; the grab
		/// patches use it to keep these objects from being grabbed.
		/// </summary>
		internal static bool Owns(Component c) {
			return Current && (
				(Current.laser != null && Current.laser.Contains(c)) ||
				(Current.chargeBeam != null && Current.chargeBeam.Contains(c)) ||
				Current.OwnsZap(c));
		}
		void OnDisable() { StopAll(); }
		void OnDestroy() { StopAll(); harmony?.UnpatchSelf(); RoleMenu.Unregister(Id); if (Current == this) Current = null; }
		/// <summary>
		/// Starts a charge only when energy remains, the game's battery-charge condition allows it,
		/// and the item is not a shop item.
		/// </summary>
		void BeginCharge(ItemBattery target) {
			ItemAttributes attributes = target.GetComponent<ItemAttributes>();
			if (rules.Energy <= 0d || !SemiFunc.BatteryChargeCondition(target) || (attributes != null && Native.Get<bool>(attributes, "shopItem"))) return;
			if (droneBars < 1) {
				// Read the charge drone battery definition from the item dictionary.
				foreach (Item item in StatsManager.instance.itemDictionary.Values) {
					GameObject prefab = item && item.prefab != null ? item.prefab.Prefab : null;
					if (prefab && prefab.GetComponent<ItemDroneBattery>()) {
						ItemBattery battery = prefab.GetComponent<ItemBattery>();
						if (battery && battery.batteryBars > 0) { droneBars = battery.batteryBars; break; }
					}
				}
				// Charging refuses to start, rather than using an assumed transfer amount, when no
				// drone battery definition is found.
				if (droneBars < 1) throw new InvalidOperationException("Charge drone battery definition unavailable; no guessed transfer amount used.");
				Detail("Charge drone bars=" + droneBars + "; returned percent per Charger memory=" +
					ChargerRules.ChargePercentPerMemory(droneBars));
			}
			chargePercent = ChargerRules.ChargePercentPerMemory(droneBars);
			ChargeBeam beam = new ChargeBeam(this, target);
			// chargeBeam is assigned only after Create succeeds; a failed beam is disposed before
			// the exception is rethrown.
			try { beam.Create(); chargeBeam = beam; }
			catch { beam.Dispose(); throw; }
			// If the item was already charging on its own, it is left alone, and StopCharge will
			// not toggle it off.
			chargeTarget = target; charging = true; ownsChargingVisual = !Native.Get<bool>(target, "isCharging");
			if (ownsChargingVisual) Native.Call(target, "BatteryChargeToggle", true);
		}
		/// <summary>
		/// Each frame, ends the charge on any stop condition, waits for the beam to become Ready,
		/// then moves energy into the item and keeps its bar display in sync.
		/// </summary>
		void TickCharge(ItemBattery held) {
			if (!charging) return;
			if (!chargeTarget || held != chargeTarget || chargeTarget.isUnchargable ||
				chargeTarget.batteryLife >= 100f || rules.Energy <= 0d) { StopCharge(); return; }
			chargeBeam.Tick(); if (!chargeBeam.Ready) return;
			// If something switched the item's charging state off mid-charge, it is switched back
			// on and ownership of that state is taken.
			if (!Native.Get<bool>(chargeTarget, "isCharging")) {
				ownsChargingVisual = true; Native.Call(chargeTarget, "BatteryChargeToggle", true);
			}
			// Energy spent per frame is capped at one unit per 0.6 seconds and at what the item
			// still needs. With deltaTime 0.02 the cap is 0.0333; with the item at 90% and
			// chargePercent 25, the need is 10 / 25 = 0.4, so 0.0333 is used.
			double maximum = Math.Min(Time.deltaTime / .6d, (100f - chargeTarget.batteryLife) / chargePercent);
			double spent = rules.Spend(maximum); if (spent <= 0d) return;
			float life = Mathf.Clamp(chargeTarget.batteryLife + (float)(spent * chargePercent), 0f, 100f);
			// Bars are the life rounded to whole bar widths; for example, 6 bars with life 50
			// gives 50 / 16.67 = 3.
			int bars = Mathf.Clamp(Mathf.RoundToInt(life / (100f / chargeTarget.batteryBars)), 0, chargeTarget.batteryBars);
			chargeTarget.batteryLife = life;
			// The game's bar-change method is called only when the bar count actually changes; the
			// two count fields are written every tick.
			if (bars != Native.Get<int>(chargeTarget, "batteryLifeInt"))
				Native.Call(chargeTarget, "BatteryFullPercentChange", bars, true, true);
			Native.Set(chargeTarget, "batteryLifeCountBarsPrev", bars);
			Native.Set(chargeTarget, "batteryLifeCountBars", bars);
			// Once energy runs out or the item is full, the charge ends and input is blocked.
			if (rules.Energy <= 0d || life >= 100f) { StopCharge(); input.Block(); }
		}
		/// <summary>
		/// Charge state is cleared first. The finally block still restores the item even if beam
		/// disposal throws: it switches off the charging state only if this code owns it and the
		/// item's chargeTimer is not positive, then saves the floored battery life to stats under
		/// the item's instance name.
		/// </summary>
		void StopCharge() {
			ItemBattery item = chargeTarget; bool owned = ownsChargingVisual;
			chargeTarget = null; charging = false; ownsChargingVisual = false;
			ChargeBeam beam = chargeBeam; chargeBeam = null;
			try { if (beam != null) beam.Dispose(); } finally {
				if (item && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()) {
					if (owned && Native.Get<float>(item, "chargeTimer") <= 0f) Native.Call(item, "BatteryChargeToggle", false);
					ItemAttributes attributes = item.GetComponent<ItemAttributes>();
					if (attributes && !string.IsNullOrEmpty(Native.Get<string>(attributes, "instanceName")))
						SemiFunc.StatSetBattery(Native.Get<string>(attributes, "instanceName"), Mathf.FloorToInt(item.batteryLife));
				}
			}
		}
		/// <summary>
		/// Static check used by the movement helpers and the eye glow: the role is selected and
		/// enabled, the world is ready, and the local avatar is spawned, alive and enabled.
		/// </summary>
		static bool ChargedRoleActive() {
			Plugin p = Current; PlayerAvatar avatar = PlayerAvatar.instance;
			return p && p.isActiveAndEnabled && p.modEnabled.Value && p.RoleMenuSelected() && p.WorldReady() &&
				avatar && Native.Get<bool>(avatar, "spawned") && !Native.Get<bool>(avatar, "deadSet") &&
				!Native.Get<bool>(avatar, "isDisabled");
		}
		/// <summary>
		/// Returns 1 for any controller other than the local one, when the role is inactive, and in
		/// shops; otherwise it returns the rules' movement multiplier.
		/// </summary>
		static float MovementScaleForRole(PlayerController player) {
			if (!player || player != PlayerController.instance || !ChargedRoleActive() || SemiFunc.RunIsShop()) return 1f;
			return (float)Current.rules.MovementMultiplier;
		}
		/// <summary>
		/// These three helpers take the place of the speed field reads inside
		/// PlayerController.FixedUpdate.
		/// </summary>
		internal static float WalkSpeedForRole(PlayerController player) { return player.MoveSpeed * MovementScaleForRole(player); }
		internal static float SprintSpeedForRole(PlayerController player) { return player.SprintSpeed * MovementScaleForRole(player); }
		internal static float CrouchSpeedForRole(PlayerController player) { return player.CrouchSpeed * MovementScaleForRole(player); }
		/// <summary>
		/// Allows a station refill only in the current level during main gameplay, outside shops,
		/// while the Charger is not full and has not already refilled this frame. The station must
		/// hold charge and the player's collider must overlap its charge area.
		/// </summary>
		bool CanRechargeAt(ChargingStation station) {
			if (!isActiveAndEnabled || !modEnabled.Value || !RoleMenuSelected() || !WorldReady() || stage != LevelGenerator.Instance ||
				sceneHandle != SceneManager.GetActiveScene().handle || Time.deltaTime <= 0f || Time.timeScale <= 0f ||
				!GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main ||
				Native.Get<bool>(RunManager.instance, "restarting") || SemiFunc.RunIsShop() ||
				Native.Get<bool>(RunManager.instance, "levelIsShop") || rules.IsFull ||
				stationRecoveredFrame == Time.frameCount)
				return false;
			PlayerAvatar avatar = PlayerAvatar.instance;
			if (!avatar || !PlayerController.instance || !PlayerController.instance.col || !Native.Get<bool>(avatar, "spawned") ||
				Native.Get<bool>(avatar, "deadSet") || Native.Get<bool>(avatar, "isDisabled") || Native.Get<bool>(avatar, "isTumbling"))
				return false;
			if (Native.Get<float>(station, "chargeFloat") <= 0f || Native.Get<int>(station, "chargeInt") <= 0) return false;
			Transform area = Native.Get<Transform>(station, "chargeArea"); if (!area) return false;
			// The charge area is treated as a unit cube scaled by its transform; OverlapBox takes
			// half extents, hence the absolute scale times 0.5.
			Vector3 scale = area.lossyScale; Vector3 half = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)) * .5f;
			foreach (Collider hit in Physics.OverlapBox(area.position, half, area.rotation, -1, QueryTriggerInteraction.Ignore))
				if (hit == PlayerController.instance.col) return true;
			return false;
		}
		bool RoleMenuSelected() { return RoleMenu.IsSelected(Id); }
		/// <summary>
		/// The rules take energy from the station's charge through the ref argument; nothing
		/// changes when nothing was recovered. The station's fields, run stats and segment display
		/// are then rewritten from the new charge.
		/// </summary>
		void RechargeFromStation(ChargingStation station) {
			double charge = Native.Get<float>(station, "chargeFloat");
			if (rules.RecoverAtStation(Time.deltaTime, Native.Get<float>(station, "batteryChargeCost"), ref charge) <= 0d) return;
			stationRecoveredFrame = Time.frameCount;
			stationRecovered = station;
			Native.Set(station, "chargeFloat", (float)charge);
			// Charge is a 0..1 fraction, so 0.734 gives a total of 73.
			int total = Mathf.Clamp((int)(charge * 100d), 0, 100);
			Native.Set(station, "chargeTotal", total);
			if (!Native.Get<bool>(station, "isCharging")) Native.Call(station, "StartCharge");
			Native.Call(station, "CrystalsItShouldHave");
			if (StatsManager.instance) {
				StatsManager.instance.runStats["chargingStationCharge"] = Native.Get<int>(station, "chargeInt");
				StatsManager.instance.runStats["chargingStationChargeTotal"] = total;
			}
			int maximumSegments = Native.Get<int>(station, "chargeSegments");
			// The segment is rounded up; with 40 segments, 0.734 * 40 = 29.36 gives segment 30.
			int currentSegment = Mathf.CeilToInt((float)charge * maximumSegments);
			Native.Set(station, "chargeSegmentCurrent", currentSegment);
			if (Native.Get<int>(station, "lastSentSegment") != currentSegment) {
				Native.Set(station, "lastSentSegment", currentSegment);
				if (SemiFunc.IsMultiplayer()) {
					PhotonView view = Native.Get<PhotonView>(station, "photonView");
					// The previous buffered segment RPC is removed before a new buffered one is
					// sent, so late joiners receive only the latest segment.
					PhotonNetwork.RemoveBufferedRPCs(view.ViewID, "ChargingStationSegmentChangedRPC");
					view.RPC("ChargingStationSegmentChangedRPC", RpcTarget.OthersBuffered, (byte)currentSegment);
				}
			}
		}
		/// <summary>
		/// Clears stationChecking so that KeepTruckChargeRunning does not keep suppressing
		/// StopCharge after a failure.
		/// </summary>
		void StationError(Exception e) {
			stationChecking = null; if (Time.unscaledTime < nextError) return;
			nextError = Time.unscaledTime + 10f; Logger.LogError("Truck recharge stopped: " + e);
		}
		/// <summary>
		/// True only when the hitbox is the local player's own tumble hurt collider, the player is
		/// tumbling and alive, and the rules allow a tumble zap.
		/// </summary>
		bool IsChargerTumbleHit(HurtCollider hitbox) {
			PlayerAvatar p = PlayerAvatar.instance;
			PlayerTumble tumble = p ? Native.Get<PlayerTumble>(p, "tumble") : null;
			return isActiveAndEnabled && modEnabled.Value && RoleMenuSelected() && WorldReady() && stage == LevelGenerator.Instance &&
				sceneHandle == SceneManager.GetActiveScene().handle && rules.CanTumbleZap && p && tumble && tumble.hurtCollider == hitbox &&
				hitbox.enemyLogic && hitbox.gameObject.activeInHierarchy &&
				Native.Get<bool>(p, "isTumbling") && !Native.Get<bool>(p, "deadSet");
		}
		/// <summary>
		/// Copies the stun time and type from the prodzap prefab's hurt collider, places a pooled
		/// or new effect at the enemy, and stuns enemies whose Type is at most the prefab's stun
		/// type. On failure, the reserved effect is disposed and dropped from the pool.
		/// </summary>
		void TumbleZap(Enemy enemy, HurtCollider hitbox) {
			if (!enemy) return;
			ProdzapEffect reserved = null;
			try {
				PrefabRef prefabRef = ProdzapEffect.FindPrefab(); HurtCollider prefabHit =
prefabRef.Prefab.GetComponentInChildren<HurtCollider>(true);
				if (!prefabHit || !prefabHit.enemyStun || prefabHit.enemyStunTime <= 0f)
					throw new InvalidOperationException("Prodzap stun settings unavailable.");
				Vector3 point = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position;
				foreach (ProdzapEffect candidate in zapEffects) if (candidate.Available) { reserved = candidate; break; }
				if (reserved == null) {
					reserved = new ProdzapEffect(); reserved.Create(prefabRef); zapEffects.Add(reserved);
				}
				reserved.Reserve(point);
				EnemyStateStunned state = Native.Get<EnemyStateStunned>(enemy, "StateStunned");
				if (Native.Get<bool>(enemy, "HasStateStunned") && state && enemy.Type <= prefabHit.enemyStunType)
					state.Set(prefabHit.enemyStunTime);
			} catch { reserved?.Dispose(); if (reserved != null) zapEffects.Remove(reserved); throw; }
		}
		/// <summary>
		/// Walks the pool backwards so RemoveAt does not skip entries; an effect whose Tick returns
		/// false or throws is disposed. It then preloads one effect when none is Available,
		/// retrying after 5 seconds on failure.
		/// </summary>
		void TickZapEffects() {
			for (int index = zapEffects.Count - 1; index >= 0; index--) {
				ProdzapEffect effect = zapEffects[index];
				try { if (effect.Tick()) continue; }
				catch (Exception e) { ZapError(e); }
				effect.Dispose(); zapEffects.RemoveAt(index);
			}
			if (!modEnabled.Value || !RoleMenuSelected() || !WorldReady() || stage != LevelGenerator.Instance ||
				!rules.CanTumbleZap || Time.unscaledTime < zapPrepareRetry) return;
			foreach (ProdzapEffect effect in zapEffects) if (effect.Available) return;
			ProdzapEffect preload = new ProdzapEffect();
			try { preload.Create(ProdzapEffect.FindPrefab()); zapEffects.Add(preload); }
			catch (Exception e) { preload.Dispose(); zapPrepareRetry = Time.unscaledTime + 5f; ZapError(e); }
		}
		void StopZapEffects() {
			foreach (ProdzapEffect effect in zapEffects) {
				try { effect.Dispose(); } catch (Exception e) { Logger.LogWarning("Prodzap cleanup: " + e.Message); }
			}
			zapEffects.Clear();
		}
		bool OwnsZap(Component c) { foreach (ProdzapEffect effect in zapEffects) if (effect.Contains(c)) return true; return false; }
		void ZapError(Exception e) {
			if (Time.unscaledTime < nextError) return; nextError = Time.unscaledTime + 10f;
			Logger.LogError("Prodzap tumble effect failed: " + e);
		}
		/// <summary>
		/// Blocks grabs of objects the plugin owns and tears everything down instead.
		/// </summary>
		[HarmonyPatch(typeof(PhysGrabObject), "GrabStartedRPC")]
		static class ProtectOwnedGrab {
			static bool Prefix(PhysGrabObject __instance) {
				if (!Owns(__instance)) return true;
				Plugin.Current.StopAll(); return false;
			}
		}
		[HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabLink))]
		static class ProtectOwnedLink {
			static bool Prefix(PhysGrabObject __instance) {
				if (!Owns(__instance)) return true;
				Plugin.Current.StopAll(); return false;
			}
		}
		/// <summary>
		/// Replaces every read of the three speed fields in FixedUpdate with a call to the matching
		/// static helper.
		/// </summary>
		[HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
		static class ChargerMovementPatch {
			static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
				List<CodeInstruction> list = instructions.ToList();
				System.Reflection.FieldInfo walk = AccessTools.Field(typeof(PlayerController), "MoveSpeed");
				System.Reflection.FieldInfo sprint = AccessTools.Field(typeof(PlayerController), "SprintSpeed");
				System.Reflection.FieldInfo crouch = AccessTools.Field(typeof(PlayerController), "CrouchSpeed");
				// The exact read counts (two walk, one sprint, one crouch) guard against a changed
				// method body; on a mismatch the transpiler throws and nothing is patched.
				if (list.Count(i => i.LoadsField(walk)) != 2 || list.Count(i => i.LoadsField(sprint)) != 1 ||
					list.Count(i => i.LoadsField(crouch)) != 1)
					throw new InvalidOperationException("PlayerController locomotion calculation changed; refusing a broad movement patch.");
				foreach (CodeInstruction instruction in list) {
					string method = instruction.LoadsField(walk) ? "WalkSpeedForRole" :
						instruction.LoadsField(sprint) ? "SprintSpeedForRole" :
						instruction.LoadsField(crouch) ? "CrouchSpeedForRole" : null;
					// ldfld pops the PlayerController and pushes a float; a static call that takes
					// a PlayerController and returns a float leaves the stack the same.
					if (method != null) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(Plugin), method); }
					yield return instruction;
				}
			}
		}
		[HarmonyPatch(typeof(RunManager), nameof(RunManager.ResetProgress))]
		static class ChargerNewRunPatch {
			/// <summary>
			/// Starting a new run resets the Charger's carried energy, but only on the host or in
			/// single-player.
			/// </summary>
			static void Postfix() { if (Current && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()) Current.rules.ResetRun(); }
		}
		[HarmonyPatch(typeof(ChargingStation), "ChargeAreaCheck")]
		static class TruckChargePatch {
			/// <summary>
			/// __state carries the refill decision from the prefix to the postfix, and the station
			/// is recorded for this frame so that a StopCharge call inside ChargeAreaCheck can be
			/// suppressed.
			/// </summary>
			static void Prefix(ChargingStation __instance, out bool __state) {
				__state = false; if (!Current) return;
				Current.stationChecking = null;
				try {
					__state = Current.CanRechargeAt(__instance);
					if (__state) {
						Current.stationChecking = __instance; Current.stationCheckFrame = Time.frameCount;
					}
				} catch (Exception e) { Current.StationError(e); }
			}
			/// <summary>
			/// The refill runs after the game's ChargeAreaCheck has finished, and stationChecking
			/// is cleared first so the suppression cannot outlive the check.
			/// </summary>
			static void Postfix(ChargingStation __instance, bool __state) {
				if (!Current) return; Current.stationChecking = null; if (!__state) return;
				try { Current.RechargeFromStation(__instance); }
				catch (Exception e) { Current.StationError(e); }
			}
		}
		[HarmonyPatch(typeof(ChargingStation), nameof(ChargingStation.StopCharge))]
		static class KeepTruckChargeRunning {
			/// <summary>
			/// Returning false skips the game's StopCharge.
			/// </summary>
			static bool Prefix(ChargingStation __instance) {
				// Suppress StopCharge only during a ChargeAreaCheck that is recharging the Charger.
				return !Current || Current.stationChecking != __instance || Current.stationCheckFrame != Time.frameCount;
			}
		}
		[HarmonyPatch(typeof(ChargingStation), "Update")]
		static class KeepStationSegmentConsistent {
			/// <summary>
			/// On a refill frame, the station's own Update may recompute chargeSegmentCurrent; this
			/// restores it to the last segment sent to other clients.
			/// </summary>
			static void Postfix(ChargingStation __instance) {
				if (Current && Current.stationRecovered == __instance && Current.stationRecoveredFrame == Time.frameCount)
					Native.Set(__instance, "chargeSegmentCurrent", Native.Get<int>(__instance, "lastSentSegment"));
			}
		}
		[HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
		static class ChargerTumbleZapPatch {
			/// <summary>
			/// The prefix records whether this is the Charger's tumble hit before EnemyHurt runs.
			/// </summary>
			static void Prefix(HurtCollider __instance, out bool __state) {
				__state = false;
				try { __state = Current && Current.IsChargerTumbleHit(__instance); }
				catch (Exception e) { if (Current) Current.ZapError(e); }
			}
			/// <summary>
			/// __0 is EnemyHurt's first argument; the zap happens only when the game reported the
			/// hurt as applied.
			/// </summary>
			static void Postfix(HurtCollider __instance, Enemy __0, bool __result, bool __state) {
				if (!__state || !__result || !Current) return;
				try { Current.TumbleZap(__0, __instance); }
				catch (Exception e) { Current.ZapError(e); }
			}
		}
	}
}
