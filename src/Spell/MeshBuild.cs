using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpellBrigadeHourglassMage.Spell;

/// Unity mesh and scene plumbing.
internal static class MeshBuild
{
    /// A mesh this mod owns, hidden and flagged DontSave so it never ends up in a scene file.
    public static Mesh New(string name) => new()
    {
        name = name,
        hideFlags = HideFlags.HideAndDontSave
    };

    /// A solid mesh: positions, normals and triangles come from s, and the UVs from Shapes.GearUv
    /// over the inner and outer radius and the half thickness.
    public static Mesh Painted(string name, Solids.Mesh s, float inner, float outer, float halfThickness)
    {
        // Positions are read as flat x, y, z triples and normals the same way. GearUv returns two
        // floats per vertex, so Pos and Nor need 3·n floats and uv needs 2·n.
        float[] pos = s.Pos.ToArray();
        var uv = Shapes.GearUv(pos, inner, outer, halfThickness);
        int n = s.VertexCount;
        var verts = new Il2CppStructArray<Vector3>(n);
        var nors = new Il2CppStructArray<Vector3>(n);
        var uvs = new Il2CppStructArray<Vector2>(n);
        for (var i = 0; i < n; i++)
        {
            verts[i] = new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
            nors[i] = new Vector3(s.Nor[i * 3], s.Nor[i * 3 + 1], s.Nor[i * 3 + 2]);
            uvs[i] = new Vector2(uv[i * 2], uv[i * 2 + 1]);
        }
        var m = New(name);
        m.vertices = verts;
        m.normals = nors;
        m.uv = uvs;
        // Triangles are set after the vertices because Unity checks every index against the vertex
        // count already assigned.
        m.triangles = new Il2CppStructArray<int>(s.Tris.ToArray());
        m.RecalculateBounds();
        return m;
    }

    /// Rebuilds a flat mesh from (x, y) positions, their UVs and its triangles.
    public static void Swirl(Mesh m, (float[] pos, float[] uv, int[] tris) s)
    {
        // Clearing first drops the old triangles, so a shorter vertex array can't leave indices
        // pointing past its end.
        m.Clear();
        // Each point is two floats (x, y), and uv must hold at least as many floats as pos.
        int n = s.pos.Length / 2;
        // With no points the mesh stays cleared and empty.
        if (n == 0) return;
        var verts = new Il2CppStructArray<Vector3>(n);
        var uvs = new Il2CppStructArray<Vector2>(n);
        for (var i = 0; i < n; i++)
        {
            verts[i] = new Vector3(s.pos[i * 2], s.pos[i * 2 + 1], 0f);
            uvs[i] = new Vector2(s.uv[i * 2], s.uv[i * 2 + 1]);
        }
        m.vertices = verts;
        m.uv = uvs;
        m.triangles = s.tris;
        m.RecalculateBounds();
    }

    /// A child object showing the mesh with the material, casting and receiving no shadows.
    public static Transform Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 localPos)
    {
        var go = new GameObject(name);
        // worldPositionStays is false, so localPos is taken relative to the parent.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        // A null material leaves the renderer's default in place.
        if (mat != null) renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return go.transform;
    }

    /// Fills a flat mesh from (x, y) points and triangles; the UVs are centred on 0.5 and scaled
    /// by uvScale.
    public static void Fill(Mesh mesh, (float[] points, int[] tris) shape, float uvScale = 1f)
    {
        mesh.Clear();
        int n = shape.points.Length / 2;
        if (n == 0) return;
        var verts = new Il2CppStructArray<Vector3>(n);
        var uvs = new Il2CppStructArray<Vector2>(n);
        for (var i = 0; i < n; i++)
        {
            float x = shape.points[i * 2];
            float y = shape.points[i * 2 + 1];
            verts[i] = new Vector3(x, y, 0f);
            // Example: with uvScale 0.5, the point (1, -1) maps to UV (1, 0).
            uvs[i] = new Vector2(0.5f + x * uvScale, 0.5f + y * uvScale);
        }
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.triangles = shape.tris;
    }
}
