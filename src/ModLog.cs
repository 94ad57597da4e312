using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace SpellBrigadeHourglassMage
{
    /// <summary>0.7.0: the mod's lifecycle log, to BepInEx/SpellBrigadeHourglassMage.log (BepInEx's own LogOutput.log only gets what the
    /// mods route there, and a mod abort leaves no sign). Every Debug-hotkey/self-test/respawn step
    /// is a Step line, flushed on the spot, so a crash leaves its last step: the file is recreated
    /// each session, the previous one saved as .prev.log.
    /// 0.9.0: messages can also be logged once per session on a key, so a hook firing every
    /// frame names the cause without flooding LogOutput.log.</summary>
    internal static class ModLog
    {
        private static ManualLogSource _log;
        static StreamWriter _file;
        /// <summary>
        /// A session counts as clean only when its last Step text is exactly this string.
        /// </summary>
        public const string CleanExit = "clean exit";
        public static string FilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeHourglassMage.log");
        public static string PreviousFilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeHourglassMage.prev.log");
        public static string PreviousCrashStep { get; private set; }
        /// <summary>
        /// Never cleared, so each key fires once per process. InfoOnce and WarnOnce share this set,
        /// so a key used by one silences the other; StepOnce adds "step:" to keep its keys apart.
        /// </summary>
        private static readonly HashSet<string> _once = new HashSet<string>();
        private static readonly Dictionary<string, float> _throttle = new Dictionary<string, float>();

        /// <summary>0.5.0: some things must not hit LogOutput.log every frame (a broken config
        /// value, a skipped tick sound); this logs a message once per session instead, keyed by
        /// the first argument.</summary>
        public static void InfoOnce(string key, string msg)    { if (Once(key)) Info(msg); }
        public static void WarnOnce(string key, string msg)    { if (Once(key)) Warn(msg); }

        /// <summary>0.9.0: a step line, once per session under its key.</summary>
        public static void StepOnce(string key, string msg)    { if (Once("step:" + key)) Step(msg); }

        /// <summary>0.6.6: log an exception, at most once per <paramref name="seconds"/> per
        /// <paramref name="key"/>. In the game's hooks an unthrottled Error(ex) at 60 calls a
        /// second would flood the log; this keeps it at one line per key every ten seconds
        /// by default.</summary>
        public static void ErrorThrottled(string key, System.Exception ex, float now,
                                          float seconds = 10f)
        {
            float last;
            // The time is stored only when a line is written: with the default 10 s, errors at 0,
            // 4 and 11 s are logged at 0 and 11.
            if (_throttle.TryGetValue(key, out last) && now - last < seconds) return;
            _throttle[key] = now;
            Error($"[{key}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        }

        public static void Init(ManualLogSource log)
        {
            _log = log;
            // 0.7.0: keep the previous session's last step if it did not exit cleanly (the step
            // lines are flushed, so the last one says how far the hook chain got).
            try
            {
                if (File.Exists(FilePath))
                {
                    // Copied and read before the FileMode.Create below truncates the file.
                    File.Copy(FilePath, PreviousFilePath, true);
                    string last = null;
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        // A process-hard-kill loses no step line: every Step is flushed on the spot.
                        var at = line.IndexOf(" STEP  ", StringComparison.Ordinal);
                        if (at >= 0) last = line.Substring(at + " STEP  ".Length).Trim();
                    }
                    // A session without any Step line leaves PreviousCrashStep null and is not
                    // reported.
                    if (last != null && last != CleanExit) PreviousCrashStep = last;
                }
            }
            catch (System.Exception ex)
            {
                log.LogWarning($"Could not read the previous {FilePath}: {ex.Message}");
            }
            try
            {
                // AutoFlush sends each WriteLine to the file at once, which the last-step recovery
                // depends on; FileShare.ReadWrite lets the log be read while it is open.
                _file = new StreamWriter(new FileStream(FilePath, FileMode.Create, FileAccess.Write,
                                                        FileShare.ReadWrite)) { AutoFlush = true };
                _file.WriteLine($"SpellBrigadeHourglassMage {Plugin.Version} log, started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                if (PreviousCrashStep != null)
                    _file.WriteLine($"Previous session did not exit cleanly; its last step was: "
                                    + $"{PreviousCrashStep} (log kept as SpellBrigadeHourglassMage.prev.log)");
            }
            catch (System.Exception ex)
            {
                log.LogWarning($"Could not open {FilePath}: {ex.Message}");
            }
        }

        public static void Info(string msg)    { _log?.LogInfo(msg);    ToFile("INFO ", msg); }
        public static void Warn(string msg)    { _log?.LogWarning(msg); ToFile("WARN ", msg); }
        public static void Error(string msg)   { _log?.LogError(msg);   ToFile("ERROR", msg); }
        public static void Debug(string msg)   { _log?.LogDebug(msg);   ToFile("DEBUG", msg); }

        /// <summary>A lifecycle step: always to the file (flushed at once), never to LogOutput.log.</summary>
        public static void Step(string msg)    { ToFile("STEP ", msg); }

        private static bool Once(string key)
        {
            if (!_once.Add(key)) return false;
            return true;
        }

        private static void ToFile(string level, string msg)
        {
            // Before Init, or when the file could not be opened, writes are dropped without an
            // error.
            if (_file == null) return;
            try { lock (_file) _file.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {msg}"); }
            catch { /* a log write cannot be allowed to cost a frame */ }
        }
    }
}
