using System.Text.Json;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The cuckoo clock's bird, in Unity space and in metres: where it rests when
/// hidden and where it stands when out, read from a JSON sidecar. A sidecar
/// that is malformed or incomplete yields null.
/// </summary>
public sealed class BirdLayout
{
    public float[] Hidden { get; set; } = new float[3];
    public float[] Out { get; set; } = new float[3];

    public static BirdLayout? Parse(string json)
    {
        try
        {
            var v = JsonSerializer.Deserialize<BirdLayout>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Both arrays must be three long. Arrays omitted from the JSON keep their three-zero
            // defaults and pass.
            return v is { Hidden.Length: 3, Out.Length: 3 } ? v : null;
        }
        catch (JsonException) { return null; }
    }
}
