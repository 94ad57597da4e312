namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// A colour for the Core tables, so that <see cref="DialPalette"/> stays free of the engine's
/// types; the game layer copies R/G/B/A into a Color. Glow colours may exceed 1 (HDR).
/// </summary>
public readonly struct Rgba
{
    public readonly float R, G, B, A;

    public Rgba(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
}
