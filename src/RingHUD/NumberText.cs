using UnityEngine;

namespace RingHUD
{
    // Formats and caches the readout string, building a new one only when the
    // displayed values or the style change.
    internal static class NumberText
    {
        internal struct Cache { public NumberStyle Style; public int A, B; public string Text; }

        // Returns the string to show, updating `c` to match.
        public static string Get(ref Cache c, NumberStyle style, float current, float max, float frac)
        {
            int a = style == NumberStyle.Percent
                ? Mathf.RoundToInt(frac * 100f)
                : Mathf.CeilToInt(current);
            int b = style == NumberStyle.CurrentAndMax ? Mathf.CeilToInt(max) : 0;

            if (c.Text != null && c.Style == style && c.A == a && c.B == b) return c.Text;

            c.Style = style; c.A = a; c.B = b;
            c.Text = style switch
            {
                NumberStyle.CurrentAndMax => a + "/" + b,
                NumberStyle.Percent => a + "%",
                _ => a.ToString(),          // every other style
            };
            return c.Text;
        }
    }
}
