// Stand-in for the engine's image files (UnityEngine.ImageConversion): real PNG encoding and decoding
// (System.IO.Compression's zlib), for 8-bit RGB and RGBA images without interlacing; PNG rows run top
// down, a texture's bottom up.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>RGB for the opaque formats, RGBA otherwise; every row unfiltered.</summary>
        public static Il2CppStructArray<byte> EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            int w = tex.width, h = tex.height, bpp = alpha ? 4 : 3;
            var raw = new byte[(w * bpp + 1) * h];
            for (int y = 0, o = 0; y < h; y++)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var c = tex.Pixels[(h - 1 - y) * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            var zipped = new MemoryStream();
            using (var z = new ZLibStream(zipped, CompressionLevel.Optimal, true)) z.Write(raw);

            var png = new MemoryStream();
            png.Write(Signature);
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)w);
            BigEndian(ihdr, 4, (uint)h);
            ihdr[8] = 8;
            ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", zipped.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>Resizes the texture to the image and fills it; false (texture untouched) for data it
        /// cannot read.</summary>
        public static bool LoadImage(this Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable = false)
        {
            byte[] png = data;
            if (png == null || png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            int w = 0, h = 0, bpp = 0;
            var idat = new MemoryStream();
            for (int at = 8; at + 8 <= png.Length;)
            {
                int len = (int)ReadBigEndian(png, at);
                string type = Encoding.ASCII.GetString(png, at + 4, 4);
                if (len < 0 || at + 12 + len > png.Length) return false;
                if (type == "IHDR")
                {
                    w = (int)ReadBigEndian(png, at + 8);
                    h = (int)ReadBigEndian(png, at + 12);
                    byte depth = png[at + 16], colour = png[at + 17], interlace = png[at + 20];
                    if (depth != 8 || interlace != 0 || (colour != 2 && colour != 6)) return false;
                    bpp = colour == 6 ? 4 : 3;
                }
                else if (type == "IDAT") idat.Write(png, at + 8, len);
                else if (type == "IEND") break;
                at += 12 + len;
            }
            if (w <= 0 || h <= 0 || bpp == 0) return false;

            int stride = w * bpp;
            var raw = new byte[(stride + 1) * h];
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                int got = 0, n;
                while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
                if (got < raw.Length) return false;
            }
            catch (InvalidDataException) { return false; }

            var rows = new byte[stride * h];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                if (filter > 4) return false;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? rows[y * stride + i - bpp] : 0;
                    int b = y > 0 ? rows[(y - 1) * stride + i] : 0;
                    int c = i >= bpp && y > 0 ? rows[(y - 1) * stride + i - bpp] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int pred = filter switch
                    {
                        1 => a,
                        2 => b,
                        3 => (a + b) / 2,
                        4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c,
                        _ => 0,
                    };
                    rows[y * stride + i] = (byte)(raw[y * (stride + 1) + 1 + i] + pred);
                }
            }

            tex.Resize(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = y * stride + x * bpp;
                    tex.Pixels[(h - 1 - y) * w + x] = new Color32(rows[s], rows[s + 1], rows[s + 2], bpp == 4 ? rows[s + 3] : (byte)255);
                }
            return true;
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            png.Write(head);
            png.Write(data);
            uint crc = Crc(Crc(0xFFFFFFFFu, head.AsSpan(4)), data) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            BigEndian(tail, 0, crc);
            png.Write(tail);
        }

        private static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
        {
            foreach (var b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }

        private static void BigEndian(byte[] to, int at, uint v)
        {
            to[at] = (byte)(v >> 24); to[at + 1] = (byte)(v >> 16); to[at + 2] = (byte)(v >> 8); to[at + 3] = (byte)v;
        }

        private static uint ReadBigEndian(byte[] from, int at) =>
            (uint)(from[at] << 24 | from[at + 1] << 16 | from[at + 2] << 8 | from[at + 3]);
    }
}
