// Stand-in for the game's spell kinds (SpellType). MagicOrb is the Orb's other name: the
// plug-in's HostSpell default names it so, and its text calls the choice "Orb".
public enum SpellType
{
    Primary,
    Orb,
    MagicOrb = Orb,
    MagicMissile,
    WebLine,
    Sawblade,
    AutoBallista,
}
