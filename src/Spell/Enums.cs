/*
 * Plain enumerations with no logic of their own; two of them, CogEventKind and ProcKind, are
 * stored as a byte.
 */
namespace SpellBrigadeHourglassMage.Spell;

public enum ClientDamageNumbers { Off, Mod, All }

/// <summary>
/// The values start at 1, so a zero byte matches none of these kinds.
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
