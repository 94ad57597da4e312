namespace SpellBrigadeHourglassMage.Spell;

/// On net6.0 `nint` is not yet the same type as System.IntPtr to the compiler (that came with
/// .NET 7), so IntPtr's members that NativeCode uses on it are given here.
internal static class NativeInt
{
    extension(nint value)
    {
        public long ToInt64() => value;
        public static nint Zero => 0;
    }
}
