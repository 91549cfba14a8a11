/*
 * Debug helpers that write to the Unity console. They log the XP curve at sample levels, the
 * nearest creature other than the local fish body, and the nearest alive hunter who is not hidden.
 * The methods share no state and can be called in any order.
 */
using FishNet.Connection;
using FishNet.Object;
using FishVsHunters.match;
using System.Text;
using UnityEngine;

namespace FishVsHunters.debug;

internal static class DebugTools
{
    /// <summary>Vuelca la curva de XP calculada (total acumulado para llegar a cada nivel).</summary>
    public static void PrintXpTable()
    {
        // The sample levels must stay ascending, because PrevRow and the running prev total both
        // assume each row follows the one before it.
        var rows = new[] { 1, 5, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
        var sb = new StringBuilder("[FishVsHunters] XP curve (cumulative total to REACH level):");
        var prev = 0;
        foreach (var level in rows)
        {
            var total = Config.XpForLevel(level);
            // For L5 the delta is XpForLevel(5) minus XpForLevel(1), and PrevRow gives 1. For the
            // first row prev is 0 and PrevRow returns rows[0], so L1 prints "since L1" with its
            // whole total as the delta.
            sb.Append($"\n  L{level,3}: total={total,10}   (+{total - prev} since L{PrevRow(rows, level)})");
            prev = total;
        }
        Debug.Log(sb.ToString());
    }

    /// <summary>
    /// Returns the entry before current. If current is the first entry, rows[0] itself is returned.
    /// If current is absent, the last entry is returned.
    /// </summary>
    private static int PrevRow(int[] rows, int current)
    {
        var p = rows[0];
        foreach (var r in rows) { if (r == current) return p; p = r; }
        return p;
    }

    public static void LogNearestCreature(Vector3 from, float range)
    {
        // The sphere matches colliders, but distance is measured to the creature's transform, so
        // the reported dist can exceed range.
        var hits = Physics.OverlapSphere(from, range, GameInfo.ItemPartLayer);
        Creature best = null;
        var bestSq = float.MaxValue;
        foreach (var c in hits)
        {
            var item = ItemManager.Get(c);
            var body = item != null ? item.Creature : null;
            // Colliders that map to no creature are skipped, and so is the local player's own
            // fish. Several colliders of one creature only repeat the same comparison.
            if (body == null || body == MatchController.LocalFishBody) continue;
            var sq = (body.transform.position - from).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = body; }
        }
        if (best == null) { Debug.Log($"[FishVsHunters] DEBUG nearest creature: none within {range}m."); return; }
        var dist = Mathf.Sqrt(bestSq);
        var owner = best.Owner != null && best.Owner.IsValid ? $"conn#{best.Owner.ClientId}" : "server/none";
        Debug.Log("[FishVsHunters] DEBUG nearest creature: "
            + $"'{best.GetName()}' ({best.GetType().Name}) dist={dist:0.0}m "
            + $"worth={best.DefaultWorth} boss={best.BossType} "
            + $"hp={best._hp.Value}/{best.MaxHp} dead={best.IsDead} "
            + $"objId={best.ObjectId} owner={owner} "
            + $"serverInit={best.IsServerInitialized} simulatedLocal={best.RigidbodySync.IsSimulatedLocal}");
    }

    public static void LogNearestHunterHp(Vector3 from, float range)
    {
        Player best = null;
        var bestSq = float.MaxValue;
        foreach (var p in PlayerManager.AlivePlayers)
        {
            if (p == null || MatchController.IsHumanHidden(p)) continue;
            var sq = (p.Transform.position - from).sqrMagnitude;
            // There is no physics query here, so range is enforced by comparing squared values.
            // The square root is taken once, only for the log line.
            if (sq < bestSq && sq <= range * range) { bestSq = sq; best = p; }
        }
        if (best == null) { Debug.Log($"[FishVsHunters] DEBUG nearest hunter: none within {range}m."); return; }
        Debug.Log($"[FishVsHunters] DEBUG nearest hunter: {best.SteamName} hp={best.Vitals.Health}/100 dist={Mathf.Sqrt(bestSq):0.0}m");
    }
}
