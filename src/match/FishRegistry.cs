using System.Collections.Generic;
using FishNet.Connection;
using UnityEngine;

namespace FishVsHunters.match
{
	/// <summary>Server-side index of every active FishRuntime, keyed by the body's NetworkObject.ObjectId.</summary>
	internal static class FishRegistry
	{
		private static readonly Dictionary<int, FishRuntime> _byObjectId = new Dictionary<int, FishRuntime>();

		public static IReadOnlyCollection<FishRuntime> All => _byObjectId.Values;

		public static FishRuntime Get(int bodyObjectId)
			=> _byObjectId.TryGetValue(bodyObjectId, out var r) ? r : null;

		public static FishRuntime GetByBody(Creature body)
			=> body != null ? Get(body.ObjectId) : null;

		/// <summary>Find a runtime by checking whether its owner connection matches the given one.</summary>
		public static FishRuntime GetByOwner(NetworkConnection conn)
		{
			if (conn == null) return null;
			foreach (var r in _byObjectId.Values)
			{
				// Matches on ClientId, not reference, so a different NetworkConnection instance
				// for the same client still finds its fish; the first match wins if two runtimes
				// share an owner.
				if (r.OwnerConn != null && r.OwnerConn.ClientId == conn.ClientId)
					return r;
			}
			return null;
		}

		public static void Register(FishRuntime runtime)
		{
			_byObjectId[runtime.Body.ObjectId] = runtime;
		}

		public static void Unregister(FishRuntime runtime)
		{
			// Scans by reference rather than by Body.ObjectId, so removal still works after Body
			// is destroyed or swapped; -1 marks no match and assumes real ids are never negative.
			int keyToRemove = -1;
			foreach (var kvp in _byObjectId)
			{
				if (ReferenceEquals(kvp.Value, runtime)) { keyToRemove = kvp.Key; break; }
			}
			if (keyToRemove >= 0) _byObjectId.Remove(keyToRemove);
		}

		public static void Clear()
		{
			_byObjectId.Clear();
		}

		/// <summary>
		/// Re-key after a costume swap: ObjectId is preserved across swaps (same NetworkObject), but the
		/// Body reference changes. Call after rebinding the new Creature.
		/// </summary>
		public static void Rekey(FishRuntime runtime, int oldObjectId)
		{
			// Removes the old key first, so a swap that changes the id leaves no stale entry; a
			// null Body leaves the runtime unregistered.
			_byObjectId.Remove(oldObjectId);
			if (runtime?.Body != null)
				_byObjectId[runtime.Body.ObjectId] = runtime;
		}

		/// <summary>Per-tick server work for all fish runtimes (HP regen when damage delay elapsed).</summary>
		public static void HostTick()
		{
			if (_byObjectId.Count == 0) return;
			var now = Time.time;
			foreach (var r in _byObjectId.Values)
			{
				if (r.Body == null || r.Body.IsDead) continue;

				// The fish is never hungry — keep Fullness pinned at 100 so the vanilla
				// HungerCurse never ticks and never deals its fixed bleed. Refill the delta if it drops.
				var ownerPlayer = PlayerManager.Players.Find(
					p => p != null && p.Owner != null && r.OwnerConn != null && p.Owner.ClientId == r.OwnerConn.ClientId);
				if (ownerPlayer != null && ownerPlayer.Vitals != null && ownerPlayer.Vitals.Fullness < 100)
					ownerPlayer.Vitals.RestoreFullness(100 - ownerPlayer.Vitals.Fullness);

				var stats = r.Stats;
				if (!stats.RegenerationUnlocked) continue;
				// Regen waits until the post-damage delay has passed, and then only once per tick
				// interval; a fresh hit resets the wait because LastDamageTime moves forward.
				if (now - r.LastDamageTime < Config.RegenerationDelayAfterDamage.Value) continue;
				if (now < r.NextRegenTick) continue;
				r.NextRegenTick = now + Config.RegenerationTickInterval.Value;
				// Heals by at most the missing amount, e.g. MaxHp 100, hp 95, 10 per tick heals 5,
				// so health never exceeds MaxHp.
				int need = r.Body.MaxHp - r.Body._hp.Value;
				if (need > 0)
					r.Body.HealBoss(Mathf.Min(need, Mathf.RoundToInt(stats.RegenerationHpPerTick)));
			}
		}
	}
}
