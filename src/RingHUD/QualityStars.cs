using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    // Valheim shows the item's quality as plain text inside its number slot. We leave that
    // text in place, make it invisible, and draw 1..5 stars beside it in the slot, reading
    // the count from the text and capping it at five.
    internal static class QualityStars
    {
        // Quality text instance id -> its 5 star images (created once per row).
        private static readonly Dictionary<int, Image[]> Rows = new Dictionary<int, Image[]>();
        private static Sprite _star;
        private static PropertyInfo _text;
        private const int Max = 5;

        internal static Graphic Find(Transform slot)
        {
            foreach (Graphic g in slot.GetComponentsInChildren<Graphic>(true))
            {
                if (g.name.ToLowerInvariant().Contains("quality") && g.GetType().Name.Contains("Text")) return g;
            }
            return null;
        }

        // <paramref name="q"/> is the slot's quality text. With <paramref name="on"/> false the
        // text is shown again and any stars are hidden.
        public static void Apply(Graphic q, bool on)
        {
            if (q == null) return;
            int key = q.GetInstanceID();
            Image[] row;
            Rows.TryGetValue(key, out row);

            if (!on)
            {
                if (q.canvasRenderer.GetAlpha() < 1f) q.canvasRenderer.SetAlpha(1f);
                if (row != null) for (int i = 0; i < row.Length; i++) if (row[i] != null) Tx.Enabled(row[i], false);
                return;
            }

            if (_text == null || !_text.DeclaringType.IsInstanceOfType(q)) _text = AccessTools.Property(q.GetType(), "text");
            // A disabled/detached row still holds its last quality — blank it out instead.
            string raw = !q.enabled || !q.gameObject.activeInHierarchy
                ? ""
                : (_text?.GetValue(q, null) as string ?? "").Trim();
            int level = 0; int.TryParse(raw, out level);
            level = Mathf.Clamp(level, 0, Max);

            if (q.canvasRenderer.GetAlpha() > 0f) q.canvasRenderer.SetAlpha(0f);

            Transform parent = q.transform.parent;
            if (parent == null) return;

            if (row == null)
            {
                row = new Image[Max];
                for (int i = 0; i < Max; i++)
                {
                    GameObject go = new GameObject("RH_Star", typeof(RectTransform));
                    go.transform.SetParent(parent, false);
                    RectTransform rt = (RectTransform)go.transform;
                    RectTransform prt = parent as RectTransform;
                    rt.anchorMin = rt.anchorMax = prt != null ? prt.pivot : new Vector2(0.5f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    row[i] = go.AddComponent<Image>();
                    row[i].raycastTarget = false;
                }
                Rows[key] = row;
            }

            // Stars run leftwards from the parent's right edge, spaced a little closer than
            // their size so they overlap slightly.
            Sprite spr = Star();
            RectTransform qrt = q.rectTransform;
            Vector3 c = parent.InverseTransformPoint(qrt.TransformPoint(qrt.rect.center));
            float size = RingHUDPlugin.QualityStarSize.Value;
            float step = size * 0.82f;
            RectTransform prt2 = parent as RectTransform;
            float right = prt2 != null ? prt2.rect.xMax - size * 0.6f : c.x;
            for (int i = 0; i < Max; i++)
            {
                Image im = row[i];
                if (im == null) continue;
                bool show = i < level;
                Tx.Enabled(im, show);
                if (!show) continue;
                if (im.sprite != spr) im.sprite = spr;
                Tx.Size(im.rectTransform, new Vector2(size, size));
                Tx.Anchored(im.rectTransform, new Vector2(right - i * step, c.y));
                Tx.Last(im.transform);
                Color gold = new Color(1f, 0.8f, 0.26f, 1f);
                if (im.color != gold) im.color = gold;
            }
        }

        // A procedural 64px, 5-point star in greyscale with an alpha edge, built once and cached,
        // so the Image tint decides the star's colour.
        private static Sprite Star()
        {
            if (_star != null) return _star;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            const float cx = 32f, cy = 30.08f, outer = 30.72f;
            float inner = outer * 0.45f;
            Vector2[] pts = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                float a = Mathf.PI * 0.5f + i * Mathf.PI / 5f;
                float rr = (i % 2 == 0) ? outer : inner;
                pts[i] = new Vector2(cx + Mathf.Cos(a) * rr, cy + Mathf.Sin(a) * rr);
            }
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    float d = SignedDist(p, pts);   // − inside, + outside
                    float body = Mathf.Clamp01(0.5f - (d + 3.2f));
                    float edge = Mathf.Clamp01(0.5f - d);
                    float lum = Mathf.Lerp(0.10f, 1f, body);        // white core -> dark rim
                    float atm = Mathf.Clamp01(1f - (p - new Vector2(cx - 6.4f, cy + 7.68f)).magnitude / 28.8f) * 0.25f;
                    byte v = (byte)(255f * Mathf.Clamp01(lum * (0.85f + atm)));
                    px[y * 64 + x] = new Color32(v, v, v, (byte)(255f * edge));
                }
            }
            t.SetPixels32(px);
            t.Apply();
            _star = Sprite.Create(t, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            return _star;
        }

        private static float SignedDist(Vector2 p, Vector2[] poly)
        {
            float minD = float.MaxValue; bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Vector2 a = poly[j], b = poly[i];
                if ((b.y > p.y) != (a.y > p.y) && p.x < (a.x - b.x) * (p.y - b.y) / (a.y - b.y) + b.x) inside = !inside;
                Vector2 ab = b - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                minD = Mathf.Min(minD, (a + ab * t - p).magnitude);
            }
            return inside ? -minD : minD;
        }
    }
}
