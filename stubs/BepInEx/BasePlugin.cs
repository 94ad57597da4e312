// Stand-in for BepInEx's IL2CPP plug-in base (BepInEx.Unity.IL2CPP.BasePlugin) and its coroutine
// helper (BepInEx.Unity.IL2CPP.Utils): the log and config file a plug-in is given, and components
// kept alive across scenes.
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject _keeper;

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        /// <summary>Reads the subclass's [BepInPlugin]: the log is named after it, the config file is &lt;GUID&gt;.cfg.</summary>
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidDataException($"{GetType().Name} has no [BepInPlugin] attribute");
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public abstract void Load();

        /// <summary>Registers <typeparamref name="T"/> and adds it to an object kept across scenes.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            ClassInjector.RegisterTypeInIl2Cpp<T>();
            if (_keeper == null)
            {
                _keeper = new GameObject("BepInEx_Keeper") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(_keeper);
            }
            return (T)(object)_keeper.AddComponent(typeof(T));
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
        /// <summary>Runs a managed iterator as a coroutine of the behaviour.</summary>
        public static Coroutine StartCoroutine(this MonoBehaviour self, System.Collections.IEnumerator coroutine) => self.Begin(coroutine);
    }
}
