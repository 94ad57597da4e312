/*
 * Checks which methods NativeCode.CanPatch accepts, using a class whose static
 * NativeMethodInfoPtr_ fields are built by StandInMethodInfo.For. Each method is looked up by
 * reflection and passed with a "Wrapped." display name, which is the name the refusal reasons
 * quote.
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Runtime;
using SpellBrigadeHourglassMage.Spell;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests;

public class NativeCodeTests
{
    /// <summary>Stands for a game stand-in class: its patched methods declare their method infos.</summary>
    private abstract class Wrapped
    {
        private static readonly IntPtr NativeMethodInfoPtr_Cast = StandInMethodInfo.For(typeof(Wrapped), nameof(Cast));
        private static readonly IntPtr NativeMethodInfoPtr_Aim = StandInMethodInfo.For(typeof(Wrapped), nameof(Aim));
        private static readonly IntPtr NativeMethodInfoPtr_First = StandInMethodInfo.For(typeof(Wrapped), nameof(First));
        /// <summary>
        /// Folded's info shares code with First's, so the tests expect Folded refused and First
        /// still accepted.
        /// </summary>
        private static readonly IntPtr NativeMethodInfoPtr_Folded = StandInMethodInfo.For(typeof(Wrapped), nameof(Folded),
            sharesCodeWith: NativeMethodInfoPtr_First);

        [MethodImpl(MethodImplOptions.NoInlining)] public void Cast() { }
        public abstract void Aim();
        [MethodImpl(MethodImplOptions.NoInlining)] public void First() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Folded() { }
        /// <summary>
        /// Managed has no NativeMethodInfoPtr_Managed field, which is the case the tests expect to
        /// be reported as not a generated interop method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void Managed() { }
    }

    /// <summary>
    /// The display name matters: Folded's refusal must name "Wrapped.First", so it has to match the
    /// prefix used here.
    /// </summary>
    private static bool CanPatch(string name, out string why) =>
        NativeCode.CanPatch(typeof(Wrapped).GetMethod(name)!, "Wrapped." + name, out why);

    [Fact]
    public void AcceptsAGeneratedMethodWithItsOwnCode()
    {
        // why is passed as the failure message, so a refusal shows its reason in the test output.
        Assert.True(CanPatch("Cast", out var why), why);
        Assert.StartsWith("native 0x", why);
    }

    [Fact]
    public void RefusesAbstractSharedAndNonGeneratedMethods()
    {
        Assert.False(CanPatch("Aim", out var why));
        Assert.Contains("abstract", why);
        // First is checked next to Folded to show that sharing code refuses only Folded, not the
        // method it shares with.
        Assert.True(CanPatch("First", out why), why);
        Assert.False(CanPatch("Folded", out why));
        Assert.Contains("shared with Wrapped.First", why);
        Assert.False(CanPatch("Managed", out why));
        Assert.Contains("not a generated interop method", why);
    }
}
