using System;
using BepInEx.Configuration;

// Declared in namespace System.Runtime.CompilerServices so the compiler uses them as nullable metadata containers.
#pragma warning disable IDE1006, CS8019
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
                    AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// Holds one flag for the whole type, or one flag per nested type position when given an
        /// array.
        /// </summary>
        public readonly byte[] NullableFlags;
        public NullableAttribute(byte flag) { NullableFlags = new[] { flag }; }
        public NullableAttribute(byte[] flags) { NullableFlags = flags; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface |
                    AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Sets the default nullability for the members inside a type or method.
        /// </summary>
        public readonly byte Flag;
        public NullableContextAttribute(byte flag) { Flag = flag; }
    }
}
#pragma warning restore IDE1006, CS8019

namespace SpellBrigadeHourglassMage.Core
{
    public enum DialPaletteName { SunlitGold, AmberSand, FrozenTime, Minimal, SandVortex, Classic }

    /// <summary>
    /// Available is first, so default(GrainState) is Available.
    /// </summary>
    public enum GrainState { Available, Active, Cooldown }

    public enum SaveResult { Pass, Block, Saved }
}

namespace SpellBrigadeHourglassMage
{
    /// <summary>
    /// The values are implicit, so they follow declaration order. Game is 0 and is the default.
    /// </summary>
    public enum DialStyleMode
    {
        Game,
        Painted,
        BrassSepia,
        Classic,
        Shrine,
        /// <summary>A legacy stored value: ModConfig rewrites it to BrassSepia on start.</summary>
        Hourglass,
    }

    public enum RigMode { Own, Eugenie }

    public enum SelfTestScopeMode { Full, LastGrainOnly, TickProcs, WoundOnly, Soak }

    public enum SlowedLookMode { GoldRim, Sand }

    public enum VertexColorMode { None, White, Black }
}

namespace SpellBrigadeHourglassMage.Spell
{
    public enum ClientDamageNumbers { Off, Mod, All }

    /// <summary>
    /// The explicit numbers fix each kind's byte value, so reordering members leaves them
    /// unchanged. Zero is not a defined kind.
    /// </summary>
    public enum CogEventKind : byte
    {
        State = 1,
        Stick = 2,
        Pop = 3,
        Flight = 4,
        Tick = 5,
        Damage = 6,
        Proc = 7,
    }

    public enum CogSyncMode { Delta, Legacy }

    public enum FieldStyleMode { Swirl, Dice, DiceSwirl }

    public enum FrameMaterialMode { Meshy, Sawblade }

    /// <summary>
    /// The values are implicit, 0 to 9 in declaration order. Inserting or reordering members shifts
    /// every later byte value, so new kinds belong at the end.
    /// </summary>
    public enum ProcKind : byte
    {
        AcidPoison,
        AcidWeaken,
        IceChill,
        IceFreeze,
        FireBurn,
        DarkFactor,
        DarkHit,
        LightningHit,
        EarthBurst,
        AirLift,
    }

    public enum TickFinishMode { Capped, NearFull, Always }

    public enum WoundDotMode { TicksPlusPop, GrowingTicks, TicksOnly, PopOnly }

    public enum WoundMode { PercentOfDamage, HitTicks }
}
