/*
 * Skips vanilla movement for Crab, Spidercrab, BowheadWhale and Fish instances that carry a
 * FishController, so only the controller moves them. Crab legs are fed the controller body's
 * rigidbody velocity with the vertical part dropped, so their animation follows player-driven
 * motion. Null instances and creatures without a controller run the vanilla code.
 */
using FishVsHunters.fish;
using HarmonyLib;
using UnityEngine;

namespace FishVsHunters.patches
{
    /// <summary>
    /// Vanilla Crab/Spidercrab/Whale movement is skipped for creatures driven
    /// by a player, and Crab legs follow the body's horizontal velocity.
    /// </summary>
    [HarmonyPatch]
    internal static class VanillaCrabMovementPatch
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Crab), "UpdateMovement")]
        private static bool CrabPrefix(Crab __instance)
        {
            // A FishController on the same GameObject marks the creature as player-driven;
            // returning false skips the vanilla method.
            return __instance == null || __instance.GetComponent<FishController>() == null;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Spidercrab), "UpdateMovement")]
        private static bool SpidercrabPrefix(Spidercrab __instance)
        {
            return __instance == null || __instance.GetComponent<FishController>() == null;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(BowheadWhale), "UpdateMovement")]
        private static bool WhalePrefix(BowheadWhale __instance)
        {
            return __instance == null || __instance.GetComponent<FishController>() == null;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(BowheadWhale), "FixedUpdate")]
        private static bool WhaleFixedPrefix(BowheadWhale __instance)
        {
            // The whole FixedUpdate is skipped for driven whales, not only their movement.
            return __instance == null || __instance.GetComponent<FishController>() == null;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(CrabLegs), "GetHorizontalVelocity")]
        private static void LegVelocityPostfix(CrabLegs __instance, ref Vector3 __result)
        {
            // GetComponentInParent also finds a controller on the legs' own object or on any
            // ancestor.
            FishController controller = __instance != null
                ? __instance.GetComponentInParent<FishController>() : null;
            // If any link is missing, the vanilla velocity is kept.
            if (controller == null || controller.Body == null || controller.Body.Rig == null) return;
            __result = controller.Body.Rig.linearVelocity;
            // For example, a velocity of (2, -5, 1) becomes (2, 0, 1).
            __result.y = 0f;
        }
    }

    [HarmonyPatch(typeof(Fish), "UpdateMovement")]
    internal static class VanillaFishFlapPatch
    {
        private static bool Prefix(Fish __instance)
        {
            // Same check as the crab prefixes, applied to plain fish.
            return __instance == null || __instance.GetComponent<FishController>() == null;
        }
    }
}
