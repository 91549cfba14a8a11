/*
 * Holds the mod's tunable settings as static BepInEx ConfigEntry fields and turns three of them
 * into an XP-per-level curve. Init must run once with a ConfigFile before any field is read; until
 * then every field is null and reading its Value throws. Each Bind call ties a section and key to
 * a typed default and a description, so a value already in the config file wins and a missing one
 * is written out with the default. The rest of the program shares these fields as global state,
 * and XpForLevel reads the curve entries live on every call.
 */
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace FishVsHunters.match;

/// <summary>
/// Static, so it holds one set of settings per process; every reader sees the same entries, and a
/// Value changed at runtime shows up on the next read.
/// </summary>
internal static class Config
{
    /// <summary>
    /// Round-flow settings in the "Match" section; the toggle key is a UnityEngine.InputSystem Key,
    /// so its config value must parse as one of that enum's names.
    /// </summary>
    public static ConfigEntry<bool> AutoRestartRounds;
    public static ConfigEntry<Key> ToggleRestartKey;

    /// <summary>
    /// Fish body and movement settings; the body entries are strings resolved by name elsewhere,
    /// while the movement entries are plain floats with no range check in this class.
    /// </summary>
    public static ConfigEntry<string> FishPrefabName;
    public static ConfigEntry<string> StartSkinId;
    public static ConfigEntry<float> SwimSpeed;
    public static ConfigEntry<float> SwimAcceleration;
    public static ConfigEntry<float> TurnSpeedDegPerSec;
    public static ConfigEntry<float> VerticalSpeedMultiplier;
    public static ConfigEntry<float> AirControlMultiplier;
    public static ConfigEntry<float> AirHopForce;

    /// <summary>
    /// Bite settings: the catch radius and the cap are separate entries, so the cap only matters
    /// once the summed radius, scaled by fish size, grows past it.
    /// </summary>
    public static ConfigEntry<float> BiteRadius;
    public static ConfigEntry<float> BiteRadiusMaximum;
    public static ConfigEntry<float> BiteForwardOffset;
    public static ConfigEntry<float> BiteCooldown;
    public static ConfigEntry<float> BiteCooldownMinimum;
    public static ConfigEntry<float> BiteKnockback;

    /// <summary>
    /// Camera settings; the pitch limits are two separate entries, so keeping MinPitch below
    /// MaxPitch is left to whoever edits the config.
    /// </summary>
    public static ConfigEntry<float> CameraDistance;
    public static ConfigEntry<float> CameraHeight;
    public static ConfigEntry<float> CameraSensitivity;
    public static ConfigEntry<float> CameraMinPitch;
    public static ConfigEntry<float> CameraMaxPitch;
    public static ConfigEntry<float> CameraPositionSmoothTime;
    public static ConfigEntry<float> UnderwaterFogDensity;

    /// <summary>
    /// Ambient prey spawning; the min and max depths are two separate entries with no ordering
    /// check between them here.
    /// </summary>
    public static ConfigEntry<bool> PreySpawnEnabled;
    public static ConfigEntry<float> PreySpawnInterval;
    public static ConfigEntry<int> PreyMaxAlive;
    public static ConfigEntry<int> PreyMaxHp;
    public static ConfigEntry<float> PreySpawnRadius;
    public static ConfigEntry<float> PreyMinDepth;
    public static ConfigEntry<float> PreyMaxDepth;

    /// <summary>
    /// Compile-time constant, not a config entry, so players cannot change it; it also serves as
    /// the default for XpFromHunterKill, which therefore starts at 100 XP.
    /// </summary>
    public const int MaxLevel = 100;
    /// <summary>
    /// Terms of the curve computed in XpForLevel; changing them shifts XP needed at every level,
    /// because nothing here caches a table.
    /// </summary>
    public static ConfigEntry<int> XpCurveLinear;
    public static ConfigEntry<float> XpCurveScale;
    public static ConfigEntry<float> XpCurveExponent;
    /// <summary>
    /// Level at which the path fork happens; being a config entry, it can be set outside the
    /// 1..MaxLevel range without any clamp in this class.
    /// </summary>
    public static ConfigEntry<int> EvolutionPathChoiceLevel;

    /// <summary>
    /// XP rewards for eating prey and for hurting or killing hunters; XpMin and XpMax bound the
    /// per-prey figure, so XpMin above XpMax is left unchecked here.
    /// </summary>
    public static ConfigEntry<int> XpBase;
    public static ConfigEntry<float> XpPerWorth;
    public static ConfigEntry<int> XpMin;
    public static ConfigEntry<int> XpMax;
    public static ConfigEntry<int> XpFromHunterDamagePerPoint;
    public static ConfigEntry<int> XpFromHunterKill;
    /// <summary>
    /// Per-meal rewards: one is a percentage of max HP, the other a flat count of hunger points.
    /// </summary>
    public static ConfigEntry<float> EatBaselineHealPercent;
    public static ConfigEntry<int> EatFullnessRestore;
    /// <summary>
    /// Survival mutations: each pairs a per-stack amount with a max stack count, and Armor also has
    /// a separate percentage cap on the total.
    /// </summary>
    public static ConfigEntry<float> ThickSkinHpPerStack;
    public static ConfigEntry<int> ThickSkinMaxStacks;
    public static ConfigEntry<float> ArmorPercentPerStack;
    public static ConfigEntry<int> ArmorMaxStacks;
    public static ConfigEntry<float> ArmorCapPercent;
    public static ConfigEntry<float> DevourerHealPercentPerStack;
    public static ConfigEntry<int> DevourerMaxStacks;

    /// <summary>
    /// Regeneration gating and timing; the level, tick interval, post-damage delay and stack cap
    /// are independent entries.
    /// </summary>
    public static ConfigEntry<int> RegenerationMinLevel;
    public static ConfigEntry<float> RegenerationHpPerTickPerStack;
    public static ConfigEntry<float> RegenerationTickInterval;
    public static ConfigEntry<float> RegenerationDelayAfterDamage;
    public static ConfigEntry<int> RegenerationMaxStacks;

    /// <summary>
    /// Offensive mutation stacks: Sharp Teeth adds damage per stack and Fast Jaw removes cooldown
    /// seconds per stack, the latter bounded by BiteCooldownMinimum.
    /// </summary>
    public static ConfigEntry<float> SharpTeethDamagePerStack;
    public static ConfigEntry<int> SharpTeethMaxStacks;
    public static ConfigEntry<float> FastJawCooldownReductionPerStack;
    public static ConfigEntry<int> FastJawMaxStacks;

    /// <summary>
    /// Bleed settings; damage is per tick per stack, so with defaults three stacks deal 3 * 3 = 9
    /// per one-second tick over a four-second application.
    /// </summary>
    public static ConfigEntry<int> BleedMinLevel;
    public static ConfigEntry<float> BleedDamagePerTick;
    public static ConfigEntry<float> BleedTickInterval;
    public static ConfigEntry<float> BleedDuration;
    public static ConfigEntry<int> BleedMaxStacks;

    /// <summary>
    /// Predator bonus: a percentage per stack applied below a hunter-HP threshold; at the default
    /// two stacks that is 2 * 25 = 50% extra damage.
    /// </summary>
    public static ConfigEntry<float> PredatorBonusDamagePercentPerStack;
    public static ConfigEntry<float> PredatorHpThresholdPercent;
    public static ConfigEntry<int> PredatorMaxStacks;

    /// <summary>
    /// Mobility mutations add flat amounts per stack; at max stacks Fast Fins gives 6 * 1 = 6 m/s
    /// on top of the 6 m/s base swim speed.
    /// </summary>
    public static ConfigEntry<float> FastFinsSpeedPerStack;
    public static ConfigEntry<int> FastFinsMaxStacks;
    public static ConfigEntry<float> ManeuverabilityTurnPerStack;
    public static ConfigEntry<int> ManeuverabilityMaxStacks;

    /// <summary>
    /// Dash unlock level and Improved Dash reduction; three stacks remove 3 * 0.6 = 1.8 s from the
    /// 6 s base dash cooldown.
    /// </summary>
    public static ConfigEntry<int> DashMinLevel;
    public static ConfigEntry<float> ImprovedDashCooldownReductionPerStack;
    public static ConfigEntry<int> ImprovedDashMaxStacks;

    /// <summary>
    /// Size mutations trade scale for turning: five Growth stacks add 5 * 0.15 = 0.75 scale and
    /// cost 5 * 15 = 75 deg/s, and Gigantism then adds 0.6 scale and costs 60 deg/s more.
    /// </summary>
    public static ConfigEntry<float> GrowthScalePerStack;
    public static ConfigEntry<float> GrowthTurnPenaltyPerStack;
    public static ConfigEntry<int> GrowthMaxStacks;
    public static ConfigEntry<int> GigantismMinLevel;
    public static ConfigEntry<float> GigantismScaleBonus;
    public static ConfigEntry<float> GigantismTurnPenalty;
    public static ConfigEntry<int> RamMinLevel;

    /// <summary>
    /// Sonar upgrades and Blood Scent; three Improved Sonar stacks take 3 * 4 = 12 s off the 20 s
    /// base cooldown and add 3 * 2 = 6 s to the 6 s base duration.
    /// </summary>
    public static ConfigEntry<float> ImprovedSonarCooldownReductionPerStack;
    public static ConfigEntry<float> ImprovedSonarDurationBonusPerStack;
    public static ConfigEntry<int> ImprovedSonarMaxStacks;
    public static ConfigEntry<int> BloodScentMinLevel;
    public static ConfigEntry<float> BloodScentRange;
    public static ConfigEntry<float> BloodScentHpThresholdPercent;
    public static ConfigEntry<float> BloodScentUpdateInterval;

    /// <summary>
    /// Base ability values that the mutation entries above adjust; the Ram entries combine a flat
    /// part, a speed part and a cap.
    /// </summary>
    public static ConfigEntry<float> DashForce;
    public static ConfigEntry<float> DashCooldown;
    public static ConfigEntry<float> SonarCooldown;
    public static ConfigEntry<float> SonarDuration;
    public static ConfigEntry<float> RamCooldown;
    public static ConfigEntry<float> RamMinSpeed;
    public static ConfigEntry<float> RamBaseDamage;
    public static ConfigEntry<float> RamSpeedDamageMultiplier;
    public static ConfigEntry<float> RamMaxDamage;
    public static ConfigEntry<float> RamKnockback;

    /// <summary>
    /// Debug hotkeys and their parameters; DebugToolsEnabled is a separate bool entry, so setting a
    /// key here does not by itself turn the tools on.
    /// </summary>
    public static ConfigEntry<bool> DebugToolsEnabled;
    public static ConfigEntry<Key> BecomeFishKey;
    public static ConfigEntry<Key> DebugGiveXp100Key;
    public static ConfigEntry<Key> DebugGiveXp500Key;
    public static ConfigEntry<Key> DebugForceEvolveKey;
    public static ConfigEntry<Key> DebugSetLevelKey;
    public static ConfigEntry<int> DebugSetLevelTarget;
    public static ConfigEntry<Key> DebugHealKey;
    public static ConfigEntry<Key> DebugDamageKey;
    public static ConfigEntry<float> DebugDamageAmount;
    public static ConfigEntry<Key> DebugClearMutationsKey;
    public static ConfigEntry<Key> DebugPrintStatsKey;
    public static ConfigEntry<Key> DebugPrintXpTableKey;
    public static ConfigEntry<Key> DebugForcePathChoiceKey;
    public static ConfigEntry<Key> DebugChoosePrimalKey;
    public static ConfigEntry<Key> DebugChooseIntelligenceKey;
    public static ConfigEntry<Key> DebugSpawnPreyKey;
    public static ConfigEntry<Key> DebugNearestHunterHpKey;
    public static ConfigEntry<Key> DebugTestBiteHunterKey;
    public static ConfigEntry<Key> DebugTankBuildKey;
    public static ConfigEntry<Key> DebugSpeedBuildKey;
    public static ConfigEntry<float> DebugNearestRange;

    /// <summary>
    /// Binds every entry from cfg; call it once before any setting is read, since each field is
    /// assigned only here, and binding the same section and key again on the same ConfigFile hands
    /// back the existing entry rather than a second one.
    /// </summary>
    public static void Init(ConfigFile cfg)
    {
        // Section "Match"; the section plus the key string identify an entry in the file, so
        // renaming a key string (not the field) makes a previously saved value stop being read.
        AutoRestartRounds = cfg.Bind("Match", "AutoRestartRounds", true, "Restart the round after a team is eliminated; otherwise respawn individual players.");
        ToggleRestartKey = cfg.Bind("Match", "ToggleRestartKey", Key.F11, "Host-only key toggling round restart versus individual respawns.");

        // The key "PrefabName" differs from the field name FishPrefabName; the string here, not
        // the field, is what appears in the config file.
        FishPrefabName = cfg.Bind("Fish", "PrefabName", "cod", "Fallback GameInfo.GetSpawnable(name) id used only if the current skin's own CreaturePrefabId fails to resolve. Must be a swimming Fish (not e.g. a crab). Empty = auto-pick the cheapest non-boss Fish.");
        StartSkinId = cfg.Bind("Fish", "StartSkinId", "minnow", "SkinCatalog id of the form the fish starts in. Invalid = first catalog entry.");
        // Default swim speed and acceleration are both 6; both entries are floats and accept any
        // value the file holds, including zero or negative.
        SwimSpeed = cfg.Bind("Movement", "SwimSpeed", 6.0f, "Base swim speed (m/s) before FastFins/Growth mutations.");
        SwimAcceleration = cfg.Bind("Movement", "SwimAcceleration", 6.0f, "How fast velocity approaches the target speed (higher = snappier).");
        TurnSpeedDegPerSec = cfg.Bind("Movement", "TurnSpeedDegPerSec", 360.0f, "Base turn speed before Maneuverability (+) / Growth,Gigantism (-) mutations.");
        // A multiplier of 1 means vertical input moves at the same speed as SwimSpeed; 0.2 for air
        // control means 6 * 0.2 = 1.2 m/s horizontally above water at base speed.
        VerticalSpeedMultiplier = cfg.Bind("Movement", "VerticalSpeedMultiplier", 1.0f, "Multiplier applied to Space/Ctrl vertical speed relative to SwimSpeed.");
        AirControlMultiplier = cfg.Bind("Movement", "AirControlMultiplier", 0.2f, "Horizontal swim-speed multiplier while above the water surface.");
        AirHopForce = cfg.Bind("Movement", "AirHopForce", 4.0f, "One-time upward velocity kick on a fresh Space press while airborne.");

        // With defaults the base radius sum is 2 + 2 = 4 m at scale 1; doubling the fish scale
        // doubles it to 8 m, where the 8 m cap entry is reached.
        BiteRadius = cfg.Bind("Bite", "Radius", 2.0f, "Base bite catch radius component - actual radius is (ForwardOffset + Radius) * fish Scale, centered on the fish itself (proximity-based, no aiming). Lowered from 4 - at the old value low/mid-level fish were already biting from an unreasonably long reach (e.g. ~5.8m at level 10, saturating the 8m absolute ceiling by ~level 18-27).");
        BiteRadiusMaximum = cfg.Bind("Bite", "MaximumWorldRadius", 8.0f, "Configurable bite radius cap in metres; code also enforces an absolute 8m safety ceiling so old configs cannot restore island-wide bites.");
        BiteForwardOffset = cfg.Bind("Bite", "ForwardOffset", 2.0f, "Base bite catch radius component - see Radius.");
        BiteCooldown = cfg.Bind("Bite", "Cooldown", 0.6f, "Base seconds between bites before FastJaw.");
        // With defaults Fast Jaw stacks compute 0.6 - 4 * 0.08 = 0.28 s, which is still above the
        // 0.25 s floor, so the floor only bites if the per-stack value or stack count is raised.
        BiteCooldownMinimum = cfg.Bind("Bite", "CooldownMinimum", 0.25f, "FastJaw can never reduce bite cooldown below this.");
        BiteKnockback = cfg.Bind("Bite", "Knockback", 6.0f, "Force applied to a bitten hunter, away from the fish.");

        // The keys "DistanceV2" and "HeightV2" are distinct from any other camera key, so a value
        // saved under a differently named key is not picked up here.
        CameraDistance = cfg.Bind("Camera", "DistanceV2", 3.2f, "Closer third-person camera distance behind the fish. Mouse wheel adjusts it while playing.");
        CameraHeight = cfg.Bind("Camera", "HeightV2", 0.9f, "Third-person camera height above the fish pivot (scales with fish Scale).");
        CameraSensitivity = cfg.Bind("Camera", "Sensitivity", 0.15f, "Mouse look sensitivity while controlling the fish.");
        // Pitch limits default to -60 and 75 degrees, giving a 135 degree vertical look range.
        CameraMinPitch = cfg.Bind("Camera", "MinPitch", -60f, "Minimum camera pitch (degrees).");
        CameraMaxPitch = cfg.Bind("Camera", "MaxPitch", 75f, "Maximum camera pitch (degrees).");
        CameraPositionSmoothTime = cfg.Bind("Camera", "PositionSmoothTime", 0.08f, "SmoothDamp time (seconds) for the camera following the fish body.");
        // Density is a float with no clamp here; the stated vanilla 0.3 is fifty times the default
        // 0.006.
        UnderwaterFogDensity = cfg.Bind("Camera", "UnderwaterFogDensity", 0.006f, "Overrides the vanilla underwater fog density (default 0.3) while playing as the fish. Local visual only.");

        // Prey spawning defaults: one attempt every 4 s, up to 12 alive per fish, within 10 m
        // horizontally and 1 to 6 m below the surface.
        PreySpawnEnabled = cfg.Bind("Prey", "SpawnEnabled", true, "Spawns ordinary prey around each fish player the same way a scene's own ItemSpawner would (the vanilla game has no ambient wild fish - see FINDINGS.md).");
        PreySpawnInterval = cfg.Bind("Prey", "SpawnInterval", 4f, "Seconds between prey spawn attempts.");
        PreyMaxAlive = cfg.Bind("Prey", "MaxAlive", 12, "Max concurrently alive mod-spawned prey per fish.");
        // MaxHp is an int entry compared against species HP; 60 keeps only low-HP species in the
        // spawn pool.
        PreyMaxHp = cfg.Bind("Prey", "MaxHp", 60, "Only spawn Fish species with Creature.MaxHp at or under this as ambient prey - excludes rare/tanky species (some vanilla fish measured at 250-1000 HP) that would take forever to kill as \"ordinary\" prey.");
        PreySpawnRadius = cfg.Bind("Prey", "SpawnRadius", 10f, "Horizontal radius (m) around the fish prey spawns within.");
        PreyMinDepth = cfg.Bind("Prey", "MinDepth", 1f, "Minimum depth (m) below the water surface prey spawns at.");
        PreyMaxDepth = cfg.Bind("Prey", "MaxDepth", 6f, "Maximum depth (m) below the water surface prey spawns at.");

        // Default curve terms: 90 per level linear, 3 times (level-1) raised to 2.4; see
        // XpForLevel for traced values.
        XpCurveLinear = cfg.Bind("Evolution", "XpCurveLinear", 90, "Linear XP term per level (early-game pace). Raised from 60 - low levels were flying by too fast.");
        XpCurveScale = cfg.Bind("Evolution", "XpCurveScale", 3.0f, "Multiplier on the (level-1)^XpCurveExponent term (mid/late-game pace).");
        XpCurveExponent = cfg.Bind("Evolution", "XpCurveExponent", 2.4f, "Exponent on the power XP term - higher = steeper high levels.");
        EvolutionPathChoiceLevel = cfg.Bind("Evolution", "EvolutionPathChoiceLevel", 50, "Level at which the one-time PRIMAL / INTELLIGENCE fork replaces a normal form gate. Not hard-coded - a skin gate at or past this level triggers the path choice instead while the fish has no path yet.");

        // Per-prey XP with defaults: a creature worth 10 gives 5 + 10 * 1.5 = 20 XP, while one
        // worth 100 gives 5 + 150 = 155, clamped to 120 by XpMax.
        XpBase = cfg.Bind("Balance", "BaseXpPerKill", 5, "Flat XP granted for eating any prey creature, before the value bonus.");
        XpPerWorth = cfg.Bind("Balance", "XpPerWorth", 1.5f, "XP = BaseXpPerKill + Creature.DefaultWorth * this, clamped to [XpMin, XpMax].");
        XpMin = cfg.Bind("Balance", "XpMin", 5, "Minimum XP from eating one prey creature.");
        XpMax = cfg.Bind("Balance", "XpMax", 120, "Maximum XP from eating one prey creature.");
        XpFromHunterDamagePerPoint = cfg.Bind("Balance", "XpFromHunterDamagePerPoint", 1, "XP granted per point of bite damage landed on a hunter.");
        // Default is the MaxLevel constant, so changing MaxLevel also changes this default for
        // files that do not yet hold the entry.
        XpFromHunterKill = cfg.Bind("Balance", "XpFromHunterKill", MaxLevel, "Bonus XP for a bite that kills a hunter.");

        // Percentage of max HP, so with 100 max HP each meal heals 5 at baseline; with three
        // Devourer stacks a further 3 * 8 = 24% is added.
        EatBaselineHealPercent = cfg.Bind("Balance", "EatBaselineHealPercent", 5f, "% of max HP healed whenever a bite eats a prey creature, always - not just with the Devourer mutation (which adds more on top).");
        EatFullnessRestore = cfg.Bind("Balance", "EatFullnessRestore", 20, "Fullness (hunger bar) points restored on the hidden human whenever the fish eats a prey creature, via the vanilla PlayerVitals.RestoreFullness path. The rest of the vanilla hunger loop (passive decay, starvation damage) is left untouched.");

        // Thick Skin at five stacks adds 5 * 30 = 150 max HP; Armor at eight stacks would reach 8
        // * 5 = 40%, exactly the default cap, so by default the cap and the stack limit coincide.
        ThickSkinHpPerStack = cfg.Bind("Mutation.Survival", "ThickSkinHpPerStack", 30f, "Max HP added per Thick Skin stack.");
        ThickSkinMaxStacks = cfg.Bind("Mutation.Survival", "ThickSkinMaxStacks", 5, "Max Thick Skin stacks.");
        ArmorPercentPerStack = cfg.Bind("Mutation.Survival", "ArmorPercentPerStack", 5f, "Incoming damage reduction % per Armor stack.");
        ArmorMaxStacks = cfg.Bind("Mutation.Survival", "ArmorMaxStacks", 8, "Max Armor stacks.");
        ArmorCapPercent = cfg.Bind("Mutation.Survival", "ArmorCapPercent", 40f, "Hard cap on total damage reduction % regardless of stacks.");
        DevourerHealPercentPerStack = cfg.Bind("Mutation.Survival", "DevourerHealPercentPerStack", 8f, "% of max HP healed per Devourer stack whenever a bite eats a prey creature.");
        DevourerMaxStacks = cfg.Bind("Mutation.Survival", "DevourerMaxStacks", 3, "Max Devourer stacks.");

        // Regeneration defaults: from level 30, 4 HP per stack each second after 5 s without
        // damage, so three stacks heal 12 HP per tick.
        RegenerationMinLevel = cfg.Bind("Mutation.Survival", "RegenerationMinLevel", 30, "Minimum evolution level Regeneration can be offered at (1..100 scale).");
        RegenerationHpPerTickPerStack = cfg.Bind("Mutation.Survival", "RegenerationHpPerTickPerStack", 4f, "HP healed per tick per Regeneration stack, once out of combat.");
        RegenerationTickInterval = cfg.Bind("Mutation.Survival", "RegenerationTickInterval", 1f, "Seconds between Regeneration ticks.");
        RegenerationDelayAfterDamage = cfg.Bind("Mutation.Survival", "RegenerationDelayAfterDamage", 5f, "Seconds after taking damage before Regeneration starts ticking again.");
        RegenerationMaxStacks = cfg.Bind("Mutation.Survival", "RegenerationMaxStacks", 3, "Max Regeneration stacks.");

        // Sharp Teeth at six stacks adds 6 * 6 = 36 bite damage.
        SharpTeethDamagePerStack = cfg.Bind("Mutation.Offense", "SharpTeethDamagePerStack", 6f, "Bite damage added per Sharp Teeth stack.");
        SharpTeethMaxStacks = cfg.Bind("Mutation.Offense", "SharpTeethMaxStacks", 6, "Max Sharp Teeth stacks.");
        FastJawCooldownReductionPerStack = cfg.Bind("Mutation.Offense", "FastJawCooldownReductionPerStack", 0.08f, "Seconds shaved off bite cooldown per Fast Jaw stack (floored at BiteCooldownMinimum).");
        FastJawMaxStacks = cfg.Bind("Mutation.Offense", "FastJawMaxStacks", 4, "Max Fast Jaw stacks.");

        // Bleed unlocks at level 20; duration is refreshed by repeat bites rather than extended.
        BleedMinLevel = cfg.Bind("Mutation.Offense", "BleedMinLevel", 20, "Minimum evolution level Bleed can be offered at (1..100 scale).");
        BleedDamagePerTick = cfg.Bind("Mutation.Offense", "BleedDamagePerTick", 3f, "Damage per Bleed tick per stack, applied to a bitten hunter.");
        BleedTickInterval = cfg.Bind("Mutation.Offense", "BleedTickInterval", 1f, "Seconds between Bleed ticks.");
        BleedDuration = cfg.Bind("Mutation.Offense", "BleedDuration", 4f, "Seconds a Bleed application lasts (refreshed, not stacked in duration, by repeat bites).");
        BleedMaxStacks = cfg.Bind("Mutation.Offense", "BleedMaxStacks", 3, "Max Bleed stacks (each adds damage/tick, not extra simultaneous DoTs).");

        // Sections use a dotted name such as "Mutation.Offense"; BepInEx treats it as a single
        // section header in the file.
        PredatorBonusDamagePercentPerStack = cfg.Bind("Mutation.Offense", "PredatorBonusDamagePercentPerStack", 25f, "Bonus bite damage % per Predator stack when the hunter is below PredatorHpThresholdPercent.");
        PredatorHpThresholdPercent = cfg.Bind("Mutation.Offense", "PredatorHpThresholdPercent", 35f, "Hunter HP%% below which Predator's bonus damage applies.");
        PredatorMaxStacks = cfg.Bind("Mutation.Offense", "PredatorMaxStacks", 2, "Max Predator stacks.");

        // Maneuverability at four stacks adds 4 * 40 = 160 deg/s to the 360 deg/s base turn speed.
        FastFinsSpeedPerStack = cfg.Bind("Mutation.Mobility", "FastFinsSpeedPerStack", 1f, "Swim speed (m/s) added per Fast Fins stack.");
        FastFinsMaxStacks = cfg.Bind("Mutation.Mobility", "FastFinsMaxStacks", 6, "Max Fast Fins stacks.");
        ManeuverabilityTurnPerStack = cfg.Bind("Mutation.Mobility", "ManeuverabilityTurnPerStack", 40f, "Turn speed (deg/s) added per Maneuverability stack.");
        ManeuverabilityMaxStacks = cfg.Bind("Mutation.Mobility", "ManeuverabilityMaxStacks", 4, "Max Maneuverability stacks.");
        DashMinLevel = cfg.Bind("Mutation.Mobility", "DashMinLevel", 12, "Minimum evolution level Dash can be offered at (1..100 scale).");
        ImprovedDashCooldownReductionPerStack = cfg.Bind("Mutation.Mobility", "ImprovedDashCooldownReductionPerStack", 0.6f, "Seconds shaved off Dash cooldown per Improved Dash stack (requires Dash).");
        ImprovedDashMaxStacks = cfg.Bind("Mutation.Mobility", "ImprovedDashMaxStacks", 3, "Max Improved Dash stacks.");

        // Gigantism unlocks at level 45, Ram at 18; both are level gates on the same 1..100 scale
        // as the XP curve.
        GrowthScalePerStack = cfg.Bind("Mutation.Size", "GrowthScalePerStack", 0.15f, "Extra uniform scale per Growth stack.");
        GrowthTurnPenaltyPerStack = cfg.Bind("Mutation.Size", "GrowthTurnPenaltyPerStack", 15f, "Turn speed (deg/s) lost per Growth stack.");
        GrowthMaxStacks = cfg.Bind("Mutation.Size", "GrowthMaxStacks", 5, "Max Growth stacks.");
        GigantismMinLevel = cfg.Bind("Mutation.Size", "GigantismMinLevel", 45, "Minimum evolution level Gigantism can be offered at (1..100 scale).");
        GigantismScaleBonus = cfg.Bind("Mutation.Size", "GigantismScaleBonus", 0.6f, "One-time extra uniform scale from Gigantism.");
        GigantismTurnPenalty = cfg.Bind("Mutation.Size", "GigantismTurnPenalty", 60f, "One-time turn speed (deg/s) penalty from Gigantism.");
        RamMinLevel = cfg.Bind("Mutation.Size", "RamMinLevel", 18, "Minimum evolution level Ram can be offered at (1..100 scale).");

        // Blood Scent defaults: from level 20, reveals hunters under 50% HP within 60 m,
        // refreshing the HUD once per second.
        ImprovedSonarCooldownReductionPerStack = cfg.Bind("Mutation.Hunting", "ImprovedSonarCooldownReductionPerStack", 4f, "Seconds shaved off Sonar cooldown per Improved Sonar stack (requires Sonar).");
        ImprovedSonarDurationBonusPerStack = cfg.Bind("Mutation.Hunting", "ImprovedSonarDurationBonusPerStack", 2f, "Seconds added to Sonar readout duration per Improved Sonar stack.");
        ImprovedSonarMaxStacks = cfg.Bind("Mutation.Hunting", "ImprovedSonarMaxStacks", 3, "Max Improved Sonar stacks.");
        BloodScentMinLevel = cfg.Bind("Mutation.Hunting", "BloodScentMinLevel", 20, "Minimum evolution level Blood Scent can be offered at (1..100 scale).");
        BloodScentRange = cfg.Bind("Mutation.Hunting", "BloodScentRange", 60f, "Range (m) Blood Scent can detect a wounded hunter within.");
        BloodScentHpThresholdPercent = cfg.Bind("Mutation.Hunting", "BloodScentHpThresholdPercent", 50f, "Hunter HP%% below which Blood Scent reveals them.");
        BloodScentUpdateInterval = cfg.Bind("Mutation.Hunting", "BloodScentUpdateInterval", 1f, "Seconds between Blood Scent HUD refreshes.");

        // Dash adds 12 m/s instantly and the base cooldown is 6 s.
        DashForce = cfg.Bind("Ability.Dash", "Force", 12.0f, "Instantaneous velocity added on dash (m/s).");
        DashCooldown = cfg.Bind("Ability.Dash", "Cooldown", 6f, "Base seconds between dashes before Improved Dash.");

        // Several sections share the key name "Cooldown"; they stay separate entries because the
        // section names differ.
        SonarCooldown = cfg.Bind("Ability.Sonar", "Cooldown", 20f, "Base seconds between Sonar activations before Improved Sonar.");
        SonarDuration = cfg.Bind("Ability.Sonar", "Duration", 6f, "Base seconds the Sonar readout stays up before Improved Sonar.");

        // Ram damage with defaults at 10 m/s and mass factor 1: 15 + (10 - 4) * 2.5 = 30; at 30
        // m/s it would be 15 + 65 = 80, reaching the cap.
        RamCooldown = cfg.Bind("Ability.Ram", "Cooldown", 4f, "Seconds between Ram hits (also prevents multiple hits while colliders stay overlapped).");
        RamMinSpeed = cfg.Bind("Ability.Ram", "MinSpeed", 4f, "Minimum fish speed (m/s) required for a collision to count as a Ram.");
        RamBaseDamage = cfg.Bind("Ability.Ram", "BaseDamage", 15f, "Flat Ram damage before the speed bonus.");
        RamSpeedDamageMultiplier = cfg.Bind("Ability.Ram", "SpeedDamageMultiplier", 2.5f, "Extra Ram damage per m/s of speed above MinSpeed, scaled by the current mass factor (current form mass / start form mass).");
        RamMaxDamage = cfg.Bind("Ability.Ram", "MaxDamage", 80f, "Cap on total Ram damage in one hit.");
        RamKnockback = cfg.Bind("Ability.Ram", "Knockback", 14f, "Force applied to the rammed hunter.");

        // Defaults to false, so all the debug hotkeys bound below are off until a config file sets
        // it to true.
        DebugToolsEnabled = cfg.Bind("Debug", "ToolsEnabled", false, "Master switch for every debug hotkey below (F1-F12, Delete/Home/Insert/PageUp/PageDown/End/Pause). These run identically for EVERY connected player, not just the host, and several of them (instant level set, force evolve, force PRIMAL/INTELLIGENCE path) silently swap the fish body/camera - an accidental press during a normal match reads as \"camera got taken away for no reason\". Off by default for real sessions; a host can still flip it on in the config for build testing.");
        // Default hotkeys: function keys plus Delete, Home, Insert, PageUp, PageDown, End and
        // Pause; any of them can be rebound in the file to another Key name.
        BecomeFishKey = cfg.Bind("Debug", "BecomeFishKey", Key.F6, "Any player: request to become/stop being a fish (host validates).");
        DebugGiveXp100Key = cfg.Bind("Debug", "GiveXp100Key", Key.F7, "Advance directly to the next evolution level/growth step without grinding XP.");
        DebugGiveXp500Key = cfg.Bind("Debug", "GiveXp500Key", Key.F8, "+500 XP.");
        DebugForceEvolveKey = cfg.Bind("Debug", "ForceEvolveKey", Key.F9, "Jump to the next evolution level immediately.");
        DebugSetLevelKey = cfg.Bind("Debug", "SetLevelKey", Key.F10, "Set evolution level directly to DebugSetLevelTarget.");
        // An int with no clamp here, so it can be set outside 1..MaxLevel.
        DebugSetLevelTarget = cfg.Bind("Debug", "SetLevelTarget", 5, "Level DebugSetLevelKey sets.");
        DebugHealKey = cfg.Bind("Debug", "HealKey", Key.F2, "Fully heal the fish.");
        DebugDamageKey = cfg.Bind("Debug", "DamageKey", Key.F12, "Deal DebugDamageAmount damage to the fish (through the same Armor-aware pipeline as real damage).");
        DebugDamageAmount = cfg.Bind("Debug", "DamageAmount", 25f, "Damage dealt by DebugDamageKey.");
        DebugClearMutationsKey = cfg.Bind("Debug", "ClearMutationsKey", Key.Delete, "Remove all chosen mutations (keeps level/XP).");
        DebugPrintStatsKey = cfg.Bind("Debug", "PrintStatsKey", Key.Home, "Log the fish's current CalculatedFishStats to console.");
        DebugPrintXpTableKey = cfg.Bind("Debug", "PrintXpTableKey", Key.Insert, "Log the XP curve (cumulative total to reach levels 1,5,10,20,...,100) to console.");
        DebugForcePathChoiceKey = cfg.Bind("Debug", "ForcePathChoiceKey", Key.F3, "Force the PRIMAL / INTELLIGENCE fork offer for the host's own fish right now.");
        DebugChoosePrimalKey = cfg.Bind("Debug", "ChoosePrimalKey", Key.F4, "Instantly take the PRIMAL path (host's own fish).");
        DebugChooseIntelligenceKey = cfg.Bind("Debug", "ChooseIntelligenceKey", Key.F5, "Instantly take the INTELLIGENCE path (host's own fish).");
        DebugSpawnPreyKey = cfg.Bind("Debug", "SpawnPreyKey", Key.PageUp, "Force-spawn one prey creature near the fish immediately.");
        DebugNearestHunterHpKey = cfg.Bind("Debug", "NearestHunterHpKey", Key.PageDown, "Log the nearest hunter's HP to console.");
        DebugTestBiteHunterKey = cfg.Bind("Debug", "TestBiteHunterKey", Key.End, "Force a bite check regardless of cooldown/aim, for quick damage testing.");
        DebugTankBuildKey = cfg.Bind("Debug", "TankBuildKey", Key.F1, "Instantly grants a Tank preset (ThickSkin+Armor+Growth+Ram) for build testing.");
        DebugSpeedBuildKey = cfg.Bind("Debug", "SpeedBuildKey", Key.Pause, "Instantly grants a Speed/Damage preset (FastFins+Dash+SharpTeeth+Bleed) for build testing.");
        // Search radius for the nearest-hunter and creature debug lookups; 40 m by default,
        // independent of the gameplay ranges above.
        DebugNearestRange = cfg.Bind("Debug", "NearestRange", 40f, "Search radius (m) for nearest-hunter/creature debug lookups.");
    }

    /// <summary>
    /// Returns the XP figure for a level from the three curve entries, read fresh on each call; it
    /// depends on the level alone and does not sum earlier levels. With defaults, level 2 gives 90
    /// + 3 = 93 and level 10 gives 810 + about 585 = 1395.
    /// </summary>
    public static int XpForLevel(int level)
    {
        // Levels 1 and below, including zero and negatives, cost nothing; this also keeps Pow from
        // seeing a zero or negative base.
        if (level <= 1)
        {
            return 0;
        }
        // The power term dominates later: at level 100 with defaults the linear part is 8910 while
        // 3 * 99^2.4 is roughly 185,000.
        var n = XpCurveLinear.Value * (level - 1) + XpCurveScale.Value * System.Math.Pow(level - 1, XpCurveExponent.Value);
        // Only reachable when a config entry is set negative, since for levels above 1 both terms
        // are non-negative with non-negative settings.
        if (n < 0)
        {
            n = 0;
        }
        // Math.Round uses banker's rounding by default, so an exact .5 rounds to the nearest even
        // integer before the cast.
        return (int)System.Math.Round(n);
    }
}
