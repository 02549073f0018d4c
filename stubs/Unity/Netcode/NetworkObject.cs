// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): plain working replacement for running the plug-in outside the game.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Keeps each spawned object in the spawn manager's id table and calls OnNetworkSpawn or
    /// OnNetworkDespawn on the behaviours whose nearest NetworkObject it is; the host's Spawn and
    /// Despawn also send frames to the clients.
    /// </summary>
    public class NetworkObject : MonoBehaviour
    {
        // Set on a registered prefab by NetworkManager.AddNetworkPrefab; Instantiate copies it to clones,
        // so a spawn on the host names the prefab the clients instantiate.
        [SerializeField] internal uint GlobalObjectIdHash;

        public ulong NetworkObjectId { get; internal set; }

        public bool IsSpawned
        {
            get
            {
                var nm = NetworkManager.Singleton;
                return nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && ReferenceEquals(o, this);
            }
        }

        /// <summary>
        /// destroyWithScene is ignored here; Unity uses it to despawn the object when its scene
        /// unloads.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            SpawnLocal(nm, nm.SpawnManager.NextId++);
            nm.SendSpawn(this);
        }

        public void Despawn(bool destroy = true)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can despawn NetworkObjects");
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
            DespawnLocal(nm);
            nm.SendDespawn(NetworkObjectId, destroy);
            if (destroy) Destroy(gameObject);
        }

        internal void SpawnLocal(NetworkManager nm, ulong id)
        {
            NetworkObjectId = id;
            nm.SpawnManager.SpawnedObjects[id] = this;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (ReferenceEquals(b.NetworkObject, this)) b.OnNetworkSpawn();
        }

        internal void DespawnLocal(NetworkManager nm)
        {
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (ReferenceEquals(b.NetworkObject, this)) b.OnNetworkDespawn();
            nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }

        // Destroying a spawned object despawns it (and, on the server, on the clients too).
        void OnDestroy()
        {
            var nm = NetworkManager.Singleton;
            if (!IsSpawned) return;
            DespawnLocal(nm);
            if (nm.IsServer) nm.SendDespawn(NetworkObjectId, true);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public struct NetworkObjectReference
    {
        ulong id;

        public static implicit operator NetworkObjectReference(NetworkObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (!obj.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            return new NetworkObjectReference { id = obj.NetworkObjectId };
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var nm = networkManager != null ? networkManager : NetworkManager.Singleton;
            return nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject);
        }
    }

    /// <summary>
    /// Empty here, while Unity's NetworkClient carries the client id, player object and owned
    /// objects.
    /// </summary>
    public class NetworkClient { }
}
