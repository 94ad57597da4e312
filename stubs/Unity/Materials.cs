// Stand-in for the engine's shaders and materials (UnityEngine.Shader, Material, MaterialPropertyBlock,
// UnityEngine.Rendering's enums): a shader declares its properties by name, a material keeps the values
// set on it by property id, a copy takes the source's values. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private static readonly Dictionary<string, Shader> ByName = new();
        internal readonly HashSet<int> Properties;
        internal readonly int Queue;

        private Shader(string name, int queue, string[] properties)
        {
            this.name = name;
            Queue = queue;
            Properties = new HashSet<int>(properties.Select(PropertyToID));
        }

        /// <summary>A shader of the build, found by Find from then on. The game stand-in declares its own.</summary>
        internal static Shader Declare(string name, int queue, params string[] properties)
        {
            lock (ByName) return ByName[name] = new Shader(name, queue, properties);
        }

        static Shader()
        {
            // The engine's and the render pipeline's shaders the plug-in asks for, and the game's own
            // shaders it names, with the properties it reads on them.
            Declare("Sprites/Default", 3000, "_MainTex", "_Color");
            Declare("UI/Default", 3000, "_MainTex", "_Color");
            Declare("Universal Render Pipeline/Lit", 2000, "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_AlphaClip", "_Cutoff");
            Declare("Universal Render Pipeline/Unlit", 2000, "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_AlphaClip", "_Cutoff");
            Declare("Universal Render Pipeline/Particles/Unlit", 3000, "_BaseMap", "_BaseColor", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_AlphaClip", "_Cutoff");
            Declare("Shader Graphs/MagicGlow", 3000, "_diffuse", "_Emmision", "_Color", "_EmmisionColor", "_alpha");
            Declare("Shader Graphs/MagicCircle", 3000, "_BaseMap", "_BaseColor", "_EmissionColor", "_IntensityOverWrite");
            Declare("Shader Graphs/MagicCone", 3000, "_Color1", "_Color2", "_EmissionColor", "_alpha");
        }

        public static Shader Find(string name)
        {
            lock (ByName) return ByName.TryGetValue(name, out var s) ? s : null;
        }

        /// <summary>One id per property name, the same for every shader.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        /// <summary>Every shader of the build runs on this host's (absent) graphics device.</summary>
        public bool isSupported => true;
    }

    /// <summary>Values by property id, as a material and a property block keep them.</summary>
    internal sealed class PropertyValues
    {
        internal readonly Dictionary<int, object> Values = new();

        internal PropertyValues Copy()
        {
            var c = new PropertyValues();
            foreach (var kv in Values) c.Values[kv.Key] = kv.Value;
            return c;
        }

        internal T Get<T>(int id, T none) => Values.TryGetValue(id, out var v) && v is T t ? t : none;
        internal bool Has<T>(int id) => Values.TryGetValue(id, out var v) && v is T;
    }

    public partial class Material : Object
    {
        private Shader _shader;
        private PropertyValues _values = new();
        private HashSet<string> _keywords = new();
        private int _queue = -1;

        public Material(Shader shader) { _shader = shader; }

        public Material(Material source)
        {
            _shader = source._shader;
            _values = source._values.Copy();
            _keywords = new HashSet<string>(source._keywords);
            _queue = source._queue;
            name = source.name;
        }

        internal override void ResetEngineState()
        {
            _values = _values.Copy();
            _keywords = new HashSet<string>(_keywords);
        }

        public Shader shader { get => _shader; set => _shader = value; }

        /// <summary>-1 (the default) takes the shader's queue.</summary>
        public int renderQueue
        {
            get => _queue >= 0 ? _queue : _shader?.Queue ?? 2000;
            set => _queue = value;
        }

        public bool HasProperty(int nameID) => _shader != null && _shader.Properties.Contains(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => _values.Values[nameID] = value;
        public float GetFloat(int nameID) => _values.Get(nameID, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => _values.Values[nameID] = value;
        public Color GetColor(int nameID) => _values.Get(nameID, new Color(0f, 0f, 0f, 0f));
        public Vector4 GetVector(int nameID) => _values.Values.TryGetValue(nameID, out var v) && v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : _values.Get(nameID, new Vector4(0f, 0f, 0f, 0f));
        public void SetTexture(int nameID, Texture value) => _values.Values[nameID] = value;
        public Texture GetTexture(int nameID) => _values.Get<Texture>(nameID, null);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    /// <summary>Per-renderer overrides; a renderer hands out and takes copies.</summary>
    public sealed partial class MaterialPropertyBlock : Il2CppSystem.Object
    {
        internal PropertyValues Values = new();

        public void SetFloat(int nameID, float value) => Values.Values[nameID] = value;
        public float GetFloat(int nameID) => Values.Get(nameID, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => Values.Has<float>(nameID);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
    }
}
