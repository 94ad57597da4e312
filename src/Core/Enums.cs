/*
 * Declares three enums: DialPalette.Get's palette names, grain states and save outcomes.
 */
namespace SpellBrigadeHourglassMage.Core;

public enum DialPaletteName { SunlitGold, AmberSand, FrozenTime, Minimal, SandVortex, Classic }

public enum GrainState { Available, Active, Cooldown }

public enum SaveResult { Pass, Block, Saved }
