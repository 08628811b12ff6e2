using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ServersideResourceMultiplier.Example;

/// <summary>
/// The start: does the host's part, loading the plugin and a small world, then takes typed commands.
/// </summary>
public static class Program
{
	private const string Usage = "usage: break <prefab> <x> <z> [hide|<health>] | drop <item> <stack> <x> <z> | wait <seconds> | piles";

	public static void Main()
	{
		World.LoadPlugin();
		World.Load(World.Prefabs());
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			try
			{
				switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
				{
					case ["break", string prefab, string x, string z]:
						World.Break(prefab, Number(x), Number(z), null);
						break;
					case ["break", string prefab, string x, string z, string how]:
						World.Break(prefab, Number(x), Number(z), how);
						break;
					case ["drop", string item, string stack, string x, string z]:
						World.Drop(item, int.Parse(stack, CultureInfo.InvariantCulture), Number(x), Number(z));
						break;
					case ["wait", string seconds]:
						World.Wait(Number(seconds));
						break;
					case ["piles"]:
						foreach (string pile in World.Piles())
						{
							Console.WriteLine(pile);
						}
						break;
					default:
						throw new FormatException();
				}
			}
			catch (FormatException)
			{
				Console.WriteLine(Usage);
			}
		}
	}

	internal static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}

/// <summary>
/// What the game's server with BepInEx does around the plugin: loads it, loads a world of resource nodes
/// and items, breaks nodes, drops piles and runs network updates.
/// </summary>
public static class World
{
	private static GameObject s_net;

	public static Plugin LoadPlugin()
	{
		var manager = new GameObject("BepInEx_Manager");
		Plugin plugin = manager.AddComponent<Plugin>();
		manager.SendMessage("Awake");
		return plugin;
	}

	public static List<GameObject> Prefabs()
	{
		GameObject stone = Item("Stone");
		GameObject copper = Item("CopperOre");
		GameObject tin = Item("TinOre");
		GameObject wood = Item("Wood");

		var rock = new GameObject("Rock");
		rock.AddComponent<MineRock>().m_dropItems = Drops(stone);
		var deposit = new GameObject("CopperDeposit");
		deposit.AddComponent<MineRock5>().m_dropItems = Drops(copper, stone);
		var tree = new GameObject("Tree");
		tree.AddComponent<TreeBase>().m_dropWhenDestroyed = Drops(wood);
		var log = new GameObject("TreeLog");
		TreeLog treeLog = log.AddComponent<TreeLog>();
		treeLog.m_dropWhenDestroyed = Drops(wood);
		treeLog.m_spawnDistance = 4;
		// A player's wall carries the same components as a node but must be skipped.
		GameObject wall = Destructible("StoneWall", DestructibleType.Default, Damages(false, true, false), stone);
		wall.AddComponent<Piece>();

		return new List<GameObject>
		{
			rock, deposit, tree, log, wall,
			Destructible("Stump", DestructibleType.Tree, Damages(true, true, true), wood),
			Destructible("TinVein", DestructibleType.Default, Damages(false, true, false), tin),
			stone, copper, tin, wood
		};
	}

	public static GameObject Destructible(string name, DestructibleType type, HitData.DamageModifiers damages, GameObject item)
	{
		var prefab = new GameObject(name);
		global::Destructible destructible = prefab.AddComponent<global::Destructible>();
		destructible.m_destructibleType = type;
		destructible.m_damages = damages;
		prefab.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(item);
		return prefab;
	}

	/// <summary>
	/// Damage modifiers that let weapons (blunt, slash, pierce), the pickaxe and the axe hurt a node or not.
	/// </summary>
	public static HitData.DamageModifiers Damages(bool weapons, bool pickaxe, bool chop)
	{
		HitData.DamageModifier weapon = Hurt(weapons);
		return new HitData.DamageModifiers { m_blunt = weapon, m_slash = weapon, m_pierce = weapon, m_pickaxe = Hurt(pickaxe), m_chop = Hurt(chop) };
	}

	public static void Load(List<GameObject> prefabs)
	{
		s_net = new GameObject("_NetworkManager");
		s_net.AddComponent<ZNet>();
		s_net.SendMessage("Awake");
		var scene = new GameObject("_NetScene");
		scene.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
		scene.SendMessage("Awake");
	}

	/// <summary>
	/// Puts a node at (x, 0, z) and breaks it: its ZDO destroyed, or with "hide" the routed Hide call, or with a
	/// number the routed area health call for area 0.
	/// </summary>
	public static void Break(string prefab, float x, float z, string how)
	{
		ZDO node = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0, z), Prefab(prefab).name.GetStableHashCode());
		if (how == null)
		{
			ZDOMan.instance.DestroyZDO(node);
		}
		else if (how == "hide")
		{
			ZRoutedRpc.instance.InvokeRoutedRPC(node.m_uid, "Hide");
		}
		else
		{
			ZRoutedRpc.instance.InvokeRoutedRPC(node.m_uid, "RPC_SetAreaHealth", 0, Program.Number(how));
		}
	}

	public static void Drop(string item, int stack, float x, float z)
	{
		GameObject prefab = Prefab(item);
		ItemDrop.ItemData data = (prefab.GetComponent<ItemDrop>() ?? throw new FormatException()).m_itemData.Clone();
		data.m_stack = stack;
		ItemDrop.SaveToZDO(data, ZDOMan.instance.CreateNewZDO(new Vector3(x, 0, z), prefab.name.GetStableHashCode()));
	}

	public static void Wait(float seconds)
	{
		for (int frame = 0; frame < Math.Round(seconds * 10); frame++)
		{
			Time.time += 0.1f;
			s_net.SendMessage("Update");
		}
	}

	/// <summary>
	/// Each item pile in the world as "item stack", oldest first.
	/// </summary>
	public static IEnumerable<string> Piles()
	{
		foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetByteArray(ZDOVars.s_itemData) != null).OrderBy(z => z.m_uid.ID))
		{
			var data = new ItemDrop.ItemData();
			ItemDrop.LoadFromZDO(data, zdo);
			yield return $"{ZNetScene.instance.GetPrefab(zdo.GetPrefab()).name} {data.m_stack}";
		}
	}

	private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name.GetStableHashCode()) ?? throw new FormatException();

	private static GameObject Item(string name)
	{
		var prefab = new GameObject(name);
		prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 50;
		prefab.AddComponent<ZNetView>();
		return prefab;
	}

	private static DropTable Drops(params GameObject[] items) => new() { m_drops = items.Select(i => new DropTable.DropData { m_item = i }).ToList() };

	private static HitData.DamageModifier Hurt(bool hurts) => hurts ? HitData.DamageModifier.Normal : HitData.DamageModifier.Immune;
}
