// Small working replacement for FishNet's networking: a host (server plus local client) in one
// process, remote clients as connections with an inbox, broadcasts written to bytes by the
// registered writers and read back by the registered readers, delivered once a frame by the
// NetworkManager, and the spawned objects. Written from the plugin's calls; not FishNet's code.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        private static NetworkManager Manager => NetworkManager.Instance ? NetworkManager.Instance : null;
        public static ServerManager ServerManager => Manager?.ServerManager;
        public static ClientManager ClientManager => Manager?.ClientManager;
        public static bool IsServerStarted => Manager != null && Manager.ServerManager.Started;
        public static bool IsClientStarted => Manager != null && Manager.ClientManager.Started;
    }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    public enum Channel { Reliable, Unreliable }
    public enum LocalConnectionState { Stopped, Starting, Started }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        internal readonly List<(Type Type, byte[] Data)> inbox = new List<(Type, byte[])>();
        internal NetworkConnection(ushort clientId, bool local) { ClientId = clientId; IsLocalClient = local; IsActive = true; }

        public ushort ClientId { get; }
        public bool IsActive { get; internal set; }
        /// <summary>
        /// Always true in this stub, whereas FishNet reports a connection with no client id set as
        /// not valid.
        /// </summary>
        public bool IsValid => true;
        public bool IsLocalClient { get; }
        public bool Authenticated { get; internal set; }

        /// <summary>What the server sent this remote client, read back through the registered readers.</summary>
        public List<object> ReadInbox() =>
            inbox.Select(m => typeof(GenericReader<>).MakeGenericType(m.Type).GetMethod("Deserialize").Invoke(null, new object[] { m.Data })).ToList();

        /// <summary>This connection's client sends a client broadcast to the server.</summary>
        public void SendToServer<T>(T message) where T : struct, IBroadcast
        {
            var data = GenericWriter<T>.Serialize(message);
            NetworkManager.Instance.Enqueue(() => NetworkManager.Instance.ServerManager.Receive<T>(this, data));
        }

        public override string ToString() => "conn#" + ClientId;
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public int ObjectId { get; internal set; } = -1;
        public NetworkConnection Owner { get; internal set; }
        public bool IsServerInitialized { get; internal set; }
        public bool IsDeinitializing { get; internal set; }
        public bool IsOwner => Owner != null && InstanceFinder.ClientManager?.Connection == Owner;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;
        public NetworkConnection Owner => NetworkObject?.Owner;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsDeinitializing => NetworkObject == null || NetworkObject.IsDeinitializing;

        /// <summary>
        /// The scene argument is ignored here, whereas FishNet's Spawn places the object in the
        /// given scene.
        /// </summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection, UnityEngine.SceneManagement.Scene scene) =>
            InstanceFinder.ServerManager.Spawn(go.GetComponent<NetworkObject>(), ownerConnection);
    }
}

namespace FishNet.Object.Synchronizing
{
    /// <summary>
    /// Only holds the value: setting it neither reaches clients nor raises an OnChange callback as
    /// FishNet's SyncVar does.
    /// </summary>
    public class SyncVar<T> : IInstanceState
    {
        public SyncVar(T value) { Value = value; }
        public T Value { get; set; }
        object IInstanceState.CopyForInstance() => new SyncVar<T>(Value);
    }
}

namespace FishNet.Managing
{
    /// <summary>The network manager object in the frame loop; it delivers queued messages at the start of each frame.</summary>
    [DefaultExecutionOrder(-32000)]
    public sealed class NetworkManager : MonoBehaviour
    {
        private readonly Queue<Action> _queue = new Queue<Action>();
        private ushort _nextClientId = 1;

        public static NetworkManager Instance { get; private set; }
        public ServerManager ServerManager { get; private set; }
        public ClientManager ClientManager { get; private set; }

        /// <summary>Starts the server and the local client (ClientId 0) with new managers.</summary>
        public static NetworkManager StartHost()
        {
            var go = new GameObject("NetworkManager");
            var nm = go.AddComponent<NetworkManager>();
            Instance = nm;
            nm.ServerManager = go.AddComponent<ServerManager>();
            nm.ClientManager = go.AddComponent<ClientManager>();
            nm.ServerManager.Started = true;
            var local = new NetworkConnection(0, true);
            nm.ClientManager.Connection = local;
            nm.Enqueue(() => nm.ClientManager.RaiseState(LocalConnectionState.Starting));
            nm.ClientManager.Started = true;
            nm.Enqueue(() => nm.ClientManager.RaiseState(LocalConnectionState.Started));
            nm.Authenticate(local);
            return nm;
        }

        public void StopHost()
        {
            ClientManager.Started = false;
            ServerManager.Started = false;
            foreach (var c in ServerManager.Clients) c.IsActive = false;
            _queue.Clear();
            Destroy(gameObject);
            Instance = null;
        }

        /// <summary>A remote client connects: its own connection, authenticated.</summary>
        public NetworkConnection ConnectRemote()
        {
            var conn = new NetworkConnection(_nextClientId++, false);
            Authenticate(conn);
            return conn;
        }

        /// <summary>A remote client that dropped comes back on the same connection.</summary>
        public void Reconnect(NetworkConnection conn)
        {
            conn.IsActive = true;
            conn.inbox.Clear();
            Authenticate(conn);
        }

        public void Disconnect(NetworkConnection conn) => conn.IsActive = false;

        private void Authenticate(NetworkConnection conn)
        {
            if (!ServerManager.Clients.Contains(conn)) ServerManager.Clients.Add(conn);
            conn.Authenticated = true;
            Enqueue(() => ServerManager.RaiseAuthenticated(conn));
        }

        internal void Enqueue(Action delivery) => _queue.Enqueue(delivery);

        private void Update()
        {
            for (int n = _queue.Count; n > 0 && _queue.Count > 0; n--)
            {
                var delivery = _queue.Dequeue();
                try { delivery(); }
                catch (Exception e) { Debug.LogError("[FishNet] " + e); }
            }
        }
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager : MonoBehaviour
    {
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        private int _nextObjectId;
        internal readonly List<NetworkConnection> Clients = new List<NetworkConnection>();
        internal bool Started;

        public event Action<NetworkConnection, bool> OnAuthenticationResult;

        internal void RaiseAuthenticated(NetworkConnection conn) => OnAuthenticationResult?.Invoke(conn, true);

        /// <summary>
        /// requireAuthentication is ignored, so broadcasts from unauthenticated connections still
        /// reach the handler; FishNet drops them when the flag is true.
        /// </summary>
        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication) where T : struct, IBroadcast =>
            Handlers<T>().Add(handler);

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast =>
            Handlers<T>().Remove(handler);

        private List<Delegate> Handlers<T>() =>
            _handlers.TryGetValue(typeof(T), out var list) ? list : _handlers[typeof(T)] = new List<Delegate>();

        public void Broadcast<T>(T message, bool requireAuthenticated = true) where T : struct, IBroadcast
        {
            var data = GenericWriter<T>.Serialize(message);
            foreach (var conn in Clients.ToList())
                if (conn.IsActive && (!requireAuthenticated || conn.Authenticated)) Send<T>(conn, data);
        }

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true) where T : struct, IBroadcast
        {
            var data = GenericWriter<T>.Serialize(message);
            if (connection != null && connection.IsActive && (!requireAuthenticated || connection.Authenticated)) Send<T>(connection, data);
        }

        private void Send<T>(NetworkConnection conn, byte[] data) where T : struct, IBroadcast
        {
            var nm = NetworkManager.Instance;
            if (conn.IsLocalClient) nm.Enqueue(() => nm.ClientManager.Receive<T>(data));
            else conn.inbox.Add((typeof(T), data));
        }

        internal void Receive<T>(NetworkConnection from, byte[] data) where T : struct, IBroadcast
        {
            if (!Started || !from.IsActive) return;
            var message = GenericReader<T>.Deserialize(data);
            // Every handler is told Channel.Reliable whatever channel was used, whereas FishNet
            // passes the channel the message actually came on.
            foreach (var h in Handlers<T>().ToList()) ((Action<NetworkConnection, T, Channel>)h)(from, message, Channel.Reliable);
        }

        /// <summary>Spawns a network object: a new id, the owner, and visible to the local client.</summary>
        internal void Spawn(NetworkObject nob, NetworkConnection owner)
        {
            // Only sets the id, owner and flags and records the object for the local client; no
            // OnStartServer or OnStartClient callbacks run, as they do in FishNet.
            nob.ObjectId = ++_nextObjectId;
            nob.Owner = owner;
            nob.IsServerInitialized = true;
            nob.IsDeinitializing = false;
            NetworkManager.Instance.ClientManager.Objects.Spawned[nob.ObjectId] = nob;
        }

        public void Despawn(NetworkObject nob)
        {
            if (nob == null || !nob.IsServerInitialized) return;
            // The object is left in the scene; FishNet's Despawn destroys the object by default or
            // returns it to a pool.
            nob.IsServerInitialized = false;
            nob.IsDeinitializing = true;
            NetworkManager.Instance?.ClientManager.Objects.Spawned.Remove(nob.ObjectId);
        }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();
    }

    public class ClientManager : MonoBehaviour
    {
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        internal bool Started;

        public NetworkConnection Connection { get; internal set; }
        public ClientObjects Objects { get; } = new ClientObjects();
        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        internal void RaiseState(LocalConnectionState state) =>
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs { ConnectionState = state });

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => Handlers<T>().Add(handler);
        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => Handlers<T>().Remove(handler);

        private List<Delegate> Handlers<T>() =>
            _handlers.TryGetValue(typeof(T), out var list) ? list : _handlers[typeof(T)] = new List<Delegate>();

        /// <summary>Sends a client broadcast to the server, which sees this client's connection.</summary>
        public void Broadcast<T>(T message) where T : struct, IBroadcast => Connection.SendToServer(message);

        internal void Receive<T>(byte[] data) where T : struct, IBroadcast
        {
            if (!Started) return;
            var message = GenericReader<T>.Deserialize(data);
            foreach (var h in Handlers<T>().ToList()) ((Action<T, Channel>)h)(message, Channel.Reliable);
        }
    }
}
