/*
 * Builds a character body from a skin's own animation and mesh files and puts it in place of a
 * donor skinned renderer. Load reads and caches each skin's files, and optional hands, flame and
 * bird files fail on their own without losing the body. Attach builds a bone hierarchy from the
 * rest poses and skins a mesh that BuildMesh makes once per skin. It then hangs the optional parts
 * at the head bone, disables the donor and adds a HourglassAnimator. SkinOf reads the skin back
 * from the body object's name, and Unity meshes are cached per skin and per flame frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SpellBrigadeHourglassMage.Core;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

internal static class OwnRig
{
    /// <summary>
    /// SkinOf reads the skin key from a child named BodyName, a dot, then the key; Attach writes
    /// that form for every skin but Sandglass.
    /// </summary>
    public const string ModelName = "HourglassModel";
    public const string BodyName = "HourglassBody";
    public const string HandsName = "ClockHands";
    public const string HourHandName = "HandHour";
    public const string MinuteHandName = "HandMinute";
    public const string PartsName = "HeadParts";
    public const string FlameName = "Flame";
    public const string FlameOuterName = "FlameOuter";
    public const string FlameInnerName = "FlameInner";
    public const string EmbersName = "Embers";
    public const string FlameLightName = "FlameLight";
    public const string BirdName = "CuckooBird";

    /// <summary>
    /// Keyed by SkinId. It also stores null for a skin whose base files failed, and Load returns
    /// that null on later calls instead of reading the files again.
    /// </summary>
    private static readonly Dictionary<int, SkinModel> Models = new();
    /// <summary>
    /// One slot per flame frame; FlameFrameMesh indexes it directly, so a frame outside 0..7
    /// throws.
    /// </summary>
    private static readonly UnityEngine.Mesh?[] FrameMeshes = new UnityEngine.Mesh?[8];

    /// <summary>
    /// Loads the Sandglass skin on first use. This is null when that skin's base files could not be
    /// read.
    /// </summary>
    public static Core.HgaFile? Anim => Load(Core.Skins.Sandglass)?.Hga;

    public static SkinModel? Load(Core.SkinInfo skin)
    {
        // TryGetValue also succeeds for a cached null, so a failed skin returns null here.
        if (Models.TryGetValue(skin.SkinId, out var cached)) return cached;
        SkinModel? sm = null;
        try
        {
            // Both base files must read and parse, or the outer catch discards the model and the
            // skin is cached as null.
            sm = new SkinModel
            {
                Info = skin,
                Hga = Core.HgaFile.Read(File.ReadAllBytes(Path.Combine(TextureFiles.Folder, skin.AnimFile))),
                Hgm = Core.HgmMesh.Read(File.ReadAllBytes(Path.Combine(TextureFiles.Folder, skin.MeshFile))),
            };
            ModLog.Info($"Own rig {skin.Key}: {sm.Hga.BoneCount} bones, clips {string.Join(", ", sm.Hga.Clips.Keys)}; mesh {sm.Hgm.VertexCount} vertices.");
            // The hands need both files. Their own try means a failure only drops the hands and
            // keeps the body.
            if (skin.HandsMesh is not null && skin.HandsLayout is not null)
            {
                try
                {
                    sm.Hands = Core.HgmMesh.Read(File.ReadAllBytes(Path.Combine(TextureFiles.Folder, skin.HandsMesh)));
                    // A null parse result is turned into an exception so the same catch handles
                    // it.
                    sm.Layout = Core.ClockHandsLayout.Parse(File.ReadAllText(Path.Combine(TextureFiles.Folder, skin.HandsLayout)))
                        ?? throw new InvalidDataException(skin.HandsLayout + " is not valid");
                }
                catch (Exception ex)
                {
                    // Hands may already be set when the layout then fails, so both are cleared
                    // together.
                    sm.Hands = null;
                    sm.Layout = null;
                    ModLog.Warn($"{skin.Key}: clock hands not loaded ({ex.Message}); the face stays blank.");
                }
            }
            if (skin.FlameLayout is not null)
            {
                try
                {
                    // On failure Flame stays unassigned. Attach adds a flame only when Flame is
                    // non-null.
                    sm.Flame = Core.FlameLayout.Parse(File.ReadAllText(Path.Combine(TextureFiles.Folder, skin.FlameLayout)));
                }
                catch (Exception ex)
                {
                    ModLog.Warn($"{skin.Key}: flame layout not loaded ({ex.Message}); no flame.");
                }
            }
            if (skin.BirdMesh is not null && skin.BirdLayout is not null)
            {
                try
                {
                    sm.Bird = Core.HgmMesh.Read(File.ReadAllBytes(Path.Combine(TextureFiles.Folder, skin.BirdMesh)));
                    sm.BirdAt = Core.BirdLayout.Parse(File.ReadAllText(Path.Combine(TextureFiles.Folder, skin.BirdLayout)));
                    // A bird with no layout has no place to stand, so its mesh is dropped too.
                    if (sm.BirdAt is null) sm.Bird = null;
                }
                catch (Exception ex)
                {
                    sm.Bird = null;
                    ModLog.Warn($"{skin.Key}: bird not loaded ({ex.Message}).");
                }
            }
        }
        catch (Exception e)
        {
            sm = null;
            ModLog.Error($"Own rig files of {skin.Key} ({skin.AnimFile}, {skin.MeshFile}) could not be read: {e.Message}.");
        }
        // Stored even when null, so a failed skin is only tried and logged once.
        Models[skin.SkinId] = sm;
        return sm;
    }

    /// <summary>
    /// Runs once per skin model, and later calls return sm.Mesh. The bone names go to RemapBones in
    /// the animation's order, and Attach fills the renderer's bone array in that same order. This
    /// keeps bind pose j and bone j the same bone.
    /// </summary>
    private static UnityEngine.Mesh BuildMesh(SkinModel sm)
    {
        if (sm.Mesh != null) return sm.Mesh;
        var mesh = sm.Hgm;
        var anim = sm.Hga;
        ModLog.Step("OwnRig: BuildMesh " + sm.Info.Key);
        var names = new string[anim.BoneCount];
        for (var i = 0; i < names.Length; i++) names[i] = anim.Bones[i].Name;
        var m = ModelAssets.MeshFrom(mesh, mesh.RemapBones(names), "HourglassMage_" + sm.Info.Key);
        var bindposes = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Matrix4x4>(anim.BoneCount);
        for (var j = 0; j < anim.BoneCount; j++)
        {
            // Bindpose holds 16 floats in row-major order. Index r*4+col goes to row r, column
            // col; for example, index 7 lands in row 1, column 3, which is the y translation.
            var c = anim.Bones[j].Bindpose;
            var mat = new Matrix4x4();
            for (var r = 0; r < 4; r++)
                for (var col = 0; col < 4; col++)
                    mat[r, col] = c[r * 4 + col];
            bindposes[j] = mat;
        }
        m.bindposes = bindposes;
        m.RecalculateBounds();
        return sm.Mesh = m;
    }

    public static Core.SkinInfo SkinOf(Transform model)
    {
        // A child named "HourglassBody.X" gives the key "X". The Sandglass body has no suffix, and
        // unknown keys also fall through to Sandglass.
        for (var i = 0; i < model.childCount; i++)
        {
            var name = model.GetChild(i).name;
            if (!name.StartsWith(BodyName + ".", StringComparison.Ordinal)) continue;
            var key = name.Substring(BodyName.Length + 1);
            foreach (var skin in Core.Skins.All)
                if (skin.Key == key) return skin;
        }
        return Core.Skins.Sandglass;
    }

    public static Animator? FindAnimatorAbove(Transform t) =>
        Core.TreeWalk.Above(t, x => x.parent, x => x.GetComponent<Animator>());

    public static HourglassAnimator? FindAnimatorBelow(Transform root)
    {
        // The component is found by its Il2Cpp type and cast back to the managed
        // HourglassAnimator.
        var t = Il2CppInterop.Runtime.Il2CppType.Of<HourglassAnimator>();
        return Core.TreeWalk.Below(root, x => x.childCount, (x, i) => x.GetChild(i),
            x => x.GetComponent(t)?.TryCast<HourglassAnimator>());
    }

    public static bool Attach(SkinnedMeshRenderer donor, string what, Core.SkinInfo skin)
    {
        var sm = Load(skin);
        // A skin whose files failed leaves the donor as it is.
        if (sm is null) return false;
        try
        {
            var anim = sm.Hga;
            var parent = donor.transform.parent;
            var animator = FindAnimatorAbove(donor.transform);
            // This check runs before anything is created, so on this path the donor stays visible
            // and untouched.
            if (animator == null)
            {
                ModLog.Warn($"{what}: no Animator above the body; using Eugenie's skeleton instead.");
                return false;
            }
            ModLog.Step($"OwnRig: Attach {what} ({skin.Key})");
            // The model takes the donor's place under the same parent, and its scale is multiplied
            // by ModelScale. A donor scale of 1 with ModelScale 0.8 gives 0.8.
            var model = new GameObject(ModelName) { layer = donor.gameObject.layer };
            model.transform.SetParent(parent, false);
            model.transform.localPosition = donor.transform.localPosition;
            model.transform.localRotation = donor.transform.localRotation;
            model.transform.localScale = donor.transform.localScale * skin.ModelScale;

            var bones = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>(anim.BoneCount);
            // Bones are created in file order, and a bone's parent is looked up in bones. So the
            // file must list each parent before its children. A negative parent hangs the bone
            // under the model.
            for (var i = 0; i < anim.BoneCount; i++)
            {
                var b = anim.Bones[i];
                var go = new GameObject(b.Name) { layer = model.layer };
                go.transform.SetParent(b.Parent < 0 ? model.transform : bones[b.Parent], false);
                go.transform.localPosition = new Vector3(b.Rest.Pos.X, b.Rest.Pos.Y, b.Rest.Pos.Z);
                go.transform.localRotation = new Quaternion(b.Rest.Rot.X, b.Rest.Rot.Y, b.Rest.Rot.Z, b.Rest.Rot.W);
                bones[i] = go.transform;
            }

            // The key suffix is what SkinOf parses back later.
            var bodyGo = new GameObject(ReferenceEquals(skin, Core.Skins.Sandglass) ? BodyName : BodyName + "." + skin.Key) { layer = model.layer };
            bodyGo.transform.SetParent(model.transform, false);
            var smr = bodyGo.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = BuildMesh(sm);
            // With no material found, the renderer keeps its default.
            var mat = ModelAssets.MaterialFor(donor, skin.TextureFile);
            if (mat != null) smr.sharedMaterial = mat;
            smr.bones = bones;
            smr.rootBone = model.transform;
            smr.shadowCastingMode = donor.shadowCastingMode;
            smr.receiveShadows = donor.receiveShadows;
            // Expand grows the size by 0.8, which is 0.4 on each side. This keeps animated poses
            // inside the culling box, because the box is not updated offscreen.
            var bounds = smr.sharedMesh.bounds;
            bounds.Expand(0.8f);
            smr.localBounds = bounds;
            smr.updateWhenOffscreen = false;

            // Each optional part is added only if Load read its files.
            if (sm.Hands is not null && sm.Layout is not null) AttachHands(sm, bones, donor, model.layer);
            if (sm.Flame is not null) AttachFlame(sm, bones, model.layer);
            if (sm.Bird is not null && sm.BirdAt is not null) AttachBird(sm, bones, donor, model.layer);

            // The donor is hidden only after every step above has worked. An exception earlier
            // leaves it enabled.
            donor.enabled = false;
            // The HourglassAnimator sits on the same object as the Animator, so FindAnimatorBelow
            // can find it from a root above.
            animator.gameObject.AddComponent<HourglassAnimator>();
            return true;
        }
        catch (Exception e)
        {
            ModLog.Error($"{what}: own rig failed ({e}); using Eugenie's skeleton instead.");
            return false;
        }
    }

    /// <summary>Two thin white plates in the face, driven through their bind poses by the animator.</summary>
    private static void AttachHands(SkinModel sm, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> bones,
        SkinnedMeshRenderer donor, int layer)
    {
        // A rig without a "Head" bone gets no hands.
        var head = sm.Hga.IndexOf("Head");
        if (head < 0) return;
        var mat = ModelAssets.MaterialFor(donor, sm.Info.HandsTexture);
        var layout = sm.Layout!;
        var pivot = new Vector3(layout.Pivot[0], layout.Pivot[1], layout.Pivot[2]);
        // Built once per skin model. The vertices are shifted so the pivot is the origin, and the
        // object is then placed at the pivot, so rotating it swings the hand about that point.
        sm.HourMesh ??= HandMesh(sm.Hands!, HourHandName, pivot);
        sm.MinuteMesh ??= HandMesh(sm.Hands!, MinuteHandName, pivot);

        // The group takes the head's model-to-bone offset, so layout coordinates in model space
        // land where they should under the head bone.
        var bone = sm.Hga.ModelToBone(head);
        var parts = new GameObject(HandsName) { layer = layer };
        parts.transform.SetParent(bones[head], false);
        parts.transform.localPosition = new Vector3(bone.Pos.X, bone.Pos.Y, bone.Pos.Z);
        parts.transform.localRotation = new Quaternion(bone.Rot.X, bone.Rot.Y, bone.Rot.Z, bone.Rot.W);
        foreach (var (name, mesh) in new[] { (HourHandName, sm.HourMesh), (MinuteHandName, sm.MinuteMesh) })
        {
            // A group missing from the mesh file gives a null mesh, and that hand is skipped.
            if (mesh == null) continue;
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parts.transform, false);
            go.transform.localPosition = pivot;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            if (mat != null) r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = donor.receiveShadows;
        }
    }

    /// <summary>A group at the head bone, in the head's model space.</summary>
    private static Transform HeadSpace(SkinModel sm, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> bones, string name, int layer)
    {
        // Callers check for "Head" first, because an index of -1 would make bones[head] fail. Each
        // call makes a new group, so a skin with both flame and bird gets two groups named
        // HeadParts.
        var head = sm.Hga.IndexOf("Head");
        var bone = sm.Hga.ModelToBone(head);
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(bones[head], false);
        go.transform.localPosition = new Vector3(bone.Pos.X, bone.Pos.Y, bone.Pos.Z);
        go.transform.localRotation = new Quaternion(bone.Rot.X, bone.Rot.Y, bone.Rot.Z, bone.Rot.W);
        return go.transform;
    }

    /// <summary>The flame cards (FlameOuter + FlameInner), the embers and the flame's light.</summary>
    private static void AttachFlame(SkinModel sm, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> bones, int layer)
    {
        if (sm.Hga.IndexOf("Head") < 0) return;
        var flame = sm.Flame!;
        var space = HeadSpace(sm, bones, PartsName, layer);
        var go = new GameObject(FlameName) { layer = layer };
        go.transform.SetParent(space, false);
        go.transform.localPosition = new Vector3(flame.Pivot[0], flame.Pivot[1], flame.Pivot[2]);
        // Each set has three cards turned 0, 60 and 120 degrees about Y. Sizes are fractions of
        // flame.Height; with a height of 0.5, an outer card is 0.3 wide and 0.5 tall.
        foreach (var (name, wide, tall) in new[] { (FlameOuterName, 0.6f, 1.0f), (FlameInnerName, 0.34f, 0.62f) })
            for (var k = 0; k < 3; k++)
            {
                var card = new GameObject(name) { layer = layer };
                card.transform.SetParent(go.transform, false);
                card.transform.localRotation = Quaternion.Euler(0f, 60f * k, 0f);
                card.transform.localScale = new Vector3(flame.Height * wide, flame.Height * tall, 1f);
                // Every card starts on frame 0, and the transform's scale sizes the unit quad. No
                // material is assigned here.
                card.AddComponent<MeshFilter>().sharedMesh = FlameFrameMesh(0);
                var rend = card.AddComponent<MeshRenderer>();
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }
        var embers = Fx.Sand(go.transform, EmbersName, 0.015f, 4f, -0.12f, 0.022f, new Color(1f, 0.55f, 0.15f, 0.9f),
            ParticleSystemShapeType.Sphere, 1.1f, 0.06f);
        embers.gameObject.layer = layer;
        // Hierarchy scaling makes the embers follow the model's scale, including ModelScale.
        embers.main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        embers.transform.localPosition = new Vector3(0f, flame.Height * 0.5f, 0f);
        var lightGo = new GameObject(FlameLightName) { layer = layer };
        lightGo.transform.SetParent(go.transform, false);
        lightGo.transform.localPosition = new Vector3(0f, flame.Height * 0.35f, 0f);
        var lightComp = lightGo.AddComponent<Light>();
        lightComp.type = LightType.Point;
        lightComp.shadows = LightShadows.None;
        lightComp.color = new Color(1f, 0.62f, 0.3f, 1f);
        // With zero intensity and a tiny range, the light gives no visible light as created.
        lightComp.intensity = 0f;
        lightComp.range = 0.01f;
    }

    /// <summary>One frame of the flame sheet as a quad, made once per frame and kept.</summary>
    public static UnityEngine.Mesh FlameFrameMesh(int frame)
    {
        var cached = FrameMeshes[frame];
        if (cached != null) return cached;
        // Each frame covers a quarter of the sheet's width and half its height, a 4 by 2 grid that
        // matches the eight cache slots. An offset of (0.25, 0.5) gives u from 0.25 to 0.5 and v
        // from 0.5 to 1.
        var (u0, v0) = Core.FlameMotion.FrameOffset(frame);
        var u1 = u0 + 0.25f;
        var v1 = v0 + 0.5f;
        var mesh = new UnityEngine.Mesh { name = "HourglassMage_FlameCard" + frame }; // the quad's height comes from the Transform, not from the mesh
        // The mesh is kept out of the hierarchy, out of saved scenes and out of unused-asset
        // unloading, so it stays in the cache.
        mesh.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
        var v = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
        // The base sits at y = 0 and is centred in x, so scaling by height grows the card upward
        // from the flame pivot.
        v[0] = new Vector3(-0.5f, 0f, 0f);
        v[1] = new Vector3(0.5f, 0f, 0f);
        v[2] = new Vector3(0.5f, 1f, 0f);
        v[3] = new Vector3(-0.5f, 1f, 0f);
        var uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(4);
        uv[0] = new Vector2(u0, v0);
        uv[1] = new Vector2(u1, v0);
        uv[2] = new Vector2(u1, v1);
        uv[3] = new Vector2(u0, v1);
        mesh.vertices = v;
        mesh.uv = uv;
        mesh.triangles = new int[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 }; // both sides
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        FrameMeshes[frame] = mesh;
        return mesh;
    }

    /// <summary>The cuckoo in the head parts, hidden until she pops out.</summary>
    private static void AttachBird(SkinModel sm, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> bones,
        SkinnedMeshRenderer donor, int layer)
    {
        if (sm.Hga.IndexOf("Head") < 0) return;
        // The "Bird" group is built once, with no pivot shift. If that group is missing from the
        // file, no bird is added.
        sm.BirdMesh ??= HandMesh(sm.Bird!, "Bird", Vector3.zero);
        if (sm.BirdMesh == null) return;
        var at = sm.BirdAt!;
        var space = HeadSpace(sm, bones, PartsName, layer);
        var go = new GameObject(BirdName) { layer = layer };
        go.transform.SetParent(space, false);
        // It starts at the Hidden position, and its renderer is switched off below.
        go.transform.localPosition = new Vector3(at.Hidden[0], at.Hidden[1], at.Hidden[2]);
        go.AddComponent<MeshFilter>().sharedMesh = sm.BirdMesh;
        var r = go.AddComponent<MeshRenderer>();
        var mat = ModelAssets.MaterialFor(donor, sm.Info.BirdTexture);
        if (mat != null) r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.enabled = false; // until she comes out
    }

    /// <summary>One group of the file, in bind-pose space: so the bone transform can stand at the hand's
    /// fixed point (the pivot bone tip) and swing the plate on its own axis.</summary>
    private static UnityEngine.Mesh? HandMesh(Core.HgmMesh h, string group, UnityEngine.Vector3 pivot)
    {
        // Group names are taken from the mesh's bone names. A group that is not found gives null,
        // and callers skip that part.
        var index = Array.IndexOf(h.BoneNames, group);
        if (index < 0) return null;
        var map = new Dictionary<int, int>();
        var tris = new List<int>();
        for (var t = 0; t < h.Triangles.Length; t += 3)
            if (h.BoneIndices[h.Triangles[t] * 4] == index)
                for (var k = 0; k < 3; k++)
                {
                    var src = h.Triangles[t + k];
                    // Vertices are renumbered densely in first-use order. Triangles (10,11,12) and
                    // (12,11,13) become 0,1,2 and 2,1,3.
                    if (!map.TryGetValue(src, out var dst)) map[src] = dst = map.Count;
                    tris.Add(dst);
                }
        var positions = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(map.Count);
        var normals = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(map.Count);
        var uvs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(map.Count);
        foreach (var pair in map)
        {
            var p = h.Positions[pair.Key];
            var n = h.Normals[pair.Key];
            // Shifting by the pivot puts the pivot at the mesh origin.
            positions[pair.Value] = new Vector3(p.X - pivot.x, p.Y - pivot.y, p.Z - pivot.z);
            normals[pair.Value] = new Vector3(n.X, n.Y, n.Z);
            // Uvs is flat, with two floats per vertex.
            uvs[pair.Value] = new Vector2(h.Uvs[pair.Key * 2], h.Uvs[pair.Key * 2 + 1]);
        }
        var mesh = new UnityEngine.Mesh { name = "HourglassMage_" + group };
        mesh.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
        mesh.vertices = positions;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = tris.ToArray();
        // The file carries no colours of a face on its own: white (lit flat with the face) or darkened (it reads as ink).
        var mode = ModConfig.VertexColors.Value;
        // Any mode other than None and White gives black. The setting is read when the mesh is
        // built, and meshes are cached per skin model, so a later change only affects meshes built
        // after it.
        if (mode != VertexColorMode.None)
        {
            var c = mode == VertexColorMode.White ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255);
            var colors = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(map.Count);
            for (var k = 0; k < map.Count; k++) colors[k] = c;
            mesh.colors32 = colors;
        }
        mesh.RecalculateBounds();
        return mesh;
    }

}
