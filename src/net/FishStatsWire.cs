/*
 * Moves the computed fish stats across the network as a flat struct that mirrors
 * CalculatedFishStats field for field. From and ToStats copy every field between the two types.
 * Write and Read put the fields down and take them back as a fixed sequence: Level as Int32, then
 * floats and booleans in declaration order. The private-state serializer calls Write and Read to
 * embed this block at the head of its payload, so a field added here has to appear in all four
 * methods at the same position.
 */
using FishVsHunters.match;

namespace FishVsHunters.net
{
    /// <summary>
    /// Holds twenty-nine fields: Level, twenty floats and eight unlock flags. Several flags sit
    /// directly before float fields, and those floats are stored and sent even while the flag is
    /// false.
    /// </summary>
    public struct FishStatsWire
    {
        public int Level;
        public float MaxHp;
        public float ArmorPercent;
        public float BiteDamage;
        public float BiteCooldown;
        public float BiteRange;
        public float BiteRadius;
        public float SwimSpeed;
        public float TurnSpeedDegPerSec;
        public float Acceleration;
        public float Scale;
        public float Mass;
        public float MassMultiplier;
        public bool DashUnlocked;
        public float DashCooldown;
        public float DashForce;
        public bool SonarUnlocked;
        public float SonarCooldown;
        public float SonarDuration;
        public bool RamUnlocked;
        public bool BleedUnlocked;
        public float BleedDamagePerTick;
        public bool PredatorUnlocked;
        public float PredatorBonusDamagePercent;
        public bool DevourerUnlocked;
        public float DevourerHealPercent;
        public bool RegenerationUnlocked;
        public float RegenerationHpPerTick;
        public bool BloodScentUnlocked;

        /// <summary>
        /// A plain field-by-field copy with no conversion or clamping, so every value passes
        /// through unchanged.
        /// </summary>
        internal static FishStatsWire From(CalculatedFishStats value)
        {
            return new FishStatsWire
            {
                Level = value.Level,
                MaxHp = value.MaxHp,
                ArmorPercent = value.ArmorPercent,
                BiteDamage = value.BiteDamage,
                BiteCooldown = value.BiteCooldown,
                BiteRange = value.BiteRange,
                BiteRadius = value.BiteRadius,
                SwimSpeed = value.SwimSpeed,
                TurnSpeedDegPerSec = value.TurnSpeedDegPerSec,
                Acceleration = value.Acceleration,
                Scale = value.Scale,
                Mass = value.Mass,
                MassMultiplier = value.MassMultiplier,
                DashUnlocked = value.DashUnlocked,
                DashCooldown = value.DashCooldown,
                DashForce = value.DashForce,
                SonarUnlocked = value.SonarUnlocked,
                SonarCooldown = value.SonarCooldown,
                SonarDuration = value.SonarDuration,
                RamUnlocked = value.RamUnlocked,
                BleedUnlocked = value.BleedUnlocked,
                BleedDamagePerTick = value.BleedDamagePerTick,
                PredatorUnlocked = value.PredatorUnlocked,
                PredatorBonusDamagePercent = value.PredatorBonusDamagePercent,
                DevourerUnlocked = value.DevourerUnlocked,
                DevourerHealPercent = value.DevourerHealPercent,
                RegenerationUnlocked = value.RegenerationUnlocked,
                RegenerationHpPerTick = value.RegenerationHpPerTick,
                BloodScentUnlocked = value.BloodScentUnlocked
            };
        }

        /// <summary>
        /// Does the inverse of From, so From followed by ToStats gives back each of these
        /// twenty-nine fields exactly. Any CalculatedFishStats member this struct lacks would come
        /// back at its default.
        /// </summary>
        internal CalculatedFishStats ToStats()
        {
            return new CalculatedFishStats
            {
                Level = Level,
                MaxHp = MaxHp,
                ArmorPercent = ArmorPercent,
                BiteDamage = BiteDamage,
                BiteCooldown = BiteCooldown,
                BiteRange = BiteRange,
                BiteRadius = BiteRadius,
                SwimSpeed = SwimSpeed,
                TurnSpeedDegPerSec = TurnSpeedDegPerSec,
                Acceleration = Acceleration,
                Scale = Scale,
                Mass = Mass,
                MassMultiplier = MassMultiplier,
                DashUnlocked = DashUnlocked,
                DashCooldown = DashCooldown,
                DashForce = DashForce,
                SonarUnlocked = SonarUnlocked,
                SonarCooldown = SonarCooldown,
                SonarDuration = SonarDuration,
                RamUnlocked = RamUnlocked,
                BleedUnlocked = BleedUnlocked,
                BleedDamagePerTick = BleedDamagePerTick,
                PredatorUnlocked = PredatorUnlocked,
                PredatorBonusDamagePercent = PredatorBonusDamagePercent,
                DevourerUnlocked = DevourerUnlocked,
                DevourerHealPercent = DevourerHealPercent,
                RegenerationUnlocked = RegenerationUnlocked,
                RegenerationHpPerTick = RegenerationHpPerTick,
                BloodScentUnlocked = BloodScentUnlocked
            };
        }

        /// <summary>
        /// Writes Level, then twelve floats from MaxHp to MassMultiplier, then groups of one flag
        /// followed by its floats. A false flag still writes its floats: DashUnlocked false still
        /// sends DashCooldown and DashForce. That keeps the sequence of values independent of any
        /// flag.
        /// </summary>
        internal static void Write(FishNet.Serializing.Writer writer, FishStatsWire value)
        {
            writer.WriteInt32(value.Level);
            writer.WriteSingle(value.MaxHp);
            writer.WriteSingle(value.ArmorPercent);
            writer.WriteSingle(value.BiteDamage);
            writer.WriteSingle(value.BiteCooldown);
            writer.WriteSingle(value.BiteRange);
            writer.WriteSingle(value.BiteRadius);
            writer.WriteSingle(value.SwimSpeed);
            writer.WriteSingle(value.TurnSpeedDegPerSec);
            writer.WriteSingle(value.Acceleration);
            writer.WriteSingle(value.Scale);
            writer.WriteSingle(value.Mass);
            writer.WriteSingle(value.MassMultiplier);
            // Each flag is its own boolean write rather than a bit in a shared mask, so adding one
            // never disturbs the others.
            writer.WriteBoolean(value.DashUnlocked);
            writer.WriteSingle(value.DashCooldown);
            writer.WriteSingle(value.DashForce);
            writer.WriteBoolean(value.SonarUnlocked);
            writer.WriteSingle(value.SonarCooldown);
            writer.WriteSingle(value.SonarDuration);
            writer.WriteBoolean(value.RamUnlocked);
            // RamUnlocked and BleedUnlocked are back to back because no Ram float exists in this
            // struct.
            writer.WriteBoolean(value.BleedUnlocked);
            writer.WriteSingle(value.BleedDamagePerTick);
            writer.WriteBoolean(value.PredatorUnlocked);
            writer.WriteSingle(value.PredatorBonusDamagePercent);
            writer.WriteBoolean(value.DevourerUnlocked);
            writer.WriteSingle(value.DevourerHealPercent);
            writer.WriteBoolean(value.RegenerationUnlocked);
            writer.WriteSingle(value.RegenerationHpPerTick);
            // BloodScentUnlocked is the last value, so the caller's next read begins right after
            // it.
            writer.WriteBoolean(value.BloodScentUnlocked);
        }

        /// <summary>
        /// The initializer order fixes the read order, which must match Write exactly. Reading a
        /// boolean where a float was written would shift every later field, including those the
        /// caller reads after this block.
        /// </summary>
        internal static FishStatsWire Read(FishNet.Serializing.Reader reader)
        {
            return new FishStatsWire
            {
                Level = reader.ReadInt32(),
                MaxHp = reader.ReadSingle(),
                ArmorPercent = reader.ReadSingle(),
                BiteDamage = reader.ReadSingle(),
                BiteCooldown = reader.ReadSingle(),
                BiteRange = reader.ReadSingle(),
                BiteRadius = reader.ReadSingle(),
                SwimSpeed = reader.ReadSingle(),
                TurnSpeedDegPerSec = reader.ReadSingle(),
                Acceleration = reader.ReadSingle(),
                Scale = reader.ReadSingle(),
                Mass = reader.ReadSingle(),
                MassMultiplier = reader.ReadSingle(),
                DashUnlocked = reader.ReadBoolean(),
                DashCooldown = reader.ReadSingle(),
                DashForce = reader.ReadSingle(),
                SonarUnlocked = reader.ReadBoolean(),
                SonarCooldown = reader.ReadSingle(),
                SonarDuration = reader.ReadSingle(),
                RamUnlocked = reader.ReadBoolean(),
                BleedUnlocked = reader.ReadBoolean(),
                BleedDamagePerTick = reader.ReadSingle(),
                PredatorUnlocked = reader.ReadBoolean(),
                PredatorBonusDamagePercent = reader.ReadSingle(),
                DevourerUnlocked = reader.ReadBoolean(),
                DevourerHealPercent = reader.ReadSingle(),
                RegenerationUnlocked = reader.ReadBoolean(),
                RegenerationHpPerTick = reader.ReadSingle(),
                BloodScentUnlocked = reader.ReadBoolean()
            };
        }
    }
}
