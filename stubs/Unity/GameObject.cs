// Stand-in for the engine's scene objects (UnityEngine.GameObject, Component, Behaviour): a game
// object holds its components (its Transform first), is active in the hierarchy only while every
// ancestor is, and finds components on itself, its children or its parents.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal List<Component> Components = new();
        internal int SceneHandle;
        private bool _active = true;
        private bool _dying;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            SceneHandle = SceneManager.GetActiveScene().handle;
            AddComponent(typeof(Transform));
        }

        public Transform transform => (Transform)Components[0];
        /// <summary>
        /// Any int is kept as the layer in this stub, unlike Unity, which accepts only layers 0 to
        /// 31 and logs an error for any other value.
        /// </summary>
        public int layer { get; set; }
        public Scene scene => SceneManager.Of(transform.root.gameObject.SceneHandle);
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            RefreshBehaviours();
        }

        /// <summary>Gives every behaviour below the calls its new activity calls for.</summary>
        internal void RefreshBehaviours()
        {
            foreach (var mb in Below(true).OfType<MonoBehaviour>().ToList()) mb.Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Made through the class's (IntPtr) constructor, as the runtime makes injected classes.</summary>
        internal Component AddComponent(Type type)
        {
            if (!ClassInjector.IsKnown(type))
                throw new NotSupportedException($"{type.FullName} is not known to the game's runtime (ClassInjector.RegisterTypeInIl2Cpp)");
            var ptr = Il2CppObjectBase.NewPointer();
            var ctor = type.GetConstructor(new[] { typeof(IntPtr) });
            var c = (Component)(ctor != null ? ctor.Invoke(new object[] { ptr }) : Activator.CreateInstance(type, true));
            c.Owner = this;
            Components.Add(c);
            (c as MonoBehaviour)?.Refresh();
            return c;
        }

        // ---- lookup: the searches walk this object, then its children depth-first or its parents ----

        internal IEnumerable<Component> Below(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in Components) yield return c;
            foreach (var child in transform.Children.ToList())
                foreach (var c in child.gameObject.Below(includeInactive)) yield return c;
        }

        internal IEnumerable<Component> Above(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.Components) yield return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Il2CppSystem.Type type) => Components.FirstOrDefault(type.Managed.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => Below(includeInactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive) =>
            Below(includeInactive).FirstOrDefault(type.Managed.IsInstanceOfType);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) => new(Below(includeInactive).OfType<T>().ToArray());
        public T GetComponentInParent<T>(bool includeInactive = false) => Above(includeInactive).OfType<T>().FirstOrDefault();
        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive = false) => new(Above(includeInactive).OfType<T>().ToArray());

        internal override void DestroyNow()
        {
            if (Destroyed || _dying) return;
            _dying = true;
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyNow();
            for (int i = Components.Count - 1; i >= 0; i--) Components[i].DestroyNow();
            base.DestroyNow();
        }

        internal bool Dying => _dying;
    }

    public partial class Component : Object
    {
        internal GameObject Owner;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        internal override string GetName() => Owner?.name ?? "";
        internal override void SetName(string value) { if (Owner is not null) Owner.name = value; }

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public Component GetComponent(Il2CppSystem.Type type) => Owner.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => Owner.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) => Owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => Owner.GetComponentInParent<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive = false) => Owner.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            Owner?.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;

        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled
        {
            get => _enabled;
            set { _enabled = value; (this as MonoBehaviour)?.Refresh(); }
        }

        public bool isActiveAndEnabled => _enabled && Owner is not null && Owner.activeInHierarchy;
    }
}
