namespace SpellBrigadeHourglassMage.Spell;

// What a client spawns a damage number for, given the broadcast setting:
//   Off — nothing
//   Mod — only a hit from OUR mods
//   All — also bolt hits
public static class PopupRules
{
    /// <summary>
    /// Under All a bolt hit counts even when hostOnly is false; Off and unlisted modes give false.
    /// </summary>
    public static bool Send(ClientDamageNumbers mode, bool hostOnly, bool bolt)
        => mode switch
        {
            ClientDamageNumbers.Mod => hostOnly,
            ClientDamageNumbers.All => hostOnly || bolt,
            _ => false,
        };
}
