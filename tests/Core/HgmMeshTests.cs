/*
 * Checks HgmMesh, the skinned mesh reader: Blender axes and triangle winding become Unity's, bad
 * headers, indices and bone references are refused, and vertex bone slots are remapped by name
 * onto a skeleton.
 */
using System;
using System.IO;
using System.Text;
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class HgmMeshTests
{
    /// <summary>One triangle, one bone, written in HGM1's layout.</summary>
    internal static byte[] File(int version = 1, int bone = 0, int lastIndex = 2)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("HGM1"));
        // The header is the magic, the version, the vertex count, the index count and the bone
        // count, each a 4-byte int, so the counts sit at byte offsets 8, 12 and 16.
        w.Write(version); w.Write(3); w.Write(3); w.Write(1);
        var name = Encoding.UTF8.GetBytes("spine");
        w.Write(name.Length); w.Write(name);
        float[][] pos = { new[] { 0f, 0f, 0f }, new[] { 1f, 0f, 0f }, new[] { 0f, 1f, 0f } };
        foreach (var p in pos)
        {
            w.Write(p[0]); w.Write(p[1]); w.Write(p[2]);
            // Each vertex is a position, a normal along Blender Z, two UV floats, four bone slots
            // with −1 for an empty slot, and four weights with the whole weight on the first slot.
            w.Write(0f); w.Write(0f); w.Write(1f);
            w.Write(0f); w.Write(0f);
            w.Write(bone); w.Write(-1); w.Write(-1); w.Write(-1);
            w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f);
        }
        // The single triangle's indices; lastIndex lets a test point outside the three vertices.
        w.Write(0); w.Write(1); w.Write(lastIndex);
        return ms.ToArray();
    }

    [Fact]
    public void ReadsWithUnityAxesAndSwappedWinding()
    {
        var mesh = HgmMesh.Read(File());
        // Blender x 1 becomes Unity x −1, and Blender y 1 becomes Unity z −1.
        Assert.Equal(-1f, mesh.Positions[1].X);
        Assert.Equal(-1f, mesh.Positions[2].Z);
        Assert.Equal(1f, mesh.Normals[0].Y);
        // Swapping the last two indices turns 0,1,2 into 0,2,1, which keeps the faces pointing
        // outward after the axis flip.
        Assert.Equal(new[] { 0, 2, 1 }, mesh.Triangles);
    }
    static byte[] Patched(int offset, int value)
    {
        var data = File();
        BitConverter.GetBytes(value).CopyTo(data, offset);
        return data;
    }

    public static TheoryData<byte[]> Refused => new()
    {
        Patched(0, 0),                          // magic
        File(version: 2),
        Patched(8, 0),                          // no vertices
        Patched(12, 4),                         // not whole triangles
        Patched(16, 513),                       // bones over the cap
        File(bone: 1), File(bone: -2),
        File(lastIndex: 3), File(lastIndex: -1),
        File()[..3],                            // too short for the magic
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void RefusesBadFiles(byte[] data) =>
        Assert.Throws<InvalidDataException>(() => HgmMesh.Read(data));

    [Fact]
    public void RefusesATruncatedBody() =>
        Assert.Throws<EndOfStreamException>(() => HgmMesh.Read(File()[..^4]));

    [Fact]
    public void RemapsBonesByName()
    {
        // The map has one entry per bone slot, four per vertex; the mesh's "spine" is index 1 in
        // this skeleton, and empty slots map to 0.
        var map = HgmMesh.Read(File()).RemapBones(new[] { "root", "spine" });
        Assert.Equal(new[] { 1, 0, 0, 0 }, map[..4]);
    }

    [Fact]
    public void RefusesAWeightedBoneTheSkeletonLacks()
    {
        var mesh = HgmMesh.Read(File());
        // A weighted slot naming a bone the skeleton lacks is refused, but once every weight is
        // zero the names are never checked and all 12 slots map to 0.
        Assert.Throws<InvalidDataException>(() => mesh.RemapBones(new[] { "root" }));
        mesh.Weights = new float[mesh.Weights.Length];   // unweighted: never looked up
        Assert.Equal(new int[12], mesh.RemapBones(new[] { "root" }));
    }
}
