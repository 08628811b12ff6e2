// Small working replacement for BepInEx, which no registry serves: the members that Plugin.cs calls. The
// config is a real text file, <GUID>.cfg under Paths.ConfigPath, written, kept and read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		/// <summary>
		/// The version argument is dropped in this stub; BepInEx keeps it as the plugin's Version.
		/// </summary>
		public BepInPlugin(string guid, string name, string version)
		{
			GUID = guid;
			Name = name;
		}

		public string GUID { get; }

		public string Name { get; }
	}

	public static class Paths
	{
		public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
			Logger = new ManualLogSource(info.Name);
		}

		public ConfigFile Config { get; }

		protected ManualLogSource Logger { get; }
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		private readonly string _sourceName;

		public ManualLogSource(string sourceName)
		{
			_sourceName = sourceName;
		}

		public void LogInfo(object data) => Console.WriteLine($"[Info   :{_sourceName}] {data}");

		public void LogWarning(object data) => Console.WriteLine($"[Warning:{_sourceName}] {data}");
	}
}

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		// Every value read from the file, bound or not: per-item keys are bound only when a world loads,
		// and their values must survive the saves before that.
		private readonly Dictionary<(string Section, string Key), string> _values = new();
		private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();

		public ConfigFile(string configFilePath)
		{
			ConfigFilePath = configFilePath;
			Reload();
		}

		public string ConfigFilePath { get; }

		public bool SaveOnConfigSet { get; set; } = true;

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			if (_entries.TryGetValue((section, key), out ConfigEntryBase bound))
			{
				return (ConfigEntry<T>)bound;
			}
			var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
			_entries.Add((section, key), entry);
			if (_values.TryGetValue((section, key), out string text))
			{
				entry.SetSerialized(text);
			}
			if (SaveOnConfigSet)
			{
				Save();
			}
			return entry;
		}

		public void Reload()
		{
			if (!File.Exists(ConfigFilePath))
			{
				return;
			}
			string section = "";
			foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
			{
				int equals = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					section = line.Substring(1, line.Length - 2);
				}
				else if (!line.StartsWith("#") && equals > 0)
				{
					_values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
				}
			}
			foreach (KeyValuePair<(string Section, string Key), ConfigEntryBase> pair in _entries)
			{
				if (_values.TryGetValue(pair.Key, out string text))
				{
					pair.Value.SetSerialized(text);
				}
			}
		}

		public void Save()
		{
			foreach (KeyValuePair<(string Section, string Key), ConfigEntryBase> pair in _entries)
			{
				_values[pair.Key] = pair.Value.Serialized;
			}
			var writer = new StringWriter();
			foreach (IGrouping<string, (string Section, string Key)> section in _values.Keys.GroupBy(k => k.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
			{
				writer.WriteLine($"[{section.Key}]");
				foreach ((string Section, string Key) key in section)
				{
					writer.WriteLine();
					if (_entries.TryGetValue(key, out ConfigEntryBase entry))
					{
						writer.WriteLine($"## {entry.Description.Description}");
					}
					writer.WriteLine($"{key.Key} = {_values[key]}");
				}
				writer.WriteLine();
			}
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			File.WriteAllText(ConfigFilePath, writer.ToString());
		}
	}

	public class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			Description = description;
			AcceptableValues = acceptableValues;
		}

		public string Description { get; }

		public AcceptableValueBase AcceptableValues { get; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		private readonly T _min;
		private readonly T _max;

		/// <summary>
		/// Any min and max are accepted here, unlike BepInEx, which throws when the minimum is not
		/// below the maximum.
		/// </summary>
		public AcceptableValueRange(T minValue, T maxValue)
		{
			_min = minValue;
			_max = maxValue;
		}

		public override object Clamp(object value)
		{
			if (_min.CompareTo(value) > 0)
			{
				return _min;
			}
			return _max.CompareTo(value) < 0 ? _max : value;
		}
	}

	public abstract class ConfigEntryBase
	{
		protected ConfigEntryBase(ConfigDescription description)
		{
			Description = description;
		}

		public ConfigDescription Description { get; }

		internal abstract string Serialized { get; }

		internal abstract void SetSerialized(string text);
	}

	public class ConfigEntry<T> : ConfigEntryBase
	{
		private readonly ConfigFile _file;
		private T _value;

		internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description) : base(description)
		{
			_file = file;
			_value = Clamp(defaultValue);
		}

		public T Value
		{
			get => _value;
			// This stub clamps and saves on every set, even to an unchanged value, and raises no
			// event. BepInEx returns early on an equal value and otherwise raises SettingChanged,
			// which is what saves.
			set
			{
				_value = Clamp(value);
				if (_file.SaveOnConfigSet)
				{
					_file.Save();
				}
			}
		}

		/// <summary>
		/// Convert writes a bool as True here, where BepInEx's TOML converter writes true.
		/// </summary>
		internal override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture);

		internal override void SetSerialized(string text) => _value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));

		private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
	}
}
