using System.Linq;
using System.Runtime.InteropServices;

namespace SpellBrigadeHourglassMage.Spell;

/// One thing's native code: where it starts, how long it is, and whether a detour there is safe.
/// The view is built once per thing and held.
internal sealed class NativeInfo
{
    public NativeInfo(string label) => Label = label;

    public string Label { get; }
    public nint Code { get; set; }
    public uint Size { get; set; }
    /// Why a detour here would be unsound. Null when one is fine.
    public string? Refusal { get; set; }

    /// <summary>
    /// CanPatch reports this string as its reason, both when it accepts and when it refuses.
    /// </summary>
    public override string ToString() =>
        Refusal ?? $"native 0x{Code.ToInt64():X}, {Size} bytes";
}

/// Finds and checks a method's compiled code. Detouring a method means writing a jump over its
/// bytes, so where those bytes begin, how long they are and whether anything else shares them
/// matters.
internal static class NativeCode
{
    /// Long enough to hold a five-byte jump overwriting a real method's opening.
    private const uint MinBytes = 16;

    /// <summary>
    /// This is the x64 unwind lookup. It returns a RUNTIME_FUNCTION whose begin and end offsets sit
    /// at bytes 0 and 4, relative to imageBase. Functions without unwind data return zero.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint RtlLookupFunctionEntry(ulong controlPc, out ulong imageBase, nint historyTable);

    /// Where Il2CppInterop keeps the method's native pointer: a `<Name>__MethodInfoPointer` in its
    /// wrapper class. nint.Zero when it can't be found.
    public static nint Pointer(System.Reflection.MethodBase method)
    {
        try
        {
            var field = Il2CppInterop.Common.Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method);
            if (field == null) return System.IntPtr.Zero;
            // The field holds the address of the method info struct. Its first pointer-sized value
            // is read as the code address.
            var infoPtr = (nint)field.GetValue(null)!;
            return infoPtr == System.IntPtr.Zero ? System.IntPtr.Zero : System.Runtime.InteropServices.Marshal.ReadIntPtr(infoPtr);
        }
        catch
        {
            // Any failure gives zero, the same answer as when nothing is found.
            return nint.Zero;
        }
    }

    private static readonly System.Collections.Generic.Dictionary<System.Reflection.MethodBase, NativeInfo>
        Cache = new();

    private static readonly System.Collections.Generic.Dictionary<nint, System.Collections.Generic.List<string>>
        Owners = new();

    /// What the method's native code is: its start, its length (from its unwind entry), and
    /// whether a detour is safe.
    public static NativeInfo Inspect(System.Reflection.MethodBase method, string label)
    {
        // A repeat call returns the first result as it stands, and its label is not added to
        // Owners.
        if (Cache.TryGetValue(method, out var known)) return known;
        var info = new NativeInfo(label);
        // The entry is cached before any check, so a refusal is remembered and never retried for
        // this method.
        Cache[method] = info;
        bool isAbstract;
        try { info.Code = MethodPointer(method, out isAbstract); }
        catch (System.Exception e) { info.Refusal = "native code not found: " + e.GetType().Name + ": " + e.Message; return info; }
        if (info.Code == System.IntPtr.Zero) { info.Refusal = "no native code"; return info; }
        if (isAbstract) { info.Refusal = $"abstract or interface method: 0x{info.Code.ToInt64():X} is a stub shared by all abstract methods with this signature"; return info; }

        // Who else has this code.
        if (!Owners.TryGetValue(info.Code, out var list)) Owners[info.Code] = list = new System.Collections.Generic.List<string>();
        // The same label under two MethodBase objects counts once, so it is not treated as
        // sharing.
        if (!list.Contains(label)) list.Add(label);

        var addr = (ulong)info.Code.ToInt64();
        var entry = RtlLookupFunctionEntry(addr, out var imageBase, System.IntPtr.Zero);
        if (entry == System.IntPtr.Zero)
        {
            info.Refusal = $"leaf function at 0x{addr:X} [" + FirstBytes(info.Code) +
                "]: empty or trivial, the compiler shares such code between methods";
            return info;
        }
        // Example: imageBase 0x180000000, begin 0x1000, end 0x1040 gives a 64-byte function.
        var start = imageBase + (uint)System.Runtime.InteropServices.Marshal.ReadInt32(entry);
        var end = imageBase + (uint)System.Runtime.InteropServices.Marshal.ReadInt32(entry, 4);
        info.Size = (uint)(end - start);
        // A pointer into the middle of a function would have the jump split that function's code.
        if (start != addr) info.Refusal = $"0x{addr:X} is not the start of a function (it starts at 0x{start:X})";
        else if (info.Size < MinBytes) info.Refusal = $"tiny function at 0x{addr:X} ({info.Size} bytes [" +
            FirstBytes(info.Code) + "])";
        return info;
    }

    /// Whether a method can be patched: refuses when Inspect does, or when its native code is
    /// shared with another method checked here, since patching it would also fire for the others.
    public static bool CanPatch(System.Reflection.MethodBase method, string label, out string why)
    {
        var info = Inspect(method, label);
        // Sharing is only known among methods inspected so far. Of two methods with the same code,
        // the first one checked passes.
        if (info.Refusal == null && Owners.TryGetValue(info.Code, out var list) && list.Count > 1)
        {
            why = $"native code 0x{info.Code.ToInt64():X} is shared with " +
                string.Join(", ", list.Where(o => o != label));
            return false;
        }
        why = info.ToString();
        return info.Refusal == null;
    }

    /// A generated method's native entry point: the `<Name>__MethodInfoPointer` field, then
    /// Il2CppMethodInfo.methodPointer. Throws when the method isn't a generated interop one.
    private static unsafe nint MethodPointer(System.Reflection.MethodBase method, out bool isAbstract)
    {
        isAbstract = false;
        var field = Il2CppInterop.Common.Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method);
        if (field == null) throw new System.InvalidOperationException("not a generated interop method");
        var infoPtr = (nint)field.GetValue(null)!;
        if (infoPtr == System.IntPtr.Zero) return nint.Zero;   // backing pointer not resolved yet
        // The method info layout depends on the Unity version, and the handler reads Flags and
        // MethodPointer at the right offsets.
        var info = Il2CppInterop.Runtime.Runtime.UnityVersionHandler.Wrap(
            (Il2CppInterop.Runtime.Runtime.Il2CppMethodInfo*)(void*)infoPtr);
        isAbstract = (((ushort)info.Flags) & 0x0400) != 0;   // METHOD_ATTRIBUTE_ABSTRACT
        return info.MethodPointer;
    }

    /// The first few bytes of the code, for diagnostics.
    private static string FirstBytes(nint code)
    {
        try
        {
            var buffer = new byte[8];
            // Any failure to read the eight bytes gives "?".
            System.Runtime.InteropServices.Marshal.Copy(code, buffer, 0, buffer.Length);
            return System.BitConverter.ToString(buffer).Replace('-', ' ');
        }
        catch { return "?"; }
    }
}
