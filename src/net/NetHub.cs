/*
 * Carries the fish game mode's FishNet broadcasts between server and clients. EnsureRegistered
 * binds every handler to the current client and server managers and stores a matching removal
 * action for each, so it can rebind cleanly when FishNet replaces those managers. The server
 * builds rosters from FishRegistry and RoundDirector and sends private state and offers only to
 * the owning connection. Clients keep the newest roster per session and derive the countdown and
 * winner display from it. Client messages keyed by a body object id that arrive before that body
 * or its FishController exists wait in per-type dictionaries until ProcessPending applies them,
 * which happens on each bound EnsureRegistered call and each accepted roster.
 */
namespace FishVsHunters.net
{
    using FishVsHunters.fish;
    using FishVsHunters.match;

    internal static class NetHub
    {
        /// <summary>
        /// Set only after every handler is bound, and cleared when the stored managers no longer
        /// match FishNet's current ones.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// The exact manager instances the handlers were bound to, compared by reference in
        /// EnsureRegistered to detect a FishNet restart.
        /// </summary>
        private static FishNet.Managing.Client.ClientManager _clientManager;
        private static FishNet.Managing.Server.ServerManager _serverManager;
        /// <summary>
        /// Removal actions, one per subscription, each capturing the manager it was added to; run
        /// and cleared together before rebinding.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.Action> Unregister = new();

        // Client-side view of the authoritative round roster. Null before
        // the first roster arrives.
        private static S2C_Roster? _roster;
        /// <summary>
        /// Server-side counter, incremented by every BuildRoster call including single-joiner
        /// sends, so each roster the server emits carries a higher revision than the one before.
        /// </summary>
        private static int _revision;
        // Receiver-local expiry for the cosmetic round-winner display.
        private static float _winnerUntil;
        /// <summary>
        /// Shows the winner only while the roster allows auto restart and the local expiry has not
        /// passed, otherwise 0. Example: WinnerSeconds 5 received at time 100 shows the winner
        /// until time 105.
        /// </summary>
        public static byte ClientWinner => _roster?.AutoRestart == true && UnityEngine.Time.time < _winnerUntil ? _roster.Value.Winner : (byte)0;
        public static bool ClientRoundLocked => _roster?.RoundLocked == true;
        /// <summary>
        /// Before any roster arrives these report defaults: auto restart true and round 1.
        /// </summary>
        public static bool ClientAutoRestart => _roster.HasValue ? _roster.Value.AutoRestart : true;
        public static int ClientRound => _roster.HasValue ? _roster.Value.Round : 1;
        /// <summary>
        /// Returns -1 when no countdown runs, otherwise the remaining seconds clamped at 0.
        /// Example: Countdown 10 received at time 50 sets the end to 60, so at 57 this returns 3
        /// and at 62 returns 0.
        /// </summary>
        public static float ClientCountdown => _countdownUntil < 0f ? -1f : UnityEngine.Mathf.Max(0f, _countdownUntil - UnityEngine.Time.time);
        // Lets feedback displays use the server roster so every client shows the same numbers and flags.
        public static bool HasRoster => _roster.HasValue;
        // True if our own roster entry is dead. Falls back to plain local health
        // when our own entry isn't in the roster yet.
        public static bool LocalDead
        {
            get
            {
                // With no roster or no local player with an owner, this reports alive rather than
                // checking health.
                if (!_roster.HasValue || Player.LocalPlayer == null || Player.LocalPlayer.Owner == null) return false;
                // Entries are matched on the owner's ClientId and the first match decides.
                uint ours = Player.LocalPlayer.Owner.ClientId;
                foreach (FishRosterEntry entry in _roster.Value.Fish)
                {
                    if (entry.OwnerId == ours) return entry.Dead;
                }
                // Reached only when a roster exists but holds no entry for our connection.
                return Player.LocalPlayer.Vitals.Health <= 0;
            }
        }

        // Bind the subscription's exact receiver to the unregister delegate. Binding
        // shared client/server methods to both managers would remove the server's
        // registration when its paired client started.
        private static void RegisterClient<T>(System.Action<T, FishNet.Transporting.Channel> handler) where T : struct, FishNet.Broadcast.IBroadcast
        { var cm = _clientManager; cm.RegisterBroadcast(handler); Unregister.Add(() => { if (cm != null) cm.UnregisterBroadcast(handler); }); }
        /// <summary>
        /// Capturing sm, rather than reading the field later, keeps the removal aimed at the
        /// manager this handler was added to even after _serverManager is reassigned.
        /// </summary>
        private static void RegisterServer<T>(System.Action<FishNet.Connection.NetworkConnection, T, FishNet.Transporting.Channel> handler) where T : struct, FishNet.Broadcast.IBroadcast
        { var sm = _serverManager; sm.RegisterBroadcast(handler, true); Unregister.Add(() => { if (sm != null) sm.UnregisterBroadcast(handler); }); }
        // A reconnect or host/world transition must discard every offer addressed to
        // the previous session. An offer for a recreated controller with the same body
        // id must never become a soft lock.
        internal static void ResetClient()
        {
            // After this, ClientWinner is 0, ClientRound is 1, ClientAutoRestart is true and
            // ClientCountdown is -1 until a new roster arrives.
            MatchController.ResetClient();
            _roster = null;
            _countdownUntil = -1f;
            // Empties every queue, including bite visuals, so nothing queued for the old session
            // can be applied to a new body that reuses its id.
            ClearPending();
            IslandRetention.StopSession();
            OceanSwell.Reset();
        }
        /// <summary>
        /// Shared by ResetClient and by OnRoster when the session changes.
        /// </summary>
        private static void ClearPending()
        {
            _pendingPrivateStates.Clear(); _pendingMutationOffers.Clear(); _pendingSkinOffers.Clear();
            _pendingPathOffers.Clear(); _pendingEvolutions.Clear(); _pendingBiteVisuals.Clear();
        }

        /// <summary>
        /// Lists only fish whose owner connection exists and is active; a fish without a body gets
        /// BodyId -1, and MaxHp is rounded to the nearest integer.
        /// </summary>
        private static S2C_Roster BuildRoster()
        {
            var entries = new System.Collections.Generic.List<FishRosterEntry>();
            foreach (FishRuntime rt in FishRegistry.All)
            {
                // Skipping inactive owners lets clients prune offers for fish whose owners have
                // left.
                if (rt.OwnerConn == null || !rt.OwnerConn.IsActive) continue;
                CalculatedFishStats s = rt.Stats;
                entries.Add(new FishRosterEntry
                {
                    OwnerId = rt.OwnerConn.ClientId,
                    BodyId = rt.Body != null ? rt.Body.ObjectId : -1,
                    Dead = !rt.Alive,
                    Scale = s.Scale,
                    MaxHp = UnityEngine.Mathf.RoundToInt(s.MaxHp),
                    Mass = s.Mass,
                });
            }
            // Embed the live countdown. The client recomputes the remaining
            // seconds locally, so an old roster resent later doesn't desync the display.
            return new S2C_Roster
            {
                Session = RoundDirector.Session, Revision = ++_revision,
                Round = RoundDirector.Round, AutoRestart = RoundDirector.AutoRestart,
                RoundLocked = RoundDirector.LockRespawn, Countdown = RoundDirector.Countdown,
                Winner = RoundDirector.Winner, WinnerSeconds = RoundDirector.WinnerSeconds, Fish = entries.ToArray(),
            };
        }

        // Server: push the current authoritative roster to everyone.
        internal static void BroadcastRoster()
        {
            // A no-op unless the server is running and the round director reports a running round.
            if (!FishNet.InstanceFinder.IsServerStarted || !RoundDirector.Running) return;
            FishNet.InstanceFinder.ServerManager.Broadcast(BuildRoster(), true);
        }

        private static void OnAuthenticationResult(FishNet.Connection.NetworkConnection conn, bool authenticated)
        {
            // Sends only to the newly authenticated connection, so late joiners get the current
            // roster without a broadcast to everyone.
            if (!authenticated || conn == null || !RoundDirector.Running) return;
            FishNet.InstanceFinder.ServerManager.Broadcast(conn, BuildRoster(), true);
            // A joiner that already owns a fish also gets its private state.
            FishRuntime runtime = FishRegistry.GetByOwner(conn);
            // Fish without an owner entry in the registry get only the roster.
            if (runtime != null) SendPrivateState(runtime);
        }

        private static void OnRoster(S2C_Roster msg, FishNet.Transporting.Channel channel)
        {
            // Messages with no session or no fish array are ignored outright.
            if (string.IsNullOrEmpty(msg.Session) || msg.Fish == null) return;
            // Within a session never let an older roster replace a newer one.
            if (_roster.HasValue && _roster.Value.Session == msg.Session && msg.Revision <= _roster.Value.Revision)
                return;
            // A new session, or the first roster ever, resets the match controller and drops every
            // queued message before the roster is stored.
            if (!_roster.HasValue || _roster.Value.Session != msg.Session)
            {
                MatchController.ResetClient(); ClearPending();
            }
            _roster = msg;
            // Stores an end time rather than the remaining seconds, so ClientCountdown counts down
            // each frame without new messages.
            _countdownUntil = msg.Countdown < 0f ? -1f : UnityEngine.Time.time + msg.Countdown;
            // The winner expiry is reset by every accepted roster, whether or not the winner
            // changed.
            _winnerUntil = UnityEngine.Time.time + msg.WinnerSeconds;

            // Prune offers whose owner no longer has a body in the new roster
            // (disconnected/removed) - otherwise they'd sit forever.
            var validBodyIds = new System.Collections.Generic.HashSet<int>();
            // Entries without a body contribute -1, which no spawned body id is expected to match.
            foreach (FishRosterEntry e in msg.Fish) validBodyIds.Add(e.BodyId);
            Creature localBody = match.MatchController.LocalFishBody;
            // Only logs; the matching queued state is still removed by the prune below.
            if (localBody != null && _pendingPrivateStates.ContainsKey(localBody.ObjectId) && !validBodyIds.Contains(localBody.ObjectId))
                UnityEngine.Debug.LogWarning("[FishVsHunters] A newer roster (revision " + msg.Revision + ") arrived and discarded our own still-unapplied private state (body=" + localBody.ObjectId + ") - bite/movement stay locked until the next one arrives.");
            Prune(_pendingPrivateStates, validBodyIds);
            Prune(_pendingMutationOffers, validBodyIds);
            Prune(_pendingSkinOffers, validBodyIds);
            Prune(_pendingPathOffers, validBodyIds);
            Prune(_pendingEvolutions, validBodyIds);
            // Bite visuals are cosmetic, so every accepted roster drops them regardless of body.
            _pendingBiteVisuals.Clear();

            // Runs after pruning so only messages for bodies in the new roster are attempted.
            ProcessPending();
        }

        private static void Prune<T>(System.Collections.Generic.Dictionary<int, T> queue, System.Collections.Generic.HashSet<int> valid)
        {
            // Iterates a snapshot of the keys so removals don't change the collection being
            // enumerated.
            foreach (int key in new System.Collections.Generic.List<int>(queue.Keys))
                if (!valid.Contains(key)) queue.Remove(key);
        }
        /// <summary>
        /// Both handlers just hand the payload to match-side code.
        /// </summary>
        private static void OnIslandResidency(S2C_IslandResidency msg, FishNet.Transporting.Channel channel) { FishVsHunters.match.IslandRetention.Receive(msg); }
        private static void OnPrepareRespawn(S2C_PrepareRespawn msg, FishNet.Transporting.Channel channel) { FishVsHunters.match.RoundDirector.PrepareRespawn(msg.OwnerId); }
        // A new connection attempt discards whatever session state the previous
        // connection left behind.
        private static void OnClientState(FishNet.Transporting.ClientConnectionStateArgs args)
        {
            // Only the Starting state resets; Started, Stopping and Stopped leave state alone.
            if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Starting)
                ResetClient();
        }

        /// <summary>
        /// Meant to be called repeatedly: when already bound to the current managers it only
        /// retries the pending queues.
        /// </summary>
        public static void EnsureRegistered()
        {
            // FishNet recreates the singleton managers when a world/host transition
            // restarts it. Re-bind broadcast handlers rather than remaining attached
            // to the destroyed previous manager.
            if (_registered && (!object.ReferenceEquals(_clientManager, FishNet.InstanceFinder.ClientManager) || !object.ReferenceEquals(_serverManager, FishNet.InstanceFinder.ServerManager)))
            {
                // Runs every stored removal before clearing, then resets client state so nothing
                // from the old managers' session lingers.
                foreach (System.Action unregister in Unregister) unregister();
                Unregister.Clear(); _registered = false; ResetClient();
            }
            if (_registered) { ProcessPending(); return; }
            // Without both managers nothing is bound and _registered stays false, so a later call
            // tries again.
            if (FishNet.InstanceFinder.ClientManager == null || FishNet.InstanceFinder.ServerManager == null) return;
            _clientManager = FishNet.InstanceFinder.ClientManager;
            _serverManager = FishNet.InstanceFinder.ServerManager;
            // Connection-state and authentication events get removal actions just like the
            // broadcast handlers.
            var cm = _clientManager; cm.OnClientConnectionState += OnClientState; Unregister.Add(() => { if (cm != null) cm.OnClientConnectionState -= OnClientState; });
            var sm = _serverManager; sm.OnAuthenticationResult += OnAuthenticationResult; Unregister.Add(() => { if (sm != null) sm.OnAuthenticationResult -= OnAuthenticationResult; });

            // Client registrations
            RegisterClient<FishEvolutionBroadcast>(OnFishEvolutionBroadcast);
            RegisterClient<S2C_FishPrivateState>(OnFishPrivateState);
            RegisterClient<S2C_MutationOffer>(OnMutationOffer);
            RegisterClient<S2C_SkinOffer>(OnSkinOffer);
            RegisterClient<S2C_PathOffer>(OnPathOffer);
            RegisterClient<S2C_BiteVisual>(OnBiteVisual);
            RegisterClient<S2C_Wave>(OnWaveVisual);
            RegisterClient<S2C_IslandResidency>(OnIslandResidency);

            // Server registrations
            RegisterServer<C2S_BecomeFishRequest>(OnBecomeFishRequest);
            RegisterServer<C2S_MutationChoice>(OnMutationChoice);
            RegisterServer<C2S_BiteReport>(OnBiteReport);
            RegisterServer<C2S_SkinChoice>(OnSkinChoice);
            RegisterServer<C2S_PathChoice>(OnPathChoice);
            RegisterServer<C2S_BiteVisual>(OnBiteVisualRequest);
            RegisterServer<C2S_Wave>(OnWaveRequest);

            // Roster and respawn handlers go to the client manager like the other S2C messages.
            RegisterClient<S2C_Roster>(OnRoster);
            RegisterClient<S2C_PrepareRespawn>(OnPrepareRespawn);

            // Marked bound only after every subscription above succeeded.
            _registered = true;
            ProcessPending();
        }

        /// <summary>
        /// Reconciles the roster first, then applies controller-level queues, then body-level
        /// queues; entries that still can't resolve stay queued.
        /// </summary>
        private static void ProcessPending()
        {
            // Reconcile against the current roster before applying queued messages.
            if (_roster.HasValue) MatchController.ReconcileRoster(_roster.Value.Fish);

            ProcessControllerQueue(_pendingPrivateStates, (fc, msg) => fc.ApplyPrivateState(msg));
            ProcessControllerQueue(_pendingMutationOffers, (fc, msg) => fc.ApplyMutationOffer(msg));
            ProcessControllerQueue(_pendingSkinOffers, (fc, msg) => fc.ApplySkinOffer(msg));
            // A path offer carries nothing but its body id, so only the key matters here.
            ProcessControllerQueue(_pendingPathOffers, (fc, msg) => fc.ApplyPathOffer());
            // Evolution/bite visuals are body-level, not owner-FishController-level, so processed
            // independently of the private-state queue.
            ProcessBodyQueue(_pendingEvolutions, (body, msg) => body.transform.localScale = UnityEngine.Vector3.one * msg.Scale);
            ProcessBodyQueue(_pendingBiteVisuals, PlayBiteVisual);
        }

        private static void ProcessControllerQueue<T>(System.Collections.Generic.Dictionary<int, T> queue, System.Action<fish.FishController, T> apply)
        {
            // Skips allocating the key list when there is nothing queued.
            if (queue.Count == 0) return;
            // Collect the resolved keys and remove them after the pass; entries whose
            // controller isn't there yet stay queued.
            var resolvedKeys = new System.Collections.Generic.List<int>();
            foreach (System.Collections.Generic.KeyValuePair<int, T> queued in queue)
            {
                // Needs both a spawned body and a FishController on it; otherwise the entry waits
                // for a later pass.
                Creature body = ResolveBody(queued.Key);
                fish.FishController fc = body != null ? body.GetComponent<fish.FishController>() : null;
                if (fc == null) continue;
                apply(fc, queued.Value);
                resolvedKeys.Add(queued.Key);
            }
            // Removal happens after the loop because the dictionary is being enumerated above.
            foreach (int key in resolvedKeys) queue.Remove(key);
        }

        private static void ProcessBodyQueue<T>(System.Collections.Generic.Dictionary<int, T> queue, System.Action<Creature, T> apply)
        {
            if (queue.Count == 0) return;
            // The key list is allocated only once the first entry resolves.
            System.Collections.Generic.List<int> resolvedKeys = null;
            foreach (System.Collections.Generic.KeyValuePair<int, T> queued in queue)
            {
                Creature body = ResolveBody(queued.Key);
                if (body == null) continue;
                apply(body, queued.Value);
                (resolvedKeys ?? (resolvedKeys = new System.Collections.Generic.List<int>())).Add(queued.Key);
            }
            if (resolvedKeys != null) foreach (int key in resolvedKeys) queue.Remove(key);
        }

        internal static Creature ResolveBody(int objectId)
        {
            // Returns null when the client manager or its object table is missing, the id isn't
            // spawned on this client, or the object has no Creature.
            if (FishNet.InstanceFinder.ClientManager?.Objects == null) return null;
            if (!FishNet.InstanceFinder.ClientManager.Objects.Spawned.TryGetValue(objectId, out FishNet.Object.NetworkObject no)) return null;
            if (no == null) return null;
            return no.GetComponent<Creature>();
        }

        // ---------------- Client-side senders ----------------
        public static void SendBecomeFishRequest(bool leave)
        {
            // Every client sender silently drops its message when the client isn't started.
            if (FishNet.InstanceFinder.ClientManager != null && FishNet.InstanceFinder.IsClientStarted)
                FishNet.InstanceFinder.ClientManager.Broadcast(new C2S_BecomeFishRequest { Leave = leave });
        }
        public static void SendMutationChoice(byte optionIndex)
        {
            if (FishNet.InstanceFinder.ClientManager != null && FishNet.InstanceFinder.IsClientStarted)
                FishNet.InstanceFinder.ClientManager.Broadcast(new C2S_MutationChoice { OptionIndex = optionIndex });
        }
        public static void SendBiteReport(int xpAmount, bool wasPreyEaten)
        {
            if (FishNet.InstanceFinder.ClientManager != null && FishNet.InstanceFinder.IsClientStarted)
                FishNet.InstanceFinder.ClientManager.Broadcast(new C2S_BiteReport { XpAmount = xpAmount, WasPreyEaten = wasPreyEaten });
        }
        public static void SendBiteVisual()
        {
            if (FishNet.InstanceFinder.ClientManager != null && FishNet.InstanceFinder.IsClientStarted)
                FishNet.InstanceFinder.ClientManager.Broadcast(new C2S_BiteVisual());
        }
        public static void SendWave()
        {
            if (FishNet.InstanceFinder.ClientManager != null && FishNet.InstanceFinder.IsClientStarted)
                FishNet.InstanceFinder.ClientManager.Broadcast(new C2S_Wave());
        }
        public static void SendSkinChoice(byte optionIndex)
        {
            if (FishNet.InstanceFinder.ClientManager != null && FishNet.InstanceFinder.IsClientStarted)
                FishNet.InstanceFinder.ClientManager.Broadcast(new C2S_SkinChoice { OptionIndex = optionIndex });
        }
        public static void SendPathChoice(byte path)
        {
            if (FishNet.InstanceFinder.ClientManager != null && FishNet.InstanceFinder.IsClientStarted)
                FishNet.InstanceFinder.ClientManager.Broadcast(new C2S_PathChoice { Path = path });
        }

        // ---------------- Server-side senders ----------------
        public static void SendEvolution(Creature body, byte level, float scale)
        {
            // Sent to all clients, so every client can rescale this body, not just its owner.
            if (body == null || !FishNet.InstanceFinder.IsServerStarted) return;
            FishNet.InstanceFinder.ServerManager.Broadcast(new FishEvolutionBroadcast { BodyObjectId = body.ObjectId, Level = level, Scale = scale }, true);
        }
        /// <summary>
        /// Both arguments are ignored; assignment changes are sent as a full roster.
        /// </summary>
        public static void SendFishAssigned(int bodyObjectId, bool removed) { BroadcastRoster(); }
        public static void SendPrivateState(match.FishRuntime runtime)
        {
            if (runtime?.Body == null || !FishNet.InstanceFinder.IsServerStarted || runtime.OwnerConn == null) return;
            // RoundDirector captures the runtime before its state is serialized.
            RoundDirector.Capture(runtime);
            var msg = new S2C_FishPrivateState
            {
                Stats = FishStatsWire.From(runtime.Stats),
                NextXp = runtime.ThresholdForNextLevel,
                BodyObjectId = runtime.Body.ObjectId,
                Level = runtime.Level,
                Xp = runtime.Xp,
                SkinIndex = (byte)UnityEngine.Mathf.Max(0, SkinCatalog.IndexOf(runtime.SkinId)),
                AwaitingSkinChoice = runtime.AwaitingSkinChoice,
                AwaitingMutationChoice = runtime.PendingChoice != null,
                Path = (byte)runtime.Path,
                AwaitingPathChoice = runtime.AwaitingPathChoice,
                ThickSkin = (byte)runtime.StackOf(MutationId.ThickSkin),
                Armor = (byte)runtime.StackOf(MutationId.Armor),
                Devourer = (byte)runtime.StackOf(MutationId.Devourer),
                Regeneration = (byte)runtime.StackOf(MutationId.Regeneration),
                SharpTeeth = (byte)runtime.StackOf(MutationId.SharpTeeth),
                FastJaw = (byte)runtime.StackOf(MutationId.FastJaw),
                Bleed = (byte)runtime.StackOf(MutationId.Bleed),
                Predator = (byte)runtime.StackOf(MutationId.Predator),
                FastFins = (byte)runtime.StackOf(MutationId.FastFins),
                Maneuverability = (byte)runtime.StackOf(MutationId.Maneuverability),
                Dash = (byte)runtime.StackOf(MutationId.Dash),
                ImprovedDash = (byte)runtime.StackOf(MutationId.ImprovedDash),
                Growth = (byte)runtime.StackOf(MutationId.Growth),
                Gigantism = (byte)runtime.StackOf(MutationId.Gigantism),
                Ram = (byte)runtime.StackOf(MutationId.Ram),
                Sonar = (byte)runtime.StackOf(MutationId.Sonar),
                ImprovedSonar = (byte)runtime.StackOf(MutationId.ImprovedSonar),
                BloodScent = (byte)runtime.StackOf(MutationId.BloodScent),
                TidalWave = (byte)runtime.StackOf(MutationId.TidalWave),
                Manipulation = (byte)runtime.StackOf(MutationId.Manipulation),
            };
            // Sent only to the owner, since this state is private to that fish.
            FishNet.InstanceFinder.ServerManager.Broadcast(runtime.OwnerConn, msg, true);
        }
        public static void SendMutationOffer(match.FishRuntime runtime)
        {
            // Nothing is sent unless a mutation choice is pending.
            if (runtime?.Body == null || runtime.PendingChoice == null || !FishNet.InstanceFinder.IsServerStarted || runtime.OwnerConn == null) return;
            // Count is the full array length, but only the first three options are sent; missing
            // slots are 0.
            MutationId[] c = runtime.PendingChoice;
            FishNet.InstanceFinder.ServerManager.Broadcast(runtime.OwnerConn, new S2C_MutationOffer
            {
                BodyObjectId = runtime.Body.ObjectId, Count = (byte)c.Length,
                Option0 = c.Length > 0 ? (byte)c[0] : (byte)0, Option1 = c.Length > 1 ? (byte)c[1] : (byte)0, Option2 = c.Length > 2 ? (byte)c[2] : (byte)0,
            }, true);
        }
        public static void SendSkinOffer(match.FishRuntime runtime)
        {
            // Nothing is sent unless a skin choice is pending.
            if (runtime?.Body == null || runtime.PendingSkinChoice == null || !FishNet.InstanceFinder.IsServerStarted || runtime.OwnerConn == null) return;
            // Count is capped at 3 to match the three slots, and unknown skin ids become index 0.
            string[] c = runtime.PendingSkinChoice;
            FishNet.InstanceFinder.ServerManager.Broadcast(runtime.OwnerConn, new S2C_SkinOffer
            {
                BodyObjectId = runtime.Body.ObjectId, Count = (byte)UnityEngine.Mathf.Min(c.Length, 3),
                Option0 = c.Length > 0 ? (byte)UnityEngine.Mathf.Max(0, SkinCatalog.IndexOf(c[0])) : (byte)0,
                Option1 = c.Length > 1 ? (byte)UnityEngine.Mathf.Max(0, SkinCatalog.IndexOf(c[1])) : (byte)0,
                Option2 = c.Length > 2 ? (byte)UnityEngine.Mathf.Max(0, SkinCatalog.IndexOf(c[2])) : (byte)0,
            }, true);
        }
        /// <summary>
        /// Arguments are ignored; a body swap is announced through a full roster.
        /// </summary>
        public static void SendFishBodySwapped(int oldObjectId, int newObjectId, byte skinIndex) { BroadcastRoster(); }
        public static void SendPathOffer(match.FishRuntime runtime)
        {
            // Sent only while a path choice is pending for a live body.
            if (runtime?.Body == null || !runtime.PendingPathChoice || !FishNet.InstanceFinder.IsServerStarted || runtime.OwnerConn == null) return;
            FishNet.InstanceFinder.ServerManager.Broadcast(runtime.OwnerConn, new S2C_PathOffer { BodyObjectId = runtime.Body.ObjectId }, true);
        }

        // ---------------- Client-side receivers ----------------
        private static void OnFishEvolutionBroadcast(FishEvolutionBroadcast msg, FishNet.Transporting.Channel channel)
        {
            // Applies the scale at once when the body is spawned, otherwise queues it; a later
            // evolution for the same body overwrites the queued one.
            Creature body = ResolveBody(msg.BodyObjectId);
            if (body != null) { body.transform.localScale = UnityEngine.Vector3.one * msg.Scale; return; }
            _pendingEvolutions[msg.BodyObjectId] = msg;
        }
        /// <summary>
        /// Receivers from here to OnPathOffer apply at once when the controller exists and
        /// otherwise queue, keeping only the newest message per body.
        /// </summary>
        private static void OnFishPrivateState(S2C_FishPrivateState msg, FishNet.Transporting.Channel channel)
        {
            Creature body = ResolveBody(msg.BodyObjectId);
            fish.FishController fc = body != null ? body.GetComponent<fish.FishController>() : null;
            if (fc != null) { fc.ApplyPrivateState(msg); return; }
            _pendingPrivateStates[msg.BodyObjectId] = msg;
        }
        private static void OnMutationOffer(S2C_MutationOffer msg, FishNet.Transporting.Channel channel)
        {
            Creature body = ResolveBody(msg.BodyObjectId);
            fish.FishController fc = body != null ? body.GetComponent<fish.FishController>() : null;
            if (fc != null) { fc.ApplyMutationOffer(msg); return; }
            _pendingMutationOffers[msg.BodyObjectId] = msg;
        }
        private static void OnSkinOffer(S2C_SkinOffer msg, FishNet.Transporting.Channel channel)
        {
            Creature body = ResolveBody(msg.BodyObjectId);
            fish.FishController fc = body != null ? body.GetComponent<fish.FishController>() : null;
            if (fc != null) { fc.ApplySkinOffer(msg); return; }
            _pendingSkinOffers[msg.BodyObjectId] = msg;
        }
        private static void OnPathOffer(S2C_PathOffer msg, FishNet.Transporting.Channel channel)
        {
            Creature body = ResolveBody(msg.BodyObjectId);
            fish.FishController fc = body != null ? body.GetComponent<fish.FishController>() : null;
            if (fc != null) { fc.ApplyPathOffer(); return; }
            _pendingPathOffers[msg.BodyObjectId] = msg;
        }
        private static void OnBiteVisual(S2C_BiteVisual msg, FishNet.Transporting.Channel channel)
        {
            Creature body = ResolveBody(msg.BodyObjectId);
            // Queued bite visuals only last until the next accepted roster clears them.
            if (body == null) { _pendingBiteVisuals[msg.BodyObjectId] = msg; return; }
            PlayBiteVisual(body, msg);
        }
        private static void PlayBiteVisual(Creature body, S2C_BiteVisual msg)
        {
            // The visual component is added on first use if the body lacks one.
            var v = body.GetComponent<fish.FishBiteVisual>();
            if (v == null) v = body.gameObject.AddComponent<fish.FishBiteVisual>();
            v.Play();
        }

        private static void OnWaveVisual(S2C_Wave msg, FishNet.Transporting.Channel channel)
        {
            // Waves are not queued; a wave for a body that isn't spawned is dropped.
            Creature body = ResolveBody(msg.BodyObjectId);
            if (body == null) return;
            TidalWaveEffect.Launch(body.transform.position, body.transform.forward, msg.Stack);
        }

        // ---------------- Server-side receivers ----------------
        private static void OnBecomeFishRequest(FishNet.Connection.NetworkConnection conn, C2S_BecomeFishRequest msg, FishNet.Transporting.Channel channel)
        {
            // Server receivers pass the sending connection so MatchController acts on that
            // client's own fish.
            MatchController.HandleBecomeFishRequest(conn, msg.Leave);
        }
        private static void OnMutationChoice(FishNet.Connection.NetworkConnection conn, C2S_MutationChoice msg, FishNet.Transporting.Channel channel)
        {
            MatchController.HandleMutationChoice(conn, msg.OptionIndex);
        }
        private static void OnBiteReport(FishNet.Connection.NetworkConnection conn, C2S_BiteReport msg, FishNet.Transporting.Channel channel)
        {
            MatchController.HandleBiteReport(conn, msg.XpAmount, msg.WasPreyEaten);
        }
        private static void OnSkinChoice(FishNet.Connection.NetworkConnection conn, C2S_SkinChoice msg, FishNet.Transporting.Channel channel)
        {
            MatchController.HandleSkinChoice(conn, msg.OptionIndex);
        }
        private static void OnPathChoice(FishNet.Connection.NetworkConnection conn, C2S_PathChoice msg, FishNet.Transporting.Channel channel)
        {
            MatchController.HandlePathChoice(conn, msg.Path);
        }
        private static void OnBiteVisualRequest(FishNet.Connection.NetworkConnection conn, C2S_BiteVisual msg, FishNet.Transporting.Channel channel)
        {
            // The body id comes from the sender's own registry entry, not from the message, and
            // the visual goes to every client.
            match.FishRuntime rt = match.FishRegistry.GetByOwner(conn);
            if (rt?.Body != null)
                FishNet.InstanceFinder.ServerManager.Broadcast(new S2C_BiteVisual { BodyObjectId = rt.Body.ObjectId }, true);
        }
        private static void OnWaveRequest(FishNet.Connection.NetworkConnection conn, C2S_Wave msg, FishNet.Transporting.Channel channel)
        {
            match.FishRuntime rt = match.FishRegistry.GetByOwner(conn);
            int stack = rt != null ? rt.StackOf(match.MutationId.TidalWave) : 0;
            // A wave needs a live fish on the Primal path with at least one TidalWave stack and an
            // expired cooldown; otherwise the request is ignored.
            if (rt == null || !rt.Alive || rt.Path != match.EvolutionPath.Primal || stack <= 0 || UnityEngine.Time.time < rt.NextWaveTime) return;
            // The 12-second cooldown starts as soon as a wave is accepted.
            rt.NextWaveTime = UnityEngine.Time.time + 12f;
            // Example: stack 2 gives radius 12 + 8 = 20 and damage 15 + 20 = 35.
            float radius = 12f + stack * 4f;
            float damage = 15 + stack * 10;
            foreach (Player player in PlayerManager.AlivePlayers)
            {
                // Skips the caster and every player who owns a fish, so only non-fish players are
                // hit.
                if (player == null || player.Owner == conn || FishRegistry.GetByOwner(player.Owner) != null) continue;
                UnityEngine.Vector3 delta = player.Transform.position - rt.Body.transform.position;
                // Compares squared lengths to avoid a square root; a player exactly at the radius
                // is still hit.
                if (delta.sqrMagnitude > radius * radius) continue;
                // Knockback points away from the fish with length equal to the radius plus 5
                // upward; with radius 20 that is 20 outward and 5 up.
                Server.Instance.HitPlayer(player, (int)damage, delta.normalized * radius + UnityEngine.Vector3.up * 5f, player.Transform.position, (byte)HitDirection.Back);
            }
            // Every client receives the wave so it can play the effect at that body's position.
            FishNet.InstanceFinder.ServerManager.Broadcast(new S2C_Wave { BodyObjectId = rt.Body.ObjectId, Stack = (byte)stack }, true);
            UnityEngine.Debug.Log(string.Format("[FishVsHunters] TIDAL WAVE conn#{0}: stack={1}, radius={2}, damage={3}.", conn.ClientId, stack, radius, damage));
        }

        // Countdown is derived from the authoritative roster, recomputed locally.
        private static float _countdownUntil = -1f;

        /// <summary>
        /// Pending queues, keyed by body ObjectId, hold at most one message per body per queue, and
        /// a newer message replaces an older one.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, S2C_FishPrivateState> _pendingPrivateStates = new();
        private static readonly System.Collections.Generic.Dictionary<int, S2C_MutationOffer> _pendingMutationOffers = new();
        private static readonly System.Collections.Generic.Dictionary<int, S2C_SkinOffer> _pendingSkinOffers = new();
        private static readonly System.Collections.Generic.Dictionary<int, S2C_PathOffer> _pendingPathOffers = new();
        private static readonly System.Collections.Generic.Dictionary<int, FishEvolutionBroadcast> _pendingEvolutions = new();
        private static readonly System.Collections.Generic.Dictionary<int, S2C_BiteVisual> _pendingBiteVisuals = new();
    }
}
