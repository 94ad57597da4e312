/*
 * Draws fading gold copies of slowed enemies at their earlier poses. Update takes the enemy list
 * each call and does three things in order. First, Make builds a record for any enemy seen for the
 * first time. Then Step copies that enemy's bone transforms into a five-slot ring every 0.1 s and
 * poses two hidden-by-default copies from two and four snapshots back. Last, enemies missing from
 * the list are released. The records live in Live, keyed by the enemy's native pointer. They share
 * one holder object, two materials (one per copy index) and one white texture, all built lazily
 * and kept until the process ends. Clear destroys every copy.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Collections.Generic;
using SpellBrigadeHourglassMage.Core;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>Copies of a slowed enemy's recent poses, standing where it stood before.</summary>
/// <remarks>
/// Every <see cref="Every"/> seconds the enemy's pose is stored in a ring; each ghost shows the pose
/// from a fixed number of snapshots ago, and stays hidden while the enemy has barely moved.
/// </remarks>
internal static class TimeGhosts
{
    /// <summary>Ghosting cost scales with the number of enemies covered.</summary>
    public const int MaxEnemies = 16;

    /// <summary>Snapshots kept per enemy, as a ring.</summary>
    private const int Slots = 5;

    /// <summary>Seconds between snapshots.</summary>
    private const float Every = 0.1f;

    /// <summary>Closer to where the enemy is now than this, the ghost stays hidden.</summary>
    private const float MinGap = 0.12f;

    /// <summary>Where each ghost shows the enemy from, in snapshots ago, with how visible it is.</summary>
    private static readonly int[] Show = { 2, 4 };
    /// <summary>
    /// Indexed in step with Show. Mats and each record's Ghosts are also sized or indexed by copy
    /// index, so Show, Alpha and Mats must have matching lengths.
    /// </summary>
    private static readonly float[] Alpha = { 0.45f, 0.22f };

    private static readonly UnityEngine.Color Gold = new(1.0f, 0.82f, 0.40f, 1f);
    private static readonly UnityEngine.Color GoldGlow = new(1.2f, 0.85f, 0.3f, 1f);

    /// <remarks>
    /// A <em>copy</em> of a skinned enemy is posed, bone for bone — drawing the original again
    /// elsewhere would draw its single mesh in one place.  A static one is drawn as a copy of its
    /// mesh, in the place it was.
    /// </remarks>
    private sealed class Snap
    {
        /// <summary>
        /// The enemy root's world position when the snapshot was taken. Step compares it against
        /// the newest snapshot's to decide whether a copy shows.
        /// </summary>
        public UnityEngine.Vector3 Anchor;
        /// <summary>
        /// False until Step first writes this slot, so a copy stays hidden until the ring holds a
        /// pose that old.
        /// </summary>
        public bool Valid;
        /// <summary>
        /// Indexed like the record's Src array and sized to its bone count in Make, so Step only
        /// overwrites values and never allocates.
        /// </summary>
        public UnityEngine.Vector3[] Pos = System.Array.Empty<UnityEngine.Vector3>();
        public UnityEngine.Quaternion[] Rot = System.Array.Empty<UnityEngine.Quaternion>();
        public UnityEngine.Vector3[] Scale = System.Array.Empty<UnityEngine.Vector3>();
    }

    private sealed class Ghost
    {
        public UnityEngine.GameObject Go;
        public UnityEngine.Transform[] Bones = System.Array.Empty<UnityEngine.Transform>();
    }

    private sealed class Ghosted
    {
        public UnityEngine.SkinnedMeshRenderer Skin;
        public MeshFilter Rigid;
        public UnityEngine.Transform Anchor;
        /// <summary>
        /// Time of the next snapshot. Step does nothing before it, so snapshots come at most every
        /// 0.1 s whatever the frame rate.
        /// </summary>
        public float Next;
        public bool Seen;
        public UnityEngine.Transform[] Src = System.Array.Empty<UnityEngine.Transform>();
        public readonly Snap[] Ring = new Snap[Slots];
        /// <summary>
        /// Index of the newest snapshot. It starts at -1 so the first Step writes slot 0.
        /// </summary>
        public int Head = -1;
        public readonly Ghost[] Ghosts = new Ghost[Show.Length];
    }

    private static readonly Dictionary<System.IntPtr, Ghosted> Live = new();
    private static UnityEngine.GameObject _holder;
    private static Texture2D _white;
    /// <summary>
    /// Counts Make calls so only the first six copied enemies are logged.
    /// </summary>
    private static int _logged;
    private static readonly UnityEngine.Material[] Mats = new UnityEngine.Material[2];

    /// <summary>Snapshots and poses the copies of the enemies given; enemies no longer given are put away.</summary>
    public static void Update(System.Collections.Generic.IList<Enemy> inside, float now)
    {
        // Cleared each pass. Any record left unmarked after the loop is released, whether its
        // enemy is gone, over the cap or failed in Step.
        foreach (Ghosted r in Live.Values) r.Seen = false;
        int kept = 0;
        foreach (Enemy e in inside)
        {
            // The cap counts non-null enemies in list order. With twenty in the list, the last
            // four get no copies, and any records they had are released.
            if (e == null || kept >= MaxEnemies) continue;
            kept++;
            if (!Live.TryGetValue(e.Pointer, out Ghosted r))
            {
                try { r = Make(e); }
                catch (System.Exception x)
                {
                    ModLog.ErrorThrottled("timeghosts-make", x, UnityEngine.Time.realtimeSinceStartup, 30f);
                    r = null;
                }
                // A null or failed Make is not stored, so the enemy is tried again on the next
                // Update.
                if (r == null) continue;
                Live[e.Pointer] = r;
            }
            r.Seen = true;
            try { Step(r, now); }
            catch (System.Exception x)
            {
                // One enemy failing to be copied is never worth failing the round over.
                ModLog.ErrorThrottled("timeghosts", x, UnityEngine.Time.realtimeSinceStartup, 30f);
                // Unmarking drops the record at the end of this call. The next Update then
                // rebuilds it from scratch with Make.
                r.Seen = false;
            }
        }
        if (Live.Count == 0) return;
        // Keys are gathered first because removing entries from Live while enumerating it would
        // throw.
        List<System.IntPtr> gone = null;
        foreach (KeyValuePair<System.IntPtr, Ghosted> kv in Live)
            if (!kv.Value.Seen) (gone ??= new List<System.IntPtr>()).Add(kv.Key);
        if (gone == null) return;
        foreach (System.IntPtr p in gone) { Release(Live[p]); Live.Remove(p); }
    }

    /// <summary>Puts the copies away and forgets them.</summary>
    public static void Clear()
    {
        foreach (Ghosted r in Live.Values) Release(r);
        Live.Clear();
    }

    /// <summary>How many enemies are currently being copied.</summary>
    public static int Count => Live.Count;

    /// <summary>Copies the model that actually gets painted, so the copy is the enemy's own shape.</summary>
    private static Ghosted Make(Enemy e)
    {
        UnityEngine.Transform root = e.visualsRoot != null ? e.visualsRoot : e.transform;
        SkinnedMeshRenderer skin = null;
        // Shared by both searches. The mesh-filter search only runs when no skinned mesh was
        // chosen, and then best is still 0.
        int best = 0;
        foreach (SkinnedMeshRenderer s in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            UnityEngine.Mesh m = s != null ? s.sharedMesh : null;
            // The comparison is strict, so a tie keeps the first renderer found, and an empty mesh
            // is never chosen.
            if (m == null || !s.enabled || m.vertexCount <= best) continue;
            best = m.vertexCount;
            skin = s;
        }
        MeshFilter rigid = null;
        if (skin == null)
        {
            foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(false))
            {
                UnityEngine.Mesh m = f != null ? f.sharedMesh : null;
                if (m == null) continue;
                MeshRenderer mr = f.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled || m.vertexCount <= best) continue;
                best = m.vertexCount;
                rigid = f;
            }
        }
        if (skin == null && rigid == null) return null;

        Ghosted g = new() { Skin = skin, Rigid = rigid, Anchor = e.transform };
        if (skin != null)
        {
            Il2CppReferenceArray<UnityEngine.Transform> src = skin.bones;
            // Copied into a managed array. Null entries stay in place and Step skips them.
            g.Src = new UnityEngine.Transform[src != null ? src.Length : 0];
            for (int i = 0; i < g.Src.Length; i++) g.Src[i] = src[i];
        }
        else
            g.Src = new[] { rigid.transform };
        int bones = g.Src.Length;
        for (int i = 0; i < Slots; i++)
            g.Ring[i] = new Snap { Pos = new UnityEngine.Vector3[bones], Rot = new UnityEngine.Quaternion[bones], Scale = new UnityEngine.Vector3[bones] };

        UnityEngine.Mesh mesh = skin != null ? skin.sharedMesh : rigid.sharedMesh;
        // At least one material slot, even if the mesh reports no submeshes.
        int subMeshes = System.Math.Max(1, mesh.subMeshCount);
        for (int k = 0; k < Show.Length; k++)
            g.Ghosts[k] = NewGhost(k, mesh, subMeshes, skin, bones);

        if (_logged++ < 6)
            ModLog.Info($"Time ghosts: '{e.gameObject.name}' via {(skin != null ? "a posed copy of '" + skin.name + "' (" + bones + " bones)" : "the mesh of '" + rigid.name + "'")}, {best} vertices.");
        return g;
    }

    private static void Step(Ghosted g, float now)
    {
        if (now < g.Next) return;
        g.Next = now + Every;
        g.Head = (g.Head + 1) % Slots;
        Snap cur = g.Ring[g.Head];
        for (int i = 0; i < g.Src.Length; i++)
        {
            UnityEngine.Transform t = g.Src[i];
            if (t == null) continue;
            cur.Pos[i] = t.position;
            cur.Rot[i] = t.rotation;
            cur.Scale[i] = t.lossyScale;
        }
        cur.Anchor = g.Anchor != null ? g.Anchor.position : UnityEngine.Vector3.zero;
        cur.Valid = true;

        for (int k = 0; k < Show.Length; k++)
        {
            Ghost ghost = g.Ghosts[k];
            if (ghost == null) continue;
            // Adding Slots*2 keeps the index non-negative. With Head = 1 and Show = 4, (1 - 4 +
            // 10) % 5 = 2, the slot written four snapshots ago, about 0.4 s back.
            Snap s = g.Ring[(g.Head - Show[k] + Slots * 2) % Slots];
            // Compared squared: the copy shows only if the enemy has moved more than 0.12 units
            // (0.0144 squared) since that snapshot.
            bool moved = s.Valid && (s.Anchor - cur.Anchor).sqrMagnitude > MinGap * MinGap;
            if (moved)
            {
                if (g.Skin != null)
                    for (int i = 0; i < ghost.Bones.Length; i++)
                    {
                        // Copy bones are flat children of the copy root, so each one is placed
                        // directly in world space from the stored pose.
                        ghost.Bones[i].SetPositionAndRotation(s.Pos[i], s.Rot[i]);
                        ghost.Bones[i].localScale = s.Scale[i];
                    }
                else
                {
                    ghost.Go.transform.SetPositionAndRotation(s.Pos[0], s.Rot[0]);
                    ghost.Go.transform.localScale = s.Scale[0];
                }
            }
            // Toggled only on change, so a copy that stays shown or hidden costs no SetActive
            // call.
            if (ghost.Go.activeSelf != moved) ghost.Go.SetActive(moved);
        }
    }

    private static Ghost NewGhost(int k, UnityEngine.Mesh mesh, int subMeshes, SkinnedMeshRenderer skin, int bones)
    {
        if (_holder == null)
        {
            // Every copy is parented here. The holder survives scene loads, and each copy is
            // destroyed through Release.
            _holder = new UnityEngine.GameObject("HourglassMage_TimeGhosts");
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }
        // Built once per copy index and shared by every enemy. The render queue is 3005 for the
        // nearer copy and 3004 for the farther one, each faded by its own Alpha.
        if (Mats[k] == null)
        {
            _white ??= White();
            Mats[k] = GameVfx.Glow("TimeGhost" + k, _white, Gold, GoldGlow, 3005 - k, false);
            GameVfx.SetGlow(Mats[k], Gold, GoldGlow, Alpha[k]);
        }
        UnityEngine.GameObject go = new("Ghost" + k);
        go.transform.SetParent(_holder.transform, false);
        Ghost ghost = new() { Go = go };
        Renderer rend;
        if (skin != null)
        {
            ghost.Bones = new UnityEngine.Transform[bones];
            // sm.bones only takes an Il2Cpp array, so the same transforms are stored in both it
            // and ghost.Bones.
            Il2CppReferenceArray<UnityEngine.Transform> arr = new(bones);
            for (int i = 0; i < bones; i++)
            {
                UnityEngine.Transform b = new UnityEngine.GameObject("b" + i).transform;
                b.SetParent(go.transform, false);
                ghost.Bones[i] = b;
                arr[i] = b;
            }
            SkinnedMeshRenderer sm = go.AddComponent<SkinnedMeshRenderer>();
            sm.sharedMesh = mesh;
            sm.bones = arr;
            // The root bone is found by matching native pointers against the source bones; it
            // defaults to index 0 if nothing matches.
            int root = 0;
            Il2CppReferenceArray<UnityEngine.Transform> srcBones = skin.bones;
            if (skin.rootBone != null && srcBones != null)
                for (int i = 0; i < srcBones.Length; i++)
                    if (srcBones[i] != null && srcBones[i].Pointer == skin.rootBone.Pointer) root = i;
            if (bones > 0) sm.rootBone = ghost.Bones[root];
            // Keeps the skinned copy's bounds following its moved bones, so stale bounds cannot
            // cull it.
            sm.updateWhenOffscreen = true;
            rend = sm;
        }
        else
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            rend = go.AddComponent<MeshRenderer>();
        }
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        if (Mats[k] != null)
        {
            // One copy of the shared material per submesh, so every part of the mesh draws in
            // gold.
            Il2CppReferenceArray<UnityEngine.Material> mats = new(subMeshes);
            for (int i = 0; i < subMeshes; i++) mats[i] = Mats[k];
            rend.sharedMaterials = mats;
        }
        // Starts hidden. Step shows it once a valid old snapshot lies far enough from the enemy's
        // current position.
        go.SetActive(false);
        return ghost;
    }

    private static void Release(Ghosted g)
    {
        // Only the copies are destroyed. Materials, holder and texture stay for later enemies.
        foreach (Ghost ghost in g.Ghosts)
            if (ghost?.Go != null) UnityEngine.Object.Destroy(ghost.Go);
    }

    private static Texture2D White()
    {
        // A 4×4 opaque white texture used as the mask for the glow materials.
        var pix = new UnityEngine.Color32[4 * 4];
        for (int i = 0; i < 16; i++) pix[i] = new UnityEngine.Color32(255, 255, 255, 255);
        Texture2D t = new(4, 4, UnityEngine.TextureFormat.RGBA32, false) { name = "HourglassMage_White" };
        t.SetPixels32(pix);
        t.Apply();
        t.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
        return t;
    }
}
