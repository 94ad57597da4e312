namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The colours of the game-style dial, one preset per <see cref="DialPaletteName"/>: a tint and a
/// glow for each part, and each part's strength (0 hides it). The dial draws no part outside
/// these channels, so what a palette says is what is seen.
/// </summary>
public sealed class DialPalette
{
    /// <summary>The sand and sparkles.</summary>
    public Rgba Particles { get; private init; }
    public Rgba FaceTint { get; private init; }
    public Rgba FaceGlow { get; private init; }
    public Rgba RimTint { get; private init; }
    public Rgba RimGlow { get; private init; }
    /// <summary>The tick marks.</summary>
    public Rgba MarkTint { get; private init; }
    public Rgba MarkGlow { get; private init; }
    public Rgba NumTint { get; private init; }
    public Rgba NumGlow { get; private init; }
    /// <summary>The hands and the gear at their spindle.</summary>
    public Rgba HandTint { get; private init; }
    public Rgba HandGlow { get; private init; }
    /// <summary>The fading copies trailing the hands.</summary>
    public Rgba SmearTint { get; private init; }
    public Rgba SmearGlow { get; private init; }

    /// <summary>Strengths of the parts, multiplied into their alpha.</summary>
    public float Face { get; private init; }
    public float Rim { get; private init; }
    public float Ticks { get; private init; }
    public float Nums { get; private init; }
    public float Hands { get; private init; }
    public float Smears { get; private init; }
    public float Gear { get; private init; }
    /// <summary>Multipliers of the rim sparkles' and the sand orbit's emission; an orbit above 1 needs a raised particle cap.</summary>
    public float Sparkle { get; private init; }
    public float Orbit { get; private init; }

    /// <summary>The preset for the name; an unknown value gets the default, SunlitGold.</summary>
    public static DialPalette Get(DialPaletteName name) => name switch
    {
        DialPaletteName.AmberSand => AmberSand,
        DialPaletteName.FrozenTime => FrozenTime,
        DialPaletteName.Minimal => Minimal,
        DialPaletteName.SandVortex => SandVortex,
        DialPaletteName.Classic => Classic,
        _ => SunlitGold,
    };

    private static readonly Rgba Gold = new(1f, 0.8f, 0.35f), GoldGlow = new(2.6f, 1.5f, 0.35f);
    private static readonly Rgba Sand = new(0.93f, 0.76f, 0.45f);

    /// <summary>(A) Warm gold throughout over a pale cream face.</summary>
    private static readonly DialPalette SunlitGold = new()
    {
        Particles = new(1f, 0.84f, 0.43f),
        FaceTint = new(1f, 0.92f, 0.7f), FaceGlow = new(0.9f, 0.7f, 0.35f),
        RimTint = new(1f, 0.86f, 0.5f), RimGlow = new(2.6f, 1.8f, 0.6f),
        MarkTint = new(1f, 0.88f, 0.55f), MarkGlow = new(2.2f, 1.5f, 0.5f),
        NumTint = new(1f, 0.88f, 0.55f), NumGlow = new(2.2f, 1.5f, 0.5f),
        HandTint = Gold, HandGlow = GoldGlow,
        SmearTint = new(1f, 0.72f, 0.3f), SmearGlow = new(1.6f, 0.9f, 0.2f),
        Face = 0.5f, Rim = 1f, Ticks = 1f, Nums = 1f, Hands = 1f, Smears = 0.8f, Gear = 1f, Sparkle = 1f, Orbit = 1f,
    };

    /// <summary>(B) Deep amber and orange over a sand-coloured face.</summary>
    private static readonly DialPalette AmberSand = new()
    {
        Particles = Sand,
        FaceTint = new(0.95f, 0.7f, 0.4f), FaceGlow = new(0.8f, 0.45f, 0.15f),
        RimTint = new(1f, 0.62f, 0.25f), RimGlow = new(2.4f, 1.1f, 0.25f),
        MarkTint = new(1f, 0.75f, 0.4f), MarkGlow = new(2f, 1.1f, 0.3f),
        NumTint = new(1f, 0.75f, 0.4f), NumGlow = new(2f, 1.1f, 0.3f),
        HandTint = new(1f, 0.66f, 0.28f), HandGlow = new(2.4f, 1.2f, 0.25f),
        SmearTint = new(0.9f, 0.5f, 0.2f), SmearGlow = new(1.4f, 0.6f, 0.1f),
        Face = 0.6f, Rim = 1f, Ticks = 0.9f, Nums = 1f, Hands = 1f, Smears = 0.8f, Gear = 1f, Sparkle = 0.8f, Orbit = 1.2f,
    };

    /// <summary>(C) Ice blue and silver: time frozen rather than burning.</summary>
    private static readonly DialPalette FrozenTime = new()
    {
        Particles = new(0.75f, 0.9f, 1f),
        FaceTint = new(0.7f, 0.85f, 1f), FaceGlow = new(0.35f, 0.6f, 1f),
        RimTint = new(0.8f, 0.92f, 1f), RimGlow = new(0.9f, 1.6f, 2.6f),
        MarkTint = new(0.9f, 0.95f, 1f), MarkGlow = new(1.2f, 1.6f, 2.2f),
        NumTint = new(0.9f, 0.95f, 1f), NumGlow = new(1.2f, 1.6f, 2.2f),
        HandTint = new(0.95f, 0.98f, 1f), HandGlow = new(1.4f, 1.8f, 2.6f),
        SmearTint = new(0.55f, 0.75f, 1f), SmearGlow = new(0.5f, 0.9f, 1.8f),
        Face = 0.45f, Rim = 1f, Ticks = 1f, Nums = 1f, Hands = 1f, Smears = 0.8f, Gear = 1f, Sparkle = 1f, Orbit = 0.8f,
    };

    /// <summary>(D) Only the rim and the hands, in gold; no face, marks, numerals, smears, gear or sand.</summary>
    private static readonly DialPalette Minimal = new()
    {
        Particles = Gold,
        FaceTint = Gold, FaceGlow = GoldGlow,
        RimTint = new(1f, 0.86f, 0.5f), RimGlow = new(2.6f, 1.8f, 0.6f),
        MarkTint = Gold, MarkGlow = GoldGlow,
        NumTint = Gold, NumGlow = GoldGlow,
        HandTint = Gold, HandGlow = GoldGlow,
        SmearTint = Gold, SmearGlow = GoldGlow,
        Face = 0f, Rim = 1f, Ticks = 0f, Nums = 0f, Hands = 1f, Smears = 0f, Gear = 0f, Sparkle = 0.3f, Orbit = 0f,
    };

    /// <summary>(E) Mostly sand: a thick orbit and sparkles around a faint dial.</summary>
    private static readonly DialPalette SandVortex = new()
    {
        Particles = Sand,
        FaceTint = new(0.95f, 0.8f, 0.55f), FaceGlow = new(0.7f, 0.5f, 0.2f),
        RimTint = new(1f, 0.82f, 0.5f), RimGlow = new(2f, 1.4f, 0.5f),
        MarkTint = new(1f, 0.85f, 0.55f), MarkGlow = new(1.6f, 1.1f, 0.4f),
        NumTint = new(1f, 0.85f, 0.55f), NumGlow = new(1.6f, 1.1f, 0.4f),
        HandTint = Gold, HandGlow = GoldGlow,
        SmearTint = Sand, SmearGlow = new(1.2f, 0.8f, 0.3f),
        Face = 0.2f, Rim = 0.5f, Ticks = 0.3f, Nums = 0.3f, Hands = 0.6f, Smears = 0.3f, Gear = 0.5f, Sparkle = 1.5f, Orbit = 2.5f,
    };

    /// <summary>The violet face, rim and smears with gold marks and hands of the first dial.</summary>
    private static readonly DialPalette Classic = new()
    {
        Particles = new(1f, 0.84f, 0.43f),
        FaceTint = new(0.62f, 0.35f, 1f), FaceGlow = new(1.1f, 0.35f, 3.2f),
        RimTint = new(0.62f, 0.35f, 1f), RimGlow = new(1.1f, 0.35f, 3.2f),
        MarkTint = Gold, MarkGlow = GoldGlow,
        NumTint = Gold, NumGlow = GoldGlow,
        HandTint = Gold, HandGlow = GoldGlow,
        SmearTint = new(0.75f, 0.5f, 1f), SmearGlow = new(1.1f, 0.35f, 3.2f),
        Face = 0.7f, Rim = 1f, Ticks = 1f, Nums = 1f, Hands = 1f, Smears = 1f, Gear = 1f, Sparkle = 1f, Orbit = 1f,
    };
}
