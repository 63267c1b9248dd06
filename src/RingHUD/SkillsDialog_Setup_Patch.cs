/*
 * Harmony hooks on the skills dialog's Setup restyle its rows in place each time the page is
 * built. Prefix scales the row spacing field from a vanilla value captured once, so vanilla lays
 * out rows at the new step. Postfix clears dark backing images, then walks the dialog's element
 * list, pairing each row by index with the local player's skill list and applying one-time
 * adornments whose targets are tracked by instance ID in Thinned. It then adds aligned level
 * numbers, bar amounts and tooltips, restacks the rows alphabetically by name, narrows the
 * scrollbar once and calls Layout. Layout can also be called with a page, which it uses to stretch
 * the list and move the scrollbar; otherwise it only fits rows to the viewport, moving their
 * children from positions recorded in Homes.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    // Restyles the vanilla Skills page after every Setup: clears dark backing
    // quads, resizes and sorts the rows, and adds level numbers and bar amounts.
    [HarmonyPatch(typeof(SkillsDialog), "Setup")]
    internal static class SkillsDialog_Setup_Patch
    {
        // Scale the vanilla row spacing, remembered once.
        private static float _space0 = -1f;

        /// <summary>
        /// Runs before vanilla Setup so the rows are placed with the scaled spacing. The vanilla
        /// value is read only while _space0 is still the -1 sentinel, because after the first call
        /// the field holds the scaled value; for example, with a field of 34 and a scale of 0.8
        /// every call writes 27.2 rather than compounding to 21.76.
        /// </summary>
        private static void Prefix(SkillsDialog __instance)
        {
            // With no such field the dialog keeps its own spacing and nothing is captured.
            FieldInfo f = AccessTools.Field(typeof(SkillsDialog), "m_spacing");
            if (f == null) return;
            if (_space0 < 0f) _space0 = System.Convert.ToSingle(f.GetValue(__instance));
            f.SetValue(__instance, _space0 * RingHUDPlugin.SkillRowScale.Value);
        }
        // Objects already given their one-time tweaks.
        private static readonly HashSet<int> Thinned = new HashSet<int>();
        // Remember each row's shape once as laid out by vanilla, so the children can
        // be moved relative to the width the row had then.
        private class RowHome
        {
            /// <summary>
            /// Row width when Layout first saw the row, the reference for how far right-hand
            /// children must move.
            /// </summary>
            public float Width;
            /// <summary>
            /// Anchored position of each direct child at that moment, excluding the RH_ objects
            /// added here.
            /// </summary>
            public Dictionary<RectTransform, Vector2> Kids = new Dictionary<RectTransform, Vector2>();
        }
        /// <summary>
        /// Keyed by the row RectTransform's instance ID.
        /// </summary>
        private static readonly Dictionary<int, RowHome> Homes = new Dictionary<int, RowHome>();

        /// <summary>
        /// Per-row bundle gathered in Postfix so the level and bar passes can run after all rows
        /// have been measured.
        /// </summary>
        private class Cells
        {
            public RectTransform Row;
            public Graphic Name;
            public Graphic Level;
            /// <summary>
            /// Entry from the player's skill list at the same index as the row, or null when the
            /// row is inactive or no list could be read.
            /// </summary>
            public object Skill;
        }

        /// <summary>
        /// Order matters here: backs are cleared first, every row is visited before the widest name
        /// is known, and rows are restacked before Layout resizes them.
        /// </summary>
        private static void Postfix(SkillsDialog __instance)
        {
            // Any exception is logged as a warning with its message, and the remaining steps are
            // skipped for this Setup.
            try
            {
                // h is the spacing after Prefix scaled it; it serves both as the row height cap
                // and as the vertical step when restacking.
                float h = System.Convert.ToSingle(AccessTools.Field(typeof(SkillsDialog), "m_spacing").GetValue(__instance));
                Component scrollRect = AccessTools.Field(typeof(SkillsDialog), "skillListScrollRect")?.GetValue(__instance) as Component;
                RectTransform listRoot = AccessTools.Field(typeof(SkillsDialog), "m_listRoot")?.GetValue(__instance) as RectTransform;
                // Runs before any row is touched. Images under the list root are never cleared, so
                // the row content stays intact.
                ClearBacks(__instance, scrollRect, listRoot);
                List<KeyValuePair<string, RectTransform>> order = new List<KeyValuePair<string, RectTransform>>();
                System.Collections.IList skills = null;
                // Any failure leaves skills null, so no row gets a Skill and the bar amounts are
                // hidden.
                try { skills = Player.m_localPlayer?.GetSkills()?.GetSkillList(); } catch { }
                List<Cells> all = new List<Cells>();
                // Starts at -1 and is incremented before the null checks, so idx always equals the
                // element's position in the list even when entries are skipped.
                int idx = -1;
                System.Collections.IList elements = AccessTools.Field(typeof(SkillsDialog), "m_elements")?.GetValue(__instance) as System.Collections.IList;
                if (elements != null)
                {
                    foreach (object o in elements)
                    {
                        idx++;
                        GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                        if (go == null) continue;
                        RectTransform rt = go.transform as RectTransform;
                        if (rt == null) continue;
                        // Only taller rows are shrunk to h; shorter ones are left at their height.
                        if (rt.rect.height > h) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
                        // fresh is true only the first time this GameObject is seen, which guards
                        // the steps that add objects or set a fixed size.
                        bool fresh = !Thinned.Contains(go.GetInstanceID());
                        if (fresh) Thinned.Add(go.GetInstanceID());
                        string key = "";
                        // Rows are matched to skills purely by position: element i takes
                        // skills[i], and inactive rows get null so their bar text is hidden.
                        Cells c = new Cells { Row = rt, Skill = skills != null && idx < skills.Count && go.activeSelf ? skills[idx] : null };
                        foreach (Graphic g in go.GetComponentsInChildren<Graphic>(true))
                        {
                            // Text components are recognised by their type name; images and other
                            // graphics are skipped.
                            if (!g.GetType().Name.Contains("Text")) continue;
                            if (g.name == "name")
                            {
                                // Keep the names white.
                                if (g.color != Color.white) g.color = Color.white;
                                // The fixed name size is applied only once per row object.
                                if (fresh) NameSize(g, RingHUDPlugin.SkillNameSize.Value);
                                // The name text is read by reflection and becomes the sort key; a
                                // missing text gives an empty key, which sorts first.
                                key = AccessTools.Property(g.GetType(), "text")?.GetValue(g, null) as string ?? "";
                                c.Name = g;
                            }
                            else if (g.name == "leveltext") c.Level = g;
                        }
                        // Every row is kept, even one with no name or level text, so BarText still
                        // visits it.
                        all.Add(c);
                        // These add child objects or textures, so repeating them on a later Setup
                        // would stack duplicates.
                        if (fresh)
                        {
                            // A divider below every row.
                            Divider(rt);
                            IconBack(go.transform);
                            BarGrit(go.transform, "levelbar");
                            BarGrit(go.transform, "currentlevel");
                        }
                        // A thinner progress bar.
                        Transform bar = Utils(go.transform, "currentlevel");
                        // The bar is tracked by its own ID because localScale is multiplied:
                        // applying it again would thin the bar further on every Setup.
                        if (bar != null && !Thinned.Contains(bar.GetInstanceID()))
                        {
                            Thinned.Add(bar.GetInstanceID());
                            // Only the height is scaled; z is forced to 1.
                            bar.localScale = new Vector3(bar.localScale.x, bar.localScale.y * RingHUDPlugin.SkillBarScale.Value, 1);
                        }
                        // Every row joins the ordering, inactive ones included, so each takes a
                        // slot when restacked.
                        order.Add(new KeyValuePair<string, RectTransform>(key, rt));
                        RowHover.Register(rt, "skills");
                    }
                }
                // Level numbers: placed after the widest name so they line up.
                float widest = 0f;
                // The widest preferred name width across all rows sets one shared column for the
                // level numbers.
                foreach (Cells c in all)
                    if (c.Name != null) widest = Mathf.Max(widest, Preferred(c.Name));
                foreach (Cells c in all)
                {
                    // Rows without a level text get no number, but every row still goes through
                    // BarText.
                    if (c.Level != null) LevelNumber(c, widest);
                    BarText(c);
                }
                // Keep the rows alphabetical, in position.
                order.Sort((x, y) => string.Compare(x.Key, y.Key, System.StringComparison.CurrentCultureIgnoreCase));
                // Row i is placed at y = -i * h; with h = 30 the third name alphabetically lands
                // at -60. Only y changes; x is left for Layout.
                for (int i = 0; i < order.Count; i++)
                {
                    RectTransform rt = order[i].Value;
                    rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -i * h);
                }

                Component sb = AccessTools.Field(typeof(SkillsDialog), "scrollbar")?.GetValue(__instance) as Component;
                // Narrowed once per scrollbar object, since the width is multiplied by the factor.
                if (sb != null && sb.transform is RectTransform rsb && !Thinned.Contains(rsb.GetInstanceID()))
                {
                    Thinned.Add(rsb.GetInstanceID());
                    // For example, a width of 20 with a factor of 0.5 becomes 10.
                    rsb.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rsb.rect.width * RingHUDPlugin.SkillScrollWidth.Value);
                }
                // Called without a page, so the list-stretching and scrollbar-moving steps are
                // skipped and only the viewport and row sizing run.
                Layout(__instance);
            }
            catch (System.Exception ex) { RingHUDPlugin.Log.LogWarning("Skills page tweaks: " + ex.Message); }
        }

        // Size the rows to the list viewport, and carry every child with its row:
        // children in the right part of the row follow the row's right edge.
        public static void Layout(SkillsDialog dlg, RectTransform page = null)
        {
            // sb here is the scroll rect, not the scrollbar.
            Component sb = AccessTools.Field(typeof(SkillsDialog), "skillListScrollRect")?.GetValue(dlg) as Component;
            RectTransform listRoot = AccessTools.Field(typeof(SkillsDialog), "m_listRoot")?.GetValue(dlg) as RectTransform;
            // Without a RectTransform on the scroll rect there is nothing to measure, so the
            // method returns.
            if (sb == null || !(sb.transform is RectTransform listRt)) return;
            // Stretch the list and its parents up to the page, with a side margin on the list itself.
            float margin = RingHUDPlugin.SkillListMargin.Value;
            // The walk goes from the list up through its parents and stops at the page, or at the
            // top of the hierarchy if the page is not an ancestor.
            if (page != null)
            {
                for (RectTransform cur = listRt; cur != null && cur != page;
                     cur = cur.parent as RectTransform)
                {
                    // Only the list itself gets the margin; its parents get zero so they fill the
                    // page.
                    float side = cur == listRt ? margin : 0f;
                    // Each write happens only when the value differs, so repeated calls leave
                    // settled transforms untouched.
                    if (cur.anchorMin.x != 0f || cur.anchorMax.x != 1f)
                    {
                        cur.anchorMin = new Vector2(0f, cur.anchorMin.y);
                        cur.anchorMax = new Vector2(1f, cur.anchorMax.y);
                    }
                    if (Mathf.Abs(cur.offsetMin.x - side) > 0.01f ||
                        Mathf.Abs(cur.offsetMax.x + side) > 0.01f)
                    {
                        // With a margin of 12 the list sits 12 units in from each side of its
                        // parent.
                        cur.offsetMin = new Vector2(side, cur.offsetMin.y);
                        cur.offsetMax = new Vector2(-side, cur.offsetMax.y);
                    }
                }
            }

            // When the scroll rect is not a Unity ScrollRect or has no viewport, the list itself
            // stands as the viewport and the stretch below is skipped.
            ScrollRect unityScroll = sb as ScrollRect;
            RectTransform viewport = unityScroll != null && unityScroll.viewport != null ? unityScroll.viewport : listRt;
            // Stretch a fixed-width viewport across the list, leaving room for a
            // scrollbar that sits inside the list but outside the viewport.
            if (viewport != listRt && (viewport.anchorMin.x != 0f || viewport.anchorMax.x != 1f))
            {
                // Room for the scrollbar (its width plus 6) is reserved only when it sits inside
                // the list but outside the viewport; otherwise the viewport takes the full width.
                float contentRight = 0f;
                Component viewportScrollbar = AccessTools.Field(typeof(SkillsDialog), "scrollbar")?.GetValue(dlg) as Component;
                if (viewportScrollbar != null && viewportScrollbar.transform is RectTransform vsbe
                    && vsbe.IsChildOf(listRt) && !vsbe.IsChildOf(viewport))
                    contentRight = vsbe.rect.width + 6f;
                // Anchored to both sides, so the viewport now follows the list's width.
                viewport.anchorMin = new Vector2(0f, viewport.anchorMin.y);
                viewport.anchorMax = new Vector2(1f, viewport.anchorMax.y);
                viewport.offsetMin = new Vector2(0f, viewport.offsetMin.y);
                viewport.offsetMax = new Vector2(-contentRight, viewport.offsetMax.y);
            }

            // A scrollbar outside the viewport is moved to sit just past its right edge.
            if (page != null)
            {
                // Only a scrollbar outside the viewport is moved.
                Component vsbe = AccessTools.Field(typeof(SkillsDialog), "scrollbar")?.GetValue(dlg) as Component;
                if (vsbe != null && vsbe.transform is RectTransform rsbe && !rsbe.IsChildOf(viewport))
                {
                    // Unity fills the corners as bottom-left, top-left, top-right, bottom-right,
                    // so vpc[2] is the viewport's top-right corner.
                    Vector3[] vpc = new Vector3[4];
                    viewport.GetWorldCorners(vpc);
                    // A non-positive scale falls back to 1 so the 8-unit gap is never lost.
                    float vpScale = viewport.lossyScale.x > 0 ? viewport.lossyScale.x : 1f;
                    Vector3 sbc = rsbe.TransformPoint(rsbe.rect.center);
                    // Target centre = viewport right edge + 8 scaled units + half the scrollbar's
                    // world width. For example, with edge 500, scale 1 and width 10 the target is
                    // 513; a centre at 520 gives -7, moving the scrollbar 7 left.
                    float overlap = (vpc[2].x + 8f * vpScale + rsbe.rect.width * rsbe.lossyScale.x * 0.5f) - sbc.x;
                    // Differences of half a unit or less are ignored.
                    if (Mathf.Abs(overlap) > 0.5f)
                        rsbe.position += new Vector3(overlap, 0f, 0f);
                }
            }

            float w = viewport.rect.width;
            // A viewport under 10 units wide is treated as not laid out yet, so rows are left
            // alone.
            if (w < 10f || listRoot == null) return;
            // The list root is set to the viewport width; rows are then set 4 narrower.
            if (Mathf.Abs(listRoot.rect.width - w) > 0.5f)
                listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);
            // Small side insets only.
            float inset = w - 4f;
            // Without the element list there are no rows to fit.
            if (!(AccessTools.Field(typeof(SkillsDialog), "m_elements")?.GetValue(dlg) is System.Collections.IList list)) return;
            foreach (object o in list)
            {
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null) continue;
                RectTransform rt = go.transform as RectTransform;
                if (rt == null) continue;
                int id = rt.GetInstanceID();
                // A row's home is taken on the first Layout that sees it, after vanilla placement
                // and Postfix's height cap but before this method changes its width.
                if (!Homes.TryGetValue(id, out RowHome home))
                {
                    home = new RowHome { Width = rt.rect.width };
                    for (int e = 0; e < rt.childCount; e++)
                    {
                        RectTransform ch = rt.GetChild(e) as RectTransform;
                        if (ch != null && ch.name.StartsWith("RH_")) continue; // our texts
                        if (ch != null) home.Kids[ch] = ch.anchoredPosition;
                    }
                    // When the map passes 400 entries every one is dropped, including the entry
                    // just added.
                    Homes[id] = home;
                    // Forget old (possibly destroyed) rows now and then.
                    if (Homes.Count > 400) Homes.Clear();
                }
                // Rows are resized only when they differ by more than half a unit from the inset
                // width.
                if (Mathf.Abs(rt.rect.width - inset) > 0.5f)
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, inset);
                // For example, a home width of 400 and a viewport of 600 give an inset of 596 and
                // a shift of 196.
                float shift = inset - home.Width;
                // Positions are always derived from the recorded home, not the current position,
                // so repeated calls never accumulate the shift. With a home width of 400 the cut
                // is 160: a child at x 150 with a rect centre of 20 reaches 170 and is shifted.
                foreach (var kv in home.Kids)
                {
                    RectTransform ch = kv.Key;
                    // Destroyed children compare equal to null under Unity's overloaded equality
                    // and are skipped.
                    if (ch == null) continue;
                    // Children in the right part of the row track its right edge.
                    Vector2 pos = kv.Value.x + ch.rect.center.x > home.Width * 0.4f
                        ? new Vector2(kv.Value.x + shift, kv.Value.y) : kv.Value;
                    // A child is moved only when it is more than 0.1 units off, since the squared
                    // distance is compared with 0.01.
                    if ((ch.anchoredPosition - pos).sqrMagnitude > 0.01f) ch.anchoredPosition = pos;
                }
            }
        }

        /// <summary>
        /// Two passes: the first finds the background to keep, the second fades the rest. Images at
        /// least 80% of the screen width or 90% of its height count as overlays and cannot be the
        /// background, and only images with a sprite qualify.
        /// </summary>
        private static void ClearBacks(SkillsDialog dlg, Component sr,
            RectTransform listRoot)
        {
            // The largest sprite image that is not a full-screen overlay is the
            // background, and is left alone.
            Image back = null; float best = 0f;
            Vector3[] c = new Vector3[4];
            foreach (Image im in dlg.GetComponentsInChildren<Image>(true))
            {
                im.rectTransform.GetWorldCorners(c);
                // Width and height come from corners 0 and 2, bottom-left and top-right, in world
                // units.
                float w = Mathf.Abs(c[2].x - c[0].x), hgt = Mathf.Abs(c[2].y - c[0].y);
                if (w >= Screen.width * 0.8f || hgt >= Screen.height * 0.9f) continue;
                if (w * hgt > best && im.sprite != null) { best = w * hgt; back = im; }
            }
            foreach (Image image in dlg.GetComponentsInChildren<Image>(true))
            {
                if (image == back) continue;
                // Never touch the row content.
                if (listRoot != null && image.transform.IsChildOf(listRoot)) continue;
                // Never touch the scrollbar.
                if (image.GetComponentInParent<Scrollbar>() != null) continue;
                // ...nor buttons.
                if (image.GetComponentInParent<Button>() != null) continue;
                // A mask's graphic is hidden but the mask keeps clipping, and its colour is not
                // touched.
                Mask mask = image.GetComponent<Mask>();
                if (mask != null) { if (mask.showMaskGraphic) mask.showMaskGraphic = false; continue; }
                Color col = image.color;
                // Dark quads, and everything in the scroll area, become transparent.
                bool black = Mathf.Max(col.r, Mathf.Max(col.g, col.b)) < 0.45f;
                // The scroll rect's own image counts as part of the scroll area, as do all images
                // below it.
                bool scrollArea = sr != null && (image.transform == sr.transform || image.transform.IsChildOf(sr.transform));
                // Only alpha is zeroed; the RGB is kept.
                if ((black || scrollArea) && col.a > 0f) image.color = new Color(col.r, col.g, col.b, 0f);
            }
        }

        // The dark backing behind the skill icon. Clear it.
        private static void IconBack(Transform row)
        {
            // Rows without an icon child are left alone.
            Transform icon = Utils(row, "icon");
            if (icon == null) return;
            // A parent image of the icon is cleared whatever its colour, unless that parent is the
            // row itself.
            if (icon.parent != null && icon.parent != row)
            {
                Image backer = icon.parent.GetComponent<Image>();
                if (backer != null) backer.color = new Color(backer.color.r, backer.color.g, backer.color.b, 0f);
            }
            foreach (Image im in row.GetComponentsInChildren<Image>(true))
            {
                // The icon and anything under it are never cleared.
                if (im.transform == icon || im.transform.IsChildOf(icon)) continue;
                // Only the icon's siblings and its parent.
                if (im.transform.parent != icon.parent && im.transform != icon.parent) continue;
                // The darkness threshold here is 0.3, stricter than the 0.45 used for the page
                // backs.
                Color col = im.color;
                // Dark AND overlapping the icon's centre: decor.
                if (Mathf.Max(col.r, Mathf.Max(col.g, col.b)) < 0.3f && Overlaps((RectTransform)im.transform, (RectTransform)icon))
                    im.color = new Color(col.r, col.g, col.b, 0f);
            }
        }

        /// <summary>
        /// True when the centre of b lies inside a's world-space box built from its bottom-left and
        /// top-right corners; a partial overlap that misses b's centre counts as false.
        /// </summary>
        private static bool Overlaps(RectTransform a, RectTransform b)
        {
            Vector3[] ca = new Vector3[4], cb = new Vector3[4];
            a.GetWorldCorners(ca); b.GetWorldCorners(cb);
            Vector3 c = (cb[0] + cb[2]) * 0.5f;
            return c.x >= ca[0].x && c.x <= ca[2].x && c.y >= ca[0].y && c.y <= ca[2].y;
        }

        // Swap the bar fill sprites for the grey vial fill.
        private static void Grit(Transform row)
        {
            // If the sprite cannot be loaded, the bars keep their vanilla sprites.
            Sprite sp = Skin.Load("vial_fill_grey");
            if (sp == null) return;
            foreach (string n in new[] { "currentlevel" })
            {
                Transform bar = Utils(row, n);
                if (bar == null) continue;
                foreach (Image im in bar.GetComponentsInChildren<Image>(true))
                {
                    if (im.GetComponent<Mask>() != null) continue; // keep level masks
                    if (Mathf.Max(im.color.r, Mathf.Max(im.color.g, im.color.b)) < 0.25f) continue; // dark bg/frame
                    // Filled images stay Filled so their fill amount keeps showing progress; any
                    // other type becomes Simple.
                    Image.Type type = im.type;
                    im.sprite = sp;
                    im.type = type == Image.Type.Filled ? Image.Type.Filled : Image.Type.Simple;
                }
            }
        }

        // A fixed name size, with autosizing and word wrapping off.
        private static void NameSize(Graphic g, float size)
        {
            // Properties are found by name via reflection, so any text type exposing them works
            // and missing ones are skipped. Failures while disabling autosizing or wrapping are
            // ignored.
            System.Type t = g.GetType();
            try { AccessTools.Property(t, "enableAutoSizing")?.SetValue(g, false, null); } catch { }
            try { AccessTools.Property(t, "enableWordWrapping")?.SetValue(g, false, null); } catch { }
            PropertyInfo size_p = AccessTools.Property(t, "fontSize");
            if (size_p != null && size_p.CanWrite) size_p.SetValue(g, size, null);
            PropertyInfo over = AccessTools.Property(t, "overflowMode");
            // The overflow mode is set to the enum member named Overflow; if there is none, Parse
            // throws and the error is swallowed.
            if (over != null && over.PropertyType.IsEnum)
                try { over.SetValue(g, System.Enum.Parse(over.PropertyType, "Overflow"), null); } catch { }
        }

        // Nudge a text down a bit from whatever size vanilla set.
        private static void Smaller(Graphic g, float pts)
        {
            // Lowers the current size by pts, with a floor of 8; for example, 18 - 4 gives 14, and
            // 10 - 4 gives 8.
            System.Type t = g.GetType();
            PropertyInfo auto = AccessTools.Property(t, "enableAutoSizing");
            try { if (auto != null) auto.SetValue(g, false, null); } catch { }
            PropertyInfo size = AccessTools.Property(t, "fontSize");
            if (size != null && size.CanWrite)
                size.SetValue(g, Mathf.Max(8f, (float)size.GetValue(g, null) - pts), null);
        }

        /// <summary>
        /// Uses the text's preferred width when the type exposes one, falling back to the rect
        /// width if it does not or if reading it fails.
        /// </summary>
        private static float Preferred(Graphic g)
        {
            PropertyInfo pw = AccessTools.Property(g.GetType(), "preferredWidth");
            try { if (pw != null) return System.Convert.ToSingle(pw.GetValue(g, null)); } catch { }
            return g.rectTransform.rect.width;
        }

        // Vanilla's level number is hidden and redrawn by our own text, placed in a
        // column just after the widest name.
        private static readonly Dictionary<int, DigitText> Levels = new Dictionary<int, DigitText>();
        /// <summary>
        /// One DigitText per original level text, keyed by that text's instance ID and reused on
        /// later Setups.
        /// </summary>
        private static void LevelNumber(Cells c, float widest)
        {
            Graphic orig = c.Level;
            // Rich-text tags are stripped, so "<b>25</b>" becomes "25".
            string value = Regex.Replace(AccessTools.Property(orig.GetType(), "text")?.GetValue(orig, null) as string ?? "", @"<[^>]*>", "").Trim();
            int key = orig.GetInstanceID();
            // A destroyed DigitText compares equal to null, which triggers a fresh one.
            if (!Levels.TryGetValue(key, out DigitText digits) || digits == null)
            {
                // Parented to the row with the RH_ prefix, so Layout does not record or move it.
                digits = DigitText.Create("RH_Level", c.Row);
                Levels[key] = digits;
            }
            // The original is hidden through its CanvasRenderer alpha rather than disabled, so its
            // text can still be read on each Setup.
            if (orig.canvasRenderer.GetAlpha() > 0f) orig.canvasRenderer.SetAlpha(0f);
            digits.SetText(value, RingHUDPlugin.SkillLevelSize.Value, RingHUDPlugin.Font.Value);
            digits.Shadow = 1.3f;
            digits.color = RingHUDPlugin.SkillLevelColor.Value;
            RectTransform t = digits.rectTransform;
            // Anchored at the row's left-middle point, so x counts from the row's left edge and y
            // from its vertical centre.
            t.anchorMin = t.anchorMax = new Vector2(0f, 0.5f);
            t.pivot = new Vector2(0.5f, 0.5f);
            if (c.Name != null)
            {
                Vector3[] wc = new Vector3[4];
                c.Name.rectTransform.GetWorldCorners(wc);
                Vector3 lp = c.Row.InverseTransformPoint((wc[0] + wc[1]) * 0.5f);
                // col is the name's left edge measured from the row's left edge, plus the widest
                // name, plus the gap; for example, 40 + 120 + 10 = 170, and a text 20 wide is
                // centred at 180.
                float col = lp.x - c.Row.rect.xMin + widest + RingHUDPlugin.SkillLevelGap.Value;
                t.anchoredPosition = new Vector2(col + digits.TextWidth * 0.5f, lp.y - c.Row.rect.center.y);
            }
            // Made the last sibling so it draws above the row's other children.
            digits.transform.SetAsLastSibling();
        }

        // "Experience/Needed" over the bar, white, with the next-level details moved
        // into the row's tooltip.
        private static readonly Dictionary<int, Component[]> BarTexts = new Dictionary<int, Component[]>();
        /// <summary>
        /// Writes the amount over the bar and rebuilds the row's tooltip; rows without a skill, or
        /// with the option off, get their texts hidden.
        /// </summary>
        private static void BarText(Cells c)
        {
            // The levelbar_total child is preferred, with levelbar as the fallback.
            Transform bar = Utils(c.Row, "levelbar_total") ?? Utils(c.Row, "levelbar");
            if (bar == null) return;
            int key = c.Row.GetInstanceID();
            BarTexts.TryGetValue(key, out Component[] texts);
            // Texts are deactivated rather than destroyed, so they can be reused when the option
            // is turned back on.
            if (c.Skill == null || !RingHUDPlugin.SkillBarAmounts.Value)
            { if (texts != null) foreach (Component x in texts) if (x != null) x.gameObject.SetActive(false); return; }
            // A destroyed first text means the whole set is recreated.
            if (texts == null || texts[0] == null)
            {
                texts = GameText.Shadowed(bar, RingHUDPlugin.SkillBarTextSize.Value, Color.white, false, null);
                if (texts == null) return;
                foreach (Component x in texts) x.name = "RH_BarAmount";
                BarTexts[key] = texts;
            }
            // The reflection handles are looked up once, from the first skill seen, and reused for
            // every later skill.
            System.Type ct = c.Skill.GetType();
            if (_acc == null) { _acc = AccessTools.Field(ct, "m_accumulator"); _lvl = AccessTools.Field(ct, "m_level");
                _nextReq = AccessTools.Method(ct, "GetNextLevelRequirement"); }
            // Stays empty if anything below throws, which hides the texts.
            string numbers = "";
            try
            {
                // Next-level figures come from the game at the CURRENT level.
                float level = System.Convert.ToSingle(_lvl.GetValue(c.Skill));
                float acc = System.Convert.ToSingle(_acc.GetValue(c.Skill));
                float req = System.Convert.ToSingle(_nextReq.Invoke(c.Skill, null));
                // At level 100 or more the text is Max; otherwise the accumulator is floored and
                // the requirement rounded up, so 12.7 and 40.2 show as 12/41.
                numbers = level >= 100 ? "Max" :
                    Mathf.FloorToInt(acc).ToString() + "/" + Mathf.CeilToInt(req).ToString();
                // Next level: X of N, as a tooltip
                foreach (Component t in c.Row.GetComponentsInChildren<Component>(true))
                {
                    // Tooltips are matched by type name; only the first match is rewritten.
                    if (t == null || t.GetType().Name != "UITooltip") continue;
                    System.Reflection.FieldInfo f = AccessTools.Field(t.GetType(), "m_text");
                    System.Reflection.FieldInfo tp = AccessTools.Field(t.GetType(), "m_topic");
                    string vanilla = (f?.GetValue(t) as string) ?? "";
                    // Vanilla's own next-level paragraph is cut off so it is not repeated after
                    // the new one.
                    int cut = vanilla.IndexOf("\n\nNext level", System.StringComparison.Ordinal);
                    if (cut < 0) cut = vanilla.IndexOf("\n\nSkill at its maximum", System.StringComparison.Ordinal);
                    if (cut >= 0) vanilla = vanilla.Substring(0, cut);
                    // The tooltip topic, or the row's name when it has none.
                    string topic = HoverTips.Localize(tp?.GetValue(t) as string ?? "");
                    if (string.IsNullOrEmpty(topic))
                        topic = c.Name != null ? (AccessTools.Property(c.Name.GetType(), "text")?.GetValue(c.Name, null) as string ?? "") : "";
                    // The percentage is clamped to 0–100 and guarded against a zero requirement;
                    // for example, 12.7 of 40.2 gives 31%.
                    string next = level >= 100
                        ? "\n\nSkill at its maximum."
                        : "\n\nNext level: " + Mathf.FloorToInt(acc).ToString() + " of " + Mathf.CeilToInt(req).ToString()
                          + " experience (" + Mathf.FloorToInt(Mathf.Clamp01(acc / Mathf.Max(0.0001f, req)) * 100f).ToString() + "%)";
                    if (t is Behaviour b && b.enabled) b.enabled = false; // replaced by our own tip
                    Grids.SetTip(c.Row, topic, HoverTips.Localize(vanilla) + next);
                    break;
                }
            }
            catch { }
            // Shown only when a figure was produced.
            foreach (Component x in texts) x.gameObject.SetActive(numbers.Length > 0);
            // The text width never drops below 30, even on a narrower bar.
            float barW = ((RectTransform)bar).rect.width;
            GameText.Place(texts, Vector2.zero, numbers, Mathf.Max(30f, barW), RingHUDPlugin.SkillBarTextSize.Value, Color.white);
            foreach (Component text in texts)
            {
                RectTransform rt = (RectTransform)text.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f); // centred on the bar
            }
        }
        // A copy of the grey texture tinted to the bar's own hue.
        private static readonly Dictionary<Color, Texture2D> TintCache = new Dictionary<Color, Texture2D>();
        /// <summary>
        /// Multiplies a grey texture by a colour and caches the result per colour. Alpha is forced
        /// to 1, so colours that differ only in alpha share one texture; opacity is applied
        /// separately by the caller.
        /// </summary>
        private static Texture2D Tinted(Texture2D grey, Color c)
        {
            c.a = 1f;
            // A cached texture that has been destroyed is rebuilt.
            if (TintCache.TryGetValue(c, out Texture2D cached) && cached != null) return cached;
            Texture2D tex;
            try
            {
                // Reading pixels can throw, for example on a texture that is not readable; the
                // catch then hands back the grey texture itself.
                Color32[] px = grey.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    // Each channel is multiplied by the hue and by 1.35, then capped: grey 200
                    // with hue 1.0 gives 270, which is capped to 255, while hue 0.5 gives 135.
                    Color32 p = px[i];
                    // Multiply by the hue, then brighten.
                    px[i] = new Color32(
                        (byte)Mathf.Min(255f, p.r * c.r * 1.35f),
                        (byte)Mathf.Min(255f, p.g * c.g * 1.35f),
                        (byte)Mathf.Min(255f, p.b * c.b * 1.35f), p.a);
                }
                // Built without mipmaps at the grey texture's size.
                tex = new Texture2D(grey.width, grey.height, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.SetPixels32(px);
                tex.Apply();
            }
            catch (System.Exception ex)
            {
                RingHUDPlugin.Log.LogWarning("Skill bar texture: " + ex.Message);
                tex = grey;
            }
            // Even the fallback is cached, so a failing colour is not retried.
            TintCache[c] = tex;
            return tex;
        }

        // Replace the native fills' look while letting vanilla keep their lifecycle.
        private static void BarGrit(Transform row, string bar)
        {
            // Nothing changes when the grey sprite cannot be loaded or the row has no such bar.
            Texture2D grey = Skin.Load("vial_fill_grey")?.texture;
            Transform barT = Utils(row, bar);
            if (grey == null || barT == null) return;
            // Masks, images added here (RH_) and dark frames under 0.25 brightness are skipped, so
            // a second call does not texture its own overlays.
            foreach (Image im in barT.GetComponentsInChildren<Image>(true))
            {
                if (im.GetComponent<Mask>() != null) continue;
                if (im.name.StartsWith("RH_")) continue;
                Color c = im.color;
                if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.25f) continue;
                // The overlay is stretched over the fill image as its child, so it takes the
                // fill's size.
                GameObject tg = new GameObject("RH_Texture", typeof(RectTransform));
                tg.transform.SetParent(im.transform, false);
                // First under vanilla's own children, so they keep drawing over it.
                tg.transform.SetAsFirstSibling();
                RectTransform trt = (RectTransform)tg.transform;
                trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
                trt.offsetMin = trt.offsetMax = Vector2.zero;
                RawImage raw = tg.AddComponent<RawImage>();
                // Raycasts are off, so the overlay never intercepts pointer input.
                raw.raycastTarget = false;
                // The bar's own hue; the level bar gets a fixed yellow.
                Color bc = bar == "levelbar"
                    ? new Color(1f, 0.72f, 0.18f, 1f)
                    : c;
                // The level bar always uses the fixed yellow; any other bar uses the image's own
                // colour with alpha forced to 1.
                raw.texture = Tinted(grey, bc);
                // White leaves the tinted texture's colours unchanged, while the fill's alpha
                // carries over as the overlay's opacity.
                raw.color = new Color(1f, 1f, 1f, c.a);
                tg.AddComponent<TextureScale>();
                // Only the Image component is disabled; its GameObject stays active, so the
                // overlay child and vanilla's other children keep drawing.
                im.enabled = false;
            }
        }

        // A divider along the bottom of a skill row, inset at the ends.
        internal static void Divider(RectTransform row)
        {
            // Anchored to the bottom edge across the full width, inset 4 at each end, and 2 units
            // tall centred on the edge.
            GameObject go = new GameObject("RH_Divider", typeof(RectTransform));
            go.transform.SetParent(row, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 0f); rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(4f, -1f); rt.offsetMax = new Vector2(-4f, 1f);
            Image im = go.AddComponent<Image>();
            im.raycastTarget = false;
            // A procedural line that fades out towards its top and bottom.
            im.sprite = LineSprite();
            // The wood material is used only when it is available; otherwise the image uses the
            // default.
            Material wood = InventoryLayout.WoodMaterial;
            if (wood != null) im.material = wood;
            im.type = Image.Type.Simple;
            im.color = new Color(0.42f, 0.31f, 0.18f, 0.9f);
        }

        private static Sprite _lineSprite;
        /// <summary>
        /// Built once and cached for every divider.
        /// </summary>
        private static Sprite LineSprite()
        {
            if (_lineSprite != null) return _lineSprite;
            Texture2D tex = new Texture2D(4, 8, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[32];
            for (int y = 0; y < 8; y++)
            {
                // t is each row's distance from the texture's middle over half its height, so
                // alpha peaks in the middle rows. Row 3 gives t 0.125 and alpha 219; row 0 gives t
                // 0.875 and alpha 7; rows 4 and 7 mirror them.
                float t = Mathf.Abs(y + 0.5f - 4f) / 4f;
                byte a = (byte)(255f * Mathf.Clamp01(1f - t * t) * Mathf.Clamp01(1f - t));
                // Pixels are stored row by row, four per row.
                for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color32(255, 255, 255, a);
            }
            tex.SetPixels32(px); tex.Apply();
            // The sprite covers the whole 4×8 texture at 100 pixels per unit with a full-rect
            // mesh.
            _lineSprite = Sprite.Create(tex, new Rect(0, 0, 4, 8), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            return _lineSprite;
        }

        /// <summary>
        /// Reflection handles for the skill's accumulator, level and next-level requirement, filled
        /// by BarText on first use.
        /// </summary>
        private static System.Reflection.FieldInfo _acc;
        private static System.Reflection.FieldInfo _lvl;
        private static System.Reflection.MethodInfo _nextReq;

        /// <summary>
        /// Searches the root itself and all descendants, inactive ones included, and returns the
        /// first transform with that exact name, or null when none matches.
        /// </summary>
        private static Transform Utils(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t; // first match
            return null;
        }
    }
}
