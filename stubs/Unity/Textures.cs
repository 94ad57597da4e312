// Stand-in for the engine's textures (UnityEngine.Texture, Texture2D, RenderTexture, Sprite, Rect) and
// screen captures (ScreenCapture, QualitySettings): a texture keeps real 8-bit pixels, bottom row first;
// render targets and the screen hold the blank frame this host "draws" (nothing is rendered).
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { RGB24, RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SkinWeights { FourBones }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public Vector2 size => new(width, height);
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public partial class Texture : Object
    {
        public Texture() { }
        public Texture(IntPtr pointer) : base(pointer) { }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed partial class Texture2D : Texture
    {
        internal Color32[] Pixels;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture has out of range width / height ({width}x{height})");
            format = textureFormat;
            Resize(width, height);
        }

        internal override void ResetEngineState() => Pixels = (Color32[])Pixels.Clone();

        /// <summary>New pixels, cleared; the engine's new textures start blank.</summary>
        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color32[w * h];
        }

        private static Texture2D _white, _black;
        public static Texture2D whiteTexture => _white ??= Filled("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => _black ??= Filled("UnityBlack", new Color32(0, 0, 0, 255));

        private static Texture2D Filled(string name, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            Array.Fill(t.Pixels, c);
            return t;
        }

        /// <summary>What the format keeps of a pixel: RGB24 is opaque.</summary>
        private Color32 Stored(Color32 c) => format == TextureFormat.RGB24 ? new Color32(c.r, c.g, c.b, 255) : c;

        public Il2CppStructArray<Color32> GetPixels32() => new(Pixels);

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            if (colors.Length != Pixels.Length) throw new ArgumentException($"SetPixels32 called with {colors.Length} pixels for a {width}x{height} texture");
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = Stored(colors[i]);
        }

        /// <summary>Uploads to the (absent) graphics device: the pixels are already where they are read.</summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        /// <summary>Copies a block of the active render target (the screen when none is) into the texture at
        /// (destX, destY). Render targets here hold the blank frame: cleared for a render texture, opaque
        /// black for the screen.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            int sw = rt != null ? rt.width : Screen.width, sh = rt != null ? rt.height : Screen.height;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            if (x0 < 0 || y0 < 0 || x0 + w > sw || y0 + h > sh)
                throw new ArgumentException($"Trying to read pixel out of bounds: {source} of {sw}x{sh}");
            var blank = rt != null ? new Color32(0, 0, 0, 0) : new Color32(0, 0, 0, 255);
            for (int y = destY; y < destY + h; y++)
                for (int x = destX; x < destX + w; x++)
                    if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = Stored(blank);
        }
    }

    public sealed partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new();
        private bool _inPool;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public int depth { get; set; }

        /// <summary>The render target reads and draws go to; null is the screen.</summary>
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            var rt = Pool.Find(r => r != null && r.width == width && r.height == height && r.depth == depthBuffer);
            if (rt is null) return new RenderTexture(width, height, depthBuffer) { name = "TempBuffer" };
            Pool.Remove(rt);
            rt._inPool = false;
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || temp._inPool) return;
            temp._inPool = true;
            Pool.Add(temp);
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException($"Could not create sprite: rect {rect} is outside the {texture.width}x{texture.height} texture");
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public static partial class QualitySettings
    {
        public static SkinWeights skinWeights { get; set; }
    }

    public static partial class ScreenCapture
    {
        /// <summary>Writes the frame as a PNG at the end of the current frame: the screen's size, blank
        /// (nothing is rendered here).</summary>
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            EndOfFrame.Run(() =>
            {
                var frame = new Texture2D(w, h, TextureFormat.RGB24, false);
                frame.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                File.WriteAllBytes(filename, ImageConversion.EncodeToPNG(frame));
                Object.DestroyImmediate(frame);
            });
        }
    }

    /// <summary>Work the engine does once a frame's rendering is over, run by a hidden behaviour of its own.</summary>
    internal sealed class EndOfFrame : MonoBehaviour
    {
        private static EndOfFrame _runner;

        public EndOfFrame(IntPtr pointer) : base(pointer) { }

        internal static void Run(Action work)
        {
            if (_runner == null)
            {
                var go = new GameObject("EngineEndOfFrame") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                _runner = go.AddComponent<EndOfFrame>();
            }
            _runner.Begin(After(work));
        }

        private static System.Collections.IEnumerator After(Action work)
        {
            yield return new WaitForEndOfFrame();
            work();
        }
    }
}
