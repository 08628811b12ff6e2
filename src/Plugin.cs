/*
 * Binds the settings, applies the Harmony patches, watches the config file and works out drop
 * multipliers. The watcher runs on its own thread, so it only raises a flag. OnNetUpdate, called
 * on each network update, reloads the config if the flag is set and then ticks the drop tracker.
 * Per-item entries are bound later through BindItems, after the source index has been built.
 * GetMultiplier multiplies the global, category and item values together.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;

namespace ServersideResourceMultiplier;

[BepInPlugin(ModGuid, ModName, ModVersion)]
public class Plugin : BaseUnityPlugin
{
	public const string ModGuid = "pririnix.ServersideResourceMultiplier";
	public const string ModName = "ServersideResourceMultiplier";
	public const string ModVersion = "1.0.0";

	private const string GeneralSection = "1 - General";
	private const string AdvancedSection = "2 - Advanced";

	internal static Plugin Instance = null!;
	internal static ManualLogSource Log = null!;

	internal static ConfigEntry<bool> Enabled = null!;
	internal static ConfigEntry<float> GlobalMultiplier = null!;
	internal static ConfigEntry<float> MatchWindowSeconds = null!;
	internal static ConfigEntry<bool> LogMatches = null!;
	internal static ConfigEntry<bool> LogSources = null!;

	private static readonly Dictionary<Category, ConfigEntry<float>> s_categoryMultipliers = new();
	private static readonly Dictionary<(Category Category, int PrefabHash), ConfigEntry<float>> s_itemMultipliers = new();

	private FileSystemWatcher? _watcher;
	/// <summary>
	/// Volatile because the watcher thread sets it while the game thread reads and clears it.
	/// </summary>
	private volatile bool _reloadRequested;
	/// <summary>
	/// Watcher events up to this UTC time are ignored, so BindItems' own save does not trigger a
	/// reload.
	/// </summary>
	private DateTime _ignoreWatcherUntil;

	private void Awake()
	{
		Instance = this;
		Log = Logger;

		Enabled = Config.Bind(GeneralSection, nameof(Enabled), true, "Turns the mod on or off. Only does anything on the machine that hosts the world (dedicated server, player-hosted server or single player).");
		GlobalMultiplier = Config.Bind(GeneralSection, nameof(GlobalMultiplier), 1f, Range("Applied to every resource drop, on top of the category and per-item multipliers. Final amount = GlobalMultiplier x MiningMultiplier/WoodcuttingMultiplier x item multiplier."));
		s_categoryMultipliers[Category.Mining] = Config.Bind(GeneralSection, "MiningMultiplier", 1f, Range("Applied to everything broken with a pickaxe: rocks, ore veins, Leviathans, ruins..."));
		s_categoryMultipliers[Category.Woodcutting] = Config.Bind(GeneralSection, "WoodcuttingMultiplier", 1f, Range("Applied to everything broken with an axe: trees, logs, stumps..."));

		MatchWindowSeconds = Config.Bind(AdvancedSection, nameof(MatchWindowSeconds), 2f, new ConfigDescription("How far apart in time (seconds) a resource breaking and its drops appearing may be and still count as the same event. Raise it if players with high ping miss the bonus.", new AcceptableValueRange<float>(0.5f, 10f)));
		LogMatches = Config.Bind(AdvancedSection, nameof(LogMatches), false, "Writes a log line for every drop the mod changes. Useful to check it is working.");
		LogSources = Config.Bind(AdvancedSection, nameof(LogSources), false, "Lists every resource node the mod recognised, by category, when a world loads.");

		new Harmony(ModGuid).PatchAll(typeof(Plugin).Assembly);
		WatchConfigFile();
	}

	private void OnDestroy()
	{
		_watcher?.Dispose();
	}

	internal void OnNetUpdate()
	{
		if (_reloadRequested)
		{
			// Cleared before the reload, so an edit that arrives during the reload raises the flag
			// again.
			_reloadRequested = false;
			ReloadConfig();
		}
		// Runs after any reload, so the tracker already sees new values such as
		// MatchWindowSeconds.
		DropTracker.Tick();
	}

	internal static float GetMultiplier(Category category, int itemPrefabHash)
	{
		// Items without their own entry count as 1. Example: global 2, mining 1.5 and no item
		// entry gives 2 x 1.5 x 1 = 3. Both Category values are bound in Awake, so the category
		// lookup always finds an entry.
		float item = s_itemMultipliers.TryGetValue((category, itemPrefabHash), out ConfigEntry<float> entry) ? entry.Value : 1f;
		return GlobalMultiplier.Value * s_categoryMultipliers[category].Value * item;
	}

	internal static void BindItems(IEnumerable<SourceIndex.ItemInfo> items)
	{
		ConfigFile file = Instance.Config;
		bool save = file.SaveOnConfigSet;
		// Stops each Bind from writing the file. A single Save follows, and the finally block
		// restores the setting even if binding throws.
		file.SaveOnConfigSet = false;
		try
		{
			foreach (SourceIndex.ItemInfo item in items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
			{
				// On a later world load, items that are already bound keep their existing entry.
				if (s_itemMultipliers.ContainsKey((item.Category, item.Hash)))
				{
					continue;
				}
				// With eight sources, only the first six names are listed, followed by ", ...".
				string origins = string.Join(", ", item.Sources.Take(6)) + (item.Sources.Count > 6 ? ", ..." : "");
				s_itemMultipliers[(item.Category, item.Hash)] = file.Bind(SectionFor(item.Category), item.Name, 1f, Range($"Multiplier for {item.Name} from {origins}."));
			}
			// The save below writes the file the watcher is watching; ignore it for a moment so the save is
			// not taken for a user's edit.
			Instance._ignoreWatcherUntil = DateTime.UtcNow.AddSeconds(2);
			file.Save();
		}
		finally
		{
			file.SaveOnConfigSet = save;
		}
	}

	/// <summary>
	/// Every category other than Mining goes to the woodcutting section.
	/// </summary>
	private static string SectionFor(Category category) => category switch
	{
		Category.Mining => "3 - Mining items",
		_ => "4 - Woodcutting items"
	};

	/// <summary>
	/// A multiplier of 0 makes Scale return 0, and DropTracker.Apply then removes the pile.
	/// </summary>
	private static ConfigDescription Range(string description) => new(description, new AcceptableValueRange<float>(0f, 100f));

	private void WatchConfigFile()
	{
		_watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath))
		{
			NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
			IncludeSubdirectories = false,
			EnableRaisingEvents = true
		};
		// Runs on the watcher's thread, so it only sets the flag that OnNetUpdate acts on.
		FileSystemEventHandler onChange = (_, _) =>
		{
			if (DateTime.UtcNow <= _ignoreWatcherUntil)
			{
				return;
			}
			_reloadRequested = true;
		};
		_watcher.Changed += onChange;
		_watcher.Created += onChange;
		// Renamed uses a different handler signature. It forwards with null arguments, which
		// onChange ignores.
		_watcher.Renamed += (_, _) => onChange(null!, null!);
	}

	private void ReloadConfig()
	{
		// While the file is missing, nothing is reloaded. A later Created or Changed event raises
		// the flag again.
		if (!File.Exists(Config.ConfigFilePath))
		{
			return;
		}
		try
		{
			Config.Reload();
			Log.LogInfo("Config reloaded.");
		}
		catch (Exception exception)
		{
			// A failed reload is logged as a warning instead of throwing out of the network
			// update.
			Log.LogWarning($"Could not reload config: {exception.Message}");
		}
	}
}

internal enum Category
{
	Mining,
	Woodcutting
}
