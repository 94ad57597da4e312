namespace SpellBrigadeHourglassMage;

/// <summary>
/// The values are implicit, so they follow declaration order. Game is 0 and is the default.
/// </summary>
public enum DialStyleMode
{
    Game,
    Painted,
    BrassSepia,
    Classic,
    Shrine,
    /// <summary>A legacy stored value: ModConfig rewrites it to BrassSepia on start.</summary>
    Hourglass,
}

public enum RigMode { Own, Eugenie }

public enum SelfTestScopeMode { Full, LastGrainOnly, TickProcs, WoundOnly, Soak }

public enum SlowedLookMode { GoldRim, Sand }

public enum VertexColorMode { None, White, Black }
