/*
 * Builds the display text the mod adds for the Horatio character, its Last Grain perk and its
 * skins, together with the localization keys that text is stored under. Description and Trait put
 * the current LastGrainSettings values into their sentences, so their text changes when the tuning
 * changes. Entries collects every key and text pair into one list, taking the other skins' texts
 * from Skins and their lock texts from SkinUnlocks.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SpellBrigadeHourglassMage.Core;

public static class Texts
{
    public const string Table = "Localization_Strings";

    public const string Name = "Horatio";
    public const string Alias = "Keeper of the Last Grain";

    public const string PerkName = "Last Grain";

    public const string SkinName = "Sandglass";
    public const string SkinDescription = "Every grain counts.";

    /// <summary>
    /// Keys for the base Sandglass skin only; Entries reads the keys for the other three skins from
    /// Skins.
    /// </summary>
    public const string SkinNameKey = "Skin_HourglassMage_0";
    public const string SkinDescriptionKey = "Skin_Description_HourglassMage_0";
    public const string TraitKey = "HourglassMage_Trait_LastGrain";

    public static string Description(LastGrainSettings s) =>
        $"Time bends around {Name}. When a hit drops them below {Pct(s.HpThreshold)} health, the last grain falls: " +
        $"a bubble of slowed time holds every enemy near them.";

    /// <summary>
    /// Radius uses "0.#" with the invariant culture, so 3.5 shows as "3.5" and 4 as "4". Duration
    /// and Cooldown have no culture given, so they use the current culture's formatting.
    /// </summary>
    public static string Trait(LastGrainSettings s) =>
        $"<b>{PerkName}</b>: a hit that drops you below {Pct(s.HpThreshold)} health opens a {s.Radius.ToString("0.#", CultureInfo.InvariantCulture)} m " +
        $"bubble for {s.Duration:0.#} s. Enemies inside move, shoot and fire projectiles {Pct(s.SlowFactor)} slower. " +
        $"Recharges in {s.Cooldown:0} s.";

    // Localization keys for the character
    public static string CharacterKey(string suffix = "") => $"Character_{Ids.CharacterId}{suffix}";

    /// <summary>Every key → text the mod adds to the game, with the tuning folded into the descriptions.</summary>
    public static IReadOnlyList<(string Key, string Text)> Entries(LastGrainSettings s) => new[]
    {
        (CharacterKey(""), Name),
        (CharacterKey("_Alias"), Alias),
        (CharacterKey("_Description"), Description(s)),

        (SkinNameKey, SkinName),
        (SkinDescriptionKey, SkinDescription),

        (Skins.PocketWatch.NameKey, Skins.PocketWatch.Name),
        (Skins.PocketWatch.DescriptionKey, Skins.PocketWatch.Description),
        (Skins.CandleClock.NameKey, Skins.CandleClock.Name),
        (Skins.CandleClock.DescriptionKey, Skins.CandleClock.Description),
        (Skins.Cuckoo.NameKey, Skins.Cuckoo.Name),
        (Skins.Cuckoo.DescriptionKey, Skins.Cuckoo.Description),

        (TraitKey, Trait(s)),

        (SkinUnlocks.LockKey(Ids.PocketWatchSkinId), SkinUnlocks.LockText(Ids.PocketWatchSkinId)),
        (SkinUnlocks.LockKey(Ids.CandleSkinId), SkinUnlocks.LockText(Ids.CandleSkinId)),
        (SkinUnlocks.LockKey(Ids.CuckooSkinId), SkinUnlocks.LockText(Ids.CuckooSkinId)),
    };

    /// <summary>
    /// Turns a fraction into a whole-number percentage, so 0.25 becomes "25%" and 0.333 becomes
    /// "33%".
    /// </summary>
    private static string Pct(float f) => $"{f * 100f:0}%";
}
