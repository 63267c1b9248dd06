using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    /// <summary>
    /// Lite windows get an outline around each slot and a shaded plate behind empty
    /// slots. Idempotent: the parts are named children of the slot, made once.
    /// </summary>
    internal static class SlotBorder
    {
        private static Sprite _sprite;
        /// <summary>The empty-slot plate: a rounded square.</summary>
        private static Sprite _fill;
        private static SlotEdge _spriteStyle;

        public static void Show(RectTransform slot, bool lite, bool empty)
        {
            if (slot == null) return;

            // fill first, so the border is drawn above it
            Color fill = new Color(0f, 0f, 0f, RingHUDPlugin.EmptySlotShade.Value);
            Part(slot, "RH_SlotFill", lite && empty && fill.a > 0.001f, FillSprite(), fill, 0);
            Color c = RingHUDPlugin.EmptySlotBorder.Value;
            Part(slot, "RH_EmptyBorder", lite && c.a > 0.001f, Sprite(), c, 1);
        }

        /// <summary>
        /// A named, full-size child image, created on first need and shown only while
        /// its condition holds.
        /// </summary>
        private static void Part(RectTransform slot, string name, bool on, Sprite sp, Color c, int order)
        {
            Transform bt = slot.Find(name);
            if (bt == null)
            {
                if (!on) return;
                GameObject go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(slot, false);
                go.transform.SetSiblingIndex(Mathf.Min(order, slot.childCount - 1));
                RectTransform btt = (RectTransform)go.transform;
                btt.anchorMin = Vector2.zero;
                btt.anchorMax = Vector2.one;
                btt.offsetMin = btt.offsetMax = Vector2.zero;
                Image bi = go.AddComponent<Image>();
                bi.raycastTarget = false;
                bi.sprite = sp;
                bi.type = Image.Type.Sliced;
                bt = go.transform;
            }
            Image img = bt.GetComponent<Image>();
            if (img == null) return;
            if (on && img.sprite != sp) img.sprite = sp;
            if (on && img.color != c) img.color = c;
            if (img.enabled != on) img.enabled = on;
        }

        /// <summary>
        /// The empty-slot plate: a white rounded square, 32 px source with a 10 px
        /// sliced border, tinted by the image colour.
        /// </summary>
        private static Sprite FillSprite()
        {
            if (_fill != null) return _fill;

            const int N = 32, corner = 10;
            const float r = 6f, soft = 0.5f;

            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float cx = x + 0.5f, cy = y + 0.5f;
                    float dx = Mathf.Max(Mathf.Abs(cx - N / 2f) - (N / 2f - r), 0f);
                    float dy = Mathf.Max(Mathf.Abs(cy - N / 2f) - (N / 2f - r), 0f);
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) - r;
                    float a = Mathf.Clamp01(0.5f - dist / (2f * soft));
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            tex.SetPixels32(px);
            tex.Apply();

            _fill = UnityEngine.Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(corner, corner, corner, corner));
            return _fill;
        }

        /// <summary>
        /// The slot outline in the configured style, baked as one rounded border:
        /// 40 px source, 13 px sliced corners.
        /// </summary>
        private static Sprite Sprite()
        {
            SlotEdge e = RingHUDPlugin.SlotBorderStyle.Value;
            if (_sprite != null && _spriteStyle == e) return _sprite;
            if (_sprite != null)
            {
                UnityEngine.Object.Destroy(_sprite.texture);
                UnityEngine.Object.Destroy(_sprite);
                _sprite = null;
            }
            _spriteStyle = e;

            const int N = 40, corner = 13;
            const float r = 6f, soft = 0.5f;
            Color dark = new Color(0f, 0f, 0f, 0.6f);
            Color bevel = new Color(1f, 0.9f, 0.74f, 0.26f);
            Color bronze = new Color(0.78f, 0.6f, 0.36f, 0.85f);
            Color bronzeDark = new Color(0.25f, 0.16f, 0.08f, 0.7f);

            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float cx = x + 0.5f, cy = y + 0.5f;
                    float ox = Mathf.Max(Mathf.Abs(cx - N / 2f) - (N / 2f - r), 0f);
                    float oy = Mathf.Max(Mathf.Abs(cy - N / 2f) - (N / 2f - r), 0f);
                    float dist = Mathf.Sqrt(ox * ox + oy * oy) - r;      // < 0 inside the slot
                    float a = Mathf.Clamp01(0.5f - dist / (2f * soft)); // coverage of the slot
                    Color col = Color.clear;

                    switch (e)
                    {
                    case SlotEdge.Carved:
                    {
                        // a thin rim just inside the edge, shading from dark to a light bevel
                        float body = a * Mathf.Clamp01(dist + 1.6f + 0.5f);
                        float light = Mathf.Clamp01(0.5f + 0.5f * ((y - N / 2f) - (x - N / 2f)) / (N / 2f) * 1.6f);
                        col = Color.Lerp(bevel, dark, light);
                        col.a *= body;
                        break;
                    }
                    case SlotEdge.Bronze:
                    {
                        // a bronze rim with a darker line inside it
                        float body = a * Mathf.Clamp01(dist + 1.3f + 0.5f);
                        float inner = Mathf.Clamp01(-dist - 1.3f + 0.5f) * Mathf.Clamp01(dist + 2.6f + 0.5f);
                        col = bronze; col.a *= body;
                        if (inner > 0f && body < 0.5f) { col = bronzeDark; col.a *= inner; }
                        break;
                    }
                    case SlotEdge.Shadow:
                    {
                        // an inner shadow fading out over ~7 px from the edge
                        float dOut = Mathf.Max(0f, -dist);
                        float f = Mathf.Clamp01(1f - dOut / 7f);
                        col = new Color(0f, 0f, 0f, 0.68f * f * f * a);
                        break;
                    }
                    case SlotEdge.Corners:
                    {
                        // bronze brackets at the corners only, each with a small bright nub
                        bool diag = Mathf.Abs(cx - N / 2f) > (N / 2f - corner + 1f)
                                 && Mathf.Abs(cy - N / 2f) > (N / 2f - corner + 1f);
                        float body = diag ? a * Mathf.Clamp01(dist + 2.2f + 0.5f) : 0f;
                        col = bronze; col.a *= body;
                        float kx = cx < N / 2f ? 5.5f : N - 5.5f, ky = cy < N / 2f ? 5.5f : N - 5.5f;
                        float nd = Mathf.Sqrt((cx - kx) * (cx - kx) + (cy - ky) * (cy - ky));
                        float nub = Mathf.Clamp01(1.6f - nd);
                        if (nub > col.a) col = new Color(0.86f, 0.72f, 0.48f, 0.95f * nub);
                        break;
                    }
                    }
                    px[y * N + x] = new Color32(
                        (byte)(255f * col.r), (byte)(255f * col.g), (byte)(255f * col.b),
                        (byte)(255f * Mathf.Clamp01(col.a)));
                }
            tex.SetPixels32(px);
            tex.Apply();

            _sprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(corner, corner, corner, corner));
            return _sprite;
        }
    }
}
