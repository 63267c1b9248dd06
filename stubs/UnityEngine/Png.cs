// Stand-in of the PNG codec behind Unity's ImageConversion: reads 8-bit greyscale, RGB, palette and RGBA images
// (non-interlaced, all five row filters) and writes 8-bit RGBA; zlib framing with Adler-32, chunk CRC-32.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] s_Crc;

        static uint Crc(byte[] type, byte[] data)
        {
            if (s_Crc == null)
            {
                s_Crc = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; s_Crc[n] = c; }
            }
            uint crc = 0xFFFFFFFFu;
            foreach (var b in type) crc = s_Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (var b in data) crc = s_Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
        static uint Adler(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            return b << 16 | a;
        }
        static uint BE(byte[] d, int i) => (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);
        static void PutBE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        internal static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0; pixels = null;
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int depth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int len = (int)BE(data, p);
                string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int body = p + 8;
                if (body + len > data.Length) return false;
                switch (type)
                {
                    case "IHDR": width = (int)BE(data, body); height = (int)BE(data, body + 4); depth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12]; break;
                    case "PLTE": palette = new byte[len]; Array.Copy(data, body, palette, 0, len); break;
                    case "tRNS": trns = new byte[len]; Array.Copy(data, body, trns, 0, len); break;
                    case "IDAT": idat.Write(data, body, len); break;
                }
                if (type == "IEND") break;
                p = body + len + 4;
            }
            int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 3 ? 1 : colorType == 4 ? 2 : colorType == 6 ? 4 : 0;
            // Only 8-bit, non-interlaced images are accepted, and any other bit depth or an
            // interlaced image returns false here, whereas Unity's image loading also decodes
            // those PNGs.
            if (depth != 8 || channels == 0 || interlace != 0 || width <= 0 || height <= 0 || idat.Length < 2) return false;

            int stride = width * channels;
            var raw = new byte[(stride + 1) * height];
            using (var z = new DeflateStream(new MemoryStream(idat.ToArray(), 2, (int)idat.Length - 2), CompressionMode.Decompress))
            {
                int got = 0, n;
                while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
                if (got < raw.Length) return false;
            }
            // Undo the row filters in place (each row: filter byte, then stride bytes).
            var prev = new byte[stride];
            var cur = new byte[stride];
            pixels = new Color32[width * height];
            for (int row = 0; row < height; row++)
            {
                int f = raw[row * (stride + 1)];
                Array.Copy(raw, row * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int pred;
                    switch (f)
                    {
                        case 0: pred = 0; break;
                        case 1: pred = a; break;
                        case 2: pred = b; break;
                        case 3: pred = (a + b) >> 1; break;
                        case 4: { int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c); pred = pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break; }
                        default: return false;
                    }
                    cur[i] = (byte)(cur[i] + pred);
                }
                int y = height - 1 - row;   // Unity's row 0 is the bottom one
                for (int x = 0; x < width; x++)
                {
                    int i = x * channels;
                    Color32 px;
                    switch (colorType)
                    {
                        case 0: px = new Color32(cur[i], cur[i], cur[i], 255); break;
                        case 2: px = new Color32(cur[i], cur[i + 1], cur[i + 2], 255); break;
                        case 3:
                            {
                                int k = cur[i];
                                if (palette == null || k * 3 + 2 >= palette.Length) return false;
                                px = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255);
                                break;
                            }
                        case 4: px = new Color32(cur[i], cur[i], cur[i], cur[i + 1]); break;
                        default: px = new Color32(cur[i], cur[i + 1], cur[i + 2], cur[i + 3]); break;
                    }
                    pixels[y * width + x] = px;
                }
                var t = prev; prev = cur; cur = t;
            }
            return true;
        }

        internal static byte[] Encode(int width, int height, Color32[] pixels)
        {
            int stride = width * 4;
            var raw = new byte[(stride + 1) * height];
            for (int row = 0; row < height; row++)
            {
                int o = row * (stride + 1) + 1, y = height - 1 - row;
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[y * width + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }
            var zs = new MemoryStream();
            zs.WriteByte(0x78); zs.WriteByte(0x9C);
            using (var d = new DeflateStream(zs, CompressionMode.Compress, true)) d.Write(raw, 0, raw.Length);
            PutBE(zs, Adler(raw));

            var ihdr = new MemoryStream();
            PutBE(ihdr, (uint)width); PutBE(ihdr, (uint)height);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);

            var png = new MemoryStream();
            png.Write(Signature, 0, 8);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", zs.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            PutBE(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            PutBE(s, Crc(t, data));
        }
    }
}
