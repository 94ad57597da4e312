using SpellBrigadeHourglassMage.Core;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// Borrowed Time's own icon container: a copy of the host spell's whose icon is the mod's
/// (<see cref="Spell.SpellUi.IconFile"/>), so the host keeps his own container untouched.
/// One copy is made and kept for the life of the process.
/// </summary>
internal static class SpellIcons
{
    private static SpellIconContainer _mine;
    private static nint _from;

    /// <summary>Null without a host container or without the icon file.</summary>
    public static SpellIconContainer Container(SpellIconContainer host)
    {
        if (host == null) return null;
        // The copy handed back in, or the same host container again, gets the kept copy.
        if (_mine != null && (host.Pointer == _mine.Pointer || host.Pointer == _from)) return _mine;
        var icon = TextureFiles.Sprite(Spell.SpellUi.IconFile);
        if (icon == null) return null;
        var mine = Object.Instantiate(host);
        mine.name = "HourglassMage_BorrowedTimeIcons";
        // Only a static field holds the copy, so it must survive unused-asset unloads.
        mine.hideFlags = HideFlags.DontUnloadUnusedAsset;
        mine.DefaultIcon = icon;
        _from = host.Pointer;
        ModLog.Info($"Borrowed Time: its own icon container made from '{host.name}'.");
        return _mine = mine;
    }
}
