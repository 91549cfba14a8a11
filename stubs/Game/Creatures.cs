// Plain stand-in for the game's items and creatures (Assembly-CSharp): Item, Creature and its
// species with their own movement, crab legs, the rigidbody sync, the spawnable list (GameInfo)
// and the item manager with its far-item cleanup. Written from the plugin's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Object = UnityEngine.Object;

public enum BossType { NotBoss = 0, None = NotBoss, Donated = 1 }
public enum DamageType : byte { Generic, Electric, Fire }
public enum HitDirection : byte { Front, Back }

public class Item : NetworkBehaviour
{
    public string SpawnableId;
    public Object AttachedRod { get; private set; }
    public Object SyncedHolder { get; private set; }
    public Object LastHolder { get; private set; }
    public Creature Creature => GetComponent<Creature>();
    public bool IsInInventory { get; internal set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAttachedRod(Object rod) => AttachedRod = rod;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSyncedHolder(Object holder)
    {
        SyncedHolder = holder;
        if (holder != null) LastHolder = holder;
    }

    public void DestroyItem(byte reason, byte by)
    {
        InstanceFinder.ServerManager?.Despawn(NetworkObject);
        Destroy(gameObject);
    }

    /// <summary>The holder drops the item into the world.</summary>
    public void Drop(bool thrown, Vector3 position, Vector3 velocity)
    {
        var holder = SyncedHolder as Player;
        if (holder != null) holder.Holding.HeldItem = null;
        IsInInventory = false;
        transform.SetParent(Server.Instance.DynamicObjectsHolder, true);
        if (holder != null) transform.position = holder.transform.position + holder.transform.forward;
        if (GetComponent<Rigidbody>() is { } rb) rb.isKinematic = false;
        SetSyncedHolder(null);
    }
}

public class RigidbodySync
{
    private readonly Creature _creature;
    internal RigidbodySync(Creature creature) { _creature = creature; }
    public NetworkConnection SyncedSimulator { get; private set; }
    public bool IsSimulatedLocal => SyncedSimulator != null && SyncedSimulator == InstanceFinder.ClientManager?.Connection;
    public void ServerSetSyncedSimulator(NetworkConnection conn) => SyncedSimulator = conn;
    public void SetKinematic(bool kinematic) { if (_creature.Rig != null) _creature.Rig.isKinematic = kinematic; }
}

public class Creature : Item
{
    public SyncVar<int> _hp = new SyncVar<int>(40);
    private int _maxHp = 40;
    private BossType _bossType;
    private bool _ignoreDeathByWater;
    private float _outOfWater;
    internal string DisplayName;

    public float DefaultWorth { get; internal set; }
    public int MaxHp => _maxHp;
    public BossType BossType => _bossType;
    public bool IsDead => _hp.Value <= 0;
    public Rigidbody Rig => GetComponent<Rigidbody>();
    public RigidbodySync RigidbodySync { get; private set; }
    public bool IsColliding => Rig != null && Rig.touching > 0;
    public string GetName() => DisplayName;

    internal void Setup(string id, string display, int hp, float worth, BossType boss)
    {
        SpawnableId = id; DisplayName = display; DefaultWorth = worth; _bossType = boss;
        _maxHp = hp; _hp = new SyncVar<int>(hp);
    }

    protected virtual void Awake() => RigidbodySync = new RigidbodySync(this);

    public void HealBoss(int amount) => _hp.Value = Mathf.Min(_maxHp, _hp.Value + amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerChangeHp(int damage)
    {
        if (IsDead) return;
        _hp.Value = Mathf.Clamp(_hp.Value - damage, 0, _maxHp);
        if (IsDead) Debug.Log($"[Game] {DisplayName} (#{ObjectId}) died.");
    }

    /// <summary>On the server a living creature dies out of water; where it is simulated it moves on its own.</summary>
    protected virtual void Update()
    {
        if (!IsServerInitialized || IsDead || IsInInventory || SyncedHolder != null) return;
        var p = transform.position;
        if (!_ignoreDeathByWater && p.y > WaterManager.GetWaterHeight(p) + 0.3f)
        {
            _outOfWater += Time.deltaTime;
            if (_outOfWater >= 3f) { Debug.Log($"[Game] {DisplayName} (#{ObjectId}) is out of water."); ServerChangeHp(_hp.Value); }
        }
        else _outOfWater = 0f;
        if (!IsDead && SimulatedHere) UpdateMovement();
    }

    /// <summary>The game's own movement runs where the body is simulated: its synced simulator, else the server.</summary>
    protected bool SimulatedHere => RigidbodySync.SyncedSimulator != null ? RigidbodySync.IsSimulatedLocal : IsServerInitialized;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void UpdateMovement() { }

    /// <summary>The velocity of the creature's own gait.</summary>
    internal Vector3 WalkVelocity { get; private set; }

    /// <summary>The game's own gait: drift along the heading while turning slowly.</summary>
    internal void Wander(float speed, float turn)
    {
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + turn * Time.deltaTime, 0f);
        WalkVelocity = transform.forward * speed;
        if (Rig != null && !Rig.isKinematic) Rig.linearVelocity = WalkVelocity;
    }
}

public class Fish : Creature
{
    public HingeJoint[] _joints = new HingeJoint[0];

    public void ResetJoint()
    {
        foreach (var j in _joints) if (j != null) j.transform.localRotation = Quaternion.identity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void UpdateMovement() => Wander(1.5f, 20f);
}

public class BowheadWhale : Fish
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void UpdateMovement() => Wander(1f, 5f);

    /// <summary>The whale's own physics step: it rises toward the surface to breathe.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!SimulatedHere || IsDead) return;
        if (transform.position.y < WaterManager.GetWaterHeight(transform.position) - 3f)
            transform.position += new Vector3(0f, 1f * Time.fixedDeltaTime, 0f);
    }
}

public class Crab : Creature
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void UpdateMovement() => Wander(1.2f, 30f);
}

public class Spidercrab : Creature
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void UpdateMovement() => Wander(2f, 15f);
}

public class CrabLegs : MonoBehaviour
{
    /// <summary>The gait the legs animated with this frame.</summary>
    public Vector3 LastVelocity { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetHorizontalVelocity() => GetComponentInParent<Creature>().WalkVelocity;

    private void Update() => LastVelocity = GetHorizontalVelocity();
}

public class GameInfo
{
    internal const int PlayerLayerIndex = 8, ItemPartLayerIndex = 9, LevelLayerIndex = 10;
    private static List<Creature> _creatures;
    private static Dictionary<string, Item> _spawnables;

    public static LayerMask PlayerLayer => 1 << PlayerLayerIndex;
    public static LayerMask ItemPartLayer => 1 << ItemPartLayerIndex;
    public static LayerMask LevelLayer => 1 << LevelLayerIndex;
    public static int AllCreatureCount => Creatures.Count;
    public static Creature GetCreature(int index) => index >= 0 && index < Creatures.Count ? Creatures[index] : null;
    public static Item GetSpawnable(string id) { Build(); return id != null && _spawnables.TryGetValue(id, out var item) ? item : null; }

    private static List<Creature> Creatures { get { Build(); return _creatures; } }

    private static void Build()
    {
        if (_creatures != null) return;
        _creatures = new List<Creature>();
        _spawnables = new Dictionary<string, Item>();
        EngineLoop.Prefab(() =>
        {
            Add(Make<Fish>("cod", "Cod", 30, 10f, BossType.NotBoss, 0.4f, 1));
            Add(Make<Fish>("pike", "Pike", 45, 14f, BossType.NotBoss, 0.5f, 1));
            Add(Make<Fish>("mackerel", "Mackerel", 35, 12f, BossType.NotBoss, 0.4f, 1));
            Add(Make<Fish>("eel", "Eel", 50, 16f, BossType.NotBoss, 0.4f, 2));
            Add(Make<Fish>("gar", "Gar", 60, 18f, BossType.NotBoss, 0.5f, 1));
            Add(Make<Fish>("tuna", "Tuna", 250, 60f, BossType.NotBoss, 0.8f, 1));
            Add(Make<Fish>("great_white", "Great White Shark", 400, 90f, BossType.NotBoss, 1.2f, 2));
            Add(Make<Crab>("crab", "Crab", 40, 8f, BossType.NotBoss, 0.4f, 0));
            Add(Make<Spidercrab>("spidercrab", "Spider Crab", 1500, 300f, BossType.Donated, 1.5f, 0));
            Add(Make<BowheadWhale>("mutated_bowhead_whale", "Mutated Bowhead Whale", 3000, 500f, BossType.Donated, 3f, 2));
            foreach (var id in new[] { "knife", "rod" })
            {
                var go = new GameObject(id) { layer = ItemPartLayerIndex };
                go.AddComponent<NetworkObject>();
                go.AddComponent<Collider>().radius = 0.2f;
                var item = go.AddComponent<Item>();
                item.SpawnableId = id;
                _spawnables[id] = item;
            }
        });
    }

    private static void Add(Creature c) { _creatures.Add(c); _spawnables[c.SpawnableId] = c; }

    private static T Make<T>(string id, string display, int hp, float worth, BossType boss, float radius, int joints) where T : Creature
    {
        var go = new GameObject(display) { layer = ItemPartLayerIndex };
        go.AddComponent<NetworkObject>();
        var rb = go.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.linearDamping = 1f;
        rb.mass = hp / 10f;
        go.AddComponent<Collider>().radius = radius;
        go.AddComponent<Renderer>();
        var c = go.AddComponent<T>();
        c.Setup(id, display, hp, worth, boss);
        var hinges = new List<HingeJoint>();
        for (int i = 0; i < joints; i++)
        {
            var part = new GameObject(display + " segment " + i) { layer = ItemPartLayerIndex };
            part.transform.SetParent(go.transform, false);
            part.transform.localPosition = new Vector3(0f, 0f, -radius * (i + 1.5f));
            part.AddComponent<Rigidbody>().useGravity = false;
            hinges.Add(part.AddComponent<HingeJoint>());
            part.AddComponent<Collider>().radius = radius * 0.7f;
        }
        if (c is Fish f) f._joints = hinges.ToArray();
        if (typeof(T) == typeof(Crab) || typeof(T) == typeof(Spidercrab))
        {
            var legs = new GameObject(display + " legs");
            legs.transform.SetParent(go.transform, false);
            legs.AddComponent<CrabLegs>();
        }
        return c;
    }
}

/// <summary>One world item as the game's save keeps it.</summary>
public class SavedItem
{
    public string Id;
    public Vector3 Position;
    public int Hp;
}

public class ItemManager : MonoBehaviour
{
    private const float FarDistance = 250f;
    private float _nextCleanup;
    public static ItemManager Instance { get; private set; }

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    public static Item Get(Collider collider) => collider != null ? collider.GetComponentInParent<Item>() : null;

    public Item SpawnNewItem(Item prefab, Vector3 position, Quaternion rotation)
    {
        var item = Instantiate(prefab, position, rotation, Server.Instance.DynamicObjectsHolder);
        Server.Instance.Spawn(item.gameObject, null, default);
        return item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Item SpawnSavedItem(SavedItem saved)
    {
        var prefab = GameInfo.GetSpawnable(saved.Id);
        if (prefab == null) return null;
        var item = SpawnNewItem(prefab, saved.Position, Quaternion.identity);
        if (item.Creature != null) item.Creature._hp.Value = saved.Hp;
        return item;
    }

    public static void OnIslandUnloaded() => Instance?.CleanupFarItems();

    private void Update()
    {
        if (!Server.Instance || !Server.Instance.IsServerInitialized || Time.time < _nextCleanup) return;
        _nextCleanup = Time.time + 5f;
        CleanupFarItems();
    }

    /// <summary>The game's cleanup: world items far from every player are listed, then removed.</summary>
    private void CleanupFarItems()
    {
        var players = PlayerManager.Players.Where(p => p).Select(p => p.transform.position).ToList();
        var toRemove = FindObjectsByType<Item>()
            .Where(i => i.IsServerInitialized && !i.IsInInventory && i.SyncedHolder == null && !(i is DeadPlayer)
                && players.All(p => Vector3.Distance(p, i.transform.position) > FarDistance))
            .ToList();
        if (toRemove.Count > 0) RemoveItemsFarAwar(toRemove);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItemsFarAwar(List<Item> toRemove)
    {
        foreach (var item in toRemove)
        {
            Debug.Log($"[Game] removed far item {item.name} (#{item.ObjectId}).");
            item.DestroyItem(0, byte.MaxValue);
        }
    }
}
