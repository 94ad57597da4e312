/*
 * Builds HDR color sets for spell visuals from numeric element ids. Rgb is a small float color
 * with scaling, normalization to a peak channel and linear blending. ElementColors groups the
 * seven colors of one look and derives a dimmer Base and a whiter Hot from Core1. ElementLook.For
 * resolves an id through the Pairs table to one or two built-in single looks, otherwise through
 * ModElements and an optional theme color, falling back to the gold look. ElementScale parses a
 * per-element scale list from text and reads it with a default of 1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SpellBrigadeHourglassMage.Spell;

// HDR colors for the light theme, deliberately small.

public readonly record struct Rgb(float R, float G, float B)
{
    /// <summary>
    /// The brightest channel, which Normalized and Base use to rescale or cap a color.
    /// </summary>
    public float Max => Math.Max(R, Math.Max(G, B));
    public Rgb Scale(float k) => new Rgb(R * k, G * k, B * k);

    // Scales the brightest channel to peak; a black color becomes a neutral gray.
    public Rgb Normalized(float peak = 1f) => Max <= 1e-05f ? new Rgb(peak, peak, peak) : Scale(peak / Max);
    /// <summary>
    /// Unclamped: a t outside 0..1 extrapolates past either end.
    /// </summary>
    public Rgb Lerp(Rgb to, float t) => new Rgb(R + (to.R - R) * t, G + (to.G - G) * t, B + (to.B - B) * t);
    /// <summary>
    /// Invariant formatting keeps a '.' decimal point in any culture and shows at most two
    /// decimals, e.g. (2.3, 1.08, 0.08).
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"({R:0.##}, {G:0.##}, {B:0.##})");
}

public sealed record ElementColors(
    string Name,
    Rgb Core1,   // layer
    Rgb Core2,   // secondary layers
    Rgb Swirl1,  // layer
    Rgb Swirl2,  // secondary layers
    Rgb Spark,   // layer
    Rgb Halo,    // secondary layers
    Rgb Trail)   // secondary layers
{
    // What the core decays to. Half its emission, capped at one display unit.
    public Rgb Base
    {
        get
        {
            var half = Core1.Scale(.5f);
            // Example: Fire's Core1 (2.3, 1.08, 0.08) halves to (1.15, 0.54, 0.04); its Max 1.15
            // exceeds 1, so it is rescaled to about (1, 0.47, 0.035).
            return half.Max > 1f ? half.Normalized(1f) : half;
        }
    }
    // Base lifted 30% toward white.
    public Rgb Hot => Base.Lerp(new Rgb(1.0f, 1.0f, 1.0f), .3f);
    /// <summary>
    /// Compares names only, so any look named Default counts, not just the Gold instance.
    /// </summary>
    public bool IsGold => Name == "Default";
}

public static class ElementLook
{
    /// <summary>
    /// Only these five ids have entries in Singles, and every half in Pairs is one of them.
    /// </summary>
    public const int None = 0;
    public const int Fire = 1;
    public const int Lightning = 3;
    public const int Acid = 6;
    public const int Ice = 10;
    public const int Dark = 15;

    /// <summary>
    /// Returns null for an id with no Pairs entry, such as 0 or the ids in ModElements.
    /// </summary>
    public static (int First, int Second)? Split(int element)
        => Pairs.TryGetValue(element, out var p) ? p : null;

    /// <summary>
    /// Base colors for Earth and Air looks, used by For only when no usable theme is given.
    /// </summary>
    public static readonly Rgb EarthFallback = new(0.69f, 0.48f, 0.24f);
    public static readonly Rgb AirFallback = new Rgb(0.62f, 0.75f, 0.54f);

    public static readonly ElementColors Gold = new(
        "Default",
        new Rgb(2.0f, 1.64f, 0.6f),
        new Rgb(1.0f, 0.81f, 0f),
        new Rgb(2.4f, 1.7f, 0.3f),
        new Rgb(1.0f, 0.8f, 0.3f),
        new Rgb(1.0f, 0.86f, 0.4f),
        new Rgb(1.0f, 0.82f, 0.3f),
        new Rgb(0.88f, 0.7f, 0.42f)
    );

    public static ElementColors For(int element, Rgb? theme = null, string kind = null)
    {
        // Element 0 is gold regardless of theme or kind.
        if (element == None) return Gold;

        // Ids in Pairs ignore theme and kind; e.g. 5 maps to (Fire, Lightning) and yields
        // FireLightning, with Fire's cores, halo and trail and Lightning's swirls and spark.
        if (Split(element) is { } p)
        {
            var first = Singles[p.First];
            if (p.First == p.Second) return first;
            // The second element shows on the swirl and the spark; the core keeps the first.
            var second = Singles[p.Second];
            return first with { Name = first.Name + second.Name, Swirl1 = second.Swirl1, Swirl2 = second.Swirl2, Spark = second.Spark };
        }

        // A kind passed by the caller wins; otherwise ids 101 to 104 get a name from ModElements,
        // and any other id leaves kind null.
        kind ??= ModElements.TryGetValue(element, out var ek) ? ek : null;

        // A usable theme gives a derived look even for unknown ids, named Element plus the id when
        // no kind is known, e.g. Element42.
        if (theme is { } c && Usable(c))
            return FromBase(kind ?? $"Element{element}", c);

        // Earth/Air without a usable theme: derive the look from the built-in single color.
        if (kind != null && kind.StartsWith("Earth", StringComparison.OrdinalIgnoreCase))
            return FromBase(kind, EarthFallback);
        if (kind != null && kind.StartsWith("Air", StringComparison.OrdinalIgnoreCase))
            return FromBase(kind, AirFallback);
        // Unknown ids without a usable theme, and kinds not starting with Earth or Air, end up
        // gold.
        return Gold;
    }

    /// <summary>
    /// Same layout as FromBase, but the spark comes from muzzle, or glow when muzzle is null,
    /// normalized to 1.5, and the swirls are dimmer (2.5 and 1.5 instead of 3.0 and 3.5).
    /// </summary>
    public static ElementColors FromOrb(string name, Rgb glow, Rgb? muzzle)
    {
        var hue = glow.Normalized();
        return new ElementColors(
            name,
            glow.Scale(2.0f),
            hue.Scale(0.90f),
            hue.Scale(2.50f),
            hue.Scale(1.50f),
            (muzzle ?? glow).Normalized(1.5f),
            hue,
            hue.Scale(1.5f)
        );
    }

    public static ElementColors FromBase(string name, Rgb c)
    {
        // Core1 keeps c's own brightness doubled; every other layer is c's hue rescaled to a fixed
        // peak, e.g. c (0.69, 0.48, 0.24) gives hue (1, 0.696, 0.348) and Swirl1 about (3, 2.09,
        // 1.04).
        var hue = c.Normalized();
        return new ElementColors(
            name,
            c.Scale(2.0f),
            hue.Scale(0.90f),
            hue.Scale(3.0f),
            hue.Scale(3.5f),
            hue.Scale(1.50f),
            hue,
            hue.Scale(1.5f)
        );
    }

    public static ElementColors Combo(string name, ElementColors field, ElementColors first, ElementColors second)
    {
        var midpoint = field.Base.Normalized();
        // The component whose normalized Base lies farther from the field's normalized Base
        // supplies the swirls and spark, and a tie goes to first; the field keeps its cores, halo
        // and trail.
        var dominant = Distance(midpoint, first.Base.Normalized()) >= Distance(midpoint, second.Base.Normalized())
            ? first : second;
        return field with { Name = name, Swirl1 = dominant.Swirl1, Swirl2 = dominant.Swirl2, Spark = dominant.Spark };
    }

    // Which component spell a combo's swirl was taken from.
    public static string SwirlHalf(ElementColors look, ElementColors first, ElementColors second)
        => look.Swirl1 == first.Swirl1 ? first.Name
         : look.Swirl1 == second.Swirl1 ? second.Name
         : "?";

    /// <summary>
    /// Squared distance, which is enough here because the result is only compared.
    /// </summary>
    static float Distance(Rgb a, Rgb b)
    {
        float dr = a.R - b.R, dg = a.G - b.G, db = a.B - b.B;
        return dr * dr + dg * dg + db * db;
    }

    // A theme is usable when it is neither black nor a neutral gray.
    public static bool Usable(Rgb c)
        => c.Max > 0.05f && c.Max - Math.Min(c.R, Math.Min(c.G, c.B)) > 0.08f;

    /// <summary>
    /// For builds pair looks from these with with-expressions, which produce copies and leave these
    /// entries unchanged.
    /// </summary>
    static readonly Dictionary<int, ElementColors> Singles = new()
    {
        [Fire] = new ElementColors(
            "Fire",
            new Rgb(2.3f, 1.08f, 0.08f),
            new Rgb(1f, .43f, 0f),
            new Rgb(3f, 1.02f, 0f),
            new Rgb(4f, 1.5f, 0f),
            new Rgb(2f, .7f, 0f),
            new Rgb(.96f, .65f, 0f),
            new Rgb(2.83f, .68f, 0f)
        ),
        [Ice] = new ElementColors(
            "Ice",
            new Rgb(0.36f, 1.81f, 2.46f),
            new Rgb(0.46f, 0.8f, 1f),
            new Rgb(0.5f, 2.75f, 3.95f),
            new Rgb(0.06f, 2.83f, 3.89f),
            new Rgb(0.73f, 0.96f, 1f),
            new Rgb(0.49f, 0.84f, 1f),
            new Rgb(0.86f, 2.26f, 2.8f)
        ),
        [Lightning] = new ElementColors(
            "Lightning",
            new Rgb(0f, 1.76f, 3.48f),
            new Rgb(0f, 0.47f, 0.93f),
            new Rgb(0f, 1.99f, 5.34f),
            new Rgb(0.33f, 1.69f, 5.34f),
            new Rgb(2.67f, 2.67f, 2.67f),
            new Rgb(0f, .63f, 1f),
            new Rgb(0f, 1.99f, 5.34f)
        ),
        [Acid] = new ElementColors(
            "Acid",
            new Rgb(0.75f, 0.96f, 0f),
            new Rgb(0.69f, 0.89f, 0f),
            new Rgb(0.93f, 1.26f, 0f),
            new Rgb(1.49f, 1.91f, 0f),
            new Rgb(0.77f, 1.43f, 0f),
            new Rgb(0.46f, 0.59f, 0.04f),
            new Rgb(0.75f, .96f, 0)
        ),
        [Dark] = new ElementColors(
            "Dark",
            new Rgb(.88f, 0f, 2f),
            new Rgb(.32f, 0f, 1f),
            new Rgb(.78f, 0f, 3f),
            new Rgb(1.39f, 0, 2.3f),
            new Rgb(.11f, 0f, 2f),
            new Rgb(.6f, .37f, .98f),
            new Rgb(.58f, 0f, 2.12f)
        ),
    };

    // Element id -> (first, second) component element; equal halves are a single element.
    static readonly Dictionary<int, (int, int)> Pairs = new()
    {
        [1] = (Fire, Fire),
        [2] = (Fire, Fire),
        [3] = (Lightning, Lightning),
        [4] = (Lightning, Lightning),
        [5] = (Fire, Lightning),
        [6] = (Acid, Acid),
        [7] = (Acid, Acid),
        [8] = (Acid, Fire),
        [9] = (Acid, Lightning),
        [10] = (Ice, Ice),
        [11] = (Ice, Ice),
        [12] = (Fire, Ice),
        [13] = (Acid, Ice),
        [14] = (Ice, Lightning),
        [15] = (Dark, Dark),
        [16] = (Dark, Dark),
        [17] = (Dark, Fire),
        [18] = (Dark, Lightning),
        [19] = (Acid, Dark),
        [20] = (Dark, Ice),
    };

    /// <summary>
    /// These ids have no Pairs entry; For uses the names to pick the Earth or Air fallback by
    /// prefix.
    /// </summary>
    public static readonly Dictionary<int, string> ModElements = new()
    {
        [101] = "Earth",
        [102] = "Earth",
        [103] = "Air",
        [104] = "Air",
    };
}

public static class ElementScale
{
    /// <summary>
    /// Parses text like "1=1.5;3=0.8", split on ';' or ','. An entry without exactly one '=', one
    /// that fails invariant parsing, or one whose scale is outside 0..5 is skipped, and a repeated
    /// id keeps its last value.
    /// </summary>
    public static System.Collections.Generic.Dictionary<int, float> Parse(string text)
    {
        var map = new System.Collections.Generic.Dictionary<int, float>();
        if (string.IsNullOrWhiteSpace(text)) return map;
        foreach (var pair in text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=');
            if (kv.Length != 2) continue;
            if (!int.TryParse(kv[0].Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var element)) continue;
            if (!float.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var scale)) continue;
            if (scale >= 0f && scale <= 5f) map[element] = scale;
        }
        return map;
    }

    /// <summary>
    /// Elements missing from the map scale by 1, which leaves them unchanged.
    /// </summary>
    public static float For(System.Collections.Generic.Dictionary<int, float> map, int element)
        => map.TryGetValue(element, out var s) ? s : 1f;
}
