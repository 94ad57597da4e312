using System;
using BepInEx.Configuration;

namespace SpellBrigadeHourglassMage.Spell;

// The Borrowed Time sections:
//   [BorrowedTime]         Enabled, Cooldown, Bolts, BoltDamageFactor, the debug hotkey, verbose log, the sounds and Haste
//   [BorrowedTime.Wound]   the stuck cog, its tick damage, pay-outs, popping, elements, bounces, late-run scaling, option B, split
//   [BorrowedTime.Chain]   the Chain upgrade's bounces
//   [BorrowedTime.Visual]  the cogs (thrown trail + stuck cog), the pop shake, their materials and the Intensity dimmer
//   [Net]                  how cogs and damage numbers reach co-op clients
internal static class SpellConfig {
    /// <summary>
    /// Every entry is null until Init binds it.
    /// </summary>
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<SpellType> HostSpell;
    public static ConfigEntry<float> Cooldown;
    public static ConfigEntry<int> Bolts;
    public static ConfigEntry<float> BoltDamageFactor;
    public static ConfigEntry<bool> DebugHotkey;
    public static ConfigEntry<string> DebugWoundKey;
    public static ConfigEntry<bool> VerboseLog;

    public static ConfigEntry<float> WoundDuration;
    public static ConfigEntry<float> WoundRecord;
    public static ConfigEntry<float> WoundMaxDuration;
    public static ConfigEntry<float> GrowAtFractionOfMaxHp;
    public static ConfigEntry<float> TransferRadius;
    public static ConfigEntry<bool> DarkRecordsCorruptedDamage;
    public static ConfigEntry<bool> PayoutAsCrit;
    public static ConfigEntry<WoundDotMode> DotMode;
    public static ConfigEntry<bool> TickProcs;
    public static ConfigEntry<TickFinishMode> TickFinish;
    public static ConfigEntry<bool> LightningBouncesStick;
    public static ConfigEntry<float> TickProcMin;
    public static ConfigEntry<float> TickProcMax;
    public static ConfigEntry<float> DotFraction;
    public static ConfigEntry<float> DotInterval;
    public static ConfigEntry<WoundMode> WoundModeSetting;
    public static ConfigEntry<int> MaxTicks;
    public static ConfigEntry<int> PopMinTicks;
    public static ConfigEntry<int> PopFloorFullUntilLevel;
    public static ConfigEntry<int> PopFloorGoneAtLevel;
    public static ConfigEntry<int> ChainMaxBounces;
    public static ConfigEntry<float> ChainFalloff;
    public static ConfigEntry<float> ChainPopFloor;     // floor for a cog popped by a bounce, as a share of the first pop's floor (PopMinTicks)
    public static ConfigEntry<float> ChainArrivalStrike; // hit on arrival, x the bolt's damage (x falloff x element factor); 0 = no hit, the cog only
    public static ConfigEntry<float> ChainFuse;          // seconds after arriving that the cog pops; 0 = the normal wound time
    public static ConfigEntry<bool> ChainSeekHealthy;    // bounce to the healthiest enemy without a cog, not the nearest
    public static ConfigEntry<int> ChainFanOut;             // bounce to this many nearest enemies without a cog apiece (1 = one running chain, as before 0.9.23)
    public static ConfigEntry<bool> ChainCarriesOnDeath;    // a wounded enemy that dies early hands its cog on with Chain (keeping its ticks), as Overkill does
    public static ConfigEntry<bool> LightningArcCogs;       // a Lightning tick arc plants a small cog on each enemy it jumps to that has none (no pop floor)
    public static ConfigEntry<float> ArcCogScale;           // ... and what those cogs pay, x a normal cog
    public static ConfigEntry<int> SplitOnHit;              // on a thrown cog's fresh hit: this many smaller cogs spring out to nearby enemies; 0 = off
    public static ConfigEntry<int> SplitGenerationsMax;     // how often the +1 Split upgrade can be picked: each pick lets split cogs split once more
    public static ConfigEntry<int> SizeMax;          // the size cap: every Borrowed Time hit grows the cog one size step, up to this
    public static ConfigEntry<int> BounceCount;      // the thrown cog continues from the enemy it hits to this many more (a chain)
    public static ConfigEntry<float> CritPerSize;    // extra crit chance per cog size step above 1
    public static ConfigEntry<float> RadiusPerSize;  // the pop burst's extra radius per cog size step above 1
    public static ConfigEntry<float> BounceDamageFactor; // a bounce's hit, x the cog's damage
    public static ConfigEntry<float> TickDamagePerSize;  // a cog's small hits grow with its size: +15 % per step above 1
    public static ConfigEntry<float> LateScalePerLevel;  // wound damage grows past party level 10
    public static ConfigEntry<float> LateScaleMax;       // ... up to this much
    public static ConfigEntry<int> LateScaleFrom;        // the party level it starts at
    public static ConfigEntry<string> ElementProcScale;    // per bolt element, the tick procs' strength multiplier (superseded, ignored)
    public static ConfigEntry<string> ElementDamageScale;  // per bolt element, a multiplier on the wound's damage
    public static ConfigEntry<bool> ExplosionBanks;        // the Explosion's blast banks into a neighbour's cog instead of wounding it (0.9.23)
    public static ConfigEntry<bool> ElementScalesBoltHit;  // 0.9.27: ElementDamageScale also multiplies the bolt's own hit (and through it the element's burn/chain), not just the wound
    public static ConfigEntry<float> SplitBoltScale;       // the vanilla Split red's child bolts of a Horatio hit: this much a hit's damage, and they don't throw the bounce
    public static ConfigEntry<bool> SplitHoming;           // option: the child bolts turn towards the enemies without a cog
    public static ConfigEntry<float> SplitScale;           // what a split cog pays, x the cog it sprang from
    public static ConfigEntry<float> BoltSize;       // thrown-bolt cogwheel diameter (m)
    public static ConfigEntry<float> BoltVisualScale; // game scale of the thrown buzzsaw (its hitbox is unchanged), on top of BoltSize
    public static ConfigEntry<bool> SoftTrail;       // the thrown cog's trail: soft, element-coloured and non-additive (the vanilla Sawblade's shape, not its brightness)
    public static ConfigEntry<float> LightningArcEvery; // least seconds between two Lightning tick arcs of one wound; 0 = every tick
    public static ConfigEntry<float> BoltSpin;     // thrown-bolt spin (degrees a second; the Sawblade's is 432)
    public static ConfigEntry<float> StuckSizeMin;   // stuck-cog diameter at 1 recorded tick (m)
    public static ConfigEntry<float> StuckSizeMax;   // stuck-cog diameter at the most ticks; grows with every tick
    public static ConfigEntry<float> CogGap;         // gap between the bottom of the wound's cog and the top of the enemy's visible model (m; it follows the model: tall enemies, Air's lift)
    public static ConfigEntry<FrameMaterialMode> FrameMaterial; // Meshy = its own painted texture; Sawblade = the Sawblade's own painted gold
    public static ConfigEntry<FieldStyleMode> FieldStyle;       // inside the cog: DiceSwirl / Dice / Swirl
    public static ConfigEntry<bool> BoltVanillaCore;            // 0.9.17: unused (kept for old configs) - the thrown and the stuck cog are now one cog with the vanilla Sawblade's layers always
    public static ConfigEntry<float> EarthTickCooldown;         // the least time between two Earth tick cracks on one wound
    public static ConfigEntry<float> TickNearFullAt;            // TickFinishMode NearFull's threshold
    public static ConfigEntry<int> LightningTickBounces;          // how far a Lightning tick's chain jumps (2 = vanilla Lightning's numberOfLightningRicochets)
    public static ConfigEntry<float> OtherPlayerTickWeight; // 0.9.22: a teammate's hit's share of a tick (1 = a whole tick, as the owner's own)
    public static ConfigEntry<bool> AllyCog;                    // 0.9.31: with friendly fire on, a Borrowed Time bolt that hurts a teammate sticks a cog
    public static ConfigEntry<CogSyncMode> CogSyncModeSetting; // 0.9.31: how the host sends the stuck cogs to clients
    public static ConfigEntry<ClientDamageNumbers> ClientDamageNumbersSetting; // 0.9.31 (host): damage numbers for clients (the game's do not cross machines)
    public static ConfigEntry<float> TickProcEvery; // the least time between two Lightning tick arcs / Acid or Air tick hits of one wound
    public static ConfigEntry<float> TickPairFactor;  // a pair combo's tick procs: each of its elements at this x the single's strength
    public static ConfigEntry<float> PopFactor;       // the pop pays this x its ticks x the cog's damage (after the tick-sized floor)
    /// <summary>
    /// A fixed property, not a config entry: the file cannot change it, and callers read it without
    /// .Value.
    /// </summary>
    public static bool PopRollsCrit => true;   // the pop's damage always rolls the crit like the bolts' hits
    public static ConfigEntry<float> PopBurstFactor;    // 0.9.23: the pop's area burst (red Explosion) = this x the pop, tagged
    public static ConfigEntry<float> PopBurstRadius;    // the pop burst's radius (m)
    public static ConfigEntry<bool> Sounds;          // the game sounds for Borrowed Time (0.9.13)
    public static ConfigEntry<bool> PopShake;        // small screen shake on a big pop (7 or more ticks)
    public static ConfigEntry<string> SoundStick;    // when a cog sticks (words that must all be in the event path; an event's full path also works; logged)
    public static ConfigEntry<string> SoundHit;      // 0.9.32: a stuck cog's small hit: soft and rate-limited (HitSoundVolume, HitSoundsPerSecond)
    public static ConfigEntry<float> HitSoundVolume;    // 0.9.32: the small-hit sound's volume (0..1)
    public static ConfigEntry<float> HitSoundsPerSecond; // 0.9.32: at most this many small-hit sounds a second over all cogs (0 = none)
    public static ConfigEntry<string> SoundPop;      // the pop
    public static ConfigEntry<float> HastePercent;      // 0.9.36: Haste's fire-rate bonus (percent)
    public static ConfigEntry<float> HasteSeconds;      // 0.9.36: how long a teammate keeps it
    public static ConfigEntry<float> HasteSoloSeconds;  // 0.9.36: solo, how long Horatio keeps it (never shorter than one cast interval)
    public static ConfigEntry<float> Intensity;      // dimmer for the wound and pop effects (0..2; 0 = invisible)

    /// <summary>
    /// Must run once, before anything reads an entry, because every static field above stays null
    /// until its Bind here. Entries bound with an AcceptableValueRange are clamped to that range
    /// when loaded. Entries bound with a plain string description carry no range, so they pass on
    /// the file's value as it stands.
    /// </summary>
    public static void Init(ConfigFile cfg) {
        Enabled = cfg.Bind("BorrowedTime", "Enabled", true,
            "Horatio starts every run with Borrowed Time. Off = he starts with Eugenie's spell, as before 0.7.0. Restart after changing.");
        // Read at start-up only. Every co-op player must match it, because it picks the game slot
        // and projectile the bolt uses.
        HostSpell = cfg.Bind("BorrowedTime", "HostSpell", SpellType.MagicOrb,
            "The game spell Borrowed Time is built on (its slot, projectile and upgrades; the game can't take new spell types). Orb or Rifle. Every co-op player must use the same value. Restart after changing.");
        Cooldown = cfg.Bind("BorrowedTime", "Cooldown", 3.4f,
            new ConfigDescription("Seconds between casts at base Cast Speed (0.9.22: 3.4, was 4).", new AcceptableValueRange<float>(0.2f, 30f)));
        Bolts = cfg.Bind("BorrowedTime", "Bolts", 1,
            new ConfigDescription("Cogs per cast at base Projectiles.", new AcceptableValueRange<int>(1, 10)));
        BoltDamageFactor = cfg.Bind("BorrowedTime", "BoltDamageFactor", 0.5f,
            new ConfigDescription("A cog's own hit damage as a share of the host spell's base damage (0.5 = half a basic projectile).", new AcceptableValueRange<float>(0f, 5f)));
        DebugHotkey = cfg.Bind("BorrowedTime", "DebugHotkey", false,
            "For testing (host only, playing Horatio): Ctrl+DebugWoundKey (Ctrl+K) sticks a wound on the 6 enemies nearest to you right away.");
        DebugWoundKey = cfg.Bind("BorrowedTime", "DebugWoundKey", "K",
            "0.9.29: the key that, with Ctrl and DebugHotkey on, wounds the 6 nearest enemies (a Unity Input System key name). It was B, which the Health Bars mod's Ctrl+B also uses; B is moved to K.");
        // Must follow the Bind just above, because the migration reads the value loaded from the
        // file. The entry is assigned only when the migrated key differs, so an unchanged key is
        // never written.
        string keyBefore = WoundHotkey.Migrate(DebugWoundKey.Value); // the key moves: B is now K
        if (keyBefore != DebugWoundKey.Value) DebugWoundKey.Value = keyBefore;
        VerboseLog = cfg.Bind("BorrowedTime", "VerboseLog", false,
            "Log every stick, record and pop (a lot) to the mod's log file.");

        // The Lifetime stat scales this, so the number of small hits and ticks a wound can collect
        // grows and shrinks with it.
        WoundDuration = cfg.Bind("BorrowedTime.Wound", "Duration", 4f,
            new ConfigDescription("Seconds a stuck cog records before it pops, at base Lifetime (the Lifetime stat scales it). 0.9.22: 4 (was 3), so more hits count before the pop.", new AcceptableValueRange<float>(0.5f, 30f)));
        // PercentOfDamage example: a wounded enemy that takes 2000 damage at Record 0.4 banks 800
        // for the pop.
        WoundRecord = cfg.Bind("BorrowedTime.Wound", "Record", 0.4f,
            new ConfigDescription("Share of ALL damage the wounded enemy takes (any player, any source) that the cog records and pays out at the pop.", new AcceptableValueRange<float>(0f, 5f)));
        // With Duration 4 and MaxDuration 5, extra cogs on one enemy can add at most one second at
        // base Lifetime.
        WoundMaxDuration = cfg.Bind("BorrowedTime.Wound", "MaxDuration", 5f,
            new ConfigDescription("A new cog on a wounded enemy adds 1 s to its wound instead of sticking a second one, up to this.", new AcceptableValueRange<float>(0.5f, 60f)));
        // At 0.5 a cog is fully grown once it has recorded half the enemy's max health, for
        // example 500 of 1000.
        GrowAtFractionOfMaxHp = cfg.Bind("BorrowedTime.Wound", "GrowAtFractionOfMaxHp", 0.5f,
            new ConfigDescription("Recorded damage (as a share of the enemy's max health) at which the stuck cog is fully grown and spinning fastest.", new AcceptableValueRange<float>(0.01f, 10f)));
        TransferRadius = cfg.Bind("BorrowedTime.Wound", "TransferRadius", 3f,
            new ConfigDescription("When the wounded enemy dies first, the recording goes to the nearest enemy within this many metres (else it's lost).", new AcceptableValueRange<float>(0f, 20f)));
        WoundModeSetting = cfg.Bind("BorrowedTime.Wound", "Mode", WoundMode.HitTicks,
            "How a wound counts its payout: HitTicks (every hit on the enemy, from anyone, adds one tick of the cog's own damage, up to MaxTicks) or PercentOfDamage (Record x all the damage it takes).");
        MaxTicks = cfg.Bind("BorrowedTime.Wound", "MaxTicks", 10,
            new ConfigDescription("HitTicks: the most hits a wound counts.", new AcceptableValueRange<int>(1, 100)));
        // Example: a cog that counted 3 hits still pops for 7 ticks, while one that counted 9 pops
        // for its 9.
        PopMinTicks = cfg.Bind("BorrowedTime.Wound", "PopMinTicks", 7,
            new ConfigDescription("0.9.17 (early game): HitTicks: a cog's pop pays at least this many ticks (its Chain bounces don't), however few hits it counted. Early only Borrowed Time hits an enemy, so a cog popped for about one bolt; with several spells hitting, pops reach their ticks anyway. 0 = off (0.9.16 and before).", new AcceptableValueRange<int>(0, 100)));
        // With both levels at 100 the fade has no room inside the level range, so the floor holds
        // for the whole run. With 6 and 12 instead, the floor is halved at level 9, so 7 ticks
        // become 3.5.
        PopFloorFullUntilLevel = cfg.Bind("BorrowedTime.Wound", "PopFloorFullUntilLevel", 100,
            new ConfigDescription("0.9.17: PopMinTicks applies in full up to this party level... (0.9.22: 100 = the whole run; was 6)", new AcceptableValueRange<int>(0, 100)));
        PopFloorGoneAtLevel = cfg.Bind("BorrowedTime.Wound", "PopFloorGoneAtLevel", 100,
            new ConfigDescription("...and fades out linearly to nothing at this party level, so only the early game gets it.", new AcceptableValueRange<int>(1, 100)));
        DotMode = cfg.Bind("BorrowedTime.Wound", "DotMode", WoundDotMode.TicksPlusPop,
            "Damage while the cog is stuck: TicksPlusPop (a small hit every DotInterval and the full pop), GrowingTicks (the small hits grow +20 % per counted tick; the pop pays half), TicksOnly (only the growing small hits) or PopOnly (only the pop).");
        TickProcs = cfg.Bind("BorrowedTime.Wound", "TickProcs", true,
            "0.9.6: each small hit while stuck sets off a mini element effect (a small burn, chill, one Lightning arc, poison, a capped corruption, an Earth crack; Air nothing), growing with the cog's fill.");
        LightningBouncesStick = cfg.Bind("BorrowedTime.Wound", "LightningBouncesStick", false,
            "0.9.11: whether the game's own Lightning chain bounces from a bolt's hit stick cogs too (off: only the bolt's direct hit sticks one; bounces still add ticks to existing wounds).");
        TickFinish = cfg.Bind("BorrowedTime.Wound", "TickFinishMode", TickFinishMode.Always,
            "0.9.10: how far the tick procs may go. Capped: Dark ticks stop at half the corruption threshold, Ice ticks only chill. NearFull: as Capped below 70 % fill; from 70 % Dark ticks may corrupt fully and Ice ticks have an 8 % freeze chance (half the vanilla freeze, its immunity respected). Always: no Dark cap, the 8 % freeze from any fill.");
        EarthTickCooldown = cfg.Bind("BorrowedTime.Wound", "EarthTickCooldown", 1f,
            new ConfigDescription("0.9.22: the least time between two Earth tick cracks on the same enemy, in seconds (0.9.14-0.9.21: 1.5; 0.9.7-0.9.13: 1.0).", new AcceptableValueRange<float>(0.5f, 10f)));
        // Read only in NearFull. At the default TickFinishMode, Always, it has no effect.
        TickNearFullAt = cfg.Bind("BorrowedTime.Wound", "TickNearFullAt", 0.7f,
            new ConfigDescription("0.9.21: TickFinishMode NearFull's threshold: from this fill Dark ticks may corrupt fully and Ice ticks may freeze.", new AcceptableValueRange<float>(0f, 1f)));
        LightningTickBounces = cfg.Bind("BorrowedTime.Wound", "LightningTickBounces", 2,
            new ConfigDescription("0.9.22: how many ricochets a Lightning tick's chain makes (2 = vanilla Lightning's NumberOfLightningRicochets; 0.9.21: 1). The proc tagging stops any chain beyond.", new AcceptableValueRange<int>(1, 4)));
        TickProcEvery = cfg.Bind("BorrowedTime.Wound", "TickProcEvery", 0f,
            new ConfigDescription("0.9.22: the least time between two Lightning, Acid or Air tick procs of one wound, in seconds (0 = every tick; 0.9.6-0.9.21: 1).", new AcceptableValueRange<float>(0f, 5f)));
        TickPairFactor = cfg.Bind("BorrowedTime.Wound", "TickPairFactor", 1f,
            new ConfigDescription("0.9.22: a pair combo's tick procs: each of its two elements at this x the single's strength (0.9.6-0.9.21: 0.7).", new AcceptableValueRange<float>(0f, 2f)));
        // A pop of 1000 sends 270 to every other enemy in the radius. The burst only happens with
        // the red Explosion, and 0 turns it off.
        PopBurstFactor = cfg.Bind("BorrowedTime.Wound", "PopBurstFactor", 0.27f,
            new ConfigDescription("0.9.23: with the red Explosion only (Torberio): the pop's area burst: every other enemy within PopBurstRadius (+RadiusPerSize per size step) takes this x the pop (one hit of the cast's element, tagged: it sticks no cog and counts no tick by itself) and its own cog, if it has one, gains 1 tick. 0 = no burst.", new AcceptableValueRange<float>(0f, 2f)));
        PopBurstRadius = cfg.Bind("BorrowedTime.Wound", "PopBurstRadius", 1f,
            new ConfigDescription("0.9.22: the pop's area burst radius, in metres.", new AcceptableValueRange<float>(0f, 10f)));
        // Example: 10 ticks at PopFactor 1 pay 10 x the cog's damage, and at 1.5 they pay 15 x.
        PopFactor = cfg.Bind("BorrowedTime.Wound", "PopFactor", 1f,
            new ConfigDescription("0.9.22: the pop pays this x its ticks x the cog's damage (paying for the loosened tick procs).", new AcceptableValueRange<float>(0f, 3f)));
        // At 0.5 two teammate hits add one whole tick; at 0 a teammate's hits add nothing.
        OtherPlayerTickWeight = cfg.Bind("BorrowedTime.Wound", "OtherPlayerTickWeight", 0.5f,
            new ConfigDescription("0.9.22 co-op: how much of a tick a teammate's hit adds to a cog (1 = a whole tick, as the owner's own hits). Part ticks add up.", new AcceptableValueRange<float>(0f, 1f)));
        AllyCog = cfg.Bind("BorrowedTime.Wound", "AllyCog", true,
            "0.9.31 co-op: with friendly fire on, a Borrowed Time bolt that hurts a teammate sticks a cog in them like in an enemy (it records, ticks and pops on them through the game's friendly-fire damage). With friendly fire off, or when the bolt heals teammates instead, nothing changes. Never on Horatio himself.");
        ClientDamageNumbersSetting = cfg.Bind("Net", "ClientDamageNumbers", ClientDamageNumbers.Mod,
            "0.9.31 co-op (host): damage numbers for clients. The game shows a number on each machine for the hits that machine simulates; the cogs' own hits (small hits, pops, Chain arrivals, Explosion, element procs) happen only on the host, so their numbers are sent. Mod: those. All: also every Borrowed Time bolt hit as the host saw it (clients may see some twice). Off: none.");
        CogSyncModeSetting = cfg.Bind("Net", "CogSyncMode", CogSyncMode.Delta,
            "0.9.31: how the host sends the stuck cogs to clients. Delta: plants and pops at once, ticks as small unreliable events, the full state only when it changed (at most 5 a second, a keep-alive every 1.5 s, nothing without cogs). Legacy: the full state 10 times a second, reliable (0.9.22-0.9.30).");
        TickProcMin = cfg.Bind("BorrowedTime.Wound", "TickProcMin", 1f,
            new ConfigDescription("The tick procs' strength at an empty cog (x the small hit's damage). 0.9.22: 1 = full strength from the first tick (was 0.5).", new AcceptableValueRange<float>(0f, 3f)));
        TickProcMax = cfg.Bind("BorrowedTime.Wound", "TickProcMax", 1f,
            new ConfigDescription("The tick procs' strength at a full cog (raise to 1.5 first if it feels flat).", new AcceptableValueRange<float>(0f, 3f)));
        // With DotFraction 0.2 and BoltDamageFactor 0.5, each small hit is 0.1 of the host spell's
        // base damage. With the 4 s wound and the 0.5 s interval at base Lifetime, that makes
        // about 8 small hits before the pop.
        DotFraction = cfg.Bind("BorrowedTime.Wound", "DotFraction", 0.2f,
            new ConfigDescription("Each small hit while stuck = this x the cog's own hit damage.", new AcceptableValueRange<float>(0f, 5f)));
        DotInterval = cfg.Bind("BorrowedTime.Wound", "DotInterval", 0.5f,
            new ConfigDescription("Seconds between the small hits while the cog is stuck.", new AcceptableValueRange<float>(0.05f, 10f)));
        PayoutAsCrit = cfg.Bind("BorrowedTime.Wound", "PayoutAsCrit", true,
            "The pop's hit shows the game's own crit number: it is sent as a certain crit whose crit damage is cancelled out, so the amount stays the same.");
        DarkRecordsCorruptedDamage = cfg.Bind("BorrowedTime.Wound", "DarkRecordsCorruptedDamage", true,
            "Dark: while a wounded enemy is corrupted, the damage it deals to other enemies is recorded into its own wound too.");

        ChainMaxBounces = cfg.Bind("BorrowedTime.Chain", "MaxBounces", 2,
            new ConfigDescription("Chain upgrade: how many times a popped cog bounces on to a new enemy (Overkill jumps don't count).", new AcceptableValueRange<int>(0, 10)));
        // Falloff compounds per bounce: at 0.6 the first bounce records 0.6 of the first cog and
        // the second records 0.6 x 0.6 = 0.36.
        ChainFalloff = cfg.Bind("BorrowedTime.Chain", "Falloff", 0.6f,
            new ConfigDescription("Chain upgrade: each bounce records this times what the one before it did (0.9.23: 0.6, was 0.75).", new AcceptableValueRange<float>(0f, 2f)));
        // The floor is PopMinTicks x this x the bounce's Falloff scale. With 7, 1 and 0.6, a first
        // bounce pops for at least 4.2 ticks and a second for at least 7 x 0.36 = 2.52.
        ChainPopFloor = cfg.Bind("BorrowedTime.Chain", "PopFloor", 1f,
            new ConfigDescription("0.9.29 (Torberio: each red about x1.3; Chain measured x1.0 at level 16): a bounce's cog pops for at least this share of the first pop's floor (Wound.PopMinTicks), times its Falloff scale. 0 = no floor for bounces (before 0.9.29).", new AcceptableValueRange<float>(0f, 2f)));
        // At the defaults a first bounce strikes for 0.85 x 0.6 = 0.51 of the bolt's damage,
        // before the element's factor is applied.
        ChainArrivalStrike = cfg.Bind("BorrowedTime.Chain", "ArrivalStrike", 0.85f,
            new ConfigDescription("0.9.29 (Torberio: Chain is the favourite, make it pull its weight): each bounce hits on arrival for this times the bolt's damage, times its Falloff scale and the element's factor (the element's effect included). 0 = no hit, the cog only (before 0.9.29).", new AcceptableValueRange<float>(0f, 5f)));
        ChainSeekHealthy = cfg.Bind("BorrowedTime.Chain", "SeekHealthy", true,
            "0.9.29: a bounce goes to the enemy in range with the most health left that has no cog (one under 15 % of its health only when nothing else is there), not the nearest.");
        ChainFuse = cfg.Bind("BorrowedTime.Chain", "Fuse", 1f,
            new ConfigDescription("0.9.29: a bounce's cog pops after this many seconds (a fast cascade: pop, zap, pop), at most its normal wound time. 0 = the normal wound time.", new AcceptableValueRange<float>(0f, 10f)));
        // The cogs of one cast add up as 1 + FanOut + FanOut squared and so on, over MaxBounces
        // generations. The defaults 2 and 2 give 1 + 2 + 4 = 7; FanOut 4 with MaxBounces 2 gives 1
        // + 4 + 16 = 21.
        ChainFanOut = cfg.Bind("BorrowedTime.Chain", "FanOut", 2,
            new ConfigDescription("0.9.23 (Torberio: cogs should spread): a popped cog bounces on to this many nearest enemies without a cog (1 = one, as before 0.9.23). With MaxBounces 2 a cast makes up to 1 + 2 + 4 = 7 cogs.", new AcceptableValueRange<int>(1, 4)));
        ChainCarriesOnDeath = cfg.Bind("BorrowedTime.Chain", "CarriesOnDeath", true,
            "0.9.23: with Chain, a wounded enemy that dies early hands its cog on to the nearest enemy without one (keeping its ticks, a fresh timer), as Overkill does, instead of popping at once.");
        LightningArcCogs = cfg.Bind("BorrowedTime.Wound", "LightningArcCogs", true,
            "0.9.23 option B: a Lightning tick arc plants a small cog on each enemy it jumps to that has none (ArcCogScale as much, no pop floor). Those cogs never plant more and never chain. With it, PopBurstFactor about 0.1.");
        SizeMax = cfg.Bind("BorrowedTime.Wound", "SizeMax", 5,
            new ConfigDescription("0.9.23 (Torberio: the cogs are the attack): every Borrowed Time hit (the bolt, its bounces, Chain, the tick arcs) puts a cog on an enemy or grows its cog one size step, up to this.", new AcceptableValueRange<int>(1, 20)));
        // Size 5 adds 4 x 0.05 = 20 % crit chance to the cog's ticks and pop.
        CritPerSize = cfg.Bind("BorrowedTime.Wound", "CritPerSize", 0.05f,
            new ConfigDescription("0.9.23: extra crit chance on a cog's ticks and pop per size step above 1 (0.05 = +5 %).", new AcceptableValueRange<float>(0f, 1f)));
        // Size 5 is four steps above 1, so its small hits deal 1 + 4 x 0.15 = 1.6 times as much.
        TickDamagePerSize = cfg.Bind("BorrowedTime.Wound", "TickDamagePerSize", 0.15f,
            new ConfigDescription("0.9.23 (Torberio): a bigger cog's small hits do more: +this per size step above 1 (0.15 = +15 %; size 5 = +60 %).", new AcceptableValueRange<float>(0f, 2f)));
        // With LateScaleFrom 10 and 0.1 per level, party level 15 gives 1 + 5 x 0.1 = 1.5. The 1.7
        // cap is reached at level 17 and holds from there on.
        LateScalePerLevel = cfg.Bind("BorrowedTime.Wound", "LateScalePerLevel", 0.1f,
            new ConfigDescription("0.9.23 (balance: it fell behind late): the wounds' damage (ticks, pop, bounces) grows this much per party level above LateScaleFrom.", new AcceptableValueRange<float>(0f, 1f)));
        ExplosionBanks = cfg.Bind("BorrowedTime.Wound", "ExplosionBanks", true,
            "0.9.23 (Explosion measured below the base at level 16: its blasts killed wounded neighbours, popping their cogs early for less): the Explosion's blast banks into a neighbour's cog instead of hitting it (the cog grows a size step and gains the blast's worth in ticks); neighbours without a cog take the hit as before.");
        // The format is element=factor pairs separated by ';', and an element that is not listed
        // scales by 1. A factor of 1.2 turns a 100-damage pop into 120.
        ElementDamageScale = cfg.Bind("BorrowedTime.Wound", "ElementDamageScale", "1=1.09;2=1.11;4=0.97;5=1.5;6=1.04;7=1.06;8=0.82;9=0.96;10=1.13;11=1.19;13=1.08;15=0.99;16=0.97;17=0.96;18=0.97;19=0.98;20=1.2;101=1.01;102=1.27;103=1.11;104=1.18;105=1.01;106=0.96;107=1.11;108=1.07;110=0.97;111=0.89;112=0.99;113=1.15;114=1.08;115=1.21",
            "0.9.23 (balance matrix with a no-element control before every element, packs at level 10): a per-element factor on the wound's damage (0.9.27: and on the bolt hit, see ElementScalesBoltHit; measured with the bolt infused too and kept as measured) (small hits, tick procs, bounces, pop), element=factor; unlisted = 1. Targets vs a plain cog: singles 1.1-1.35x, doubles and pairs (two infusions) 1.4-1.7x, Lightning pairs at the top; only pairs above ~1.8x trimmed (FireLightning and AirLightning measured ~3x, DarkLightning 2.3x, AcidFire 2.5x, EarthAir, EarthLightning, LightningDouble ~2x, DarkDouble 1.9x), the weak ones lifted (EarthDouble 0.5x, FireDouble/IceDouble/DarkIce ~0.75x).");
        // When off, the factors touch only the wound's damage and leave the bolt's own hit at its
        // base.
        ElementScalesBoltHit = cfg.Bind("BorrowedTime.Wound", "ElementScalesBoltHit", true,
            "0.9.27 (FireLightning didn't follow its factor: most of its damage is the game's burn and chain from the bolt hit): ElementDamageScale also multiplies Borrowed Time's own bolt hit, before the game removes health and runs the element's effects, so the hit, its burn and its chain scale too. The 0.9.27 map was rebased for this (each factor now covers all of a combo's damage). Off = 0.9.26 behaviour (wound damage only).");
        // At 0.12 a child bolt of a 100-damage hit deals 12.
        SplitBoltScale = cfg.Bind("BorrowedTime.Wound", "SplitBoltScale", 0.12f,
            new ConfigDescription("0.9.29 (Torberio: Borrowed Time with its reds ~8000 dps at level 16, just above Reginald): the vanilla Split red's child bolts of a Horatio hit for this share and plant cogs of this size scale, and don't throw the bounce (1 = as the main bolt, bounce included).", new AcceptableValueRange<float>(0f, 2f)));
        SplitHoming = cfg.Bind("BorrowedTime.Wound", "SplitHoming", false,
            "0.9.29 option (Split redesign, not chosen yet): a Split red's child bolts of Horatio turn towards the enemies without a cog nearest to their own direction (at most 90 degrees off), each to its own, instead of flying at the fixed +-45 degrees.");
        ElementProcScale = cfg.Bind("BorrowedTime.Wound", "ElementProcScale", "",
            "Superseded by ElementDamageScale and ignored since 0.9.23 (was: the tick procs' strength per element). FireLightning (5) measured 3.7x, DarkDouble (16) 2.3x, DarkFire (17) 1.9x, DarkLightning (18) 1.7x, AcidFire (8) 1.6x, AirLightning (111) 1.5x, AcidDark (19) and IceLightning (14) 1.45x.");
        LateScaleMax = cfg.Bind("BorrowedTime.Wound", "LateScaleMax", 1.7f,
            new ConfigDescription("0.9.23: the most the late-run scale may reach (1.7 = +70 %, from party level 17 with 0.1 per level).", new AcceptableValueRange<float>(1f, 5f)));
        LateScaleFrom = cfg.Bind("BorrowedTime.Wound", "LateScaleFrom", 10,
            new ConfigDescription("0.9.23: the party level from which LateScalePerLevel applies.", new AcceptableValueRange<int>(0, 100)));
        // Size 5 gives a burst radius of 1 m + 4 x 0.4 = 2.6 m.
        RadiusPerSize = cfg.Bind("BorrowedTime.Wound", "RadiusPerSize", 0.4f,
            new ConfigDescription("0.9.23: the pop burst's radius grows this many metres per size step above 1 (from PopBurstRadius).", new AcceptableValueRange<float>(0f, 5f)));
        BounceCount = cfg.Bind("BorrowedTime.Wound", "BounceCount", 2,
            new ConfigDescription("0.9.23: the thrown cog bounces on from the enemy it hits to this many more, one after another (like a Lightning chain); each bounce is a hit.", new AcceptableValueRange<int>(0, 6)));
        BounceDamageFactor = cfg.Bind("BorrowedTime.Wound", "BounceDamageFactor", 0.35f,
            new ConfigDescription("0.9.23: a bounce's hit, x the cog's damage.", new AcceptableValueRange<float>(0f, 3f)));
        SplitOnHit = cfg.Bind("BorrowedTime.Wound", "SplitOnHit", 0,
            new ConfigDescription("0.9.23 (Torberio): when a thrown cog (or the +1 cog) sticks in a fresh enemy, this many smaller cogs spring out of it to the nearest enemies without a cog within 6 m and stick there. They never split again. 0 = off.", new AcceptableValueRange<int>(0, 4)));
        SplitScale = cfg.Bind("BorrowedTime.Wound", "SplitScale", 0.4f,
            new ConfigDescription("0.9.23: what a split cog pays (its ticks, small hits and pop), x the cog it sprang from (0.5, 0.25, ... per generation).", new AcceptableValueRange<float>(0f, 2f)));
        SplitGenerationsMax = cfg.Bind("BorrowedTime.Wound", "SplitGenerationsMax", 3,
            new ConfigDescription("0.9.23: how often the +1 Split red upgrade can be picked; each pick lets split cogs split once more (2 splits: 7, 15, 31 cogs a hit).", new AcceptableValueRange<int>(0, 6)));
        ArcCogScale = cfg.Bind("BorrowedTime.Wound", "ArcCogScale", 0.5f,
            new ConfigDescription("0.9.23: what an arc-planted cog pays, x a normal cog.", new AcceptableValueRange<float>(0f, 2f)));
        SoftTrail = cfg.Bind("BorrowedTime.Visual", "SoftTrail", false,
            "0.9.23 (Torberio: the streak glows completely): the thrown cog's streak as a soft, alpha-blended trail in the element's colour (the vanilla trail's own shape, not additive, so it never blows out), with the cog itself as the solid core. Off: the vanilla Sawblade trail.");
        // This adds to TickProcEvery. With DotInterval 0.5, a value of 1 lets at most every other
        // tick arc.
        LightningArcEvery = cfg.Bind("BorrowedTime.Wound", "LightningArcEvery", 0f,
            new ConfigDescription("0.9.23: the least time between two Lightning tick arcs of one wound, in seconds, on top of TickProcEvery (0 = every tick). With LightningTickBounces 1 it tones the tick arcs down.", new AcceptableValueRange<float>(0f, 5f)));
        // Drawn diameter = BoltSize x this: 0.78 x 1.3 is about 1.01 m, while the hitbox stays at
        // BoltSize.
        BoltVisualScale = cfg.Bind("BorrowedTime.Visual", "BoltVisualScale", 1.3f,
            new ConfigDescription("0.9.20: how much bigger the thrown cog is DRAWN than BoltSize (its hitbox and damage don't change; review: it read at 40 % of the buzzsaw's size).", new AcceptableValueRange<float>(0.5f, 3f)));

        BoltSize = cfg.Bind("BorrowedTime.Visual", "BoltSize", 0.78f,
            new ConfigDescription("Diameter of the spinning cogwheel in metres.", new AcceptableValueRange<float>(0.2f, 2f)));
        BoltSpin = cfg.Bind("BorrowedTime.Visual", "BoltSpin", 432f,
            new ConfigDescription("How fast the thrown cog spins, in degrees per second (432 = the vanilla Sawblade's blades).", new AcceptableValueRange<float>(0f, 3000f)));
        StuckSizeMin = cfg.Bind("BorrowedTime.Visual", "StuckSizeMin", 0.5f,
            new ConfigDescription("Diameter of a fresh wound's cog over an enemy, in metres.", new AcceptableValueRange<float>(0.1f, 3f)));
        // The stuck cog is drawn from StuckSizeMin, 0.5 m at one recorded tick, up to this 1 m at
        // the most ticks.
        StuckSizeMax = cfg.Bind("BorrowedTime.Visual", "StuckSizeMax", 1f,
            new ConfigDescription("Diameter of the wound's cog at the most ticks, in metres (it grows with every tick).", new AcceptableValueRange<float>(0.1f, 3f)));
        // The range reaches down to -1 m, so a negative gap sinks the cog into the model.
        CogGap = cfg.Bind("BorrowedTime.Visual", "CogGap", 0.3f,
            new ConfigDescription("Gap between the bottom of the wound's cog and the top of the enemy's visible model, in metres (it follows the model: tall enemies, Air's lift).", new AcceptableValueRange<float>(-1f, 3f)));
        FrameMaterial = cfg.Bind("BorrowedTime.Visual", "FrameMaterial", FrameMaterialMode.Meshy,
            "What the cog is painted with: Meshy (its own painted texture in the game's lit Sawblade shader) or Sawblade (the Sawblade's own painted gold).");
        BoltVanillaCore = cfg.Bind("BorrowedTime.Visual", "BoltVanillaCore", true,
            "Unused since 0.9.17 (kept for old configs): the thrown and the stuck cog are one cog with the vanilla Sawblade's layers (its energy core and rim swirl, in the element's own materials), always on.");
        FieldStyle = cfg.Bind("BorrowedTime.Visual", "FieldStyle", FieldStyleMode.DiceSwirl,
            "The magic inside the cog's hole: DiceSwirl (a glowing face with the Sawblade's swirl over it), Dice or Swirl.");
        Intensity = cfg.Bind("BorrowedTime.Visual", "Intensity", 1f,
            new ConfigDescription("How strongly the wound and pop effects are drawn (0 = invisible).", new AcceptableValueRange<float>(0f, 2f)));
        PopShake = cfg.Bind("BorrowedTime.Visual", "PopShake", true,
            "A small screen shake (the game's own) when a wound pops with 7 or more ticks.");

        Sounds = cfg.Bind("BorrowedTime", "Sounds", true,
            "Game sounds for Borrowed Time: the cog sticking, its hit, the pop.");
        SoundStick = cfg.Bind("BorrowedTime", "StickSound", "timertick",
            "FMOD event when a cog sticks (words that must all be in the event path, or a full event:/ path; logged).");
        SoundHit = cfg.Bind("BorrowedTime", "HitSound", "buzzsaw impact",
            "FMOD event for a stuck cog's small hit (0.9.32: back, soft and rate-limited).");
        HitSoundVolume = cfg.Bind("BorrowedTime", "HitSoundVolume", 0.5f,
            "0.9.32: volume of the cogs' small-hit sound (0..1; the bolt's own hit is the game's, at full).");
        HitSoundsPerSecond = cfg.Bind("BorrowedTime", "HitSoundsPerSecond", 4f,
            "0.9.32: at most this many small-hit sounds a second over all cogs (the closest cog first); 0 = none.");
        SoundPop = cfg.Bind("BorrowedTime", "PopSound", "bell detonate",
            "FMOD event for the pop.");
        HastePercent = cfg.Bind("BorrowedTime", "HastePercent", 25f,
            "0.9.36: the Haste red's cast speed bonus in percent (the game's own fire-rate buff, as the super pickups give).");
        HasteSeconds = cfg.Bind("BorrowedTime", "HasteSeconds", 3f,
            "0.9.36: how long a teammate hit by Haste's cog keeps the bonus.");
        // With the base Cooldown of 3.4 s, the solo haste lasts at least 3.4 + 0.5 = 3.9 s, so the
        // default 4.5 s sits above that floor.
        HasteSoloSeconds = cfg.Bind("BorrowedTime", "HasteSoloSeconds", 4.5f,
            "0.9.36: solo, how long a pop hastes Horatio (never shorter than one cast interval plus 0.5 s, so it always covers the next cast).");

        // Bind keeps whatever the file already holds, so a raised default never reaches existing
        // configs. These two lines move an entry only while it still equals the old default,
        // compared within 0.001 because the values are floats. Any other value a player chose is
        // kept, though a player who typed the old default on purpose is moved too. They must stay
        // after the Binds above so that Value already holds the file's value.
        if (Math.Abs(Cooldown.Value - 2.5f) < 0.001f) Cooldown.Value = 3.4f;   // to the current default; a user's own value stays
        // Same move for the cogwheel diameter: an entry still at the old 0.6 m becomes 0.78 m, the
        // current default, which lies inside BoltSize's 0.2 to 2 m range.
        if (Math.Abs(BoltSize.Value - 0.6f) < 0.001f) BoltSize.Value = 0.78f;  // bigger cogwheel
    }

    /// <summary>
    /// Builds a new object on every call and copies the values in at that moment. They are floats,
    /// ints and enums, so an object taken earlier keeps its numbers when the config changes later.
    /// Only these thirteen entries go into it; the other entries are not copied. Calling it before
    /// Init throws, since every entry is still null then.
    /// </summary>
    public static BorrowedTimeSettings Settings() => new BorrowedTimeSettings {
        Cooldown = Cooldown.Value,
        Bolts = Bolts.Value,
        BoltDamageFactor = BoltDamageFactor.Value,
        WoundDuration = WoundDuration.Value,
        WoundRecord = WoundRecord.Value,
        WoundMaxDuration = WoundMaxDuration.Value,
        GrowAtFractionOfMaxHp = GrowAtFractionOfMaxHp.Value,
        TransferRadius = TransferRadius.Value,
        Mode = WoundModeSetting.Value,
        DotMode = DotMode.Value,
        DotFraction = DotFraction.Value,
        DotInterval = DotInterval.Value,
        MaxTicks = MaxTicks.Value,
    };
}
