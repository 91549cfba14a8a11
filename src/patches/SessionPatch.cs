using FishVsHunters.net;
using FishVsHunters.fish;
using FishNet;
using HarmonyLib;
using Steamworks;
using System.Reflection;
using UnityEngine;

namespace FishVsHunters.patches
{
    /// <summary>
    /// Resets round state when the client or server stops and guards respawns and saves.
    /// </summary>
    [HarmonyPatch]
    internal static class SessionPatch
    {
        /// <summary>
        /// The client state is reset before the game's own client stop logic runs.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Server), "OnStopClient")]
        private static void StopClient() => NetHub.ResetClient();
        /// <summary>
        /// Round state is flushed before the server stops, while it still exists. StopServer then
        /// tears it down afterwards.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Server), "OnStopServer")]
        private static void BeforeStopServer()
        {
            FishVsHunters.match.RoundDirector.Flush();
        }
        [HarmonyPostfix, HarmonyPatch(typeof(Server), "OnStopServer")]
        private static void StopServer() => FishVsHunters.match.RoundDirector.StopServer();

        /// <summary>
        /// Each server save flushes round state first, so the saved data includes it.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(SaveManager), "SaveServer")]
        private static void Save() => FishVsHunters.match.RoundDirector.Flush();

        /// Server respawns are skipped while the round director locks them.
        [HarmonyPrefix, HarmonyPatch(typeof(Server), "RpcLogic___RespawnPlayer___2210451296")]
        private static bool RespawnPrefix()
        {
            return !FishVsHunters.match.RoundDirector.LockRespawn;
        }

        /// Local respawns wait while the client round is locked.
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerDying), nameof(PlayerDying.LocalRespawn))]
        private static bool LocalRespawnPrefix()
        {
            // Returning false defers the respawn. The HUD tells the player to wait for the round
            // to end.
            return !NetHub.ClientRoundLocked;
        }

        /// Player-controlled and wild fish are never saved as world items.
        [HarmonyPostfix, HarmonyPatch(typeof(SaveManager), nameof(SaveManager.CanSaveWorldItem))]
        private static void WorldItemPostfix(Item item, ref bool __result)
        {
            // Only items the game would already save are checked. A creature found in the registry
            // or marked wild is then excluded.
            if (__result && item != null && item.Creature != null &&
                (FishVsHunters.match.FishRegistry.GetByBody(item.Creature) != null ||
                 FishVsHunters.match.PreySpawner.IsWild(item.Creature)))
                __result = false;
        }
    }

    [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.LeaveLobby))]
    internal static class SteamShutdownPatch
    {
        /// <summary>
        /// Only the "not initialized" exception is swallowed. Any other failure still propagates.
        /// </summary>
        private static void LeaveIfAvailable(CSteamID lobby)
        {
            try { SteamMatchmaking.LeaveLobby(lobby); }
            catch (System.InvalidOperationException e)
                when (e.Message == "Steamworks is not initialized.")
            {
                Debug.Log("[FishVsHunters] Steam already shut down; finishing local lobby cleanup.");
            }
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            // Steam may already be shut down when the lobby is left; only the
            // LeaveLobby call is guarded, every other cleanup step stays intact.
            MethodInfo original = AccessTools.Method(typeof(SteamMatchmaking), nameof(SteamMatchmaking.LeaveLobby));
            MethodInfo replacement = AccessTools.Method(typeof(SteamShutdownPatch), nameof(LeaveIfAvailable));
            int count = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(original))
                {
                    instruction.operand = replacement;
                    count++;
                }
                yield return instruction;
            }
            // Patching is aborted unless exactly one LeaveLobby call was replaced.
            if (count != 1)
                throw new System.InvalidOperationException("Steam shutdown patch expected one LeaveLobby call.");
        }
    }
}
