// Plain stand-in for the game's players (Assembly-CSharp): the Player and its vitals, death and
// respawn, movement, underwater sounds, camera, held item and inventory. Written from the
// plugin's calls so that its code runs; not the game's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

public class Player : NetworkBehaviour
{
    public static Player LocalPlayer { get; internal set; }
    public ulong SteamID { get; internal set; }
    public string SteamName { get; internal set; }
    public Transform Transform => transform;
    public Quaternion CurPlayerRot => transform.rotation;
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();
    public PlayerVitals Vitals => GetComponent<PlayerVitals>();
    public PlayerDying Dying => GetComponent<PlayerDying>();
    public PlayerMovement Movement => GetComponent<PlayerMovement>();
    public PlayerUnderwater Underwater => GetComponent<PlayerUnderwater>();
    public PlayerCamera Camera => GetComponent<PlayerCamera>();
    public UnityEngine.Camera CurCam => Camera != null ? Camera.Cam : null;
    public PlayerHolding Holding { get; } = new PlayerHolding();
    public PlayerInventory Inventory { get; private set; }

    public bool BlockInputs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => PauseManager.IsPaused;
    }

    private void Awake()
    {
        Inventory = new PlayerInventory(this);
        PlayerManager.Players.Add(this);
    }

    private void OnDestroy()
    {
        PlayerManager.Players.Remove(this);
        if (LocalPlayer == this) LocalPlayer = null;
    }

    /// <summary>The player picks an item up into its hands.</summary>
    public void PickUp(Item item)
    {
        item.transform.SetParent(transform, false);
        item.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
        if (item.GetComponent<Rigidbody>() is { } rb) rb.isKinematic = true;
        item.IsInInventory = true;
        Holding.HeldItem = item;
        item.SetSyncedHolder(this);
    }

    /// <summary>Builds a player body at a position and spawns it for its connection.</summary>
    internal static Player Create(string steamName, ulong steamId, NetworkConnection owner, Vector3 position, bool local)
    {
        var go = new GameObject("Player " + steamName);
        go.SetActive(false);
        go.AddComponent<NetworkObject>();
        var rb = go.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.linearDamping = 4f;
        var player = go.AddComponent<Player>();
        player.SteamID = steamId;
        player.SteamName = steamName;
        go.AddComponent<PlayerVitals>();
        go.AddComponent<PlayerDying>();
        go.AddComponent<PlayerMovement>();
        go.AddComponent<PlayerUnderwater>();
        var cam = go.AddComponent<PlayerCamera>();
        cam.enabled = local;
        AddPart(go, "Body", new Vector3(0f, 0.9f, 0f), 0.45f);
        AddPart(go, "Head", new Vector3(0f, 1.6f, 0f), 0.25f);
        var camGo = new GameObject("Camera");
        camGo.transform.SetParent(go.transform, false);
        camGo.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        cam.Cam = camGo.AddComponent<UnityEngine.Camera>();
        go.transform.position = position;
        go.SetActive(true);
        Server.Instance.Spawn(go, owner, default);
        if (local) LocalPlayer = player;
        return player;
    }

    private static void AddPart(GameObject root, string name, Vector3 local, float radius)
    {
        var part = new GameObject(name) { layer = GameInfo.PlayerLayerIndex };
        part.transform.SetParent(root.transform, false);
        part.transform.localPosition = local;
        part.AddComponent<Collider>().radius = radius;
        part.AddComponent<Renderer>();
    }
}

public static class PlayerManager
{
    public static List<Player> Players { get; } = new List<Player>();
    public static List<Player> AlivePlayers => Players.Where(p => p && !p.Dying.IsDead && p.Vitals.Health > 0).ToList();
    public static Player GetPlayerFromBodyPart(Transform part) => part != null ? part.GetComponentInParent<Player>() : null;
}

public class PlayerVitals : MonoBehaviour
{
    private SyncVar<int> _syncedHealth = new SyncVar<int>(100);
    public int Health => _syncedHealth.Value;
    public float Fullness { get; private set; } = 100f;
    private Player Player => GetComponent<Player>();

    public void RestoreFullness(float amount) => Fullness = Mathf.Clamp(Fullness + amount, 0f, 100f);

    /// <summary>The game's hunger: fullness drains over time on the server.</summary>
    private void Update()
    {
        if (Player.IsServerInitialized && Health > 0) Fullness = Mathf.Max(0f, Fullness - 0.5f * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(int damage, Vector3 force)
    {
        if (Player.Dying.IsDead || damage <= 0) return;
        _syncedHealth.Value = Mathf.Max(0, Health - damage);
        Debug.Log($"[Game] {Player.SteamName} took {damage} damage ({Health} hp).");
        if (Health <= 0) Player.Dying.ServerDie(force);
    }

    public void ServerResetVitals()
    {
        _syncedHealth.Value = 100;
        Fullness = 100f;
    }
}

public class PlayerDying : MonoBehaviour
{
    private bool _waitingForTpOnRespawn;
    public bool IsDead { get; private set; }
    public DeadPlayer DeadPlayer { get; private set; }
    private Player Player => GetComponent<Player>();

    public void ServerDie(Vector3 force)
    {
        if (IsDead) return;
        IsDead = true;
        var go = new GameObject("Corpse " + Player.SteamName);
        go.AddComponent<NetworkObject>();
        DeadPlayer = go.AddComponent<DeadPlayer>();
        go.transform.SetParent(Server.Instance.DynamicObjectsHolder, false);
        go.transform.position = transform.position;
        Server.Instance.Spawn(go, null, default);
        Debug.Log($"[Game] {Player.SteamName} died.");
    }

    /// <summary>The local player asks the server to respawn it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalRespawn()
    {
        if (IsDead) Server.Instance.RpcLogic___RespawnPlayer___2210451296(Player.Owner);
    }

    /// <summary>A respawn the server prepared completes once the player has health again.</summary>
    private void Update()
    {
        if (_waitingForTpOnRespawn && Player.Vitals.Health > 0) Revive();
    }

    internal void Revive()
    {
        _waitingForTpOnRespawn = false;
        if (!IsDead) return;
        IsDead = false;
        if (DeadPlayer) DeadPlayer.DestroyItem(0, byte.MaxValue);
        DeadPlayer = null;
        Debug.Log($"[Game] {Player.SteamName} respawned.");
    }
}

public class PlayerMovement : MonoBehaviour
{
    /// <summary>The local human walks with WASD unless its inputs are blocked.</summary>
    private void Update()
    {
        var player = GetComponent<Player>();
        var kb = Keyboard.current;
        if (player != Player.LocalPlayer || player.BlockInputs || player.Dying.IsDead) return;
        float x = (kb.dKey.isPressed ? 1f : 0f) - (kb.aKey.isPressed ? 1f : 0f);
        float z = (kb.wKey.isPressed ? 1f : 0f) - (kb.sKey.isPressed ? 1f : 0f);
        transform.position += transform.rotation * new Vector3(x, 0f, z) * (4f * Time.deltaTime);
    }
}

public class PlayerUnderwater : MonoBehaviour
{
    public bool SoundsPlaying { get; private set; }

    private void Update()
    {
        var head = transform.position + new Vector3(0f, 1.6f, 0f);
        SetSoundsPlaying(head.y < WaterManager.GetWaterHeight(head));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSoundsPlaying(bool shouldPlay) => SoundsPlaying = shouldPlay;
}

public class PlayerCamera : MonoBehaviour
{
    public UnityEngine.Camera Cam { get; internal set; }

    /// <summary>The human's camera follows the head and sets the underwater fog.</summary>
    private void LateUpdate()
    {
        if (Cam == null) return;
        Cam.transform.SetPositionAndRotation(transform.position + new Vector3(0f, 1.6f, 0f), transform.rotation);
        var p = Cam.transform.position;
        ShaderManager.SetFog(p.y < WaterManager.GetWaterHeight(p) ? FogState.Underwater : FogState.None);
    }
}

public class PlayerHolding
{
    public Item HeldItem { get; internal set; }
}

public class PlayerInventory
{
    private readonly Player _player;
    internal PlayerInventory(Player player) { _player = player; }

    /// <summary>Slot -1 puts the held item away into the inventory.</summary>
    public void ApplySlot(int slot)
    {
        var held = _player.Holding.HeldItem;
        if (slot >= 0 || held == null) return;
        _player.Holding.HeldItem = null;
        held.gameObject.SetActive(false);
        Debug.Log($"[Game] {_player.SteamName} put {held.name} away.");
    }
}

public class DeadPlayer : Item { }
