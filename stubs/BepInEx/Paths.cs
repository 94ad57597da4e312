// Stand-in for BepInEx's Paths: every folder under the game folder that the host points at.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>Set through the host's controls; the working folder until then.</summary>
        public static string GameRootPath { get; internal set; } = Environment.CurrentDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }
    }
}
