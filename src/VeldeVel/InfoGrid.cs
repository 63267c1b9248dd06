using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel;

// Draws an info panel: sections with headings, stat rows sitting two to a row, a line
// under each heading, and a gap after each section's rows.
internal class InfoGrid {
    internal static readonly Color Label = new Color(0.78f, 0.75f, 0.7f, 1f);
    internal static readonly Color Plain = new Color(0.92f, 0.89f, 0.84f, 1f);
    internal static readonly Color Good = new Color(0.48f, 0.8f, 0.35f, 1f);
    internal static readonly Color Bad = new Color(1f, 0.42f, 0.36f, 1f);
    internal static readonly Color Gold = new Color(1f, 0.72f, 0.3f, 1f);

    // One stat row. `Icon` is the name of a stat icon drawn at the row's left. The tip
    // fields give an optional hover tooltip that covers the row.
    internal struct Row {
        public string Label;
        public string Value;
        public string Icon;
        public Color Colour;
        public string TipTitle;
        public string TipBody;
        public List<KeyValuePair<string, Sprite>> TipIcons;

        public Row(string l, string v, Color c, string icon = null) {
            Label = l; Value = v; Colour = c; Icon = icon; TipTitle = TipBody = null; TipIcons = null;
        }
    }
    internal class Section {
        public string Title;
        public readonly List<Row> Rows = new List<Row>();
    }

    /// <summary>
    /// Each section takes HeadH for its heading, RowH for each pair of rows, then Gap.
    /// </summary>
    internal const float HeadH = 30f, RowH = 24f, Gap = 8f;

    readonly List<Component> _heads = new List<Component>();
    readonly List<Component> _labels = new List<Component>(), _values = new List<Component>();
    // One line under each section's heading.
    readonly List<Image> _lines = new List<Image>();
    readonly List<Image> _icons = new List<Image>();
    // Transparent hover targets for rows that carry a tooltip.
    readonly List<Image> _hits = new List<Image>();
    RectTransform _parent;
    // What was last drawn, and where, so an unchanged redraw is skipped.
    int _drawnVersion = -1;
    float _drawnX0, _drawnX1, _drawnTop, _drawnH;

    // Height of `rowsPerSection` as Draw lays them out.
    internal static float Height(IList<int> rowsPerSection) {
        float h = 0;
        // Odd counts round up because rows pair across two columns. Rows {3, 0} give (30 + 2*24 +
        // 8) + (30 + 0 + 8) = 124, which is what DrawNow returns for them.
        foreach (int n in rowsPerSection) h += HeadH + Mathf.Ceil(n / 2f) * RowH + Gap;
        return h;
    }

    // Switches off everything this grid drew and forgets the cache, so the next Draw
    // redraws in full.
    internal void Hide() {
        // Without dropping the cache, a later Draw with the same version and position would return
        // early and leave everything switched off.
        _drawnVersion = -1;
        foreach (Component h in _heads) if (h != null) Tx.Active(h.gameObject, false);
        foreach (Component l in _labels) if (l != null) Tx.Active(l.gameObject, false);
        foreach (Component v in _values) if (v != null) Tx.Active(v.gameObject, false);
        foreach (Image l in _lines) if (l != null) Tx.Active(l.gameObject, false);
        foreach (Image i in _icons) if (i != null) Tx.Active(i.gameObject, false);
        foreach (Image h in _hits) if (h != null) Tx.Active(h.gameObject, false);
    }

    // Draws the sections and returns the height used. `version` signals that `sections`
    // may have changed; a negative version always redraws.
    internal float Draw(RectTransform parent, float x0, float x1, float topY, List<Section> sections, int version) {
        // A new parent, or pooled components that were destroyed, force a full redraw.
        // The first entry stands for them all.
        bool detached = _parent != parent || _heads.Count > 0 && _heads[0] == null;
        // Positions within .01 count as unchanged. The parent is not compared here because
        // `detached` already covers it.
        if (version >= 0 && !detached && version == _drawnVersion && Mathf.Abs(x0 - _drawnX0) < .01f &&
            Mathf.Abs(x1 - _drawnX1) < .01f && Mathf.Abs(topY - _drawnTop) < .01f) return _drawnH;
        // A negative version is stored too, but it never matches, because the check above requires
        // version >= 0.
        _drawnVersion = version; _drawnX0 = x0; _drawnX1 = x1; _drawnTop = topY;
        _drawnH = DrawNow(parent, x0, x1, topY, sections);
        return _drawnH;
    }

    float DrawNow(RectTransform parent, float x0, float x1, float topY, List<Section> sections) {
        // This is the same test as `detached`, so the pools are emptied exactly when Draw saw a
        // new parent or destroyed components.
        if (_parent != parent || _heads.Count > 0 && _heads[0] == null) {
            _parent = parent;
            _heads.Clear(); _labels.Clear(); _values.Clear(); _lines.Clear(); _icons.Clear(); _hits.Clear();
        }
        // `hi` indexes heads and lines together, and `ri` indexes labels, values, icons and hover
        // targets together, so each set stays in step.
        int hi = 0, ri = 0;
        float y = topY;
        // The panel holds two columns with a RowH gap between them. With x0 = 0 and x1 = 424, half
        // = 200, and the right column runs from 224 to 424.
        float half = (x1 - x0 - RowH) * .5f;
        foreach (Section s in sections) {
            Component head = Get(_heads, hi, 18f, true, "Left");
            Image line = Line(hi);
            hi++;
            // This is the middle of the 30-high heading band. The rule at hy - 13 sits 2 above the
            // band's bottom.
            float hy = y - 15f;
            GameText.SetText(head, s.Title);
            GameText.SetColor(head, Gold);
            // A centre of x0 + 100 with width 200 puts the heading's left edge at x0.
            Place(head, new Vector2(x0 + 100f, hy), new Vector2(200f, 26f));
            Tx.Active(line.gameObject, true);
            Tx.Anchored(line.rectTransform, new Vector2((x0 + x1) * .5f, hy - 13f));
            // The rule is 8 narrower than the panel, so when centred it leaves 4 at each end.
            Tx.Size(line.rectTransform, new Vector2(x1 - x0 - 8f, 1.5f));
            y -= HeadH;
            for (int i = 0; i < s.Rows.Count; i++) {
                Row r = s.Rows[i];
                int c = i % 2, rr = i / 2;
                float cx = x0 + c * (half + RowH);
                // 12 is half of RowH, so cy is the middle of row rr.
                float cy = y - 12f - rr * RowH;
                Component lab = Get(_labels, ri, 14f, false, "Left");
                Component val = Get(_values, ri, 14f, false, "Right");
                ri++;
                GameText.SetText(lab, r.Label);
                GameText.SetColor(lab, Label);
                GameText.SetText(val, r.Value);
                GameText.SetColor(val, r.Colour);
                Image icon = Icon(ri - 1);
                // A null or empty icon name skips the lookup and hides the icon.
                Sprite sp = string.IsNullOrEmpty(r.Icon) ? null : StatIcons.Named(r.Icon);
                if (icon.sprite != sp) icon.sprite = sp;
                Tx.Active(icon.gameObject, sp != null);
                // Room for the icon; the label takes the rest of its column.
                float iw = sp != null ? RowH : 0f;
                if (sp != null) {
                    Tx.Size(icon.rectTransform, new Vector2(17f, 17f));
                    // A 17-wide icon centred at cx + 9 fits inside the first RowH of the column.
                    Tx.Anchored(icon.rectTransform, new Vector2(cx + 9f, cy));
                }
                Place(lab, new Vector2(cx + iw + (half - iw) * .5f, cy), new Vector2(half - iw, 22f));
                // The value spans the whole column and aligns right, so it overlaps the
                // left-aligned label.
                Place(val, new Vector2(cx + half * .5f, cy), new Vector2(half, 22f));
                // Last, so it lies over the label and value.
                Image hit = Hit(ri - 1);
                // Only TipTitle decides. A body or icons without a title show no tooltip.
                bool has = r.TipTitle != null;
                Tx.Active(hit.gameObject, has);
                if (has) {
                    Tx.Size(hit.rectTransform, new Vector2(half, RowH));
                    Tx.Anchored(hit.rectTransform, new Vector2(cx + half * .5f, cy));
                    Grids.SetTip(hit.rectTransform, r.TipTitle, r.TipBody, r.TipIcons);
                }
            }
            // This is the same advance Height uses, so the returned height matches it.
            y -= Mathf.Ceil(s.Rows.Count / 2f) * RowH + Gap;
        }
        // Items left over from a larger earlier draw are switched off, not destroyed, so later
        // draws can reuse them.
        for (int i = hi; i < _heads.Count; i++) {
            if (_heads[i] != null) Tx.Active(_heads[i].gameObject, false);
            if (i < _lines.Count && _lines[i] != null) Tx.Active(_lines[i].gameObject, false);
        }
        for (int i = ri; i < _labels.Count; i++) {
            if (_labels[i] != null) Tx.Active(_labels[i].gameObject, false);
            // _values grows alongside _labels at the same index, so it needs no separate bounds
            // check.
            if (_values[i] != null) Tx.Active(_values[i].gameObject, false);
        }
        for (int i = ri; i < _icons.Count; i++) if (_icons[i] != null) Tx.Active(_icons[i].gameObject, false);
        for (int i = ri; i < _hits.Count; i++) if (_hits[i] != null) Tx.Active(_hits[i].gameObject, false);
        return topY - y;
    }

    Component Get(List<Component> pool, int i, float size, bool title, string align) {
        while (pool.Count <= i) pool.Add(null);
        Component c = pool[i];
        if (c == null) {
            c = GameText.Create(_parent, "", size, Color.white, title);
            RectTransform t = (RectTransform)c.transform;
            // Centred within the row, the row centred in its column.
            t.anchorMin = t.anchorMax = t.pivot = new Vector2(.5f, .5f);
            // Alignment is set by name on whatever enum the text type exposes. If the property or
            // the name is missing, the text keeps its default alignment.
            var p = HarmonyLib.AccessTools.Property(c.GetType(), "alignment");
            if (p != null && p.PropertyType.IsEnum) {
                try { p.SetValue(c, System.Enum.Parse(p.PropertyType, align), null); } catch { }
            }
            pool[i] = c;
        }
        Tx.Active(c.gameObject, true);
        return c;
    }
    // A row's hover target for its tooltip, pooled like the rest.
    Image Hit(int i) {
        while (_hits.Count <= i) _hits.Add(null);
        if (_hits[i] != null) return _hits[i];
        var go = new GameObject("RowHover", typeof(RectTransform));
        go.transform.SetParent(_parent, false);
        RectTransform r = (RectTransform)go.transform;
        r.pivot = r.anchorMin = r.anchorMax = new Vector2(.5f, .5f);
        Image img = go.AddComponent<Image>();
        // Fully transparent but a raycast target, so it catches the pointer for the tooltip
        // without being seen.
        img.color = new Color(0f, 0f, 0f, 0f);
        img.raycastTarget = true;
        return _hits[i] = img;
    }
    Image Icon(int i) {
        while (_icons.Count <= i) _icons.Add(null);
        if (_icons[i] == null) {
            var go = new GameObject("RH_InfoIcon", typeof(RectTransform));
            go.transform.SetParent(_parent, false);
            Image im = go.AddComponent<Image>();
            // Icons and rules ignore raycasts so they never block the hover targets.
            im.raycastTarget = false;
            im.preserveAspect = true;
            RectTransform rt = im.rectTransform;
            // Centred in its cell; the caller sets the spot.
            rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            _icons[i] = im;
        }
        return _icons[i];
    }
    // A thin, translucent rule drawn as a flat Image.
    Image Line(int i) {
        while (_lines.Count <= i) _lines.Add(null);
        if (_lines[i] == null) {
            var go = new GameObject("RH_InfoLine", typeof(RectTransform));
            go.transform.SetParent(_parent, false);
            Image im = go.AddComponent<Image>();
            im.raycastTarget = false;
            im.color = new Color(.85f, .6f, .25f, .35f);
            RectTransform rt = im.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            _lines[i] = im;
        }
        return _lines[i];
    }
    static void Place(Component t, Vector2 at, Vector2 size) {
        RectTransform rt = (RectTransform)t.transform;
        Tx.Anchored(rt, at);
        Tx.Size(rt, size);
    }
}
