using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ServersideResourceMultiplier;

/// <summary>
/// Builds a list of everything in the world that gives resources, from the prefabs that are actually loaded.
/// That way new content, including modded rocks, trees and logs, is picked up without the mod having to be
/// updated.
/// </summary>
internal static class SourceIndex
{
	// How far a pile can land from the node it came out of. Generous values are safe because a wrong match
	// needs a break within MatchWindowSeconds as well. These radii are compared squared against the distance
	// between node and pile.
	private const float DestructibleRadius = 8;
	private const float MineRockRadius = 30;
	private const float TreeRadius = 12;
	private const float LogMargin = 6;

	private static readonly Dictionary<int, SourceInfo> s_sources = new();
	private static readonly Dictionary<(Category Category, int ItemHash), ItemInfo> s_items = new();
	private static readonly HashSet<int> s_itemHashes = new();

	internal static bool Ready { get; private set; }

	internal static bool TryGetSource(int prefabHash, out SourceInfo source) => s_sources.TryGetValue(prefabHash, out source);

	internal static bool IsResourceItem(int prefabHash) => s_itemHashes.Contains(prefabHash);

	internal static void Build(ZNetScene scene)
	{
		s_sources.Clear();
		s_items.Clear();
		s_itemHashes.Clear();

		foreach (GameObject prefab in scene.m_prefabs)
		{
			// Player-built pieces and creatures are never treated as resource nodes, even if they
			// carry the same components.
			if (prefab == null || prefab.GetComponent<Piece>() != null || prefab.GetComponent<Character>() != null)
			{
				continue;
			}

			// Rocks and ore veins, single-part and multi-part.
			MineRock mineRock = prefab.GetComponent<MineRock>();
			if (mineRock != null)
			{
				Add(prefab, mineRock.m_dropItems, Category.Mining, MineRockRadius);
			}
			MineRock5 mineRock5 = prefab.GetComponent<MineRock5>();
			if (mineRock5 != null)
			{
				Add(prefab, mineRock5.m_dropItems, Category.Mining, MineRockRadius);
			}

			TreeLog treeLog = prefab.GetComponent<TreeLog>();
			if (treeLog != null)
			{
				// A log scatters its parts along its length, so its spawn distance plus a margin
				// is used as the radius.
				Add(prefab, treeLog.m_dropWhenDestroyed, Category.Woodcutting, treeLog.m_spawnDistance + LogMargin);
			}
			TreeBase treeBase = prefab.GetComponent<TreeBase>();
			if (treeBase != null)
			{
				Add(prefab, treeBase.m_dropWhenDestroyed, Category.Woodcutting, TreeRadius);
			}

			// Other destructibles that drop items when destroyed, classified by what can damage them.
			Destructible destructible = prefab.GetComponent<Destructible>();
			DropOnDestroyed dropOnDestroyed = prefab.GetComponent<DropOnDestroyed>();
			if (destructible != null && dropOnDestroyed != null && TryClassify(destructible, out Category category))
			{
				Add(prefab, dropOnDestroyed.m_dropWhenDestroyed, category, DestructibleRadius);
			}
		}

		// With no sources found the tracker stays inactive.
		Ready = s_sources.Count > 0;
		Plugin.Log.LogInfo($"Found {s_sources.Count} resource nodes dropping {s_itemHashes.Count} different items.");
		if (Plugin.LogSources.Value)
		{
			foreach (IGrouping<Category, SourceInfo> group in s_sources.Values.GroupBy(s => s.Category))
			{
				Plugin.Log.LogInfo($"{group.Key}: {string.Join(", ", group.Select(s => s.Name).OrderBy(n => n))}");
			}
		}
		Plugin.BindItems(s_items.Values);
	}

	/// <summary>
	/// Tree-type destructibles count as woodcutting. Otherwise the damage modifiers decide: anything that
	/// blunt, slash or pierce damage can hurt is skipped, and the rest must take either pickaxe or chop damage
	/// but not both.
	/// </summary>
	private static bool TryClassify(Destructible destructible, out Category category)
	{
		// Set before any return because it is an out parameter; it is only meaningful when true is
		// returned.
		category = Category.Woodcutting;
		if (destructible.m_destructibleType == DestructibleType.Tree)
		{
			return true;
		}
		HitData.DamageModifiers damages = destructible.m_damages;
		// Nodes any weapon can damage are not treated as resources.
		if (Hurts(damages.m_blunt) || Hurts(damages.m_slash) || Hurts(damages.m_pierce))
		{
			return false;
		}
		bool pickaxe = Hurts(damages.m_pickaxe);
		bool chop = Hurts(damages.m_chop);
		if (pickaxe == chop)
		{
			return false; // Open to both or to neither
		}
		category = pickaxe ? Category.Mining : Category.Woodcutting;
		return true;
	}

	private static bool Hurts(HitData.DamageModifier modifier)
	{
		return modifier != HitData.DamageModifier.Immune && modifier != HitData.DamageModifier.Ignore;
	}

	private static void Add(GameObject prefab, DropTable? table, Category category, float radius)
	{
		if (table == null || table.m_drops == null)
		{
			return;
		}
		// Must match ZDO.GetPrefab, which the tracker passes to TryGetSource.
		int prefabHash = prefab.name.GetStableHashCode();
		foreach (DropTable.DropData drop in table.m_drops)
		{
			if (drop.m_item == null || drop.m_item.GetComponent<ItemDrop>() == null)
			{
				continue;
			}
			if (!s_sources.TryGetValue(prefabHash, out SourceInfo source))
			{
				// A prefab with several drop components keeps the category of the first one added.
				source = new SourceInfo { Name = prefab.name, Category = category, Radius = radius };
				s_sources.Add(prefabHash, source);
			}
			// With several components the largest radius wins.
			source.Radius = Mathf.Max(source.Radius, radius);
			int itemHash = drop.m_item.name.GetStableHashCode();
			source.Items.Add(itemHash);
			s_itemHashes.Add(itemHash);
			// Keyed by the source's category, so the same item from mining and woodcutting gets
			// two separate config entries.
			if (!s_items.TryGetValue((source.Category, itemHash), out ItemInfo item))
			{
				item = new ItemInfo { Hash = itemHash, Name = drop.m_item.name, Category = source.Category };
				s_items.Add((source.Category, itemHash), item);
			}
			if (!item.Sources.Contains(prefab.name))
			{
				item.Sources.Add(prefab.name);
			}
		}
	}

	internal sealed class SourceInfo
	{
		public string Name = null!;
		public Category Category;
		public float Radius;
		public readonly HashSet<int> Items = new();
	}

	internal sealed class ItemInfo
	{
		public int Hash;
		public string Name = null!;
		public Category Category;
		public readonly List<string> Sources = new();
	}
}
