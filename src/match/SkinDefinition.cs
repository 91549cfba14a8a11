/*
 * Describes one player skin: its level band, required evolution path, prefab id and flags,
 * successor skins, and eight stats each given at both ends of the band. Evaluate turns a character
 * level into concrete stats by placing the level in the band with BandT and interpolating every
 * pair linearly.
 */
namespace FishVsHunters.match
{
    internal sealed class SkinDefinition
    {
        public string Id;
        public string DisplayName;
        public string CreaturePrefabId;
        public int MinLevel;
        public int MaxLevel;
        public EvolutionPath RequiredPath = EvolutionPath.None;
        /// <summary>True for player skins that are not natural swimming fish.</summary>
        public bool AllowNonFishPrefab;
        /// <summary>True only for explicit heavyweight boss-model skins.</summary>
        public bool AllowBossPrefab;

        public float BaseScaleAtMin = 1f;
        public float BaseScaleAtMax = 1f;

        public float HpAtMin = 40;
        public float HpAtMax = 40;

        public float BiteDamageAtMin = 10;
        public float BiteDamageAtMax = 10;

        public float SwimSpeedAtMin = 6;
        public float SwimSpeedAtMax = 6;

        public float ArmorAtMin = 0;
        public float ArmorAtMax = 0;

        public float BiteRangeAtMin = 2;
        public float BiteRangeAtMax = 2;

        public float MassAtMin = 10;
        public float MassAtMax = 10;

        public float TurnSpeedAtMin = 360;
        public float TurnSpeedAtMax = 360;

        /// <summary>Empty array = this is a terminal skin</summary>
        public string[] AllowedNextSkinIds = System.Array.Empty<string>();

        /// <summary>
        /// The property pattern is false for a null array as well as an empty one.
        /// </summary>
        public bool HasNext => AllowedNextSkinIds is { Length: > 0 };

        /// <summary>0..1 positions character level inside [MinLevel, MaxLevel]</summary>
        public float BandT(int level)
        {
            // A zero-width or inverted band returns 0, which avoids dividing by zero.
            if (MaxLevel <= MinLevel) return 0f;
            // Example for pike_young (5-11) at level 8: (8 - 5) / 6 = 0.5; levels below 5 clamp to
            // 0 and above 11 to 1, so stats never extrapolate past the two ends.
            return UnityEngine.Mathf.Clamp01((level - MinLevel) / (float)(MaxLevel - MinLevel));
        }

        public SkinBaseStats Evaluate(int level)
        {
            // With t = 0.5, pike_young's scale is 0.825 and max HP 62.5, halfway between 0.7 and
            // 0.95 and between 45 and 80.
            float t = BandT(level);
            return new SkinBaseStats
            {
                Scale = UnityEngine.Mathf.Lerp(BaseScaleAtMin, BaseScaleAtMax, t),
                MaxHp = UnityEngine.Mathf.Lerp(HpAtMin, HpAtMax, t),
                BiteDamage = UnityEngine.Mathf.Lerp(BiteDamageAtMin, BiteDamageAtMax, t),
                SwimSpeed = UnityEngine.Mathf.Lerp(SwimSpeedAtMin, SwimSpeedAtMax, t),
                ArmorPercent = UnityEngine.Mathf.Lerp(ArmorAtMin, ArmorAtMax, t),
                BiteRange = UnityEngine.Mathf.Lerp(BiteRangeAtMin, BiteRangeAtMax, t),
                Mass = UnityEngine.Mathf.Lerp(MassAtMin, MassAtMax, t),
                TurnSpeedDegPerSec = UnityEngine.Mathf.Lerp(TurnSpeedAtMin, TurnSpeedAtMax, t)
            };
        }
    }
}
