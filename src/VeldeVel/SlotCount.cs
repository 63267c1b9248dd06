/*
 * Creates and updates the count labels placed on slots, either a stack count "N" or a container
 * tally "N/M". Make clones the game's own amount label, found once in the player grid, and sets
 * its alignment, auto-sizing and margin through reflection by property name, skipping any that the
 * label type lacks. MakeAveria builds a separate number label anchored at a slot corner. The two
 * Show overloads hide or show a label, rewrite its text only when the number changes and resize it
 * only when the configured size changes, with caches keyed by the label's instance id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // Counts for the shared slot grids, in two forms:
    //   "N/M" - the container contents tally
    //   "N"   - the stack count
    // Built once from the game's own inventory amount label by cloning its
    // component, so font, size and shadow all match.
    internal static class SlotCount
    {
        // Cached remembered texts per label instance id so the per-frame path
        // does not allocate strings.
        private static readonly Dictionary<int, string> Texts = new Dictionary<int, string>();
        /// <summary>
        /// Last number shown per label: the plain count for "N", or n * 100003 + max for "N/M".
        /// </summary>
        private static readonly Dictionary<int, int> Shown = new Dictionary<int, int>();
        /// <summary>
        /// Font size last applied by Show per label, so the size is read back only after the
        /// setting changes.
        /// </summary>
        private static readonly Dictionary<int, float> Sized = new Dictionary<int, float>();
        /// <summary>
        /// Size last applied through Size, kept apart from the Show caches and cleared on its own.
        /// </summary>
        private static readonly Dictionary<int, float> Sizes = new Dictionary<int, float>();

        /// <summary>
        /// The game's amount label used as the pattern for every count; found once and then reused.
        /// </summary>
        private static Component _tmpl;
        /// <summary>
        /// Looked up by name on the label's type; a property the type lacks stays null and its
        /// setting is skipped.
        /// </summary>
        private static PropertyInfo _align, _auto, _margin, _size;

        // One count per slot, bottom right.
        internal static Component Make(Transform parent)
        {
            // With the game-font setting off no label is made and callers get null.
            if (!VeldeVelPlugin.InventoryAmountGameFont.Value) return null;

            try
            {
                // If no template is found, null is returned and the search repeats on the next
                // call.
                if (_tmpl == null)
                {
                    var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
                    var el = grid != null && grid.m_gridRoot != null
                        ? grid.m_gridRoot.GetComponentInChildren<InventoryElement>(true) : null;
                    // The template is the amount field of the first inventory element under the
                    // player grid, inactive ones included.
                    _tmpl = el != null ? AccessTools.Field(typeof(InventoryElement), "m_amount")?.GetValue(el) as Component : null;
                    if (_tmpl == null) return null;
                    var t = _tmpl.GetType();
                    _align = AccessTools.Property(t, "alignment");
                    _auto = AccessTools.Property(t, "enableAutoSizing");
                    _margin = AccessTools.Property(t, "margin");
                    _size = AccessTools.Property(t, "fontSize");
                }

                // The new label starts with empty text and the configured size and colour.
                var made = GameText.CreateFrom(_tmpl, parent, "", VeldeVelPlugin.InventoryAmountSize.Value,
                    VeldeVelPlugin.NumberColor.Value);
                if (made == null) return null;
                made.gameObject.name = "RH_Count";
                // The new label is switched on, enabled and made fully opaque, whatever state it
                // was created with.
                Wake(made);
                var rt = (RectTransform)made.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.offsetMin = new Vector2(4, 5); rt.offsetMax = new Vector2(-4, -2);  // bottom right
                // Auto-sizing is turned off so the fixed size set by Show is the one drawn.
                _auto?.SetValue(made, false, null);
                // The alignment is parsed by name, so it applies only when the label's alignment
                // enum has a BottomRight member.
                if (_align != null && _align.PropertyType.IsEnum) _align.SetValue(made, Enum.Parse(_align.PropertyType, "BottomRight"), null);
                if (_margin != null && _margin.PropertyType == typeof(Vector4)) _margin.SetValue(made, Vector4.zero, null);
                return made;
            }
            catch (Exception ex) { Quiet.Warn("Slot count: " + ex.Message); return null; }
        }

        /// <summary>
        /// Each step runs only when needed, so a label already in the right state is left alone.
        /// </summary>
        private static void Wake(Component c)
        {
            if (!c.gameObject.activeSelf) c.gameObject.SetActive(true);
            if (c is Behaviour b && !b.enabled) b.enabled = true;
            if (c is Graphic g && g.canvasRenderer.GetAlpha() < 1f) g.canvasRenderer.SetAlpha(1);
        }

        // -------- Averia count over the icon ------------------------------

        internal static Component MakeAveria(Transform parent)
        {
            try
            {
                // Built from GameText.Create rather than from the game's template, so it works
                // even when Make has found none.
                var made = GameText.Create(parent, "", 16f, Color.white, false);
                if (made == null) return null;
                made.gameObject.name = "RH_AveriaNumber";
                Wake(made);
                var t = made.GetType();
                // Fills the shared font size property if Make has not, which lets Size and Show
                // resize these labels too.
                if (_size == null) _size = AccessTools.Property(t, "fontSize");
                var rt = (RectTransform)made.transform;
                // Anchored to the bottom-left corner of the parent; callers set its position from
                // there.
                rt.anchorMin = rt.anchorMax = new Vector2(0, 0);
                rt.pivot = new Vector2(0.5f, 0.5f);
                var al = AccessTools.Property(t, "alignment");
                if (al != null && al.PropertyType.IsEnum) al.SetValue(made, Enum.Parse(al.PropertyType, "Left"), null);
                var m = AccessTools.Property(t, "margin");
                if (m != null && m.PropertyType == typeof(Vector4)) m.SetValue(made, Vector4.zero, null);
                try { BackpackExtras.Underlay(made); } catch { }
                return made;
            }
            catch { return null; }
        }

        /// <summary>
        /// Skips the write when the size is the one last set, within floating point tolerance.
        /// </summary>
        internal static void Size(Component c, float size)
        {
            if (c == null || _size == null) return;
            int id = c.GetInstanceID();
            float cur;
            if (Sizes.TryGetValue(id, out cur) && Mathf.Approximately(cur, size)) return;
            // The cache is emptied once it passes 512 entries, which only costs one repeated write
            // per label.
            if (Sizes.Count > 512) Sizes.Clear();
            Sizes[id] = size;
            try { _size.SetValue(c, size, null); } catch { }
        }

        // -------- the container tally -------------------------------------

        // Shows "N/M" for a fuller container slot and hides for the rest. The
        // text is cached per count so a steady inventory does not allocate.
        internal static void Show(Component c, int n, int max)
        {
            if (c == null) return;
            // Hidden for an empty slot or a capacity of 1 or less.
            if (max <= 1 || n <= 0) { Tx.Active(c.gameObject, false); return; }
            Tx.Active(c.gameObject, true);
            int id = c.GetInstanceID();
            // Packs both numbers into one key: 3 of 10 gives 300019, so a change in either
            // triggers a rewrite.
            int key = n * 100003 + max;
            int prev;
            if (!Shown.TryGetValue(id, out prev) || prev != key)
            {
                // Past 512 labels all three caches are emptied together, so each label's text and
                // size are applied again on its next call.
                if (Shown.Count > 512) { Shown.Clear(); Texts.Clear(); Sized.Clear(); }
                Shown[id] = key;
                Texts[id] = NumberText.Int(n) + "/" + NumberText.Int(max);
                GameText.SetText(c, Texts[id]);
            }
            // The colour is set on every call, so a changed colour setting shows without waiting
            // for a new number.
            GameText.SetColor(c, VeldeVelPlugin.NumberColor.Value);
            float size = VeldeVelPlugin.InventoryAmountSize.Value;
            float lastSize;
            // If reading or writing the size throws, no size is recorded and the attempt repeats
            // on the next call.
            if (!Sized.TryGetValue(id, out lastSize) || lastSize != size)
            {
                try
                {
                    if (_size != null && !Mathf.Approximately(Convert.ToSingle(_size.GetValue(c, null)), size))
                        _size.SetValue(c, size, null);
                    Sized[id] = size;
                }
                catch { }
            }
            // Kept as the last child so it draws over the slot's other elements.
            if (c.transform.GetSiblingIndex() != c.transform.parent.childCount - 1)
                c.transform.SetAsLastSibling();
        }

        // -------- the stack count: N --------------------------------------

        internal static void Show(Component c, int n)
        {
            if (c == null) return;
            bool on = n > 1;   // vanilla does not count a stack of one either
            Tx.Active(c.gameObject, on);
            if (!on) return;
            int id = c.GetInstanceID();
            int prev;
            // Shares the Shown cache with the tally, using the bare count as its key.
            if (!Shown.TryGetValue(id, out prev) || prev != n)
            {
                if (Shown.Count > 512) { Shown.Clear(); Texts.Clear(); Sized.Clear(); }
                Shown[id] = n;
                Texts[id] = NumberText.Int(n);
                GameText.SetText(c, Texts[id]);
            }
            GameText.SetColor(c, VeldeVelPlugin.NumberColor.Value);
            float size = VeldeVelPlugin.InventoryAmountSize.Value;
            float lastSize;
            if (!Sized.TryGetValue(id, out lastSize) || lastSize != size)
            {
                try
                {
                    if (_size != null && !Mathf.Approximately(Convert.ToSingle(_size.GetValue(c, null)), size))
                        _size.SetValue(c, size, null);
                    Sized[id] = size;
                }
                catch { }
            }
            if (c.transform.GetSiblingIndex() != c.transform.parent.childCount - 1)
                c.transform.SetAsLastSibling();
        }
    }
}
