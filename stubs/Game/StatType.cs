// Stand-in for the game's stat kinds (StatType): the stats a player, a spell or a buff carries.
public enum StatType
{
    Damage,
    ProjectileDamage,
    NumProjectiles,
    SpreadsPerSecond,
    ReloadSpeed,
    Duration,
    XPGain,
}
