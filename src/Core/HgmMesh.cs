using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// A skinned mesh in the HGM1 format. A file is read whole and converted to
/// Unity axes, then mapped onto the game's skeleton with <see cref="RemapBones"/>
/// before it is used.
/// </summary>
public sealed class HgmMesh
{
    public const int MaxBonesPerVertex = 4;

    public string[] BoneNames = System.Array.Empty<string>();

    public V3[] Positions = System.Array.Empty<V3>();
    public V3[] Normals = System.Array.Empty<V3>();
    public float[] Uvs = System.Array.Empty<float>();   // two per vertex

    /// <summary>
    /// Four per vertex, still indexes INTO <see cref="BoneNames"/>. A fixed stride
    /// so vertex <c>i</c> owns slots <c>4i .. 4i+3</c>. An empty slot is -1.
    /// </summary>
    public int[] BoneIndices = System.Array.Empty<int>();
    public float[] Weights = System.Array.Empty<float>();

    public int[] Triangles = System.Array.Empty<int>();

    public int VertexCount => Positions.Length;

    /// <summary>
    /// Blender is Z-up; Unity is Y-up, left-handed. Maps <c>(x, y, z)</c> to
    /// <c>(-x, z, -y)</c>, the same for a position and a normal.
    /// </summary>
    public static V3 BlenderToUnity(float x, float y, float z) =>
        new(-x, z, -y);

    /// <summary>
    /// Reads in file order: header, bone names, vertices, then triangles. Bad counts or indices
    /// throw InvalidDataException. A file that ends early throws from BinaryReader.
    /// </summary>
    public static HgmMesh Read(byte[] data)
    {
        using var r = new BinaryReader(new MemoryStream(data));

        string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
        if (magic != "HGM1")
            throw new InvalidDataException($"Not an HGM1 file (magic '{magic}').");

        int version = r.ReadInt32();
        int vertexCount = r.ReadInt32();
        int indexCount = r.ReadInt32();
        int boneCount = r.ReadInt32();

        if (version != 1)
            throw new InvalidDataException($"Unsupported HGM version {version}.");
        // Runs after all four header ints are read. Index count must be a whole number of
        // triangles, and bone count is capped at 512 before any array is sized from it.
        if (vertexCount <= 0 || indexCount <= 0 || indexCount % 3 != 0 ||
            boneCount <= 0 || boneCount > 512)
            throw new InvalidDataException(
                $"Bad HGM header: {vertexCount} vertices, {indexCount} indices, {boneCount} bones.");

        var mesh = new HgmMesh { BoneNames = new string[boneCount] };
        for (int b = 0; b < boneCount; b++)
        {
            int length = r.ReadInt32();
            if (length < 0)
                throw new InvalidDataException($"Bone {b} has a name of {length} bytes.");
            mesh.BoneNames[b] = Encoding.UTF8.GetString(r.ReadBytes(length));
        }

        mesh.Positions = new V3[vertexCount];
        mesh.Normals = new V3[vertexCount];
        mesh.Uvs = new float[vertexCount * 2];
        mesh.BoneIndices = new int[vertexCount * MaxBonesPerVertex];
        mesh.Weights = new float[vertexCount * MaxBonesPerVertex];

        for (int v = 0; v < vertexCount; v++)
        {
            mesh.Positions[v] = BlenderToUnity(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            mesh.Normals[v] = BlenderToUnity(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            mesh.Uvs[v * 2] = r.ReadSingle();
            mesh.Uvs[v * 2 + 1] = r.ReadSingle();

            for (int k = 0; k < MaxBonesPerVertex; k++)
            {
                int index = r.ReadInt32();
                // -1 marks an empty slot. Any other value must name a bone listed in this file.
                if (index < -1 || index >= boneCount)
                    throw new InvalidDataException($"Vertex {v} uses bone {index} of {boneCount}.");
                mesh.BoneIndices[v * MaxBonesPerVertex + k] = index;
            }
            // Weights are stored as read, with no normalising.
            for (int k = 0; k < MaxBonesPerVertex; k++)
                mesh.Weights[v * MaxBonesPerVertex + k] = r.ReadSingle();
        }

        mesh.Triangles = new int[indexCount];
        for (int t = 0; t < indexCount; t += 3)
        {
            int a = r.ReadInt32(), b = r.ReadInt32(), c = r.ReadInt32();
            // The uint cast folds the negative check into the bound: -1 becomes 4294967295 and
            // fails it.
            if ((uint)a >= vertexCount || (uint)b >= vertexCount || (uint)c >= vertexCount)
                throw new InvalidDataException($"Triangle {t / 3} is out of range.");

            // The axis conversion reverses handedness, so the second and third
            // index trade places to keep each face's winding.
            mesh.Triangles[t] = a;
            // Worked case: a file triangle (0, 1, 2) is stored as (0, 2, 1).
            mesh.Triangles[t + 2] = b;
            mesh.Triangles[t + 1] = c;
        }

        return mesh;
    }

    /// <summary>
    /// The share of faces whose geometric normal agrees with the declared normal
    /// of their first vertex; 0 for a mesh without faces.
    /// </summary>
    public float FrontFacingShare()
    {
        // Only the first vertex's normal is compared. A degenerate face has a zero cross product
        // and does not count as facing.
        int faces = Triangles.Length / 3, facing = 0;
        for (int t = 0; t < Triangles.Length; t += 3)
        {
            var pa = Positions[Triangles[t]];
            var pb = Positions[Triangles[t + 1]];
            var pc = Positions[Triangles[t + 2]];
            var geometric = V3.Cross(pb - pa, pc - pa);
            var declared = Normals[Triangles[t]];
            if (V3.Dot(geometric, declared) > 0.0f) facing++;
        }
        return faces == 0 ? 0.0f : (float)facing / faces;
    }

    /// <summary>
    /// Maps each bone slot to an index in the target skeleton: by name,
    /// not by position, because the game's armature order may not match Blender's.
    /// A weight on a bone the target skeleton lacks cannot be honoured: refused
    /// rather than guessed.
    /// </summary>
    public int[] RemapBones(IReadOnlyList<string> targetBoneNames)
    {
        var lookup = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < targetBoneNames.Count; i++)
            lookup.TryAdd(targetBoneNames[i], i);

        var map = new int[BoneNames.Length];
        var missing = new List<string>();
        for (int b = 0; b < BoneNames.Length; b++)
        {
            if (lookup.TryGetValue(BoneNames[b], out int real))
            {
                map[b] = real;
            }
            else
            {
                // A missing bone is only an error if some weighted slot refers to it.
                map[b] = -1;
                missing.Add(BoneNames[b]);
            }
        }

        var remapped = new int[BoneIndices.Length];
        for (int i = 0; i < BoneIndices.Length; i++)
        {
            int bone = BoneIndices[i];
            // An empty slot, or one that carries no weight, is never looked up.
            if (bone < 0 || Weights[i] <= 0.0f) { remapped[i] = 0; continue; }
            if (map[bone] < 0)
                throw new InvalidDataException(
                    $"Bone '{BoneNames[bone]}' is not in the target skeleton.");
            remapped[i] = map[bone];
        }

        return remapped;
    }

    /// <summary>Axis-aligned bounds of the positions.</summary>
    public (V3 min, V3 max) Bounds()
    {
        // With no positions the result is inverted: min stays at float.MaxValue and max at
        // float.MinValue.
        float x0 = float.MaxValue, y0 = x0, z0 = x0;
        float x1 = float.MinValue, y1 = x1, z1 = x1;

        foreach (var p in Positions)
        {
            x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X);
            y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y);
            z0 = Math.Min(z0, p.Z); z1 = Math.Max(z1, p.Z);
        }

        return (new V3(x0, y0, z0), new V3(x1, y1, z1));
    }
}
