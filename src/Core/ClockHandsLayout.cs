using System.Text.Json;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// Where a clock body's separate hands sit, in Unity space, read from a JSON
/// sidecar. An absent or invalid sidecar yields null.
/// </summary>
public sealed class ClockHandsLayout
{
    /// <summary>
    /// Omitted from the JSON, Pivot keeps three zeros and passes the check.
    /// </summary>
    public float[] Pivot { get; set; } = new float[3];
    public float[] Normal { get; set; } = new[] { 0.0f, 0.0f, 1.0f };
    public float[] Up { get; set; } = new[] { 0.0f, 1.0f, 0.0f };
    public float FaceRadius { get; set; }

    public static ClockHandsLayout? Parse(string json)
    {
        try
        {
            var value = JsonSerializer.Deserialize<ClockHandsLayout>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A JSON null, or a pivot or normal that is not exactly three long, gives null.
            return value is { Pivot.Length: 3, Normal.Length: 3 } ? value : null;
        }
        catch (JsonException)
        {
            // Only JsonException is caught.
            return null;
        }
    }
}
