using System;
using System.Collections.Generic;
using SpellBrigadeHourglassMage.Core;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// Registers the new character's GameObject as a network prefab, before the network starts.
///
/// The GlobalObjectIdHash derives from the skin's HashSeed, shifted to a free value if it collides
/// with a prefab already registered. Every peer in a co-op lobby needs the same mod version and
/// setting, or joining fails.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class NetworkSetup
{
    // The NetworkManager instance (native pointer) the prefabs were registered on; a lobby started
    // on a new instance must be registered too.
    private static IntPtr _registeredOn;

    /// <summary>True once this NetworkManager has the Hourglass Mage registered.</summary>
    public static bool Registered(NetworkManager nm) => _registeredOn == nm.Pointer;

    /// <summary>
    /// Registers the character's GameObject as a network prefab on the singleton NetworkManager,
    /// once per manager instance. Safe to call any number of times.
    /// </summary>
    public static void TryRegister(string when)
    {
        var nm = NetworkManager.Singleton;
        // Comparing by native pointer means a new NetworkManager instance is registered again.
        if (nm == null || Registered(nm)) return;
        // With nothing built, nothing is marked, so a later Start call tries again.
        if (!CharacterSetup.Ensure() || CharacterSetup.Built.Count == 0) return;
        // Registration still goes ahead; only the warning differs.
        if (nm.IsListening)
            ModLog.WarnOnce("late", "The network was already running when the Hourglass Mage was registered; co-op joins may be refused until the game restarts.");
        try
        {
            ModLog.Step("NetworkSetup: AddNetworkPrefab");
            var taken = TakenHashes(nm);
            // Counted before the mod's own hashes are added; it is used only in the log.
            var firstTaken = taken.Count;
            foreach (var (info, _, prefab) in CharacterSetup.Built)
            {
                var net = prefab.GetComponent<NetworkObject>();
                var natural = Ids.Fnv1a(info.HashSeed);
                // The hash depends on the taken set, so peers agree only when they see the same
                // game prefabs and the same skins.
                var hash = Ids.PickFreeHash(taken, info.HashSeed);
                if (hash != natural) ModLog.Warn($"Prefab hash of {info.Key} is used by the game; using {hash} instead.");
                // The hash must be set before AddNetworkPrefab, which registers the prefab under
                // it.
                net.GlobalObjectIdHash = hash;
                nm.AddNetworkPrefab(prefab);
                // This stops a later skin in the same loop from picking the same hash.
                taken.Add(hash);
                ModLog.Info($"Gameplay prefab {info.PrefabName} registered with Netcode ({when}), GlobalObjectIdHash {hash}, checked against {firstTaken} game prefabs.");
            }
            // The manager is marked only after every prefab is added.
            _registeredOn = nm.Pointer;
            ModLog.Info("Every player in a co-op lobby needs this mod (same version, same PocketWatchSkin setting), or joining fails.");
        }
        catch (Exception e)
        {
            // This instance already attempted registration even though it failed: remember it so
            // the remaining Start patches do not call AddNetworkPrefab again.
            ModLog.Error($"Could not register the gameplay prefabs with Netcode: {e}");
            _registeredOn = nm.Pointer;
        }
    }

    private static HashSet<uint> TakenHashes(NetworkManager nm)
    {
        var taken = new HashSet<uint>();
        var lists = nm.NetworkConfig?.Prefabs?.NetworkPrefabsLists;
        // With no lists, the taken set is empty, so only the mod's own hashes are checked against
        // each other.
        if (lists == null) return taken;
        foreach (var list in lists)
        {
            if (list == null || list.List == null) continue;
            foreach (var p in list.List)
            {
                if (p?.Prefab == null) continue;
                var no = p.Prefab.GetComponent<NetworkObject>();
                if (no != null) taken.Add(no.GlobalObjectIdHash);
            }
        }
        return taken;
    }

    /// <summary>
    /// Prefixes run before each Start call so the prefabs exist before the network listens.
    /// </summary>
    [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.StartHost))]
    private static void BeforeHost() => TryRegister("before StartHost");

    [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.StartClient))]
    private static void BeforeClient() => TryRegister("before StartClient");

    [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.StartServer))]
    private static void BeforeServer() => TryRegister("before StartServer");
}
