using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// The mod's own pictures, read from the PNG files beside its DLL. Every caller has a look of its
/// own to fall back on, so a file that is missing or unreadable gives null rather than an error;
/// each file is read once and its texture (or its absence) kept for the session.
/// </summary>
internal static class TextureFiles
{
    private static readonly Dictionary<string, Texture2D?> Textures = new();
    private static readonly Dictionary<string, Sprite?> Sprites = new();

    /// <summary>The folder the mod's DLL sits in, where its asset files are shipped.</summary>
    public static string Folder => Path.GetDirectoryName(typeof(TextureFiles).Assembly.Location) ?? ".";

    /// <summary>
    /// The picture in <paramref name="file"/> as a texture, with mip-maps when asked (the flame
    /// atlas goes without, so its frames don't bleed) and the given wrap mode. The first request
    /// for a file decides both.
    /// </summary>
    public static Texture2D? Texture(string file, bool mipmaps, TextureWrapMode wrap)
    {
        // A cached miss stays a miss; a cached texture is reused while it lives.
        if (Textures.TryGetValue(file, out var known) && (known is null || known != null)) return known;
        Texture2D? tex = null;
        var path = Path.Combine(Folder, file);
        if (File.Exists(path))
        {
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps)
            {
                name = "HourglassMage_" + Path.GetFileNameWithoutExtension(file),
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = wrap,
            };
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
            {
                ModLog.WarnOnce("texfile-" + file, $"{file} next to the mod is not a PNG the game can read; its look falls back.");
                Object.Destroy(tex);
                tex = null;
            }
        }
        Textures[file] = tex;
        return tex;
    }

    /// <summary>The picture in <paramref name="file"/> as a sprite of the whole image, centred; null when
    /// the file is missing or unreadable.</summary>
    public static Sprite? Sprite(string file)
    {
        if (Sprites.TryGetValue(file, out var known) && (known is null || known != null)) return known;
        var tex = Texture(file, false, TextureWrapMode.Clamp);
        Sprite? sprite = null;
        if (tex != null)
        {
            sprite = UnityEngine.Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = tex.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
        }
        Sprites[file] = sprite;
        return sprite;
    }
}
