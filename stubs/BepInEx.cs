// Stand-in for the BepInEx 6 IL2CPP loader: the plugin attribute and base class, the config file
// (really read and written, in BepInEx's .cfg format) and the log source.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string guid, string name, string version) => (GUID, Name, Version) = (guid, name, version);
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
	}

	public static class Paths
	{
		// The game folder is the folder the game runs from.
		public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
	}
}

namespace BepInEx.Unity.IL2CPP
{
	public abstract class BasePlugin
	{
		protected BasePlugin()
		{
			var info = GetType().GetCustomAttribute<BepInPlugin>();
			Log = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
		}

		public ManualLogSource Log { get; }
		public ConfigFile Config { get; }
		public abstract void Load();

		// Made through its pointer constructor, as Il2CppInterop does; a live behaviour is in the frame loop.
		public T AddComponent<T>() where T : Il2CppObjectBase =>
			(T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.NewPointer());
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		private readonly string name;
		public ManualLogSource(string sourceName) => name = sourceName;
		public void LogInfo(object data) => Write("Info", data);
		public void LogWarning(object data) => Write("Warning", data);
		public void LogError(object data) => Write("Error", data);
		private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{name}] {data}");
	}
}

namespace BepInEx.Configuration
{
	public class ConfigDefinition : IEquatable<ConfigDefinition>
	{
		public ConfigDefinition(string section, string key) => (Section, Key) = (section, key);
		public string Section { get; }
		public string Key { get; }
		public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
		public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
		public override int GetHashCode() => HashCode.Combine(Section, Key);
	}

	public class AcceptableValueRange<T> where T : IComparable
	{
		private readonly T min, max;
		/// <summary>
		/// Unlike BepInEx, this stub accepts a minimum that is not below the maximum. BepInEx
		/// throws an ArgumentException in that case.
		/// </summary>
		public AcceptableValueRange(T minValue, T maxValue) => (min, max) = (minValue, maxValue);
		public override string ToString() => $"# Acceptable value range: From {ConfigEntryBase.Serialize(min)} to {ConfigEntryBase.Serialize(max)}";
	}

	public class ConfigDescription
	{
		public ConfigDescription(string description, object acceptableValues = null) =>
			(Description, AcceptableValues) = (description, acceptableValues);
		internal string Description { get; }
		internal object AcceptableValues { get; }
	}

	public class SettingChangedEventArgs : EventArgs
	{
		public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
		public ConfigEntryBase ChangedSetting { get; }
	}

	public abstract class ConfigEntryBase
	{
		protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description, object defaultValue) =>
			(ConfigFile, Definition, Description, DefaultValue) = (file, definition, description, defaultValue);
		internal ConfigFile ConfigFile { get; }
		public ConfigDefinition Definition { get; }
		internal ConfigDescription Description { get; }
		internal object DefaultValue { get; }
		public abstract object BoxedValue { get; set; }

		// Invariant culture; bools as true/false.
		internal static string Serialize(object value) =>
			value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

		public string GetSerializedValue() => Serialize(BoxedValue);

		// A value that can't be read as the setting's type is ignored.
		public void SetSerializedValue(string value)
		{
			try { BoxedValue = Convert.ChangeType(value.Trim(), BoxedValue.GetType(), CultureInfo.InvariantCulture); }
			catch (SystemException) { }
		}
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T value;

		internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
			: base(file, definition, description, defaultValue) => value = defaultValue;

		/// <summary>
		/// Unlike BepInEx, this setter never clamps the value to the description's acceptable
		/// values.
		/// </summary>
		public T Value
		{
			get => value;
			set
			{
				if (Equals(this.value, value)) return;
				this.value = value;
				ConfigFile.OnSettingChanged(this);
			}
		}

		public override object BoxedValue { get => Value; set => Value = (T)value; }
	}

	public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
	{
		private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
		// Values read from the file whose setting is not bound yet
		private readonly Dictionary<ConfigDefinition, string> read = new();

		public ConfigFile(string configPath, bool saveOnInit)
		{
			path = configPath;
			if (File.Exists(configPath))
			{
				var section = "";
				foreach (var raw in File.ReadAllLines(configPath))
				{
					var line = raw.Trim();
					if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
					else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
						read[new ConfigDefinition(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
				}
			}
			else if (saveOnInit) Save();
		}

		private readonly string path;
		public bool SaveOnConfigSet { get; set; } = true;
		public event EventHandler<SettingChangedEventArgs> SettingChanged;

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));

		/// <summary>
		/// BepInEx throws an ArgumentException here when T has no registered converter. This stub
		/// binds any type.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			var definition = new ConfigDefinition(section, key);
			if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
			var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
			// The file's value is taken before the entry is bound: no change event, one write.
			if (read.Remove(definition, out var value)) entry.SetSerializedValue(value);
			entries[definition] = entry;
			if (SaveOnConfigSet) Save();
			return entry;
		}

		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using var file = new StreamWriter(path);
			foreach (var section in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
			{
				file.WriteLine($"[{section.Key}]");
				foreach (var e in section)
				{
					file.WriteLine();
					file.WriteLine($"## {e.Description?.Description}");
					file.WriteLine($"# Default value: {ConfigEntryBase.Serialize(e.DefaultValue)}");
					if (e.Description?.AcceptableValues != null) file.WriteLine(e.Description.AcceptableValues);
					file.WriteLine($"{e.Definition.Key} = {e.GetSerializedValue()}");
				}
				file.WriteLine();
			}
		}

		internal void OnSettingChanged(ConfigEntryBase entry)
		{
			if (!entries.ContainsKey(entry.Definition)) return;
			SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
			if (SaveOnConfigSet) Save();
		}

		public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
