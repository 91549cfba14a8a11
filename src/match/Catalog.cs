/*
 * Mutation, category and evolution-path enums plus the per-skin base stats used by fish
 * progression.
 */
namespace FishVsHunters.match;

/// <summary>
/// The values fit in a byte, and declaration order fixes each numeric value, so reordering changes
/// what a stored or sent byte means.
/// </summary>
internal enum MutationId : byte
{
    ThickSkin, Armor, Devourer, Regeneration,
    SharpTeeth, FastJaw, Bleed, Predator,
    FastFins, Maneuverability, Dash, ImprovedDash,
    Growth, Gigantism, Ram,
    Sonar, ImprovedSonar, BloodScent, Manipulation, TidalWave
}

internal enum MutationCategory { Survival, Offense, Mobility, Size, Hunting }

internal enum EvolutionPath : byte { None, Primal, Intelligence }

internal struct SkinBaseStats
{
    public float Scale;
    public float MaxHp;
    public float BiteDamage;
    public float SwimSpeed;
    public float ArmorPercent;
    public float BiteRange;
    public float Mass;
    public float TurnSpeedDegPerSec;
}
