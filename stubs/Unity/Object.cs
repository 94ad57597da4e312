// Stand-in for the engine's object base (UnityEngine.Object): the live objects, Unity's "== null"
// once destroyed, destruction at the end of the frame, Instantiate cloning a hierarchy with its
// components (references inside the copy point at the copy), DontDestroyOnLoad and the searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Combined and tested bit by bit; nothing is hidden on this host, so HideAndDontSave is DontSave.</summary>
    [Flags]
    public enum HideFlags { DontSave = 1, DontUnloadUnusedAsset = 2, HideAndDontSave = DontSave }

    /// <summary>A copy made by Instantiate: collections of the game's runtime copy themselves,
    /// passing each element through <c>remap</c>.</summary>
    internal interface ICopyable
    {
        object CopyWith(Func<object, object> remap);
    }

#pragma warning disable CS0660, CS0661 // equality stays by reference; == is Unity's
    public partial class Object : Il2CppSystem.Object
    {
        /// <summary>Every object not yet destroyed, in order of creation.</summary>
        internal static readonly List<Object> Live = new();
        private static readonly List<(Object obj, float at)> Doomed = new();
        private static int _nextId;

        private string _name = "";
        private int _id;
        internal bool Destroyed;

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer)
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

        private static bool Gone(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object x, Object y) => Gone(x) || Gone(y) ? Gone(x) && Gone(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !Gone(exists);

        // ---- lifetime ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroyed at the end of the frame in which <paramref name="t"/> seconds have passed.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (Gone(obj)) return;
            Doomed.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!Gone(obj)) obj.DestroyNow();
        }

        /// <summary>The end-of-frame step: destroys what is due.</summary>
        internal static void DestroyDue()
        {
            var due = Doomed.Where(d => d.at <= Time.time).ToList();
            Doomed.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) if (!d.obj.Destroyed) d.obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            Destroyed = true;
            WasCollected = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Unlike Unity, which accepts only a root GameObject or a component on one, this stub
            // also accepts a child object or its component and then keeps that object's whole root
            // hierarchy across loads.
            if (go != null) go.transform.root.gameObject.SceneHandle = SceneManager.KeptHandle;
        }

        // ---- searches ----

        /// <summary>Live objects of the type; engine objects in a scene only while active there.</summary>
        private static IEnumerable<Object> InScene(Type type) => Live.ToList().Where(o => type.IsInstanceOfType(o) && (o switch
        {
            GameObject g => g.activeInHierarchy && g.scene.IsValid(),
            Component c => c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid(),
            _ => true,
        }));

        internal static Il2CppReferenceArray<Object> AllOf(Type type) =>
            new(Live.Where(o => type.IsInstanceOfType(o)).ToArray());

        public static T FindObjectOfType<T>() where T : Object => (T)InScene(typeof(T)).FirstOrDefault();
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) => new(InScene(type.Managed).ToArray());

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (Gone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = (original as GameObject) ?? (original as Component)?.gameObject;
            if (root == null)
            {
                var copy = original.Bare(map);
                copy.Remap(map);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            CopyTree(root, map);
            foreach (var c in map.Values.ToList()) c.Remap(map);
            var clone = (GameObject)map[root];
            clone.name = root.name + "(Clone)";
            Transform t = clone.transform, from = root.transform;
            t.DetachFromCopiedParent();
            clone.SceneHandle = SceneManager.GetActiveScene().handle;
            if (parent == null || worldPositionStays) { t.localPosition = from.position; t.localRotation = from.rotation; t.localScale = from.lossyScale; }
            if (parent != null) t.SetParent(parent, worldPositionStays);
            clone.RefreshBehaviours();
            return (T)map[original];
        }

        private static void CopyTree(GameObject go, Dictionary<Object, Object> map)
        {
            go.Bare(map);
            foreach (var c in go.Components) c.Bare(map);
            foreach (var child in go.transform.Children) CopyTree(child.gameObject, map);
        }

        /// <summary>A field-for-field copy that is a new object of its own.</summary>
        private Object Bare(Dictionary<Object, Object> map)
        {
            // This copies every field, serialized or not, where Unity's Instantiate copies
            // serialized data. Remap then copies arrays, List<T> and ICopyable values and points
            // references inside them at the copies, so any other collection, such as a Dictionary,
            // stays shared with the original.
            var copy = (Object)MemberwiseClone();
            copy.Reborn();
            copy._id = ++_nextId;
            copy.Destroyed = false;
            Live.Add(copy);
            copy.ResetEngineState();
            map[this] = copy;
            return copy;
        }

        /// <summary>Per-object engine bookkeeping a copy starts without (lifecycle calls, coroutines).</summary>
        internal virtual void ResetEngineState() { }

        private static readonly Dictionary<Type, FieldInfo[]> FieldsOf = new();

        private void Remap(Dictionary<Object, Object> map)
        {
            object Swap(object v) => v switch
            {
                Object o when map.TryGetValue(o, out var c) => c,
                string => v,
                Array a => CopyArray(a, Swap),
                ICopyable cp => cp.CopyWith(Swap),
                IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>) => CopyList(l, Swap),
                _ => v,
            };
            foreach (var f in Fields(GetType()))
            {
                var v = f.GetValue(this);
                if (v != null) f.SetValue(this, Swap(v));
            }
        }

        private static Array CopyArray(Array a, Func<object, object> swap)
        {
            var copy = (Array)a.Clone();
            if (!a.GetType().GetElementType().IsValueType)
                for (int i = 0; i < copy.Length; i++) copy.SetValue(swap(copy.GetValue(i)), i);
            return copy;
        }

        private static IList CopyList(IList l, Func<object, object> swap)
        {
            var copy = (IList)Activator.CreateInstance(l.GetType());
            foreach (var e in l) copy.Add(swap(e));
            return copy;
        }

        private static FieldInfo[] Fields(Type type)
        {
            lock (FieldsOf)
            {
                if (FieldsOf.TryGetValue(type, out var f)) return f;
                var all = new List<FieldInfo>();
                for (var t = type; t != typeof(Il2CppObjectBase); t = t.BaseType)
                    all.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => !x.FieldType.IsValueType));
                return FieldsOf[type] = all.ToArray();
            }
        }
    }
}
