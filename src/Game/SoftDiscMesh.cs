using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// A flat disc of diameter 1 in the XY plane (facing -Z, as Unity's quad) whose colour runs from
/// the centre colour to the rim colour over its outer <c>feather</c> of the radius. The colours
/// live in the vertices, so one shared material can tint each disc differently, every frame,
/// without a texture.
/// </summary>
internal sealed class SoftDiscMesh
{
    private const int Segments = 64;

    public Mesh Mesh { get; }
    private readonly Il2CppStructArray<Color> _colors = new(1 + 2 * Segments);

    public SoftDiscMesh(string name, float feather = 0.03f)
    {
        Mesh = Spell.MeshBuild.New(name);
        // Vertex 0 is the centre, 1..Segments the inner ring where the feather starts, then the rim.
        var verts = new Il2CppStructArray<Vector3>(1 + 2 * Segments);
        var normals = new Il2CppStructArray<Vector3>(verts.Length);
        float inner = 0.5f * Mathf.Clamp01(1f - feather);
        for (int i = 0; i < Segments; i++)
        {
            float a = i * Mathf.PI * 2f / Segments;
            var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
            verts[1 + i] = dir * inner;
            verts[1 + Segments + i] = dir * 0.5f;
        }
        for (int i = 0; i < verts.Length; i++) normals[i] = Vector3.back;
        var tris = new Il2CppStructArray<int>(Segments * 9);
        for (int i = 0, t = 0; i < Segments; i++)
        {
            int a = 1 + i, b = 1 + (i + 1) % Segments;
            // Clockwise seen from -Z: the centre fan, then two triangles of the feather band.
            tris[t++] = 0; tris[t++] = b; tris[t++] = a;
            tris[t++] = a; tris[t++] = b; tris[t++] = b + Segments;
            tris[t++] = a; tris[t++] = b + Segments; tris[t++] = a + Segments;
        }
        Mesh.vertices = verts;
        Mesh.normals = normals;
        Mesh.triangles = tris;
        // Opaque white fading to clear white at the rim until the first SetColors.
        SetColors(Color.white, new Color(1f, 1f, 1f, 0f));
        Mesh.RecalculateBounds();
    }

    /// <summary>Centre colour inside the feather, rim colour at the edge.</summary>
    public void SetColors(Color centre, Color rim)
    {
        _colors[0] = centre;
        for (int i = 0; i < Segments; i++) { _colors[1 + i] = centre; _colors[1 + Segments + i] = rim; }
        Mesh.colors = _colors;
    }
}
