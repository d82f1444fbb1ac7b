// Plain stand-in for UnityEngine.ImageConversion, written from this project's calls. LoadImage
// decodes 8-bit RGB and RGBA PNG files for real (zlib through System.IO.Compression), not
// interlaced. Other data (JPEG, other PNG kinds, broken files) is refused with false and leaves
// the texture as it was.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// LoadImage checks the PNG signature and walks the chunks, reading the IHDR header and
    /// gathering every IDAT body. It then inflates that stream and undoes each row's filter (none,
    /// sub, up, average or Paeth) before writing the row into the pixel array. A decode error of
    /// one of the exception types listed in the catch turns into false rather than escaping to the
    /// caller.
    /// </summary>
    public static class ImageConversion
    {
        /// <summary>Resizes the texture to the image and fills it, bottom row first as Unity stores it.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            Color32[] pixels;
            int w, h;
            try
            {
                if (!DecodePng(data, out w, out h, out pixels)) return false;
            }
            catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException or ArgumentException or EndOfStreamException)
            {
                return false;
            }
            tex.LoadPixels(w, h, pixels);
            return true;
        }

        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        static int BE32(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        static bool DecodePng(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0; pixels = null;
            if (data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;

            int bitDepth = 0, colorType = 0, interlace = 0;
            var idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int len = BE32(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (len < 0 || body + len > data.Length) return false;
                if (type == "IHDR")
                {
                    width = BE32(data, body); height = BE32(data, body + 4);
                    bitDepth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12];
                }
                else if (type == "IDAT") idat.Write(data, body, len);
                else if (type == "IEND") break;
                pos = body + len + 4;
            }
            // Colour type 2 is RGB, 6 is RGBA.
            int channels = colorType switch { 2 => 3, 6 => 4, _ => 0 };
            if (width <= 0 || height <= 0 || interlace != 0 || bitDepth != 8 || channels == 0) return false;

            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            var buf = raw.ToArray();

            int stride = width * channels;
            if (buf.Length < height * (stride + 1)) return false;

            var prev = new byte[stride];
            var cur = new byte[stride];
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                Array.Copy(buf, y * (stride + 1) + 1, cur, 0, stride);
                Unfilter(buf[y * (stride + 1)], cur, prev, channels);
                int row = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    int i = x * channels;
                    pixels[row + x] = new Color32(cur[i], cur[i + 1], cur[i + 2], channels == 4 ? cur[i + 3] : (byte)255);
                }
                (prev, cur) = (cur, prev);
            }
            return true;
        }

        static void Unfilter(int filter, byte[] cur, byte[] prev, int bpp)
        {
            for (int i = 0; i < cur.Length; i++)
            {
                int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int add = filter switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) >> 1,
                    4 => Paeth(a, b, c),
                    _ => throw new InvalidDataException("Unknown PNG filter " + filter),
                };
                cur[i] = (byte)(cur[i] + add);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
