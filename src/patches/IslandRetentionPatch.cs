/*
 * Hooks island loading, travel and unloading into IslandRetention. A transpiler swaps the one
 * scene-load call in ProcessRequest for IslandRetention.LoadOnce, and prefixes route queueing and
 * requests through IslandRetention and wrap the travel coroutine so it can be tracked. While
 * KeepDuringTravel is set, the unload-all routine is replaced by one that unloads nothing. Islands
 * and spawn managers are recorded as they start, the current island is selected on each island
 * change, and protected items are taken out of the far-away cleanup list.
 */
using FishVsHunters.match;
using HarmonyLib;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;

namespace FishVsHunters.patches
{
    [HarmonyPatch]
    internal static class IslandLoadOncePatch
    {
        /// <summary>
        /// ProcessRequest is a coroutine, so its body runs inside the enumerator's MoveNext, and
        /// that is the method that must be patched.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.EnumeratorMoveNext(AccessTools.Method(
                typeof(IslandManager), nameof(IslandManager.ProcessRequest)));
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo original = AccessTools.Method(typeof(UnityEngine.SceneManagement.SceneManager),
                nameof(UnityEngine.SceneManagement.SceneManager.LoadSceneAsync),
                new[] { typeof(int), typeof(UnityEngine.SceneManagement.LoadSceneMode) });
            MethodInfo replacement = AccessTools.Method(typeof(IslandRetention), nameof(IslandRetention.LoadOnce));
            int replacements = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Only the call target changes; the int and LoadSceneMode arguments already on the
                // stack go to LoadOnce, so it has to accept the same arguments.
                if (instruction.Calls(original))
                {
                    instruction.operand = replacement;
                    replacements++;
                }
                yield return instruction;
            }
            // Zero or several matching calls throws while Harmony applies the patch, so a method
            // that does not match fails at once instead of being half-patched.
            if (replacements != 1)
                throw new System.InvalidOperationException("Island loading patch: expected exactly one LoadSceneAsync call.");
        }
    }

    [HarmonyPatch(typeof(DazedUtils), nameof(DazedUtils.AllPlayersNearbyCheck))]
    internal static class IslandTravelPatch
    {
        [HarmonyPostfix]
        private static void Postfix(UnityEngine.Vector3 point, float dist, ref bool __result)
        {
            // The postfix can only turn false into true; a true vanilla result is left alone.
            if (__result) return;
            bool includesHumanOrFish = false;
            // Squared distances avoid square roots: dist 10 gives a threshold of 100, so a player
            // 12 units away (144) keeps the result false.
            float threshold = dist * dist;
            foreach (Player player in PlayerManager.Players)
            {
                // A null entry ends the check and leaves the result false.
                if (player == null) return;
                // Hidden humans and fish owners are skipped rather than measured, but they are
                // noted.
                if (MatchController.IsHumanHidden(player) ||
                    FishRegistry.GetByOwner(player.Owner) != null)
                {
                    includesHumanOrFish = true;
                    continue;
                }
                // A dead player is measured at their corpse's position.
                var position = player.Dying.IsDead ? player.Dying.DeadPlayer.transform.position : player.Transform.position;
                if ((position - point).sqrMagnitude >= threshold) return;
            }
            // The result becomes true only when every measured player is in range and at least one
            // player was skipped.
            if (includesHumanOrFish) __result = true;
        }
    }

    [HarmonyPatch]
    internal static class IslandRetentionPatch
    {
        [HarmonyPrefix, HarmonyPatch(typeof(IslandManager), nameof(IslandManager.QueueRequest))]
        private static bool QueuePrefix(byte islandId)
        {
            return IslandRetention.Queue(islandId);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(IslandManager), nameof(IslandManager.ProcessRequest))]
        private static void RequestPrefix(byte islandId)
        {
            // Island id byte.MaxValue clears retention before the request is recorded.
            if (islandId == byte.MaxValue) IslandRetention.Reset();
            // This runs before the vanilla body, so retention knows the requested island before
            // any loading starts.
            IslandRetention.Request(islandId);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(IslandManager), nameof(IslandManager.ProcessRequest))]
        private static void RequestPostfix(ref IEnumerator __result)
        {
            // The caller receives the wrapper, so IslandRetention sees travel progress as the
            // coroutine advances.
            __result = IslandRetention.TrackTravel(__result);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(IslandManager), "OnDestroy")]
        private static void DestroyPostfix()
        {
            // Clears retention when the island manager is destroyed, so no state outlives it.
            IslandRetention.Reset();
        }

        [HarmonyPrefix, HarmonyPatch(typeof(IslandManager), nameof(IslandManager.UnloadAllIslandsRoutine))]
        private static bool UnloadPrefix(ref IEnumerator __result)
        {
            // Without travel retention, the vanilla unload runs as usual.
            if (!IslandRetention.KeepDuringTravel) return true;
            __result = KeepIslands();
            return false;
        }

        /// <summary>
        /// Stands in for the unload. No island is unloaded, but an initialized server still gives
        /// the item manager its island-unloaded notice, and the coroutine ends at once.
        /// </summary>
        private static IEnumerator KeepIslands()
        {
            if (Server.Instance != null && Server.Instance.IsServerInitialized)
                ItemManager.OnIslandUnloaded();
            yield break;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Island), "Awake")]
        private static void IslandPostfix(Island __instance)
        {
            // Each island reaches Record twice, here on Awake and again on Start.
            IslandRetention.Record(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Island), "Start")]
        private static void IslandStartPostfix(Island __instance)
        {
            IslandRetention.Record(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(SpawnManager), "Awake")]
        private static void SpawnPostfix(SpawnManager __instance)
        {
            IslandRetention.Record(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(IslandManager), nameof(IslandManager.OnIslandChange))]
        private static void ChangedPostfix()
        {
            IslandRetention.SelectCurrent();
        }

        /// Items protected by the island retention are kept out of the
        /// far-away item cleanup.
        [HarmonyPrefix, HarmonyPatch(typeof(ItemManager), nameof(ItemManager.RemoveItemsFarAwar))]
        private static void CleanupPrefix(System.Collections.Generic.List<Item> toRemove)
        {
            // The caller's list is edited in place before the vanilla method reads it, and every
            // item ProtectFromCleanup accepts is removed.
            toRemove.RemoveAll(IslandRetention.ProtectFromCleanup);
        }
    }
}
