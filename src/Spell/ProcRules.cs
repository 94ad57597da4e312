namespace SpellBrigadeHourglassMage.Spell;

// The host forwards a proc to clients only when one of this mod's hits is on it.
public static class ProcRules
{
    /// <summary>
    /// All three must hold; with no clients there is nobody to forward to.
    /// </summary>
    public static bool Forward(bool isHost, bool hasClients, bool modHit)
        => isHost && hasClients && modHit;
}
