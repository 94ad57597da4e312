// Stand-in for Il2CppInterop's object model: the wrapper base (Il2CppObjectBase), Il2CppSystem.Object
// and Il2CppSystem.Type, Il2CppType.Of<T> and ClassInjector. Here the "native object" of a wrapper is
// the managed object itself; its Pointer is a unique number handed out when it is made.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract partial class Il2CppObjectBase
    {
        private static long _next = 0x10000000;

        /// <summary>The native object's address: unique per object, never zero.</summary>
        public IntPtr Pointer { get; private set; }

        /// <summary>True once the native object is gone (for engine objects: destroyed).</summary>
        public bool WasCollected { get; internal set; }

        protected Il2CppObjectBase() : this(IntPtr.Zero) { }

        protected Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : NewPointer();
        }

        /// <summary>A field-for-field copy becomes an object of its own.</summary>
        internal void Reborn() { Pointer = NewPointer(); WasCollected = false; }

        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _next, 0x20));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
    }
}

namespace Il2CppSystem
{
    public partial class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public Type GetIl2CppType() => Type.Of(GetType());
    }

    /// <summary>A runtime type as the game's runtime sees it; stands for the managed type it wraps.</summary>
    public class Type : Object
    {
        internal readonly System.Type Managed;
        private Type(System.Type managed) { Managed = managed; }

        private static readonly Dictionary<System.Type, Type> Known = new();
        internal static Type Of(System.Type t)
        {
            lock (Known)
            {
                if (!Known.TryGetValue(t, out var it)) Known[t] = it = new Type(t);
                return it;
            }
        }

        public string Name => Managed.Name;
        public string Namespace => Managed.Namespace;
        public string FullName => Managed.FullName;
        public override string ToString() => FullName;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Of(typeof(T));
    }
}


namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Records the managed classes made known to the game's runtime; the engine adds only
    /// known ones as components (the game's own classes are known from the start).</summary>
    public static class ClassInjector
    {
        private static readonly HashSet<System.Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (Registered) Registered.Add(typeof(T));
        }

        internal static bool IsKnown(System.Type type)
        {
            if (type.Assembly == typeof(ClassInjector).Assembly) return true;
            lock (Registered) return Registered.Contains(type);
        }
    }
}
