using System.IO;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// The dial prefab and the slowed-enemy marker, loaded step by step from an AssetBundle next to
/// the mod.  <see cref="Ready"/> stays false until the dial is loaded — the dial and the slowed
/// marker draw the old way until then, the same as when the bundle file is not there.
/// </summary>
internal static class VfxBundle
{
    /// <summary>The bundle file's name, next to the mod.</summary>
    public const string FileName = "HourglassVfx.bundle";
    /// <summary>The dial prefab inside the bundle.</summary>
    public const string DialName = "HourglassVfx_Dial";
    /// <summary>The marker that goes over a slowed enemy, inside the same bundle.</summary>
    public const string SlowedName = "HourglassVfx_Slowed";

    /// <summary>The dial prefab, or null until the bundle is loaded.</summary>
    public static UnityEngine.GameObject Dial { get; private set; }

    /// <summary>The slowed-enemy marker, or null when the bundle does not carry one.</summary>
    public static UnityEngine.GameObject Slowed { get; private set; }

    /// <summary>True once the dial has been read out of the bundle.</summary>
    /// <remarks>
    /// When the dial prefab has been unloaded, the bundle is unloaded too and the load starts over.
    /// </remarks>
    public static bool Ready
    {
        get
        {
            // The dial is checked only once loading has finished.
            if (_stage != Stage.Ready) return false;
            if (Dial != null) return true;
            ModLog.Warn("VFX bundle prefab was unloaded by the game; loading the bundle again.");
            // Unload(false) leaves objects already spawned from the bundle alive.
            if (_bundle != null) _bundle.Unload(false);
            _bundle = null;
            Slowed = null;
            Dial = null;
            // Back to Idle, so the next Tick reads the file again from the start.
            _stage = Stage.Idle;
            return false;
        }
    }

    private enum Stage { Idle, LoadingBundle, LoadingDial, LoadingSlowed, Ready, Failed }

    private static Stage _stage;
    private static UnityEngine.AssetBundleCreateRequest _bundleReq;
    private static UnityEngine.AssetBundleRequest _assetReq;
    private static UnityEngine.AssetBundle _bundle;
    private static float _started;

    /// <summary>Pumps the load one step; it never blocks.</summary>
    public static void Tick()
    {
        switch (_stage)
        {
            // Failed is final for the session. Ready changes only through the Ready getter.
            case Stage.Failed or Stage.Ready: return;
            default:
                // Read on every unfinished tick, so turning the option on later starts the load
                // then.
                if (!ModConfig.UseVfxBundle.Value) return;
                break;
        }

        // Each Tick advances at most one stage, so even requests that finish at once take several
        // ticks.
        switch (_stage)
        {
            case Stage.Idle:
            {
                string path = Path.Combine(Core.TextureFiles.Folder, FileName);
                if (!File.Exists(path)) { Fail(FileName + " not found next to the mod"); break; }
                ModLog.Step("VfxBundle: LoadFromFileAsync");
                _started = UnityEngine.Time.realtimeSinceStartup;
                _bundleReq = UnityEngine.AssetBundle.LoadFromFileAsync(path);
                _stage = Stage.LoadingBundle;
                break;
            }
            case Stage.LoadingBundle:
            {
                if (_bundleReq == null || !_bundleReq.isDone) return;
                _bundle = _bundleReq.assetBundle;
                if (_bundle == null) { Fail("the bundle did not load (built for another Unity version?)"); break; }
                _assetReq = _bundle.LoadAssetAsync(DialName, Il2CppType.Of<UnityEngine.GameObject>());
                _stage = Stage.LoadingDial;
                break;
            }
            case Stage.LoadingDial:
            {
                if (_assetReq == null || !_assetReq.isDone) return;
                Dial = _assetReq.asset?.TryCast<UnityEngine.GameObject>();
                // Keeps an unused-asset sweep from dropping the prefab while nothing references
                // it. Ready still catches the case where it is gone.
                if (Dial != null) Dial.hideFlags |= UnityEngine.HideFlags.DontUnloadUnusedAsset;
                if (Dial == null) { Fail(DialName + " missing from the bundle"); break; }
                _assetReq = _bundle.LoadAssetAsync(SlowedName, Il2CppType.Of<UnityEngine.GameObject>());
                _stage = Stage.LoadingSlowed;
                break;
            }
            case Stage.LoadingSlowed:
            {
                // The marker is optional — a bundle without it still gets the dial.
                if (_assetReq == null || !_assetReq.isDone) return;
                // A missing marker leaves Slowed null but still reaches Ready.
                Slowed = _assetReq.asset?.TryCast<UnityEngine.GameObject>();
                if (Slowed != null) Slowed.hideFlags |= UnityEngine.HideFlags.DontUnloadUnusedAsset;
                _stage = Stage.Ready;
                // Real time since the file load began, unaffected by the game's time scale.
                ModLog.Info($"VFX bundle loaded in {(UnityEngine.Time.realtimeSinceStartup - _started) * 1000f:0} ms: {DialName}"
                    + (Slowed != null ? ", " + SlowedName : " (" + SlowedName + " missing: slowed enemies use the code effect)") + ".");
                break;
            }
        }
    }

    private static void Fail(string why)
    {
        _stage = Stage.Failed;
        ModLog.Warn("VFX bundle not used: " + why + ". The dial falls back to the game-shader dial (0.5.0) or the painted dial.");
    }

    /// <summary>A fresh material with this one's properties, so the loaded prefab stays untouched.</summary>
    /// <param name="maskOverride">Replaces the painting on both the diffuse and the emission slot
    /// when given.</param>
    public static UnityEngine.Material Instance(UnityEngine.Material source, string name, UnityEngine.Texture maskOverride = null)
    {
        UnityEngine.Texture mask = maskOverride;
        // An override mask wins over the source's own _diffuse.
        if (mask == null && source.HasProperty(Props.Id("_diffuse")))
            mask = source.GetTexture(Props.Id("_diffuse"));
        UnityEngine.Color tint = source.HasProperty(Props.Id("_Color")) ? source.GetColor(Props.Id("_Color")) : UnityEngine.Color.white;
        // Names are looked up as written. A name the shader lacks reads as missing, and the colour
        // falls back to white.
        UnityEngine.Color glow = source.HasProperty(Props.Id("_EmmisionColor")) ? source.GetColor(Props.Id("_EmmisionColor")) : UnityEngine.Color.white;

        // A MagicGlow material is rebuilt on the game's own glow shader when that is available.
        if (source.shader != null && source.shader.name == "Shader Graphs/MagicGlow" && GameVfx.Available)
        {
            UnityEngine.Material glowmat = GameVfx.Glow(name, mask, tint, glow, source.renderQueue, false);
            // If the glow shader gives nothing back, a plain copy of the source is made instead.
            if (glowmat != null) return glowmat;
        }

        UnityEngine.Material m = new(source) { name = "HourglassMage_" + name, hideFlags = UnityEngine.HideFlags.HideAndDontSave };
        // Both the diffuse and the emission textures are replaced, and only when the copy has a
        // _diffuse slot.
        if (maskOverride != null && m.HasProperty(Props.Id("_diffuse"))) { m.SetTexture(Props.Id("_diffuse"), maskOverride); m.SetTexture(Props.Id("_Emmision"), maskOverride); }
        return m;
    }

    /// <summary>
    /// A copy of the prefab, named like it, whose mesh renderers each get their own copy of their
    /// material (see <see cref="Instance"/>), with the painting <paramref name="maskFor"/> gives
    /// for the renderer's object name.
    /// </summary>
    public static UnityEngine.GameObject Spawn(UnityEngine.GameObject prefab, UnityEngine.Transform parent, System.Func<string, UnityEngine.Texture> maskFor = null)
    {
        UnityEngine.GameObject go = parent != null ? UnityEngine.Object.Instantiate(prefab, parent) : UnityEngine.Object.Instantiate(prefab);
        // Drops the "(Clone)" suffix Unity adds, so the name matches the prefab.
        go.name = prefab.name;
        // Inactive children are included. Only MeshRenderers get copies, and other renderers keep
        // the prefab's shared material.
        foreach (UnityEngine.MeshRenderer r in go.GetComponentsInChildren<UnityEngine.MeshRenderer>(true))
        {
            UnityEngine.Material m = r.sharedMaterial;
            if (m == null) continue;
            r.sharedMaterial = Instance(m, prefab.name + "_" + r.gameObject.name, maskFor?.Invoke(r.gameObject.name));
        }
        return go;
    }
}
