// Stand-in for Unity Netcode's NetworkManager, NetworkObject, NetworkBehaviour and NetworkObjectReference: one process is the host (server + local client 0).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public const ulong ServerClientId = 0;
        public bool IsServer { get; private set; }
        public bool IsListening => IsServer || isClientOnly;
        bool isClientOnly;
        /// <summary>
        /// This is always 0, even after StartClient. In Netcode, a client gets its id from the
        /// server when it connects.
        /// </summary>
        public ulong LocalClientId => 0;
        readonly List<ulong> clients = new List<ulong>();
        /// <summary>
        /// Any machine can read this here, whereas Netcode throws when a client reads
        /// ConnectedClientsIds. A client-only machine gets an empty list, so its named messages go
        /// nowhere.
        /// </summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;
        /// <summary>
        /// This is local game time, not Netcode's tick-based time synced from the server.
        /// </summary>
        public NetworkTime ServerTime => new NetworkTime(UnityEngine.Time.time);
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        void Awake() { if (Singleton == null) Singleton = this; }
        void OnDestroy() { if (Singleton == this) Singleton = null; }

        public bool StartHost()
        {
            if (IsListening) return false;
            Singleton = this;
            IsServer = true;
            clients.Add(ServerClientId);
            // one process: a restart keeps its spawned objects and registered handlers
            SpawnManager ??= new NetworkSpawnManager();
            CustomMessagingManager ??= new CustomMessagingManager(this);
            return true;
        }

        /// <summary>Joins a remote host as a client: this machine is then no server.</summary>
        public bool StartClient()
        {
            if (IsListening) return false;
            Singleton = this;
            isClientOnly = true;
            SpawnManager ??= new NetworkSpawnManager();
            CustomMessagingManager ??= new CustomMessagingManager(this);
            return true;
        }

        /// <summary>Stops hosting or the client's connection.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            // Spawned objects stay registered after this call, whereas Netcode's shutdown despawns
            // them.
            IsServer = isClientOnly = false;
            clients.Clear();
        }

        /// <summary>Host hook: a remote peer connects; what is sent to it comes out of CustomMessagingManager.SentToPeer.</summary>
        public void ConnectPeer(ulong clientId) { if (!clients.Contains(clientId)) clients.Add(clientId); }
        public void DisconnectPeer(ulong clientId) { if (clientId != ServerClientId) clients.Remove(clientId); }
    }

    public struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong nextId = 1;
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool AutoObjectParentSync = true;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsOwner => NetworkManager.Singleton && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            // Any listening machine can spawn here, a client as well as the host. Netcode lets
            // only the server spawn.
            if (!nm || !nm.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            NetworkObjectId = nm.SpawnManager.nextId++;
            IsSpawned = true;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (var b in Behaviours()) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
            Unregister();
            if (destroy) Destroy(gameObject);
        }

        NetworkBehaviour[] Behaviours() => Array.FindAll(GetComponentsInChildren<NetworkBehaviour>(true), b => b.NetworkObject == this);

        void Unregister()
        {
            IsSpawned = false;
            var nm = NetworkManager.Singleton;
            if (nm && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && o == this) nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (var b in Behaviours()) b.OnNetworkDespawn();
        }

        void OnDestroy() { if (IsSpawned) Unregister(); }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject ? NetworkObject.NetworkObjectId : 0;
        public bool IsOwner => NetworkObject && NetworkObject.IsOwner;
        public bool IsServer => NetworkManager.Singleton && NetworkManager.Singleton.IsServer;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (!networkObject) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var nm = networkManager ? networkManager : NetworkManager.Singleton;
            return nm && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject) && networkObject;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }

    public enum NetworkDelivery { ReliableSequenced }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }
}
