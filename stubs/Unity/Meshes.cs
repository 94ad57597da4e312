// Stand-in for the engine's meshes and renderers (UnityEngine.Mesh, Bounds, BoneWeight, Renderer,
// MeshRenderer, MeshFilter, SkinnedMeshRenderer, TrailRenderer, Collider, PrimitiveType and
// GameObject.CreatePrimitive): meshes keep their arrays and compute their bounds; renderers keep their
// materials and property block, and report world bounds from their mesh. Nothing is drawn.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// The engine's PrimitiveType also has Sphere, Capsule, Cylinder, Cube and Plane, with Quad as
    /// 5; here Quad is the only member, so its number is 0.
    /// </summary>
    public enum PrimitiveType { Quad }

    public partial struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        /// <summary>Grows the size by <paramref name="amount"/> on every axis (half on each side).</summary>
        public void Expand(float amount) => extents += new Vector3(amount, amount, amount) * 0.5f;

        public void Encapsulate(Vector3 point)
        {
            Vector3 a = min, b = max;
            SetMinMax(new Vector3(Math.Min(a.x, point.x), Math.Min(a.y, point.y), Math.Min(a.z, point.z)),
                      new Vector3(Math.Max(b.x, point.x), Math.Max(b.y, point.y), Math.Max(b.z, point.z)));
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        private void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        /// <summary>The box around these bounds' corners carried through <paramref name="m"/>.</summary>
        internal Bounds Through(Matrix4x4 m)
        {
            var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(center + Vector3.Scale(extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed partial class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private Vector4[] _tangents = Array.Empty<Vector4>();
        private Color[] _colors = Array.Empty<Color>();
        private int[] _triangles = Array.Empty<int>();
        private Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        private BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();

        public Mesh() { }

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        /// <summary>One triangle list per mesh here: one sub-mesh once triangles are set.</summary>
        public int subMeshCount => _triangles.Length > 0 ? 1 : 0;

        public Il2CppStructArray<Vector3> vertices { get => _vertices; set => _vertices = Copy(value); }
        public Il2CppStructArray<Vector3> normals { get => _normals; set => _normals = Copy(value); }
        public Il2CppStructArray<Vector2> uv { get => _uv; set => _uv = Copy(value); }
        public Il2CppStructArray<Vector4> tangents { get => _tangents; set => _tangents = Copy(value); }
        public Il2CppStructArray<Color> colors { get => _colors; set => _colors = Copy(value); }

        public Il2CppStructArray<Color32> colors32
        {
            get => _colors.Select(c => (Color32)c).ToArray();
            set => _colors = value == null ? Array.Empty<Color>() : value.Select(c => (Color)c).ToArray();
        }

        public Il2CppStructArray<Matrix4x4> bindposes { get => _bindposes; set => _bindposes = Copy(value); }
        public Il2CppStructArray<BoneWeight> boneWeights { get => _boneWeights; set => _boneWeights = Copy(value); }

        /// <summary>Checked against the vertices already set, and the bounds recomputed, as the engine does;
        /// out-of-range indices are refused with an error and leave the mesh as it was.</summary>
        public Il2CppStructArray<int> triangles
        {
            get => _triangles;
            set
            {
                int[] t = Copy(value);
                if (t.Length % 3 != 0 || t.Any(i => i < 0 || i >= _vertices.Length))
                {
                    Console.Error.WriteLine($"[engine] Mesh '{name}': failed setting triangles; some indices reference out-of-bounds vertices or the count is not a multiple of 3.");
                    return;
                }
                if (indexFormat == IndexFormat.UInt16 && _vertices.Length > 65536)
                {
                    Console.Error.WriteLine($"[engine] Mesh '{name}': {_vertices.Length} vertices need the 32-bit index format.");
                    return;
                }
                _triangles = t;
                RecalculateBounds();
            }
        }

        private static T[] Copy<T>(Il2CppArrayBase<T> a) => a == null ? Array.Empty<T>() : (T[])a;

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _uv = Array.Empty<Vector2>();
            _tangents = Array.Empty<Vector4>();
            _colors = Array.Empty<Color>();
            _triangles = Array.Empty<int>();
            _boneWeights = Array.Empty<BoneWeight>();
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex's normal: the sum of its triangles' face normals, normalized.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                var f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        internal static Mesh Quad()
        {
            var m = new Mesh { name = "Quad" };
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            m.normals = Enumerable.Repeat(Vector3.back, 4).ToArray();
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            m.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            return m;
        }

        internal static Mesh Cube()
        {
            var m = new Mesh { name = "Cube" };
            var v = new Vector3[24];
            var n = new Vector3[24];
            var uv = new Vector2[24];
            var t = new int[36];
            Vector3[] axes = { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, Vector3.back };
            for (int f = 0; f < 6; f++)
            {
                Vector3 a = axes[f], u = Math.Abs(a.y) > 0.5f ? Vector3.right : Vector3.up, r = Vector3.Cross(u, a);
                for (int k = 0; k < 4; k++)
                {
                    float su = (k & 1) == 0 ? -0.5f : 0.5f, sv = (k & 2) == 0 ? -0.5f : 0.5f;
                    v[f * 4 + k] = a * 0.5f + r * su + u * sv;
                    n[f * 4 + k] = a;
                    uv[f * 4 + k] = new Vector2(su + 0.5f, sv + 0.5f);
                }
                int b = f * 4;
                new[] { b, b + 2, b + 3, b, b + 3, b + 1 }.CopyTo(t, f * 6);
            }
            m.vertices = v;
            m.normals = n;
            m.uv = uv;
            m.triangles = t;
            return m;
        }
    }

    public partial class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private MaterialPropertyBlock _block = new();
        private bool _instanced;

        public Renderer() { }
        public Renderer(IntPtr pointer) : base(pointer) { }

        internal override void ResetEngineState() => _block = new MaterialPropertyBlock { Values = _block.Values.Copy() };

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
                _instanced = false;
            }
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new(_materials);
            set { _materials = value == null ? Array.Empty<Material>() : (Material[])value; _instanced = false; }
        }

        /// <summary>The renderer's own copies of its materials, made on first use, as the engine does.</summary>
        public Il2CppReferenceArray<Material> materials
        {
            get
            {
                if (!_instanced)
                {
                    for (int i = 0; i < _materials.Length; i++)
                        if (_materials[i] != null) _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
                    _instanced = true;
                }
                return new(_materials);
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get => _materials.Length > 0 ? materials[0] : null;
            set { sharedMaterial = value; _instanced = true; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.Values = _block.Values.Copy();
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block.Values = properties?.Values.Copy() ?? new PropertyValues();

        /// <summary>World-space box around what the renderer draws.</summary>
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new(transform.position, Vector3.zero);
    }

    public partial class MeshRenderer : Renderer
    {
        public MeshRenderer(IntPtr pointer) : base(pointer) { }

        internal override Bounds WorldBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds.Through(transform.localToWorldMatrix) : base.WorldBounds();
        }
    }

    public partial class MeshFilter : Component
    {
        private Mesh _mesh;
        private bool _instanced;

        public MeshFilter(IntPtr pointer) : base(pointer) { }

        public Mesh sharedMesh { get => _mesh; set { _mesh = value; _instanced = false; } }

        /// <summary>The filter's own copy of its mesh, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (!_instanced && _mesh != null) _mesh = Instantiate(_mesh);
                _instanced = true;
                return _mesh ??= new Mesh();
            }
            set => sharedMesh = value;
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = Array.Empty<Transform>();

        public SkinnedMeshRenderer(IntPtr pointer) : base(pointer) { }

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        /// <summary>
        /// Only stored in this stub: WorldBounds uses localBounds whether it is set or not, while
        /// the engine, with it on, computes the bounds from the skinned mesh every frame.
        /// </summary>
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }

        public Il2CppReferenceArray<Transform> bones
        {
            get => new(_bones);
            set => _bones = value == null ? Array.Empty<Transform>() : (Transform[])value;
        }

        /// <summary>Bounds relative to the root bone (the renderer's own transform when there is none).</summary>
        internal override Bounds WorldBounds() => localBounds.Through((rootBone != null ? rootBone : transform).localToWorldMatrix);
    }

    public partial class TrailRenderer : Renderer
    {
        public TrailRenderer(IntPtr pointer) : base(pointer) { }

        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        /// <summary>
        /// Empty here, since this stub keeps no trail points; the engine's TrailRenderer.Clear
        /// removes every point of the trail.
        /// </summary>
        public void Clear() { }
    }

    public partial class Collider : Component
    {
        public Collider(IntPtr pointer) : base(pointer) { }
    }

    public sealed partial class GameObject
    {
        private static Mesh _quad;
        private static Material _default;

        /// <summary>A new object with a shared mesh of the primitive (the quad), the pipeline's default lit
        /// material and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = _quad ??= Mesh.Quad();
            go.AddComponent<MeshRenderer>().sharedMaterial = _default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            // A plain Collider here; the engine's CreatePrimitive gives a quad a MeshCollider.
            go.AddComponent<Collider>();
            return go;
        }
    }
}
