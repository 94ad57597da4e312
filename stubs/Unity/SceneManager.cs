// Stand-in for the engine's scenes (UnityEngine.SceneManagement): one active scene; loading
// another (on the next frame) destroys every object that is not kept.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public partial struct Scene
    {
        public int handle { get; }
        public string name { get; }
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }

        /// <summary>False for objects outside any scene (assets such as prefabs).</summary>
        public bool IsValid() => handle != 0;
    }

    public static partial class SceneManager
    {
        internal const int KeptHandle = -1;
        private static readonly Scene Kept = new(KeptHandle, "DontDestroyOnLoad");
        private static Scene _active = new(1, "Start");
        private static string _pending;

        internal static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        internal static Scene Of(int handle) => handle == KeptHandle ? Kept : handle == _active.handle ? _active : new Scene(handle, "");

        internal static void LoadScene(string sceneName) => _pending = sceneName;

        /// <summary>The frame after LoadScene: the old scene's objects go, the new scene is active.</summary>
        internal static void LoadPending()
        {
            if (_pending == null) return;
            var name = _pending;
            _pending = null;
            int old = _active.handle;
            foreach (var go in Object.Live.OfType<GameObject>().ToList())
                if (!go.Destroyed && go.transform.parent is null && go.SceneHandle == old && (go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                    go.DestroyNow();
            _active = new Scene(old + 1, name);
            Time.LevelLoaded();
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
