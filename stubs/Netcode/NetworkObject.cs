// Stand-in for Unity Netcode's NetworkObject (a spawned object's network identity: id, prefab hash,
// owner) and NetworkBehaviour (a script that reads the identity of the NetworkObject it sits under).
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public NetworkObject() { }
        public NetworkObject(IntPtr pointer) : base(pointer) { }

        /// <summary>Given on spawning, unique among the session's spawned objects.</summary>
        public ulong NetworkObjectId { get; private set; }
        public uint GlobalObjectIdHash { get; set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; internal set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public void Spawn(bool destroyWithScene = false) => SpawnOn(Server(), NetworkManager.ServerClientId);

        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnOn(Server(), clientId);

        /// <summary>Takes the object out of the session, destroying it when <paramref name="destroy"/>.</summary>
        public void Despawn(bool destroy = true)
        {
            var nm = Server();
            if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned.");
            IsSpawned = false;
            nm.Spawned.Remove(this);
            if (destroy) Destroy(gameObject);
        }

        /// <summary>Spawned in <paramref name="nm"/>'s session, owned by <paramref name="owner"/>; also what a
        /// remote host's spawn does on this client.</summary>
        internal void SpawnOn(NetworkManager nm, ulong owner)
        {
            if (IsSpawned) throw new InvalidOperationException($"{name} is already spawned.");
            NetworkObjectId = nm.NextObjectId();
            OwnerClientId = owner;
            IsSpawned = true;
            nm.Spawned.Add(this);
        }

        private static NetworkManager Server()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn and despawn NetworkObjects.");
            return nm;
        }

        /// <summary>A copy made by Instantiate is not spawned.</summary>
        internal override void ResetEngineState()
        {
            base.ResetEngineState();
            IsSpawned = false;
            NetworkObjectId = 0;
        }

        /// <summary>A destroyed object leaves the session.</summary>
        internal override void DestroyNow()
        {
            if (IsSpawned) { IsSpawned = false; NetworkManager.Singleton?.Spawned.Remove(this); }
            base.DestroyNow();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        protected NetworkBehaviour() { }
        protected NetworkBehaviour(IntPtr pointer) : base(pointer) { }

        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject is { } no ? no.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject is { } no ? no.OwnerClientId : NetworkManager.ServerClientId;
        public bool IsOwner => NetworkObject is { } no && no.IsOwner;
        public bool IsSpawned => NetworkObject is { } no && no.IsSpawned;
        public bool IsServer => NetworkManager.Singleton is { IsServer: true };
    }
}
