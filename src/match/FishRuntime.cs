using System.Collections.Generic;
using FishNet.Connection;
using UnityEngine;

namespace FishVsHunters.match
{
	internal sealed class FishRuntime
	{
		public Creature Body;
		public NetworkConnection OwnerConn;
		public string StableId;            // persists across round restarts; matches PlayerSessionData.StableId
		public bool Eliminated;

		/// <summary>
		/// Falls back to the snapshot once Body is gone, so callers keep a health value between
		/// body loss and respawn.
		/// </summary>
		public int Health => Body != null ? Body._hp.Value : LastHealth;
		public bool Alive => Body != null && RoundPolicy.FishAlive(Health, Eliminated);
		public bool AwaitingPathChoice => PendingPathChoice;

		// Snapshot of last known body position/health, used if the body was destroyed
		public Vector3 LastPosition;
		public int LastHealth;

		// Progression
		public int Xp;
		public int Level = 1;
		// Mutations offered for the NEXT level-up.
		public MutationId[] PendingChoice;
		// Owned mutations by id with their stack counts (0 = not owned).
		public readonly Dictionary<MutationId, int> Stacks = new Dictionary<MutationId, int>();

		// Costumes
		public string SkinId;
		/// <summary>
		/// Both use -1 to mean not scheduled or not inactive.
		/// </summary>
		public float RespawnAt = -1f, InactiveSince = -1f;
		public string[] PendingSkinChoice;
		public SkinDefinition Skin => SkinCatalog.Get(SkinId);
		public bool AwaitingSkinChoice => PendingSkinChoice != null && PendingSkinChoice.Length > 0;
		/// <summary>
		/// Capped at 100 even if a skin allows more; with no skin the cap is 100.
		/// </summary>
		public int LevelCap => Mathf.Min(Skin != null ? Skin.MaxLevel : Config.MaxLevel, Config.MaxLevel);
		public int StackOf(MutationId id) => Stacks.TryGetValue(id, out var v) ? v : 0;
		public CalculatedFishStats Stats => CalculatedFishStats.Compute(Skin, Level, Stacks);
		/// <summary>
		/// -1 signals max level, where no further XP threshold exists.
		/// </summary>
		public int ThresholdForNextLevel => Level < Config.MaxLevel ? Config.XpForLevel(Level + 1) : -1;

		// Evolution
		public float LastDamageTime = -9999f;
		public EvolutionPath Path;
		public bool PendingPathChoice;

		// Regen tick scheduling
		public float NextRegenTick;

		// Local prey population state (per fish)
		public float NextWaveTime;
		public float NextPreySpawnTime;
		/// <summary>
		/// Creatures spawned for this fish.
		/// </summary>
		public readonly List<Creature> AlivePrey = new List<Creature>();
	}
}
