using FishVsHunters.match;
using HarmonyLib;
using UnityEngine;

namespace FishVsHunters.patches
{
    /// <summary>
    /// A player whose owner currently controls a fish body takes no damage.
    /// </summary>
    [HarmonyPatch(typeof(PlayerVitals), nameof(PlayerVitals.TakeDamage))]
    internal static class HiddenHumanDamagePatch
    {
        /// <summary>
        /// Returning false skips the game's damage. That happens only when the owner has a
        /// registered fish with a live body.
        /// </summary>
        private static bool Prefix(PlayerVitals __instance)
        {
            // Vitals without a parent Player fall through to normal damage.
            var player = __instance != null ? __instance.GetComponentInParent<Player>() : null;
            if (player == null) return true;
            FishRuntime runtime = FishRegistry.GetByOwner(player.Owner);
            return runtime == null || runtime.Body == null;
        }
    }
}
