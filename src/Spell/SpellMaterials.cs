using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Materials the game already ships: the hourglass copies the game's finished
/// art instead of hand-painted stand-ins.
///
/// - bell_armor_default: a soft glow material.
/// - orb_default_glow: the Orb's projectile halo, a soft additive glow.
/// - SawBlade_mesh_Default + SawBlade_Core_Default + Sawblade_Swirl_Default:
///   the PlantSpell's sawblade and its two energy layers.
///
/// Each material is looked up by name among the loaded materials; when it is
/// missing or its shader is unsupported, a plain textured fallback is used.
/// The first few lookups log which source each material was drawn with.
/// </summary>
internal static class SpellMaterials
{
    public const string GlowName = "bell_armor_default";
    public const string HaloName = "orb_default_glow";
    // All from the PlantSpell prefab.
    public const string SawbladeName = "SawBlade_mesh_Default";      // teeth
    public const string CoreName = "SawBlade_Core_Default";           // glowing cog
    public const string RimSwirlName = "Sawblade_Swirl_Default";      // rim band
    // The game's ring texture.
    public const string ProgressRingTexture = "ProgressCircle";

    /// <summary>
    /// Shared across all materials, so Log writes only its first six lines in total.
    /// </summary>
    private static int _logged;

    /// <summary>
    /// A fresh copy of the game's glow material with its _diffuse and
    /// _Emmision textures set to white, painted through <see cref="SetGlow"/>.
    /// Without the game material, GameVfx's glow is used when available, and
    /// otherwise a plain textured material.
    /// </summary>
    public static Material Glow(string name, Color tint, Color emission, int queue)
    {
        var m = Find(GlowName);
        Material own = null;
        if (m != null)
        {
            // Edits go to this copy, so the game's own material, shared by its objects, is left as
            // it was.
            own = new Material(m) { name = "HourglassMage_" + name }; // fresh shader binding
            // HideAndDontSave keeps the copy through scene loads and asset unloads. It is never
            // destroyed here.
            own.hideFlags = HideFlags.HideAndDontSave;
            // With white textures, the colour comes from the tint alone. Each slot is set only if
            // the shader has it; the property names are used exactly as the shader spells them.
            if (own.HasProperty(Props.Id("_diffuse")))
                own.SetTexture(Props.Id("_diffuse"), Texture2D.whiteTexture);
            if (own.HasProperty(Props.Id("_Emmision")))
                own.SetTexture(Props.Id("_Emmision"), Texture2D.whiteTexture);
            own.renderQueue = queue;
        }
        else if (GameVfx.Available) own = GameVfx.Glow(name, Texture2D.whiteTexture, tint, emission, queue);
        // Reached when GameVfx is unavailable or returned null. This fallback takes the tint but
        // no emission.
        if (own == null)
            return Fx.TexturedMaterial("HourglassMage_" + name, null, tint, queue);
        // A fade of 1 means full strength; callers dim the glow later through SetGlow.
        SetGlow(own, tint, emission, 1f);
        Log(name, m != null ? GlowName : "MagicGlow template");
        return own;
    }

    /// <summary>
    /// A soft additive halo for the Orb's projectile, from orb_default_glow.
    /// A textured additive sprite is the fallback.
    /// </summary>
    public static Material Halo(string name, Color tint, int queue)
    {
        var m = Find(HaloName);
        if (m == null)
            return Fx.TexturedMaterial("HourglassMage_" + name, TextureFiles.Texture("Grain.png", true, TextureWrapMode.Clamp), tint, queue);
        var own = new Material(m) { name = "HourglassMage_" + name };
        own.hideFlags = HideFlags.HideAndDontSave;
        own.renderQueue = queue;
        SetColor(own, tint);
        Log(name, HaloName);
        // Log has already named the game material. Supported's own line tells whether the copy is
        // kept or the fallback replaces it; a copy not kept is destroyed.
        if (!Supported(own, name))
        {
            UnityEngine.Object.Destroy(own);
            return Fx.TexturedMaterial("HourglassMage_" + name, TextureFiles.Texture("Grain.png", true, TextureWrapMode.Clamp), tint, queue);
        }
        return own;
    }

    /// <summary>
    /// A copy of the game's PlantSpell sawblade material.
    /// </summary>
    public static Material Sawblade(string name, int queue)
    {
        var m = Find(SawbladeName);
        if (m == null)
            return Fx.TexturedMaterial("HourglassMage_" + name, null, new Color(0.95f, 0.68f, 0.16f, 1f), queue);
        var own = new Material(m) { name = "HourglassMage_" + name };
        own.hideFlags = HideFlags.HideAndDontSave;
        own.renderQueue = queue;
        Log(name, SawbladeName);
        if (!Supported(own, name))
        {
            UnityEngine.Object.Destroy(own);
            return Fx.TexturedMaterial("HourglassMage_" + name, null, new Color(0.95f, 0.68f, 0.16f, 1f), queue);
        }
        return own;
    }

    /// <summary>
    /// A copy of one of the game's energy layers (the PlantSpell's core or
    /// swirl material), painted through <see cref="SpellMaterials.SetEnergy"/>.
    /// <paramref name="fromGame"/> tells whether the game's material was used.
    /// </summary>
    public static Material Energy(string name, string source, int queue, out bool fromGame)
    {
        var m = Find(source);
        // Stays true only when the game material is found and its shader is supported; see the
        // reset below.
        fromGame = m != null;
        if (m == null)
            return Fx.TexturedMaterial("HourglassMage_" + name, null, new Color(1f, 0.85f, 0.2f, 0.55f), queue);
        var own = new Material(m) { name = "HourglassMage_" + name };
        own.hideFlags = HideFlags.HideAndDontSave;
        own.renderQueue = queue;
        Log(name, source);
        if (!Supported(own, name))
        {
            UnityEngine.Object.Destroy(own);
            fromGame = false;
            return Fx.TexturedMaterial("HourglassMage_" + name, null, new Color(1f, 0.85f, 0.2f, 0.55f), queue);
        }
        return own;
    }

    /// <summary>
    /// The energy's own controls: _Color1 and _Color2 scaled by `bright`, a
    /// brighter _EmissionColor, and `fade` (0..1) dimming the whole pattern
    /// through _alpha and the alpha of _BaseColor/_Color.
    /// </summary>
    public static void SetEnergy(Material m, Color c1, Color c2, float bright, float fade)
    {
        if (m == null) return;
        // Clamped so a fade outside 0..1 cannot push alpha past full or below zero.
        fade = Mathf.Clamp01(fade);
        if (m.HasProperty(Props.Id("_Color1"))) m.SetColor(Props.Id("_Color1"), new Color(c1.r * bright, c1.g * bright, c1.b * bright, 0f));
        if (m.HasProperty(Props.Id("_Color2"))) m.SetColor(Props.Id("_Color2"), new Color(c2.r * bright, c2.g * bright, c2.b * bright, 0f));
        // Emission is 2.4 × c1 × bright. For example, c1.r 0.5 at bright 1 gives 1.2.
        if (m.HasProperty(Props.Id("_EmissionColor"))) m.SetColor(Props.Id("_EmissionColor"), new Color(c1.r * 2.4f * bright, c1.g * 2.4f * bright, c1.b * 2.4f * bright, 1f));
        if (m.HasProperty(Props.Id("_alpha"))) m.SetFloat(Props.Id("_alpha"), fade);
        // Alpha is fade on shaders with _Color1, otherwise 0.55 × fade to match the fallback's
        // 0.55. For example, a fade of 0.5 gives 0.275 on the fallback.
        var tint = new Color(c2.r, c2.g, c2.b, (m.HasProperty(Props.Id("_Color1")) ? 1f : 0.55f) * fade);
        if (m.HasProperty(Props.Id("_BaseColor"))) m.SetColor(Props.Id("_BaseColor"), tint);
        if (m.HasProperty(Props.Id("_Color"))) m.SetColor(Props.Id("_Color"), tint);
    }

    /// <summary>
    /// A texture the game has loaded, found by name; null while it is not in
    /// memory.
    /// </summary>
    public static Texture2D GameTexture(string name)
    {
        // A cached texture is reused only while its native object is still alive.
        if (Textures.TryGetValue(name, out var t) && t != null && !t.WasCollected) return t;
        // If Searches refuses, the method returns null without scanning.
        if (!Searches.Allow("bt-tex|" + name)) return null;
        Texture2D found = null;
        // FindObjectsOfTypeAll walks every loaded texture, including ones not in a scene, so each
        // search costs a full pass.
        var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Texture2D>());
        for (int i = 0; i < all.Count; i++)
        {
            var x = all[i]?.TryCast<Texture2D>();
            if (x != null && x.name == name) { found = x; break; }
        }
        // A miss is stored as null, which the check above never reuses, so the next call searches
        // again.
        Textures[name] = found;
        if (found == null) ModLog.InfoOnce("bt-tex-" + name,
            "Borrowed Time: game texture '" + name + "' not in memory yet; using a plain ring.");
        return found;
    }

    /// <summary>
    /// A glow material's dials in one place: the tint's alpha, the emission
    /// colour and _alpha are all scaled by `fade`.
    /// </summary>
    public static void SetGlow(Material m, Color tint, Color emission, float fade)
    {
        if (m == null) return;
        fade = Mathf.Clamp01(fade);
        // The tint's own alpha is scaled. For example, an alpha of 0.8 at fade 0.5 becomes 0.4.
        var c = new Color(tint.r, tint.g, tint.b, tint.a * fade);
        SetColor(m, c);
        var e = new Color(emission.r * fade, emission.g * fade, emission.b * fade, fade);
        // Both spellings are written, because either may be the one a shader exposes.
        if (m.HasProperty(Props.Id("_EmmisionColor"))) m.SetColor(Props.Id("_EmmisionColor"), e);
        if (m.HasProperty(Props.Id("_EmissionColor"))) m.SetColor(Props.Id("_EmissionColor"), e);
        if (m.HasProperty(Props.Id("_alpha"))) m.SetFloat(Props.Id("_alpha"), fade);
    }

    /// <summary>
    /// Paints both tint slots the game's generic particle shaders read.
    /// </summary>
    public static void SetColor(Material m, Color c)
    {
        if (m == null) return;
        if (m.HasProperty(Props.Id("_Color"))) m.SetColor(Props.Id("_Color"), c);
        if (m.HasProperty(Props.Id("_BaseColor"))) m.SetColor(Props.Id("_BaseColor"), c);
    }

    public static Material FindByName(string name) => Find(name);

    private static Material Find(string name)
    {
        // Like textures, a cached material is reused only while its native object is still alive.
        if (Found.TryGetValue(name, out var m) && m != null && !m.WasCollected) return m;
        // Only a found material is reused; a miss is searched again whenever
        // Searches allows it.
        if (!Searches.Allow("bt-mat|" + name)) return null;
        Material found = null;
        var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Material>());
        for (int i = 0; i < all.Count; i++)
        {
            var x = all[i]?.TryCast<Material>();
            if (x != null && x.name == name) { found = x; break; }
        }
        Found[name] = found;
        if (found == null) ModLog.InfoOnce("bt-mat-" + name,
            "Borrowed Time: game material '" + name + "' not in memory yet; using the fallback look.");
        return found;
    }

    public static bool Supported(Material m, string what)
    {
        if (m == null) return false;
        var sh = m.shader;
        bool ok = sh != null && sh.isSupported;
        // Add returns true only the first time, so each name logs its shader once.
        if (Checked.Add(what))
            ModLog.Info($"Borrowed Time: material '{what}' shader '{(sh != null ? sh.name : "none")}' supported={ok}.");
        return ok;
    }

    private static void Log(string what, string from)
    {
        // The post-increment lets calls 0 through 5 log, which is six lines.
        if (_logged++ < 6)
        {
            ModLog.Info($"Borrowed Time: {what} drawn with the game's '{from}' ({(from == GlowName ? "MagicGlow" : from == HaloName ? "UniversalUnlit additive" : from == SawbladeName ? "PlantSpell, painted" : from == CoreName || from == RimSwirlName ? "MagicCone energy" : "fallback")}).");
        }
    }

    private static readonly Dictionary<string, Material> Found = new();
    private static readonly Dictionary<string, Texture2D> Textures = new();
    private static readonly HashSet<string> Checked = new();
}
