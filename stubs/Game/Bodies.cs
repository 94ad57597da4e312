// Stand-in for the game's player bodies: each skin's gameplay prefab (an asset, in no scene), with its
// NetworkObject and prefab hash, a "Visuals" object whose Animator runs the body (IsMoving, SpeedMultiplier),
// the skinned body on a skeleton of named bones, and the "Levelup" banner the game shows on a level-up.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

internal static class Bodies
{
    /// <summary>The skeleton: bone, parent (an earlier bone; -1 the visuals), rest offset.</summary>
    private static readonly (string Bone, int Parent, Vector3 At)[] Skeleton = BuildSkeleton();

    private static (string, int, Vector3)[] BuildSkeleton()
    {
        var b = new List<(string, int, Vector3)>
        {
            ("Root", -1, Vector3.zero), ("Hips", 0, new(0f, 0.9f, 0f)), ("Spine", 1, new(0f, 0.15f, 0f)), ("Chest", 2, new(0f, 0.2f, 0f)),
            ("Neck", 3, new(0f, 0.25f, 0f)), ("Head", 4, new(0f, 0.1f, 0f)), ("HeadTop", 5, new(0f, 0.3f, 0f)), ("Hat", 5, new(0f, 0.25f, 0f)),
            ("Robe", 1, new(0f, -0.1f, 0f)), ("RobeEnd", 8, new(0f, -0.3f, 0f)),
        };
        foreach (var (side, x) in new[] { ("L", 1f), ("R", -1f) })
        {
            int s = b.Count;
            b.Add(($"Shoulder.{side}", 3, new(0.1f * x, 0.2f, 0f)));
            b.Add(($"UpperArm.{side}", s, new(0.15f * x, 0f, 0f)));
            b.Add(($"LowerArm.{side}", s + 1, new(0.25f * x, 0f, 0f)));
            b.Add(($"Hand.{side}", s + 2, new(0.25f * x, 0f, 0f)));
            b.Add(($"Finger.{side}", s + 3, new(0.08f * x, 0f, 0f)));
            b.Add(($"Thumb.{side}", s + 3, new(0.04f * x, 0f, 0.04f)));
            b.Add(($"UpperLeg.{side}", 1, new(0.1f * x, -0.05f, 0f)));
            b.Add(($"LowerLeg.{side}", s + 6, new(0f, -0.4f, 0f)));
            b.Add(($"Foot.{side}", s + 7, new(0f, -0.4f, 0f)));
            b.Add(($"Toe.{side}", s + 8, new(0f, -0.05f, 0.1f)));
        }
        b.Add(("Staff", b.FindIndex(x => x.Item1 == "Hand.R"), Vector3.zero));
        return b.ToArray();
    }

    private static RuntimeAnimatorController _controller;
    private static Shader _shader;

    /// <summary>The characters' animator: running while IsMoving, idling otherwise.</summary>
    private static RuntimeAnimatorController Controller()
    {
        if (_controller != null) return _controller;
        _controller = new RuntimeAnimatorController { name = "CharacterAnimator" };
        _controller.Parameters.Add(new AnimatorControllerParameter { name = "IsMoving", type = AnimatorControllerParameterType.Bool });
        _controller.Parameters.Add(new AnimatorControllerParameter { name = "SpeedMultiplier", type = AnimatorControllerParameterType.Float, defaultFloat = 1f });
        _controller.States.Add(("Run", 0.8f, "IsMoving"));
        _controller.States.Add(("Idle", 2f, null));
        return _controller;
    }

    /// <summary>An object of the game's assets: in no scene, so nothing on it wakes until it is instantiated.</summary>
    internal static GameObject Asset(string name) => new(name) { SceneHandle = 0 };

    /// <summary>A new object under <paramref name="parent"/>.</summary>
    internal static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>A skin's gameplay prefab; its hash is the name's, as the game's prefabs each have their own.</summary>
    internal static NetworkObject Prefab(string name, int skin)
    {
        var root = Asset(name);
        var net = root.AddComponent<NetworkObject>();
        net.GlobalObjectIdHash = Hash(name);
        var visuals = Child(root.transform, "Visuals");
        visuals.AddComponent<Animator>().runtimeAnimatorController = Controller();
        var bones = new Transform[Skeleton.Length];
        for (int i = 0; i < Skeleton.Length; i++)
        {
            var (bone, parent, at) = Skeleton[i];
            bones[i] = Child(parent < 0 ? visuals.transform : bones[parent], bone).transform;
            bones[i].localPosition = at;
        }
        var body = Child(visuals.transform, "Body");
        var smr = body.AddComponent<SkinnedMeshRenderer>();
        _shader ??= Shader.Declare("Shader Graphs/Character", 2000, "_BaseMap", "_Color", "_DarkColor", "_DarkCorruption", "_DarkGlow", "_HitFlash");
        smr.sharedMaterial = new Material(_shader) { name = $"Character_{skin}" };
        smr.sharedMesh = Mesh(bones, body.transform);
        smr.bones = bones;
        smr.rootBone = bones[0];
        smr.localBounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(1f, 2f, 1f));
        Child(root.transform, "Levelup").SetActive(false);
        return net;
    }

    /// <summary>A robe quad on the spine, bound to the skeleton's rest pose.</summary>
    private static Mesh Mesh(Transform[] bones, Transform body)
    {
        var mesh = new Mesh { name = "Body" };
        mesh.vertices = new[] { new Vector3(-0.3f, 0.5f, 0f), new Vector3(0.3f, 0.5f, 0f), new Vector3(-0.3f, 1.5f, 0f), new Vector3(0.3f, 1.5f, 0f) };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        var spine = new BoneWeight { boneIndex0 = 2, weight0 = 1f };
        mesh.boneWeights = new[] { spine, spine, spine, spine };
        var binds = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++) binds[i] = bones[i].worldToLocalMatrix * body.localToWorldMatrix;
        mesh.bindposes = binds;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>32-bit FNV-1a of the name.</summary>
    internal static uint Hash(string name)
    {
        uint h = 2166136261;
        foreach (char c in name) { h ^= c; h *= 16777619; }
        return h;
    }
}
