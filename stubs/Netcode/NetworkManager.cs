// Stand-in for Unity Netcode's NetworkManager: the session (host, server or client), the connected
// clients, the prefab lists, and the remote peers of the session. A remote peer is the game on another
// machine, not rebuilt here: it records what it is sent and sends named messages in (StandInHost.Host).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; set; } = new();
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>The clients of this server, the host's own included; empty on a client.</summary>
        public Il2CppSystem.Collections.Generic.Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new();
        /// <summary>Made when the network starts, one per session.</summary>
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>The remote games of this session by client id (the host's is ServerClientId).</summary>
        internal readonly Dictionary<ulong, RemotePeer> Peers = new();
        internal readonly List<NetworkObject> Spawned = new();
        private ulong _nextClientId, _nextObjectId;

        public NetworkManager() { }
        public NetworkManager(IntPtr pointer) : base(pointer) { }

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        private void OnDestroy()
        {
            if (!ReferenceEquals(Singleton, this)) return;
            Shutdown();
            Singleton = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartHost() => Start(true, true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartServer() => Start(true, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartClient() => Start(false, true);

        /// <summary>A client is connected once a remote host takes it in; a host is its own client.</summary>
        private bool Start(bool server, bool client)
        {
            if (IsListening) return false;
            IsServer = server;
            IsClient = client;
            IsListening = true;
            IsConnectedClient = server && client;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            _nextClientId = 1;
            _nextObjectId = 1;
            if (IsConnectedClient) ConnectedClients.Add(ServerClientId, new NetworkClient { ClientId = ServerClientId });
            return true;
        }

        /// <summary>Ends the session: the peers are gone, every spawned object is despawned and the local id is the default again.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            foreach (var o in Spawned) o.IsSpawned = false;
            Spawned.Clear();
            Peers.Clear();
            ConnectedClients.Clear();
            CustomMessagingManager = null;
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            LocalClientId = ServerClientId;
        }

        /// <summary>Registers a prefab at run time. With the same prefabs required of every peer (Netcode's
        /// default), that is refused once the network listens; a hash already registered is not added again.</summary>
        public void AddNetworkPrefab(GameObject prefab)
        {
            if (IsListening) throw new InvalidOperationException("Prefabs cannot be added after the NetworkManager has started while the same prefabs are required of every peer.");
            var hash = prefab.GetComponent<NetworkObject>()?.GlobalObjectIdHash
                ?? throw new ArgumentException($"Prefab {prefab.name} has no NetworkObject.");
            if (NetworkConfig.Prefabs.Has(hash)) return;
            NetworkConfig.Prefabs.Added.Add(new NetworkPrefab { Prefab = prefab });
        }

        internal ulong NextObjectId() => _nextObjectId++;

        /// <summary>A remote game joins, its player on <paramref name="character"/> in <paramref name="skin"/>: as a
        /// client of this host or server, or as the host of this client.</summary>
        internal RemotePeer Connect(CharacterId character, SkinId skin)
        {
            if (!IsListening) throw new InvalidOperationException("The local game's network is not started.");
            RemotePeer peer;
            if (IsServer)
            {
                peer = new RemotePeer(_nextClientId++, character, skin);
                ConnectedClients.Add(peer.ClientId, new NetworkClient { ClientId = peer.ClientId });
            }
            else
            {
                if (Peers.Count > 0) throw new InvalidOperationException("A client has one host.");
                peer = new RemotePeer(ServerClientId, character, skin);
                LocalClientId = _nextClientId++;
                IsConnectedClient = true;
                // Scene synchronization: the client loads the host's scene (the one it stands in).
                UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            }
            Peers[peer.ClientId] = peer;
            return peer;
        }
    }

    public class NetworkClient : Il2CppSystem.Object
    {
        public ulong ClientId { get; internal set; }
    }

    public class NetworkConfig : Il2CppSystem.Object
    {
        public NetworkPrefabs Prefabs { get; set; } = new();
    }

    public class NetworkPrefabs : Il2CppSystem.Object
    {
        /// <summary>The game's prefab lists.</summary>
        public Il2CppSystem.Collections.Generic.List<NetworkPrefabsList> NetworkPrefabsLists { get; set; } = new();
        /// <summary>The prefabs added at run time (AddNetworkPrefab).</summary>
        internal readonly List<NetworkPrefab> Added = new();

        internal bool Has(uint hash)
        {
            bool Same(NetworkPrefab p) => p?.Prefab != null && p.Prefab.GetComponent<NetworkObject>()?.GlobalObjectIdHash == hash;
            foreach (var list in NetworkPrefabsLists)
                if (list?.List != null)
                    foreach (var p in list.List) if (Same(p)) return true;
            return Added.Exists(Same);
        }
    }

    public class NetworkPrefabsList : UnityEngine.Object
    {
        public Il2CppSystem.Collections.Generic.List<NetworkPrefab> List { get; set; } = new();
    }

    public class NetworkPrefab : Il2CppSystem.Object
    {
        public GameObject Prefab { get; set; }
    }
}
