/*
 * Draws two template textures in code for the health bar: a bevelled frame, opaque within 10
 * pixels of each edge and clear inside, and a solid dark red track. Both use a private helper that
 * makes RGBA32 textures without mipmaps, clamped and bilinear, and the caller owns each returned
 * texture.
 */
using UnityEngine;

namespace VeldeVel
{
    // Template drawings of the health bar's frame and track, written out for painting over.
    internal static class BarTemplates
    {
        public static Texture2D Frame()
        {
            const int w = 192, h = 48, border = 10;
            var tex = New(w, h);
            var px = new Color32[w * h];
            Color frame = StylePreset.Get(FrameStyle.Bronze).Frame;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // d counts pixels to the nearest edge.
                    int d = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
                    if (d >= border) { px[y * w + x] = new Color32(0, 0, 0, 0); continue; }
                    float t = d / (float)border;
                    // Bands by depth into the 10 px border: d 0 to 1 is dark (0.45), d 2 to 3 is
                    // lightened 35% toward white, d 4 to 6 is the plain frame colour and d 7 to 9
                    // is shaded at 0.6.
                    float shade = t < 0.15f ? 0.45f : t < 0.4f ? 1.35f : t < 0.7f ? 1f : 0.6f;
                    Color c = shade <= 1f ? RingDecor.Shade(frame, shade) : Color.Lerp(frame, Color.white, shade - 1f);
                    c.a = 1f;
                    px[y * w + x] = c;
                }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        public static Texture2D Track()
        {
            const int w = 256, h = 32;
            var tex = New(w, h);
            var px = new Color32[w * h];
            Color32 fill = new Color(0.16f, 0.04f, 0.035f, 0.92f);
            for (int i = 0; i < px.Length; i++) px[i] = fill;
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        private static Texture2D New(int w, int h) =>
            new Texture2D(w, h, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
    }
}
