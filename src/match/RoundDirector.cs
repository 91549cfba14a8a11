/*
 * Runs the server's match loop from Tick, which waits until the server and island are ready and
 * then calls Start once to reset all static state and load the saved progress file. Each tick
 * removes fish whose connection stayed inactive past a grace period, restores returning fish or
 * re-kills hunters recorded dead, and counts both teams. Depending on AutoRestart, it then either
 * respawns the dead on short timers or ends the round and calls RestartRound. All methods share
 * the static dictionaries and timers, and Flush writes Saved, Round, AutoRestart and DeadHunters
 * back to disk every 5 seconds and on mode changes, restarts and StopServer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using FishNet;
using FishNet.Object.Synchronizing;
using FishVsHunters.net;
using HarmonyLib;
using UnityEngine;

namespace FishVsHunters.match
{
    /// <summary>
    /// Server side match flow. Server only.
    ///
    /// AutoRestartRounds off : eliminated fish and dead hunters respawn after a short delay.
    ///
    /// AutoRestartRounds on  : once one team is eliminated the round resets. Fish go back to
    /// the starting skin at level 1, every player returns to spawn and the teams are kept.
    /// </summary>
    static class RoundDirector
    {
        /// <summary>
        /// Keyed by the text id that Tick builds from a player's SteamID and that Capture takes
        /// from a fish's StableId; RestartRound overwrites every entry with a fresh level 1 record.
        /// </summary>
        static readonly Dictionary<string, SavedFish> Saved = new Dictionary<string, SavedFish>();

        static bool _running;
        /// <summary>
        /// Set on each tick when both teams have at least one connected member; elimination checks
        /// and LockRespawn need it.
        /// </summary>
        static bool _armed;
        /// <summary>
        /// False when there is no server save or loading failed, so Flush keeps capturing in memory
        /// but never overwrites the file.
        /// </summary>
        static bool _canSave;
        static float _nextSnapshot;
        static float _nextSave;
        /// <summary>
        /// Elimination checks are skipped until this time; joins, removals and mode changes push it
        /// ahead.
        /// </summary>
        static float _graceUntil;
        static string _savePath;

        /// <summary>
        /// A negative value means no restart is pending, and Countdown then reports -1.
        /// </summary>
        static float _restartAt = -1f;

        internal static int Round { get; private set; } = 1;
        internal static bool AutoRestart { get; private set; } = true;

        const float DisconnectGraceSeconds = 10f;

        /// <summary>
        /// Delays any elimination check for 3 seconds and cancels a pending restart, withdrawing
        /// the winner it announced.
        /// </summary>
        internal static void Grace() { _graceUntil = Time.time + 3f; if (_restartAt >= 0f) Winner = 0; _restartAt = -1f; }

        /// <summary>
        /// Client id to the Player object last handled, so a new or replaced Player object for the
        /// same id is seen as a fresh join.
        /// </summary>
        static readonly Dictionary<int, Player> Joined = new Dictionary<int, Player>();
        /// <summary>
        /// Client id to the time a dead hunter is respawned when AutoRestart is off.
        /// </summary>
        static readonly Dictionary<int, float> HunterRespawn = new Dictionary<int, float>();

        // Hunters who ended a round dead. Carried on the progress file so a full server
        // restart does not bring them back inside the round.
        // STEAM64 as text.
        static readonly HashSet<string> DeadHunters = new HashSet<string>();

        internal static byte Winner { get; private set; }
        static float _winnerUntil;
        /// <summary>
        /// For example, a winner set at t=100 gives _winnerUntil 108, so at t=105 this returns 3,
        /// and Tick clears Winner at 108.
        /// </summary>
        internal static float WinnerSeconds { get { return Winner != 0 ? Mathf.Max(0f, _winnerUntil - Time.time) : 0f; } }
        internal static string Session { get; private set; }
        internal static bool Running { get { return _running; } }

        internal static bool LockRespawn { get { return _running && AutoRestart && _armed; } }

        internal static float Countdown { get { return _restartAt < 0f ? -1f : Mathf.Max(0f, _restartAt - Time.time); } }

        /// <summary>
        /// Called lazily from the first ready Tick, and again after StopServer clears _running; the
        /// first elimination check and the first save both wait 5 seconds.
        /// </summary>
        static void Start()
        {
            _running = true;
            Session = Guid.NewGuid().ToString("N");
            Saved.Clear();
            Joined.Clear();
            HunterRespawn.Clear();
            DeadHunters.Clear();
            AutoRestart = Config.AutoRestartRounds.Value;
            Round = 1;
            _armed = false;
            _restartAt = -1f;
            _graceUntil = Time.time + 5f;
            Winner = 0;
            _nextSnapshot = 0f;
            _nextSave = Time.time + 5f;
            _canSave = SaveManager.CurServerSave != null;
            if (_canSave)
            {
                _savePath = ProgressStore.PathFor(
                    Path.Combine(Paths.ConfigPath, "FishVsHunters", "saves"),
                    SaveManager.CurServerSave.Name ?? "unnamed",
                    SaveManager.CurServerSave.UseSteam);
                try
                {
                    // Checked before Read so that a missing file keeps the configured mode instead
                    // of whatever Read returns for it; Round is clamped to at least 1.
                    bool fileSeen = File.Exists(_savePath) || File.Exists(_savePath + ".bak");
                    SavedMatch saved = ProgressStore.Read(_savePath);
                    Round = Math.Max(1, saved.Round);
                    if (fileSeen) AutoRestart = saved.AutoRestart;
                    if (saved.DeadHunters != null)
                        foreach (string hunter in saved.DeadHunters) DeadHunters.Add(hunter);
                    // Entries without an id are skipped, and a later duplicate id replaces an
                    // earlier one.
                    foreach (SavedFish r in saved.Fish)
                        if (r != null && !string.IsNullOrEmpty(r.Id)) Saved[r.Id] = r;
                }
                catch (Exception e) { _canSave = false; Debug.LogError("[FishVsHunters] Checkpoint preserved; could not load it: " + e.Message); }
            }
        }

        internal static void StopServer()
        {
            // Flush runs first because it returns early once _running is false.
            Flush();
            _running = false;
            _armed = false;
            _restartAt = -1f;
            Session = null;
            Saved.Clear();
            Joined.Clear();
            HunterRespawn.Clear();
            DeadHunters.Clear();
            FishRegistry.Clear();
            PreySpawner.Reset();
        }

        internal static void Capture(FishRuntime fish)
        {
            // A fish without a StableId is never persisted; capturing a fish also clears any
            // dead-hunter flag for the same id.
            if (!string.IsNullOrEmpty(fish.StableId))
            {
                Saved[fish.StableId] = SavedFish.Capture(fish);
                DeadHunters.Remove(fish.StableId);
            }
        }

        internal static void Forget(string id)
        {
            if (!string.IsNullOrEmpty(id)) Saved.Remove(id);
            // Pushes back the elimination check so the team change from the removal is not judged
            // for 3 seconds.
            _graceUntil = Time.time + 3f;
        }

        /// <summary>
        /// Refreshes Saved from every registered fish and DeadHunters from connected non-fish
        /// players, then writes the file only when saving is enabled.
        /// </summary>
        internal static void Flush()
        {
            if (!_running) return;
            foreach (FishRuntime fish in FishRegistry.All) Capture(fish);
            // Hunter deaths have no FishRuntime to capture: record any player who holds a
            // connection but is at 0 hp.
            foreach (Player player in PlayerManager.Players)
            {
                if (player == null || player.SteamID == 0) continue;
                if (player.Owner == null || !player.Owner.IsActive) continue;
                if (FishRegistry.GetByOwner(player.Owner) != null) continue; // still a fish
                if (player.Vitals.Health <= 0) DeadHunters.Add(player.SteamID.ToString());
                else DeadHunters.Remove(player.SteamID.ToString());
            }
            // Without a usable save, state is still captured in memory for returning players.
            if (!_canSave) return;
            try
            {
                ProgressStore.Write(_savePath, new SavedMatch
                {
                    Round = Round, AutoRestart = AutoRestart,
                    Fish = new List<SavedFish>(Saved.Values), DeadHunters = new List<string>(DeadHunters)
                });
            }
            catch (Exception e) { Debug.LogError("[FishVsHunters] Could not save progress: " + e.Message); }
        }

        /// <summary>
        /// Clears every pending fish, hunter and restart timer so nothing scheduled under the old
        /// mode fires under the new one, and stores the mode in config and the progress file.
        /// </summary>
        internal static void ToggleMode()
        {
            if (!_running || !InstanceFinder.IsServerStarted) return;
            AutoRestart = !AutoRestart;
            Winner = 0;
            Config.AutoRestartRounds.Value = AutoRestart;
            _restartAt = -1f;
            HunterRespawn.Clear();
            foreach (FishRuntime fish in FishRegistry.All) fish.RespawnAt = -1f;
            _graceUntil = Time.time + 3f;
            Flush();
            NetHub.BroadcastRoster();
        }

        internal static Vector3 FishSpawn(int owner)
        {
            // The spawn lies on a ring of 12 points 30 degrees apart; owner 14 gives 14 % 12 = 2,
            // so 60 degrees, at IslandSize + 15 from the island centre and 2 below the water
            // surface.
            Vector3 dir = Quaternion.Euler(0f, owner % 12 * 30f, 0f) * Vector3.forward;
            Vector3 spawn = Island.IslandPos + dir * (Island.IslandSize + 15f);
            spawn.y = WaterManager.GetWaterHeight(spawn) - 2f;
            return spawn;
        }

        internal static void PrepareRespawn(int owner)
        {
            // Sets PlayerDying's private _waitingForTpOnRespawn field through reflection, and only
            // for a player who is dead or at 0 health.
            Player player = PlayerManager.Players.Find(p => p != null && p.Owner != null && p.Owner.ClientId == owner);
            if (player != null && player.Dying != null)
            {
                if (player.Dying.IsDead || player.Vitals.Health <= 0)
                    AccessTools.Field(typeof(PlayerDying), "_waitingForTpOnRespawn").SetValue(player.Dying, true);
            }
        }

        static void RespawnHunter(Player player)
        {
            // Sets the flag locally, then broadcasts S2C_PrepareRespawn with the same owner id
            // before vitals are reset and the player is teleported to spawn.
            PrepareRespawn(player.Owner.ClientId);
            InstanceFinder.ServerManager.Broadcast(new S2C_PrepareRespawn { OwnerId = player.Owner.ClientId });
            if (player.Dying.DeadPlayer != null) player.Dying.DeadPlayer.DestroyItem(7, byte.MaxValue);
            player.Vitals.ServerResetVitals();
            Server.Instance.TeleportPlayer(player, SpawnManager.PlayerSpawnPos, SpawnManager.PlayerSpawnRot);
        }

        internal static void Tick()
        {
            // Nothing runs while the island is loading or busy, so Start never runs before an
            // island exists.
            if (!InstanceFinder.IsServerStarted || Server.Instance == null) return;
            if (IslandManager.IsLoading || IslandRetention.Busy || !IslandManager.IsInitialized || Island.CurIsland == null) return;
            if (!_running) Start();

            // Clears the announced winner once its 8 second display time has passed.
            if (Winner != 0 && Time.time >= _winnerUntil) Winner = 0;
            // A fish whose owner has genuinely left is removed here.
            foreach (FishRuntime fish in new List<FishRuntime>(FishRegistry.All))
            {
                if (fish.OwnerConn == null || !fish.OwnerConn.IsActive)
                {
                    if (fish.InactiveSince < 0f) fish.InactiveSince = Time.time;
                    // For example, a connection first seen inactive at t=50 keeps its fish until
                    // the first tick at or after t=60.
                    if (Time.time - fish.InactiveSince < DisconnectGraceSeconds) continue;
                    // A short network blip while still logged in should not produce phantom
                    // roster traffic or a ghost body.
                    Debug.Log("[FishVsHunters] owner conn inactive " + DisconnectGraceSeconds + "s+, removing fish (StableId=" + (fish.StableId ?? "?") + ").");
                    Capture(fish);
                    MatchController.RemoveFish(fish, false);
                    _graceUntil = Time.time + 3f;
                    continue;
                }
                // An active connection resets the timer, so brief drops never add up.
                fish.InactiveSince = -1f;
                if (fish.Body != null)
                {
                    // A peer that disconnects without a clean close can leave its sim sync
                    // pointing elsewhere, which is how a body ends up frozen.
                    RigidbodySync rbs = fish.Body.RigidbodySync;
                    if (rbs != null && rbs.SyncedSimulator != fish.OwnerConn) rbs.ServerSetSyncedSimulator(fish.OwnerConn);

                    fish.LastPosition = fish.Body.transform.position;
                    fish.LastHealth = fish.Health;
                }
                // Eliminated is only set here; clearing it is left to the respawn and restore
                // calls.
                if (fish.Body == null || fish.Health <= 0) fish.Eliminated = true;
            }

            // New or changed players: a returning fish gets its saved form back, and a hunter
            // recorded dead this round is put back down.
            foreach (Player player in PlayerManager.Players)
            {
                if (player == null || player.Owner == null || !player.Owner.IsActive) continue;
                if (player.IsDeinitializing || player.SteamID == 0) continue;
                int owner = player.Owner.ClientId;
                Player known;
                // Runs once per client id and Player object, not on every tick.
                if (!Joined.TryGetValue(owner, out known) || known != player)
                {
                    string id = player.SteamID.ToString();
                    SavedFish returning;
                    if (Saved.TryGetValue(id, out returning) && FishRegistry.GetByOwner(player.Owner) == null)
                    {
                        // A save wins over the dead flag.
                        if (!MatchController.RestoreFish(player, returning))
                            continue;
                    }
                    else if (DeadHunters.Contains(id) && player.Vitals.Health > 0)
                    {
                        ((SyncVar<int>)AccessTools.Field(typeof(PlayerVitals), "_syncedHealth").GetValue(player.Vitals)).Value = 0;
                        player.Dying.ServerDie(Vector3.zero);
                    }
                    Joined[owner] = player;
                    HunterRespawn.Remove(owner);
                    _graceUntil = Time.time + 3f;
                    // Pushes back the elimination check and sends the roster so the join is
                    // reflected at once.
                    NetHub.BroadcastRoster();
                }
            }

            // Team counts: fish by their controlled runtime, hunters by connected players
            // that are not fish.
            int fishSlots = 0, aliveFish = 0, hunterSlots = 0, aliveHunters = 0;
            foreach (FishRuntime fish in FishRegistry.All)
            {
                // Count every controlled fish, whether or not its body is present this
                // instant.
                if (fish.OwnerConn == null || !fish.OwnerConn.IsActive) continue;
                fishSlots++;
                if (fish.Alive) aliveFish++;
            }
            foreach (Player player in PlayerManager.Players)
            {
                if (player == null || player.Owner == null || !player.Owner.IsActive) continue;
                if (FishRegistry.GetByOwner(player.Owner) != null) continue; // that connection's fish already counted
                hunterSlots++;
                // DeadHunters follows live health here, so the progress file records who is dead
                // at save time.
                if (player.Vitals.Health > 0) { aliveHunters++; DeadHunters.Remove(player.SteamID.ToString()); }
                else if (player.SteamID != 0) DeadHunters.Add(player.SteamID.ToString());
            }

            // Do not count a still-forming team.
            _armed = fishSlots > 0 && hunterSlots > 0;

            // In respawn mode, a fish first seen eliminated gets a deadline 3 seconds later and is
            // respawned on the first tick at or after it.
            if (!AutoRestart)
            {
                _restartAt = -1f;
                foreach (FishRuntime fish in new List<FishRuntime>(FishRegistry.All))
                {
                    if (fish.Eliminated)
                    {
                        if (fish.RespawnAt < 0f) fish.RespawnAt = Time.time + 3f;
                        if (RoundPolicy.Due(Time.time, fish.RespawnAt)) MatchController.RespawnFish(fish, false);
                    }
                    else
                    {
                        fish.RespawnAt = -1f;
                    }
                }

                foreach (Player player in PlayerManager.Players)
                {
                    if (player == null || player.Owner == null || !player.Owner.IsActive) continue;
                    if (FishRegistry.GetByOwner(player.Owner) != null) continue;
                    int owner = player.Owner.ClientId;
                    if (player.Vitals.Health > 0) { HunterRespawn.Remove(owner); continue; }
                    float dueAt;
                    if (!HunterRespawn.TryGetValue(owner, out dueAt))
                    {
                        // The first dead tick only records the deadline, so a hunter who dies at
                        // t=20 is respawned on the first tick at or after t=23.
                        HunterRespawn[owner] = Time.time + 3f;
                    }
                    else if (RoundPolicy.Due(Time.time, dueAt)) { RespawnHunter(player); HunterRespawn.Remove(owner); }
                }
            }
            else if (Time.time >= _graceUntil
                && RoundPolicy.Eliminated(_armed, fishSlots, aliveFish, hunterSlots, aliveHunters))
            {
                // The first tick that detects elimination schedules the restart 3 seconds ahead
                // and shows the winner for 8 seconds; later ticks only wait for the deadline.
                if (_restartAt < 0f)
                {
                    _restartAt = Time.time + 3f;
                    Winner = RoundPolicy.Winner(aliveFish, aliveHunters);
                    _winnerUntil = Time.time + 8f;
                    NetHub.BroadcastRoster();
                }
                if (RoundPolicy.Due(Time.time, _restartAt)) RestartRound();
            }
            else
            {
                // When elimination no longer holds, for example because a player joined, a pending
                // restart is cancelled and its announced winner is withdrawn.
                if (_restartAt >= 0f) Winner = 0;
                _restartAt = -1f;
            }

            if (Time.time >= _nextSnapshot)
            {
                // About once per second the roster and each fish's private state and offers are
                // sent.
                _nextSnapshot = Time.time + 1f;
                NetHub.BroadcastRoster();
                foreach (FishRuntime fish in FishRegistry.All)
                { NetHub.SendPrivateState(fish); NetHub.SendMutationOffer(fish); NetHub.SendSkinOffer(fish); NetHub.SendPathOffer(fish); }
            }

            if (Time.time >= _nextSave)
            {
                // Progress is written about every 5 seconds, besides the explicit Flush calls.
                _nextSave = Time.time + 5f;
                Flush();
            }
        }

        static void RestartRound()
        {
            // Raises the round number and resets timers and grace before anything respawns, so the
            // resulting team changes are not judged as a new elimination.
            Round++;
            _restartAt = -1f;
            _armed = false;
            _graceUntil = Time.time + 5f;
            DeadHunters.Clear();
            HunterRespawn.Clear();
            foreach (string id in new List<string>(Saved.Keys))
                Saved[id] = new SavedFish { Id = id, Skin = SkinCatalog.StartSkin.Id, Level = 1, Hp = int.MaxValue };
            foreach (Player player in PlayerManager.Players)
            {
                // Every connected player is sent through the hunter respawn path, fish owners
                // included, before fish are respawned with the reset flag.
                if (player != null && player.Owner != null && player.Owner.IsActive) RespawnHunter(player);
            }
            foreach (FishRuntime fish in new List<FishRuntime>(FishRegistry.All)) MatchController.RespawnFish(fish, true);
            if (BoatManager.Instance != null)
                BoatManager.Instance.TryMoveBoat(SpawnManager.BoatSpawnPos, SpawnManager.BoatSpawnRot);
            // Saves the new round at once instead of waiting for the next 5 second save.
            Flush();
            NetHub.BroadcastRoster();
            Debug.Log("[FishVsHunters] New round " + Round + ": teams retained, progress reset, players returned to spawn.");
        }
    }
}
