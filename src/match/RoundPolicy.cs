/*
 * Holds the pure round decisions RoundDirector's tick uses: deadlines, the end of a round and the
 * winner code.
 */
namespace FishVsHunters.match
{
    /// <summary>Pure round decisions, kept apart from controllers and networking.</summary>
    static class RoundPolicy
    {
        internal static bool FishAlive(int syncedHealth, bool eliminated)
        {
            return syncedHealth > 0 && !eliminated;
        }

        internal static bool Eliminated(bool armed, int fishSlots, int aliveFish, int hunterSlots, int aliveHunters)
        {
            // For example, 2 fish slots with 0 alive and 3 hunters alive gives true, but never
            // while unarmed.
            return armed && fishSlots > 0 && hunterSlots > 0 && (aliveFish == 0 || aliveHunters == 0);
        }

        internal static bool Due(float now, float deadline)
        {
            // A negative deadline means unset and is never due.
            return deadline >= 0f && now >= deadline;
        }

        internal static byte Winner(int aliveFish, int aliveHunters)
        {
            // Gives 3 when both teams are empty, 1 when any fish survives and 2 when only hunters
            // survive.
            if (aliveFish == 0 && aliveHunters == 0) return 3;
            if (aliveFish != 0) return 1;
            return 2;
        }
    }
}
