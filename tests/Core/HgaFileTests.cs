/*
 * Checks HgaFile, the skeleton and clip reader: it converts Blender axes to Unity axes, builds
 * bind poses, rejects malformed files, samples clips by time and blends poses. File writes a small
 * valid file, or one with a single fault, so every test reads the same two-bone skeleton and
 * one-track clip.
 */
using System;
using System.IO;
using System.Text;
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class HgaFileTests
{
    /// <summary>
    /// Cosine and sine of 45 degrees, the half-angle terms of a 90 degree quaternion.
    /// </summary>
    private static readonly float C = MathF.Cos(MathF.PI / 4), S = MathF.Sin(MathF.PI / 4);

    /// <summary>
    /// Hips at Blender (0, 0, 1); Head above it turned 90° about Blender Z; clip Idle (1 s) moves
    /// the Head from the origin, unturned, to Blender x 2 and that turn. A fault breaks one thing.
    /// </summary>
    private static byte[] File(string fault = "")
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // Strings are stored as an int byte count followed by their UTF-8 bytes.
        void Name(string s) { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
        // A pose is a position x, y, z followed by a quaternion w, x, y, z; only w and z are set
        // here, so each turn is about Blender Z.
        void Pose(float x, float y, float z, float qw, float qz) { w.Write(x); w.Write(y); w.Write(z); w.Write(qw); w.Write(0f); w.Write(0f); w.Write(qz); }
        w.Write(Encoding.ASCII.GetBytes(fault == "magic" ? "HGM1" : "HGA1"));
        // After the magic come the version, the bone count and the clip count; "twice" writes two
        // clips so both can carry the same name.
        w.Write(fault == "version" ? 2 : 1);
        w.Write(fault == "bones" ? 0 : 2);
        w.Write(fault == "twice" ? 2 : 1);
        // Each bone is a name, a parent index and a rest pose; the "parent" fault makes Hips name
        // the later bone 1 as its parent.
        Name("Hips"); w.Write(fault == "parent" ? 1 : -1); Pose(0f, 0f, 1f, 1f, 0f);
        Name("Head"); w.Write(0); Pose(0f, 0f, 0.5f, C, S);
        for (int c = fault == "twice" ? 2 : 1; c > 0; c--)
        {
            // Each clip is a name, a length and a track count, then for each track a bone index
            // and a key count; "track" points the track at bone 2, which does not exist.
            Name("Idle"); w.Write(fault == "length" ? 0f : 1f); w.Write(1);
            w.Write(fault == "track" ? 2 : 1); w.Write(2);
            w.Write(0f); Pose(0f, 0f, 0f, 1f, 0f);
            // Each key is a time and a pose; "order" gives the second key the same time as the
            // first.
            w.Write(fault == "order" ? 0f : 1f); Pose(2f, 0f, 0f, C, S);
        }
        return ms.ToArray();
    }

    private static void Near(float want, float got) => Assert.True(MathF.Abs(want - got) < 1e-5f, $"want {want}, got {got}");

    [Fact]
    public void ReadsTheSkeletonInUnityAxesWithItsBindPoses()
    {
        var f = HgaFile.Read(File());
        Assert.Equal(2, f.BoneCount);
        Assert.Equal((1, -1), (f.IndexOf("Head"), f.IndexOf("Neck")));
        Assert.Equal(0, f.Bones[1].Parent);
        Near(1f, f.Bones[0].Rest.Pos.Y);
        // 90° about Blender Z (up) is -90° about Unity Y.
        Near(-S, f.Bones[1].Rest.Rot.Y);
        Near(C, f.Bones[1].Rest.Rot.W);
        // The head sits 1.5 up, turned; its inverse turns back +90° about Y and drops 1.5.
        var back = f.ModelToBone(1);
        Near(-1.5f, back.Pos.Y);
        Near(S, back.Rot.Y);
        // Read row by row, index 2 and 8 hold the +90 degree turn about Y, (0,0,1) and (−1,0,0),
        // and index 7 holds the −1.5 drop in y.
        var m = f.Bones[1].Bindpose;
        Near(1f, m[2]);
        Near(-1f, m[8]);
        Near(-1.5f, m[7]);
        Assert.Equal(1f, f.Clips["Idle"].Length);
    }

    [Theory]
    [InlineData("magic")]
    [InlineData("version")]
    [InlineData("bones")]
    [InlineData("parent")]
    [InlineData("length")]
    [InlineData("track")]
    [InlineData("order")]
    [InlineData("twice")]
    public void RefusesABadFile(string fault) =>
        Assert.Throws<InvalidDataException>(() => HgaFile.Read(File(fault)));

    [Fact]
    public void SamplesBetweenKeysHoldsTheEndsAndWrapsPastTheLength()
    {
        var f = HgaFile.Read(File());
        var clip = f.Clips["Idle"];
        var poses = new BonePose[2];
        f.Sample(clip, 0.5f, poses);
        Assert.Equal(f.Bones[0].Rest.Pos.Y, poses[0].Pos.Y);   // untracked: rest
        Near(-1f, poses[1].Pos.X);
        // Halfway through, the head has turned 45 degrees, so Rot.Y is −sin(22.5°).
        Near(-MathF.Sin(MathF.PI / 8), poses[1].Rot.Y);
        f.Sample(clip, 1f, poses);
        // At exactly the length the last key is held, not wrapped back to the start.
        Near(-2f, poses[1].Pos.X);
        f.Sample(clip, 1.25f, poses);
        // 1.25 wraps to 0.25 of the way, so the head is at −2 × 0.25 = −0.5.
        Near(-0.5f, poses[1].Pos.X);
        f.Sample(clip, -1f, poses);
        // A negative time lands on the first key.
        Near(0f, poses[1].Pos.X);
    }

    [Fact]
    public void BlendsTowardTheSecondPoseTheShortWay()
    {
        var f = HgaFile.Read(File());
        var clip = f.Clips["Idle"];
        BonePose[] a = new BonePose[2], b = new BonePose[2];
        f.Sample(clip, 0f, a);
        f.Sample(clip, 1f, b);
        // A blend weight of 0 leaves the first pose as it was.
        HgaFile.Blend(a, b, 0f);
        Near(0f, a[1].Pos.X);
        // The same turn written as -q must blend alike.
        var q = b[1].Rot;
        b[1] = new BonePose(b[1].Pos, new Quat(-q.X, -q.Y, -q.Z, -q.W));
        // Blending takes the short way between quaternions, so a negated target still gives the
        // same half turn.
        HgaFile.Blend(a, b, 0.5f);
        Near(-1f, a[1].Pos.X);
        Near(-MathF.Sin(MathF.PI / 8), a[1].Rot.Y);
        Near(MathF.Cos(MathF.PI / 8), a[1].Rot.W);
    }
}
