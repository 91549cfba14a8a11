/*
 * Passes an item to PreySpawner.PreserveCatch whenever it gets a rod or a synced holder, and
 * passes every item spawned from save data to PreySpawner.RestoreCatch, so caught prey is kept and
 * brought back with saves.
 */
using FishVsHunters.match;
using HarmonyLib;
using UnityEngine;

namespace FishVsHunters.patches
{
    [HarmonyPatch]
    internal static class CaughtFishPatch
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Item), nameof(Item.SetAttachedRod))]
        private static void RodPostfix(Item __instance)
        {
            PreySpawner.PreserveCatch(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Item), nameof(Item.SetSyncedHolder))]
        private static void HolderPostfix(Item __instance)
        {
            PreySpawner.PreserveCatch(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ItemManager), nameof(ItemManager.SpawnSavedItem))]
        private static void LoadedPostfix(Item __result)
        {
            // __result is the item that SpawnSavedItem has just created.
            PreySpawner.RestoreCatch(__result);
        }
    }
}
