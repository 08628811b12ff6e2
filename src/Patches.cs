using HarmonyLib;
using UnityEngine;

namespace ServersideResourceMultiplier;

/// <summary>
/// Harmony patches hooking the drop tracker into the game.
/// </summary>
[HarmonyPatch]
internal static class Patches
{
	// ZDOMan.instance does not exist yet when the plugin wakes, so the destroy callback is hooked here once
	// the scene is up.
	[HarmonyPatch(typeof(ZNetScene), "Awake")]
	[HarmonyPostfix]
	[HarmonyPriority(Priority.Last)]
	private static void ZNetScene_Awake(ZNetScene __instance)
	{
		// A new scene means a new world, so state from a previous one is dropped before the index
		// is rebuilt.
		DropTracker.Reset();
		SourceIndex.Build(__instance);
		// Subscribed on every scene Awake; the handler is never removed here.
		ZDOMan.instance.m_onZDODestroyed += DropTracker.OnZdoDestroyed;
	}

	/// <summary>
	/// Runs once per network update. Config reloads requested by the file watcher are handled here, on the
	/// game's thread, and pending drops are checked.
	/// </summary>
	[HarmonyPatch(typeof(ZNet), "Update")]
	[HarmonyPostfix]
	private static void ZNet_Update()
	{
		Plugin.Instance.OnNetUpdate();
	}

	/// <summary>
	/// Only this overload is patched; the spawned piles of SpawnPile also pass through it.
	/// </summary>
	[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO), typeof(ZDOID), typeof(Vector3), typeof(int))]
	[HarmonyPostfix]
	private static void ZDOMan_CreateNewZDO(ZDO __result)
	{
		DropTracker.OnZdoCreated(__result);
	}

	// Prefix, so the target ZDO is still there when the break is recorded.
	[HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
	[HarmonyPrefix]
	private static void ZRoutedRpc_HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
	{
		DropTracker.OnRoutedRpc(data);
	}
}
