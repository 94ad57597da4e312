/*
 * Checks that binding the mod's config to a real BepInEx ConfigFile writes every entry and
 * rewrites old stored defaults. Each test gets its own temp file from NewCfg, binds ModConfig and
 * then SpellConfig to it through Init, and checks both the live entry values and what Stored reads
 * back from disk. The class sits in the "Host" collection, so it does not run in parallel with
 * other tests there, which matters because both config classes keep their entries in static
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using SpellBrigadeHourglassMage.Spell;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests;

/// <summary>J1's config jobs: ModConfig.Init and SpellConfig.Init on the loader's .cfg file.</summary>
[Collection("Host")]
public class ConfigTests
{
    private static string NewCfg(string? text = null)
    {
        // A fresh GUID folder per call keeps tests from reading each other's files; when text is
        // null no file is written, so the ConfigFile starts from nothing.
        var dir = Path.Combine(Path.GetTempPath(), "hgm-cfg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "test.cfg");
        if (text != null) File.WriteAllText(path, text);
        return path;
    }

    private static void Init(string path)
    {
        // The second argument makes ConfigFile save as soon as it is created; both classes bind to
        // the same file, ModConfig first.
        var cfg = new ConfigFile(path, true);
        ModConfig.Init(cfg);
        SpellConfig.Init(cfg);
    }

    /// <summary>(section, key) → value text, as the file holds them.</summary>
    private static Dictionary<(string, string), string> Stored(string path)
    {
        var stored = new Dictionary<(string, string), string>();
        string section = "";
        foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
        {
            // A header line sets the section for the keys after it, and lines starting with # or
            // holding no = are skipped; each pair is split at its first =, so "Radius = 6" under
            // [LastGrain] becomes ("LastGrain", "Radius") → "6".
            if (line.StartsWith("[")) section = line.Trim('[', ']');
            else if (!line.StartsWith("#") && line.Contains('='))
                stored[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
        }
        return stored;
    }

    [Fact]
    public void FreshFileGetsEveryEntry()
    {
        var path = NewCfg();
        Init(path);
        var stored = Stored(path);
        // Every public static ConfigEntry<T> field on either class counts, whatever its T, so a
        // newly added entry is covered without editing this test.
        var fields = typeof(ModConfig).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Concat(typeof(SpellConfig).GetFields(BindingFlags.Public | BindingFlags.Static))
            .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>))
            .ToList();
        // Stops the loop below from passing with nothing to check if the reflection query matches
        // no fields.
        Assert.True(fields.Count > 100);
        foreach (var f in fields)
        {
            var entry = (ConfigEntryBase?)f.GetValue(null);
            Assert.True(entry != null, f.Name + " is not bound");
            Assert.True(stored.ContainsKey((entry!.Section, entry.Key)), $"{entry.Section}.{entry.Key} is not in the file");
        }
    }

    [Theory]
    [InlineData("Hourglass")]
    [InlineData("Shrine")]
    public void StoredOldDefaultsAreMigratedAndWrittenBack(string dialStyle)
    {
        // The file seeds values that the migration treats as old defaults across four sections,
        // including a lowercase key value and each of the two old dial styles.
        var path = NewCfg("[LastGrain]\nRadius = 6\nDuration = 4\n\n[Visual]\nDialStyle = " + dialStyle +
                          "\n\n[BorrowedTime]\nCooldown = 2.5\nDebugWoundKey = b\n\n[BorrowedTime.Visual]\nBoltSize = 0.6\n");
        Init(path);

        Assert.Equal(7.8f, ModConfig.Radius.Value);
        Assert.Equal(6f, ModConfig.Duration.Value);
        Assert.Equal(DialStyleMode.BrassSepia, ModConfig.DialStyle.Value);
        Assert.True(ModConfig.RadiusMigrated && ModConfig.DurationMigrated && ModConfig.DialStyleMigrated);
        Assert.Equal(3.4f, SpellConfig.Cooldown.Value);
        Assert.Equal("K", SpellConfig.DebugWoundKey.Value);
        Assert.Equal(0.78f, SpellConfig.BoltSize.Value);

        // Reading the file again proves the migrated values were saved to disk, not only held in
        // memory.
        var stored = Stored(path);
        Assert.Equal("7.8", stored[("LastGrain", "Radius")]);
        Assert.Equal("6", stored[("LastGrain", "Duration")]);
        Assert.Equal("BrassSepia", stored[("Visual", "DialStyle")]);
        Assert.Equal("3.4", stored[("BorrowedTime", "Cooldown")]);
        Assert.Equal("K", stored[("BorrowedTime", "DebugWoundKey")]);
        Assert.Equal("0.78", stored[("BorrowedTime.Visual", "BoltSize")]);
    }
}
