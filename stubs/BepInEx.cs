// Stand-in for the BepInEx 5 mod loader: plug-in attributes and base class, the config file, the
// console logger and the chainloader; and HarmonyX's one call beyond Lib.Harmony, UnpatchSelf.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute {
		public string GUID, Name;
		public Version Version;
		public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = Version.Parse(version); }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInDependency : Attribute {
		public string DependencyGUID;
		public Version MinimumVersion;
		public BepInDependency(string guid, string minimumVersion) { DependencyGUID = guid; MinimumVersion = Version.Parse(minimumVersion); }
	}

	public sealed class PluginInfo { public BepInPlugin Metadata; public BaseUnityPlugin Instance; }

	public static class Paths { public static string ConfigPath = Path.Combine("BepInEx", "config"); }

	public abstract class BaseUnityPlugin : MonoBehaviour {
		public ConfigFile Config { get; }
		public ManualLogSource Logger { get; }
		protected BaseUnityPlugin() {
			BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(metadata.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Logging {
	public sealed class ManualLogSource {
		readonly string source;
		public ManualLogSource(string source) => this.source = source;
		void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
		public void LogInfo(object data) => Log("Info", data);
		public void LogWarning(object data) => Log("Warning", data);
		public void LogError(object data) => Log("Error", data);
	}
}

namespace BepInEx.Configuration {
	public sealed class ConfigEntry<T> { public T Value { get; set; } }

	/// <summary>
	/// A key and its modifiers, such as "R + LeftShift"; two shortcuts are equal when they name the
	/// same keys in the same order.
	/// </summary>
	public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut> {
		readonly KeyCode[] modifiers;
		public KeyCode MainKey { get; }
		public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();
		public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers; }
		public static KeyboardShortcut Deserialize(string text) {
			KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
			return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
		}
		public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));
		public bool Equals(KeyboardShortcut other) => ToString() == other.ToString();
		public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
		public override int GetHashCode() => ToString().GetHashCode();
	}

	/// <summary>
	/// A plug-in's settings file: "[Section]" headers and "Key = Value" lines. A bound entry takes
	/// the file's value when it has one, else the default; the file is then written back with every
	/// bound entry, as BepInEx does.
	/// </summary>
	public sealed class ConfigFile {
		readonly string path;
		readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
		readonly List<(string section, string key, string description)> bound = new List<(string, string, string)>();

		public ConfigFile(string path) {
			this.path = path; string section = "";
			if (File.Exists(path)) foreach (string raw in File.ReadAllLines(path)) {
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
				else if (!line.StartsWith("#") && line.IndexOf('=') is int at and > 0) values[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
			ConfigEntry<T> entry = new ConfigEntry<T> { Value = values.TryGetValue((section, key), out string text) ? Parse<T>(text) : defaultValue };
			values[(section, key)] = entry.Value is bool b ? (b ? "true" : "false") : Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
			bound.Add((section, key, description));
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			File.WriteAllLines(path, bound.GroupBy(e => e.section).SelectMany(g => g.SelectMany(e =>
				new[] { "", "## " + e.description, e.key + " = " + values[(e.section, e.key)] }).Prepend("[" + g.Key + "]").Append("")));
			return entry;
		}

		static T Parse<T>(string text) =>
			typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(text) :
			typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
	}
}

namespace BepInEx.Bootstrap {
	public static class Chainloader {
		public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
		static readonly ManualLogSource log = new ManualLogSource("BepInEx");

		/// <summary>
		/// Loads the plug-in classes onto one manager object, each after the plug-ins it depends on;
		/// one whose dependency is missing, or older than asked for, is skipped with an error.
		/// </summary>
		public static void Load(IEnumerable<Type> types) {
			PluginInfos.Clear();
			GameObject manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager);
			List<Type> pending = types.ToList();
			log.LogInfo(pending.Count + " plugins to load");
			bool Ready(Type t) => t.GetCustomAttributes<BepInDependency>().All(d =>
				PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo p) && p.Metadata.Version >= d.MinimumVersion);
			for (Type next; (next = pending.FirstOrDefault(Ready)) != null; pending.Remove(next)) {
				BepInPlugin metadata = next.GetCustomAttribute<BepInPlugin>();
				log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
				PluginInfo info = new PluginInfo { Metadata = metadata };
				PluginInfos[metadata.GUID] = info;
				info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
			}
			foreach (Type t in pending) {
				BepInPlugin metadata = t.GetCustomAttribute<BepInPlugin>();
				log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: " +
					string.Join(", ", t.GetCustomAttributes<BepInDependency>().Select(d => $"{d.DependencyGUID} (v{d.MinimumVersion} or newer)")));
			}
			log.LogInfo($"{PluginInfos.Count} plugins loaded");
		}
	}
}

namespace HarmonyLib {
	public static class HarmonyXExtensions {
		/// <summary>HarmonyX's UnpatchSelf: removes every patch made under this instance's id.</summary>
		public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
	}
}
