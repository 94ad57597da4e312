using BepInEx.Configuration;
using SpellBrigadeHourglassMage.Core;

namespace SpellBrigadeHourglassMage
{
    // 0.3.4: the mod's config entries. The model settings (Rig, the skins, the passive stat)
    // are read at startup and need a restart.
    internal static class ModConfig
    {
        /// <summary>
        /// Every entry stays null until Init binds it, so reading any .Value earlier, including
        /// through Settings or SkinEnabled, throws NullReferenceException.
        /// </summary>
        public static ConfigEntry<float> HpThreshold;
        public static ConfigEntry<float> Duration;
        public static ConfigEntry<float> Cooldown;
        public static ConfigEntry<float> Radius;
        /// <summary>0.4.1: true when the old default (6) was moved to the current default radius.</summary>
        public static bool RadiusMigrated;
        /// <summary>0.6.6: true when the old default (4 s) was moved to the current default duration.</summary>
        public static bool DurationMigrated;
        public static ConfigEntry<float> SlowFactor;
        public static ConfigEntry<bool> SlowProjectiles;
        public static ConfigEntry<float> BubbleIntensity;
        /// <summary>0.7.9: opacity of the clock's violet face (the numerals, hands and rim stay visible);
        /// defaults to 0.7.</summary>
        public static ConfigEntry<float> FaceOpacity;
        public static ConfigEntry<bool> ShowHudMarker;
        public static ConfigEntry<VertexColorMode> VertexColors;
        public static ConfigEntry<bool> SlowedEnemyEffect;
        public static ConfigEntry<DialStyleMode> DialStyle;
        /// <summary>0.8.0: true when a stored Hourglass or Shrine choice was moved to BrassSepia.</summary>
        public static bool DialStyleMigrated;
        public static ConfigEntry<bool> ShrineBorder;
        public static ConfigEntry<bool> ShrineStrokes;
        public static ConfigEntry<bool> TimeGhosts;
        public static ConfigEntry<SlowedLookMode> SlowedLook;
        // 0.9.6: the 0.8.x sand and rim sparkles are off; the dial keeps the painted
        // clock, the ground sepia, the border, the rims and the cogs inside.
        public static ConfigEntry<bool> DialParticles;
        public static ConfigEntry<bool> ShrinePlateRim;
        /// <summary>0.9.12: the visual self-test's scope (Full/LastGrainOnly/WoundOnly/Soak/TickProcs);
        /// defaults to Full.</summary>
        public static ConfigEntry<SelfTestScopeMode> SelfTestScope;
        public static ConfigEntry<float> SepiaStrength;
        public static ConfigEntry<bool> FeelShake;
        public static ConfigEntry<bool> FeelSounds;
        public static ConfigEntry<bool> FeelHaptics;
        public static ConfigEntry<bool> FeelSnapshot;
        /// <summary>0.9.29: FMOD event for the cheat-death save.</summary>
        public static ConfigEntry<string> SoundSave;
        public static ConfigEntry<bool> CheatDeath;
        public static ConfigEntry<float> CheatDeathCooldown;
        public static ConfigEntry<float> CheatDeathImmunity;
        public static ConfigEntry<string> SoundActivation;
        public static ConfigEntry<string> SoundTick;
        public static ConfigEntry<string> SoundFinalTick;
        public static ConfigEntry<string> SoundEnd;
        public static ConfigEntry<string> SoundSnapshot;
        public static ConfigEntry<bool> UseVfxBundle;
        /// <summary>0.5.1: the game-style dial colours (default SunlitGold).</summary>
        public static ConfigEntry<DialPaletteName> DialPalette;
        public static ConfigEntry<bool> HeadSpring;
        public static ConfigEntry<float> HeadStiffness;
        public static ConfigEntry<float> HeadDamping;
        public static ConfigEntry<float> HeadGain;
        public static ConfigEntry<float> HeadMaxTilt;
        public static ConfigEntry<RigMode> Rig;
        public static ConfigEntry<bool> PocketWatchSkin;
        public static ConfigEntry<bool> CandleSkin;
        public static ConfigEntry<bool> CuckooSkin;
        public static ConfigEntry<StatType> PassiveStat;
        public static ConfigEntry<float> PassiveValue;
        /// <summary>0.3.4 debug hotkey for testing: Ctrl+G opens the bubble on your own
        /// Hourglass Mage, ignoring cooldown and health; Ctrl+F12 saves a screenshot.
        /// Off by default.</summary>
        public static ConfigEntry<bool> DebugHotkey;
        /// <summary>0.6.3 helper: with <see cref="DebugHotkey"/> on, Ctrl+G and Ctrl+K also
        /// save one screenshot (2 s into the bubble, 1.5 s after the pin).</summary>
        public static ConfigEntry<bool> CaptureOnHotkey;
        /// <summary>0.6.3 visual test: in a run as Horatio, play a scripted look at Last Grain and
        /// every Borrowed Time element, save captures, log frame times, then quit.</summary>
        public static ConfigEntry<bool> VisualSelfTest;
        /// <summary>0.6.4: with VisualSelfTest on, also walk the menus into a solo run so the
        /// self-test runs unattended.</summary>
        public static ConfigEntry<bool> SelfTestAutoRun;
        /// <summary>0.6.4: with VisualSelfTest on, how many minutes the game may have
        /// run before the self-test's watchdog logs and quits (0 = never).</summary>
        public static ConfigEntry<int> SelfTestWatchdogMinutes;
        /// <summary>0.6.7: with SelfTestAutoRun, the wizard the unattended run is played as
        /// (a vanilla CharacterId); -1 = Horatio (the default).</summary>
        public static ConfigEntry<int> SelfTestCharacter;
        /// <summary>0.7.1, balance test only: the party is raised to this level first (XP, as the
        /// Test Kit's "+1 level" button; level-ups auto-picked), then soaked for 75 s.
        /// 0 = start at level 1.</summary>
        public static ConfigEntry<int> SelfTestStartLevel;
        /// <summary>0.8.8: with SelfTestCharacter, the vanilla skin the unattended run is played
        /// as (a SkinId). -1 = the save's skin. Prestige skins start with their prestige spell
        /// too; the selection is put back.</summary>
        public static ConfigEntry<int> SelfTestSkin;
        /// <summary>0.7.0: comma-separated red (Borrowed-Time) upgrade ids granted for the
        /// soak. Empty = none.</summary>
        public static ConfigEntry<string> SelfTestGrants;
        /// <summary>0.7.3: red variants granted to the run's starting attack, 'Name=count|Name=count';
        /// empty = none. A leading '~' grants them only after the first control window
        /// (the no-reds reference window).</summary>
        public static ConfigEntry<string> SelfTestVariants;
        /// <summary>0.7.3: with the soak, 16 full-screen captures 0.25 s apart plus close-ups
        /// of the split bolts.</summary>
        public static ConfigEntry<bool> SelfTestBurstCaptures;
        /// <summary>0.7.4: with the soak, capture Borrowed Time's icon with Fire, Ice and
        /// Fire+Lightning: the HUD spell slot, a level-up card and the red (variant) store.</summary>
        public static ConfigEntry<bool> SelfTestIconCaptures;
        /// <summary>0.8.3: release checks for the soak: Last Grain close-ups with Earth in, a
        /// second bubble, then god mode off for the cheat-death save's two lethal hits.</summary>
        public static ConfigEntry<bool> SelfTestReleaseCheck;
        /// <summary>0.8.3: instead of one 75 s soak, every element and pair in turn for 30 s,
        /// so the damage log gives Borrowed Time's damage per element.</summary>
        public static ConfigEntry<bool> SelfTestMatrix;
        /// <summary>0.8.3 (with <see cref="SelfTestMatrix"/>): how many times the whole element
        /// list is measured (each window after a fresh no-element control).</summary>
        public static ConfigEntry<int> SelfTestMatrixPasses;
        /// <summary>0.8.4 (with <see cref="SelfTestMatrix"/>): only these elements'
        /// windows, comma-separated element numbers (default empty = all).</summary>
        public static ConfigEntry<string> SelfTestMatrixElements;
        /// <summary>0.7.10: during the soak only one enemy is kept (the nearest; the others are
        /// despawned as they come), so the damage log measures single-target damage.</summary>
        public static ConfigEntry<bool> SelfTestSingleTarget;
        public static ConfigEntry<bool> SkinCaptures;
        public static ConfigEntry<bool> UnlockAllSkins;
        public static ConfigEntry<string> SkinCaptureTour;

        /// <summary>
        /// Skin ids 1001 to 1003 follow their own Model toggles. Every other id goes to
        /// Skins.IsOurs, so these three settings have no effect on any other id.
        /// </summary>
        public static bool SkinEnabled(int skinId)
        {
            switch (skinId)
            {
                case Ids.PocketWatchSkinId: return PocketWatchSkin.Value;
                case Ids.CandleSkinId: return CandleSkin.Value;
                case Ids.CuckooSkinId: return CuckooSkin.Value;
                default: return Skins.IsOurs(skinId);  // our own skins always resolve
            }
        }

        /// <summary>
        /// Must run before anything reads the entries. Each Bind creates the key with its default
        /// if the file lacks it, and returns the stored value if it is there. So each migration
        /// below, placed right after its Bind, sees what the file held.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // A health fraction, not a percentage: 0.3 opens the bubble below 30 % health. BepInEx
            // clamps a value outside 0.05 to 0.95 to the nearer end.
            HpThreshold = cfg.Bind("LastGrain", "HpThreshold", 0.3f,
                new ConfigDescription("Health fraction below which the bubble opens (0.30 = 30 %).",
                    new AcceptableValueRange<float>(0.05f, 0.95f)));
            // The default comes from LastGrainSettings, so the file default and the settings class
            // share one source. Settings() later copies this entry back into a new
            // LastGrainSettings.
            Duration = cfg.Bind("LastGrain", "Duration", new LastGrainSettings().Duration,
                new ConfigDescription("Seconds the bubble stays open.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            // A stored duration within 0.001 of 4 s is taken as the old default and rewritten; the
            // tolerance avoids exact float equality on a value parsed from text. A 4 typed in by
            // hand is moved too, since the file cannot tell the two apart. Assigning Value also
            // writes the file under BepInEx's default SaveOnConfigSet, so the next start no longer
            // matches, as long as the current default is not 4.
            if (System.Math.Abs(Duration.Value - LastGrainSettings.OldDefaultDuration) < 0.001f)
            {
                Duration.Value = new LastGrainSettings().Duration;
                DurationMigrated = true;
            }
            // Counted from when the bubble closes, so the gap between openings is the duration
            // plus this: a 5 s bubble with the default 45 s gives 50 s from one opening to the
            // next.
            Cooldown = cfg.Bind("LastGrain", "Cooldown", 45f,
                new ConfigDescription("Seconds before the bubble can open again (counted from when it closes).",
                    new AcceptableValueRange<float>(1f, 600f)));
            Radius = cfg.Bind("LastGrain", "Radius", new LastGrainSettings().Radius,
                new ConfigDescription("Bubble radius in metres (the game's units). The dial and the slowed area both use it.",
                    new AcceptableValueRange<float>(1f, 20f)));
            // The same migration for the radius: a stored 6 (within 0.001) is the old default. It
            // is replaced by the LastGrainSettings default, and RadiusMigrated is set.
            if (System.Math.Abs(Radius.Value - LastGrainSettings.OldDefaultRadius) < 0.001f)
            {
                Radius.Value = new LastGrainSettings().Radius;
                RadiusMigrated = true;
            }
            // The factor is the share of speed taken away, so the speed left is 1 - factor: 0.7
            // leaves 30 %. The range 0.05 to 0.95 leaves between 95 % and 5 %, so 0 and 1 are
            // never reached: enemies are never left at full speed or stopped outright.
            SlowFactor = cfg.Bind("LastGrain", "SlowFactor", 0.7f,
                new ConfigDescription("How much enemies inside are slowed: 0.7 = they move, shoot and fire projectiles at 30 % speed. Uses the game's own slow-down (the same one quicksand and the slow bushes use), applied by the host; bosses and some elites resist part of it.",
                    new AcceptableValueRange<float>(0.05f, 0.95f)));
            SlowProjectiles = cfg.Bind("LastGrain", "SlowProjectiles", true,
                "Also slow enemy projectiles inside the bubble (by the same factor).");
            CheatDeath = cfg.Bind("LastGrain", "CheatDeath", true,
                "0.9.29: Last Grain's save: a hit that would take your Hourglass Mage to 0 health leaves 1 instead, opens the bubble at once (even while it recharges) and makes you immune for a moment. Then it recharges on its own timer (CheatDeathCooldown). The one-hit curse still kills.");
            // Separate from Cooldown; both timers can run at the same time, and a save can open
            // the bubble while Last Grain still recharges.
            CheatDeathCooldown = cfg.Bind("LastGrain", "CheatDeathCooldown", 180f,
                new ConfigDescription("Seconds before the cheat-death save is ready again (separate from Last Grain's own Cooldown).",
                    new AcceptableValueRange<float>(10f, 1800f)));
            // 0 is allowed and gives no immunity window after a save.
            CheatDeathImmunity = cfg.Bind("LastGrain", "CheatDeathImmunity", 0.5f,
                new ConfigDescription("Seconds of immunity right after a save (so the next hit of the same swarm doesn't finish you).",
                    new AcceptableValueRange<float>(0f, 5f)));

            // Scales the whole dial: 0 hides it, and values up to 2 draw it stronger than normal.
            BubbleIntensity = cfg.Bind("Visual", "BubbleIntensity", 1f,
                new ConfigDescription("How strongly the clock dial is drawn overall (face, numerals, hands, rim, sparkles): 0 = invisible, 1 = normal.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Only the violet face uses this, so even 0 leaves the numerals, hands and rim on
            // screen.
            FaceOpacity = cfg.Bind("Visual", "FaceOpacity", 0.7f,
                new ConfigDescription("Opacity of the clock's violet face on the ground. Lower it if it hides ground hazards; the numerals, hands and rim stay visible.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ShowHudMarker = cfg.Bind("Visual", "ShowHudMarker", true,
                "Show the Last Grain marker on your health bar (like Spud's Frenzy marker) when you play the Hourglass Mage.");
            VertexColors = cfg.Bind("Visual", "VertexColors", VertexColorMode.None,
                "Vertex colours given to the model. The game's wizard shader uses the mesh's vertex colour as an effect mask; if the model looks wrong in game (too dark, glowing, flat), try White or Black.");
            SlowedEnemyEffect = cfg.Bind("Visual", "SlowedEnemyEffect", true,
                "Sand around every enemy the bubble is slowing (visual only, shown on every player's screen).");
            DialStyle = cfg.Bind("Visual", "DialStyle", DialStyleMode.BrassSepia,
                "BrassSepia (0.8.0): a painted brass clock with chunky markers and one long hand over an old-photo sepia interior (framed by the shrine border, Visual.ShrineBorder). Shrine (0.9.x): the shrine border alone. Classic: the glowing game-shader dial of 0.5-0.7.11 (Game is the same). Painted: the 0.4.x painted dial.");
            // A stored Hourglass or Shrine is rewritten to BrassSepia on every start, so after
            // Init this entry holds neither value unless it is set again at runtime.
            // DialStyleMigrated records that the rewrite happened this session.
            if (DialStyle.Value == DialStyleMode.Hourglass || DialStyle.Value == DialStyleMode.Shrine)
            {
                DialStyle.Value = DialStyleMode.BrassSepia;
                DialStyleMigrated = true;
            }
            ShrineBorder = cfg.Bind("Visual", "ShrineBorder", true,
                "0.9.2: the shrine border around Last Grain's dial: one ring of painted brass plates with gold glowing gaps, the game's magic-circle edge and a low gold wall.");
            ShrineStrokes = cfg.Bind("Visual", "ShrineStrokes", false,
                "DialStyle Shrine only: the 0.9.1 brushed ticks and hand.");
            SlowedLook = cfg.Bind("Visual", "SlowedLook", SlowedLookMode.GoldRim,
                "0.9.3: how the enemies a Last Grain bubble slows look: GoldRim (a pulsing gold rim light, always gold) or Sand (the 0.8.x sand).");
            DialParticles = cfg.Bind("Visual", "DialParticles", false,
                "0.9.6: the 0.8.x sand inside Last Grain (orbiting sand, suck-in, unfold burst, tick flash, rim sparkles). Off: only the clock, the border, the rims and the cogs inside.");
            ShrinePlateRim = cfg.Bind("Visual", "ShrinePlateRim", false,
                "0.9.6: a gold outline around each border plate (off: the gold is only in the gaps).");
            TimeGhosts = cfg.Bind("Visual", "TimeGhosts", false,
                "Gold afterimages behind slowed enemies instead of the sand (0.9.1 experiment, off: a replacement for the sand is being designed).");
            SepiaStrength = cfg.Bind("Visual", "SepiaStrength", 0.7f,
                new ConfigDescription("BrassSepia: how strongly the ground inside the dial turns old-photo sepia (0 = not at all).",
                    new AcceptableValueRange<float>(0f, 1f)));

            FeelShake = cfg.Bind("Feel", "ScreenShake", true,
                "A small screen shake when your Last Grain opens and closes (never for other players' bubbles).");
            FeelSounds = cfg.Bind("Feel", "Sounds", true,
                "Game sounds for Last Grain: activation, a tick every second, the end (other players' at half volume).");
            FeelHaptics = cfg.Bind("Feel", "Haptics", true,
                "A short controller rumble when your Last Grain opens.");
            FeelSnapshot = cfg.Bind("Feel", "Snapshot", false,
                "Also run the game's 'dark sludge' audio snapshot (muffled sound) while your bubble is open.");
            // Stored as free text: Init does not check that the words or the path match any FMOD
            // event.
            SoundActivation = cfg.Bind("Feel", "ActivationSound", "bell spawn",
                "FMOD event for the activation: a full event path (event:/...) or words that must all appear in the path (picked from the game's banks; logged).");
            SoundTick = cfg.Bind("Feel", "TickSound", "timertick",
                "FMOD event for each tick (words or a full path; the final-seconds variant is skipped).");
            // The tick search and this one both contain "timertick", so the final-seconds event is
            // told apart only by its extra word.
            SoundFinalTick = cfg.Bind("Feel", "FinalTickSound", "timertick finalseconds",
                "FMOD event for the ticks in the last 3 seconds.");
            SoundEnd = cfg.Bind("Feel", "EndSound", "bell detonate",
                "FMOD event for the end of the bubble.");
            SoundSave = cfg.Bind("Feel", "SaveSound", "shatter",
                "0.9.29: FMOD event for the cheat-death save (words or a full path); nothing matching = silent.");
            SoundSnapshot = cfg.Bind("Feel", "SnapshotSound", "snapshot darksludge",
                "FMOD snapshot used when Feel.Snapshot is on.");

            DialPalette = cfg.Bind("Visual", "DialPalette", DialPaletteName.SunlitGold,
                "Colours of the clock dial (game style): SunlitGold (A), AmberSand (B), FrozenTime (C), Minimal (D, rim and hands only), SandVortex (E, mostly sand), Classic (the 0.5-0.6.2 violet look). Previews: docs/concepts/last-grain/options_v2.");
            UseVfxBundle = cfg.Bind("Visual", "UseVfxBundle", true,
                "Game style only: use the mod's Unity-made effects (HourglassVfx.bundle: particle sand, sparkles, bursts). Off = the 0.5.0 dial built in code.");

            Rig = cfg.Bind("Model", "Rig", RigMode.Own,
                "Own: the Hourglass Mage's own skeleton with its own Idle, Run and Flip animations. Eugenie: the 0.2.0 fallback, the hourglass mesh on Eugenie's skeleton with her animations (use it if the own rig misbehaves). Restart the game after changing.");
            // Co-op players need matching values for the three skin toggles. SkinEnabled reads
            // them for ids 1001 to 1003.
            PocketWatchSkin = cfg.Bind("Model", "PocketWatchSkin", true,
                "Offer Horatio's second skin, the Pocket Watch (ticking clock hands that rewind on Last Grain). Off = only the Sandglass (a saved Pocket Watch choice falls back to it). Everyone in a co-op lobby needs the same setting, like the same mod version. Restart the game after changing.");
            CandleSkin = cfg.Bind("Model", "CandleSkin", true,
                "Offer the Candle Clock skin (a wax candle with a flickering flame that flares on Last Grain). Same setting for every co-op player. Restart after changing.");
            CuckooSkin = cfg.Bind("Model", "CuckooSkin", true,
                "Offer the Cuckoo Clock skin (ticking dial hands, a bird that pops out on Last Grain and level-ups). Same setting for every co-op player. Restart after changing.");
            HeadSpring = cfg.Bind("Model", "HeadSpring", true,
                "The heavy glass leans and wobbles with Horatio's real movement (starting, stopping, turning) and settles.");
            // No AcceptableValueRange on the HeadSpring numbers: BepInEx passes any float through,
            // including 0 and negatives.
            HeadStiffness = cfg.Bind("Model", "HeadSpringStiffness", 90f,
                "Spring constant: higher = quicker, snappier wobble.");
            // The 19 matches 2·√90 ≈ 18.97, the critical damping of a unit-mass spring at the
            // default stiffness. With the stiffness raised to 160, the same no-overshoot point
            // moves to 2·√160 ≈ 25.3.
            HeadDamping = cfg.Bind("Model", "HeadSpringDamping", 9f,
                "Damping: higher settles sooner; 19 = no overshoot at all.");
            // At the default 0.35, 10 m/s² gives 3.5° of lean, and about 11.4 m/s² (4 / 0.35)
            // already reaches the default 4° limit.
            HeadGain = cfg.Bind("Model", "HeadSpringGain", 0.35f,
                "Degrees of lean per m/s² of acceleration.");
            HeadMaxTilt = cfg.Bind("Model", "HeadSpringMaxTilt", 4f,
                "Largest lean in degrees, at most 4 (the hourglass rocks on its base; more would lift the rim off the body).");

            DebugHotkey = cfg.Bind("Debug", "Hotkey", false,
                "For testing: Ctrl+G opens the bubble on your own Hourglass Mage right away (cooldown and health ignored); Ctrl+F12 saves a screenshot any time (menu, select screen, run) into BepInEx/HourglassCaptures.");
            VisualSelfTest = cfg.Bind("Debug", "VisualSelfTest", false,
                "Developer check: once you're in a run as Horatio (solo or host), plays a scripted look at Last Grain and every Borrowed Time element, saves captures into BepInEx/HourglassCaptures/selftest_<time>, logs frame times, then QUITS the game. Leave off.");
            SelfTestAutoRun = cfg.Bind("Debug", "SelfTestAutoRun", false,
                "Developer check, with VisualSelfTest on: walks the menus into a solo run by itself (Play solo, then ready with the selected character), so the self-test runs unattended. Leave off.");
            // Counted from game start, not from the start of the self-test, so menu time and an
            // AutoRun walk-in use the same budget. 0 turns the watchdog off, and the range tops
            // out at 120.
            SelfTestWatchdogMinutes = cfg.Bind("Debug", "SelfTestWatchdogMinutes", 4,
                new ConfigDescription("With VisualSelfTest on: if the self-test hasn't finished this many minutes after the game started, it logs it and quits the game (0 = never).",
                    new AcceptableValueRange<int>(0, 120)));
            PassiveStat = cfg.Bind("Model", "PassiveStat", StatType.XPGain,
                "0.9.21: Horatio's passive stat, like the vanilla wizards' (Reginald Luck +2, MoonMage XPGain +3, ...). Restart after changing.");
            // 0 means no passive, whatever PassiveStat names.
            PassiveValue = cfg.Bind("Model", "PassiveValue", 3f,
                "0.9.21: the passive stat's value, in the game's own units (XPGain +3 = MoonMage's). 0 = no passive. Restart after changing.");
            // -1 is not a CharacterId; it selects Horatio. 0 and above are taken as vanilla ids.
            SelfTestCharacter = cfg.Bind("Debug", "SelfTestCharacter", -1,
                "Developer check (balance), with SelfTestAutoRun: the wizard the run is played as (a vanilla CharacterId: 0 Reginald, 6 Hatty, 9 Smithy, ...); -1 = Horatio. The save's selection is put back.");
            // -1 keeps the save's skin; any other value is taken as a SkinId.
            SelfTestSkin = cfg.Bind("Debug", "SelfTestSkin", -1,
                "Developer check (balance), with SelfTestCharacter: the vanilla wizard's skin for the run (a SkinId; a Prestige skin starts with the prestige spell). -1 = the save's. The save's skin is put back.");
            // Empty means no grants. The ids are comma-separated, e.g. "204,206" for Overkill and
            // Haste.
            SelfTestGrants = cfg.Bind("Debug", "SelfTestGrants", "",
                "Developer check (balance), Soak scope: Borrowed Time's red upgrades granted for the soak, comma-separated (204 Overkill, 205 Chain, 206 Haste, 207 +1 cog). Empty = none.");
            // Format 'Name=count|Name=count'. With a leading '~', as in '~Name=2|Other=1', nothing
            // is granted during the first control window.
            SelfTestVariants = cfg.Bind("Debug", "SelfTestVariants", "",
                "Developer check (balance), Soak scope, Test Kit 0.3.24+: red variants granted to the starting attack (slot 0), 'Name=count|Name=count'. The attack's variant list is always logged. A leading '~' grants them only after the first control window (that window is the no-reds reference). Empty = none.");
            SelfTestBurstCaptures = cfg.Bind("Debug", "SelfTestBurstCaptures", false,
                "Developer check (visual), Soak scope: 20 s into the soak, 16 full-screen captures 0.25 s apart plus close-ups of split bolts, each logged with the flying bolts (ours, splits, ones still showing the Orb) and the pop shakes so far.");
            SelfTestReleaseCheck = cfg.Bind("Debug", "SelfTestReleaseCheck", false,
                "Developer check (visual), Soak scope: 0.9.29's release checks: Last Grain close-ups with an Earth-infused spell (the dial must stay translucent), a second bubble, then (after any icon captures) the cheat-death save: two lethal hits, god mode off for that step only.");
            SelfTestIconCaptures = cfg.Bind("Debug", "SelfTestIconCaptures", false,
                "Developer check (visual), Soak scope: Borrowed Time's icon with Fire, Ice and Fire+Lightning: the HUD spell slot, a level-up card and the red (variant) store, each captured while open (with the UI).");
            SelfTestMatrix = cfg.Bind("Debug", "SelfTestMatrix", false,
                "Developer check (balance), Soak scope: instead of one 75 s soak, every element and pair in turn for 30 s (the cogs, their ticks and pops forced to it), logged with its run time, so the Test Kit's damage log gives Borrowed Time's damage per element.");
            // At least one pass. Each pass measures every selected element after a fresh
            // no-element control, so the run time grows with the pass count: 2 passes of N
            // elements is 2 × N windows of 30 s, plus the controls.
            SelfTestMatrixPasses = cfg.Bind("Debug", "SelfTestMatrixPasses", 2,
                new ConfigDescription("Developer check (balance), with SelfTestMatrix: how many times the whole element list is measured (each window after a fresh no-element control).",
                    new AcceptableValueRange<int>(1, 10)));
            // Empty means every element, not none.
            SelfTestMatrixElements = cfg.Bind("Debug", "SelfTestMatrixElements", "",
                "Developer check (balance), with SelfTestMatrix: only these elements (comma-separated element numbers); empty = all.");
            SelfTestSingleTarget = cfg.Bind("Debug", "SelfTestSingleTarget", false,
                "Developer check (balance), Soak scope: during the 75 s soak only one enemy is kept (the nearest; the others are despawned as they come), so the damage log measures single-target damage. Off: the Test Kit's horde, a pack fight.");
            SelfTestStartLevel = cfg.Bind("Debug", "SelfTestStartLevel", 0,
                "Developer check (balance), Soak scope: raises the party to this level first (XP, as the Test Kit's +1 level does; level-ups auto-picked), then soaks 75 s. 0 = from the start.");
            SelfTestScope = cfg.Bind("Debug", "SelfTestScope", SelfTestScopeMode.Full,
                "What the visual self-test covers: Full (Last Grain, every Borrowed Time element and combo, the red upgrades), LastGrainOnly (about 30 s: Last Grain's shots, then it quits) TickProcs (one wound per element and combo for 3.5 s each, logging the tick procs; no captures) or WoundOnly (about 30 s: cogs at 0 / 50 / 100 % for ten elements, and a full cog's flicker over 3 frames) or Soak (no captures: 75 s of the run as it plays, for the Test Kit's damage log, then it quits).");
            CaptureOnHotkey = cfg.Bind("Debug", "CaptureOnHotkey", false,
                "With Hotkey on: Ctrl+G (Last Grain) and Ctrl+K (Borrowed Time, Spell.DebugWoundKey) also save ONE screenshot (2 s into the bubble, 1.5 s after the pin). Off by default: the game build has no ScreenCapture, so a shot re-renders the cameras and hitches for a moment.");
            SkinCaptures = cfg.Bind("Debug", "SkinCaptures", false,
                "For testing the skins: saves screenshots into BepInEx/HourglassCaptures/skins whenever a Horatio skin model shows up (select screen, lobby, run): 1.5 s and 4 s after it appears and 1 s into its Select. Leave off.");
            UnlockAllSkins = cfg.Bind("Debug", "UnlockAllSkins", false,
                "For testing: every Horatio skin is unlocked, whatever his rank and prestige (normally the Pocket Watch opens at rank 3, the Candle Clock at rank 6 and the Cuckoo Clock at Prestige 1). Leave off.");
            // Empty means no tour. A value such as "menus,1002" names the menu walk-in and the
            // skin played in the run.
            SkinCaptureTour = cfg.Bind("Debug", "SkinCaptureTour", "",
                "For testing the skins without anyone at the keyboard: \"menus,1002\" walks into a solo game, shows every Horatio skin in the lobby and on the select screen, then plays a short run as skin 1002, saving screenshots into BepInEx/HourglassCaptures/tour, and quits the game. It changes your selected character for the tour and puts it back. Leave empty.");
        }

        /// <summary>
        /// Copies the five Last Grain floats into a new LastGrainSettings. Floats are values, so a
        /// later config change does not reach an object already returned, and every other member
        /// keeps its constructor default. Init must have run first.
        /// </summary>
        public static LastGrainSettings Settings()
        {
            return new LastGrainSettings
            {
                HpThreshold = HpThreshold.Value,
                Duration = Duration.Value,
                Cooldown = Cooldown.Value,
                Radius = Radius.Value,
                SlowFactor = SlowFactor.Value
            };
        }
    }
}
