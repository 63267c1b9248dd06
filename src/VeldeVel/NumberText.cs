/*
 * Turns numbers into display strings without allocating every frame. Int lazily fills a shared
 * table for 0..999, and Get keeps a caller-owned Cache struct that builds new text only when the
 * style or the rounded values change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    internal static class NumberText
    {
        private static readonly string[] Ints = new string[1000];
        public static string Int(int n) => n >= 0 && n < Ints.Length ? (Ints[n] ??= n.ToString()) : n.ToString();
        public struct Cache { public NumberStyle Style; public int A; public int B; public string Text; }
        public static string Get(ref Cache c, NumberStyle style, float current, float max, float frac)
        {
            int a, b = 0;
            switch (style)
            {
                // Ceil means a value such as 0.3 shows as 1 and does not read as empty while still
                // above zero.
                case NumberStyle.CurrentAndMax: a = Mathf.CeilToInt(current); b = Mathf.CeilToInt(max); break;
                case NumberStyle.Percent: a = Mathf.RoundToInt(frac * 100f); break;
                default: a = Mathf.CeilToInt(current); break;
            }
            // Floats are compared after rounding, so 41.2 and 41.9 both become 42 and reuse the
            // cached text. B stays 0 for single-value styles, so it never forces a rebuild there.
            if (c.Text != null && c.Style == style && c.A == a && c.B == b) return c.Text;
            c.Style = style; c.A = a; c.B = b;
            switch (style)
            {
                case NumberStyle.CurrentAndMax: c.Text = a + "/" + b; break;
                case NumberStyle.Percent: c.Text = a + "%"; break;
                default: c.Text = a.ToString(); break;
            }
            return c.Text;
        }
    }
}
