// Stand-in for BepInEx's logging (BepInEx.Logging): a log source that writes each line to the
// console and to the loader's own log file, BepInEx/LogOutput.log under the game folder.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        private static readonly object Gate = new();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Gate)
            {
                Console.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException) { /* the console line stands */ }
            }
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
