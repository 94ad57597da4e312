// Stand-in for Il2CppInterop's view of IL2CPP method infos (Il2CppInteropUtils, Il2CppMethodInfo,
// UnityVersionHandler), and for what IL2CPP gives a generated method: its method-info block and
// its native code, registered with kernel32 (stubs/kernel32) as a runtime registers code it emits.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        /// The static `NativeMethodInfoPtr_…` field of the method's declaring class that holds this
        /// method's info block (see StandInMethodInfo.For); null when the method has none.
        public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method)
        {
            const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var field in method.DeclaringType?.GetFields(statics) ?? Array.Empty<FieldInfo>())
                if (field.Name.StartsWith("NativeMethodInfoPtr_") && field.FieldType == typeof(IntPtr) &&
                    Runtime.Runtime.StandInMethodInfo.IsFor((IntPtr)field.GetValue(null), method))
                    return field;
            return null;
        }
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// IL2CPP's method info, the parts read here. The code address comes first.
    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppMethodInfo
    {
        public IntPtr methodPointer;
        /// ECMA method attributes (0x0400: abstract).
        public ushort flags;
    }

    public sealed unsafe class Il2CppMethodInfoView
    {
        private readonly Il2CppMethodInfo* _info;
        internal Il2CppMethodInfoView(Il2CppMethodInfo* info) { _info = info; }
        public ushort Flags => _info->flags;
        public IntPtr MethodPointer => _info->methodPointer;
    }

    public static unsafe class UnityVersionHandler
    {
        public static Il2CppMethodInfoView Wrap(Il2CppMethodInfo* info) => new(info);
    }

    /// <summary>
    /// Gives a game stand-in method what IL2CPP gives a generated one: a native code block of its
    /// own (unmanaged, its own address, at least 16 bytes, holding the method's IL bytes), registered
    /// with kernel32's function tables, and a method-info block pointing at it.
    /// Convention for game stand-in classes: each method the plug-in patches gets a field
    /// <code>private static readonly IntPtr NativeMethodInfoPtr_Hit = StandInMethodInfo.For(typeof(Hitbox), nameof(Hit));</code>
    /// in the class that declares it (pass the parameter types when the name is overloaded; any field
    /// name that starts with NativeMethodInfoPtr_ will do). A method without one is refused by
    /// NativeCode, as a method that is not a generated one.
    /// </summary>
    public static unsafe class StandInMethodInfo
    {
        private const int MinBytes = 16;
        private static readonly Dictionary<IntPtr, MethodBase> Made = new();

        [DllImport("kernel32.dll")]
        private static extern byte RtlAddFunctionTable(IntPtr functionTable, uint entryCount, ulong baseAddress);

        /// The method-info block for type's method. sharesCodeWith (another block from here) makes
        /// the method share that one's code, as a compiler folding identical methods does.
        public static IntPtr For(Type type, string method, Type[] parameters = null, IntPtr sharesCodeWith = default)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var m = (parameters == null ? type.GetMethod(method, all) : type.GetMethod(method, all, null, parameters, null))
                ?? throw new MissingMethodException(type.FullName, method);
            lock (Made)
            {
                var code = sharesCodeWith != IntPtr.Zero ? ((Il2CppMethodInfo*)sharesCodeWith)->methodPointer : Code(m);
                var info = (Il2CppMethodInfo*)Marshal.AllocHGlobal(sizeof(Il2CppMethodInfo));
                *info = new Il2CppMethodInfo { methodPointer = code, flags = (ushort)m.Attributes };
                Made[(IntPtr)info] = m;
                return (IntPtr)info;
            }
        }

        internal static bool IsFor(IntPtr info, MethodBase method)
        {
            lock (Made) return Made.TryGetValue(info, out var m) && m.HasSameMetadataDefinitionAs(method);
        }

        /// A code block of the method's IL bytes, described to kernel32 by one RUNTIME_FUNCTION
        /// (begin, end, unwind data) relative to the 64 KiB boundary below it.
        private static IntPtr Code(MethodInfo m)
        {
            var il = m.GetMethodBody()?.GetILAsByteArray() ?? Array.Empty<byte>();
            var size = Math.Max(MinBytes, il.Length);
            var code = Marshal.AllocHGlobal(size);
            new Span<byte>((void*)code, size).Clear();
            il.CopyTo(new Span<byte>((void*)code, size));
            var imageBase = (ulong)code & ~0xFFFFUL;
            var entry = (uint*)Marshal.AllocHGlobal(12);
            entry[0] = (uint)((ulong)code - imageBase);
            entry[1] = entry[0] + (uint)size;
            entry[2] = 0;
            if (RtlAddFunctionTable((IntPtr)entry, 1, imageBase) == 0)
                throw new InvalidOperationException("kernel32's function tables are full");
            return code;
        }
    }
}
