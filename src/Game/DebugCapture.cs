using System.Collections;
using BepInEx;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace SpellBrigadeHourglassMage.Game;

/// <summary>
/// Timer-driven screenshots for local testing and documentation. Off by default (DebugHotkey).
///   Ctrl+F12 — one shot now; Ctrl+G — one shot 2.0s later.
///   Shots go to BepInEx/HourglassCaptures/hg_YYYYMMDD_HHMMSS_fff_tag.png. Also logs the skin-weight level.
/// </summary>
public static class DebugCapture
{
    private static readonly float[] GrainTimes = { 2.0f };
    /// <summary>
    /// One due time per GrainTimes entry, by index.
    /// </summary>
    private static readonly float[] Due = new float[GrainTimes.Length];
    /// <summary>Checkpoints for a verify-hotkey press.</summary>
    public static readonly float[] WatchTimes = { 1.5f };

    /// <summary>Timed shots scheduled by other systems, as absolute Unity realtime.
    /// Tick() checks them each frame.</summary>
    private static readonly System.Collections.Generic.List<(float at, string tag)> Queued = new();

    /// <summary>Skin-cycle shots (<see cref="SkinShown"/>) in flight: absolute time + tag.</summary>
    private static readonly System.Collections.Generic.List<(float at, string tag)> Pending = new();

    /// <summary>Skins already auto-captured this session — rebuilds (respawn, slot change) re-run
    /// SetSkin and would otherwise screenshot every time.</summary>
    private static readonly System.Collections.Generic.HashSet<string> Seen = new();

    public static void Schedule(string prefix, float[] times)
    {
        // When hotkey captures are off, scheduled shots are dropped, not deferred.
        if (!ModConfig.CaptureOnHotkey.Value)
            return;
        float now = Time.realtimeSinceStartup;
        foreach (float t in times)
            Queued.Add((now + t, System.FormattableString.Invariant($"{prefix}_{t:0.0#}s")));
    }

    /// <summary>Auto-capture for the in-game skin displays: on a skin's first appearance this
    /// session, shoot twice after a "shown" swap (1.5s and 4s later), otherwise once after 1s.</summary>
    public static void SkinShown(string skin, bool menu, string what)
    {
        if (!ModConfig.SkinCaptures.Value)
            return;
        string scene;
        // Falls back to a fixed name if the active scene cannot be read, so the key can still be
        // built.
        try { scene = SceneManager.GetActiveScene().name; } catch { scene = "scene"; }
        string stage = menu ? "select" : scene;
        string key = $"{skin}_{stage}_{what}";
        // Add returns false for a key already seen, so each skin/stage/display combination is shot
        // at most once while these statics live.
        if (!Seen.Add(key))
            return;
        float now = Time.realtimeSinceStartup;
        if (what == "shown") { Pending.Add((now + 1.5f, key + "_a")); Pending.Add((now + 4.0f, key + "_b")); }
        else Pending.Add((now + 1.0f, key));
    }

    public static void Tick(float real)
    {
        // Walks backwards so RemoveAt does not skip the next entry; each entry is removed before
        // shooting, so it fires only once.
        for (int i = Queued.Count - 1; i >= 0; i--)
            if (real >= Queued[i].at) { string tag = Queued[i].tag; Queued.RemoveAt(i); Shoot(tag); }
        for (int i = Pending.Count - 1; i >= 0; i--)
            if (real >= Pending[i].at) { string tag = Pending[i].tag; Pending.RemoveAt(i); Shoot(tag, "skins"); }
        // Queued and skin shots above still run when the hotkey option is off; only the keys are
        // gated.
        if (!ModConfig.DebugHotkey.Value)
            return;
        var kb = Keyboard.current;
        if (kb != null)
        {
            if (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed)
            {
                if (kb.f12Key.wasPressedThisFrame)
                    Shoot("manual");
                if (kb.gKey.wasPressedThisFrame && ModConfig.CaptureOnHotkey.Value)
                    for (int i = 0; i < GrainTimes.Length; i++)
                        Due[i] = real + GrainTimes[i];
            }
        }
        for (int i = 0; i < GrainTimes.Length; i++)
            if (Due[i] > 0 && real >= Due[i])
            {
                // A negative value disarms the slot; slots start at 0 and never fire until Ctrl+G
                // arms them. Pressing again before it fires restarts the delay.
                Due[i] = -1f;
                Shoot($"lastgrain_{GrainTimes[i]:0.0#}s");
            }
    }

    /// <summary>Public shim: shoot now into a named HourglassCaptures subfolder.</summary>
    public static void ShootInto(string subdir, string tag) => Shoot(tag, subdir);

    internal static void Shoot(string tag, string? subdir = null)
    {
        // Set before any work, so it marks a capture attempt even when the capture then fails.
        LastShotFrame = Time.frameCount;
        string dir = System.IO.Path.Combine(Paths.BepInExRootPath, "HourglassCaptures");
        if (!string.IsNullOrEmpty(subdir))
            dir = System.IO.Path.Combine(dir, subdir!);
        System.IO.Directory.CreateDirectory(dir);
        // The millisecond timestamp keeps names distinct, but two shots with the same tag in the
        // same millisecond share one path.
        string file = System.IO.Path.Combine(dir, $"hg_{System.DateTime.Now:yyyyMMdd_HHmmss_fff}_{tag}.png");
        string kind;
        try
        {
            // The file is only written at the end of the frame, so "screen" means the request was
            // made; the log below can run before the PNG exists.
            ScreenCapture.CaptureScreenshot(file); // writes next frame end
            kind = "screen";
        }
        catch (System.Exception e)
        {
            ModLog.InfoOnce("capture-fallback", "Debug capture: ScreenCapture unavailable (" + e.GetType().Name + "); rendering the cameras instead (no overlay UI).");
            kind = CamerasToPng(file) ? "cameras" : "failed";
        }
        string sw;
        try { sw = QualitySettings.skinWeights.ToString(); } catch { sw = "unknown"; }
        ModLog.Info($"Debug capture ({kind}) -> {file} (skin weights {sw}, {Screen.width}x{Screen.height}).");
    }

    /// <summary>Close-up: renders the main camera repositioned toward
    /// <paramref name="target"/> into a dedicated target and writes it as a PNG (async thread).
    /// Returns false if the camera or target is unusable, so callers can fall back to a full-frame grab.</summary>
    public static bool CloseUp(string subdir, string tag, Vector3 target, float halfHeight)
    {
        Camera? cam = Camera.main;
        if (cam == null) return false;
        LastShotFrame = Time.frameCount;
        var dir = System.IO.Path.Combine(System.IO.Path.Combine(Paths.BepInExRootPath, "HourglassCaptures"), subdir);
        System.IO.Directory.CreateDirectory(dir);
        var file = System.IO.Path.Combine(dir, $"hg_{System.DateTime.Now:yyyyMMdd_HHmmss_fff}_{tag}.png");
        Transform tr = cam.transform;
        Vector3 pos = tr.position;
        float fov = cam.fieldOfView, ortho = cam.orthographicSize;
        const int W = 1600;
        // Keeps the screen aspect at a fixed 1600 width; 1920x1080 gives 900. The Max guards stop
        // a zero size from dividing or creating an empty texture.
        int h = Mathf.Max(1, W * Screen.height / Mathf.Max(1, Screen.width));
        var rt = RenderTexture.GetTemporary(W, h, 24);
        RenderTexture? prev = RenderTexture.active;
        try
        {
            // Move the camera rig so its axis passes directly through target (dolly along the forward
            // axis). Ortho: field height = halfHeight; perspective: fov sized to halfHeight.
            Vector3 fwd = tr.forward;
            // Depth of the target along the view axis; at 0.1 or less it is behind or too close,
            // and returning here still runs the finally block, which restores the unchanged
            // camera.
            float t = Vector3.Dot(target - pos, fwd);
            if (t <= 0.1f) return false;
            // Slides the camera sideways so the target lies on its axis at the same depth t,
            // keeping the view direction.
            tr.position = target - fwd * t;
            if (cam.orthographic) cam.orthographicSize = halfHeight;
            else cam.fieldOfView = 2f * Mathf.Atan(halfHeight / t) * Mathf.Rad2Deg;
            cam.targetTexture = rt;
            cam.Render();
            RenderTexture.active = rt;
            var shot = new Texture2D(W, h, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, W, h), 0, 0);
            shot.Apply();
            byte[] png = ImageConversion.EncodeToPNG(shot);
            // Encoding happens on the main thread; only the disk write is handed off, so the log
            // reports the path before the write finishes.
            System.Threading.Tasks.Task.Run(() => System.IO.File.WriteAllBytes(file, png));
            Object.Destroy(shot);
            ModLog.Info("Debug capture (close-up) -> " + file + ".");
            return true;
        }
        catch (System.Exception e)
        {
            ModLog.Info("Debug capture: close-up failed (" + e.Message + ").");
            return false;
        }
        finally
        {
            cam.targetTexture = null;
            tr.position = pos;
            cam.fieldOfView = fov;
            cam.orthographicSize = ortho;
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    /// <summary>Close-up render + luminance readback: repositions the main camera rig at
    /// <paramref name="target"/>, renders into a dedicated texture, reads every pixel, and optionally
    /// writes the PNG to an HourglassCaptures subfolder (when <paramref name="tag"/> is set).
    /// Restores position/lens/target and releases the temporary render texture. Null on any failure.</summary>
    public static (float[] lum, int w, int h, float pxPerUnit, float forwardY)? CloseUpGray(
        string subdir, string? tag, Vector3 target, float halfHeight)
    {
        Camera? cam = Camera.main;
        if (cam == null) return null;
        LastShotFrame = Time.frameCount;
        Transform tr = cam.transform;
        Vector3 pos = tr.position;
        float fov = cam.fieldOfView, ortho = cam.orthographicSize;
        const int W = 1200;
        int h = Mathf.Max(1, W * Screen.height / Mathf.Max(1, Screen.width));
        var rt = RenderTexture.GetTemporary(W, h, 24);
        RenderTexture? prev = RenderTexture.active;
        try
        {
            Vector3 fwd = tr.forward;
            // Same dolly and lens sizing as in CloseUp; the finally block undoes both.
            float t = Vector3.Dot(target - pos, fwd);
            if (t <= 0.1f) return null;
            tr.position = target - fwd * t;
            if (cam.orthographic) cam.orthographicSize = halfHeight;
            else cam.fieldOfView = 2f * Mathf.Atan(halfHeight / t) * Mathf.Rad2Deg;
            cam.targetTexture = rt;
            cam.Render();
            RenderTexture.active = rt;
            var shot = new Texture2D(W, h, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, W, h), 0, 0);
            shot.Apply();
            var px = shot.GetPixels32();
            var lum = new float[W * h];
            for (int i = 0; i < lum.Length; i++)
                lum[i] = 0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b;
            if (tag != null)
            {
                var dir = System.IO.Path.Combine(System.IO.Path.Combine(Paths.BepInExRootPath, "HourglassCaptures"), subdir);
                System.IO.Directory.CreateDirectory(dir);
                var file = System.IO.Path.Combine(dir, $"hg_{System.DateTime.Now:yyyyMMdd_HHmmss_fff}_{tag}.png");
                byte[] png = ImageConversion.EncodeToPNG(shot);
                System.Threading.Tasks.Task.Run(() => System.IO.File.WriteAllBytes(file, png));
            }
            Object.Destroy(shot);
            // Pixels per world unit at the target depth; with h 675 and halfHeight 2, that is 675
            // / 4 = 168.75.
            return (lum, W, h, h / (2f * halfHeight), Mathf.Abs(fwd.y));
        }
        catch (System.Exception e)
        {
            ModLog.Info("Debug capture: gray close-up failed (" + e.Message + ").");
            return null;
        }
        finally
        {
            cam.targetTexture = null;
            tr.position = pos;
            cam.fieldOfView = fov;
            cam.orthographicSize = ortho;
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    /// <summary>Full-screen grab including the UI layer (what a player sees), read back from the
    /// composed frame at end of frame. Falls back to <see cref="ShootInto"/> without a runner.</summary>
    public static void ShootUi(string subdir, string tag)
    {
        var r = Runner;
        // Without a runner, no coroutine can wait for end of frame, so the plain capture is used.
        if (r == null) { ShootInto(subdir, tag); return; }
        r.StartCoroutine(UiShot(subdir, tag));
    }

    private static IEnumerator UiShot(string subdir, string tag)
    {
        // Waiting for end of frame lets ReadPixels see the fully composed frame, UI included.
        yield return new WaitForEndOfFrame();
        try
        {
            int w = Screen.width, h = Screen.height;
            var shot = new Texture2D(w, h, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            shot.Apply();
            byte[] png = ImageConversion.EncodeToPNG(shot);
            Object.Destroy(shot);
            var dir = System.IO.Path.Combine(System.IO.Path.Combine(Paths.BepInExRootPath, "HourglassCaptures"), subdir);
            System.IO.Directory.CreateDirectory(dir);
            var file = System.IO.Path.Combine(dir, $"hg_{System.DateTime.Now:yyyyMMdd_HHmmss_fff}_{tag}.png");
            System.Threading.Tasks.Task.Run(() => System.IO.File.WriteAllBytes(file, png));
            ModLog.Info("Debug capture (screen with UI) -> " + file + ".");
        }
        catch (System.Exception e)
        {
            ModLog.Info("Debug capture: UI shot failed (" + e.Message + ").");
        }
    }

    private static bool CamerasToPng(string file)
    {
        int w = Screen.width, h = Screen.height;
        // Caps the width at 1920 and keeps the aspect; 3840x2160 becomes 1920x1080.
        if (w > MaxWidth) { h = Mathf.Max(1, h * MaxWidth / w); w = MaxWidth; }
        var rt = RenderTexture.GetTemporary(w, h, 24);
        // RenderTexture.active is a global render target, so always restore it (see finally).
        Il2CppReferenceArray<Camera> all = Camera.allCameras;
        var cams = new System.Collections.Generic.List<Camera>();
        foreach (var c in all) cams.Add(c);
        // Renders from lowest to highest depth so later cameras draw over earlier ones into the
        // shared texture.
        cams.Sort((a, b) => a.depth.CompareTo(b.depth));
        RenderTexture? prev = RenderTexture.active;
        try
        {
            foreach (var cam in cams)
            {
                // Cameras that already render to their own texture are left alone, because the
                // finally block would reset their target to null.
                if (cam == null || !cam.isActiveAndEnabled || cam.targetTexture != null) continue;
                cam.targetTexture = rt;
                try { cam.Render(); }
                finally { cam.targetTexture = null; }
            }
            RenderTexture.active = rt;
            var shot = new Texture2D(w, h, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            shot.Apply();
            byte[] png = ImageConversion.EncodeToPNG(shot);
            System.Threading.Tasks.Task.Run(() => System.IO.File.WriteAllBytes(file, png));
            Object.Destroy(shot);
            return true;
        }
        catch (System.Exception e)
        {
            ModLog.Info("Debug capture failed: " + e.Message);
            return false;
        }
        finally
        {
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    private const int MaxWidth = 1920;
    public static HourglassRunner? Runner;
    public static int LastShotFrame = -10; // frame of last capture
}
