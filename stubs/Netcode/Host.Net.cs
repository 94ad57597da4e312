// The stand-in host's controls for co-op (no counterpart in the real host): a remote game, not rebuilt
// here, joins the local game's session, records the named messages it is sent and sends some in.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;

namespace StandInHost
{
    /// <summary>One named message as it went over the wire.</summary>
    public sealed record NamedMessage(string Name, byte[] Bytes, NetworkDelivery Delivery);

    public static partial class Host
    {
        /// <summary>Connects a remote game to the local game's started session: a client of the local host
        /// or server (ids 1, 2, ...), or the host (id 0) of a local client, which is then connected. Its player
        /// plays the character and skin given (by default character 0, in its default skin) in the run.
        /// Returns the remote game's client id.</summary>
        public static ulong ConnectPeer(int characterId = 0, int skinId = 0) =>
            Session.Connect((CharacterId)characterId, (SkinId)skinId).ClientId;

        /// <summary>The messages named <paramref name="name"/> the local game sent to the remote game, in order.</summary>
        public static IReadOnlyList<NamedMessage> SentTo(ulong peer, string name) =>
            Peer(peer).Received.Where(m => m.Name == name).ToList();

        /// <summary>The remote game sends a named message of these bytes to the local game.</summary>
        public static void SendFrom(ulong peer, string name, byte[] bytes) =>
            Session.CustomMessagingManager.Deliver(Peer(peer).ClientId, name, bytes);

        /// <summary>The prefabs registered at run time (AddNetworkPrefab) on the game's NetworkManager, with their hashes.</summary>
        public static IReadOnlyList<(UnityEngine.GameObject Prefab, uint Hash)> AddedNetworkPrefabs =>
            Session.NetworkConfig.Prefabs.Added.Select(p => (p.Prefab, p.Prefab.GetComponent<NetworkObject>().GlobalObjectIdHash)).ToList();

        private static NetworkManager Session =>
            NetworkManager.Singleton ?? throw new InvalidOperationException("The game has no NetworkManager.");

        private static RemotePeer Peer(ulong peer) =>
            Session.Peers.TryGetValue(peer, out var p) ? p : throw new ArgumentException($"No remote game {peer} is connected.");
    }
}
