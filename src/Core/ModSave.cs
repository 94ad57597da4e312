using System.IO;
using System.Text.Json;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The mod's own save, kept in a file of its own rather than in the game's save:
/// which body is selected and the mod character's rank progress.
/// </summary>
public sealed class ModSave
{
    public int Version { get; set; } = 1;

    /// <summary>The vanilla character to fall back to.</summary>
    public int VanillaFallbackCharacter { get; set; } = 15;
    /// <summary>
    /// Defaults to the default body.
    /// </summary>
    public int SelectedSkin { get; set; } = Ids.SkinId;
    /// <summary>The mod character's rank progress.</summary>
    public int Rank { get; set; } = 1;
    public float RankProgress { get; set; }
    public int Prestige { get; set; }

    public bool HasRank { get; set; }

    public bool Selected { get; set; }

    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    public static ModSave FromJson(string json)
    {
        // Malformed JSON and a literal null both give a fresh default save. File errors from Load
        // are not caught.
        try { return JsonSerializer.Deserialize<ModSave>(json) ?? new ModSave(); }
        catch (JsonException) { return new ModSave(); }
    }

    public static ModSave Load(string path) =>
        File.Exists(path) ? FromJson(File.ReadAllText(path)) : new ModSave();

    /// <summary>
    /// Written to a temp file and swapped in, so a write that dies halfway
    /// leaves the previous, readable file rather than truncated JSON.
    /// </summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, ToJson());
        // File.Replace needs an existing target, so the first save moves the temp file instead.
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    /// <summary>
    /// The vanilla character to select in place of the mod's character: the
    /// fallback, or 15 when the fallback is out of range. Any other selection
    /// is returned unchanged.
    /// </summary>
    public static int VanillaSelection(int selected, int fallback) =>
        selected is not Ids.CharacterId ? selected
            : fallback is < 0 or >= 17 ? 15
            : fallback;
}
