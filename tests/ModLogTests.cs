/*
 * Checks that ModLog.Init spots a log left without a clean exit, reports its last STEP line in the
 * new log and keeps the old text in PreviousFilePath. The old log is written by hand into a fresh
 * temporary host folder before Init runs.
 */
using System;
using System.IO;
using BepInEx.Logging;
using StandInHost;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests;

/// <summary>
/// xUnit runs tests in one collection one at a time, which matters because Host.PointAt changes
/// where ModLog writes.
/// </summary>
[Collection("Host")]
public class ModLogTests
{
    [Fact]
    public void SessionWithoutCleanExitIsReportedNextStart()
    {
        Host.PointAt(Path.Combine(Path.GetTempPath(), "hgm-log-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Path.GetDirectoryName(ModLog.FilePath)!);
        File.WriteAllLines(ModLog.FilePath, new[]
        {
            "SpellBrigadeHourglassMage 0.9.37 log",
            "10:00:00.000 STEP  Load: config",
            "10:00:00.100 INFO  loaded",
            "10:00:01.000 STEP  Load: patching MenuPatches",
        });

        ModLog.Init(new ManualLogSource("test"));

        // FileShare.ReadWrite lets this read succeed even if ModLog still holds the file open for
        // writing.
        using var reader = new StreamReader(new FileStream(ModLog.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains("Previous session did not exit cleanly; its last step was: Load: patching MenuPatches", reader.ReadToEnd());
        Assert.Contains("Load: config", File.ReadAllText(ModLog.PreviousFilePath));
    }
}
