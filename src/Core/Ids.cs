using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// Ids, prefab names and hash seeds for the mod's assets.
/// </summary>
public static class Ids
{
    /// <summary>
    /// SkinId shares this value, so answering CharacterId in a skin field names the default body.
    /// </summary>
    public const int CharacterId = 1000;  // "Skins that require new characters start at 1000."

    public const int SkinId = 1000;
    public const int PocketWatchSkinId = 1001;
    public const int CandleSkinId = 1002;
    public const int CuckooSkinId = 1003;

    public const int DonorCharacterId = 15;
    public const int DonorSkinId = 117;

    public const string PrefabName = "GameplayPlayer_HourglassMage_Skin0";

    private const string Seed = "com.zalrifen.spellbrigadehourglassmage/";

    /// <summary>
    /// Seed for the default prefab's hash. A truncated 32-bit hash may collide,
    /// so <see cref="PickFreeHash(ICollection{uint})"/> re-seeds rather than
    /// reusing a taken one.
    /// </summary>
    public const string HashSeed = Seed + PrefabName;

    /// <summary>
    /// Each prefab name gets its own seed under the shared prefix.
    /// </summary>
    public static string HashSeedFor(string prefabName) => Seed + prefabName;

    /// <summary>FNV-1a of <see cref="HashSeed"/>.</summary>
    public static uint PrefabHash => Fnv1a(HashSeed);

    /// <summary>32-bit FNV-1a, UTF-8.</summary>
    public static uint Fnv1a(string s)
    {
        // Standard 32-bit FNV-1a: this offset basis, then xor and multiply by 16777619 per byte.
        uint hash = 0x811C9DC5u;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(s))
        {
            hash ^= b;
            hash *= 16777619u;
        }

        return hash;
    }

    /// <summary>
    /// The first FNV-1a candidate that is neither zero nor already taken: the
    /// seed itself, then the seed with <c>#1</c>, <c>#2</c> and so on appended.
    /// </summary>
    public static uint PickFreeHash(ICollection<uint> taken) =>
        PickFreeHash(taken, HashSeed);

    public static uint PickFreeHash(ICollection<uint> taken, string seed)
    {
        uint hash = Fnv1a(seed);
        // Candidates run seed, seed#1, seed#2 and so on. Zero is never returned.
        for (int salt = 1; hash == 0 || taken.Contains(hash); salt++)
            hash = Fnv1a($"{seed}#{salt}");

        return hash;
    }
}
