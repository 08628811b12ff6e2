using System.Collections.Generic;
using UnityEngine;

namespace ServersideResourceMultiplier;

/// <summary>
/// Watches resource nodes breaking and the drop piles that appear afterwards. A break is remembered for a short
/// time, and a new pile of a matching item close enough in time and space has its stack scaled.
/// </summary>
internal static class DropTracker
{
	// Added to the data revision of a rewritten pile so clients treat the scaled stack as newer.
	private const uint RevisionMargin = 10;

	// A very large amount on one tree or rock could otherwise make this spawn hundreds of ZDOs at once.
	private const int MaxExtraPiles = 50;

	/// <summary>
	/// Both hashes are compared against the routed RPC method hash, so the strings must match the
	/// game's RPC names exactly.
	/// </summary>
	private static readonly int s_setAreaHealthHash = "RPC_SetAreaHealth".GetStableHashCode();
	private static readonly int s_hideHash = "Hide".GetStableHashCode();

	private static readonly List<PendingDrop> s_pending = new();
	private static readonly List<BreakEvent> s_events = new();
	/// <summary>
	/// Piles this class spawns itself; they are skipped once so an extra pile is never scaled
	/// again.
	/// </summary>
	private static readonly HashSet<ZDOID> s_ownSpawns = new();

	private static bool Active => Plugin.Enabled.Value && SourceIndex.Ready && ZNet.instance != null && ZNet.instance.IsServer();

	internal static void Reset()
	{
		s_pending.Clear();
		s_events.Clear();
		s_ownSpawns.Clear();
	}

	internal static void OnZdoCreated(ZDO zdo)
	{
		if (zdo == null || !Active)
		{
			return;
		}
		// Every new ZDO is queued; whether it is a resource pile is only known once Tick looks it
		// up.
		s_pending.Add(new PendingDrop { Id = zdo.m_uid, Time = Time.time });
	}

	internal static void OnZdoDestroyed(ZDO zdo)
	{
		if (!Active)
		{
			return;
		}
		AddEvent(zdo);
	}

	/// <summary>
	/// A part of a node whose area health is set to zero or below, or a node being hidden, counts as a break.
	/// Area health updates that leave health above zero are ignored.
	/// </summary>
	internal static void OnRoutedRpc(ZRoutedRpc.RoutedRPCData data)
	{
		if (data.m_targetZDO.IsNone() || !Active)
		{
			return;
		}
		if (data.m_methodHash == s_setAreaHealthHash)
		{
			ZPackage package = data.m_parameters;
			// The parameters are read in place, so the read position is restored afterwards for
			// the game's own handler.
			int position = package.GetPos();
			package.ReadInt(); // area
			float health = package.ReadSingle();
			package.SetPos(position);
			if (health > 0)
			{
				return;
			}
		}
		else if (data.m_methodHash != s_hideHash)
		{
			return;
		}
		AddEvent(ZDOMan.instance.GetZDO(data.m_targetZDO));
	}

	private static void AddEvent(ZDO zdo)
	{
		if (zdo == null || !SourceIndex.TryGetSource(zdo.GetPrefab(), out SourceIndex.SourceInfo source))
		{
			return;
		}
		s_events.Add(new BreakEvent { Position = zdo.GetPosition(), Time = Time.time, Source = source });
	}

	/// <summary>
	/// Drops old break events and checks everything waiting here. Breaks older than twice the match window
	/// are forgotten; pending piles that found no break within the window are given up.
	/// </summary>
	internal static void Tick()
	{
		if (!Active)
		{
			if (s_pending.Count > 0 || s_events.Count > 0)
			{
				Reset();
			}
			return;
		}
		float now = Time.time;
		float window = Plugin.MatchWindowSeconds.Value;
		for (int i = s_events.Count - 1; i >= 0; i--)
		{
			// Breaks are kept for twice the window because a pile may be matched up to a window
			// after it was created, against a break up to a window before that.
			if (now - s_events[i].Time > window * 2)
			{
				RemoveSwapBack(s_events, i);
			}
		}

		for (int i = s_pending.Count - 1; i >= 0; i--)
		{
			if (TryProcess(s_pending[i], now, window))
			{
				RemoveSwapBack(s_pending, i);
			}
		}
	}

	private static bool TryProcess(PendingDrop pending, float now, float window)
	{
		ZDO zdo = ZDOMan.instance.GetZDO(pending.Id);
		if (zdo == null)
		{
			// The ZDO is gone, picked up or destroyed, so there is nothing left to scale.
			return true;
		}
		if (s_ownSpawns.Remove(pending.Id))
		{
			return true;
		}
		int prefabHash = zdo.GetPrefab();
		if (!SourceIndex.IsResourceItem(prefabHash))
		{
			return true;
		}

		// Returning false keeps the pile queued for the next tick; once expired it is dropped
		// unscaled.
		bool expired = now - pending.Time > window;
		byte[] data = zdo.GetByteArray(ZDOVars.s_itemData);
		// The item data may not have been written yet.
		if (data == null || data.Length <= 2)
		{
			return expired;
		}

		if (!TryFindEvent(prefabHash, zdo.GetPosition(), pending.Time, window, out BreakEvent match))
		{
			return expired;
		}
		Apply(zdo, prefabHash, match);
		return true;
	}

	/// <summary>
	/// Finds the most recent break close enough in time whose node drops this item and lies within the
	/// node's radius of the pile.
	/// </summary>
	private static bool TryFindEvent(int itemHash, Vector3 position, float dropTime, float window, out BreakEvent match)
	{
		for (int i = s_events.Count - 1; i >= 0; i--)
		{
			BreakEvent candidate = s_events[i];
			// A break may also come after the pile, for instance when the hide RPC arrives late,
			// hence the absolute difference.
			if (Mathf.Abs(candidate.Time - dropTime) > window)
			{
				continue;
			}
			if (!candidate.Source.Items.Contains(itemHash))
			{
				continue;
			}
			if ((candidate.Position - position).sqrMagnitude > candidate.Source.Radius * candidate.Source.Radius)
			{
				continue;
			}
			match = candidate;
			return true;
		}
		match = default;
		return false;
	}

	private static void Apply(ZDO zdo, int prefabHash, BreakEvent ev)
	{
		GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
		ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
		if (itemDrop == null)
		{
			return;
		}

		// Read the pile's stored item data so the rewritten piles keep everything but the stack size.
		ItemDrop.ItemData data = itemDrop.m_itemData.Clone();
		data.m_dropPrefab = prefab;
		// The prefab's template supplies shared data; LoadFromZDO then overwrites stack, quality
		// and other per-pile fields from the pile.
		ItemDrop.LoadFromZDO(data, zdo);
		// A pile already picked up is left alone so the scaled amount is not paid out twice.
		if (data.m_pickedUp)
		{
			return;
		}

		float multiplier = Plugin.GetMultiplier(ev.Source.Category, prefabHash);
		int original = data.m_stack;
		int amount = Scale(original, multiplier);
		if (amount == original)
		{
			return;
		}
		if (Plugin.LogMatches.Value)
		{
			Plugin.Log.LogInfo($"{ev.Source.Name} -> {prefab.name} x{original} => x{amount} (multiplier {multiplier:0.##})");
		}

		if (amount <= 0)
		{
			// Nothing left: remove the pile.
			zdo.SetOwner(ZDOMan.GetSessionID());
			ZDOMan.instance.DestroyZDO(zdo);
			return;
		}

		int maxStack = Mathf.Max(1, data.m_shared.m_maxStackSize);
		// Example: amount 130 with max stack 50 leaves 50 here and spawns piles of 50 and 30.
		data.m_stack = Mathf.Min(amount, maxStack);
		ItemDrop.SaveToZDO(data, zdo);
		zdo.DataRevision += RevisionMargin;

		// Whatever does not fit in the first pile is spawned as further full or partial stacks.
		int remaining = amount - data.m_stack;
		// Anything beyond MaxExtraPiles full stacks is not paid out.
		for (int i = 0; remaining > 0 && i < MaxExtraPiles; i++)
		{
			int portion = Mathf.Min(remaining, maxStack);
			SpawnPile(zdo, prefab, prefabHash, data, portion);
			remaining -= portion;
		}
	}

	private static void SpawnPile(ZDO original, GameObject prefab, int prefabHash, ItemDrop.ItemData data, int stack)
	{
		Vector3 position = original.GetPosition() + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0.25f, UnityEngine.Random.Range(-0.5f, 0.5f));
		ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefabHash);
		// Recorded before CreateNewZDO's patched postfix entry is processed, so Tick discards it
		// instead of rematching it.
		s_ownSpawns.Add(zdo.m_uid);

		ZNetView nview = prefab.GetComponent<ZNetView>();
		zdo.Persistent = nview.m_persistent;
		zdo.Type = nview.m_type;
		zdo.Distant = nview.m_distant;
		zdo.SetPrefab(prefabHash);
		zdo.SetRotation(original.GetRotation());

		// Carry over the original pile's spawn time.
		zdo.Set(ZDOVars.s_spawnTime, original.GetLong(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks));

		ItemDrop.ItemData piece = data.Clone();
		piece.m_stack = stack;
		ItemDrop.SaveToZDO(piece, zdo);

		zdo.SetOwner(original.GetOwner());
	}

	/// <summary>
	/// Rounds the expected amount down and resolves the fraction with a roll, so the average payout matches
	/// the multiplier.
	/// </summary>
	private static int Scale(int stack, float multiplier)
	{
		float expected = stack * multiplier;
		int amount = Mathf.FloorToInt(expected);
		// Example: stack 3 at multiplier 1.5 gives 4.5, so 4 always and 5 half of the time.
		if (UnityEngine.Random.value < expected - amount)
		{
			amount++;
		}
		return amount;
	}

	private static void RemoveSwapBack<T>(List<T> list, int index)
	{
		int last = list.Count - 1;
		// Order is not kept; both loops walk backwards so the swapped-in element has already been
		// visited.
		list[index] = list[last];
		list.RemoveAt(last);
	}

	private struct BreakEvent
	{
		public Vector3 Position;
		public float Time;
		public SourceIndex.SourceInfo Source;
	}

	private struct PendingDrop
	{
		public ZDOID Id;
		public float Time;
	}
}
