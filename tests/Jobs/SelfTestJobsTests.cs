using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HarmonyLib;
using SpellBrigadeHourglassMage.Core;
using SpellBrigadeHourglassMage.Game;
using SpellBrigadeHourglassMage.Spell;
using Xunit;

namespace SpellBrigadeHourglassMage.Jobs;

/// <summary>The self-test jobs: switches read at start-up, so each is a launch of its own through the
/// start program, judged by the game folder it leaves (log, captures, config, saves).</summary>
[Collection("Game")]
public class SelfTestJobsTests
{
    private const string AutoRun = "[Debug]\nVisualSelfTest = true\nSelfTestAutoRun = true\n";

    /// <summary>One unattended Full-scope launch, shared by J23 and J24 (the watchdog raised past the
    /// scope's ~6.3 min of game time, so the scope ends by itself).</summary>
    private static readonly Lazy<string> Full = new(() => Game.Launch(AutoRun + "SelfTestWatchdogMinutes = 7\n", 30000));

    private static string Log(string game) => File.ReadAllText(Path.Combine(game, "BepInEx", "SpellBrigadeHourglassMage.log"));
    private static string Cfg(string game) => Path.Combine(game, "BepInEx", "config", Plugin.Guid + ".cfg");
    private static string[] Shots(string game, string dir) =>
        Directory.GetDirectories(Path.Combine(game, "BepInEx", "HourglassCaptures"), dir).SelectMany(Directory.GetFiles).ToArray();

    /// <summary>J23: with VisualSelfTest on, the first spell equipped is the run's only one; later spell cards are refused,
    /// and the next run chooses again.</summary>
    [Fact]
    public void OneSpellPerRun()
    {
        var log = Log(Full.Value);
        Assert.Contains("Load: patching OneSpellPatch", log);
        Assert.Single(Regex.Matches(log, "one spell only: .* is this run's spell"));
        Assert.Contains("one spell only: Orb is this run's spell", log);
        Assert.Contains("Visual self-test: one spell only: a spell card refused.", log);

        // Patched as Load patches it with the self-test on, the next run chooses again: as the
        // prestige skin it starts with that skin's own spell.
        Game.Start();
        var harmony = new Harmony(nameof(OneSpellPerRun));
        harmony.CreateClassProcessor(typeof(OneSpellPatch)).Patch();
        var unlocked = ModConfig.UnlockAllSkins.Value;
        ModConfig.UnlockAllSkins.Value = true;
        try
        {
            foreach (var (skin, spell) in new[] { (1000, Horatios.Host), (1003, (SpellType)SkinUnlocks.PrestigeSpell) })
            {
                Game.ToLobby();
                Game.ToRun(skin);
                var equipped = Horatios.LocalAny.stats.GetEquippedSpells();
                Assert.Equal(new[] { spell }, Enumerable.Range(0, equipped.Count).Select(i => equipped[i]));
            }
        }
        finally
        {
            harmony.UnpatchAll(harmony.Id);
            ModConfig.UnlockAllSkins.Value = unlocked;
        }
    }

    /// <summary>J24, Full scope: menus walked into a solo run, the wardrobe shots, the main pass and its
    /// captures, store picks, then the lobby put back, the switch off and the game quit.</summary>
    [Fact]
    public void FullSelfTestWalksInRunsItsStepsAndQuits()
    {
        var game = Full.Value;
        var log = Log(game);
        foreach (var line in new[] { "start menu: Play solo.", "lobby: ready.", "in a run as Horatio", "Visual self-test: Last Grain at 1.5 s",
                     "element EarthAir (115)", "Visual self-test: Overkill: killed", "projectile slow (normal): PASS", "projectile slow (homing): PASS", "store open 2 s unattended: picked", "STEP  Visual self-test: done after",
                     "Self-test auto-run: character 0 and Hourglass skin 1000 selected again", "STEP  clean exit" })
            Assert.Contains(line, log);
        Assert.DoesNotContain("watchdog", log);
        Assert.DoesNotContain(" ERROR ", log);
        Assert.Equal(4, Shots(game, "outfit_*").Length);
        var shots = Shots(game, "selftest_*").Select(Path.GetFileName).ToArray();
        foreach (var tag in new[] { "lastgrain_0.1s", "lastgrain_end_flash", "bolt_Default", "wound_Default_full", "wound_EarthAir_50", "dot_numbers", "overkill_jump", "haste_horatio", "chain_depth1", "pop_Default" })
            Assert.Contains(shots, s => s!.EndsWith("_" + tag + ".png"));
        Assert.Contains("VisualSelfTest = false", File.ReadAllText(Cfg(game)));
        Assert.Contains("\"SelectedCharacter\": 0", File.ReadAllText(Path.Combine(game, "SaveData", "player_save.json")));
    }

    /// <summary>J24, the other scopes: WoundOnly runs to its end with its captures; TickProcs runs its
    /// element steps until a one-minute watchdog switches the test off, puts the lobby back and quits.</summary>
    [Fact]
    public void WoundOnlyAndTickProcsScopesAndTheWatchdog()
    {
        var wound = Task.Run(() => Game.Launch(AutoRun + "SelfTestScope = WoundOnly\n", 12000));
        var ticks = Game.Launch(AutoRun + "SelfTestScope = TickProcs\nSelfTestWatchdogMinutes = 1\n", 12000);
        var log = Log(ticks);
        Assert.Contains("Visual self-test: tick procs for Lightning (3).", log);
        Assert.Contains("Visual self-test: watchdog: not done after 1 min (step 101)", log);
        Assert.Contains("selected again, as the save had them", log);
        Assert.Contains("STEP  clean exit", log);
        Assert.Contains("VisualSelfTest = false", File.ReadAllText(Cfg(ticks)));
        log = Log(wound.Result);
        Assert.Contains("WoundOnly EarthAir (115): cogs at 0 / 50 / 100 %", log);
        Assert.Contains("Visual self-test: spin check", log);
        Assert.Contains("STEP  Visual self-test: done after", log);
        Assert.Contains("STEP  clean exit", log);
        var shots = Shots(wound.Result, "selftest_*");
        Assert.Contains(shots, s => s.EndsWith("_woundonly_AirDark.png"));
        Assert.Contains(shots, s => s.EndsWith("_closeup_AirDark.png"));
    }

    /// <summary>J24, the matrix: Abstinence set in the lobby with its marker, levels frozen in the Soak;
    /// a run cut short (closed at the frame limit) leaves the marker, and the next launch without the self-test puts the covenants back;
    /// a run to its end logs the windows of the listed elements alone.</summary>
    [Fact]
    public void MatrixFreezesLevelsAndTheNextLaunchUndoesItsCovenant()
    {
        const string matrix = AutoRun + "SelfTestScope = Soak\nSelfTestMatrix = true\nSelfTestMatrixPasses = 1\nSelfTestMatrixElements = 1\n";
        var game = Game.Launch(matrix, 3000);
        var marker = Path.Combine(game, "BepInEx", "config", "SpellBrigadeHourglassMage", "selftest-covenants.txt");
        var log = Log(game);
        Assert.Contains("Load: patching LevelFreezePatch", log);
        Assert.Contains("lobby: covenant Abstinence x3", log);
        Assert.Contains("Visual self-test: matrix element Control (0) from", log);
        Assert.Contains("Visual self-test: matrix: experience ignored from now on", log);
        Assert.True(File.Exists(marker));
        // Run to its end, the matrix logs a window's numbers for the elements it ran alone.
        var whole = Log(Game.Launch(matrix, 9000));
        Assert.Equal(new[] { "Control (0)", "Fire (1)" }, Regex.Matches(whole, @"matrix element (\w+ \(\d+\)) done").Select(m => m.Groups[1].Value));

        Game.Launch(File.ReadAllText(Cfg(game)).Replace("VisualSelfTest = true", "VisualSelfTest = false"), 30, game);
        Assert.Contains("a cut-short balance run had set Abstinence; covenants put back", Log(game));
        Assert.False(File.Exists(marker));
    }

    /// <summary>J24, Soak with SelfTestSingleTarget: one enemy kept as the dummy, the others despawned as they
    /// come, their count logged once.</summary>
    [Fact]
    public void SingleTargetSoakKeepsOneEnemy()
    {
        var log = Log(Game.Launch(AutoRun + "SelfTestScope = Soak\nSelfTestSingleTarget = true\n", 2000));
        var kept = Assert.Single(Regex.Matches(log, @"single target: kept Enemy_\w+\(Clone\) as the dummy, despawned (\d+) other enemies"));
        Assert.True(int.Parse(kept.Groups[1].Value) > 0);
    }

    /// <summary>J25: the skin tour walks in, shoots the unlock gates and a run as skin 1002, puts rank,
    /// prestige and selection back and quits.</summary>
    [Fact]
    public void SkinCaptureTourShootsPutsBackAndQuits()
    {
        var game = Game.Launch("[Debug]\nSkinCaptureTour = unlocks,1002\n", 12000);
        var log = Log(game);
        Assert.Contains("Skin tour: unlocks prestige1: 1000 open, 1001 open, 1002 open, 1003 open", log);
        Assert.Contains("Skin tour: run as Candle", log);
        Assert.Contains("Skin tour: put back character 0, Hourglass skin 1000.", log);
        Assert.Contains("STEP  clean exit", log);
        var shots = Shots(game, "tour");
        Assert.Contains(shots, s => s.EndsWith("_unlock_prestige1_Cuckoo.png"));
        Assert.Contains(shots, s => s.EndsWith("_run_Candle_stop.png"));
        var save = File.ReadAllText(Path.Combine(game, "BepInEx", "config", "SpellBrigadeHourglassMage", "save.json"));
        Assert.Contains("\"Prestige\": 0", save);
        Assert.Contains("\"Selected\": false", save);
    }

    /// <summary>J26: the game-style dial comes from HourglassVfx.bundle when it lies beside the plug-in,
    /// and is built in code when not. The bundle goes into a copy of the install (the start program and
    /// the plug-in's folder), as a player would drop it beside the mod, so the build's output stays as is.</summary>
    [Fact]
    public void VfxBundleDialWhenPresentCodeDialWhenNot()
    {
        const string config = AutoRun + "SelfTestScope = LastGrainOnly\n[Visual]\nDialStyle = Game\n";
        var install = Path.Combine(Path.GetTempPath(), "hgm-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(install);
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory)) File.Copy(f, Path.Combine(install, Path.GetFileName(f)));
        var hands = new[] { "Hour", "Minute", "MinuteSmear1", "MinuteSmear2", "MinuteSmear3", "HourSmear1", "HourSmear2", "HourSmear3" };
        var parts = new[] { "Ground", "Rim", "Ticks", "Gear" }.Concat(Enumerable.Range(0, 12).Select(i => "Num" + i));
        File.WriteAllLines(Path.Combine(install, "HourglassVfx.bundle"), new[] { "HGB1", "HourglassVfx_Dial" }
            .Concat(parts.Select(n => $"  {n}: MeshFilter MeshRenderer"))
            .Concat(hands.SelectMany(n => new[] { $"  {n}Pivot", $"    {n}: MeshFilter MeshRenderer" }))
            .Append("  FX")
            .Concat("RimSparkles SandOrbit UnfoldBurst TickFlash OutroSuck".Split(' ').Select(n => $"    {n}: ParticleSystem ParticleSystemRenderer"))
            .Append("HourglassVfx_Slowed: ParticleSystem ParticleSystemRenderer"));

        var bundled = Task.Run(() => Game.Launch(config, 6000, install: install));
        var log = Log(Game.Launch(config, 6000));
        Assert.Contains("VFX bundle not used: HourglassVfx.bundle not found next to the mod", log);
        Assert.Contains("Last Grain dial: game shader path", log);
        log = Log(bundled.Result);
        Assert.Contains("VFX bundle loaded in", log);
        Assert.Contains("Last Grain dial: VFX bundle path", log);
    }
}
