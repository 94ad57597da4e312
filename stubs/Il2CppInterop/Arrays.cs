// Stand-in for Il2CppInterop's array wrappers (Il2CppInterop.Runtime.InteropTypes.Arrays): a
// fixed-length array in the game's runtime, made from a length or copied from a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>, UnityEngine.ICopyable
    {
        /// <summary>
        /// Elements live in this managed array, whereas Il2CppInterop's real array wrappers read
        /// and write the array memory of the game's runtime through a native pointer.
        /// </summary>
        private T[] _items;

        /// <summary>A managed copy, as the wrappers give (the plug-in writes EncodeToPNG's bytes to a file).</summary>
        public static implicit operator T[](Il2CppArrayBase<T> arr) => arr == null ? null : (T[])arr._items.Clone();

        object UnityEngine.ICopyable.CopyWith(Func<object, object> remap)
        {
            var copy = (Il2CppArrayBase<T>)MemberwiseClone();
            copy.Reborn();
            copy._items = System.Array.ConvertAll(_items, e => (T)remap(e));
            return copy;
        }

        internal Il2CppArrayBase(long size) { _items = new T[size]; }
        internal Il2CppArrayBase(T[] arr) { _items = (T[])arr.Clone(); }

        public int Length => _items.Length;
        public int Count => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(size) { }
        public Il2CppStructArray(T[] arr) : base(arr) { }

        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(size) { }
        public Il2CppReferenceArray(T[] arr) : base(arr) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
    }
}
