using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SpellBrigadeHourglassMage.Core;

/// <summary>
/// A rotation as the engine stores it, a unit quaternion in X, Y, Z, W order, so that the game
/// layer copies it into a Quaternion field by field without knowing where it came from.
/// </summary>
public readonly struct Quat
{
    public readonly float X, Y, Z, W;

    public Quat(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}

/// <summary>A bone's parent-local position and rotation, in Unity axes.</summary>
public readonly struct BonePose
{
    public readonly V3 Pos;
    public readonly Quat Rot;

    public BonePose(V3 pos, Quat rot) { Pos = pos; Rot = rot; }
}

/// <summary>One bone of the skeleton. Its parent comes before it in <see cref="HgaFile.Bones"/>.</summary>
public sealed class HgaBone
{
    public string Name = "";
    /// <summary>Index of the parent bone; -1 for a bone hung straight under the model.</summary>
    public int Parent = -1;
    /// <summary>The rest pose, parent-local; the mesh was bound in it.</summary>
    public BonePose Rest;
    /// <summary>
    /// Model space to this bone's space at rest, as a 4x4 matrix stored row by row
    /// (<c>c[row * 4 + col]</c>), the form a skinned mesh's bind poses take.
    /// </summary>
    public float[] Bindpose = new float[16];
}

/// <summary>One animation, keyed per bone; bones it does not key keep their rest pose.</summary>
public sealed class HgaClip
{
    public string Name = "";
    /// <summary>Seconds.</summary>
    public float Length;

    /// <summary>One entry per bone of the file, keys in rising time; null for a bone the clip leaves alone.</summary>
    internal (float Time, BonePose Pose)[]?[] Tracks = Array.Empty<(float, BonePose)[]?>();
}

/// <summary>
/// The skeleton and animations that go with an HGM mesh, in the HGA1 format: the header
/// ("HGA1", int32 version 1, int32 bone count, int32 clip count), then each bone (name, int32
/// parent or -1, rest position xyz, rest rotation wxyz), then each clip (name, float length in
/// seconds, int32 track count, and per track an int32 bone, an int32 key count and per key a float
/// time, a position xyz and a rotation wxyz). Names are an int32 length and UTF-8; numbers are
/// little-endian. Positions and rotations are parent-local in Blender's axes and converted to
/// Unity's as they are read.
/// </summary>
public sealed class HgaFile
{
    public HgaBone[] Bones = Array.Empty<HgaBone>();
    public Dictionary<string, HgaClip> Clips = new(StringComparer.Ordinal);

    public int BoneCount => Bones.Length;

    /// <summary>The inverse of each bone's rest pose in model space; see <see cref="ModelToBone"/>.</summary>
    private BonePose[] _modelToBone = Array.Empty<BonePose>();

    /// <summary>
    /// Reads the whole file. Bad counts, a parent after its child, a track on a missing bone and
    /// keys out of order throw InvalidDataException; a file that ends early throws from
    /// BinaryReader.
    /// </summary>
    public static HgaFile Read(byte[] data)
    {
        using var r = new BinaryReader(new MemoryStream(data));

        string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
        if (magic != "HGA1")
            throw new InvalidDataException($"Not an HGA1 file (magic '{magic}').");

        int version = r.ReadInt32();
        int boneCount = r.ReadInt32();
        int clipCount = r.ReadInt32();
        if (version != 1)
            throw new InvalidDataException($"Unsupported HGA version {version}.");
        // The same bone cap as HGM, checked before any array is sized from a count.
        if (boneCount <= 0 || boneCount > 512 || clipCount < 0 || clipCount > 256)
            throw new InvalidDataException($"Bad HGA header: {boneCount} bones, {clipCount} clips.");

        var file = new HgaFile { Bones = new HgaBone[boneCount], _modelToBone = new BonePose[boneCount] };
        var model = new BonePose[boneCount];
        for (int b = 0; b < boneCount; b++)
        {
            var bone = new HgaBone { Name = ReadName(r), Parent = r.ReadInt32(), Rest = ReadPose(r) };
            // Attach builds the bones in file order, so a parent must already exist.
            if (bone.Parent < -1 || bone.Parent >= b)
                throw new InvalidDataException($"Bone {b} ({bone.Name}) has parent {bone.Parent}; parents must come first.");
            model[b] = bone.Parent < 0 ? bone.Rest : Compose(model[bone.Parent], bone.Rest);
            var inverse = Inverse(model[b]);
            file._modelToBone[b] = inverse;
            bone.Bindpose = Matrix(inverse);
            file.Bones[b] = bone;
        }

        for (int c = 0; c < clipCount; c++)
        {
            var clip = new HgaClip { Name = ReadName(r), Length = r.ReadSingle(), Tracks = new (float, BonePose)[]?[boneCount] };
            int trackCount = r.ReadInt32();
            // The negated test also refuses a NaN length.
            if (!(clip.Length > 0f) || trackCount < 0 || trackCount > boneCount)
                throw new InvalidDataException($"Clip {clip.Name}: length {clip.Length}, {trackCount} tracks.");
            for (int t = 0; t < trackCount; t++)
            {
                int bone = r.ReadInt32(), keyCount = r.ReadInt32();
                if ((uint)bone >= boneCount || clip.Tracks[bone] != null || keyCount <= 0 || keyCount > 65536)
                    throw new InvalidDataException($"Clip {clip.Name}: track on bone {bone} with {keyCount} keys.");
                var keys = new (float Time, BonePose Pose)[keyCount];
                for (int k = 0; k < keyCount; k++)
                {
                    keys[k] = (r.ReadSingle(), ReadPose(r));
                    // Sampling searches the keys in order; equal times would divide by zero.
                    if (k > 0 && !(keys[k].Time > keys[k - 1].Time))
                        throw new InvalidDataException($"Clip {clip.Name}: keys of bone {bone} are not in rising time.");
                }
                clip.Tracks[bone] = keys;
            }
            if (!file.Clips.TryAdd(clip.Name, clip))
                throw new InvalidDataException($"Clip {clip.Name} appears twice.");
        }
        return file;
    }

    /// <summary>The bone's index by exact name, or -1.</summary>
    public int IndexOf(string name) => Array.FindIndex(Bones, b => b.Name == name);

    /// <summary>
    /// The parent-local pose that puts a child of this bone at the model's origin, unturned: the
    /// decomposed <see cref="HgaBone.Bindpose"/>. Parts authored in model space hang under it.
    /// </summary>
    public BonePose ModelToBone(int bone) => _modelToBone[bone];

    /// <summary>
    /// Fills <paramref name="into"/> (one per bone) with the clip's pose at <paramref name="t"/>
    /// seconds. A time past the end wraps, so a looping clip takes an ever-growing time; exactly
    /// <see cref="HgaClip.Length"/> gives the last pose, where a one-shot ends. Before a track's
    /// first key or after its last the key is held; between keys positions are lerped and
    /// rotations nlerped.
    /// </summary>
    public void Sample(HgaClip clip, float t, BonePose[] into)
    {
        // The negated test also catches NaN.
        if (!(t >= 0f)) t = 0f;
        else if (t > clip.Length) t %= clip.Length;
        for (int b = 0; b < into.Length; b++)
        {
            var keys = clip.Tracks[b];
            if (keys is null) { into[b] = Bones[b].Rest; continue; }
            int last = keys.Length - 1;
            if (t <= keys[0].Time) { into[b] = keys[0].Pose; continue; }
            if (t >= keys[last].Time) { into[b] = keys[last].Pose; continue; }
            int k = 0;
            while (keys[k + 1].Time <= t) k++;
            into[b] = Mix(keys[k].Pose, keys[k + 1].Pose, (t - keys[k].Time) / (keys[k + 1].Time - keys[k].Time));
        }
    }

    /// <summary>Moves each pose of <paramref name="a"/> toward <paramref name="b"/> by <paramref name="w"/> (0..1), in place.</summary>
    public static void Blend(BonePose[] a, BonePose[] b, float w)
    {
        if (!(w > 0f)) return;
        w = Math.Min(w, 1f);
        for (int i = 0; i < a.Length; i++) a[i] = Mix(a[i], b[i], w);
    }

    private static BonePose Mix(BonePose a, BonePose b, float w)
    {
        var p = new V3(a.Pos.X + (b.Pos.X - a.Pos.X) * w, a.Pos.Y + (b.Pos.Y - a.Pos.Y) * w, a.Pos.Z + (b.Pos.Z - a.Pos.Z) * w);
        Quat q = a.Rot, s = b.Rot;
        // q and -q are the same turn; flipping to the near one keeps the blend from going the long way.
        float sign = q.X * s.X + q.Y * s.Y + q.Z * s.Z + q.W * s.W < 0f ? -1f : 1f;
        return new BonePose(p, Normalized(q.X + (sign * s.X - q.X) * w, q.Y + (sign * s.Y - q.Y) * w,
            q.Z + (sign * s.Z - q.Z) * w, q.W + (sign * s.W - q.W) * w));
    }

    private static string ReadName(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));

    /// <summary>
    /// A position as <see cref="HgmMesh.BlenderToUnity"/> maps it. The same axis change turns a
    /// Blender rotation (w, x, y, z) about an axis into one about the mapped axis; the map
    /// mirrors, so the axis is negated as well: (x, y, z) becomes (x, -z, y).
    /// </summary>
    private static BonePose ReadPose(BinaryReader r)
    {
        var pos = HgmMesh.BlenderToUnity(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        float w = r.ReadSingle(), x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle();
        return new BonePose(pos, Normalized(x, -z, y, w));
    }

    private static Quat Normalized(float x, float y, float z, float w)
    {
        float n = MathF.Sqrt(x * x + y * y + z * z + w * w);
        return n > 0f ? new Quat(x / n, y / n, z / n, w / n) : new Quat(0f, 0f, 0f, 1f);
    }

    private static Quat Mul(Quat a, Quat b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    private static V3 Rotate(Quat q, V3 v)
    {
        var u = new V3(q.X, q.Y, q.Z);
        var c = V3.Cross(u, v);
        var cc = V3.Cross(u, c);
        return new V3(v.X + 2f * (q.W * c.X + cc.X), v.Y + 2f * (q.W * c.Y + cc.Y), v.Z + 2f * (q.W * c.Z + cc.Z));
    }

    /// <summary>The child's pose seen from the parent's parent.</summary>
    private static BonePose Compose(BonePose parent, BonePose child)
    {
        var p = Rotate(parent.Rot, child.Pos);
        return new BonePose(new V3(parent.Pos.X + p.X, parent.Pos.Y + p.Y, parent.Pos.Z + p.Z), Mul(parent.Rot, child.Rot));
    }

    private static BonePose Inverse(BonePose pose)
    {
        var q = new Quat(-pose.Rot.X, -pose.Rot.Y, -pose.Rot.Z, pose.Rot.W);
        var p = Rotate(q, pose.Pos);
        return new BonePose(new V3(-p.X, -p.Y, -p.Z), q);
    }

    /// <summary>The pose as a row-major 4x4 matrix: rotation, then translation in the last column.</summary>
    private static float[] Matrix(BonePose pose)
    {
        float x = pose.Rot.X, y = pose.Rot.Y, z = pose.Rot.Z, w = pose.Rot.W;
        return new[]
        {
            1f - 2f * (y * y + z * z), 2f * (x * y - z * w), 2f * (x * z + y * w), pose.Pos.X,
            2f * (x * y + z * w), 1f - 2f * (x * x + z * z), 2f * (y * z - x * w), pose.Pos.Y,
            2f * (x * z - y * w), 2f * (y * z + x * w), 1f - 2f * (x * x + y * y), pose.Pos.Z,
            0f, 0f, 0f, 1f,
        };
    }
}
