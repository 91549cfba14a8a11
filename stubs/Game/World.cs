// Plain stand-in for the game's world (Assembly-CSharp): islands loaded as scenes, spawn points,
// the island manager and its travel, the sea and its swell, the boat, pause, fog and effects.
// Written from the plugin's calls so that its code runs; not the game's code.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum FogState { None, Underwater }

public class Island : MonoBehaviour
{
    public static Island CurIsland;
    public static Vector3 IslandPos;
    public static float IslandSize;
    private float _islandSize = 60f;

    internal float Size { set => _islandSize = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        CurIsland = this;
        IslandPos = transform.position;
        IslandSize = _islandSize;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    private void OnDestroy() { if (CurIsland == this) CurIsland = null; }

    /// <summary>The scene content of island i (build index i + 1): the island and its spawn points.</summary>
    internal static void RegisterScenes()
    {
        for (int i = 0; i < IslandManager.TotalIslands; i++)
        {
            int id = i;
            SceneManager.RegisterContent(id + 1, () =>
            {
                var center = new Vector3(id * 1000f, 0f, 0f);
                var root = new GameObject("Island " + id);
                root.SetActive(false);
                root.transform.position = center;
                root.AddComponent<Island>().Size = 60f + 20f * id;
                var spawns = new GameObject("SpawnManager");
                spawns.transform.SetParent(root.transform, false);
                var manager = spawns.AddComponent<SpawnManager>();
                manager.SetPoints(Point(root, "PlayerSpawn", new Vector3(0f, 1f, -20f)), Point(root, "BoatSpawn", new Vector3(0f, 0f, -90f - 20f * id)));
                root.SetActive(true);
            });
        }
    }

    private static Transform Point(GameObject root, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        go.transform.localPosition = local;
        return go.transform;
    }
}

public class SpawnManager : MonoBehaviour
{
    public static Vector3 PlayerSpawnPos;
    public static float PlayerSpawnRot;
    public static Vector3 BoatSpawnPos;
    public static Quaternion BoatSpawnRot;
    private Transform _playerSpawnPoint;
    private Transform _boatSpawnPoint;

    internal void SetPoints(Transform player, Transform boat) { _playerSpawnPoint = player; _boatSpawnPoint = boat; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        PlayerSpawnPos = _playerSpawnPoint.position;
        PlayerSpawnRot = _playerSpawnPoint.eulerAngles.y;
        BoatSpawnPos = _boatSpawnPoint.position;
        BoatSpawnRot = _boatSpawnPoint.rotation;
    }

    private void Start() { }
}

public class OnlineIslandManager : MonoBehaviour
{
    public static OnlineIslandManager Instance { get; private set; }
    public static byte CurIsland { get; internal set; }
    private void Awake() { Instance = this; CurIsland = 0; }
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class IslandManager : MonoBehaviour
{
    private static IslandManager _instance;
    private static bool _running;
    public static int TotalIslands => 3;
    public static bool IsLoading { get; private set; }
    public static bool IsInitialized { get; private set; }

    private void Awake() => _instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
        _running = false;
        IsLoading = false;
        IsInitialized = false;
    }

    public static void LoadIsland(byte islandId) => QueueRequest(islandId);
    public static void UnloadIslands() => QueueRequest(byte.MaxValue);

    /// <summary>Starts the request unless one is already running.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void QueueRequest(byte islandId)
    {
        if (_instance == null) return;
        if (_running) { Debug.Log($"[Game] island request {islandId} ignored: a request is running."); return; }
        _running = true;
        _instance.StartCoroutine(Run(islandId));
    }

    private static IEnumerator Run(byte islandId)
    {
        try { yield return ProcessRequest(islandId); }
        finally { _running = false; }
        GameSession.Arrive();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerator ProcessRequest(byte islandId)
    {
        IsLoading = true;
        yield return UnloadAllIslandsRoutine();
        if (islandId != byte.MaxValue)
        {
            yield return SceneManager.LoadSceneAsync(islandId + 1, LoadSceneMode.Additive);
            OnlineIslandManager.CurIsland = islandId;
            IsInitialized = true;
            OnIslandChange();
        }
        IsLoading = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerator UnloadAllIslandsRoutine()
    {
        for (int build = 1; build <= TotalIslands; build++)
        {
            for (var scene = SceneManager.GetSceneByBuildIndex(build); scene.IsValid(); scene = SceneManager.GetSceneByBuildIndex(build))
                yield return SceneManager.UnloadSceneAsync(scene);
        }
        if (Server.Instance && Server.Instance.IsServerInitialized) ItemManager.OnIslandUnloaded();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnIslandChange() => Debug.Log($"[Game] now on island {OnlineIslandManager.CurIsland}.");
}

public static class DazedUtils
{
    /// <summary>True when every player (or a dead one's corpse) is within dist of the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool AllPlayersNearbyCheck(Vector3 point, float dist)
    {
        foreach (var p in PlayerManager.Players)
        {
            if (!p) continue;
            var pos = p.Dying.IsDead && p.Dying.DeadPlayer ? p.Dying.DeadPlayer.transform.position : p.transform.position;
            if (Vector3.Distance(pos, point) >= dist) return false;
        }
        return true;
    }
}

public class WaterManager : MonoBehaviour
{
    private static float _waveHeight1 = 0.1f;
    private static float _waveHeight2 = 0.05f;
    private static WaterManager _instance;
    private Material _waterMat;

    public static float SeaLevel => 0f;

    private void Awake()
    {
        _instance = this;
        _waterMat = new Material("Water", ("_Wave_Height_1", _waveHeight1), ("_Wave_Height_2", _waveHeight2));
    }

    private void OnDestroy() { if (_instance == this) _instance = null; }

    public static float GetWaterHeight(Vector3 position) =>
        SeaLevel + _waveHeight1 * Mathf.Sin(0.05f * position.x + 0.8f * Time.time) + _waveHeight2 * Mathf.Sin(0.07f * position.z + 1.1f * Time.time);

    /// <summary>The swell as the sea shows it now: the two wave heights.</summary>
    public static (float, float) WaveHeights => (_waveHeight1, _waveHeight2);
}

public class Boat
{
    internal Boat(Rigidbody rig) { HiddenPhysicsRig = rig; }
    public Rigidbody HiddenPhysicsRig { get; }
}

public class BoatManager : MonoBehaviour
{
    public static BoatManager Instance { get; private set; }
    public static Boat Boat { get; private set; }

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) { Instance = null; Boat = null; } }

    internal void Build(Vector3 position, Quaternion rotation)
    {
        var go = new GameObject("Boat");
        go.transform.SetParent(transform, false);
        var rb = go.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.linearDamping = 1f;
        rb.angularDamping = 1f;
        rb.mass = 500f;
        Boat = new Boat(rb);
        TryMoveBoat(position, rotation);
    }

    public void TryMoveBoat(Vector3 position, Quaternion rotation)
    {
        if (Boat == null) return;
        Boat.HiddenPhysicsRig.transform.SetPositionAndRotation(position, rotation);
        Boat.HiddenPhysicsRig.linearVelocity = Vector3.zero;
        Boat.HiddenPhysicsRig.angularVelocity = Vector3.zero;
    }
}

public static class PauseManager
{
    public static bool IsPaused { get; set; }
}

public static class ShaderManager
{
    public static void SetFog(FogState state) => RenderSettings.fogDensity = state == FogState.Underwater ? 0.3f : 0f;
}

public static class VFXManager
{
    /// <summary>How often each effect played.</summary>
    public static readonly Dictionary<string, int> Played = new Dictionary<string, int>();
    public static void Play(string name, Vector3 position, Vector3 direction) => Played[name] = Played.TryGetValue(name, out var n) ? n + 1 : 1;
}
