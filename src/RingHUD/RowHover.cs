using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    /// <summary>
    /// A hover highlight for menu rows: a full-size tinted image behind each registered
    /// row, shown while the pointer is over it.
    /// </summary>
    internal static class RowHover
    {
        private static readonly Dictionary<RectTransform, Image> Bars = new Dictionary<RectTransform, Image>();
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private static readonly Vector3[] C = new Vector3[4];

        /// <summary>
        /// Adds the hover bar to a row once and neutralises the row's own hover colouring;
        /// the first row of each kind logs its layout.
        /// </summary>
        public static void Register(RectTransform row, string kind)
        {
            if (row == null) return;
            Image existing;
            if (Bars.TryGetValue(row, out existing) && existing != null) return;

            if (Logged.Add(kind))
            {
                StringBuilder sb = new StringBuilder("VeldeVel " + kind + " row (for the hover look):");
                foreach (Transform o in row.GetComponentsInChildren<Transform>(true))
                {
                    sb.Append("\n  ").Append(o.name).Append(':');
                    foreach (Component c in o.GetComponents<Component>())
                        if (c != null) sb.Append(' ').Append(c.GetType().Name);
                    Image oim = o.GetComponent<Image>();
                    if (oim != null) sb.Append(" colour ").Append(oim.color);
                    Selectable os = o.GetComponent<Selectable>();
                    if (os != null) sb.Append(" transition ").Append(os.transition).Append(" hl ").Append(os.colors.highlightedColor);
                }
                RingHUDPlugin.Log.LogInfo(sb.ToString());
            }

            // Colour-tint rows would show their own highlight: every state gets the
            // normal colour. Sprite-swap rows lose their transition.
            foreach (Selectable s in row.GetComponentsInChildren<Selectable>(true))
            {
                if (s is Scrollbar || s is Slider) continue;
                if (s.transition == Selectable.Transition.ColorTint)
                {
                    ColorBlock cb = s.colors;
                    cb.highlightedColor = cb.normalColor;
                    cb.selectedColor = cb.normalColor;
                    cb.pressedColor = cb.normalColor;
                    s.colors = cb;
                }
                else if (s.transition == Selectable.Transition.SpriteSwap)
                {
                    s.transition = Selectable.Transition.None;
                }
            }

            // A full-size, initially hidden image behind the row's content.
            GameObject p = new GameObject("RH_RowHover", typeof(RectTransform));
            p.transform.SetParent(row, false);
            p.transform.SetAsFirstSibling();
            RectTransform rt = (RectTransform)p.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image bar = p.AddComponent<Image>();
            bar.raycastTarget = false;
            bar.enabled = false;
            Bars[row] = bar;
        }

        /// <summary>
        /// Shows each row's bar while the pointer is over the row and the row is not
        /// masked away; rows that were destroyed are dropped.
        /// </summary>
        public static void Tick()
        {
            if (Bars.Count == 0) return;
            Vector2 screen;
            bool poll = HoverTips.Pointer(out screen);
            List<RectTransform> gone = null;
            Color tint = RingHUDPlugin.RowHoverColor.Value;
            foreach (KeyValuePair<RectTransform, Image> kv in Bars)
            {
                RectTransform row = kv.Key;
                Image bar = kv.Value;
                if (row == null || bar == null) { (gone ?? (gone = new List<RectTransform>())).Add(row); continue; }
                bool hit = poll && row.gameObject.activeInHierarchy;
                if (hit)
                {
                    Canvas c = row.GetComponentInParent<Canvas>();
                    Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
                    hit = RectTransformUtility.RectangleContainsScreenPoint(row, screen, cam) && Visible(row, screen, cam);
                }
                if (hit && bar.color != tint) bar.color = tint;
                if (bar.enabled != hit) bar.enabled = hit;
            }
            if (gone != null) foreach (RectTransform rt in gone) Bars.Remove(rt);
        }

        /// <summary>
        /// The point must also lie inside the list area the row is shown in (its
        /// RectMask2D or, failing that, the Mask above it).
        /// </summary>
        private static bool Visible(RectTransform row, Vector2 p, Camera cam)
        {
            RectMask2D m2 = row.GetComponentInParent<RectMask2D>();
            if (m2 != null) return RectTransformUtility.RectangleContainsScreenPoint(m2.rectTransform, p, cam);
            Mask m = row.parent != null ? row.parent.GetComponentInParent<Mask>() : null;
            return m == null || RectTransformUtility.RectangleContainsScreenPoint(m.rectTransform, p, cam);
        }
    }
}
