// Plain stand-in for UnityEngine.ImageConversion, written from this project's calls. LoadImage
// decodes PNG files for real (zlib through System.IO.Compression): bit depths 1 to 16, grey,
// grey+alpha, RGB, RGBA and palette images, not interlaced. Other data (JPEG, interlaced PNG,
// broken files) is refused with false and leaves the texture as it was.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Resizes the texture to the image and fills it, bottom row first as Unity stores it.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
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
            if (markNonReadable) tex.Apply(false, true);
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
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int len = BE32(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (len < 0 || body + len > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = BE32(data, body); height = BE32(data, body + 4);
                        bitDepth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12];
                        break;
                    case "PLTE": palette = new byte[len]; Array.Copy(data, body, palette, 0, len); break;
                    case "tRNS": trns = new byte[len]; Array.Copy(data, body, trns, 0, len); break;
                    case "IDAT": idat.Write(data, body, len); break;
                }
                if (type == "IEND") break;
                pos = body + len + 4;
            }
            if (width <= 0 || height <= 0 || interlace != 0) return false;
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || (colorType == 3 && palette == null)) return false;
            if (bitDepth is not (1 or 2 or 4 or 8 or 16)) return false;

            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            var buf = raw.ToArray();

            int bitsPerPixel = channels * bitDepth;
            int stride = (width * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            if (buf.Length < height * (stride + 1)) return false;

            var prev = new byte[stride];
            var cur = new byte[stride];
            pixels = new Color32[width * height];
            int max = (1 << Math.Min(bitDepth, 8)) - 1;
            for (int y = 0; y < height; y++)
            {
                int filter = buf[y * (stride + 1)];
                Array.Copy(buf, y * (stride + 1) + 1, cur, 0, stride);
                Unfilter(filter, cur, prev, bpp);
                int row = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    // Raw sample value, then scaled to a byte (palette indices stay raw).
                    int Raw(int channel)
                    {
                        if (bitDepth == 16) return (cur[(x * channels + channel) * 2] << 8) | cur[(x * channels + channel) * 2 + 1];
                        if (bitDepth == 8) return cur[x * channels + channel];
                        int bit = (x * channels + channel) * bitDepth;
                        return (cur[bit >> 3] >> (8 - bitDepth - (bit & 7))) & max;
                    }
                    byte S(int channel) => bitDepth == 16 ? (byte)(Raw(channel) >> 8) : (byte)(Raw(channel) * 255 / max);
                    bool Key(int channel, int index) => trns != null && trns.Length >= index * 2 + 2 && Raw(channel) == ((trns[index * 2] << 8) | trns[index * 2 + 1]);
                    Color32 c;
                    switch (colorType)
                    {
                        case 0: { byte g = S(0); c = new Color32(g, g, g, Key(0, 0) ? (byte)0 : (byte)255); break; }
                        case 2: c = new Color32(S(0), S(1), S(2), Key(0, 0) && Key(1, 1) && Key(2, 2) ? (byte)0 : (byte)255); break;
                        case 3:
                        {
                            int i = Raw(0);
                            if (i * 3 + 2 >= palette.Length) return false;
                            c = new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], trns != null && i < trns.Length ? trns[i] : (byte)255);
                            break;
                        }
                        case 4: c = new Color32(S(0), S(0), S(0), S(1)); break;
                        default: c = new Color32(S(0), S(1), S(2), S(3)); break;
                    }
                    pixels[row + x] = c;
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
