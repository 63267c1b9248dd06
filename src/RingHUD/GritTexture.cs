/*
 * Returns one shared repeat-wrapped grain texture. It uses the skin's grit sprite when Skin
 * supplies one. Otherwise it builds a 128-texel tile of bilinear value noise over a wrapping 8x8
 * lattice, adds per-pixel jitter, and tints the result slightly warm. The result is cached in a
 * static field, so later calls return the same texture.
 */
using System;
using UnityEngine;

namespace VeldeVel
{
    // Shared grain tile: the skin's grit sprite when present, else seeded 128px value noise
    // on a tileable 8x8 lattice in a light warm gray. Built once and cached.
    internal static class GritTexture
    {
        public const float Scale = 160f; // tile period in virtual px (128 texels)
        private static Texture2D _tex;

        public static Texture2D Get()
        {
            if (_tex != null) return _tex;
            var sprite = Skin.Load("grit", default);
            if (sprite != null && sprite.texture != null)
            {
                // Skin grain sprite, repeat-wrapped.
                _tex = sprite.texture;
                // This sets wrap mode on the sprite's own texture, which is also the shared
                // sprite's texture.
                _tex.wrapMode = TextureWrapMode.Repeat;
                return _tex;
            }
            var lat = new float[64];
            // A fixed seed draws the lattice first and then one jitter value per pixel in row
            // order, so the tile comes out the same on every build.
            var rng = new System.Random(1337);
            for (int i = 0; i < lat.Length; i++) lat[i] = (float)rng.NextDouble();
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Each lattice cell spans 16 texels. For example, x = 20 gives u = 1.25, cell
                    // 1 and fx = 0.25.
                    float u = x / 128f * 8f, v = y / 128f * 8f;
                    int x0 = (int)u, y0 = (int)v;
                    float fx = u - x0, fy = v - y0;
                    float a = lat[(y0 % 8) * 8 + (x0 % 8)];
                    // The % 8 wraps the right and top neighbours back to column or row 0. At x =
                    // 127, cell 7 blends toward cell 0, so opposite edges of the tile match.
                    float b = lat[(y0 % 8) * 8 + ((x0 + 1) % 8)];
                    float c = lat[((y0 + 1) % 8) * 8 + (x0 % 8)];
                    float d = lat[((y0 + 1) % 8) * 8 + ((x0 + 1) % 8)];
                    float n = Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
                    // Brightness is 0.6 plus up to 0.24 of noise and up to 0.18 of jitter, capped
                    // at 1, which keeps bytes between about 153 and 255.
                    byte val = (byte)(Mathf.Min(1f, 0.6f + 0.24f * n + 0.18f * (float)rng.NextDouble()) * 255);
                    px[y * 128 + x] = new Color32(val, (byte)(val * 0.97f), (byte)(val * 0.93f), 255);
                }
            }
            _tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            _tex.wrapMode = TextureWrapMode.Repeat;
            _tex.filterMode = FilterMode.Bilinear;
            _tex.SetPixels32(px);
            _tex.Apply();
            return _tex;
        }
    }
}
