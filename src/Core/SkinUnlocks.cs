using System;
using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// What unlocks which of the mod's bodies, in one place so the select grid
/// and every report agree about which is locked and why.
/// </summary>
public static class SkinUnlocks
{
    private const string CharacterName = "Horatio";

    /// <summary>The rank that unlocks the Pocket Watch.</summary>
    public const int PocketWatchRank = 3;

    /// <summary>The rank that unlocks the Candle Clock.</summary>
    public const int CandleRank = 6;

    /// <summary>The prestige that unlocks the Cuckoo Clock.</summary>
    public const int CuckooPrestige = 1;

    public const int PrestigeSpell = 26;

    /// <summary>
    /// Whether a body is unlocked at the given rank and prestige. Any prestige
    /// unlocks every body; <paramref name="unlockAll"/> opens everything.
    /// </summary>
    public static bool IsUnlocked(int skinId, int rank, int prestige, bool unlockAll = false)
    {
        // Overrides every rank and prestige rule.
        if (unlockAll) return true;

        // Example: rank 4 with prestige 0 opens the Pocket Watch and leaves Candle and Cuckoo
        // locked. Any other id, ours or not, is open.
        return skinId switch
        {
            Ids.PocketWatchSkinId => prestige >= 1 || rank >= PocketWatchRank,
            Ids.CandleSkinId => prestige >= 1 || rank >= CandleRank,
            Ids.CuckooSkinId => prestige >= CuckooPrestige,
            _ => true,
        };
    }

    /// <summary>The text shown on a locked body; empty for one that never locks.</summary>
    public static string LockText(int skinId) => skinId switch
    {
        Ids.PocketWatchSkinId => $"Reach rank {PocketWatchRank} as {CharacterName}",
        Ids.CandleSkinId => $"Reach rank {CandleRank} as {CharacterName}",
        Ids.CuckooSkinId => $"Reach Prestige {CuckooPrestige} as {CharacterName}",
        _ => "",
    };

    /// <summary>The localisation key of a body's lock text.</summary>
    public static string LockKey(int skinId) =>
        $"Skin_Locked_HourglassMage_{Skins.ById(skinId)?.Index ?? 0}";

    /// <summary>
    /// Only the Cuckoo.
    /// </summary>
    public static bool IsPrestigeSkin(int skinId) => skinId == Ids.CuckooSkinId;

    /// <summary>
    /// True for every other id, including ids that are not ours.
    /// </summary>
    public static bool HoldsBorrowedTime(int skinId) => !IsPrestigeSkin(skinId);

    /// <summary>The stored body if it is ours, enabled and unlocked; otherwise the default body.</summary>
    public static int Wearable(int stored, Func<int, bool> enabled, Func<int, bool> unlocked) =>
        Skins.IsOurs(stored) && enabled(stored) && unlocked(stored)
            ? stored
            : Ids.SkinId;

    /// <summary>A one-line report of which bodies are open and which are locked.</summary>
    public static string Summary(int rank, int prestige, bool unlockAll)
    {
        var open = new List<int>();
        var locked = new List<int>();
        foreach (var skin in Skins.All)
            (IsUnlocked(skin.SkinId, rank, prestige, unlockAll) ? open : locked).Add(skin.SkinId);

        // Example: "rank 4, prestige 0: open 1000, 1001; locked 1002, 1003".
        return $"rank {rank}, prestige {prestige}{(unlockAll ? " (all unlocked for testing)" : "")}: open {string.Join(", ", open)}; "
            + $"locked {(locked.Count == 0 ? "none" : string.Join(", ", locked))}";
    }

    /// <summary>Whether the rank may be written: not for the mod's character while a run is being recovered.</summary>
    public static bool RankMaySet(int character, bool recoveringRun) =>
        !recoveringRun || character != Ids.CharacterId;
}
