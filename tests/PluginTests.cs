/*
 * Each test drives the plugin through the example host's World class. It sets config values
 * through Bind, breaks a node, drops an item pile and advances simulated time, then reads the
 * piles back from the ZDOs or reads a section back from the config file. The plugin and its config
 * file are shared by every test. Each test's constructor builds a new world and resets the
 * settings that other tests change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using ServersideResourceMultiplier.Example;
using UnityEngine;
using Xunit;

namespace ServersideResourceMultiplier.Tests;

/// <summary>
/// The plugin as the start joins it: loaded once per run, as the game loads it (a second PatchAll would run
/// every patch twice), with its Harmony patches live and a new world for each test.
/// </summary>
public class PluginTests
{
	private const string General = "1 - General";
	private const string MiningItems = "3 - Mining items";

	private static readonly Plugin s_plugin;

	static PluginTests()
	{
		// This must be set before LoadPlugin, because the plugin's base constructor builds the
		// config path from Paths.ConfigPath. A random temporary folder means every run starts
		// without a config file.
		Paths.ConfigPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		s_plugin = World.LoadPlugin();
	}

	public PluginTests()
	{
		World.Load(World.Prefabs());
		// These values outlive each test because the plugin and its config are shared, so every
		// test starts again from 1 and enabled.
		Set(General, "Enabled", true);
		Set(General, "GlobalMultiplier", 1f);
		Set(General, "MiningMultiplier", 1f);
		Set(General, "WoodcuttingMultiplier", 1f);
		Set(MiningItems, "Stone", 1f);
	}

	[Fact]
	public void Load_WritesGeneralAndAdvancedKeys()
	{
		Assert.Equal(Path.Combine(Paths.ConfigPath, "pririnix.ServersideResourceMultiplier.cfg"), s_plugin.Config.ConfigFilePath);
		string general = Section(General);
		foreach (string key in new[] { "Enabled", "GlobalMultiplier", "MiningMultiplier", "WoodcuttingMultiplier" })
		{
			Assert.Contains($"{key} = ", general);
		}
		string advanced = Section("2 - Advanced");
		foreach (string key in new[] { "MatchWindowSeconds", "LogMatches", "LogSources" })
		{
			Assert.Contains($"{key} = ", advanced);
		}
	}

	[Fact]
	public void WorldLoad_FindsNodesOfEachKindAndBindsTheirItems()
	{
		foreach ((string node, Category category) in new[] { ("Rock", Category.Mining), ("CopperDeposit", Category.Mining), ("TinVein", Category.Mining), ("Tree", Category.Woodcutting), ("TreeLog", Category.Woodcutting), ("Stump", Category.Woodcutting) })
		{
			Assert.True(SourceIndex.TryGetSource(node.GetStableHashCode(), out SourceIndex.SourceInfo source), node);
			Assert.Equal(category, source.Category);
		}
		Assert.False(SourceIndex.TryGetSource("StoneWall".GetStableHashCode(), out _));
		// [^\[]* cannot cross into the next section header, so all three items must sit in the
		// mining section, in this order.
		Assert.Matches(@"CopperOre = [^\[]*Stone = [^\[]*TinOre = ", Section(MiningItems));
		Assert.Contains("Wood = ", Section("4 - Woodcutting items"));
	}

	[Fact]
	public void WorldLoad_SkipsDestructiblesThatWeaponsHurtOrThatBothOrNeitherToolHurts()
	{
		List<GameObject> prefabs = World.Prefabs();
		GameObject stone = prefabs.Single(p => p.name == "Stone");
		// Weapons is hurt by weapons and the pickaxe, Both by the pickaxe and the axe, and Neither
		// by no tool. TinVein, hurt only by the pickaxe, stays in as the control.
		prefabs.Add(World.Destructible("Weapons", DestructibleType.Default, World.Damages(true, true, false), stone));
		prefabs.Add(World.Destructible("Both", DestructibleType.Default, World.Damages(false, true, true), stone));
		prefabs.Add(World.Destructible("Neither", DestructibleType.Default, World.Damages(false, false, false), stone));
		World.Load(prefabs);

		Assert.True(SourceIndex.TryGetSource("TinVein".GetStableHashCode(), out _));
		foreach (string node in new[] { "Weapons", "Both", "Neither" })
		{
			Assert.False(SourceIndex.TryGetSource(node.GetStableHashCode(), out _), node);
		}
	}

	[Fact]
	public void Drop_BesideABrokenRock_IsMultiplied()
	{
		Set(General, "MiningMultiplier", 2f);
		// Stack 3 × global 1 × mining 2 × Stone 1 gives 6.
		Assert.Equal(new[] { "Stone 6" }, MineStone(3, null));
	}

	/// <summary>
	/// Hide, or area health set to 0, counts as breaking the rock, so the pile doubles. Health 5
	/// leaves the rock standing, so the pile stays at 3.
	/// </summary>
	[Theory]
	[InlineData("hide", "Stone 6")]
	[InlineData("0", "Stone 6")]
	[InlineData("5", "Stone 3")]
	public void Drop_AfterARoutedCall_IsMultipliedOnlyWhenTheCallBreaksTheNode(string how, string expected)
	{
		Set(General, "MiningMultiplier", 2f);
		Assert.Equal(new[] { expected }, MineStone(3, how));
	}

	/// <summary>
	/// The cases are a pile 40 units from the rock, an item the rock does not drop, and a pile
	/// dropped only after 3 s of game time.
	/// </summary>
	[Theory]
	[InlineData("Stone", 40, 0)]
	[InlineData("Wood", 1, 0)]
	[InlineData("Stone", 1, 3)]
	public void Drop_TooFarOfAnotherItemOrTooLate_IsLeftAsItIs(string item, float x, float delay)
	{
		Set(General, "MiningMultiplier", 2f);
		World.Break("Rock", 0, 0, null);
		World.Wait(delay);
		World.Drop(item, 3, x, 0);
		World.Wait(3);
		Assert.Equal(new[] { $"{item} 3" }, World.Piles());
	}

	/// <summary>
	/// 65 × 2 = 130 gives 50, 50 and 30. 1000 × 3 = 3000 would need 60 full piles, but it is cut to
	/// the original pile plus 50 extra, so 51 piles of 50 and no remainder.
	/// </summary>
	[Theory]
	[InlineData(65, 2, 2, 30)]
	[InlineData(1000, 3, 51, 0)]
	public void Drop_OverTheMaxStack_IsSplitIntoAtMostFiftyExtraPilesNotScaledAgain(int stack, float multiplier, int fullPiles, int rest)
	{
		Set(General, "MiningMultiplier", multiplier);
		IEnumerable<string> expected = Enumerable.Repeat("Stone 50", fullPiles).Concat(rest > 0 ? new[] { $"Stone {rest}" } : Array.Empty<string>());
		Assert.Equal(expected, MineStone(stack, null));
	}

	[Fact]
	public void Drop_ScaledToZero_IsRemoved()
	{
		Set(MiningItems, "Stone", 0f);
		// 3 × 0 = 0 leaves no pile at all rather than one of size 0.
		Assert.Empty(MineStone(3, null));
	}

	[Fact]
	public void Multiplier_IsGlobalTimesCategoryTimesItem()
	{
		Set(General, "GlobalMultiplier", 2f);
		Set(General, "MiningMultiplier", 1.5f);
		Set(General, "WoodcuttingMultiplier", 5f);
		Set(MiningItems, "Stone", 2f);
		// 4 × global 2 × mining 1.5 × Stone 2 gives 24; the woodcutting 5 must not apply to stone.
		Assert.Equal(new[] { "Stone 24" }, MineStone(4, null));
	}

	[Theory]
	[InlineData(false, true)]
	[InlineData(true, false)]
	public void Drop_WhenDisabledOrNotTheServer_IsLeftAsItIs(bool enabled, bool server)
	{
		Set(General, "Enabled", enabled);
		Set(General, "MiningMultiplier", 2f);
		// World.Load made a new ZNet for this test, so this flag starts as true in every other
		// test.
		ZNet.instance.m_isServer = server;
		Assert.Equal(new[] { "Stone 3" }, MineStone(3, null));
	}

	[Fact]
	public void ConfigEdit_WhileRunning_AppliesToTheNextDrop()
	{
		// The plugin ignores the file for 2 s after its own save at world load.
		Thread.Sleep(2500);
		string path = s_plugin.Config.ConfigFilePath;
		// Save writes 1f as "1", so this text matches the line that the constructor's reset wrote.
		File.WriteAllText(path, File.ReadAllText(path).Replace("MiningMultiplier = 1", "MiningMultiplier = 2"));
		var clock = Stopwatch.StartNew();
		// The loop polls for up to 10 s of wall time, also running one simulated network update
		// per turn, until the plugin's mining multiplier reads 2.
		while (Plugin.GetMultiplier(Category.Mining, 0) != 2 && clock.Elapsed < TimeSpan.FromSeconds(10))
		{
			Thread.Sleep(50);
			World.Wait(0.1f);
		}
		Assert.Equal(new[] { "Stone 6" }, MineStone(3, null));
	}

	/// <summary>
	/// Breaks a rock as <paramref name="how"/> says and drops a pile of Stone beside it, then lets a second pass.
	/// </summary>
	private static string[] MineStone(int stack, string how)
	{
		// The rock stands at the origin and the pile lands at (1, 0, 1). Wait(1) then runs 10
		// updates of 0.1 s.
		World.Break("Rock", 0, 0, how);
		World.Drop("Stone", stack, 1, 1);
		World.Wait(1);
		return World.Piles().ToArray();
	}

	/// <summary>
	/// Bind returns the entry if it is already bound and otherwise binds it with this value as its
	/// default. Setting Value then saves the file in this stub.
	/// </summary>
	private static void Set<T>(string section, string key, T value) => s_plugin.Config.Bind(section, key, value, "").Value = value;

	/// <summary>
	/// The group captures everything after the header up to the next '['. A missing section gives
	/// an empty string.
	/// </summary>
	private static string Section(string name) => Regex.Match(File.ReadAllText(s_plugin.Config.ConfigFilePath), $@"\[{Regex.Escape(name)}\]([^\[]*)").Groups[1].Value;
}
