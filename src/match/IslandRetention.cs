using System;
using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishVsHunters.net;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishVsHunters.match
{
	internal static class IslandRetention
	{
		internal const float ShoreMargin = 100f, EmptyDelay = 10f;
		private static readonly Dictionary<int, float> EmptySince = new Dictionary<int, float>();
		private static readonly Dictionary<int, Island> Islands = new Dictionary<int, Island>();
		private static readonly Dictionary<int, SpawnManager> Spawns = new Dictionary<int, SpawnManager>();
		private static HashSet<int> _wanted;
		private static byte _requested = byte.MaxValue, _snapshotCurrent;
		private static byte? _queued;
		private static float _nextTick;
		private static bool _busy;
		private static int _travelCount, _generation;
		internal static bool Busy => _busy;
		/// <summary>
		/// byte.MaxValue means no island requested; it also doubles as the unload marker in the
		/// queue.
		/// </summary>
		internal static bool KeepDuringTravel => _requested != byte.MaxValue && InstanceFinder.IsClientStarted;
		internal static void Request(byte islandId) => _requested = islandId;
		internal static bool Queue(byte islandId)
		{
			// True means the caller may load now; otherwise only the latest request is kept and
			// runs once travel and reconciliation finish.
			if (!_busy && _travelCount == 0) return true;
			_queued = islandId;
			return false;
		}
		internal static IEnumerator TrackTravel(IEnumerator routine)
		{
			_travelCount++;
			// The finally block decrements the count and drains the queue even if the routine is
			// stopped early or throws.
			try { while (routine.MoveNext()) yield return routine.Current; }
			finally { (routine as IDisposable)?.Dispose(); _travelCount = Math.Max(0, _travelCount - 1); DrainQueue(); }
		}
		private static void DrainQueue()
		{
			if (_busy || _travelCount != 0 || _queued == null) return;
			var id = _queued.Value; _queued = null;
			if (id == byte.MaxValue) IslandManager.UnloadIslands(); else IslandManager.LoadIsland(id);
		}
		internal static void Reset()
		{
			// Bumping the generation makes any running Reconcile stop at its next check.
			_generation++;
			_travelCount = 0;
			_requested = byte.MaxValue;
			_wanted = null;
			_queued = null;
			EmptySince.Clear();
			Islands.Clear();
			Spawns.Clear();
			_nextTick = 0f;
		}
		internal static void StopSession()
		{
			var wasTravelling = _busy || _travelCount > 0;
			Reset();
			// Unloading mid-travel would race the scene operations, so the unload is queued until
			// travel ends.
			if (wasTravelling) _queued = byte.MaxValue;
			else IslandManager.UnloadIslands();
		}
		internal static void Record(Island island)
		{ Islands[island.gameObject.scene.buildIndex] = island; SelectCurrent(); }
		internal static void Record(SpawnManager spawn)
		{ Spawns[spawn.gameObject.scene.buildIndex] = spawn; SelectCurrent(); }
		internal static void SelectCurrent()
		{
			if (OnlineIslandManager.Instance == null) return;
			// Scene build indexes are island index plus one; build 0 is not an island.
			var build = OnlineIslandManager.CurIsland + 1;
			if (Islands.TryGetValue(build, out var island) && island != null)
			{
				Island.CurIsland = island; Island.IslandPos = island.transform.position;
				Island.IslandSize = (float)AccessTools.Field(typeof(Island), "_islandSize").GetValue(island);
			}
			if (Spawns.TryGetValue(build, out var spawn) && spawn != null)
			{
				var player = AccessTools.Field(typeof(SpawnManager), "_playerSpawnPoint").GetValue(spawn) as Transform;
				var boat = AccessTools.Field(typeof(SpawnManager), "_boatSpawnPoint").GetValue(spawn) as Transform;
				SpawnManager.PlayerSpawnPos = player != null ? player.position : Vector3.zero;
				SpawnManager.PlayerSpawnRot = player != null ? player.eulerAngles.y : 0f;
				SpawnManager.BoatSpawnPos = boat != null ? boat.position : Vector3.zero;
				SpawnManager.BoatSpawnRot = boat != null ? boat.rotation : Quaternion.identity;
			}
		}
		internal static AsyncOperation LoadOnce(int buildIndex, LoadSceneMode mode)
		{
			var scene = SceneManager.GetSceneByBuildIndex(buildIndex);
			// Returns null when the scene is already loaded, so callers must handle a null
			// operation and no duplicate scene is loaded.
			if (scene.IsValid() && scene.isLoaded) { SelectCurrent(); return null; }
			return SceneManager.LoadSceneAsync(buildIndex, mode);
		}
		private static List<int> Loaded()
		{
			var result = new List<int>();
			for (var i = 0; i < SceneManager.sceneCount; i++)
			{
				var scene = SceneManager.GetSceneAt(i);
				if (scene.isLoaded && scene.buildIndex > 0 && scene.buildIndex <= IslandManager.TotalIslands) result.Add(scene.buildIndex);
			}
			return result;
		}
		internal static bool Near(Vector3 position, Vector3 center, float radius)
		{ var delta = position - center; delta.y = 0f; return delta.sqrMagnitude <= radius * radius; }
		internal static bool PositionResident(Vector3 position)
		{
			// NaN or infinite positions would make every distance test false or undefined, so they
			// count as not resident.
			if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z) ||
				float.IsInfinity(position.x) || float.IsInfinity(position.y) || float.IsInfinity(position.z)) return false;
			foreach (var islandEntry in Islands)
			{
				var island = islandEntry.Value;
				if (island != null && Near(position, island.transform.position,
					(float)AccessTools.Field(typeof(Island), "_islandSize").GetValue(island) + ShoreMargin)) return true;
			}
			return false;
		}
		private static bool Occupied(int build)
		{
			// An island whose Island object is not recorded yet counts as occupied, so it is never
			// unloaded before its size is known.
			if (!Islands.TryGetValue(build, out var island) || island == null) return true;
			var radius = (float)AccessTools.Field(typeof(Island), "_islandSize").GetValue(island) + ShoreMargin;
			foreach (var fish in FishRegistry.All)
			{
				if (fish.OwnerConn == null || !fish.OwnerConn.IsActive) continue;
				// A player whose body was destroyed is still being connected; leaving its island unloaded
				// would sever the client's observation before authoritative state arrives.
				if (fish.Body == null) return true;
				if (Near(fish.Body.transform.position, island.transform.position, radius)) return true;
			}
			foreach (var player in PlayerManager.Players)
			{
				// Fish owners were checked above, and hidden humans do not keep islands loaded.
				if (player == null || FishRegistry.GetByOwner(player.Owner) != null ||
					MatchController.IsHumanHidden(player)) continue;
				var position = player.Transform.position;
				// A dead player keeps the island where the corpse lies, not where the player
				// transform is.
				if (player.Dying.IsDead && player.Dying.DeadPlayer != null)
					position = player.Dying.DeadPlayer.transform.position;
				if (Near(position, island.transform.position, radius)) return true;
			}
			return false;
		}
		internal static bool Retain(bool current, bool occupied, float now, float emptySince)
		{ return current || occupied || now - emptySince < EmptyDelay; }
		internal static void Receive(S2C_IslandResidency msg)
		{
			// The host is authoritative for the island set; it never applies its own broadcast snapshot.
			if (InstanceFinder.IsServerStarted) return;
			var set = new HashSet<int>();
			foreach (var item in (msg.Builds ?? "").Split(','))
			{
				// One bad entry discards the whole snapshot rather than applying part of it.
				if (!int.TryParse(item, out var build) || build < 1 || build > IslandManager.TotalIslands) return;
				set.Add(build);
			}
			// A snapshot that leaves out the current island is ignored.
			if (!set.Contains(msg.Current + 1)) return;
			// Locally generated regrowth may have loaded extra islands while a snapshot waited in
			// transport. The host's set replaces that optimism rather than being merged with it.
			_snapshotCurrent = msg.Current;
			_wanted = set;
		}
		internal static void Tick(MonoBehaviour runner)
		{
			if (_requested == byte.MaxValue || !InstanceFinder.IsClientStarted || OnlineIslandManager.Instance == null) return;
			if (_busy || _travelCount != 0 || IslandManager.IsLoading || !IslandManager.IsInitialized || Time.time < _nextTick) return;
			// Residency work runs at most once per second.
			_nextTick = Time.time + 1f;
			SelectCurrent();
			if (InstanceFinder.IsServerStarted)
			{
				_wanted = new HashSet<int>(); _snapshotCurrent = OnlineIslandManager.CurIsland;
				foreach (var build in Loaded())
				{
					var current = build == _snapshotCurrent + 1; var occupied = Occupied(build);
					if (current || occupied) EmptySince.Remove(build);
					// The empty timer starts only when an island is neither current nor occupied,
					// and any occupancy clears it.
					if (!EmptySince.TryGetValue(build, out var start)) { start = Time.time; if (!current && !occupied) EmptySince[build] = start; }
					if (Retain(current, occupied, Time.time, start)) _wanted.Add(build);
				}
				InstanceFinder.ServerManager.Broadcast(new S2C_IslandResidency {
					Current = _snapshotCurrent, Builds = string.Join(",", Loaded())
				}, true);
			}
			// A snapshot made for a different current island is stale and skipped until the next
			// one arrives.
			if (_wanted == null || _snapshotCurrent != OnlineIslandManager.CurIsland) return;
			var desired = new HashSet<int>(_wanted);
			if (!desired.SetEquals(Loaded())) runner.StartCoroutine(Reconcile(desired, _generation));
		}
		private static IEnumerator Reconcile(HashSet<int> desired, int generation)
		{
			_busy = true;
			try
			{
				foreach (var build in desired)
				{
					// A new generation or a queued travel request cancels reconciliation between
					// scene operations.
					if (generation != _generation || _queued != null) yield break;
					var scene = SceneManager.GetSceneByBuildIndex(build);
					if (!scene.IsValid() || !scene.isLoaded) yield return SceneManager.LoadSceneAsync(build, LoadSceneMode.Additive);
				}
				foreach (var build in Loaded())
				{
					if (generation != _generation || _queued != null) yield break;
					// The current island is never unloaded even if it is missing from the desired
					// set.
					if (desired.Contains(build) || build == OnlineIslandManager.CurIsland + 1) continue;
					// During a connecting challenger's load, the host still sees them as spectating.
					// Damage remains blocked by CurIsland, but their committed island scene must survive
					// until FishRegistry has that connection and can report Occupied.
					if (InstanceFinder.IsServerStarted && Occupied(build)) continue;
					yield return SceneManager.UnloadSceneAsync(SceneManager.GetSceneByBuildIndex(build));
					// Cached references are dropped with the scene so later lookups do not see
					// destroyed objects.
					Islands.Remove(build); Spawns.Remove(build); EmptySince.Remove(build);
					Debug.Log($"[FishVsHunters] Released empty island scene {build}.");
				}
				SelectCurrent();
				if (InstanceFinder.IsServerStarted) ItemManager.OnIslandUnloaded();
			}
			finally { _busy = false; DrainQueue(); }
		}
		internal static bool ProtectFromCleanup(Item item)
		{
			if (item == null) return false;
			// Catches and live fish bodies are kept wherever they are.
			if (PreySpawner.IsCatch(item.Creature)) return true;
			if (item.Creature != null && FishRegistry.GetByBody(item.Creature) != null) return true;
			foreach (var build in Loaded())
			{
				if (!Islands.TryGetValue(build, out var island) || island == null) continue;
				var radius = (float)AccessTools.Field(typeof(Island), "_islandSize").GetValue(island) + ShoreMargin;
				if (Near(item.transform.position, island.transform.position, radius)) return true;
			}
			foreach (var fish in FishRegistry.All)
				if (fish.Body != null && Near(item.transform.position, fish.Body.transform.position, ShoreMargin)) return true;
			return false;
		}
	}
}
