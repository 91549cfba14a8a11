/*
 * Builds a fish's effective stats for one level, starting from the skin's base values or a fixed
 * fallback when no skin is given. It then layers mutation stack counts onto those values through
 * Config tuning entries. Compute is the only builder: it reads each count through StackOf,
 * combines the counts into additive bonuses, penalties and multipliers, applies floors and caps,
 * and fills one struct by value. MassMultiplier is set after the initializer because it depends on
 * the already clamped Mass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FishVsHunters.match
{
    internal struct CalculatedFishStats
    {
        /// <summary>
        /// Holds the level after Compute clamps it to 1..Config.MaxLevel, not the value the caller
        /// passed in.
        /// </summary>
        public int Level;

        // --- Core combat ---
        public float MaxHp;
        /// <summary>
        /// Capped from above at Config.ArmorCapPercent; no lower clamp is applied.
        /// </summary>
        public float ArmorPercent;
        public float BiteDamage;
        public float BiteCooldown;
        public float BiteRange;
        public float BiteRadius;

        // --- Movement ---
        public float SwimSpeed;
        public float TurnSpeedDegPerSec;
        public float Acceleration;

        // --- Body ---
        public float Scale;
        public float Mass;
        /// <summary>
        /// Mass relative to SkinCatalog.BaselineMass, never below 1, so every fish at or under
        /// baseline mass gets 1.
        /// </summary>
        public float MassMultiplier;

        // --- Dash ---
        public bool DashUnlocked;
        public float DashCooldown;
        public float DashForce;

        // --- Sonar ---
        public bool SonarUnlocked;
        public float SonarCooldown;
        public float SonarDuration;

        // --- Ram ---
        public bool RamUnlocked;

        // --- Bleed ---
        public bool BleedUnlocked;
        public float BleedDamagePerTick;

        // --- Predator ---
        public bool PredatorUnlocked;
        public float PredatorBonusDamagePercent;

        // --- Devourer (heal on kill) ---
        public bool DevourerUnlocked;
        public float DevourerHealPercent;

        // --- Regeneration ---
        public bool RegenerationUnlocked;
        public float RegenerationHpPerTick;

        // --- Blood Scent ---
        public bool BloodScentUnlocked;

        public static int StackOf(
            IReadOnlyDictionary<MutationId, int> stacks,
            MutationId id)
        {
            // A null dictionary or a missing id counts as zero stacks, so Compute works with no
            // mutations at all; stored counts are returned unchanged.
            return stacks != null && stacks.TryGetValue(id, out int count) ? count : 0;
        }

        public static CalculatedFishStats Compute(
            SkinDefinition skin,
            int level,
            IReadOnlyDictionary<MutationId, int> stacks)
        {
            // Clamping first means the skin lookup and the Regeneration level gate both see the
            // same in-range level; for example, level 0 becomes 1.
            level = Mathf.Clamp(level, 1, Config.MaxLevel);
            SkinBaseStats baseStats = skin != null ? skin.Evaluate(level) : FallbackBand();

            int thickSkin = StackOf(stacks, MutationId.ThickSkin);
            int armor = StackOf(stacks, MutationId.Armor);
            int devourer = StackOf(stacks, MutationId.Devourer);
            int regeneration = StackOf(stacks, MutationId.Regeneration);
            int sharp = StackOf(stacks, MutationId.SharpTeeth);
            int jaw = StackOf(stacks, MutationId.FastJaw);
            int bleed = StackOf(stacks, MutationId.Bleed);
            int predator = StackOf(stacks, MutationId.Predator);
            int fins = StackOf(stacks, MutationId.FastFins);
            int manv = StackOf(stacks, MutationId.Maneuverability);
            int dash = StackOf(stacks, MutationId.Dash);
            int impDash = StackOf(stacks, MutationId.ImprovedDash);
            int growth = StackOf(stacks, MutationId.Growth);
            int gigantism = StackOf(stacks, MutationId.Gigantism);
            int ram = StackOf(stacks, MutationId.Ram);
            int sonar = StackOf(stacks, MutationId.Sonar);
            int impSonar = StackOf(stacks, MutationId.ImprovedSonar);
            int bloodScent = StackOf(stacks, MutationId.BloodScent);

            // Growth and Gigantism both enlarge the body and also reduce the turn rate computed
            // next, while Maneuverability is the only stack that adds turn rate.
            float scale = baseStats.Scale
                          + growth * Config.GrowthScalePerStack.Value
                          + gigantism * Config.GigantismScaleBonus.Value;
            float turnRate = baseStats.TurnSpeedDegPerSec
                             + manv * Config.ManeuverabilityTurnPerStack.Value
                             - growth * Config.GrowthTurnPenaltyPerStack.Value
                             - gigantism * Config.GigantismTurnPenalty.Value;
            float rawArmor = baseStats.ArmorPercent + armor * Config.ArmorPercentPerStack.Value;

            // Floors stop stacked reductions from going too far: swim speed stays at least 1, turn
            // rate at least 30 degrees per second, dash cooldown at least 0.5 and sonar cooldown
            // at least 2. BiteRange scales by 1 + 0.15 per Growth + 0.3 per Gigantism, so 2 Growth
            // and 1 Gigantism give 1.6 times the base range. Acceleration is divided by the square
            // root of scale only once scale exceeds 1, and never falls below 0.3 of
            // SwimAcceleration: scale 4 gives 0.5, while scale 0.5 gives 1. Regeneration needs
            // both a stack and a level of at least RegenerationMinLevel, but RegenerationHpPerTick
            // is filled in either way.
            var stats = new CalculatedFishStats
            {
                Level = level,
                MaxHp = baseStats.MaxHp + thickSkin * Config.ThickSkinHpPerStack.Value,
                ArmorPercent = Mathf.Min(rawArmor, Config.ArmorCapPercent.Value),
                BiteDamage = baseStats.BiteDamage + sharp * Config.SharpTeethDamagePerStack.Value,
                BiteCooldown = Mathf.Max(Config.BiteCooldownMinimum.Value, Config.BiteCooldown.Value - jaw * Config.FastJawCooldownReductionPerStack.Value),
                BiteRange = baseStats.BiteRange * (1f + growth * 0.15f + gigantism * 0.3f),
                BiteRadius = Config.BiteRadius.Value,
                SwimSpeed = Mathf.Max(1f, baseStats.SwimSpeed + fins * Config.FastFinsSpeedPerStack.Value),
                TurnSpeedDegPerSec = Mathf.Max(30f, turnRate),
                Acceleration = Config.SwimAcceleration.Value
                               * Mathf.Clamp(1f / Mathf.Max(1f, Mathf.Sqrt(Mathf.Max(0.1f, scale))), 0.3f, 1f),
                Scale = Mathf.Max(0.1f, scale),
                Mass = Mathf.Max(0.1f, baseStats.Mass),
                MassMultiplier = 1f,
                DashUnlocked = dash > 0,
                DashCooldown = Mathf.Max(0.5f, Config.DashCooldown.Value - impDash * Config.ImprovedDashCooldownReductionPerStack.Value),
                DashForce = Config.DashForce.Value,
                SonarUnlocked = sonar > 0,
                SonarCooldown = Mathf.Max(2f, Config.SonarCooldown.Value - impSonar * Config.ImprovedSonarCooldownReductionPerStack.Value),
                SonarDuration = Config.SonarDuration.Value + impSonar * Config.ImprovedSonarDurationBonusPerStack.Value,
                RamUnlocked = ram > 0,
                BleedUnlocked = bleed > 0,
                BleedDamagePerTick = bleed * Config.BleedDamagePerTick.Value,
                PredatorUnlocked = predator > 0,
                PredatorBonusDamagePercent = predator * Config.PredatorBonusDamagePercentPerStack.Value,
                DevourerUnlocked = devourer > 0,
                DevourerHealPercent = devourer * Config.DevourerHealPercentPerStack.Value,
                RegenerationUnlocked = regeneration > 0 && level >= Config.RegenerationMinLevel.Value,
                RegenerationHpPerTick = regeneration * Config.RegenerationHpPerTickPerStack.Value,
                BloodScentUnlocked = bloodScent > 0,
            };

            // Runs after the initializer so it reads the Mass already floored at 0.1; a fallback
            // or baseline-mass fish gets exactly 1.
            stats.MassMultiplier = Mathf.Max(1f, stats.Mass / SkinCatalog.BaselineMass);
            return stats;
        }

        /// <summary>
        /// Used when no skin is supplied; the level does not change these values, and Mass equals
        /// the baseline, so MassMultiplier ends at 1.
        /// </summary>
        private static SkinBaseStats FallbackBand()
        {
            return new SkinBaseStats
            {
                Scale = 1f,
                MaxHp = 40f,
                BiteDamage = 12f,
                SwimSpeed = Config.SwimSpeed.Value,
                ArmorPercent = 0f,
                BiteRange = Config.BiteForwardOffset.Value,
                Mass = SkinCatalog.BaselineMass,
                TurnSpeedDegPerSec = Config.TurnSpeedDegPerSec.Value,
            };
        }
    }
}
