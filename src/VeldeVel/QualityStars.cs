/*
 * Replaces the quality text on equipment slots with a row of up to five gold star images. Find
 * locates a text-like Graphic whose name contains "quality". Apply reads that Graphic's text,
 * works out a level, hides the text by setting its alpha to zero, and shows that many stars along
 * the right edge of the slot. Star rows are built once for each text element and cached by
 * instance ID. The star sprite is drawn in code on first use and shared by every row.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // Populated equipment slots carry their quality tier in a per-slot text element.
    // Render that quality as a row of gold stars instead of the text.
    internal static class QualityStars
    {
        /// <summary>
        /// Keyed by the quality Graphic's instance ID; each entry holds Max star images parented to
        /// that Graphic's parent.
        /// </summary>
        private static readonly Dictionary<int, Image[]> Rows = new Dictionary<int, Image[]>();
        private static Sprite _star;
        /// <summary>
        /// Looked up again whenever the current Graphic is not an instance of the cached property's
        /// declaring type.
        /// </summary>
        private static PropertyInfo _text;
        private const int Max = 5;

        internal static Graphic Find(Transform slot)
        {
            // Passing true includes inactive children, so hidden labels are found too; the first
            // match in hierarchy order wins.
            foreach (Graphic g in slot.GetComponentsInChildren<Graphic>(true))
                if (g.name.ToLowerInvariant().Contains("quality") && TextKind.Is(g.GetType())) return g;
            return null;
        }

        public static void Apply(Graphic q, bool on)
        {
            if (q == null) return;

            int id = q.GetInstanceID();
            Rows.TryGetValue(id, out Image[] row);

            // Switching off restores the text's alpha and only disables the stars, so a later call
            // with on set can reuse them.
            if (!on)
            {
                if (q.canvasRenderer.GetAlpha() < 1f) q.canvasRenderer.SetAlpha(1f);
                if (row != null)
                    foreach (Image s in row)
                        if (s != null) Tx.Enabled(s, false);
                return;
            }

            if (_text == null || !_text.DeclaringType.IsInstanceOfType(q)) _text = AccessTools.Property(q.GetType(), "text");
            // A disabled or inactive text gives an empty string, which leaves level at 0 and hides
            // every star.
            string raw = q.enabled && q.gameObject.activeInHierarchy
                ? (_text?.GetValue(q, null) as string ?? "").Trim() : "";

            int level = 0;
            // The level is tried as a plain integer, then as an integer with rich-text tags
            // stripped, and finally as a count of ★ or * characters; for example, "<b>3</b>" gives
            // 3 and "★★" gives 2.
            if (!int.TryParse(raw, out level) && raw.Length > 0)
            {
                string plain = Regex.Replace(raw, "<[^>]*>", "").Trim();
                if (!int.TryParse(plain, out level))
                {
                    level = 0;
                    foreach (char c in plain) if (c == '\u2605' || c == '*') level++;
                }
            }
            level = Mathf.Clamp(level, 0, Max);

            // The text stays enabled and is only made transparent, so later calls still pass the
            // enabled check and can read its text.
            if (q.canvasRenderer.GetAlpha() > 0f) q.canvasRenderer.SetAlpha(0f);

            Transform owner = q.transform.parent;
            // With no parent there is nowhere to place stars, so nothing is created or cached.
            if (owner == null) return;

            if (row == null)
            {
                row = new Image[Max];
                for (int i = 0; i < Max; i++)
                {
                    var go = new GameObject("RH_Star", typeof(RectTransform));
                    go.transform.SetParent(owner, false);
                    var rt = (RectTransform)go.transform;
                    var parentRt = owner as RectTransform;
                    // Anchoring at the parent's pivot makes anchoredPosition match the parent's
                    // local coordinates, which is the space qCenter is computed in.
                    rt.anchorMin = rt.anchorMax = parentRt != null ? parentRt.pivot : new Vector2(0.5f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    row[i] = go.AddComponent<Image>();
                    // Stars must not block clicks meant for the slot.
                    row[i].raycastTarget = false;
                }
                // Drops cached rows whose stars have all been destroyed, keeping the dictionary
                // from growing without bound.
                if (Rows.Count > 400) PruneRows();
                Rows[id] = row;
            }

            Sprite star = Star();
            RectTransform qRt = q.rectTransform;
            Vector3 qCenter = owner.InverseTransformPoint(qRt.TransformPoint(qRt.rect.center));

            float size = VeldeVelPlugin.QualityStarSize.Value;
            float pitch = size * 0.82f;
            var parent = owner as RectTransform;
            // The rightmost star's centre sits 0.6 star widths inside the parent's right edge, and
            // each next star steps left by 0.82 × size, so the stars overlap slightly. With size
            // 20 and xMax 50, the centres are 38, 21.6, 5.2 and so on.
            float right = parent != null ? parent.rect.xMax - size * 0.6f : qCenter.x;

            for (int i = 0; i < Max; i++)
            {
                Image s = row[i];
                if (s == null) continue;

                bool on_i = i < level;
                Tx.Enabled(s, on_i);
                if (!on_i) continue;

                if (s.sprite != star) s.sprite = star;
                Tx.Size(s.rectTransform, new Vector2(size, size));
                Tx.Anchored(s.rectTransform, new Vector2(right - i * pitch, qCenter.y));
                Tx.Last(s.transform);

                Color gold = new Color(1f, 0.80f, 0.26f, 1f);
                if (s.color != gold) s.color = gold;
            }
        }

        private static void PruneRows()
        {
            // Keys are collected first because Rows cannot be changed while it is being
            // enumerated.
            var dead = new List<int>();
            foreach (var kv in Rows)
            {
                bool anyAlive = false;
                if (kv.Value != null)
                    foreach (Image s in kv.Value)
                        if (s != null) { anyAlive = true; break; }
                if (!anyAlive) dead.Add(kv.Key);
            }
            foreach (int k in dead) Rows.Remove(k);
        }

        // A drawn star sprite with antialiased edges and a soft highlight.
        private static Sprite Star()
        {
            if (_star != null) return _star;

            // The texture is grayscale plus alpha, so the Image colour tints it gold.
            const int n = 48;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            var px = new Color32[n * n];
            float cx = n * 0.5f, cy = n * 0.47f;
            float outer = n * 0.48f;
            float inner = outer * 0.45f;

            var verts = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                // Ten vertices alternate between the outer and inner radius at 36° steps, starting
                // straight up.
                float a = Mathf.PI * 0.5f + i * Mathf.PI / 5f;
                float r = i % 2 == 0 ? outer : inner;
                verts[i] = new Vector2(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r);
            }

            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    float d = SignedDist(p, verts);

                    // d is negative inside the star. cover fades alpha across about one pixel at
                    // the edge, while core only reaches 1 about 3.7 pixels inside, which darkens
                    // the rim toward 0.10 luminance.
                    float core = Mathf.Clamp01(0.5f - (d + 3.2f));
                    float cover = Mathf.Clamp01(0.5f - d);

                    float grad = Mathf.Lerp(0.10f, 1f, core);
                    // Adds up to 0.25 brightness around a point up and to the left of centre,
                    // fading to none at 0.45 × n away.
                    float heat = Mathf.Clamp01(1f - (p - new Vector2(cx - n * 0.10f, cy + n * 0.12f)).magnitude
                                               / (n * 0.45f)) * 0.25f;
                    float lum = Mathf.Clamp01(grad * (0.85f + heat));

                    byte v = (byte)(255f * lum);
                    px[y * n + x] = new Color32(v, v, v, (byte)(255f * cover));
                }

            tex.SetPixels32(px);
            tex.Apply();
            _star = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            return _star;
        }

        private static float SignedDist(Vector2 p, Vector2[] poly)
        {
            // Uses an even-odd ray cast for inside or outside, and clamped projection onto each
            // edge for the nearest distance.
            float best = float.MaxValue;
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Vector2 a = poly[j], b = poly[i];
                // Toggles when the edge straddles p's y and crosses to the right of p.
                if ((b.y > p.y) != (a.y > p.y) &&
                    p.x < (a.x - b.x) * (p.y - b.y) / (a.y - b.y) + b.x)
                    inside = !inside;
                Vector2 e = b - a;
                float h = Mathf.Clamp01(Vector2.Dot(p - a, e) / e.sqrMagnitude);
                best = Mathf.Min(best, (a + e * h - p).magnitude);
            }
            return inside ? -best : best;
        }
    }
}
