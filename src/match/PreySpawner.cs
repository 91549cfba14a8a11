/*
 * Host-side spawner that keeps a supply of small wild fish around each living player fish.
 * HostTick first prunes each fish's prey list of caught, destroyed or expired-dead entries. It
 * then spawns one new prey when that list is below the cap and the fish's timer has run out.
 * Static collections record which creatures this class spawned and when, and which have been
 * caught, so a prey taken by a rod or holder is never cleaned up as a corpse. Reset clears all of
 * this state.
 */
using System.Collections.Generic;
using FishNet;
using FishNet.Object;
using FishVsHunters.fish;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FishVsHunters.match
{
    internal static class PreySpawner
    {
        /// <summary>
        /// Minimum age, in seconds since spawn, before ShouldRemoveCorpse allows a dead prey to be
        /// destroyed.
        /// </summary>
        private const float SpawnInitializationGrace = 3f;

        /// <summary>
        /// Cached species eligible as prey, filled by EnsureCandidates and emptied by Reset.
        /// </summary>
        private static readonly List<Creature> _candidates = new List<Creature>();
        private static readonly Dictionary<Creature, float> _spawnedAt = new Dictionary<Creature, float>();
        /// <summary>
        /// Creatures known to be catches; HostTick removes entries that compare equal to null.
        /// </summary>
        private static readonly HashSet<Creature> _caught = new HashSet<Creature>();

        internal static void Reset()
        {
            _spawnedAt.Clear();
            _candidates.Clear();
            _caught.Clear();
        }

        /// <summary>
        /// A creature counts as a catch if it is recorded in _caught or is currently or previously
        /// tied to a rod or holder, so a released fish still counts as a catch.
        /// </summary>
        internal static bool IsCatch(Creature creature)
            => creature != null && (_caught.Contains(creature) || creature.AttachedRod != null || creature.SyncedHolder != null || creature.LastHolder != null);

        internal static bool IsWild(Creature creature)
            => creature != null && _spawnedAt.ContainsKey(creature) && !IsCatch(creature);

        /// <summary>
        /// A mod-spawned, unclaimed dead prey aged 2.5 s returns false and is checked again on the
        /// next tick; at 3 s it returns true.
        /// </summary>
        internal static bool ShouldRemoveCorpse(bool spawnedByMod, bool claimed, bool dead, float age)
            => spawnedByMod && !claimed && dead && age >= SpawnInitializationGrace;

        /// <summary>
        /// Unlike PreserveCatch, marks the creature without checking rod or holder, and leaves
        /// spawn tracking alone.
        /// </summary>
        internal static void RestoreCatch(Item item)
        {
            if (item != null && item.Creature != null)
            {
                _caught.Add(item.Creature);
                FishBody.MakeImmuneToWaterDespawn(item.Creature);
            }
        }

        /// <summary>
        /// Acts only while the item is on a rod or held. The creature then leaves every fish's prey
        /// list and the spawn-time map, so HostTick neither counts it toward the cap nor destroys
        /// it as a corpse.
        /// </summary>
        internal static void PreserveCatch(Item item)
        {
            var creature = item != null ? item.Creature : null;
            if (creature == null || (item.AttachedRod == null && item.SyncedHolder == null))
                return;
            _caught.Add(creature);
            FishBody.MakeImmuneToWaterDespawn(creature);
            _spawnedAt.Remove(creature);
            foreach (var r in FishRegistry.All)
                r.AlivePrey.Remove(creature);
        }

        /// <summary>
        /// Scans species once and caches the result. While none qualify the list stays empty, so
        /// every call rescans and logs the warning again.
        /// </summary>
        private static void EnsureCandidates()
        {
            if (_candidates.Count > 0)
                return;
            int count = GameInfo.AllCreatureCount;
            for (int i = 0; i < count; i++)
            {
                var c = GameInfo.GetCreature(i);
                // Prey must be a non-boss Fish whose max HP is at or below PreyMaxHp.
                if (c is Fish && c.BossType == BossType.None && c.MaxHp <= Config.PreyMaxHp.Value)
                    _candidates.Add(c);
            }
            if (_candidates.Count == 0)
                Debug.LogWarning($"[FishVsHunters] No Fish species found at or under PreyMaxHp={Config.PreyMaxHp.Value} - raise it in config, prey will not spawn otherwise.");
        }

        /// <summary>Debug/test aid: force a single spawn now, bypassing the alive cap, timer, and the
        /// PreySpawnEnabled gate on HostTick.</summary>
        public static void DebugSpawnOne(FishRuntime r)
        {
            if (r?.Body == null || ItemManager.Instance == null) return;
            EnsureCandidates();
            if (_candidates.Count == 0) return;
            SpawnOneFor(r);
        }

        public static void HostTick()
        {
            // Runs before the enabled check, so stale entries are pruned even while spawning is
            // off.
            _caught.RemoveWhere(c => c == null);
            if (!Config.PreySpawnEnabled.Value || ItemManager.Instance == null)
                return;
            EnsureCandidates();
            if (_candidates.Count == 0)
                return;

            float now = Time.time;
            foreach (var r in FishRegistry.All)
            {
                if (r.Body == null || r.Body.IsDead)
                    continue;
                // Drop anything no longer usable before deciding whether to spawn more.
                for (int i = r.AlivePrey.Count - 1; i >= 0; i--)
                {
                    // Walking from the end lets RemoveAt shrink the list without skipping the next
                    // entry.
                    var creature = r.AlivePrey[i];
                    if (IsCatch(creature))
                    {
                        _spawnedAt.Remove(creature);
                        r.AlivePrey.RemoveAt(i);
                        continue;
                    }
                    if (creature == null || creature.IsDeinitializing)
                    {
                        if (creature != null)
                            _spawnedAt.Remove(creature);
                        r.AlivePrey.RemoveAt(i);
                        continue;
                    }
                    // For a creature not spawned here, spawnedAt stays 0, but ShouldRemoveCorpse
                    // rejects it through spawnedByMod, so that age is never used.
                    bool spawnedByMod = _spawnedAt.TryGetValue(creature, out float spawnedAt);
                    if (ShouldRemoveCorpse(spawnedByMod, false, creature.IsDead, now - spawnedAt))
                    {
                        creature.DestroyItem(7, byte.MaxValue);
                        _spawnedAt.Remove(creature);
                        r.AlivePrey.RemoveAt(i);
                    }
                }

                // With PreySpawnInterval 10 and a spawn at time 100, the next spawn waits until
                // 110 even if prey die sooner. At most one prey spawns per fish per tick.
                if (r.AlivePrey.Count >= Config.PreyMaxAlive.Value || now < r.NextPreySpawnTime)
                    continue;
                r.NextPreySpawnTime = now + Config.PreySpawnInterval.Value;
                SpawnOneFor(r);
            }
        }

        private static void SpawnOneFor(FishRuntime r)
        {
            // The int overload of Random.Range excludes the upper bound, so the index stays valid.
            // The list is non-empty because both callers check Count first.
            var candidate = _candidates[Random.Range(0, _candidates.Count)];
            // The offset lies in a disc of PreySpawnRadius on the horizontal plane, with the
            // circle's y mapped to world z.
            var horizontal = Random.insideUnitCircle * Config.PreySpawnRadius.Value;
            var pos = r.Body.transform.position + new Vector3(horizontal.x, 0f, horizontal.y);
            float waterY = WaterManager.GetWaterHeight(pos);
            // Depth is measured down from the local water surface, between PreyMinDepth and
            // PreyMaxDepth.
            pos.y = waterY - Random.Range(Config.PreyMinDepth.Value, Config.PreyMaxDepth.Value);
            var rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

            var item = ItemManager.Instance.SpawnNewItem(candidate, pos, rot);
            // Only a spawn that produced a creature is tracked. Otherwise nothing is recorded, and
            // the timer HostTick already set still delays the next attempt.
            if (item != null && item.Creature != null)
            {
                FishBody.MakeImmuneToWaterDespawn(item.Creature);
                r.AlivePrey.Add(item.Creature);
                _spawnedAt[item.Creature] = Time.time;
            }
        }
    }
}
