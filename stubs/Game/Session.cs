// Plain stand-in for the game's hosted multiplayer session (Assembly-CSharp): the Server object,
// saving, Steam's lobby, and the session itself (host, remote players joining, dropping and
// coming back, travel, stop). Written from the plugin's calls so that its code runs; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public class Server : NetworkBehaviour
{
    public static Server Instance { get; private set; }
    public Transform DynamicObjectsHolder { get; private set; }

    private void Awake()
    {
        Instance = this;
        DynamicObjectsHolder = new GameObject("DynamicObjects").transform;
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    public void HitPlayer(Player player, int damage, Vector3 force, Vector3 point, byte type, Object source = null)
    {
        if (player == null) return;
        player.Vitals.TakeDamage(damage, force);
        var rb = player.Rigidbody;
        if (rb != null && !rb.isKinematic) rb.linearVelocity += force;
    }

    public void HitCreature(Creature creature, Player attacker, int damage, Vector3 point, Vector3 direction)
    {
        if (creature == null) return;
        creature.ServerChangeHp(damage);
        if (creature.Rig != null && !creature.Rig.isKinematic) creature.Rig.linearVelocity += direction * 2f;
    }

    public void TeleportPlayer(Player player, Vector3 position, float rotationY)
    {
        player.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, rotationY, 0f));
        if (player.Rigidbody != null) player.Rigidbody.linearVelocity = Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStopServer() => Debug.Log("[Game] server stopped.");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStopClient() => Debug.Log("[Game] client stopped.");

    /// <summary>The server side of a player's respawn request.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___RespawnPlayer___2210451296(NetworkConnection conn)
    {
        var player = PlayerManager.Players.Find(p => p && p.Owner == conn);
        if (player == null || !player.Dying.IsDead) return;
        player.Vitals.ServerResetVitals();
        TeleportPlayer(player, SpawnManager.PlayerSpawnPos, SpawnManager.PlayerSpawnRot);
        player.Dying.Revive();
    }

    internal void Stop() { OnStopServer(); OnStopClient(); }
}

public class ServerSave
{
    public string Name { get; internal set; }
    public bool UseSteam { get; internal set; }
}

public class SaveManager
{
    private static readonly Dictionary<string, List<SavedItem>> Worlds = new Dictionary<string, List<SavedItem>>();
    public static ServerSave CurServerSave { get; internal set; }

    /// <summary>Saves the world items the game allows; hosting the world again brings them back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveServer()
    {
        if (CurServerSave == null) return;
        var items = Object.FindObjectsByType<Item>().Where(CanSaveWorldItem)
            .Select(i => new SavedItem { Id = i.SpawnableId, Position = i.transform.position, Hp = i.Creature != null ? i.Creature._hp.Value : 0 }).ToList();
        Worlds[CurServerSave.Name] = items;
        Debug.Log($"[Game] world '{CurServerSave.Name}' saved: {items.Count} items ({string.Join(", ", items.Select(i => i.Id))}).");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSaveWorldItem(Item item) =>
        item != null && item.IsServerInitialized && !string.IsNullOrEmpty(item.SpawnableId) && !item.IsInInventory;

    internal static void LoadWorld()
    {
        if (!Worlds.TryGetValue(CurServerSave.Name, out var items)) return;
        foreach (var saved in items) ItemManager.Instance.SpawnSavedItem(saved);
        Debug.Log($"[Game] world '{CurServerSave.Name}' loaded: {items.Count} items.");
    }
}

public class SteamManager
{
    private CSteamID _lobby = new CSteamID(109775240000000001UL);
    public static SteamManager Instance { get; } = new SteamManager();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveLobby()
    {
        SteamMatchmaking.LeaveLobby(_lobby);
        _lobby = default;
        Debug.Log("[Game] left the lobby.");
    }
}

/// <summary>
/// The session as the game runs it on the host: start hosting, players joining over the network,
/// travel by boat, and the end of the session. The example drives it with typed commands.
/// </summary>
public static class GameSession
{
    private sealed class Remote { public NetworkConnection Conn; public ulong SteamId; }
    private static readonly Dictionary<string, Remote> Remotes = new Dictionary<string, Remote>(StringComparer.OrdinalIgnoreCase);
    private static GameObject _session, _server;
    private static List<Player> _passengers = new List<Player>();
    private static bool _arrived;

    private static bool Running => _session != null;

    public static void Host(string world)
    {
        if (Running) Stop();
        Island.RegisterScenes();
        var nm = NetworkManager.StartHost();
        nm.ClientManager.OnClientConnectionState += args =>
        {
            if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Started) IslandManager.QueueRequest(0);
        };
        _server = new GameObject("Server");
        _server.AddComponent<NetworkObject>();
        var server = _server.AddComponent<Server>();
        server.Spawn(_server, null, default);
        _session = new GameObject("GameSession");
        _session.AddComponent<IslandManager>();
        _session.AddComponent<OnlineIslandManager>();
        _session.AddComponent<ItemManager>();
        _session.AddComponent<WaterManager>();
        _session.AddComponent<BoatManager>();
        SaveManager.CurServerSave = new ServerSave { Name = world, UseSteam = true };
        _arrived = false;
        Remotes.Clear();
        Debug.Log($"[Game] hosting world '{world}'.");
    }

    /// <summary>Each finished island request: the first places the host, later ones carry the boat's passengers.</summary>
    internal static void Arrive()
    {
        if (!Running || !IslandManager.IsInitialized) return;
        if (!_arrived)
        {
            _arrived = true;
            BoatManager.Instance.Build(SpawnManager.BoatSpawnPos, SpawnManager.BoatSpawnRot);
            Player.Create("Host", 76561198000000001UL, InstanceFinder.ClientManager.Connection, SpawnManager.PlayerSpawnPos, true);
            SaveManager.LoadWorld();
            return;
        }
        BoatManager.Instance.TryMoveBoat(SpawnManager.BoatSpawnPos, SpawnManager.BoatSpawnRot);
        foreach (var p in _passengers.Where(p => p))
            Server.Instance.TeleportPlayer(p, SpawnManager.PlayerSpawnPos, SpawnManager.PlayerSpawnRot);
        _passengers.Clear();
    }

    public static Player Join(string name)
    {
        var conn = NetworkManager.Instance.ConnectRemote();
        var remote = new Remote { Conn = conn, SteamId = 76561198000000100UL + (ulong)conn.ClientId };
        Remotes[name] = remote;
        return Spawn(name, remote);
    }

    public static void Drop(string name)
    {
        var remote = Remotes[name];
        NetworkManager.Instance.Disconnect(remote.Conn);
        var player = Find(name);
        if (player != null) Despawn(player.gameObject);
        Debug.Log($"[Game] {name} dropped.");
    }

    public static Player Rejoin(string name)
    {
        var remote = Remotes[name];
        NetworkManager.Instance.Reconnect(remote.Conn);
        return Spawn(name, remote);
    }

    private static Player Spawn(string name, Remote remote)
    {
        var offset = new Vector3(2f * remote.Conn.ClientId, 0f, 0f);
        var player = Player.Create(name, remote.SteamId, remote.Conn, SpawnManager.PlayerSpawnPos + offset, false);
        Debug.Log($"[Game] {name} joined as {remote.Conn}.");
        return player;
    }

    public static Player Find(string name) => PlayerManager.Players.FirstOrDefault(p => p && string.Equals(p.SteamName, name, StringComparison.OrdinalIgnoreCase));
    public static NetworkConnection Connection(string name) => Remotes.TryGetValue(name, out var r) ? r.Conn : null;

    /// <summary>The boat leaves for an island when every player is at it.</summary>
    public static void Travel(byte islandId)
    {
        var boat = BoatManager.Boat.HiddenPhysicsRig.transform.position;
        if (!DazedUtils.AllPlayersNearbyCheck(boat, 30f)) { Debug.Log("[Game] everyone must be at the boat to travel."); return; }
        _passengers = PlayerManager.Players.Where(p => p && Vector3.Distance(p.transform.position, boat) < 30f).ToList();
        Debug.Log($"[Game] the boat leaves for island {islandId}.");
        IslandManager.QueueRequest(islandId);
    }

    /// <summary>The session ends: the game saves, the server and client stop, the lobby is left.</summary>
    public static void Stop()
    {
        if (!Running) return;
        SaveManager.SaveServer();
        Server.Instance.Stop();
        NetworkManager.Instance.StopHost();
        try { SteamManager.Instance.LeaveLobby(); }
        catch (InvalidOperationException e) { Debug.LogError("[Game] leaving the lobby failed: " + e.Message); }
        foreach (var p in PlayerManager.Players.ToList()) if (p) EngineLoop.DestroyNow(p.gameObject);
        if (Server.Instance) EngineLoop.DestroyNow(Server.Instance.DynamicObjectsHolder.gameObject);
        EngineLoop.DestroyNow(_session);
        EngineLoop.DestroyNow(_server);
        SceneManager.UnloadAll();
        _session = _server = null;
        Debug.Log("[Game] session ended.");
    }

    /// <summary>Takes a network object off the network and out of the world.</summary>
    internal static void Despawn(GameObject go)
    {
        InstanceFinder.ServerManager?.Despawn(go.GetComponent<NetworkObject>());
        Object.Destroy(go);
    }
}
