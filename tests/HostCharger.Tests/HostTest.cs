using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;

/// <summary>Drives the host's command class in a fresh folder and reads what it prints.</summary>
public abstract class HostTest : IDisposable {
	readonly TextWriter console = Console.Out;
	readonly StringWriter output = new StringWriter();
	readonly string root = Directory.CreateTempSubdirectory().FullName;
	Commands host;

	/// <summary>Opens the role menu, clicks Charger (selecting or deselecting it) and closes the menu.</summary>
	protected const string ClickCharger = "press F10; wait 0.1; release F10; click Charger; wait 0.1; press F10; wait 0.1; release F10";
	protected const string Select = ClickCharger + "; wait 0.5";
	protected const string PadChord = "[Controls]\nGamepadChargeButton = LeftShoulder\nGamepadLaserButton = RightShoulder\n";
	protected const string FillLaser = "goto Charging Station; wait 6; press W; press LeftShift; wait 21; release W; release LeftShift; wait 0.1";

	protected HostTest() => Console.SetOut(output);

	/// <summary>A new game with this HostCharger config file; then the commands, separated by semicolons.</summary>
	protected string Start(string config, string commands, params Type[] plugins) {
		Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
		File.WriteAllText(Path.Combine(root, "BepInEx", "config", "local.dramerex.hostcharger.cfg"), config);
		host = new Commands(root, plugins);
		return output + Run(commands);
	}

	protected string Run(string commands) {
		int from = output.GetStringBuilder().Length;
		foreach (string command in commands.Split(';')) host.Run(command);
		return output.ToString()[from..];
	}

	protected static string Status(string thing) => Commands.Status().FirstOrDefault(l => l.StartsWith(thing)) ?? "";
	protected static int Carriers(string name) => Commands.Status().Count(l => l.StartsWith("carrier " + name));
	protected static T Level<T>() where T : Component => UnityEngine.Object.FindObjectsOfType<T>()[0];

	public void Dispose() { Console.SetOut(console); Directory.Delete(root, true); }
}
