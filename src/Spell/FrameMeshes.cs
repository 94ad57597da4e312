using System;
using System.Collections.Generic;
using System.IO;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// The disc's frame meshes (watch casing and metal cog): loaded from .hgm files in the mod's texture folder when they are there, else null;
/// CodeWatch builds a fallback casing in code. With the sawblade frame material the uvs are laid out by Shapes.GearUv, else a .hgm's own
/// uvs are kept.
/// </summary>
internal static class FrameMeshes
{
    public const string WatchName = "BorrowedTimeWatch";
    public const string CogName = "BorrowedTimeCog";
    // The disc radius the numerals and marks use, so a frame and the numerals' disc never disagree.
    public const float WatchFace = 0.78f;
    public const float CogHole = 0.72f;

    private static readonly Dictionary<string, Mesh> Meshes = new();
    private static readonly Dictionary<string, Material> Mats = new();
    private static readonly Dictionary<string, float> FaceZs = new();

    /// <summary>The frame's lowest vertex z near the centre (the numerals' spokes stop short of it).</summary>
    public static float FaceZ(string name) => Get(name) != null && FaceZs.TryGetValue(name, out float z) ? z : 0f;

    public static Mesh Get(string name)
    {
        // A missing or unreadable file is cached as null too, so the disk is checked only once per
        // name.
        if (Meshes.TryGetValue(name, out var m)) return m;
        Mesh mesh = null;
        string path = Path.Combine(TextureFiles.Folder, name + ".hgm");
        if (File.Exists(path))
        {
            try { mesh = Build(name, HgmMesh.Read(File.ReadAllBytes(path)), name == WatchName); ModLog.Info($"Borrowed Time: frame {name}.hgm loaded ({mesh.vertexCount} vertices)."); }
            catch (Exception e) { ModLog.Error($"Borrowed Time: {name}.hgm could not be loaded ({e.Message}); using the code-built frame."); }
        }
        // After a failed build, mesh is still null, so the failure is cached and the code-built
        // frame is used from then on.
        Meshes[name] = mesh;
        return mesh;
    }

    private static Mesh Build(string name, HgmMesh h, bool watch)
    {
        (var lo, var hi) = h.Bounds();
        // The radius is half the width, and scale makes it 1. For the watch, the centre sits r
        // above the lowest point, so anything above the disc stays above it.
        float r = (hi.X - lo.X) / 2f;
        if (!watch) r = Math.Max(r, (hi.Y - lo.Y) / 2f);
        // For example, watch bounds of x −2..2 and y −2..3 give r = 2, cy = 0 and scale 0.5, so
        // the top ends at y = 1.5. A cog takes the larger half-extent and centres on its box.
        float cx = (lo.X + hi.X) / 2f, cy = watch ? lo.Y + r : (lo.Y + hi.Y) / 2f, cz = (lo.Z + hi.Z) / 2f;
        // Flat bounds (r = 0) leave the positions unscaled.
        float scale = r > 0 ? 1f / r : 1f;
        int n = h.VertexCount;
        var v = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n);
        var nm = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n);
        var uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(n);
        // The scaled positions as a flat array, for the gear uv layout below.
        var raw = new float[n * 3];
        float faceZ = 0f;
        for (int i = 0; i < n; i++)
        {
            float x = (h.Positions[i].X - cx) * scale, y = (h.Positions[i].Y - cy) * scale, z = (h.Positions[i].Z - cz) * scale;
            v[i] = new Vector3(x, y, z);
            raw[i * 3] = x; raw[i * 3 + 1] = y; raw[i * 3 + 2] = z;
            // 0.36 is 0.6², the vertices within radius 0.6 of the axis. Since faceZ starts at 0,
            // it is never above 0.
            if (x * x + y * y < 0.36f) faceZ = Math.Min(faceZ, z);
            // Normals are copied unscaled, because a uniform scale keeps their direction.
            nm[i] = new Vector3(h.Normals[i].X, h.Normals[i].Y, h.Normals[i].Z);
            uv[i] = new Vector2(h.Uvs[i * 2], h.Uvs[i * 2 + 1]);
        }
        FaceZs[name] = faceZ;
        var mesh = MeshBuild.New("HourglassMage_" + name);
        // The default 16-bit index format stops at 65535 vertices. It must be switched before the
        // triangles are assigned.
        if (n > 65535) mesh.indexFormat = Rendering.IndexFormat.UInt32;
        mesh.vertices = v;
        mesh.normals = nm;
        // With the sawblade frame material the uvs are laid out around the disc's hole.
        bool wind = SpellConfig.FrameMaterial.Value == FrameMaterialMode.Sawblade;
        if (wind)
        {
            // The uv layout is centred on the watch face radius or the cog hole radius.
            float[] wuv = Shapes.GearUv(raw, watch ? WatchFace : CogHole);
            for (int i = 0; i < n; i++) uv[i] = new Vector2(wuv[i * 2], wuv[i * 2 + 1]);
        }
        mesh.uv = uv;
        // Assigned after the vertices, since Unity checks triangle indices against the vertex
        // count.
        mesh.triangles = h.Triangles;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// The frame's material: the mod's sawblade material; when its shader is the PlantSpell one, the frame-material setting is Meshy
    /// mode and the frame mesh is there, it gets the frame's own textures, an emission colour (black for the cog, gold for the watch) and a
    /// flat normal map.
    /// </summary>
    public static Material Material(string name)
    {
        // A cached material Unity has destroyed compares equal to null and is rebuilt.
        if (Mats.TryGetValue(name, out var cached) && cached != null) return cached;
        var m = SpellMaterials.Sawblade("Frame_" + name, 2000);
        bool sawblade = m != null && m.shader != null && m.shader.name.Contains("PlantSpell");
        if (m != null && sawblade && SpellConfig.FrameMaterial.Value == FrameMaterialMode.Meshy && Get(name) != null)
        {
            // The frame's own images: an albedo and an emission texture from the mod's folder.
            var synth = TextureFiles.Texture(name + ".png", true, TextureWrapMode.Repeat);
            var emi = TextureFiles.Texture(name + "_em.png", true, TextureWrapMode.Repeat);
            if (synth != null && m.HasProperty(Props.Id("_Texture2D"))) m.SetTexture(Props.Id("_Texture2D"), synth);
            if (emi != null && m.HasProperty(Props.Id("_EmmisionTexture"))) m.SetTexture(Props.Id("_EmmisionTexture"), emi);
            // The watch glows HDR gold. The cog's black means no emission.
            var color = name == CogName ? Color.black : new Color(3.5f, 2.5f, 0f, 1f);
            // Both spellings are set, since either property may exist on the shader.
            if (m.HasProperty(Props.Id("_EmmisionColor"))) m.SetColor(Props.Id("_EmmisionColor"), color);
            if (m.HasProperty(Props.Id("_EmissionColor"))) m.SetColor(Props.Id("_EmissionColor"), color);
            // A flat tangent-space normal.
            if (m.HasProperty(Props.Id("_Normal"))) m.SetTexture(Props.Id("_Normal"), FlatNormal());
            // The cog's edge is black.
            if (name == CogName && m.HasProperty(Props.Id("_EdgeColor"))) m.SetColor(Props.Id("_EdgeColor"), Color.black);
        }
        // Any other material is rebuilt on every call.
        if (sawblade) Mats[name] = m;   // only a PlantSpell material is kept
        return m;
    }

    // A small flat normal map, made once.
    private static Texture2D _flatNormal;
    private static Texture2D FlatNormal()
    {
        if (_flatNormal != null) return _flatNormal;
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "HourglassMage_FlatNormal" };
        t.hideFlags = HideFlags.HideAndDontSave;
        var px = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(16);
        // (128, 128, 255) decodes to roughly (0, 0, 1), a normal pointing straight out of the
        // surface.
        var flat = new Color32(128, 128, 255, 255);
        for (int i = 0; i < 16; i++) px[i] = flat;
        t.SetPixels32(px);
        // No mipmaps are regenerated, and the pixels stay readable.
        t.Apply(false);
        return _flatNormal = t;
    }

    // Fallback procedural tube: annulus radius 1 (outer) / 0.88 (inner), half depth 0.12.
    public static List<(Solids.Mesh m, float r1, float r0)> CodeWatch()
    {
        var cap = new List<(Solids.Mesh, float, float)> { (Solids.Tube(1f, 0.88f, 0.12f, 64), 0.88f, 1f) };
        // Chain loop: a bar across the top edge with a small clasp above it.
        var bar = Solids.Bar(0.16f, 1f, 1.14f, 0.108f);
        cap.Add((bar, 1f, 1.14f));
        var clasp = Solids.Tube(0.08f, 0.045f, 0.072f, 20);
        // The clasp sits at y = 1.21 with outer radius 0.08, so it spans 1.13..1.29, the pair
        // recorded with it.
        Offset(clasp, 0f, 1.21f); cap.Add((clasp, 1.13f, 1.29f));
        // Lug studs at the cardinal points.
        for (int i = 0; i < 4; i++)
        {
            float a = i * MathF.PI / 2f;
            var stud = Solids.Disc(0.045f, 0.15f, 10);
            // 0.94 is midway across the 0.88..1 ring. At a = 0 the stud is at the top, (0, 0.94),
            // and each later one steps a quarter turn clockwise.
            Offset(stud, Mathf.Sin(a) * 0.94f, Mathf.Cos(a) * 0.94f); cap.Add((stud, 0.88f, 1f));
        }
        return cap;
    }

    /// <summary>Moves a code-built mesh's positions by dx, dy.</summary>
    public static void Offset(Solids.Mesh m, float dx, float dy)
    {
        // Pos holds x, y, z triples, and z is left unchanged.
        for (int i = 0; i < m.Pos.Count; i += 3)
        {
            m.Pos[i] += dx;
            m.Pos[i + 1] += dy;
        }
    }
}
