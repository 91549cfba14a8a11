/*
 * Runs a fish-versus-humans mode on both server and client. On the server, request handlers check
 * the sending connection and spawn or despawn fish bodies through FishBody. They keep one
 * FishRuntime per connection in FishRegistry and drive progression: XP raises Level up to the
 * current form's cap, a gate then asks once for a path and then for a new form, and other level
 * gains offer up to three mutations. Each change is pushed back with NetHub.SendPrivateState. On
 * clients, ReconcileRoster turns the roster into hidden human players and, for the local player, a
 * FishController attached to its owned body. ClientPresentationTick keeps that hiding in force,
 * and ResetClient clears the shared static maps and controller.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using FishNet.Connection;
using FishNet.Object;
using FishVsHunters.fish;
using FishVsHunters.net;
using HarmonyLib;
using UnityEngine;

namespace FishVsHunters.match
{
    /// <summary>
    /// Static, so the hidden-human maps and the local controller persist between matches until
    /// ResetClient or ReconcileRoster clears them.
    /// </summary>
    internal static class MatchController
    {
        /// <summary>
        /// The local client counts as a fish exactly while AttachLocalFishComponents has a
        /// controller attached; the server registry is not consulted.
        /// </summary>
        public static bool IsLocalFish => _myFishController != null;
        public static Creature LocalFishBody => _myFishController != null ? _myFishController.Body : null;
        public static FishController LocalFishController => _myFishController;
        /// <summary>
        /// True only for players whose renderers and colliders HideHuman has switched off on this
        /// client.
        /// </summary>
        public static bool IsHumanHidden(Player player) => player != null && _hiddenHumans.ContainsKey(player);
        /// <summary>
        /// For the local player the attached controller's path is read first. Other players, and
        /// the local player before attach, fall back to the registry entry for the player's
        /// connection, giving false when none is found.
        /// </summary>
        public static bool IsIntelligenceFish(Player player)
        {
            if (player == null) return false;
            if (player == Player.LocalPlayer && _myFishController != null) return _myFishController.Path == EvolutionPath.Intelligence;
            var runtime = FishRegistry.GetByOwner(player.Owner);
            return runtime != null && runtime.Path == EvolutionPath.Intelligence;
        }

        /// <summary>
        /// Checked in HandleBecomeFishRequest against FishRegistry.All.Count; with 2, a third join
        /// request is refused until a fish leaves.
        /// </summary>
        private const int MaxSimultaneousFish = 2;

        /// <summary>
        /// Keyed by the human Player; holds what HideHuman switched off so ShowHuman can put it
        /// back. Membership in this map is what IsHumanHidden reports.
        /// </summary>
        private static readonly Dictionary<Player, HiddenHumanState> _hiddenHumans =
            new Dictionary<Player, HiddenHumanState>();

        // The fish body each hidden human is currently represented by.
        private static readonly Dictionary<Player, Creature> _fishBodyByHuman = new Dictionary<Player, Creature>();

        /// <summary>
        /// Snapshot taken once per hiding. RendererStates and ColliderStates run parallel to
        /// Renderers and Colliders by index, holding each component's enabled flag from before it
        /// was turned off.
        /// </summary>
        private class HiddenHumanState
        {
            public Renderer[] Renderers;
            public Collider[] Colliders;
            public bool HadMovementEnabled;
            public bool HadKinematic;
            public bool[] RendererStates;
            public bool[] ColliderStates;
        }

        // Local client state
        private static FishController _myFishController;
        /// <summary>
        /// Time.time before which WarnAttachStuck stays silent.
        /// </summary>
        private static float _nextAttachStuckWarning;

        /// <summary>
        /// For every hidden human this disables movement, mutes underwater sounds, turns back off
        /// any captured renderer or collider that came on again, and freezes a non-kinematic
        /// rigidbody. Only the arrays captured in HideHuman are covered, so components added to the
        /// player afterwards are left alone.
        /// </summary>
        public static void ClientPresentationTick()
        {
            // Re-assert every frame so nothing can flip a hidden human back to visible.
            if (_hiddenHumans.Count == 0) return;
            foreach (var kvp in _hiddenHumans)
            {
                var human = kvp.Key;
                var state = kvp.Value;
                // A destroyed player compares equal to null under Unity's rules and is skipped
                // here; its entry is pruned in ReconcileRoster.
                if (human == null) continue;

                if (human.Movement != null) human.Movement.enabled = false;
                // Mute the underwater sounds directly too.
                if (human.Underwater != null) human.Underwater.SetSoundsPlaying(false);

                if (state.Renderers != null)
                    foreach (var r in state.Renderers)
                        if (r != null && r.enabled) r.enabled = false;
                if (state.Colliders != null)
                    foreach (var c in state.Colliders)
                        if (c != null && c.enabled) c.enabled = false;

                var rb = human.Rigidbody;
                // Velocity is zeroed first to drop any momentum before the body is frozen; the
                // original kinematic flag was stored in HadKinematic for ShowHuman.
                if (rb != null && !rb.isKinematic)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.isKinematic = true;
                }
            }
        }

        //  Client -> server requests

        public static void RequestToggleFish()
        {
            // The direction is chosen from the client's own view: with a controller attached it
            // asks to leave, otherwise to become a fish. The server checks both cases again.
            if (IsLocalFish) RequestLeaveFish();
            else NetHub.SendBecomeFishRequest(leave: false);
        }

        public static void RequestLeaveFish()
        {
            // With no controller attached there is nothing to leave, so no message is sent.
            if (!IsLocalFish) return;
            NetHub.SendBecomeFishRequest(leave: true);
        }

        //  Server-side request handling

        public static void HandleBecomeFishRequest(NetworkConnection conn, bool leave)
        {
            // Server entry for both join and leave requests. conn is read through ?. here because
            // the log runs before conn is checked.
            Debug.Log($"[FishVsHunters] received {(leave ? "leave" : "become-fish")} request from conn#{conn?.ClientId.ToString() ?? "?"}.");

            // Only an initialized server may change the fish set; any other caller returns after
            // logging.
            if (Server.Instance == null || !Server.Instance.IsServerInitialized)
            {
                Debug.LogWarning("[FishVsHunters] request denied: server is not initialized.");
                return;
            }
            if (conn == null || !conn.IsActive) return;

            // While respawn is locked, a leave from a fish that is eliminated, bodiless or dead is
            // ignored and the fish stays registered; a living fish can still leave.
            if (leave)
            {
                var existing = FishRegistry.GetByOwner(conn);
                if (RoundDirector.LockRespawn && existing != null)
                {
                    bool alreadyDead = existing.Eliminated || existing.Body == null || existing.Body.IsDead;
                    if (alreadyDead) return;
                }
                // DespawnFish passes forget: true, so the round director also drops this fish's
                // stable id.
                if (existing != null) DespawnFish(existing);
                return;
            }

            // A connection owns at most one fish, enforced by this lookup by owner.
            if (FishRegistry.GetByOwner(conn) != null)
            {
                Debug.LogWarning($"[FishVsHunters] conn#{conn.ClientId} request denied: already a fish.");
                return;
            }

            if (FishRegistry.All.Count >= MaxSimultaneousFish)
            {
                Debug.Log($"[FishVsHunters] Fish slots full ({MaxSimultaneousFish}/{MaxSimultaneousFish}), request denied.");
                return;
            }

            // The human Player supplies spawn position, facing and health, so a request arriving
            // before it spawns is refused.
            var playerInstance = PlayerManager.Players.Find(p => p.Owner == conn);
            if (playerInstance == null)
            {
                Debug.LogWarning($"[FishVsHunters] conn#{conn.ClientId} request denied: matching Player is not spawned yet.");
                return;
            }

            var playerPos = playerInstance.Transform.position;
            // A human at zero health or below cannot turn into a fish.
            if (playerInstance.Vitals.Health <= 0) return;

            RoundDirector.Grace();

            // Only the yaw of the player's rotation is kept, so the fish spawns level whatever the
            // player's pitch was.
            var spawnRot = Quaternion.Euler(0f, playerInstance.CurPlayerRot.eulerAngles.y, 0f);

            // A freshly spawned fish always starts at level 1 of the start form.
            var startSkin = SkinCatalog.StartSkin;
            // Without a start skin the configured prefab name is used. The two false flags fill
            // the same parameters that skin swaps take from AllowNonFishPrefab and
            // AllowBossPrefab.
            var fishBody = FishBody.Spawn(playerPos, spawnRot, conn,
                startSkin != null ? startSkin.CreaturePrefabId : Config.FishPrefabName.Value, false, false);
            if (fishBody == null) return;   // spawn failed - leave the player a human, nothing registered

            var runtime = new FishRuntime { Body = fishBody, OwnerConn = conn };
            runtime.SkinId = startSkin != null ? startSkin.Id : null;
            runtime.Level = 1;
            // StableId is the SteamID as text when it is nonzero; a zero id leaves it null.
            runtime.StableId = playerInstance.SteamID != 0 ? playerInstance.SteamID.ToString() : null;
            FishRegistry.Register(runtime);
            // Stats are applied before healing, so the heal fills up to the new MaxHp: for example
            // MaxHp 200 with 120 hp heals 80.
            ApplyStatsToBody(runtime);

            int healAmount = fishBody.MaxHp - fishBody._hp.Value;
            if (healAmount > 0) fishBody.HealBoss(healAmount);

            // The owner first learns its body id, then receives its private progress state.
            NetHub.SendFishAssigned(fishBody.ObjectId, false);
            NetHub.SendPrivateState(runtime);
            Debug.Log($"[FishVsHunters] conn#{conn.ClientId} is now a fish ({FishRegistry.All.Count}/{MaxSimultaneousFish}).");
        }

        private static void DespawnFish(FishRuntime runtime) => RemoveFish(runtime, forget: true);

        // forget: also wipe the round director's stable-id memory.
        internal static void RemoveFish(FishRuntime runtime, bool forget)
        {
            if (forget) RoundDirector.Forget(runtime.StableId);
            // The registry entry is removed and the roster broadcast before any body is despawned.
            FishRegistry.Unregister(runtime);
            NetHub.BroadcastRoster();

            // Prey spawned for this fish go with it. Null entries for prey already gone are
            // skipped, and the list is cleared so the runtime keeps no old references.
            foreach (var prey in runtime.AlivePrey)
                if (prey != null) FishBody.Despawn(prey);
            runtime.AlivePrey.Clear();

            FishBody.Despawn(runtime.Body);
            RoundDirector.Flush();
        }

        //  Evolution flow

        public static void HandleMutationChoice(NetworkConnection conn, byte optionIndex)
        {
            // A choice is accepted only while an offer is pending. optionIndex indexes the
            // PendingChoice array built by OfferMutationChoice, so 0 to 2 for a full offer, and
            // anything out of range is ignored.
            var runtime = FishRegistry.GetByOwner(conn);
            if (runtime == null || runtime.Eliminated) return;
            if (runtime.PendingChoice == null || optionIndex >= runtime.PendingChoice.Length) return;

            var chosen = runtime.PendingChoice[optionIndex];
            // Clearing the offer before applying it makes a repeated message for the same offer a
            // no-op.
            runtime.PendingChoice = null;
            // The stack count rises by one from StackOf's value, and the stats are recomputed from
            // the new counts.
            runtime.Stacks[chosen] = runtime.StackOf(chosen) + 1;

            ApplyStatsToBody(runtime);
            NetHub.SendPrivateState(runtime);
            Debug.Log($"[FishVsHunters] conn#{conn.ClientId} picked mutation {chosen} (stack {runtime.StackOf(chosen)}).");
        }

        /// <summary>
        /// Ignored for a fish that is eliminated, has no body or whose body is dead.
        /// </summary>
        public static void HandleBiteReport(NetworkConnection conn, int xpAmount, bool wasPreyEaten)
        {
            var runtime = FishRegistry.GetByOwner(conn);
            if (runtime == null || runtime.Eliminated || runtime.Body == null || runtime.Body.IsDead) return;

            if (wasPreyEaten)
            {
                var stats = runtime.Stats;
                // The heal percent is the configured baseline plus the Devourer bonus when
                // unlocked. It is taken of stats.MaxHp and capped by the missing hp: MaxHp 300
                // with 10 plus 5 percent rounds to 45, and a fish missing only 30 gets 30.
                float healPercent = Config.EatBaselineHealPercent.Value + (stats.DevourerUnlocked ? stats.DevourerHealPercent : 0f);
                int healAmount = Mathf.RoundToInt(stats.MaxHp * healPercent / 100f);
                int missing = runtime.Body.MaxHp - runtime.Body._hp.Value;
                if (healAmount > 0 && missing > 0) runtime.Body.HealBoss(Mathf.Min(healAmount, missing));

                // Eating also restores fullness on the owner's human Player, found by matching the
                // runtime's connection.
                var player = PlayerManager.Players.Find(p => p.Owner == runtime.OwnerConn);
                if (player != null && player.Vitals != null)
                    player.Vitals.RestoreFullness(Config.EatFullnessRestore.Value);
            }

            // XP is added only for positive amounts, so a zero or negative report never lowers Xp;
            // the private state is still resent.
            bool leveled = false;
            if (xpAmount > 0)
            {
                runtime.Xp += xpAmount;
                leveled = AdvanceLevels(runtime);
            }

            NetHub.SendPrivateState(runtime);
            // A mutation is offered only when levels were gained and no form or path choice is
            // pending, so a gate offer wins over the mutation offer for that level-up.
            if (leveled && !runtime.AwaitingSkinChoice && !runtime.AwaitingPathChoice)
                OfferMutationChoice(runtime);
        }

        // Consume every level the XP total now pays for (capped by the current form's gate).
        // Returns true if Level actually went up.
        private static bool AdvanceLevels(FishRuntime r)
        {
            bool any = false;
            // Loops so one large XP grant can raise several levels. Each step needs Xp to reach
            // Config.XpForLevel(Level + 1) and Level below LevelCap. For example, at level 3 with
            // a cap of 5 and XP worth level 7, it stops at 5 and the extra XP waits for the gate
            // to be crossed.
            while (true)
            {
                int cap = r.LevelCap;
                if (r.Level >= cap) break;
                if (r.Xp < Config.XpForLevel(r.Level + 1)) break;
                r.Level++;
                any = true;
                ApplyStatsToBody(r);
            }
            // Checked even when no level was gained, so a fish already standing on its gate still
            // gets the offer it is owed.
            OfferGateChoiceIfDue(r);
            return any;
        }

        // Standing on a form's gate level asks for a path choice (once) or a new form.
        private static void OfferGateChoiceIfDue(FishRuntime r)
        {
            // Nothing is due unless the form has a successor, Level has reached the form's
            // MaxLevel and the global MaxLevel is not yet reached. An open path or skin offer also
            // blocks a new one.
            var skin = r.Skin;
            if (skin == null || !skin.HasNext || r.Level < skin.MaxLevel || r.Level >= Config.MaxLevel) return;
            if (r.AwaitingSkinChoice || r.AwaitingPathChoice) return;

            // The path fork comes first, only while no path is set and only at a gate whose
            // MaxLevel is at least the configured choice level. HandlePathChoice calls back here
            // once the path is set, and the skin choice follows.
            if (r.Path == EvolutionPath.None && skin.MaxLevel >= Config.EvolutionPathChoiceLevel.Value)
            {
                OfferPathChoice(r);
                return;
            }

            OfferSkinChoice(r);
        }

        // Owed exactly once per fish.
        private static void OfferPathChoice(FishRuntime r)
        {
            // PendingPathChoice stops the offer being sent twice. Once a path is chosen, Path is
            // no longer None, so the offer never returns for this fish.
            if (r.Path != EvolutionPath.None || r.PendingPathChoice) return;
            r.PendingPathChoice = true;
            NetHub.SendPathOffer(r);
            Debug.Log($"[FishVsHunters] conn#{r.OwnerConn.ClientId} reached the EVOLUTION FORK at L{r.Level} - must choose PRIMAL or INTELLIGENCE.");
        }

        public static void HandlePathChoice(NetworkConnection conn, byte pathByte)
        {
            // Valid only while an offer is pending and only for Primal or Intelligence. Any other
            // byte, None included, leaves the offer open.
            var r = FishRegistry.GetByOwner(conn);
            if (r == null || !r.PendingPathChoice) return;

            var chosen = (EvolutionPath)pathByte;
            if (chosen != EvolutionPath.Primal && chosen != EvolutionPath.Intelligence) return;

            r.Path = chosen;
            r.PendingPathChoice = false;
            Debug.Log($"[FishVsHunters] conn#{conn.ClientId} chose evolution path {chosen} (irreversible).");

            OfferGateChoiceIfDue(r);   // chains straight into the gate's own skin choice
            // Sent after the chained gate check, so the private state already shows the path and
            // any skin offer it created.
            NetHub.SendPrivateState(r);
        }

        private static void OfferSkinChoice(FishRuntime r)
        {
            var skin = r.Skin;
            if (skin == null || !skin.HasNext || r.AwaitingSkinChoice) return;

            // Successors are kept only if the catalog knows them and their RequiredPath is None or
            // matches the fish's path. At most the first three survivors, in AllowedNextSkinIds
            // order, are offered.
            var nextIds = new List<string>();
            foreach (var id in skin.AllowedNextSkinIds)
            {
                var next = SkinCatalog.Get(id);
                if (next == null) continue;
                if (next.RequiredPath != EvolutionPath.None && next.RequiredPath != r.Path) continue;
                if (nextIds.Count < 3) nextIds.Add(id);
            }

            // With no valid successor no offer is stored and the fish stays at this gate. The
            // warning repeats each time the gate is checked.
            if (nextIds.Count == 0)
            {
                Debug.LogWarning($"[FishVsHunters] Skin '{skin.Id}' gate has no valid next skins for path {r.Path} - level stays capped at {skin.MaxLevel}.");
                return;
            }

            // PendingSkinChoice holds the offered ids; HandleSkinChoice indexes into it with the
            // byte the client returns.
            r.PendingSkinChoice = nextIds.ToArray();
            NetHub.SendSkinOffer(r);
            Debug.Log($"[FishVsHunters] conn#{r.OwnerConn.ClientId} reached the '{skin.Id}' gate (L{skin.MaxLevel}) - must choose a new form: {string.Join(", ", nextIds)}.");
        }

        public static void HandleSkinChoice(NetworkConnection conn, byte optionIndex)
        {
            var r = FishRegistry.GetByOwner(conn);
            // Ignored unless a skin offer is pending and optionIndex falls inside it.
            if (r == null || r.Eliminated || r.Body == null || r.PendingSkinChoice == null) return;
            if (optionIndex >= r.PendingSkinChoice.Length) return;

            var skin = SkinCatalog.Get(r.PendingSkinChoice[optionIndex]);
            if (skin == null)
            {
                Debug.LogWarning($"[FishVsHunters] conn#{conn.ClientId} picked skin index {optionIndex} but it resolved to null - ignoring.");
                return;
            }

            // Position, rotation and HP fraction are read from the old body before the new one
            // spawns; the old body is despawned only after the swap succeeds.
            var oldBody = r.Body;
            RoundDirector.Grace();
            int oldObjectId = oldBody.ObjectId;
            var position = oldBody.transform.position;
            var rotation = oldBody.transform.rotation;
            // HP is carried as a fraction clamped to 0..1, and a zero MaxHp counts as full. For
            // example, 60 of 200 gives 0.3, which on a new body with MaxHp 500 becomes 150.
            float hpFraction = oldBody.MaxHp > 0 ? Mathf.Clamp01((float)oldBody._hp.Value / oldBody.MaxHp) : 1f;

            var newBody = FishBody.Spawn(position, rotation, conn, skin.CreaturePrefabId, skin.AllowNonFishPrefab, skin.AllowBossPrefab);
            // On spawn failure the runtime still points at the old body and the offer stays
            // pending, so the client can pick again.
            if (newBody == null)
            {
                Debug.LogError($"[FishVsHunters] Skin swap to '{skin.Id}' failed to spawn a body - keeping the current form. See research/FINDINGS.md if this recurs.");
                return;
            }

            r.Body = newBody;
            r.SkinId = skin.Id;
            r.PendingSkinChoice = null;
            // Rekey is given the old object id because r.Body already points at the new body.
            FishRegistry.Rekey(r, oldObjectId);
            ApplyStatsToBody(r);

            // Carry the HP fraction over to the new body.
            int hp = Mathf.Clamp(Mathf.RoundToInt(newBody.MaxHp * hpFraction), 1, newBody.MaxHp);
            // The clamp to at least 1 keeps a living fish from arriving in its new body with zero
            // hp when the fraction rounds down.
            newBody._hp.Value = hp;
            // A negative IndexOf result is sent as index 0 after Mathf.Max.
            byte skinIndex = (byte)Mathf.Max(0, SkinCatalog.IndexOf(skin.Id));
            // Clients hear of the swap before the old body is despawned.
            NetHub.SendFishBodySwapped(oldObjectId, newBody.ObjectId, skinIndex);
            FishBody.Despawn(oldBody);
            Debug.Log($"[FishVsHunters] conn#{conn.ClientId} evolved -> '{skin.Id}' (L{r.Level}, hp {hp}/{newBody.MaxHp}).");

            // Leveling resumes after the swap, since the new form has its own cap. XP banked at
            // the old gate now converts into levels and may reach the next gate.
            bool leveled = AdvanceLevels(r);
            NetHub.SendPrivateState(r);
            if (leveled && !r.AwaitingSkinChoice && !r.AwaitingPathChoice)
                OfferMutationChoice(r);
        }

        // Offers up to three random mutations the fish is eligible for.
        private static void OfferMutationChoice(FishRuntime r)
        {
            // A mutation is eligible when Level reaches its MinEvolutionLevel, its RequiredPath is
            // None or matches, it is below MaxStacks, and every prerequisite has at least one
            // stack.
            var eligible = new List<MutationId>();
            foreach (var def in MutationCatalog.All)
            {
                if (r.Level < def.MinEvolutionLevel) continue;
                if (def.RequiredPath != EvolutionPath.None && def.RequiredPath != r.Path) continue;
                if (r.StackOf(def.Id) >= def.MaxStacks) continue;

                bool prerequisitesMet = true;
                foreach (var prerequisite in def.Prerequisites)
                {
                    if (r.StackOf(prerequisite) <= 0)
                    {
                        prerequisitesMet = false;
                        break;
                    }
                }
                if (prerequisitesMet) eligible.Add(def.Id);
            }

            // With nothing eligible no offer is made and PendingChoice keeps its earlier value.
            if (eligible.Count == 0) return;

            // Picks without replacement: each pick is removed from eligible, so the options are
            // distinct. With two eligible mutations, both are offered in random order.
            int count = Mathf.Min(3, eligible.Count);
            var options = new MutationId[count];
            for (int i = 0; i < count; i++)
            {
                int pick = UnityEngine.Random.Range(0, eligible.Count);
                options[i] = eligible[pick];
                eligible.RemoveAt(pick);
            }

            // Replaces any earlier offer still unanswered.
            r.PendingChoice = options;
            NetHub.SendMutationOffer(r);
        }

        /// <summary>
        /// Every stat change passes through here. r.Stats is read at call time, so Level, path or
        /// stack changes must be made before calling it.
        /// </summary>
        private static void ApplyStatsToBody(FishRuntime r) => FishBody.ApplyEvolution(r.Body, r.Stats);

        internal static bool RestoreFish(Player player, SavedFish saved)
        {
            // Rebuilds a fish from saved data for a player. The runtime is registered only once
            // its body spawns; on spawn failure it returns false with nothing registered.
            var runtime = new FishRuntime { OwnerConn = player.Owner };
            saved.Apply(runtime);

            // Fall back to a fresh spawn point when the saved position is not on the map.
            Vector3 landing = runtime.LastPosition;
            if (!IslandRetention.PositionResident(landing))
                landing = RoundDirector.FishSpawn(player.Owner.ClientId);

            var skin = runtime.Skin;
            runtime.Body = FishBody.Spawn(landing, Quaternion.identity, player.Owner,
                skin.CreaturePrefabId, skin.AllowNonFishPrefab, skin.AllowBossPrefab);
            if (runtime.Body == null) return false;

            FishRegistry.Register(runtime);
            ApplyStatsToBody(runtime);
            // An eliminated fish comes back at 0 hp. Otherwise the saved hp is clamped to 1..MaxHp
            // after stats are applied, so a save above the new MaxHp comes back full.
            runtime.Body._hp.Value = runtime.Eliminated ? 0 : Mathf.Clamp(saved.Hp, 1, runtime.Body.MaxHp);

            // The roster broadcast lets clients hide the human and bind the body in
            // ReconcileRoster.
            NetHub.BroadcastRoster();
            NetHub.SendPrivateState(runtime);
            Debug.Log($"[FishVsHunters] Restored conn#{player.Owner.ClientId}: {runtime.SkinId}, level {runtime.Level}, dead={runtime.Eliminated}.");
            return true;
        }

        // A respawn after a death - fresh body, same owner/stable id.
        // resetProgress: false = re-place the death-time snapshot, true = back to
        // a fresh L1 of the start form.
        internal static bool RespawnFish(FishRuntime runtime, bool resetProgress)
        {
            // No respawn without an active owner connection.
            if (runtime.OwnerConn == null || !runtime.OwnerConn.IsActive) return false;

            SavedFish state;
            // Without reset, the progress at death is captured from the old runtime. With reset, a
            // level-1 start-form state keeps only the stable id, and Hp is set high because the
            // body is filled to MaxHp below either way.
            if (!resetProgress) state = SavedFish.Capture(runtime);
            else
            {
                state = new SavedFish
                {
                    Id = runtime.StableId,
                    Skin = SkinCatalog.StartSkin.Id,
                    Level = 1,
                    Hp = int.MaxValue,
                };
            }
            // Dead is cleared in both cases so the replacement is not restored as eliminated.
            state.Dead = false;

            // A new runtime replaces the old one instead of reviving it. The old runtime stays
            // registered until the new body exists.
            var replacement = new FishRuntime { OwnerConn = runtime.OwnerConn };
            state.Apply(replacement);

            var skin = replacement.Skin;
            replacement.Body = FishBody.Spawn(RoundDirector.FishSpawn(runtime.OwnerConn.ClientId), Quaternion.identity, runtime.OwnerConn,
                skin.CreaturePrefabId, skin.AllowNonFishPrefab, skin.AllowBossPrefab);
            if (replacement.Body == null)
            {
                runtime.RespawnAt = Time.time + 3f;   // try again shortly, don't lose the respawn timer
                return false;
            }

            // Swaps the registry entry: the old runtime out, the new one in.
            FishRegistry.Unregister(runtime);
            FishRegistry.Register(replacement);
            ApplyStatsToBody(replacement);
            replacement.Body._hp.Value = replacement.Body.MaxHp;   // a respawned fish starts at full HP

            // The old fish's prey are despawned, and the replacement starts with its own
            // AlivePrey.
            foreach (var prey in runtime.AlivePrey)
                if (prey != null) FishBody.Despawn(prey);

            NetHub.BroadcastRoster();
            NetHub.SendPrivateState(replacement);
            // The dead body is despawned only after the roster and private state reflect the
            // replacement.
            FishBody.Despawn(runtime.Body);
            RoundDirector.Capture(replacement);
            return true;
        }

        internal static void ResetClient()
        {
            // Drops the local controller and restores every hidden human. Keys are copied because
            // ShowHuman removes entries during the loop.
            DetachLocalFishComponents(announce: false);
            foreach (var human in new List<Player>(_hiddenHumans.Keys))
                if (human != null) ShowHuman(human);
            _hiddenHumans.Clear();
            _fishBodyByHuman.Clear();
        }

        internal static void ReconcileRoster(FishRosterEntry[] entries)
        {
            // Syncs this client to the server's roster. Entries are indexed by owner id; if an
            // owner id repeats, the last entry wins.
            var byOwner = new Dictionary<int, FishRosterEntry>();
            foreach (var e in entries) byOwner[e.OwnerId] = e;

            // First pass: a hidden human whose owner has no entry is shown again, and the local
            // player also loses its controller. Keys are copied because ShowHuman and the null
            // case change the map.
            foreach (var human in new List<Player>(_hiddenHumans.Keys))
            {
                if (human == null) { _hiddenHumans.Remove(human); _fishBodyByHuman.Remove(human); continue; }
                if (human.Owner == null || !byOwner.ContainsKey(human.Owner.ClientId))
                {
                    if (human == Player.LocalPlayer) DetachLocalFishComponents(announce: false);
                    ShowHuman(human);
                }
            }

            // Second pass: every roster owner with a spawned Player is hidden, even when its body
            // has not resolved yet, so the human vanishes before the fish appears.
            foreach (var entry in entries)
            {
                var human = PlayerManager.Players.Find(p => p != null && p.Owner != null && p.Owner.ClientId == entry.OwnerId);
                if (human == null) continue;

                HideHuman(human);

                bool isLocal = human == Player.LocalPlayer;
                var body = NetHub.ResolveBody(entry.BodyId);

                // A body that has not resolved yet, or resolved to another owner, is skipped.
                if (body == null || body.Owner == null || body.Owner.ClientId != entry.OwnerId)
                {
                    if (isLocal && _myFishController == null)
                        WarnAttachStuck(entry.BodyId, body, "body not resolved locally yet, or its Owner doesn't match the roster entry");
                    continue;
                }

                // Recorded only once the body has resolved and its owner id matches the entry.
                _fishBodyByHuman[human] = body;
                // The server already holds the authoritative stats; an older roster must not undo them.
                if (!body.IsServerInitialized) FishBody.ApplyPresentation(body, entry.Scale, entry.MaxHp, entry.Mass);

                if (isLocal)
                {
                    // Attaching needs FishNet ownership of the body. A controller bound to a
                    // different body is detached first so the new one can be attached, and
                    // Eliminated is refreshed from the entry on each reconcile.
                    if (body.IsOwner)
                    {
                        if (_myFishController != null && _myFishController.Body != body)
                            DetachLocalFishComponents(announce: false);
                        AttachLocalFishComponents(body, human, announce: false);
                        _myFishController.Eliminated = entry.Dead;
                    }
                    else if (_myFishController == null)
                    {
                        WarnAttachStuck(entry.BodyId, body, "body resolved and owner id matches, but NetworkObject.IsOwner still reads false on this client");
                    }
                }
            }
        }

        private static void WarnAttachStuck(int bodyId, Creature body, string reason)
        {
            // At most one warning every three seconds of Time.time, shared by both stuck reasons.
            if (Time.time < _nextAttachStuckWarning) return;
            _nextAttachStuckWarning = Time.time + 3f;
            var ownerId = body != null && body.Owner != null ? body.Owner.ClientId.ToString() : "null";
            var isOwner = body != null ? body.IsOwner.ToString() : "n/a";
            Debug.LogWarning($"[FishVsHunters] Roster says we should be controlling body={bodyId} but local attach is stuck ({reason}). body null={body == null}, body.Owner={ownerId}, body.IsOwner={isOwner}.");
        }

        private static void AttachLocalFishComponents(Creature body, Player human, bool announce = true)
        {
            // At most one controller exists, so a second attach is ignored; this is why
            // ReconcileRoster detaches a controller bound to another body first.
            if (_myFishController != null) return;
            _myFishController = body.gameObject.AddComponent<FishController>();
            _myFishController.Initialize(body, human);
            if (announce) Debug.Log("[FishVsHunters] You are now the Fish.");
        }

        private static void DetachLocalFishComponents(bool announce = true)
        {
            if (_myFishController != null)
            {
                // Release runs before the component is destroyed, and the field is nulled so
                // IsLocalFish turns false at once.
                _myFishController.Release();
                UnityEngine.Object.Destroy(_myFishController);
                _myFishController = null;
                if (announce) Debug.Log("[FishVsHunters] You are human again.");
            }
        }

        private static void HideHuman(Player human)
        {
            // Must run even when already hidden, so the underwater sounds stay muted.
            if (human.Underwater != null) human.Underwater.SetSoundsPlaying(false);

            // The snapshot is taken only on the first hide. A second snapshot would record the
            // already-disabled flags, and ShowHuman would restore them as off.
            if (_hiddenHumans.ContainsKey(human)) return;

            // The original movement and kinematic flags are read before anything is changed.
            var state = new HiddenHumanState
            {
                HadMovementEnabled = human.Movement.enabled,
                HadKinematic = human.Rigidbody != null && human.Rigidbody.isKinematic
            };

            // The local player's held item is put away (or dropped) before the human is hidden.
            if (human == Player.LocalPlayer && human.Holding != null && human.Holding.HeldItem != null)
            {
                var held = human.Holding.HeldItem;
                // An item held from the inventory is stowed by selecting slot -1; anything else is
                // dropped.
                if (held.IsInInventory && human.Inventory != null)
                    human.Inventory.ApplySlot(-1);
                else
                    held.Drop(true, default, default);
            }

            human.Movement.enabled = false;

            var gameObject = human.gameObject;
            // Renderers on inactive children are included so their flags are recorded and restored
            // too.
            state.Renderers = gameObject.GetComponentsInChildren<Renderer>(includeInactive: true);
            state.RendererStates = Array.ConvertAll(state.Renderers, r => r.enabled);
            foreach (var r in state.Renderers) r.enabled = false;

            state.Colliders = gameObject.GetComponentsInChildren<Collider>(includeInactive: true);
            state.ColliderStates = Array.ConvertAll(state.Colliders, c => c.enabled);
            foreach (var c in state.Colliders) c.enabled = false;

            var rb = human.Rigidbody;
            if (rb != null && !rb.isKinematic)
            {
                rb.linearVelocity = Vector3.zero;
                rb.isKinematic = true;
            }

            // Stored last; from here on ClientPresentationTick keeps these components off every
            // frame.
            _hiddenHumans[human] = state;
        }

        private static void ShowHuman(Player human)
        {
            // The body mapping is dropped even for a human that was not hidden.
            _fishBodyByHuman.Remove(human);
            if (!_hiddenHumans.TryGetValue(human, out var state)) return;
            _hiddenHumans.Remove(human);

            // Each component gets back its own recorded flag instead of being forced on, so parts
            // that were off before hiding stay off. Components destroyed in the meantime are
            // skipped.
            if (human.Movement != null) human.Movement.enabled = state.HadMovementEnabled;

            for (int i = 0; i < state.Renderers.Length; i++)
                if (state.Renderers[i] != null) state.Renderers[i].enabled = state.RendererStates[i];
            for (int i = 0; i < state.Colliders.Length; i++)
                if (state.Colliders[i] != null) state.Colliders[i].enabled = state.ColliderStates[i];

            var rb = human.Rigidbody;
            if (rb != null) rb.isKinematic = state.HadKinematic;
        }

        public static void HostMatchTick()
        {
            RoundDirector.Tick();
        }

        public static FishRuntime GetHostLocalFishRuntime()
        {
            // Finds the fish of the host's own client connection. It returns null off a server or
            // when the host is not a fish, and each debug helper below acts only on this runtime.
            if (Server.Instance == null || !Server.Instance.IsServerInitialized) return null;
            var hostConn = FishNet.InstanceFinder.ClientManager?.Connection;
            if (hostConn == null) return null;
            return FishRegistry.GetByOwner(hostConn);
        }

        public static void DebugGiveXp(int amount)
        {
            var r = GetHostLocalFishRuntime();
            // Goes through the normal bite path, so levels, gates and mutation offers behave as in
            // play.
            if (r != null) HandleBiteReport(r.OwnerConn, amount, false);
        }

        public static void DebugForceEvolve()
        {
            var r = GetHostLocalFishRuntime();
            if (r == null || r.Level >= Config.MaxLevel) return;

            // At the cap no level is added; only the gate offer is retried.
            if (r.Level >= r.LevelCap)
            {
                OfferGateChoiceIfDue(r);
                NetHub.SendPrivateState(r);
                return;
            }

            r.Level++;
            // Xp is raised to at least the new level's threshold, so later gains count from there.
            // Forcing level 4 sets Xp to XpForLevel(4) unless it is already higher.
            r.Xp = Math.Max(r.Xp, Config.XpForLevel(r.Level));
            ApplyStatsToBody(r);
            OfferGateChoiceIfDue(r);
            NetHub.SendPrivateState(r);

            // A mutation is offered on every forced level unless a gate offer is pending.
            if (!r.AwaitingSkinChoice && !r.AwaitingPathChoice)
                OfferMutationChoice(r);
        }

        public static void DebugSetLevel(int target)
        {
            var r = GetHostLocalFishRuntime();
            if (r == null) return;

            // The target is clamped to 1..MaxLevel and then to the form's cap. Xp only ever rises
            // here, so lowering the level leaves Xp above its threshold and the next bite can
            // climb straight back.
            target = Mathf.Clamp(target, 1, Config.MaxLevel);
            int cap = r.LevelCap;
            if (target > cap)
            {
                Debug.Log($"[FishVsHunters] DEBUG set level clamped {target} -> {cap} (form '{r.SkinId}' caps there; cross the gate to go higher).");
                target = cap;
            }

            r.Level = target;
            if (target > 1) r.Xp = Math.Max(r.Xp, Config.XpForLevel(target));
            ApplyStatsToBody(r);
            OfferGateChoiceIfDue(r);
            NetHub.SendPrivateState(r);
        }

        public static void DebugForcePathChoice()
        {
            var r = GetHostLocalFishRuntime();
            if (r == null || r.Path != EvolutionPath.None || r.PendingPathChoice) return;
            OfferPathChoice(r);
            NetHub.SendPrivateState(r);
        }

        public static void DebugChoosePath(EvolutionPath path)
        {
            var r = GetHostLocalFishRuntime();
            if (r == null || r.Path != EvolutionPath.None) return;
            // Marks an offer as pending so HandlePathChoice accepts the choice; that call then
            // runs the usual gate check and state send.
            r.PendingPathChoice = true;
            HandlePathChoice(r.OwnerConn, (byte)path);
        }

        public static void DebugHeal()
        {
            var r = GetHostLocalFishRuntime();
            if (r == null) return;
            // Heals exactly the missing hp through HealBoss.
            int missing = r.Body.MaxHp - r.Body._hp.Value;
            if (missing > 0) r.Body.HealBoss(missing);
        }

        public static void DebugDamage(float amount)
        {
            var r = GetHostLocalFishRuntime();
            r?.Body.ServerChangeHp(Mathf.RoundToInt(amount));
        }

        public static void DebugClearMutations()
        {
            var r = GetHostLocalFishRuntime();
            if (r == null) return;
            // Removes all stacks but leaves any pending mutation offer as it is.
            r.Stacks.Clear();
            ApplyStatsToBody(r);
            NetHub.SendPrivateState(r);
        }

        // Shape-test helper: grant one stack of each named mutation, ignoring XP/level gates.
        public static void DebugApplyPreset(MutationId[] ids)
        {
            var r = GetHostLocalFishRuntime();
            if (r == null) return;
            foreach (var id in ids)
            {
                // A mutation missing from the catalog is capped at 99 stacks. Duplicate ids in the
                // array each add one stack.
                int cap = MutationCatalog.Get(id)?.MaxStacks ?? 99;
                int current = r.StackOf(id);
                if (current < cap) r.Stacks[id] = current + 1;
            }
            ApplyStatsToBody(r);
            NetHub.SendPrivateState(r);
        }

        public static string DebugStatsSummary()
        {
            var r = GetHostLocalFishRuntime();
            if (r == null) return "not a fish";

            var s = r.Stats;
            // The next-level XP reads -1 at MaxLevel, where no threshold applies.
            return $"Path={r.Path} awaitPath={r.AwaitingPathChoice} Skin={r.SkinId}({r.Skin?.MinLevel}-{r.Skin?.MaxLevel}) Level={r.Level}/{r.LevelCap} awaitSkin={r.AwaitingSkinChoice} Xp={r.Xp}/{(r.Level < Config.MaxLevel ? Config.XpForLevel(r.Level + 1) : -1)} " +
                   $"MaxHp={s.MaxHp:0} Armor={s.ArmorPercent:0}% BiteDmg={s.BiteDamage:0} " +
                   $"BiteCd={s.BiteCooldown:0.00} Speed={s.SwimSpeed:0.0} Turn={s.TurnSpeedDegPerSec:0} Scale={s.Scale:0.00} MassX{s.MassMultiplier:0.00} " +
                   $"Dash={s.DashUnlocked}({s.DashCooldown:0.0}s) Sonar={s.SonarUnlocked}({s.SonarCooldown:0.0}s/{s.SonarDuration:0.0}s) Ram={s.RamUnlocked} " +
                   $"Bleed={s.BleedUnlocked}({s.BleedDamagePerTick:0}/tick) Predator={s.PredatorUnlocked}(+{s.PredatorBonusDamagePercent:0}%) " +
                   $"Devourer={s.DevourerUnlocked}(+{s.DevourerHealPercent:0}%) Regen={s.RegenerationUnlocked}({s.RegenerationHpPerTick:0}/tick) BloodScent={s.BloodScentUnlocked}";
        }
    }
}
