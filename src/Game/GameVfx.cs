using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpellBrigadeHourglassMage.Game {
    /// <summary>
    /// The effects borrowed from Spell Brigade: its own magic-circle rune/edge glow materials and its soft-light / soft-outline
    /// textures, plus other materials and meshes looked up by name. The searches are throttled, and the helpers return null
    /// while the game's assets aren't in memory, so callers keep their own visuals then.
    /// </summary>
    internal static class GameVfx {
        public static bool Available => Search() && (_runeTemplate != null);

        public const string GlowShader = "Shader Graphs/MagicGlow";

        static bool _searched;
        static Material? _runeTemplate;
        static Material? _edgeTemplate;
        static Material? _fallbackTemplate;
        static readonly Dictionary<string, Texture2D> Textures = new(StringComparer.Ordinal);
        static readonly string[] WantedTextures = { "ps_circle_innerfade_light", "MagicCircleEdge", "ps_circle_soft_outline", "ps_circle_soft" };
        static readonly Dictionary<string, Material?> FoundMaterials = new(StringComparer.Ordinal);
        static readonly Dictionary<string, Mesh?> FoundMeshes = new(StringComparer.Ordinal);
        static readonly Dictionary<string, float> NextLook = new(StringComparer.Ordinal);
        static float _nextTry;

        static bool Search() {
            // Once a rune template is held, the search never runs again. Until then, each call
            // asks Searches.Allow first and returns false when refused.
            if (_searched && _runeTemplate != null) return true;
            if (!Searches.Allow("gamevfx")) return false;
            _searched = true; _nextTry = Time.realtimeSinceStartup + 10f;
            try {
                ModLog.Step("GameVfx: searching the game's materials");
                var mats = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Material>());
                foreach (var o in mats) {
                    var m = o.TryCast<Material>();
                    if (m == null || m.shader == null || m.shader.name != GlowShader) continue;
                    string n = m.name ?? "";
                    if (_runeTemplate == null && n.StartsWith("magiccircle_rune", StringComparison.OrdinalIgnoreCase)) _runeTemplate = m;
                    if (_edgeTemplate == null && n.StartsWith("magiccircle_edge", StringComparison.OrdinalIgnoreCase)) _edgeTemplate = m;
                    // The first MagicGlow material seen before any rune match is kept. It becomes
                    // the rune template only if no "magiccircle_rune*" material turns up.
                    if (_runeTemplate == null && _fallbackTemplate == null) _fallbackTemplate = m;   // any Shader Graphs/MagicGlow material
                }
                // The edge template falls back to the rune template, which may itself be the
                // fallback, so both are null or both are set.
                _runeTemplate ??= _fallbackTemplate;
                _edgeTemplate ??= _runeTemplate;

                var texs = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Texture2D>());
                foreach (var o in texs) {
                    var t = o.TryCast<Texture2D>();
                    if (t == null) continue;
                    foreach (var want in WantedTextures)
                        if (t.name == want && !Textures.ContainsKey(want)) Textures[want] = t;
                }
                ModLog.Info(_runeTemplate != null
                    ? $"Game VFX found: shader '{GlowShader}' via '{_runeTemplate.name}' / '{_edgeTemplate!.name}', textures {string.Join(", ", Textures.Keys)}."
                    : $"Game VFX not found yet (no material with '{GlowShader}' in memory); the dial uses the fallback look for now.");
            } catch (Exception e) { ModLog.Error("GameVfx search failed: " + e.Message); }
            return _runeTemplate != null;
        }

        /// <summary>A game soft/glow texture by name, or null if it isn't loaded (yet).</summary>
        public static Texture2D? Texture(string name) { Search(); return Textures.TryGetValue(name, out var t) ? t : null; }

        /// <summary>
        /// A copy of the game's magic-circle rune (or edge) material; the mask, if given, feeds both its diffuse and its emission slot.
        /// <paramref name="glow"/> is the emitted (HDR-able) color; <paramref name="tint"/> the surface color (alpha = strength).
        /// Rendered in the given queue. Null when the game's template isn't available.
        /// </summary>
        public static Material? Glow(string name, Texture? mask, Color tint, Color glow, int queue, bool edge = false) {
            // Glow never starts the search itself, so it returns null until Available or Texture
            // has run a successful search.
            var tpl = edge ? _edgeTemplate : _runeTemplate;
            if (tpl == null) return null;
            var m = new Material(tpl) { name = "HourglassMage_" + name };
            m.hideFlags = HideFlags.HideAndDontSave;
            if (mask != null) {
                if (m.HasProperty(Props.Id("_diffuse")))  m.SetTexture(Props.Id("_diffuse"), mask);
                if (m.HasProperty(Props.Id("_Emmision"))) m.SetTexture(Props.Id("_Emmision"), mask);
            }
            SetGlow(m, tint, glow, 1f);
            m.renderQueue = queue;
            return m;
        }

        /// <summary>
        /// A game material of the given shader whose name starts with <paramref name="prefix"/>, cached once found.
        /// Null when nothing of that kind is in memory (yet) - callers keep their own visuals then.
        /// </summary>
        public static Material? FindMaterial(string shader, string prefix) {
            string key = shader + "|" + prefix;
            // A cached null counts as a miss, so a failed lookup is tried again whenever
            // Searches.Allow permits.
            if (FoundMaterials.TryGetValue(key, out var cached) && cached != null) return cached;
            if (!Searches.Allow("mat|" + key)) return null;
            Material? found = null;
            try {
                var all = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Material>());
                foreach (var o in all) {
                    var m = o.TryCast<Material>();
                    if (m == null || m.shader == null || m.shader.name != shader) continue;
                    if ((m.name ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { found = m; break; }
                }
            } catch (Exception e) { ModLog.WarnOnce("gamevfx-mat-" + key, $"GameVfx: material search for '{shader}' failed ({e.Message})."); }
            // A miss is stored as null so the key exists, but the check above still retries it.
            FoundMaterials[key] = found;
            ModLog.Info(found != null ? $"Game VFX: '{shader}' material '{found.name}' found." : $"Game VFX: no '{shader}' material named '{prefix}*' in memory yet.");
            return found;
        }

        /// <summary>A game mesh by exact name, or null when it isn't in memory yet.</summary>
        public static Mesh? FindMesh(string name) {
            // Same rule as materials: only a found mesh short-circuits; a stored null is searched
            // again.
            if (FoundMeshes.TryGetValue(name, out var m) && m != null) return m;
            if (!Searches.Allow("mesh|" + name)) return null;
            Mesh? found = null;
            try {
                var all = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Mesh>());
                foreach (var o in all) {
                    var mesh = o.TryCast<Mesh>();
                    if (mesh != null && mesh.name == name) { found = mesh; break; }
                }
            } catch (Exception e) { ModLog.WarnOnce("gamevfx-mesh-" + name, $"GameVfx: mesh search for '{name}' failed ({e.Message})."); }
            FoundMeshes[name] = found;
            ModLog.Info(found != null ? $"Game VFX: mesh '{name}' found ({found.vertexCount} vertices)." : "Game VFX: no mesh '" + name + "' in memory yet.");
            return found;
        }

        /// <summary>A game texture by exact name, or null when it isn't in memory (yet).</summary>
        public static Texture2D? FindTexture(string name) {
            // Texture also runs the general search, and a hit below is stored in the shared
            // Textures map so later Texture calls find it.
            var t = Texture(name); if (t != null) return t;
            if (!Searches.Allow("tex|" + name)) return null;
            try {
                var all = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Texture2D>());
                foreach (var o in all) { var tex = o.TryCast<Texture2D>(); if (tex != null && tex.name == name) { return Textures[name] = tex; } }
            } catch (Exception e) { ModLog.WarnOnce("gamevfx-tex-" + name, $"GameVfx: texture search for '{name}' failed ({e.Message})."); }
            return null;
        }

        /// <summary>Updates a <see cref="Glow"/> material's tint / color / strength (fading it in or out with alpha).</summary>
        public static void SetGlow(Material m, Color tint, Color glow, float alpha) {
            // SetGlow does nothing for a null material, so callers may pass a Glow result that
            // came back null.
            if (m == null) return;
            // Tint alpha and the emitted color both scale with alpha. For example, glow (2, 1, 0)
            // at alpha 0.5 gives emission (1, 0.5, 0, 0.5).
            alpha = Mathf.Clamp01(alpha);
            if (m.HasProperty(Props.Id("_Color")))         m.SetColor(Props.Id("_Color"), new Color(tint.r, tint.g, tint.b, tint.a * alpha));
            if (m.HasProperty(Props.Id("_BaseColor")))     m.SetColor(Props.Id("_BaseColor"), new Color(tint.r, tint.g, tint.b, tint.a * alpha));
            if (m.HasProperty(Props.Id("_EmmisionColor"))) m.SetColor(Props.Id("_EmmisionColor"), new Color(glow.r * alpha, glow.g * alpha, glow.b * alpha, alpha));
            if (m.HasProperty(Props.Id("_alpha")))         m.SetFloat(Props.Id("_alpha"), alpha);
        }
    }
}
