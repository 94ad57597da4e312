// Stand-in for the engine's image files (UnityEngine.ImageConversion): real PNG files, encoded with
// StbImageWriteSharp and decoded with StbImageSharp; PNG rows run top down, a texture's bottom up.
using System;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        /// <summary>RGB for the opaque formats, RGBA otherwise.</summary>
        public static Il2CppStructArray<byte> EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            int w = tex.width, h = tex.height, bpp = alpha ? 4 : 3, o = 0;
            var rows = new byte[w * h * bpp];
            for (int y = h - 1; y >= 0; y--)
                for (int x = 0; x < w; x++)
                {
                    var c = tex.Pixels[y * w + x];
                    rows[o++] = c.r; rows[o++] = c.g; rows[o++] = c.b;
                    if (alpha) rows[o++] = c.a;
                }
            var png = new MemoryStream();
            new ImageWriter().WritePng(rows, w, h, alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, png);
            return png.ToArray();
        }

        /// <summary>Resizes the texture to the image and fills it; false (texture untouched) for data it
        /// cannot read.</summary>
        public static bool LoadImage(this Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (InvalidOperationException) { return false; }
            int w = image.Width, h = image.Height;
            tex.Resize(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = (y * w + x) * 4;
                    tex.Pixels[(h - 1 - y) * w + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            return true;
        }
    }
}
