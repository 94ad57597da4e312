// Stand-in for the engine's cameras, lights and animators (UnityEngine.Camera, Light, Animator and its
// controller): a camera projects points as its lens would and renders nothing (its target is left as
// it is); an animator keeps its controller's parameters and the time spent in its current state.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        /// <summary>The object's tag; "MainCamera" marks the camera Camera.main answers.</summary>
        public string tag { get; set; } = "Untagged";
    }

    public partial class Camera : Behaviour
    {
        public Camera(IntPtr pointer) : base(pointer) { }

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>Width over height of what the camera draws into: its target, or the screen.</summary>
        private float Aspect => targetTexture != null ? (float)targetTexture.width / Math.Max(1, targetTexture.height) : (float)Screen.width / Math.Max(1, Screen.height);

        private static IEnumerable<Camera> Enabled() =>
            Object.Live.OfType<Camera>().Where(c => c.isActiveAndEnabled && c.gameObject.scene.IsValid());

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => Enabled().FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        public static Il2CppReferenceArray<Camera> allCameras => new(Enabled().ToArray());

        /// <summary>Nothing is drawn on this host: the target keeps what it holds.</summary>
        public void Render() { }

        /// <summary>x, y from 0 to 1 across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            var p = Quaternion.Inverse(t.rotation) * (position - t.position);
            float halfH = orthographic ? orthographicSize : MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z;
            if (halfH == 0f) return new Vector3(0.5f, 0.5f, p.z);
            return new Vector3(0.5f + p.x / (halfH * Aspect) * 0.5f, 0.5f + p.y / halfH * 0.5f, p.z);
        }
    }

    public enum LightType { Point }
    public enum LightShadows { None }

    public partial class Light : Behaviour
    {
        public Light(IntPtr pointer) : base(pointer) { }

        public LightType type { get; set; }
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public enum AnimatorControllerParameterType { Float, Bool }

    public partial class AnimatorControllerParameter : Il2CppSystem.Object
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public bool defaultBool { get; set; }
    }

    /// <summary>A controller: its parameters, and its states in order of precedence, each current while
    /// its bool parameter is on (the one with none is the fallback).</summary>
    public partial class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> Parameters = new();
        internal readonly List<(string Name, float Length, string While)> States = new();
    }

    public partial struct AnimatorStateInfo
    {
        public float length { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public partial class Animator : Behaviour
    {
        private Dictionary<int, float> _values = new();
        private RuntimeAnimatorController _controller;
        private string _state;
        private float _stateTime, _lastTime;

        public Animator(IntPtr pointer) : base(pointer) { }

        internal override void ResetEngineState()
        {
            _values = new Dictionary<int, float>(_values);
            _state = null;
        }

        /// <summary>A name's 32-bit FNV-1a hash.</summary>
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) { h ^= c; h *= 16777619; }
            return (int)h;
        }

        public float speed { get; set; } = 1f;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set { _controller = value; _values.Clear(); _state = null; }
        }

        public Il2CppReferenceArray<AnimatorControllerParameter> parameters =>
            new(_controller?.Parameters.ToArray() ?? Array.Empty<AnimatorControllerParameter>());

        private AnimatorControllerParameter Parameter(int id) => _controller?.Parameters.FirstOrDefault(p => p.nameHash == id);

        private float Value(int id)
        {
            var p = Parameter(id);
            if (p == null) return 0f;
            return _values.TryGetValue(id, out var v) ? v : p.type == AnimatorControllerParameterType.Bool ? (p.defaultBool ? 1f : 0f) : p.defaultFloat;
        }

        /// <summary>A parameter the controller lacks is not set, as the engine warns and goes on.</summary>
        private void Set(int id, float value)
        {
            if (Parameter(id) != null) _values[id] = value;
        }

        public bool GetBool(int id) => Value(id) != 0f;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f);
        public float GetFloat(int id) => Value(id);
        public void SetFloat(int id, float value) => Set(id, value);

        /// <summary>The state now current and how far into it the animator has played (at its speed).</summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var states = _controller?.States;
            if (states == null || states.Count == 0) return default;
            var now = states.FirstOrDefault(s => s.While == null || GetBool(s.While));
            if (now.Name == null) now = states[^1];
            float t = Time.time;
            if (now.Name != _state) { _state = now.Name; _stateTime = 0f; }
            else _stateTime += (t - _lastTime) * speed;
            _lastTime = t;
            return new AnimatorStateInfo
            {
                length = now.Length,
                normalizedTime = now.Length > 0f ? _stateTime / now.Length : 0f,
            };
        }
    }
}
