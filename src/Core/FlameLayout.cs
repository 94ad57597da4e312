using System.Text.Json;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// Where a flame sits on a body, in Unity space and in metres, read from a
/// JSON sidecar. A sidecar that is malformed or incomplete yields null rather
/// than throwing.
/// </summary>
public sealed class FlameLayout
{
    public float[] Pivot { get; set; } = new float[3];
    /// <summary>
    /// Used when the sidecar omits a height.
    /// </summary>
    public float Height { get; set; } = 0.20f;

    public static FlameLayout? Parse(string json)
    {
        try
        {
            var v = JsonSerializer.Deserialize<FlameLayout>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A height of zero or less gives null, as does a pivot that is not three long.
            return v is { Pivot.Length: 3 } && v.Height > 0f ? v : null;
        }
        catch (JsonException) { return null; }
    }
}
