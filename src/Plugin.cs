/*
 * Acts as the BepInEx plugin entry point that wires the mod into the game. Awake runs once: it
 * loads settings, applies and checks the mutation and skin catalogs, registers the network
 * serializers, then applies every Harmony patch in the assembly. Update runs each frame: shared
 * ticks run first, host-only ticks run next while the local server is initialized, and keyboard
 * input is read last. OnGUI hands drawing to the match HUD, and quitting flushes the round
 * director.
 */
using System;
using BepInEx;
using FishNet.Object;
using FishVsHunters.match;
using FishVsHunters.net;
using FishVsHunters.ui;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FishVsHunters
{
    /// <summary>
    /// The constants are given to the BepInPlugin attribute, and Guid also serves as the Harmony
    /// instance id.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.fishvshunters.mod";
        public const string Name = "Fish vs Hunters";
        public const string Version = "0.8.7";

        /// <summary>
        /// Set once in Awake; stays null until then.
        /// </summary>
        private Harmony? _harmony;

        private void OnGUI()
        {
            MatchHud.Draw();
        }

        private void OnApplicationQuit()
        {
            RoundDirector.Flush();
        }

        private void Awake()
        {
            // Runs first because the remaining steps here, and every key check in Update, read
            // values from match.Config.
            match.Config.Init(this.Config);

            match.MutationCatalog.ApplyConfig();
            match.SkinCatalog.Validate();

            FishVsHunters.net.CustomSerializers.RegisterAll();

            this._harmony = new Harmony(Guid);
            // PatchAll applies every Harmony-annotated patch class in this assembly under the id
            // created above.
            this._harmony.PatchAll();

            Logger.LogInfo(
                $"{Name} v{Version} loaded. Role key: {match.Config.BecomeFishKey.Value}; host round-mode key: {match.Config.ToggleRestartKey.Value}.");
        }

        private void Update()
        {
            // These three run every frame on every peer, whether it hosts or not, and before any
            // input is read.
            NetHub.EnsureRegistered();
            MatchController.ClientPresentationTick();
            IslandRetention.Tick(this);

            // Server-only tick.
            if (Server.Instance != null && Server.Instance.IsServerInitialized)
            {
                FishRegistry.HostTick();
                PreySpawner.HostTick();
                MatchController.HostMatchTick();
            }

            // With no keyboard the input part is skipped for this frame, but the ticks above have
            // already run.
            var kb = Keyboard.current;
            if (kb == null)
            {
                return;
            }

            // Checked on its own and not chained with the keys below, so this key and the role key
            // can both act in the same frame.
            if (WasPressed(kb, match.Config.ToggleRestartKey.Value))
            {
                RoundDirector.ToggleMode();
            }

            // The role key takes priority: debug keys are read only in frames where it was not
            // pressed, and only while DebugToolsEnabled is on.
            if (WasPressed(kb, match.Config.BecomeFishKey.Value))
            {
                MatchController.RequestToggleFish();
            }
            else if (match.Config.DebugToolsEnabled.Value)
            {
                HandleDebugKeys(kb);
            }
        }

        /// <summary>
        /// Maps each configured debug key to one MatchController, PreySpawner or DebugTools call.
        /// Because it is an else-if chain, at most one action runs per frame, and when two keys go
        /// down together the one earlier in the chain wins.
        /// </summary>
        private static void HandleDebugKeys(Keyboard kb)
        {
            if (WasPressed(kb, match.Config.DebugGiveXp100Key.Value))
            {
                MatchController.DebugForceEvolve();
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG F7 -> next level/growth");
            }
            else if (WasPressed(kb, match.Config.DebugGiveXp500Key.Value))
            {
                MatchController.DebugGiveXp(500);
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG +500 biomass");
            }
            else if (WasPressed(kb, match.Config.DebugForceEvolveKey.Value))
            {
                MatchController.DebugForceEvolve();
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG force evolve");
            }
            else if (WasPressed(kb, match.Config.DebugSetLevelKey.Value))
            {
                MatchController.DebugSetLevel(match.Config.DebugSetLevelTarget.Value);
                UnityEngine.Debug.Log($"[FishVsHunters] DEBUG set level -> {match.Config.DebugSetLevelTarget.Value}");
            }
            else if (WasPressed(kb, match.Config.DebugHealKey.Value))
            {
                MatchController.DebugHeal();
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG heal");
            }
            else if (WasPressed(kb, match.Config.DebugDamageKey.Value))
            {
                MatchController.DebugDamage(match.Config.DebugDamageAmount.Value);
                UnityEngine.Debug.Log($"[FishVsHunters] DEBUG damage -{match.Config.DebugDamageAmount.Value}");
            }
            else if (WasPressed(kb, match.Config.DebugClearMutationsKey.Value))
            {
                MatchController.DebugClearMutations();
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG mutations cleared");
            }
            else if (WasPressed(kb, match.Config.DebugPrintStatsKey.Value))
            {
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG stats: " + MatchController.DebugStatsSummary());
            }
            else if (WasPressed(kb, match.Config.DebugPrintXpTableKey.Value))
            {
                FishVsHunters.debug.DebugTools.PrintXpTable();
            }
            else if (WasPressed(kb, match.Config.DebugForcePathChoiceKey.Value))
            {
                MatchController.DebugForcePathChoice();
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG force path choice");
            }
            else if (WasPressed(kb, match.Config.DebugChoosePrimalKey.Value))
            {
                MatchController.DebugChoosePath(EvolutionPath.Primal);
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG choose PRIMAL");
            }
            else if (WasPressed(kb, match.Config.DebugChooseIntelligenceKey.Value))
            {
                MatchController.DebugChoosePath(EvolutionPath.Intelligence);
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG choose INTELLIGENCE");
            }
            else if (WasPressed(kb, match.Config.DebugSpawnPreyKey.Value))
            {
                PreySpawner.DebugSpawnOne(MatchController.GetHostLocalFishRuntime());
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG spawn prey");
            }
            else if (WasPressed(kb, match.Config.DebugNearestHunterHpKey.Value))
            {
                // The probe point falls back in order: the local fish body, then the local player,
                // then the world origin.
                Vector3 p = MatchController.LocalFishBody != null
                    ? MatchController.LocalFishBody.transform.position
                    : (Player.LocalPlayer != null ? Player.LocalPlayer.Transform.position : Vector3.zero);
                FishVsHunters.debug.DebugTools.LogNearestHunterHp(p, match.Config.DebugNearestRange.Value);
            }
            else if (WasPressed(kb, match.Config.DebugTestBiteHunterKey.Value))
            {
                MatchController.LocalFishController?.DebugForceBite();
            }
            else if (WasPressed(kb, match.Config.DebugTankBuildKey.Value))
            {
                ApplyBuildPreset(new[] { MutationId.ThickSkin, MutationId.Armor, MutationId.Growth, MutationId.Ram }, 6, 3);
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG Tank build applied (ThickSkin+Armor+Growth+Ram x3, level 6)");
            }
            else if (WasPressed(kb, match.Config.DebugSpeedBuildKey.Value))
            {
                ApplyBuildPreset(new[] { MutationId.FastFins, MutationId.Dash, MutationId.SharpTeeth, MutationId.Bleed, MutationId.Sonar }, 6, 3);
                UnityEngine.Debug.Log("[FishVsHunters] DEBUG Speed/Damage build applied (FastFins+Dash+SharpTeeth+Bleed+Sonar x3, level 6)");
            }
        }

        /// <summary>
        /// Sets the level first, then applies the whole id list stacksEach times. For the tank
        /// preset that is level 6 followed by three passes over four mutations.
        /// </summary>
        private static void ApplyBuildPreset(MutationId[] ids, int level, int stacksEach)
        {
            MatchController.DebugSetLevel(level);
            for (int i = 0; i < stacksEach; i++)
            {
                MatchController.DebugApplyPreset(ids);
            }
        }

        /// <summary>
        /// The indexer can return null, which counts as not pressed. wasPressedThisFrame is true
        /// only on the frame the key goes down, so holding it does not repeat the action.
        /// </summary>
        private static bool WasPressed(Keyboard kb, Key key)
        {
            var k = kb[key];
            return k != null && k.wasPressedThisFrame;
        }
    }
}
