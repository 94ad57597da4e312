using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StandInHost;
using UnityEngine.SceneManagement;
using Xunit;

namespace SpellBrigadeHourglassMage.Jobs;

/// <summary>
/// The game as a player starts it, once per test process (the plug-in loads once, as under the
/// loader): the host pointed at a fresh game folder whose config turns the debug hotkeys on, the
/// plug-in created and loaded, the game booted to its main menu. Every job test runs in the "Game"
/// collection, one at a time, and takes the game from wherever the last test left it.
/// </summary>
public static class Game
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "hgm-jobs-" + Guid.NewGuid().ToString("N"));
    public static string Bepin => Path.Combine(Folder, "BepInEx");
    public static string ConfigFile => Path.Combine(Bepin, "config", Plugin.Guid + ".cfg");
    private static bool _loaded;

    /// <summary>Loads the plug-in on first use and runs the first frames (the main menu).</summary>
    public static void Start()
    {
        if (_loaded) return;
        _loaded = true;
        Host.PointAt(Folder);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        File.WriteAllText(ConfigFile, "[Debug]\nHotkey = true\n");
        new Plugin().Load();
        Frames(10);
    }

    public static void Frames(int n) => Host.RunFrames(n);

    /// <summary>Runs frames until <paramref name="done"/> holds or <paramref name="limit"/> frames have run.</summary>
    public static bool Until(Func<bool> done, int limit = 3600)
    {
        for (int i = 0; i < limit && !done(); i++) Frames(1);
        return done();
    }

    public static string Scene => SceneManager.GetActiveScene().name;

    /// <summary>From wherever the game is to the lobby.</summary>
    public static void ToLobby()
    {
        Start();
        if (Scene == "Run") { Host.EndRun(); Host.LeaveEndScreen(); }
        if (Scene == "MainMenu") Host.ClickPlaySolo();
        Assert.True(Until(() => Scene == "Lobby"));
    }

    /// <summary>A solo run as the Hourglass Mage in <paramref name="skin"/>, from wherever the game is.</summary>
    public static void ToRun(int skin = 1000)
    {
        Start();
        if (Scene == "Run") return;
        if (Scene == "MainMenu") { Host.ClickPlaySolo(); Assert.True(Until(() => Scene == "Lobby")); }
        Assert.True(Host.ClickCharacter(1000));
        Assert.True(Host.ClickOutfit(skin));
        Assert.True(Host.ClickReady());
        Assert.True(Until(() => Scene == "Run" && Spell.Horatios.LocalAny != null));
    }

    /// <summary>The plug-in's own log as it stands.</summary>
    public static string Log
    {
        get
        {
            using var s = new FileStream(ModLog.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(s).ReadToEnd();
        }
    }

    /// <summary>
    /// A launch of its own, for the jobs whose switches are read at start-up: the start program (from
    /// <paramref name="install"/>, by default the build's output) on a game folder (<paramref name="folder"/>,
    /// by default a fresh one) whose config holds <paramref name="config"/> ("[Section]\nKey = value" lines),
    /// until the game quits or <paramref name="frames"/> have run. Returns the game folder.
    /// </summary>
    public static string Launch(string config, int frames, string? folder = null, string? install = null)
    {
        folder ??= Path.Combine(Path.GetTempPath(), "hgm-launch-" + Guid.NewGuid().ToString("N"));
        var cfg = Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
        File.WriteAllText(cfg, config);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(install ?? AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add(folder);
        start.ArgumentList.Add("--frames");
        start.ArgumentList.Add(frames.ToString());
        using var p = Process.Start(start)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err.Result);
        return folder;
    }
}

[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection
{
}
