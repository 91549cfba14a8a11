/*
 * Turns a player's input block on while their human is hidden, unless MatchController counts them
 * as an intelligence fish; otherwise the vanilla result stands.
 */
using FishVsHunters.fish;
using FishVsHunters.match;
using HarmonyLib;

namespace FishVsHunters.patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.BlockInputs), MethodType.Getter)]
    internal static class FishInputBlockPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (MatchController.IsHumanHidden(__instance) && !MatchController.IsIntelligenceFish(__instance))
                __result = true;
        }
    }
}
