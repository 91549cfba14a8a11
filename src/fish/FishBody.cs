/*
 * Creates, rescales and removes the creature a player controls as a fish. Spawn resolves a
 * Creature prefab from a skin's prefab id through a chain of fallbacks, writes private Creature
 * fields on the new instance by reflection and spawns it on the server owned by the player's
 * connection. ApplyPresentation and ApplyEvolution later set scale, max HP and rigidbody mass on
 * that body; ApplyEvolution also tops up HP and sends level and scale through NetHub.
 */
using System.Reflection;
using FishNet.Object;
using FishVsHunters.match;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishVsHunters.fish
{
    /// <summary>Spawn / despawn of the player-controlled fish body.</summary>
    internal static class FishBody
    {
        /// <summary>
        /// Each field is looked up once by name; GetField returns null when Creature has no such
        /// private instance field, and every use below checks for null before writing.
        /// </summary>
        private static readonly FieldInfo IgnoreDeathByWaterField = typeof(Creature).GetField("_ignoreDeathByWater", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo MaxHpField = typeof(Creature).GetField("_maxHp", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo BossTypeField = typeof(Creature).GetField("_bossType", BindingFlags.NonPublic | BindingFlags.Instance);

        public static Creature Spawn(Vector3 pos, Quaternion rot, FishNet.Connection.NetworkConnection ownerConn, string prefabId, bool allowNonFish = false, bool allowBoss = false)
        {
            var prefab = ResolvePrefab(prefabId, allowNonFish, allowBoss);
            if (prefab == null)
            {
                Debug.LogError("[FishVsHunters] No creature prefab available to use as the fish body.");
                return null;
            }

            var inst = Object.Instantiate(prefab, pos, rot, Server.Instance.DynamicObjectsHolder);
            // The player body is never spawned as a boss.
            if (BossTypeField != null) BossTypeField.SetValue(inst, BossType.NotBoss);
            // Both reflection writes happen on the fresh instance before Server.Instance.Spawn is
            // called, so the object is spawned with those fields already set.
            MakeImmuneToWaterDespawn(inst);
            Server.Instance.Spawn(inst.gameObject, ownerConn, default(Scene));
            inst.RigidbodySync.ServerSetSyncedSimulator(ownerConn);
            inst.RigidbodySync.SetKinematic(false);
            return inst;
        }

        /// <summary>
        /// Rigs a creature so the vanilla out-of-water check (_ignoreDeathByWater) never fires.
        /// </summary>
        public static void MakeImmuneToWaterDespawn(Creature creature)
        {
            IgnoreDeathByWaterField?.SetValue(creature, true);
        }

        public static void Despawn(Creature body)
        {
            if (body == null) return;
            body.DestroyItem(7, byte.MaxValue);
        }

        /// <summary>Sets scale, max HP and mass only; no healing.</summary>
        internal static void ApplyPresentation(Creature body, float scale, int maxHp, float mass)
        {
            // Requires a non-null body, as there is no early return here; unlike ApplyEvolution it
            // neither heals nor sends a network message.
            body.transform.localScale = Vector3.one * scale;
            MaxHpField?.SetValue(body, maxHp);
            if (body.Rig != null) body.Rig.mass = mass;
        }

        public static void ApplyEvolution(Creature body, CalculatedFishStats stats)
        {
            if (body == null) return;
            body.transform.localScale = Vector3.one * stats.Scale;
            if (MaxHpField != null)
            {
                // Max HP is rounded to the nearest int, MaxHp is read back, and the gap to current
                // HP is healed. Example: max raised from 80 to 100 with 70 HP gives toAdd 30,
                // passed to HealBoss; a lower max gives a negative gap and no heal, so this method
                // never removes HP.
                MaxHpField.SetValue(body, Mathf.RoundToInt(stats.MaxHp));
                int toAdd = body.MaxHp - body._hp.Value;
                if (toAdd > 0)
                {
                    body.HealBoss(toAdd);
                }
            }
            if (body.Rig != null)
            {
                body.Rig.mass = stats.Mass;
            }
            // Level is clamped to 0..255 before the byte cast, so a level of 300 is sent as 255
            // instead of wrapping to 44.
            net.NetHub.SendEvolution(body, (byte)Mathf.Clamp(stats.Level, 0, byte.MaxValue), stats.Scale);
        }

        /// <summary>
        /// Order of attempts: a direct spawnable lookup by id; for "shark", Fish types whose name
        /// contains shark; for skins allowing both bosses and non-fish, a whale or spider-crab
        /// type; for non-fish ids containing crab, a non-boss Crab; then Config.FishPrefabName as a
        /// Fish; then the first non-boss Fish, the first non-boss creature, and finally creature 0.
        /// </summary>
        private static Creature ResolvePrefab(string prefabId, bool allowNonFish = false, bool allowBoss = false)
        {
            Creature c = TryGetCreature(prefabId, allowNonFish, allowBoss);

            // If the skin asked for shark and it didn't resolve directly, pick the Fish-type
            // creature whose name contains "shark" (lowest name wins).
            if (c == null && string.Equals(prefabId, "shark", System.StringComparison.OrdinalIgnoreCase))
            {
                for (int i = 0; i < GameInfo.AllCreatureCount; i++)
                {
                    var cand = GameInfo.GetCreature(i);
                    if (cand is not Fish) continue;
                    if (cand.name.IndexOf("shark", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Ordinal comparison makes the pick independent of list order: among names
                    // containing shark, the one that sorts first wins.
                    if (c == null || string.CompareOrdinal(cand.name, c.name) < 0) c = cand;
                }
                if (c != null) Debug.Log($"[FishVsHunters] Resolved shark model -> '{c.name}'.");
            }

            // Boss-model skins: whale ids pick a bowhead whale, everything else a spider crab.
            if (c == null && allowBoss && allowNonFish)
            {
                bool wantWhale = prefabId != null && prefabId.ToLowerInvariant().Contains("whale");
                Creature bossPick = null;
                // Null candidates fail the type test and are skipped. The loop keeps the last
                // match unless one has BossType.Donated, which stops it there. An id such as
                // spidercrab reaches this branch before the crab branch below when both flags are
                // set.
                for (int i = 0; i < GameInfo.AllCreatureCount; i++)
                {
                    var cand = GameInfo.GetCreature(i);
                    if (!(wantWhale ? cand is BowheadWhale : cand is Spidercrab)) continue;
                    bossPick = cand;
                    if (cand.BossType == BossType.Donated) break;
                }
                c = bossPick;
                if (c != null) Debug.Log($"[FishVsHunters] Resolved boss-model player skin -> '{c.name}' ({c.GetType().Name}).");
            }

            // Crab-family skins (prefab id contains "crab") may use any non-boss Crab-type creature.
            if (c == null && allowNonFish && !string.IsNullOrEmpty(prefabId)
                && prefabId.ToLowerInvariant().Contains("crab"))
            {
                // Reached only when every earlier branch failed; takes the first Crab with
                // BossType.NotBoss in creature-list order.
                for (int i = 0; i < GameInfo.AllCreatureCount; i++)
                {
                    var cand = GameInfo.GetCreature(i);
                    if (cand is not Crab || cand.BossType != BossType.NotBoss) continue;
                    c = cand;
                    Debug.Log($"[FishVsHunters] Resolved crab skin by type -> '{cand.name}'.");
                    break;
                }
            }

            if (c != null) return c;

            if (!string.IsNullOrEmpty(prefabId))
                Debug.LogWarning($"[FishVsHunters] Skin prefab id '{prefabId}' did not resolve to a usable {(allowNonFish ? "Creature" : "swimmable Fish")} - trying Config.FishPrefabName, then auto-pick.");

            // Config.FishPrefabName goes through TryGetFish, so it must name a non-boss Fish even
            // when the skin itself allowed other creatures.
            var configured = TryGetFish(Config.FishPrefabName.Value);
            if (configured != null) return configured;

            // last resort: first non-boss Fish-type creature in the spawnable list, else any non-boss creature
            Creature fallbackAny = null;
            for (int i = 0; i < GameInfo.AllCreatureCount; i++)
            {
                var candidate = GameInfo.GetCreature(i);
                if (candidate == null || candidate.BossType != BossType.NotBoss) continue;
                if (candidate is Fish) return candidate;
                if (fallbackAny == null) fallbackAny = candidate;
            }
            if (fallbackAny != null)
            {
                Debug.LogWarning($"[FishVsHunters] No swimmable Fish-type creature found, falling back to '{fallbackAny.name}' (may not swim properly).");
                return fallbackAny;
            }
            return GameInfo.GetCreature(0);
        }

        private static Creature TryGetFish(string id) => TryGetCreature(id, allowNonFish: false);

        /// <summary>
        /// Returns null for an empty id, an id with no spawnable, a spawnable without a Creature
        /// component, a boss unless allowBoss, and a non-Fish unless allowNonFish.
        /// </summary>
        private static Creature TryGetCreature(string id, bool allowNonFish, bool allowBoss = false)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var item = GameInfo.GetSpawnable(id);
            var creature = item != null ? item.GetComponent<Creature>() : null;
            if (creature == null || (!allowBoss && creature.BossType != BossType.NotBoss)) return null;
            return creature is Fish || allowNonFish ? creature : null;
        }
    }
}
