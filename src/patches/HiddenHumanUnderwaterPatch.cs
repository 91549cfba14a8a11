/*
 * Stops underwater sounds from starting for a player whose human is hidden; calls that stop the
 * sounds pass through unchanged.
 */
using FishVsHunters.match;
using HarmonyLib;
using UnityEngine;

namespace FishVsHunters.patches
{
    [HarmonyPatch(typeof(PlayerUnderwater), nameof(PlayerUnderwater.SetSoundsPlaying))]
    internal static class HiddenHumanUnderwaterPatch
    {
        private static void Prefix(PlayerUnderwater __instance, ref bool shouldPlay)
        {
            // Stop requests need no player lookup.
            if (!shouldPlay) return;
            var player = __instance.GetComponentInParent<Player>();
            if (MatchController.IsHumanHidden(player))
                shouldPlay = false;
        }
    }
}
