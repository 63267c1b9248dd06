using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// The small white icons put before stat labels, in tooltips and in the crafting panel's
    /// recipe text (setting TooltipStatIcons). The pictures come from IconArt by name; a label
    /// finds its picture by its words run together in lower case ("Block force" is
    /// "blockforce"), or by an alias.
    /// </summary>
    internal static class StatIcons
    {
        /// <summary>The row labels of a text, in order, keyed by the text's instance ID.</summary>
        internal static readonly Dictionary<int, List<string>> Labels = new Dictionary<int, List<string>>();

        // Labels whose icon goes by another name.
        private static readonly Dictionary<string, string> Alias = new Dictionary<string, string>
        {
            { "armor", "shield" }, { "blockarmor", "shield" }, { "movement", "speed" },
            { "movespeed", "speed" }, { "backstab", "dagger" }, { "rested", "regen" },
        };

        // Sprites made so far. A name without art is kept as null and not looked up again.
        private static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();
        private static readonly Func<string, Sprite> Sheet = For;

        /// <summary>A label without the white space around it; "" for null.</summary>
        internal static string Bare(string label)
        {
            return label == null ? "" : label.Trim();
        }

        /// <summary>The icon for a stat label, or null when it has none.</summary>
        internal static Sprite For(string label)
        {
            string key = Bare(label).Replace(" ", "").ToLowerInvariant();
            return key.Length == 0 ? null : Named(Alias.TryGetValue(key, out string name) ? name : key);
        }

        /// <summary>The icon of that name, made once from IconArt; null when IconArt has none.</summary>
        internal static Sprite Named(string name)
        {
            if (name == null) return null;
            if (Made.TryGetValue(name, out Sprite sp)) return sp;
            if (IconArt.Png.TryGetValue(name, out string png))
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                // LoadImage resizes the 2 x 2 placeholder to the decoded image.
                if (tex.LoadImage(Convert.FromBase64String(png)))
                    sp = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            Made[name] = sp;
            return sp;
        }

        // Per text: its icons, and the string, size, labels and chooser they were laid out for.
        private class Laid
        {
            public Component Owner;
            public readonly List<Image> Icons = new List<Image>();
            public string Text;
            public Vector2 Size;
            public List<string> Labels;
            public Func<string, Sprite> Pick;
        }
        private static readonly Dictionary<int, Laid> Done = new Dictionary<int, Laid>();
        private static readonly List<int> Dead = new List<int>();
        private static Type _for;
        private static PropertyInfo _info;
        private static MethodInfo _force;
        private static FieldInfo _count, _chars, _fc, _fbl, _ftl;
        private static readonly object[] ForceArgs = { true, false };

        /// <summary>
        /// Put an icon before each labelled row of a text, in the gutter its indent leaves. A row
        /// is a line that starts with one of the labels, taken in their order. pick chooses the
        /// sprite for a label; null means the ordinary sheet (For). With no labels, or the setting
        /// off, the text's icons are hidden. The rows are found again only when the text's
        /// string, its size, the labels or pick change.
        /// </summary>
        internal static void Place(Component text, List<string> labels, Func<string, Sprite> pick)
        {
            if (text == null) return;
            int id = text.GetInstanceID();
            if (!Done.TryGetValue(id, out Laid laid))
            {
                if (labels == null) return;
                // Entries of destroyed texts are dropped once there are more than 100.
                if (Done.Count > 100)
                {
                    foreach (var kv in Done) if (kv.Value.Owner == null) Dead.Add(kv.Key);
                    foreach (int d in Dead) Done.Remove(d);
                    Dead.Clear();
                }
                Done[id] = laid = new Laid { Owner = text };
                // A text cloned with its icons takes them over, so none is left behind unmoved.
                foreach (Transform ch in text.transform)
                    if (ch.name == "RH_StatIcon" && ch.GetComponent<Image>() is Image old) laid.Icons.Add(old);
            }
            bool on = labels != null && labels.Count > 0 && VeldeVelPlugin.TooltipStatIcons.Value;
            string cur = on ? InventoryReflection.Prop(text.GetType(), "text")?.GetValue(text, null) as string : null;
            Vector2 size = ((RectTransform)text.transform).rect.size;
            if (on && cur == laid.Text && size == laid.Size && labels == laid.Labels && pick == laid.Pick) return;
            laid.Text = cur; laid.Size = size; laid.Labels = labels; laid.Pick = pick;
            int used = on ? Lay(text, labels, pick ?? Sheet, laid.Icons) : 0;
            // Icons past the ones used are hidden.
            for (int i = used; i < laid.Icons.Count; i++)
                if (laid.Icons[i] != null && laid.Icons[i].gameObject.activeSelf) laid.Icons[i].gameObject.SetActive(false);
        }

        // Finds the labelled rows in the text's character info and shows an icon before each one
        // that has a sprite. Returns the number of icons used.
        private static int Lay(Component text, List<string> labels, Func<string, Sprite> pick, List<Image> icons)
        {
            Type tt = text.GetType();
            if (_for != tt)
            {
                _for = tt;
                _info = AccessTools.Property(tt, "textInfo");
                _force = AccessTools.Method(tt, "ForceMeshUpdate", new[] { typeof(bool), typeof(bool) });
            }
            // The mesh is brought up to date first, so the character info matches the string.
            try { _force?.Invoke(text, ForceArgs); } catch { }
            object ti = _info?.GetValue(text, null);
            if (ti == null) return 0;
            if (_count == null)
            {
                _count = AccessTools.Field(ti.GetType(), "characterCount");
                _chars = AccessTools.Field(ti.GetType(), "characterInfo");
            }
            int count = (int)_count.GetValue(ti);
            var chars = _chars.GetValue(ti) as Array;
            if (chars == null || count == 0) return 0;
            count = Math.Min(count, chars.Length);
            if (_fc == null)
            {
                Type ct = chars.GetType().GetElementType();
                _fc = AccessTools.Field(ct, "character");
                _fbl = AccessTools.Field(ct, "bottomLeft");
                _ftl = AccessTools.Field(ct, "topLeft");
            }
            int used = 0, next = 0;
            for (int j = 0; j < count && next < labels.Count; j++)
            {
                // Only the first character of a line can start a row.
                if (j > 0 && (char)_fc.GetValue(chars.GetValue(j - 1)) != '\n') continue;
                // The first of the labels still to come that the line starts with; the labels
                // before it are passed over.
                int k = next;
                while (k < labels.Count && !Starts(chars, j, count, labels[k])) k++;
                if (k == labels.Count) continue;
                next = k + 1;
                Sprite sp = pick(labels[k]);
                if (sp == null) continue;
                object oc = chars.GetValue(j);
                Vector3 bl = (Vector3)_fbl.GetValue(oc), tl = (Vector3)_ftl.GetValue(oc);
                // As the look-at icon: 1.45 times the letter's height, never under 8, centred half
                // an icon plus 15% of one left of the letter. A letter 12 high at x = 26 gives an
                // icon 17.4 wide centred at 14.7.
                float h = Mathf.Max(8f, (tl.y - bl.y) * 1.45f);
                var at = new Vector3(bl.x - h * 0.65f, (bl.y + tl.y) * 0.5f, 0f);
                if (used == icons.Count) icons.Add(null);
                if (icons[used] == null) icons[used] = NewIcon(text.transform);
                Image im = icons[used++];
                if (im.sprite != sp) im.sprite = sp;
                Tx.Size(im.rectTransform, new Vector2(h, h));
                if ((im.rectTransform.localPosition - at).sqrMagnitude > 0.01f) im.rectTransform.localPosition = at;
                if (!im.gameObject.activeSelf) im.gameObject.SetActive(true);
            }
            return used;
        }

        // Whether the characters from index j spell the label.
        private static bool Starts(Array chars, int j, int count, string label)
        {
            if (string.IsNullOrEmpty(label) || j + label.Length > count) return false;
            for (int i = 0; i < label.Length; i++)
                if ((char)_fc.GetValue(chars.GetValue(j + i)) != label[i]) return false;
            return true;
        }

        // An icon under the text that catches no pointer events; its centred anchor and pivot
        // make localPosition its centre, as the placement above computes it.
        private static Image NewIcon(Transform parent)
        {
            var go = new GameObject("RH_StatIcon", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var im = go.AddComponent<Image>();
            im.raycastTarget = false;
            im.preserveAspect = true;
            var rt = im.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            return im;
        }
    }
}
