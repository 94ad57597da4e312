using System;
using SpellBrigadeHourglassMage.Core;

namespace SpellBrigadeHourglassMage.Spell;

/// Finds the row that should show BorrowedTime with a Horatio skin on the end screen.
public static class EndScreen
{
    /// A row earns the Horatio treatment when it plays as Horatio and the skin holds
    /// BorrowedTime, or when it is the local player's own row and his last run was Horatio.
    public static bool IsHoratioRow(int character, int horatio, ulong client,
                                    ulong localClient, bool lastRunHoratio, int skin = Ids.SkinId)
        => character == horatio && SkinUnlocks.HoldsBorrowedTime(skin)
        || client == localClient && lastRunHoratio;

    /// Only renames a title that is exactly the host's title, compared without case or
    /// padding, and never one that already carries our name.
    public static bool ShouldRename(string? text, string hostTitle, string ourName)
    {
        // Null, empty or whitespace on either side never renames.
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(hostTitle)) return false;
        var t = text.Trim();
        // The host match ignores case, but the check against our own name is exact and
        // case-sensitive.
        return t != ourName && hostTitle.Trim().Equals(t, StringComparison.OrdinalIgnoreCase);
    }
}
