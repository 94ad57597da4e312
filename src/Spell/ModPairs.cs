/*
 * Classifies integer element codes. Halves maps each paired code from 105 to 115 to its two parts.
 * The Has checks accept an element either directly or through either of its halves, so every pair
 * inherits the traits of its parts.
 */
namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Pure rules for split elements.
/// </summary>
public static class ModPairs
{
    /// <summary>Earth = 101</summary>
    public const int Earth = 101;
    public const int EarthDouble = 102;

    /// <summary>Air = 103</summary>
    public const int Air = 103;
    public const int AirDouble = 104;

    /// <returns>
    /// The two parts a paired element is made of.
    /// null for every element outside 105..115.
    /// </returns>
    public static (int A, int B)? Halves(int element)
        => element switch
        {
            105 => (Earth, 1),
            106 => (Earth, 3),
            107 => (Earth, 6),
            108 => (Earth, 10),
            109 => (Earth, 15),
            110 => (Air, 1),
            111 => (Air, 3),
            112 => (Air, 6),
            113 => (Air, 10),
            114 => (Air, 15),
            115 => (Earth, Air),
            _ => null,
        };

    /// <summary>
    /// Lists the codes that count directly and otherwise falls back to the halves. For example, 106
    /// splits to (Earth, 3) and so returns true, while 115 splits to (Earth, Air) and returns
    /// false.
    /// </summary>
    public static bool HasLightning(int element)
    {
        switch (element)
        {
            case 3:
            case 4:
            case 5:
            case 9:
            case 14:
            case 18:
                return true;
            default:
                var h = Halves(element);
                return h is { } p && (p.A == 3 || p.B == 3);
        }
    }

    /// <summary>
    /// 110 through 115 all qualify through a half that is Air, while 105 through 109 do not.
    /// </summary>
    public static bool HasAir(int element) =>
        element is Air or AirDouble || Halves(element) is { } p && (p.A == Air || p.B == Air);

    public static bool HasEarth(int element) =>
        element is Earth or EarthDouble || Halves(element) is { } p && (p.A == Earth || p.B == Earth);
}
