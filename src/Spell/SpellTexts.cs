using System.Collections.Generic;
using System.Globalization;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Our localization keys and the English text they carry, pure so the host can test them without the game:
/// the spell's name and description, and the name and description of each of our own variants.
/// </summary>
public static class SpellTexts
{
    /// <summary>The spell's display name.</summary>
    public const string Name = "Borrowed Time";

    /// <summary>The spell's own name key, on the spell's own localization table.</summary>
    public const string TitleKey = "HourglassMage_Spell_BorrowedTime";

    /// <summary>The spell's description key.</summary>
    public const string DescriptionKey = "HourglassMage_Spell_BorrowedTime_Description";

    /// <summary>The spell's description for the active variant and durations.</summary>
    public static string Description(BorrowedTimeSettings s)
        => s.Mode == WoundMode.HitTicks
            ? string.Format(CultureInfo.InvariantCulture, "Throws a spinning cog that sticks in the enemy it hits. For {0:0.#} s every hit that enemy takes, from anyone, winds it up (up to {1} hits); then it pops for that many times its own damage, in one hit. Another cog on it adds a second.", s.WoundDuration, s.MaxTicks)
            : string.Format(CultureInfo.InvariantCulture, "Throws a spinning cog that sticks in the enemy it hits. For {0:0.#} s it records {1:0}% of all damage that enemy takes, from anyone, then pops: the whole recording as one hit. Another cog on it adds a second.", s.WoundDuration, s.WoundRecord * 100f);

    /// <summary>The spell's own (key, English) strings, plus each variant's name and description.</summary>
    public static IReadOnlyList<(string Key, string Text)> Entries(BorrowedTimeSettings s)
    {
        // The order is the title, the description, then two entries per variant in the order of
        // WoundVariants.Ours. The description is built once from the settings given, in the
        // invariant culture, so decimals always print with a point.
        var entries = new List<(string, string)> { (TitleKey, Name), (DescriptionKey, Description(s)) };
        foreach (int v in WoundVariants.Ours)
        {
            // Keys carry the numeric id, so Overkill's keys are HourglassMage_BT_Variant204 and
            // HourglassMage_BT_Variant204_Description.
            entries.Add(($"HourglassMage_BT_Variant{v}", WoundVariants.Name(v)));
            entries.Add(($"HourglassMage_BT_Variant{v}_Description", WoundVariants.Description(v)));
        }
        return entries;
    }
}
