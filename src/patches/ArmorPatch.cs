/*
 * Cuts positive damage to player-driven fish bodies on the server by their armor percentage, and
 * records on the fish's runtime when it was last hit.
 */
using FishVsHunters.fish;
using FishVsHunters.match;
using HarmonyLib;
using UnityEngine;
namespace FishVsHunters.patches
{
    [HarmonyPatch(typeof(Creature), "ServerChangeHp")]
    internal static class ArmorPatch
    {
        private static void Prefix(Creature __instance, ref int damage)
        {
            if (damage <= 0 || !__instance.IsServerInitialized) return;
            var runtime = FishRegistry.GetByBody(__instance);
            if (runtime == null) return;
            runtime.LastDamageTime = Time.time;
            float armor = runtime.Stats.ArmorPercent;
            // For example, 10 damage at 30% armor gives 7; at 99% armor it rounds to 0 and is
            // raised to the minimum of 1.
            if (armor > 0) damage = Mathf.Max(1, Mathf.RoundToInt(damage * (1 - armor / 100)));
        }
    }
}
