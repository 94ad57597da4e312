using UnityEngine;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// The host spell's hourglass crystal effect while one is on screen: the icon hook shows the mod's
/// icon while it plays. Null while none is showing.
/// </summary>
internal static class HostHourglassCrystal
{
    public static ParticleSystem Showing;
}
