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
        w.Write(version); w.Write(3); w.Write(3); w.Write(1);
        var name = Encoding.UTF8.GetBytes("spine");
        w.Write(name.Length); w.Write(name);
        float[][] pos = { new[] { 0f, 0f, 0f }, new[] { 1f, 0f, 0f }, new[] { 0f, 1f, 0f } };
        foreach (var p in pos)
        {
            w.Write(p[0]); w.Write(p[1]); w.Write(p[2]);
            w.Write(0f); w.Write(0f); w.Write(1f);
            w.Write(0f); w.Write(0f);
            w.Write(bone); w.Write(-1); w.Write(-1); w.Write(-1);
            w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f);
        }
        w.Write(0); w.Write(1); w.Write(lastIndex);
        return ms.ToArray();
    }

    [Fact]
    public void ReadsWithUnityAxesAndSwappedWinding()
    {
        var mesh = HgmMesh.Read(File());
        Assert.Equal(-1f, mesh.Positions[1].X);
        Assert.Equal(-1f, mesh.Positions[2].Z);
        Assert.Equal(1f, mesh.Normals[0].Y);
        Assert.Equal(new[] { 0, 2, 1 }, mesh.Triangles);
    }
}
