/*
 * Holds the fixed table of player skins and the lookups over it. All is built once by a static
 * initializer, and two dictionaries keyed by Id map to the definitions and to their positions in
 * All. Each skin lists the skins that may follow it in AllowedNextSkinIds, forming a graph from
 * the first entry to the two terminal skins primal_leviathan and mind_apex. Validate walks those
 * links and logs bad bands, missing prefab ids and links whose level ranges do not meet. StartSkin
 * and BaselineMass both fall back to the first entry.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace FishVsHunters.match
{
    /// <summary>
    /// Player skins. Ranges are absolute character levels. NOTE: past deep_hunter the ranges of the
    /// two branches OVERLAP (primal_horror 50-70, mind_crab 50-75): at a given level several skins
    /// are all "eligible" and which one the player actually gets depends on the path evolution.
    /// </summary>
    internal static class SkinCatalog
    {
        /// <summary>
        /// Order matters: index 0 is the start fallback and the mass baseline, and IndexOf and
        /// GetByIndex expose these positions. Each stat is a pair of values at MinLevel and
        /// MaxLevel that SkinDefinition.Evaluate interpolates linearly. Bands are chained so a
        /// successor's MinLevel equals its predecessor's MaxLevel, for example minnow 1-5,
        /// pike_young 5-11, pike_hunter 11-18, pike_giant 18-27, shark_young 27-40, deep_hunter
        /// 40-50.
        /// </summary>
        public static readonly IReadOnlyList<SkinDefinition> All = new List<SkinDefinition>
        {
            new SkinDefinition
            {
                // From pike_young up to primal_leviathan along the pike and shark line, each
                // skin's AtMin values repeat its predecessor's AtMax values, so stats do not jump
                // at a band boundary: pike_young and pike_hunter at level 11 both evaluate to
                // scale 0.95, 80 HP and 30 bite damage. Other links do step, e.g. deep_hunter ends
                // at scale 2.6 while mind_crab starts at 1.4. Skins with AllowNonFishPrefab or
                // AllowBossPrefab use prefab ids such as mutated_bowhead_whale, crab and
                // spidercrab, which contain the words FishBody.ResolvePrefab's fallbacks test for.
                Id = "minnow", DisplayName = "Малёк", CreaturePrefabId = "cod",
                MinLevel = 1, MaxLevel = 5,
                BaseScaleAtMin = 0.55f, BaseScaleAtMax = 0.7f,
                HpAtMin = 30,  HpAtMax = 45,
                BiteDamageAtMin = 12,  BiteDamageAtMax = 18,
                SwimSpeedAtMin = 6,    SwimSpeedAtMax = 6.5f,
                ArmorAtMin = 0,        ArmorAtMax = 0,
                BiteRangeAtMin = 2,    BiteRangeAtMax = 2.2f,
                MassAtMin = 6,         MassAtMax = 8,
                TurnSpeedAtMin = 380,  TurnSpeedAtMax = 380,
                AllowedNextSkinIds = new[] { "pike_young", "mackerel_shoal" }
            },
            new SkinDefinition
            {
                Id = "pike_young", DisplayName = "Молодая щука", CreaturePrefabId = "pike",
                MinLevel = 5, MaxLevel = 11,
                BaseScaleAtMin = 0.7f, BaseScaleAtMax = 0.95f,
                HpAtMin = 45,  HpAtMax = 80,
                BiteDamageAtMin = 18,  BiteDamageAtMax = 30,
                SwimSpeedAtMin = 6.5f, SwimSpeedAtMax = 7,
                ArmorAtMin = 0,        ArmorAtMax = 3,
                BiteRangeAtMin = 2.2f, BiteRangeAtMax = 2.6f,
                MassAtMin = 8,         MassAtMax = 14,
                TurnSpeedAtMin = 370,  TurnSpeedAtMax = 360,
                AllowedNextSkinIds = new[] { "pike_hunter", "eel_young" }
            },
            new SkinDefinition
            {
                Id = "mackerel_shoal", DisplayName = "Скумбрия", CreaturePrefabId = "mackerel",
                MinLevel = 5, MaxLevel = 11,
                BaseScaleAtMin = 0.65f, BaseScaleAtMax = 0.85f,
                HpAtMin = 40,  HpAtMax = 65,
                BiteDamageAtMin = 16,  BiteDamageAtMax = 24,
                SwimSpeedAtMin = 7.5f, SwimSpeedAtMax = 9,
                ArmorAtMin = 0,        ArmorAtMax = 0,
                BiteRangeAtMin = 2,    BiteRangeAtMax = 2.3f,
                MassAtMin = 6,         MassAtMax = 10,
                TurnSpeedAtMin = 400,  TurnSpeedAtMax = 410,
                AllowedNextSkinIds = new[] { "mackerel_swift", "eel_young" }
            },
            new SkinDefinition
            {
                Id = "pike_hunter", DisplayName = "Щука-охотник", CreaturePrefabId = "pike",
                MinLevel = 11, MaxLevel = 18,
                BaseScaleAtMin = 0.95f, BaseScaleAtMax = 1.25f,
                HpAtMin = 80,  HpAtMax = 130,
                BiteDamageAtMin = 30,  BiteDamageAtMax = 46,
                SwimSpeedAtMin = 7,    SwimSpeedAtMax = 7.6f,
                ArmorAtMin = 3,        ArmorAtMax = 6,
                BiteRangeAtMin = 2.6f, BiteRangeAtMax = 3.1f,
                MassAtMin = 14,        MassAtMax = 24,
                TurnSpeedAtMin = 360,  TurnSpeedAtMax = 350,
                AllowedNextSkinIds = new[] { "pike_giant", "gar_armored" }
            },
            new SkinDefinition
            {
                Id = "mackerel_swift", DisplayName = "Быстрая скумбрия", CreaturePrefabId = "mackerel",
                MinLevel = 11, MaxLevel = 18,
                BaseScaleAtMin = 0.85f, BaseScaleAtMax = 1.05f,
                HpAtMin = 65,  HpAtMax = 100,
                BiteDamageAtMin = 24,  BiteDamageAtMax = 34,
                SwimSpeedAtMin = 9,    SwimSpeedAtMax = 11,
                ArmorAtMin = 0,        ArmorAtMax = 2,
                BiteRangeAtMin = 2.3f, BiteRangeAtMax = 2.7f,
                MassAtMin = 10,        MassAtMax = 16,
                TurnSpeedAtMin = 410,  TurnSpeedAtMax = 430,
                AllowedNextSkinIds = new[] { "eel_deep", "gar_armored" }
            },
            new SkinDefinition
            {
                Id = "eel_young", DisplayName = "Молодой угорь", CreaturePrefabId = "eel",
                MinLevel = 11, MaxLevel = 18,
                BaseScaleAtMin = 0.8f, BaseScaleAtMax = 1.1f,
                HpAtMin = 70,  HpAtMax = 115,
                BiteDamageAtMin = 22,  BiteDamageAtMax = 36,
                SwimSpeedAtMin = 8,    SwimSpeedAtMax = 9.5f,
                ArmorAtMin = 2,        ArmorAtMax = 5,
                BiteRangeAtMin = 2.4f, BiteRangeAtMax = 3,
                MassAtMin = 10,        MassAtMax = 18,
                TurnSpeedAtMin = 380,  TurnSpeedAtMax = 400,
                AllowedNextSkinIds = new[] { "eel_deep", "gar_armored" }
            },
            new SkinDefinition
            {
                Id = "pike_giant", DisplayName = "Гигантская щука", CreaturePrefabId = "pike",
                MinLevel = 18, MaxLevel = 27,
                BaseScaleAtMin = 1.25f, BaseScaleAtMax = 1.7f,
                HpAtMin = 130, HpAtMax = 220,
                BiteDamageAtMin = 46,  BiteDamageAtMax = 68,
                SwimSpeedAtMin = 7.6f, SwimSpeedAtMax = 8.2f,
                ArmorAtMin = 6,        ArmorAtMax = 10,
                BiteRangeAtMin = 3.1f, BiteRangeAtMax = 3.9f,
                MassAtMin = 24,        MassAtMax = 45,
                TurnSpeedAtMin = 350,  TurnSpeedAtMax = 330,
                AllowedNextSkinIds = new[] { "shark_young" }
            },
            new SkinDefinition
            {
                Id = "gar_armored", DisplayName = "Панцирный гар", CreaturePrefabId = "gar",
                MinLevel = 18, MaxLevel = 27,
                BaseScaleAtMin = 1.2f, BaseScaleAtMax = 1.55f,
                HpAtMin = 150, HpAtMax = 260,
                BiteDamageAtMin = 40,  BiteDamageAtMax = 60,
                SwimSpeedAtMin = 7,    SwimSpeedAtMax = 7.6f,
                ArmorAtMin = 10,       ArmorAtMax = 18,
                BiteRangeAtMin = 3,    BiteRangeAtMax = 3.6f,
                MassAtMin = 30,        MassAtMax = 55,
                TurnSpeedAtMin = 340,  TurnSpeedAtMax = 320,
                AllowedNextSkinIds = new[] { "shark_young" }
            },
            new SkinDefinition
            {
                Id = "eel_deep", DisplayName = "Глубоководный угорь", CreaturePrefabId = "eel",
                MinLevel = 18, MaxLevel = 27,
                BaseScaleAtMin = 1.1f, BaseScaleAtMax = 1.45f,
                HpAtMin = 115, HpAtMax = 190,
                BiteDamageAtMin = 36,  BiteDamageAtMax = 54,
                SwimSpeedAtMin = 9.5f, SwimSpeedAtMax = 11,
                ArmorAtMin = 5,        ArmorAtMax = 9,
                BiteRangeAtMin = 3,    BiteRangeAtMax = 3.6f,
                MassAtMin = 18,        MassAtMax = 32,
                TurnSpeedAtMin = 400,  TurnSpeedAtMax = 410,
                AllowedNextSkinIds = new[] { "shark_young" }
            },
            new SkinDefinition
            {
                Id = "shark_young", DisplayName = "Молодая акула", CreaturePrefabId = "shark",
                MinLevel = 27, MaxLevel = 40,
                BaseScaleAtMin = 1.7f, BaseScaleAtMax = 2.2f,
                HpAtMin = 220, HpAtMax = 380,
                BiteDamageAtMin = 68, BiteDamageAtMax = 100,
                SwimSpeedAtMin = 8.2f, SwimSpeedAtMax = 9.2f,
                ArmorAtMin = 10,      ArmorAtMax = 16,
                BiteRangeAtMin = 3.9f, BiteRangeAtMax = 4.8f,
                MassAtMin = 45,       MassAtMax = 90,
                TurnSpeedAtMin = 330, TurnSpeedAtMax = 320,
                AllowedNextSkinIds = new[] { "deep_hunter" }
            },
            new SkinDefinition
            {
                Id = "deep_hunter", DisplayName = "Глубинный хищник", CreaturePrefabId = "shark",
                MinLevel = 40, MaxLevel = 50,
                BaseScaleAtMin = 2.2f, BaseScaleAtMax = 2.6f,
                HpAtMin = 380, HpAtMax = 480,
                BiteDamageAtMin = 100, BiteDamageAtMax = 120,
                SwimSpeedAtMin = 9.2f, SwimSpeedAtMax = 9.6f,
                ArmorAtMin = 16,       ArmorAtMax = 20,
                BiteRangeAtMin = 4.8f, BiteRangeAtMax = 5.4f,
                MassAtMin = 90,        MassAtMax = 130,
                TurnSpeedAtMin = 320,  TurnSpeedAtMax = 315,
                AllowedNextSkinIds = new[] { "primal_horror", "mind_crab" }
            },
            new SkinDefinition
            {
                Id = "primal_horror", DisplayName = "Морской ужас", CreaturePrefabId = "shark",
                RequiredPath = EvolutionPath.Primal,
                MinLevel = 50, MaxLevel = 70,
                BaseScaleAtMin = 2.6f, BaseScaleAtMax = 4.2f,
                HpAtMin = 480, HpAtMax = 900,
                BiteDamageAtMin = 120, BiteDamageAtMax = 190,
                SwimSpeedAtMin = 9.6f, SwimSpeedAtMax = 10.2f,
                ArmorAtMin = 20,       ArmorAtMax = 30,
                BiteRangeAtMin = 5.4f, BiteRangeAtMax = 7.5f,
                MassAtMin = 130,       MassAtMax = 320,
                TurnSpeedAtMin = 315,  TurnSpeedAtMax = 270,
                AllowedNextSkinIds = new[] { "primal_leviathan" }
            },
            new SkinDefinition
            {
                Id = "primal_leviathan", DisplayName = "Мутировавший гренландский кит", CreaturePrefabId = "mutated_bowhead_whale",
                RequiredPath = EvolutionPath.Primal,
                AllowNonFishPrefab = true,
                AllowBossPrefab = true,
                MinLevel = 70, MaxLevel = 100,
                BaseScaleAtMin = 4.2f, BaseScaleAtMax = 7.0f,
                HpAtMin = 900, HpAtMax = 2200,
                BiteDamageAtMin = 190, BiteDamageAtMax = 320,
                SwimSpeedAtMin = 10.2f, SwimSpeedAtMax = 11.5f,
                ArmorAtMin = 30,       ArmorAtMax = 40,
                BiteRangeAtMin = 7.5f,  BiteRangeAtMax = 12,
                MassAtMin = 320,        MassAtMax = 900,
                TurnSpeedAtMin = 270,   TurnSpeedAtMax = 210,
                AllowedNextSkinIds = new string[0]
            },
            new SkinDefinition
            {
                Id = "mind_crab", DisplayName = "Разумный краб", CreaturePrefabId = "crab",
                RequiredPath = EvolutionPath.Intelligence,
                AllowNonFishPrefab = true,
                MinLevel = 50, MaxLevel = 75,
                BaseScaleAtMin = 1.4f, BaseScaleAtMax = 1.8f,
                HpAtMin = 260, HpAtMax = 360,
                BiteDamageAtMin = 100, BiteDamageAtMax = 170,
                SwimSpeedAtMin = 8.5f, SwimSpeedAtMax = 9.5f,
                ArmorAtMin = 10,       ArmorAtMax = 16,
                BiteRangeAtMin = 3,    BiteRangeAtMax = 3.6f,
                MassAtMin = 40,        MassAtMax = 70,
                TurnSpeedAtMin = 360,  TurnSpeedAtMax = 380,
                AllowedNextSkinIds = new[] { "mind_apex" }
            },
            new SkinDefinition
            {
                Id = "mind_apex", DisplayName = "Венец разума", CreaturePrefabId = "spidercrab",
                RequiredPath = EvolutionPath.Intelligence,
                AllowNonFishPrefab = true,
                AllowBossPrefab = true,
                MinLevel = 75, MaxLevel = 100,
                BaseScaleAtMin = 1.8f, BaseScaleAtMax = 2.2f,
                HpAtMin = 360, HpAtMax = 520,
                BiteDamageAtMin = 170,  BiteDamageAtMax = 350,
                SwimSpeedAtMin = 9.5f,   SwimSpeedAtMax = 10.5f,
                ArmorAtMin = 16,         ArmorAtMax = 22,
                BiteRangeAtMin = 3.6f,   BiteRangeAtMax = 4.2f,
                MassAtMin = 70,          MassAtMax = 110,
                TurnSpeedAtMin = 380,    TurnSpeedAtMax = 400,
                AllowedNextSkinIds = new string[0]
            }
        };

        /// <summary>
        /// Config.StartSkinId may be null (handled by ?.), empty or unknown; each case gives Get a
        /// null result, and the first entry, minnow, is used instead.
        /// </summary>
        public static SkinDefinition StartSkin => Get(Config.StartSkinId?.Value) ?? All[0];

        /// <summary>Smallest creature's skin mass - the reference point for derived terrain slowdown.</summary>
        public static float BaselineMass
        {
            // With the current table this returns minnow's MassAtMin, 6; the Max keeps the result
            // at least 1, and an empty list also gives 1.
            get
            {
                // Нижний clamp защищает деление, когда Малёк берётся standalone.
                return All.Count > 0 ? Mathf.Max(1f, All[0].MassAtMin) : 1f;
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so these two fields must stay below All: moved
        /// above it, BuildIndex would run while All is still null.
        /// </summary>
        private static readonly Dictionary<string, SkinDefinition> _byId = BuildIndex();
        private static readonly Dictionary<string, int> _indexById = BuildIndexById();

        private static Dictionary<string, SkinDefinition> BuildIndex()
        {
            var dict = new Dictionary<string, SkinDefinition>();
            // Indexer assignment means a duplicate Id does not throw; the later entry replaces the
            // earlier one, and BuildIndexById does the same, so both maps point to the last
            // duplicate.
            foreach (var s in All) dict[s.Id] = s;
            return dict;
        }

        private static Dictionary<string, int> BuildIndexById()
        {
            var dict = new Dictionary<string, int>();
            // Values are positions in All, so GetByIndex(IndexOf(id)) returns the same definition
            // as Get(id).
            for (int i = 0; i < All.Count; i++) dict[All[i].Id] = i;
            return dict;
        }

        public static SkinDefinition Get(string id)
        {
            // The dictionary uses the default case-sensitive ordinal comparer, so "Minnow" does
            // not find minnow; null or empty ids return null without touching the dictionary.
            return !string.IsNullOrEmpty(id) && _byId.TryGetValue(id, out var skin) ? skin : null;
        }

        public static SkinDefinition GetByIndex(int index)
        {
            // Out-of-range indexes, including the -1 that IndexOf returns for unknown ids, yield
            // null rather than throwing.
            return index >= 0 && index < All.Count ? All[index] : null;
        }

        public static int IndexOf(string id)
        {
            // Returns -1 for null, empty or unknown ids, matching the range guard in GetByIndex.
            return !string.IsNullOrEmpty(id) && _indexById.TryGetValue(id, out var i) ? i : -1;
        }

        /// <summary>Logs a warning for skins with a broken level band or evolution menu.</summary>
        public static void Validate()
        {
            // Only logs; it changes nothing and returns no result, so callers cannot tell from the
            // call whether anything was wrong.
            foreach (var s in All)
            {
                // A band with MaxLevel <= MinLevel makes SkinDefinition.BandT return 0 at every
                // level, so the skin would stay at its AtMin stats.
                if (s.MaxLevel <= s.MinLevel)
                    Debug.LogWarning($"[FishVsHunters] Skin '{s.Id}' has MaxLevel {s.MaxLevel} <= MinLevel {s.MinLevel}.");
                if (string.IsNullOrEmpty(s.CreaturePrefabId))
                    Debug.LogWarning($"[FishVsHunters] Skin '{s.Id}' has no CreaturePrefabId.");
                // AllowedNextSkinIds must not be null here; the field defaults to an empty array
                // and every entry in All sets a non-null array.
                foreach (var nextId in s.AllowedNextSkinIds)
                {
                    // Going through Get means a null or empty next id is reported as unknown
                    // rather than causing a dictionary error.
                    var next = Get(nextId);
                    // Unknown ids are reported and skipped, so the band check below only runs for
                    // skins that exist.
                    if (next is null)
                    {
                        Debug.LogWarning($"[FishVsHunters] Skin '{s.Id}' lists unknown next skin '{nextId}'.");
                        continue;
                    }
                    // Next must resume exactly where this band ends - overlapping or
                    // leaving a gap makes the level->skin mapping jump.
                    if (next.MinLevel != s.MaxLevel)
                        Debug.LogWarning($"[FishVsHunters] Skin '{s.Id}' caps at level {s.MaxLevel} but next skin '{nextId}' starts at {next.MinLevel} - the band will jump/overlap.");
                }
            }
            // Checked after the per-skin loop; StartSkin resolves the configured id or falls back
            // to the first entry.
            if (StartSkin is null)
                Debug.LogError("[FishVsHunters] SkinCatalog has no usable start skin.");
        }
    }
}
