using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SpellBrigadeHourglassMage.Core;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// The Hourglass Mage model: our .hgm mesh, put on the game's own skinned renderers with their
/// bones and materials.
///
/// The replacement mesh's local bounds are widened a little, so a bigger mesh is not culled as if
/// it were the old one.
/// </summary>
internal static class ModelAssets
{
    public const string MeshFile = "HourglassMage.hgm";
    public const string TextureFile = "HourglassMage.png";

    /// <summary>
    /// _hgm caches a successful read; _failed makes a failed read final, so Load never retries and
    /// logs the error only once per process.
    /// </summary>
    private static HgmMesh? _hgm;
    private static bool _failed;
    /// <summary>
    /// Keyed by the renderer's bone names in slot order. Renderers with the same skeleton share one
    /// mesh, including the bind poses taken from the first of them.
    /// </summary>
    private static readonly Dictionary<string, Mesh> Meshes = new();
    private static readonly Dictionary<string, Material> Materials = new();

    /// <summary>
    /// Puts the given skin on this renderer by whichever route the Rig option selects, falling
    /// back to the Sandglass rig and then to the plain model.
    /// </summary>
    public static void ApplyModel(SkinnedMeshRenderer body, string what, SkinInfo skin)
    {
        var sandglass = skin == Skins.Sandglass;
        // A Sandglass skin skips its own rig unless the option is Own; any other skin
        // always tries its own rig first.
        if (ModConfig.Rig.Value == RigMode.Own || !sandglass)
        {
            if (OwnRig.Attach(body, what, skin))
                return;
        }

        // Only a non-Sandglass skin under Own gets a second try with the Sandglass rig
        // before the plain model.
        if (!sandglass && ModConfig.Rig.Value == RigMode.Own && OwnRig.Attach(body, what, Skins.Sandglass))
            return;

        Apply(body, what);
    }

    public static string Folder => Path.GetDirectoryName(typeof(ModelAssets).Assembly.Location) ?? ".";

    public static bool Load()
    {
        if (_hgm is not null) return true;
        if (_failed) return false;
        try
        {
            var path = Path.Combine(Folder, MeshFile);
            _hgm = HgmMesh.Read(File.ReadAllBytes(path));
            var (min, max) = _hgm.Bounds();
            // Triangles is a flat index list of three entries per triangle.
            ModLog.Info($"Model: {_hgm.VertexCount} vertices, {_hgm.Triangles.Length / 3} triangles, {_hgm.BoneNames.Length} bones, bounds {min}..{max}, front-facing {_hgm.FrontFacingShare():P0}.");
            return true;
        }
        catch (Exception e)
        {
            _failed = true;
            ModLog.Error($"Could not read {MeshFile} next to the mod's DLL ({Folder}): {e.Message}. The Hourglass Mage will look like Eugenie.");
            return false;
        }
    }

    /// <summary>
    /// Gives the renderer the model: our mesh, our texture, Eugenie's bone skeleton and materials.
    /// Returns false (leaving the renderer untouched) if anything is missing; callers pass "what".
    /// </summary>
    public static bool Apply(SkinnedMeshRenderer smr, string what)
    {
        if (!Load()) return false;
        try
        {
            var bones = smr.bones;
            if (bones is null || bones.Length == 0)
            {
                ModLog.Warn($"{what}: the renderer has no bones; left unchanged.");
                return false;
            }

            var names = new string[bones.Length];
            // A null bone still takes its slot as an empty name, so names, the cache key and the
            // remap stay aligned with the renderer's bone indices.
            for (var i = 0; i < bones.Length; i++) names[i] = bones[i] != null ? bones[i].name : "";
            var key = string.Join("|", names);
            if (!Meshes.TryGetValue(key, out var mesh))
            {
                mesh = BuildMesh(smr, names, bones);
                Meshes[key] = mesh;
            }

            var material = MaterialFor(smr, TextureFile);
            // The bounds are read before the mesh swap so that the widening starts from the old
            // bounds.
            var bounds = smr.localBounds;
            smr.sharedMesh = mesh;
            // With no material, for example when the renderer has none, the renderer keeps its
            // current material.
            if (material != null) smr.sharedMaterial = material;
            // Expand adds to the full size, so each side grows by 0.25: a 2-unit-wide box becomes
            // 2.5.
            bounds.Expand(0.5f);
            smr.localBounds = bounds;
            return true;
        }
        catch (Exception e)
        {
            ModLog.Error($"{what}: could not apply the Hourglass Mage model: {e}");
            return false;
        }
    }

    public static Material? MaterialFor(SkinnedMeshRenderer smr, string textureFile = TextureFile)
    {
        var original = smr.sharedMaterial;
        if (original == null) return null;
        // Keyed by material name, so distinct materials that share a name also share one copy.
        var key = original.name + "|" + textureFile;
        if (Materials.TryGetValue(key, out var material)) return material;

        material = new Material(original) { name = "HourglassMage_" + Path.GetFileNameWithoutExtension(textureFile) };
        // The cached copy is neither saved nor removed by Resources.UnloadUnusedAssets, so the
        // cache entry stays usable.
        material.hideFlags = HideFlags.HideAndDontSave;
        var texture = TextureFiles.Texture(textureFile, true, TextureWrapMode.Repeat);
        if (texture != null)
        {
            // Each property is set only where the copied shader declares it; otherwise the copy
            // keeps the original's value.
            if (material.HasProperty(Props.Id("_BaseMap"))) material.SetTexture(Props.Id("_BaseMap"), texture);
            if (material.HasProperty(Props.Id("_DarkColor"))) material.SetTexture(Props.Id("_DarkColor"), texture);
        }
        // A copy is cached even when the texture failed to load, so a missing texture is not
        // retried.
        Materials[key] = material;
        return material;
    }

    private static Mesh BuildMesh(SkinnedMeshRenderer smr, string[] boneNames, Il2CppReferenceArray<Transform> bones)
    {
        ModLog.Step("ModelAssets: BuildMesh");
        // Non-null here because Apply calls Load first.
        var h = _hgm!;
        // The remap is indexed like Weights, with four renderer bone indices per vertex.
        var mesh = MeshFrom(h, h.RemapBones(boneNames), "HourglassMage");
        // Skinning needs one bind pose per renderer bone slot.
        mesh.bindposes = BindPoses(smr, bones);
        mesh.RecalculateBounds();
        ModLog.Info($"Built the Hourglass Mage mesh for a {bones.Length}-bone skeleton (mesh bounds {mesh.bounds}).");
        return mesh;
    }

    /// <summary>
    /// One .hgm part as a Unity mesh: positions, normals, UVs, weights remapped onto the
    /// renderer's bone order, and (optionally) the color the palette supplies. Bind poses are
    /// left to the caller.
    /// </summary>
    public static Mesh MeshFrom(HgmMesh h, int[] remap, string name)
    {
        var count = h.VertexCount;
        var mesh = new Mesh { name = name };
        mesh.hideFlags = HideFlags.HideAndDontSave;
        // 16-bit indices reach only vertex 65535. The format must be set before triangles are
        // assigned, or larger indices are rejected.
        if (count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

        var pos = new Il2CppStructArray<Vector3>(count);
        var nrm = new Il2CppStructArray<Vector3>(count);
        var uv = new Il2CppStructArray<Vector2>(count);
        var bw = new Il2CppStructArray<BoneWeight>(count);
        for (var i = 0; i < count; i++)
        {
            var p = h.Positions[i];
            var n = h.Normals[i];
            pos[i] = new Vector3(p.X, p.Y, p.Z);
            nrm[i] = new Vector3(n.X, n.Y, n.Z);
            // Uvs is flat, with two floats per vertex.
            uv[i] = new Vector2(h.Uvs[i * 2], h.Uvs[i * 2 + 1]);
            // Four influences per vertex: vertex 3 reads entries 12 to 15.
            var src = i * 4;
            bw[i] = new BoneWeight { boneIndex0 = remap[src], weight0 = h.Weights[src], boneIndex1 = remap[src + 1], weight1 = h.Weights[src + 1], boneIndex2 = remap[src + 2], weight2 = h.Weights[src + 2], boneIndex3 = remap[src + 3], weight3 = h.Weights[src + 3] };
        }
        // Vertices go in before triangles, which are checked against the vertex count.
        mesh.vertices = pos;
        mesh.normals = nrm;
        mesh.uv = uv;
        mesh.triangles = h.Triangles;
        mesh.boneWeights = bw;

        var mode = ModConfig.VertexColors.Value;
        if (mode != VertexColorMode.None)
        {
            // Every mode other than None and White gets opaque black.
            var color = mode == VertexColorMode.White ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255);
            var colors = new Il2CppStructArray<Color32>(count);
            for (var i = 0; i < count; i++) colors[i] = color;
            mesh.colors32 = colors;
        }
        return mesh;
    }

    /// <summary>Donor bind poses when the count matches, otherwise the inverse rest pose.</summary>
    private static Il2CppStructArray<Matrix4x4> BindPoses(SkinnedMeshRenderer smr, Il2CppReferenceArray<Transform> bones)
    {
        try
        {
            // The renderer's own bind poses are preferred.
            var donor = smr.sharedMesh != null ? smr.sharedMesh.bindposes : null;
            // Bind poses are matched by bone slot, so a donor with a different count cannot be
            // used.
            if (donor != null && donor.Length == bones.Length) return donor;
            ModLog.Warn($"Donor bind poses unusable ({(donor == null ? "null" : donor.Length.ToString())} for {bones.Length} bones); deriving them from the skeleton.");
        }
        catch (Exception e)
        {
            ModLog.Warn($"Donor bind poses unreadable ({e.Message}); deriving them from the skeleton.");
        }

        // The derived pose is the skeleton's pose at build time, whatever animation frame that is.
        // A null bone gets identity so that later slots keep their index.
        var root = smr.transform.localToWorldMatrix;
        var posesByHand = new Il2CppStructArray<Matrix4x4>(bones.Length);
        for (var i = 0; i < bones.Length; i++)
            posesByHand[i] = bones[i] != null ? bones[i].worldToLocalMatrix * root : Matrix4x4.identity;
        return posesByHand;
    }

    /// <summary>
    /// The body's SkinnedMeshRenderer on one of the game's rigs: the one with the most bones, at
    /// least 30. Null when there is none.
    /// </summary>
    public static SkinnedMeshRenderer? FindBody(GameObject root)
    {
        SkinnedMeshRenderer? best = null;
        var renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (var r in renderers)
        {
            if (r == null) continue;
            var bones = r.bones;
            // Renderers with fewer than 30 bones are never chosen. On a tie the first one found
            // wins, and inactive children are included.
            if (bones is null || bones.Length < 30) continue;
            if (best == null || bones.Length > best.bones.Length) best = r;
        }
        return best;
    }
}
