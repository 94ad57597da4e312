// Stand-in for the game runtime's own library as Il2CppInterop wraps it (Il2CppSystem: List,
// Dictionary, Action, Guid) and for DelegateSupport, which turns a managed delegate into one of them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Il2CppSystem
{
    /// <summary>A delegate of the game's runtime: it calls the managed delegate it was made from.</summary>
    public abstract class Delegate : Object
    {
        /// <summary>
        /// Keeps the managed delegate itself and Invoke calls it directly, whereas Il2CppInterop's
        /// real Il2CppSystem.Delegate wraps a delegate object in the game's runtime.
        /// </summary>
        internal System.Delegate Target;
        protected Delegate(System.Delegate target) { Target = target; }
    }

    public sealed class Action : Delegate
    {
        internal Action(System.Delegate target) : base(target) { }
        public void Invoke() => ((System.Action)Target)();
    }

    public sealed class Action<T> : Delegate
    {
        internal Action(System.Delegate target) : base(target) { }
        public void Invoke(T obj) => ((System.Action<T>)Target)(obj);
    }

    public struct Guid : IEquatable<Guid>
    {
        private readonly System.Guid _value;
        private Guid(System.Guid value) { _value = value; }

        public static Guid Parse(string input) => new(System.Guid.Parse(input));

        public bool Equals(Guid other) => _value == other._value;
        public override bool Equals(object obj) => obj is Guid g && Equals(g);
        public override int GetHashCode() => _value.GetHashCode();
        public static bool operator ==(Guid a, Guid b) => a.Equals(b);
        public static bool operator !=(Guid a, Guid b) => !a.Equals(b);
        public override string ToString() => _value.ToString();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, UnityEngine.ICopyable
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        object UnityEngine.ICopyable.CopyWith(Func<object, object> remap)
        {
            var copy = new List<T>();
            foreach (var e in _items) copy.Add((T)remap(e));
            return copy;
        }

        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public bool Contains(T item) => _items.Contains(item);
        public void Clear() => _items.Clear();
        /// <summary>
        /// Hands out the managed list's enumerator, where the runtime's own List gives its own
        /// Enumerator type; a foreach loop walks either one the same way.
        /// </summary>
        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public void Add(TKey key, TValue value) => _items.Add(key, value);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public void Clear() => _items.Clear();
        public System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Wraps <paramref name="delegate"/> in the runtime delegate type <typeparamref name="TIl2Cpp"/>;
        /// throws when the signatures differ.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(System.Delegate @delegate) where TIl2Cpp : Il2CppSystem.Delegate
        {
            var want = typeof(TIl2Cpp).GetMethod("Invoke").GetParameters().Select(p => p.ParameterType);
            if (!want.SequenceEqual(@delegate.Method.GetParameters().Select(p => p.ParameterType)))
                throw new ArgumentException($"{@delegate.GetType()} does not match {typeof(TIl2Cpp)}");
            return (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { @delegate }, null);
        }
    }
}
