// Stand-in for the engine's asset bundles (UnityEngine.AssetBundle and its requests). A stand-in bundle
// file is text: the line "HGB1", then one line per object, indented two spaces per level below its
// parent; a line at the top level is an asset (a prefab), and a line is "Name" or "Name: Component ..."
// naming engine components to add (MeshFilter, MeshRenderer, ParticleSystem, ...). A missing or
// unreadable file gives no bundle. Async requests finish on the next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private static readonly HashSet<string> Open = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<Object> _assets = new();
        private string _path;

        private AssetBundle() { }

        internal static AssetBundle LoadFromFile(string path)
        {
            var full = Path.GetFullPath(path);
            if (!File.Exists(full) || Open.Contains(full)) return null;
            var lines = File.ReadAllLines(full);
            if (lines.Length == 0 || lines[0].Trim() != "HGB1") return null;
            var bundle = new AssetBundle { name = Path.GetFileName(full), _path = full };
            var parents = new List<Transform>();
            foreach (var line in lines.Skip(1).Where(l => l.Trim().Length > 0))
            {
                int depth = (line.Length - line.TrimStart(' ').Length) / 2;
                var parts = line.Trim().Split(':', 2);
                if (depth > parents.Count) return null;
                var go = new GameObject(parts[0].Trim());
                if (depth == 0)
                {
                    go.SceneHandle = 0;  // an asset: in no scene
                    bundle._assets.Add(go);
                }
                else go.transform.SetParent(parents[depth - 1], false);
                parents.RemoveRange(depth, parents.Count - depth);
                parents.Add(go.transform);
                foreach (var c in parts.Length > 1 ? parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>())
                {
                    var type = typeof(AssetBundle).Assembly.GetType("UnityEngine." + c);
                    if (type == null || !typeof(Component).IsAssignableFrom(type)) return null;
                    go.AddComponent(type);
                }
            }
            Open.Add(full);
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new(LoadFromFile(path));

        internal Object LoadAsset(string name, Il2CppSystem.Type type) =>
            _assets.FirstOrDefault(a => a != null && a.name == name && type.Managed.IsInstanceOfType(a));

        public AssetBundleRequest LoadAssetAsync(string name, Il2CppSystem.Type type) => new(LoadAsset(name, type));

        /// <summary>Closes the bundle; with <paramref name="unloadAllLoadedObjects"/> its assets go too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in _assets) DestroyImmediate(a);
            Open.Remove(_path);
            DestroyImmediate(this);
        }
    }

    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        private readonly AssetBundle _bundle;
        internal AssetBundleCreateRequest(AssetBundle bundle) { _bundle = bundle; }

        public AssetBundle assetBundle => isDone ? _bundle : null;
    }

    public partial class AssetBundleRequest : AsyncOperation
    {
        private readonly Object _asset;
        internal AssetBundleRequest(Object asset) { _asset = asset; }

        public Object asset => isDone ? _asset : null;
    }
}
