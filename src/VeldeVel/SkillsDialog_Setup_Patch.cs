/*
 * Restyles the game's skills dialog around each call to its Setup method. The prefix rescales the
 * row spacing from the first value it ever read. The postfix then walks the dialog's row list: it
 * clamps row heights, decorates each row once, replaces the level figure with a drawn one, writes
 * progress into the bar and the tooltip, and re-stacks rows alphabetically by displayed name. It
 * finishes by calling Layout, which stretches the list to the viewport's width. Static maps keyed
 * by Unity instance IDs carry state between calls, so a later Setup finds earlier work and updates
 * it rather than redoing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // ------------------------------------------------------------------
    //  Skills page: a tighter row spacing, rows ranked by their own name,
    //  flat white names, the level figure drawn on each bar, the progress
    //  amount inside the bar, the skill's effects in its tooltip, and the
    //  list laid out edge to edge beside the scrollbar.
    //  Every step checks what has already been done, so opening and
    //  closing the page many times leaves no more behind than the first.
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(SkillsDialog), "Setup")]
    static class SkillsDialog_Setup_Patch
    {
        /// <summary>
        /// The value -1 marks that the game's spacing has not been read yet; once set it is not
        /// overwritten, so every scaling starts from the unscaled figure.
        /// </summary>
        static float _space0 = -1f;      // the game's own row spacing
        /// <summary>
        /// Instance IDs of rows, current-level bars and the scrollbar that have already had their
        /// one-time change; membership is what stops a later Setup from scaling or decorating them
        /// again.
        /// </summary>
        static readonly HashSet<int> Thinned = new HashSet<int>();
        /// <summary>
        /// Per row instance ID, the row's first-recorded width and child positions, which Layout
        /// repositions children from.
        /// </summary>
        static readonly Dictionary<int, RowHome> Homes = new Dictionary<int, RowHome>();
        /// <summary>
        /// These four handles are bound on the first Layout call and reused afterwards.
        /// </summary>
        static FieldInfo _fScroll;
        static FieldInfo _fListRoot;
        static FieldInfo _fScrollbar;
        static FieldInfo _fElements;
        /// <summary>
        /// Set on the first Layout call so the field lookups happen once.
        /// </summary>
        static bool _layoutBound;
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners, filled and read within one placement at a
        /// time.
        /// </summary>
        static readonly Vector3[] Vc = new Vector3[4];
        /// <summary>
        /// Fetched lazily on the first row that needs a substitute icon.
        /// </summary>
        static Sprite _daggerIcon;
        /// <summary>
        /// Our drawn level figure for each row, keyed by the instance ID of the game's level text
        /// it stands in for.
        /// </summary>
        static readonly Dictionary<int, DigitText> Levels = new Dictionary<int, DigitText>();
        /// <summary>
        /// Text components inside each row's bar, keyed by row instance ID; a destroyed first
        /// element means they must be rebuilt.
        /// </summary>
        static readonly Dictionary<int, Component[]> BarTexts = new Dictionary<int, Component[]>();
        /// <summary>
        /// Reflection handles for skill objects, resolved from the first skill's type in BarText.
        /// </summary>
        static MethodInfo _nextReq;
        static FieldInfo _acc;
        static FieldInfo _lvl;

        // Each skill's effects at level 100, scaled down by level in its tooltip.
        static readonly Dictionary<string, string[]> Effects = new Dictionary<string, string[]>
        {
            { "Axes", new[] { "Damage and knockback|+141", "Stamina use|-33" } },
            { "Blocking", new[] { "Block armor|+50" } },
            { "BloodMagic", new[] { "Damage and knockback|+200", "Protection|+250", "Eitr use|-33", "Health use|-33" } },
            { "Bows", new[] { "Damage and knockback|+141", "Stamina use|-33", "Draw time|-68" } },
            { "Clubs", new[] { "Damage and knockback|+141", "Stamina use|-33" } },
            { "Cooking", new[] { "Cooking time|-60", "Extra serving chance|+25" } },
            { "Crafting", new[] { "Crafting time|-60", "Extra item chance|+25", "Hammer stamina use|-50" } },
            { "Crossbows", new[] { "Damage and knockback|+141", "Reload time|-50" } },
            { "ElementalMagic", new[] { "Damage and knockback|+141", "Eitr use|-33" } },
            { "Farming", new[] { "Extra harvest chance|+25", "Cultivator stamina use|-50" } },
            { "Unarmed", new[] { "Damage and knockback|+141", "Stamina use|-33" } },
            { "Fishing", new[] { "Reeling speed|+200", "Stamina use|-80" } },
            { "Jump", new[] { "Jump height|+100" } },
            { "Knives", new[] { "Damage and knockback|+141", "Stamina use|-33" } },
            { "Pickaxes", new[] { "Damage and knockback|+141", "Stamina use|-33" } },
            { "Ride", new[] { "Sprint speed|+25", "Stamina use|-50" } },
            { "Run", new[] { "Run speed|+25", "Stamina use|-50" } },
            { "Polearms", new[] { "Damage and knockback|+141", "Stamina use|-33" } },
            { "Sneak", new[] { "Seen when sneaking|-60", "Stamina use|-75" } },
            { "Spears", new[] { "Damage and knockback|+141", "Stamina use|-33" } },
            { "Swim", new[] { "Stamina use|-50" } },
            { "Swords", new[] { "Damage and knockback|+141", "Stamina use|-33" } },
            { "WoodCutting", new[] { "Damage to trees|+141" } },
        };

        /// <summary>
        /// Resolved from the first skill seen in SkillEffects and reused for all later ones.
        /// </summary>
        static FieldInfo _sInfo;
        static FieldInfo _sType;
        /// <summary>
        /// Tinted copies of the vial texture, one per opaque colour.
        /// </summary>
        static readonly Dictionary<Color, Texture2D> TintCache = new Dictionary<Color, Texture2D>();
        static Sprite _lineSprite;
        /// <summary>
        /// Set after the first RoundBar failure so its warning is logged once.
        /// </summary>
        static bool _roundErr;

        /// <summary>
        /// Runs before Setup lays rows out. Because the game's spacing is read only while _space0
        /// is negative and every call scales that cached value, repeated calls don't compound: with
        /// a game spacing of 32 and a scale of 0.8, each call writes 25.6 rather than 25.6, then
        /// 20.48. If the field can't be found, the prefix returns without change.
        /// </summary>
        static void Prefix(SkillsDialog __instance)
        {
            FieldInfo spacing = AccessTools.Field(typeof(SkillsDialog), "m_spacing");
            if (spacing == null) return;
            if (_space0 < 0f)
                _space0 = Convert.ToSingle(spacing.GetValue(__instance));
            spacing.SetValue(__instance, _space0 * VeldeVelPlugin.SkillRowScale.Value);
        }

        /// <summary>
        /// Runs after Setup has built the rows. Any exception inside is reduced to a warning, so
        /// the dialog still opens with whatever changes were made before the failure.
        /// </summary>
        static void Postfix(SkillsDialog __instance)
        {
            try
            {
                // The spacing as the prefix left it, already scaled; it is both the cap on row
                // height and the step between sorted rows.
                float target = Convert.ToSingle(
                    AccessTools.Field(typeof(SkillsDialog), "m_spacing").GetValue(__instance));
                Component sr = AccessTools.Field(typeof(SkillsDialog), "skillListScrollRect")
                    ?.GetValue(__instance) as Component;
                RectTransform listRoot = AccessTools.Field(typeof(SkillsDialog), "m_listRoot")
                    ?.GetValue(__instance) as RectTransform;
                // Backs are cleared before rows are touched; PruneDead then drops map entries for
                // destroyed objects.
                ClearBacks(__instance, sr, listRoot);
                PruneDead();

                // Pairs of displayed name and row, collected for the alphabetical re-stack.
                var order = new List<KeyValuePair<string, RectTransform>>();

                // The rows arrive in the same order as the player's skill list,
                // so the skill itself rides along on each cell.
                System.Collections.IList skills = null;
                // A missing player or a failing lookup leaves skills null, and every row then
                // carries no skill.
                try { skills = Player.m_localPlayer?.GetSkills()?.GetSkillList(); }
                catch { }
                var cells = new List<Cells>();
                // ri counts every element, including those skipped below, so it stays aligned with
                // the same index in the skill list.
                int ri = -1;
                System.Collections.IList elements =
                    AccessTools.Field(typeof(SkillsDialog), "m_elements")?.GetValue(__instance)
                        as System.Collections.IList;
                if (elements != null)
                {
                    foreach (object el in elements)
                    {
                        ri++;
                        // Elements may be stored as GameObjects or as components; both lead to the
                        // same GameObject.
                        GameObject go = el as GameObject ?? (el as Component)?.gameObject;
                        if (go == null) continue;
                        RectTransform rt = go.transform as RectTransform;
                        if (rt == null) continue;
                        // Clamp the row's height to the spacing so rows never overlap.
                        if (rt.rect.height > target)
                            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, target);
                        // A row is decorated only the first time it is seen.
                        bool fresh = !Thinned.Contains(go.GetInstanceID());
                        // The ID is added here, so fresh is true only on the first Setup call to
                        // see this row object.
                        if (fresh) Thinned.Add(go.GetInstanceID());

                        string rowName = "";
                        // Inactive rows, and rows past the end of the skill list, get no skill, so
                        // BarText hides or skips their amount.
                        Cells cell = new Cells
                        {
                            Row = rt,
                            Skill = skills != null && ri < skills.Count && go.activeSelf
                                ? skills[ri] : null,
                        };
                        foreach (Graphic g in go.GetComponentsInChildren<Graphic>(true))
                        {
                            // Graphics rejected by TextKind.Is are skipped; the rest are matched
                            // by object name.
                            if (!TextKind.Is(g.GetType())) continue;
                            if (g.name == "name")
                            {
                                // One colour for every name, plainly.
                                if (g.color != Color.white)
                                    g.color = Color.white;
                                // Font size is applied only to a fresh row, while the colour above
                                // is rechecked on every call.
                                if (fresh) NameSize(g, VeldeVelPlugin.SkillNameSize.Value);
                                // The shown name is read through reflection, so any text component
                                // with a text property works; it becomes the sort key.
                                rowName = AccessTools.Property(g.GetType(), "text")?.GetValue(g, null) as string ?? "";
                                cell.Name = g;
                            }
                            else if (g.name == "leveltext")
                            {
                                cell.Level = g;
                            }
                        }
                        cells.Add(cell);
                        // The icon substitute runs on every call, not only for fresh rows, because
                        // it checks the current sprite before changing anything.
                        MissingIcon(go.transform);
                        // These steps add child objects or swap sprites, so they run once per row
                        // object. BarGrit precedes RoundBar, so the textures it adds already carry
                        // RH_ names when RoundBar searches the trough.
                        if (fresh)
                        {
                            Divider(rt);
                            IconBack(go.transform);
                            BarGrit(go.transform, "levelbar");
                            BarGrit(go.transform, "currentlevel");
                            RoundBar(go.transform);
                        }
                        // The current-level bar is flattened by scaling only its y. It is tracked
                        // in Thinned under its own ID, so the multiply happens once per bar
                        // object.
                        Transform current = Utils(go.transform, "currentlevel");
                        if (current != null && !Thinned.Contains(current.GetInstanceID()))
                        {
                            Thinned.Add(current.GetInstanceID());
                            current.localScale = new Vector3(current.localScale.x,
                                current.localScale.y * VeldeVelPlugin.SkillBarScale.Value, 1f);
                        }
                        order.Add(new KeyValuePair<string, RectTransform>(rowName, rt));
                        RowHover.Register(rt, "skills");
                    }
                }

                // The level figures line up past the widest name.
                float widest = 0f;
                // Widest preferred width among all names, used as the column for level figures on
                // rows that have no bar.
                foreach (Cells c in cells)
                {
                    if (c.Name != null)
                        widest = Mathf.Max(widest, Preferred(c.Name));
                }
                // The widest name must be known before any figure is placed, which is why this is
                // a second loop.
                foreach (Cells c in cells)
                {
                    if (c.Level != null)
                        LevelNumber(c, widest);
                    BarText(c);
                }

                // Rows are ranked by their own name.
                order.Sort((x, y) => string.Compare(x.Key, y.Key, StringComparison.CurrentCultureIgnoreCase));
                // Rows are placed by rank, not by their index in the list: with a spacing of 25.6,
                // the third name alphabetically lands at y = -51.2. Rows whose name could not be
                // read carry an empty key and sort first.
                for (int i = 0; i < order.Count; i++)
                {
                    RectTransform row = order[i].Value;
                    row.anchoredPosition = new Vector2(row.anchoredPosition.x, -i * target);
                }

                Component scrollbar = AccessTools.Field(typeof(SkillsDialog), "scrollbar")
                    ?.GetValue(__instance) as Component;
                // The cast to object makes this a plain reference test rather than Unity's
                // destroyed-object comparison.
                if ((object)scrollbar != null)
                {
                    RectTransform sbRt = scrollbar.transform as RectTransform;
                    // The width is multiplied once per scrollbar object; without the Thinned
                    // check, each Setup would shrink it further.
                    if (sbRt != null && !Thinned.Contains(sbRt.GetInstanceID()))
                    {
                        Thinned.Add(sbRt.GetInstanceID());
                        sbRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                            sbRt.rect.width * VeldeVelPlugin.SkillScrollWidth.Value);
                    }
                }
                // Called without a page, so only the viewport, list root and rows are sized; the
                // page-stretching and scrollbar-moving parts are skipped.
                Layout(__instance, null);
            }
            catch (Exception e)
            {
                Quiet.Warn("Skills page tweaks: " + e.Message);
            }
        }

        /// <summary>
        /// Fits the list to its container. With a page, the chain from the scroll rect up to that
        /// page is stretched horizontally and the scrollbar is moved beside the viewport. In either
        /// case the list root takes the viewport's width, each row is set 4 units narrower, and
        /// children on a row's right side follow the new width. Writes are guarded by difference
        /// checks, so repeated calls change nothing once the layout has settled.
        /// </summary>
        public static void Layout(SkillsDialog dlg, RectTransform page = null)
        {
            // Field handles are looked up on the first call only.
            if (!_layoutBound)
            {
                _layoutBound = true;
                _fScroll = AccessTools.Field(typeof(SkillsDialog), "skillListScrollRect");
                _fListRoot = AccessTools.Field(typeof(SkillsDialog), "m_listRoot");
                _fScrollbar = AccessTools.Field(typeof(SkillsDialog), "scrollbar");
                _fElements = AccessTools.Field(typeof(SkillsDialog), "m_elements");
            }
            Component sr = _fScroll?.GetValue(dlg) as Component;
            RectTransform listRoot = _fListRoot?.GetValue(dlg) as RectTransform;
            // Without a scroll rect there is nothing to fit.
            if (sr == null) return;
            RectTransform srRt = sr.transform as RectTransform;
            if (srRt == null) return;
            float margin = VeldeVelPlugin.SkillListMargin.Value;

            // The scroll rect and everything between it and the page is
            // stretched across the page; the scroll rect itself is held in
            // by the margin from both edges.
            if (page != null)
            {
                // Walks parents from the scroll rect up to, but not including, the page. Only the
                // scroll rect gets the margin; each parent in between is stretched flush. With a
                // margin of 10, the scroll rect ends with a left offset of 10 and a right offset
                // of -10.
                for (RectTransform t = srRt; t != null && t != page; t = t.parent as RectTransform)
                {
                    float side = t == srRt ? margin : 0f;
                    if (t.anchorMin.x != 0f || t.anchorMax.x != 1f)
                    {
                        t.anchorMin = new Vector2(0f, t.anchorMin.y);
                        t.anchorMax = new Vector2(1f, t.anchorMax.y);
                    }
                    // The tolerance avoids rewriting offsets that already match, which would
                    // otherwise dirty the layout on every call.
                    if (Mathf.Abs(t.offsetMin.x - side) > 0.01f || Mathf.Abs(t.offsetMax.x + side) > 0.01f)
                    {
                        t.offsetMin = new Vector2(side, t.offsetMin.y);
                        t.offsetMax = new Vector2(-side, t.offsetMax.y);
                    }
                }
            }

            // The viewport runs the scroll rect's full width, stopping short
            // of a scrollbar that sits beside it rather than inside it.
            ScrollRect scroll = sr as ScrollRect;
            // Without a separate viewport, the scroll rect itself serves, and the viewport block
            // below is skipped.
            RectTransform viewport = scroll != null && scroll.viewport != null ? scroll.viewport : srRt;
            if (viewport != srRt)
            {
                // The viewport is adjusted only while it is not yet stretched; after the first
                // pass its anchors are 0 and 1, and its offsets are left as they were set.
                if (viewport.anchorMin.x != 0f || viewport.anchorMax.x != 1f)
                {
                    float gap = 0f;
                    Component sb = _fScrollbar?.GetValue(dlg) as Component;
                    if ((object)sb != null)
                    {
                        RectTransform sbRt = sb.transform as RectTransform;
                        // A gap is kept only for a scrollbar that sits inside the scroll rect but
                        // outside the viewport: for a scrollbar 12 wide, the viewport's right edge
                        // stops 18 units in.
                        if (sbRt != null && sbRt.IsChildOf(srRt) && !sbRt.IsChildOf(viewport))
                            gap = sbRt.rect.width + 6f;
                    }
                    viewport.anchorMin = new Vector2(0f, viewport.anchorMin.y);
                    viewport.anchorMax = new Vector2(1f, viewport.anchorMax.y);
                    viewport.offsetMin = new Vector2(0f, viewport.offsetMin.y);
                    viewport.offsetMax = new Vector2(-gap, viewport.offsetMax.y);
                }
            }

            // On a page, the scrollbar is moved to sit just right of the viewport.
            if (page != null)
            {
                Component sb = _fScrollbar?.GetValue(dlg) as Component;
                if ((object)sb != null)
                {
                    RectTransform sbRt = sb.transform as RectTransform;
                    if (sbRt != null && !sbRt.IsChildOf(viewport))
                    {
                        // Vc[2] is the viewport's top-right corner in world space.
                        viewport.GetWorldCorners(Vc);
                        float scale = viewport.lossyScale.x > 0f ? viewport.lossyScale.x : 1f;
                        Vector3 centre = sbRt.TransformPoint(sbRt.rect.center);
                        // dx moves the scrollbar's centre to the viewport's right edge plus 8
                        // scaled units plus half the scrollbar's world width, so its left edge
                        // sits 8 units clear. For a right edge at 500, scale 1, width 10 and a
                        // current centre at 520, the target is 513 and dx is -7. Shifts under half
                        // a unit are ignored.
                        float dx = Vc[2].x + 8f * scale + sbRt.rect.width * sbRt.lossyScale.x * 0.5f - centre.x;
                        if (Mathf.Abs(dx) > 0.5f)
                            sbRt.position += new Vector3(dx, 0f, 0f);
                    }
                }
            }

            float w = viewport.rect.width;
            // A viewport under 10 units wide is treated as not yet laid out.
            if (w < 10f || listRoot == null) return;

            if (Mathf.Abs(listRoot.rect.width - w) > 0.5f)
                listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);
            // Each row is 4 units narrower than the list.
            float rw = w - 4f;

            System.Collections.IList els = _fElements?.GetValue(dlg) as System.Collections.IList;
            if (els == null) return;

            for (int i = 0; i < els.Count; i++)
            {
                object el = els[i];
                GameObject go = el as GameObject ?? (el as Component)?.gameObject;
                if (go == null) continue;
                RectTransform r = go.transform as RectTransform;
                if (r == null) continue;

                // A row's own children are remembered where the game first
                // put them; those on its right half follow the row's new width.
                int id = r.GetInstanceID();
                RowHome home;
                // The first time a row ID is seen, its width and the anchored positions of its
                // direct children are recorded. Our RH_ objects are skipped. Later shifts are
                // measured from these recorded positions rather than the current ones.
                if (!Homes.TryGetValue(id, out home))
                {
                    home = new RowHome { Width = r.rect.width };
                    for (int k = 0; k < r.childCount; k++)
                    {
                        RectTransform kid = r.GetChild(k) as RectTransform;
                        if (kid != null && !kid.name.StartsWith("RH_"))
                            home.Kids[kid] = kid.anchoredPosition;
                    }
                    Homes[id] = home;
                    // Past 400 entries the whole map is emptied, and rows are recorded again from
                    // their positions at that moment.
                    if (Homes.Count > 400)
                        Homes.Clear();
                }
                if (Mathf.Abs(r.rect.width - rw) > 0.5f)
                    r.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rw);
                // A child counts as right-side when its recorded x plus its rect centre lies
                // beyond 40% of the recorded width. With a recorded width of 300 and rw of 396,
                // shift is 96: a child at x 200 (past 120) moves to 296, while one at 40 stays
                // put.
                float shift = rw - home.Width;
                foreach (KeyValuePair<RectTransform, Vector2> kv in home.Kids)
                {
                    RectTransform kid = kv.Key;
                    if (kid == null) continue;
                    Vector2 want = kv.Value.x + kid.rect.center.x > home.Width * 0.4f
                        ? new Vector2(kv.Value.x + shift, kv.Value.y)
                        : kv.Value;
                    if ((kid.anchoredPosition - want).sqrMagnitude > 0.01f)
                        kid.anchoredPosition = want;
                }
                // The drawn figure is found by name once it exists, and the bar is cached once, so
                // the figure is re-placed against the bar after each width change.
                if (home.Level == null)
                {
                    Transform lt = r.Find("RH_Level");
                    home.Level = lt != null ? lt.GetComponent<DigitText>() : null;
                }
                if (home.Level != null)
                {
                    if (home.Bar == null)
                        home.Bar = Utils(r, "levelbar_total") ?? Utils(r, "levelbar");
                    PlaceLevel(r, home.Level, home.Bar);
                }
            }
        }

        /// <summary>
        /// Makes the dialog's background panels see-through while keeping its main panel. Sizes
        /// come from world corners, compared against the screen size in pixels.
        /// </summary>
        static void ClearBacks(SkillsDialog dlg, Component sr, RectTransform listRoot)
        {
            // The largest sprite panel smaller than the screen is the
            // dialog's own back, and is kept.
            Image keep = null;
            // The kept image is the sprite-bearing one with the largest area that is under 80% of
            // the screen's width and 90% of its height.
            float best = 0f;
            Vector3[] corners = new Vector3[4];
            foreach (Image img in dlg.GetComponentsInChildren<Image>(true))
            {
                img.rectTransform.GetWorldCorners(corners);
                float w = Mathf.Abs(corners[2].x - corners[0].x);
                float h = Mathf.Abs(corners[2].y - corners[0].y);
                if (w < Screen.width * 0.8f && h < Screen.height * 0.9f && w * h > best && img.sprite != null)
                {
                    best = w * h;
                    keep = img;
                }
            }
            // Other dark backs, and any back inside the scroll rect, are made
            // transparent; the rows, the scrollbar and buttons are left alone.
            foreach (Image img in dlg.GetComponentsInChildren<Image>(true))
            {
                // Skipped: the kept back, anything under the list root (the rows), and images
                // inside a scrollbar or button.
                if (img == keep) continue;
                if (listRoot != null && img.transform.IsChildOf(listRoot)) continue;
                if (img.GetComponentInParent<Scrollbar>() != null || img.GetComponentInParent<Button>() != null) continue;
                Mask mask = img.GetComponent<Mask>();
                // A mask keeps clipping its children with its own graphic hidden, instead of
                // having its alpha zeroed.
                if (mask != null)
                {
                    if (mask.showMaskGraphic)
                        mask.showMaskGraphic = false;
                }
                else
                {
                    Color c = img.color;
                    // Dark means the brightest channel is under 0.45: a colour of (0.3, 0.2, 0.1)
                    // qualifies and (0.5, 0.1, 0.1) does not. Inside the scroll rect, bright backs
                    // are cleared too. Only alpha drops to zero, and only when it is not zero
                    // already.
                    bool dark = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.45f;
                    bool inScroll = sr != null && (img.transform == sr.transform || img.transform.IsChildOf(sr.transform));
                    if ((dark || inScroll) && c.a > 0f)
                        img.color = new Color(c.r, c.g, c.b, 0f);
                }
            }
        }

        // A row without an icon of its own gets a dagger, tinted copper.
        static void MissingIcon(Transform row)
        {
            // Works on a descendant named icon; rows without one, or whose icon has no Image, are
            // left alone.
            Transform icon = Utils(row, "icon");
            Image img = icon != null ? icon.GetComponent<Image>() : null;
            if (img == null) return;
            // A real sprite stays; only an empty one, or our own dagger from an earlier call, gets
            // the dagger.
            if (img.sprite != null && img.sprite != _daggerIcon) return;
            // If StatIcons returns nothing, the row stays as it was and the lookup is tried again
            // on the next row.
            if (_daggerIcon == null)
                _daggerIcon = StatIcons.Named("dagger");
            if (_daggerIcon == null) return;
            if (img.sprite != _daggerIcon)
            {
                img.sprite = _daggerIcon;
                img.preserveAspect = true;
            }
            // Copper tint, reapplied only when the colour differs.
            Color tint = new Color(0.78f, 0.55f, 0.32f, 1f);
            if (img.color != tint)
                img.color = tint;
            if (!img.enabled)
                img.enabled = true;
        }

        // The dark boxes drawn behind a row's icon are made transparent.
        static void IconBack(Transform row)
        {
            // The icon's direct parent, when it is not the row itself, is cleared regardless of
            // its colour.
            Transform icon = Utils(row, "icon");
            if (icon == null) return;
            Image back = icon.parent != null && icon.parent != row ? icon.parent.GetComponent<Image>() : null;
            if (back != null)
                back.color = new Color(back.color.r, back.color.g, back.color.b, 0f);
            foreach (Image img in row.GetComponentsInChildren<Image>(true))
            {
                // The loop then considers only the icon's siblings and its parent, never the icon
                // or its children. Of those, it clears images darker than 0.3 in every channel
                // whose box contains the icon's centre.
                if (img.transform == icon || img.transform.IsChildOf(icon)) continue;
                if (img.transform.parent != icon.parent && img.transform != icon.parent) continue;
                Color c = img.color;
                if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.3f && Overlaps((RectTransform)img.transform, (RectTransform)icon))
                    img.color = new Color(c.r, c.g, c.b, 0f);
            }
        }

        /// <summary>Whether b's centre lies inside a.</summary>
        static bool Overlaps(RectTransform a, RectTransform b)
        {
            // Indices 0 and 2 are the bottom-left and top-right corners, which makes this an
            // axis-aligned box test in world space.
            Vector3[] ca = new Vector3[4];
            Vector3[] cb = new Vector3[4];
            a.GetWorldCorners(ca);
            b.GetWorldCorners(cb);
            Vector3 centre = (cb[0] + cb[2]) * 0.5f;
            return centre.x >= ca[0].x && centre.x <= ca[2].x && centre.y >= ca[0].y && centre.y <= ca[2].y;
        }

        /// <summary>
        /// Configures a name text through reflection, so it works with any text type exposing these
        /// properties. Auto sizing and wrapping are turned off so the set size holds and the name
        /// stays on one line. Overflow is set to the enum value named Overflow when one exists.
        /// Missing properties are passed over, and the two toggles and the overflow write swallow
        /// their own errors.
        /// </summary>
        static void NameSize(Graphic g, float size)
        {
            Type t = g.GetType();
            try { AccessTools.Property(t, "enableAutoSizing")?.SetValue(g, false, null); }
            catch { }
            try { AccessTools.Property(t, "enableWordWrapping")?.SetValue(g, false, null); }
            catch { }
            PropertyInfo fontSize = AccessTools.Property(t, "fontSize");
            if (fontSize != null && fontSize.CanWrite)
                fontSize.SetValue(g, size, null);
            PropertyInfo overflow = AccessTools.Property(t, "overflowMode");
            if (overflow != null && overflow.PropertyType.IsEnum)
            {
                try { overflow.SetValue(g, Enum.Parse(overflow.PropertyType, "Overflow"), null); }
                catch { }
            }
        }

        /// <summary>
        /// A map is scanned only once it passes 200 entries. Entries whose Unity object has been
        /// destroyed compare equal to null and are removed; bar text entries are also removed when
        /// empty or when their first element is gone.
        /// </summary>
        static void PruneDead()
        {
            if (Levels.Count > 200)
            {
                var dead = new List<int>();
                foreach (KeyValuePair<int, DigitText> kv in Levels)
                    if (kv.Value == null) dead.Add(kv.Key);
                foreach (int id in dead)
                    Levels.Remove(id);
            }
            if (BarTexts.Count > 200)
            {
                var dead = new List<int>();
                foreach (KeyValuePair<int, Component[]> kv in BarTexts)
                    if (kv.Value == null || kv.Value.Length == 0 || kv.Value[0] == null) dead.Add(kv.Key);
                foreach (int id in dead)
                    BarTexts.Remove(id);
            }
        }

        static float Preferred(Graphic g)
        {
            // A preferredWidth property gives the text's natural width; without it, or if reading
            // it fails, the rect's width is used.
            PropertyInfo p = AccessTools.Property(g.GetType(), "preferredWidth");
            try
            {
                if (p != null)
                    return Convert.ToSingle(p.GetValue(g, null));
            }
            catch { }
            return g.rectTransform.rect.width;
        }

        // The game's level figure is hidden and a shadowed one of our own is
        // drawn in its place: at the bar when there is one, else past the
        // widest name.
        static void LevelNumber(Cells c, float widest)
        {
            // Rich-text tags are stripped so the drawn figure holds only the visible text, so
            // "<b>25</b>" becomes "25".
            Graphic src = c.Level;
            string text = Regex.Replace(
                AccessTools.Property(src.GetType(), "text")?.GetValue(src, null) as string ?? "",
                "<[^>]*>", "").Trim();
            int id = src.GetInstanceID();
            DigitText dt;
            // One DigitText per game level text, created again when its entry is missing or the
            // object has been destroyed.
            if (!Levels.TryGetValue(id, out dt) || dt == null)
            {
                dt = DigitText.Create("RH_Level", c.Row);
                Levels[id] = dt;
            }
            // The game's figure is hidden through its renderer's alpha, which leaves the component
            // and its object in place.
            if (src.canvasRenderer.GetAlpha() > 0f)
                src.canvasRenderer.SetAlpha(0f);
            dt.SetText(text, VeldeVelPlugin.SkillLevelSize.Value, VeldeVelPlugin.Font.Value);
            dt.Shadow = 1.3f;
            dt.color = VeldeVelPlugin.SkillLevelColor.Value;
            RectTransform rt = dt.rectTransform;
            // Anchored at the row's left middle with a centred pivot, so anchoredPosition x runs
            // from the row's left edge to the figure's centre.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Without a bar, the figure goes past the widest name. With the name's left edge 8
            // units from the row's left, widest 120 and gap 10, the figure's left edge is at 138;
            // for text 20 wide, its centre is at 148. Y follows the name's midpoint relative to
            // the row's centre.
            if (!PlaceLevel(c.Row, dt) && c.Name != null)
            {
                Vector3[] corners = new Vector3[4];
                c.Name.rectTransform.GetWorldCorners(corners);
                Vector3 left = c.Row.InverseTransformPoint((corners[0] + corners[1]) * 0.5f);
                float levelLocalX = left.x - c.Row.rect.xMin + widest + VeldeVelPlugin.SkillLevelGap.Value;
                rt.anchoredPosition = new Vector2(levelLocalX + dt.TextWidth * 0.5f, left.y - c.Row.rect.center.y);
            }
            // Moved to last sibling so it draws over the row's other children.
            dt.transform.SetAsLastSibling();
        }

        static bool PlaceLevel(RectTransform row, DigitText dt)
        {
            // Prefers a levelbar_total object and falls back to levelbar.
            if (row != null && dt != null)
                return PlaceLevel(row, dt, Utils(row, "levelbar_total") ?? Utils(row, "levelbar"));
            return false;
        }

        // The figure sits just left of the bar, centred on it vertically.
        static bool PlaceLevel(RectTransform row, DigitText dt, Transform bar)
        {
            // Returns false only when the row, figure or bar is missing, which sends LevelNumber
            // to its name-based fallback.
            if (row == null || dt == null) return false;
            RectTransform barRt = bar as RectTransform;
            if ((object)barRt == null) return false;
            barRt.GetWorldCorners(Vc);
            Vector3 left = row.InverseTransformPoint((Vc[0] + Vc[1]) * 0.5f);
            RectTransform rt = dt.rectTransform;
            Tx.Anchors(rt, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f));
            // The figure's right edge ends 12 units left of the bar: a bar starting 150 units from
            // the row's left, with text 20 wide, puts the centre at 128.
            float x = left.x - row.rect.xMin - 12f - dt.TextWidth * 0.5f;
            Vector2 want = new Vector2(x, left.y - row.rect.center.y);
            if ((rt.anchoredPosition - want).sqrMagnitude > 0.01f)
                rt.anchoredPosition = want;
            return true;
        }

        /// <summary>
        /// Turns a skill's entry in Effects into tooltip lines scaled by level. The skill is
        /// reached through its info object's skill field, whose text form is the lookup key.
        /// Unknown keys, missing fields and parse errors all give an empty string.
        /// </summary>
        static string SkillEffects(object skill, float lvl)
        {
            try
            {
                if (_sInfo == null)
                    _sInfo = AccessTools.Field(skill.GetType(), "m_info");
                object info = _sInfo?.GetValue(skill);
                if (info == null) return "";
                if (_sType == null)
                    _sType = AccessTools.Field(info.GetType(), "m_skill");
                string key = _sType?.GetValue(info)?.ToString() ?? "";
                string[] lines;
                if (!Effects.TryGetValue(key, out lines)) return "";
                StringBuilder sb = new StringBuilder();
                // Levels past 100 are held at full share. At level 40, an Axes skill turns "+141"
                // × 0.4 = 56.4 into +56% and "-33" × 0.4 = -13.2 into -13%. The plus sign is added
                // only for values of zero or more.
                float share = Mathf.Clamp01(lvl / 100f);
                foreach (string line in lines)
                {
                    int bar = line.IndexOf('|');
                    // The part after the bar is parsed with the invariant culture, so the table
                    // reads the same in every locale.
                    int v = Mathf.RoundToInt(float.Parse(line.Substring(bar + 1), CultureInfo.InvariantCulture) * share);
                    sb.Append(line.Substring(0, bar)).Append(": <color=orange>").Append(v >= 0 ? "+" : "").Append(v).Append("%</color>\n");
                }
                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Progress to the next level in the middle of a row's bar, and the
        /// row's tooltip rewritten with the skill's effects and that progress.</summary>
        static void BarText(Cells c)
        {
            // Rows without a bar get neither bar text nor tooltip changes.
            Transform bar = Utils(c.Row, "levelbar_total") ?? Utils(c.Row, "levelbar");
            if (bar == null) return;
            int id = c.Row.GetInstanceID();
            Component[] texts;
            BarTexts.TryGetValue(id, out texts);
            // With no skill, or with the option off, texts made earlier are hidden rather than
            // destroyed, so turning the option back on reuses them.
            if (c.Skill == null || !VeldeVelPlugin.SkillBarAmounts.Value)
            {
                if (texts != null)
                {
                    foreach (Component t in texts)
                        if (t != null) t.gameObject.SetActive(false);
                }
                return;
            }
            // Created once per row; the RH_BarAmount name lets the passes that skip RH_ objects
            // pass over them.
            if (texts == null || texts[0] == null)
            {
                texts = GameText.Shadowed(bar, VeldeVelPlugin.SkillBarTextSize.Value, Color.white, false, null);
                if (texts == null) return;
                foreach (Component t in texts)
                    t.name = "RH_BarAmount";
                BarTexts[id] = texts;
            }
            Type st = c.Skill.GetType();
            // Handles are resolved from the first skill's type and reused for every later one.
            if (_acc == null)
            {
                _acc = AccessTools.Field(st, "m_accumulator");
                _lvl = AccessTools.Field(st, "m_level");
                _nextReq = AccessTools.Method(st, "GetNextLevelRequirement");
            }
            string amount = "";
            try
            {
                float level = Convert.ToSingle(_lvl.GetValue(c.Skill));
                float acc = Convert.ToSingle(_acc.GetValue(c.Skill));
                float need = Convert.ToSingle(_nextReq.Invoke(c.Skill, null));
                // Progress is the accumulator over the next level's requirement, clamped to 0..1
                // and floored, so 3.2 of 8 gives 40%. A requirement of zero is replaced by 0.0001,
                // so any accumulated amount then shows 100%. Level 100 and above shows Max.
                amount = level >= 100f
                    ? "Max"
                    : Mathf.FloorToInt(Mathf.Clamp01(acc / Mathf.Max(0.0001f, need)) * 100f).ToString() + "%";

                // Only the first component whose type name is UITooltip is rewritten.
                foreach (Component comp in c.Row.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null || comp.GetType().Name != "UITooltip") continue;
                    FieldInfo fText = AccessTools.Field(comp.GetType(), "m_text");
                    FieldInfo fTopic = AccessTools.Field(comp.GetType(), "m_topic");
                    string body = fText?.GetValue(comp) as string ?? "";
                    // The game's body is cut at its own progress tail, when present, before ours
                    // is appended, so the tip carries a single progress line.
                    int cut = body.IndexOf("\n\nNext level", StringComparison.Ordinal);
                    if (cut < 0)
                        cut = body.IndexOf("\n\nSkill at its maximum", StringComparison.Ordinal);
                    if (cut >= 0)
                        body = body.Substring(0, cut);
                    // When there is no localized topic, the row's shown name is used.
                    string topic = HoverTips.Localize(fTopic?.GetValue(comp) as string ?? "");
                    if (string.IsNullOrEmpty(topic))
                        topic = c.Name != null
                            ? AccessTools.Property(c.Name.GetType(), "text")?.GetValue(c.Name, null) as string ?? ""
                            : "";
                    string tail = "\n\n" + SkillEffects(c.Skill, level) + (level >= 100f
                        ? "\nSkill at its maximum."
                        : "\nNext level: " + Mathf.FloorToInt(Mathf.Clamp01(acc / Mathf.Max(0.0001f, need)) * 100f).ToString() + "%");
                    // The game's own tooltip is switched off; ours replaces it.
                    Behaviour b = comp as Behaviour;
                    if (b != null && b.enabled)
                        b.enabled = false;
                    Grids.SetTip(c.Row, topic, HoverTips.Localize(body) + tail);
                    break;
                }
            }
            catch { }
            // If reading the skill fails, amount stays empty and the texts are hidden; a failure
            // in the tooltip step after amount is set leaves the amount shown.
            foreach (Component t in texts)
                t.gameObject.SetActive(amount.Length > 0);
            // The text box spans the bar's width, but no less than 30 units, and is centred on the
            // bar.
            float barWidth = ((RectTransform)bar).rect.width;
            GameText.Place(texts, Vector2.zero, amount, Mathf.Max(30f, barWidth),
                VeldeVelPlugin.SkillBarTextSize.Value, Color.white);
            foreach (Component t in texts)
            {
                RectTransform rt = (RectTransform)t.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            }
        }

        /// <summary>A copy of a grey texture tinted to a colour, cached per colour.</summary>
        static Texture2D Tinted(Texture2D grey, Color c)
        {
            // Alpha is forced to 1, so colours that differ only in alpha share one cache entry.
            c.a = 1f;
            Texture2D tex;
            if (TintCache.TryGetValue(c, out tex) && tex != null)
                return tex;
            try
            {
                // Each channel is the grey value times the tint times 1.35, capped at 255: a grey
                // of 150 with a tint of 0.72 gives 145.8, stored as 145. Alpha is copied
                // unchanged.
                Color32[] px = grey.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    Color32 p = px[i];
                    px[i] = new Color32(
                        (byte)Mathf.Min(255f, p.r * c.r * 1.35f),
                        (byte)Mathf.Min(255f, p.g * c.g * 1.35f),
                        (byte)Mathf.Min(255f, p.b * c.b * 1.35f),
                        p.a);
                }
                tex = new Texture2D(grey.width, grey.height, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.SetPixels32(px);
                tex.Apply();
            }
            catch (Exception e)
            {
                // On failure, such as a texture whose pixels can't be read, the grey texture
                // itself is used and cached, so that colour is not tried again.
                Quiet.Warn("Skill bar texture: " + e.Message);
                tex = grey;
            }
            TintCache[c] = tex;
            return tex;
        }

        // The bar's bright images get the game's grey vial texture, tinted to
        // their own colour (amber for the level bar), under a rounded mask.
        static void BarGrit(Transform row, string bar)
        {
            // Nothing changes when the vial texture or the named bar can't be found.
            Texture2D grit = Skin.Load("vial_fill_grey", default(Vector4))?.texture;
            Transform b = Utils(row, bar);
            if (grit == null || b == null) return;
            foreach (Image img in b.GetComponentsInChildren<Image>(true))
            {
                if (img.GetComponent<Mask>() != null) continue;
                if (img.name.StartsWith("RH_")) continue;
                // Masks, our own RH_ objects and images whose brightest channel is under 0.25 are
                // skipped, leaving only the bright fill images.
                if (Mathf.Max(img.color.r, Mathf.Max(img.color.g, img.color.b)) < 0.25f) continue;
                // The tinted texture goes in a stretched child placed first, so the image's other
                // children draw above it.
                GameObject go = new GameObject("RH_Texture", typeof(RectTransform));
                go.transform.SetParent(img.transform, false);
                go.transform.SetAsFirstSibling();
                RectTransform r = (RectTransform)go.transform;
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = r.offsetMax = Vector2.zero;
                RawImage raw = go.AddComponent<RawImage>();
                raw.raycastTarget = false;
                // The level bar gets amber, and other bars keep their image's own colour. The raw
                // image is white with the image's alpha, so the texture's tint shows unchanged
                // while any fade still carries over.
                Color tint = bar == "levelbar" ? new Color(1f, 0.72f, 0.18f, 1f) : img.color;
                raw.texture = Tinted(grit, tint);
                raw.color = new Color(1f, 1f, 1f, img.color.a);
                go.AddComponent<TextureScale>();
                // The image becomes a rounded sliced shape whose Mask hides its own graphic, so
                // only the texture child shows, clipped to the rounded outline. Because this adds
                // children, Postfix calls it only for fresh rows.
                img.sprite = WoodPanel.PlainRoundedSprite();
                img.overrideSprite = null;
                img.type = Image.Type.Sliced;
                if (img.GetComponent<Mask>() == null)
                    img.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            }
        }

        // The bar's dark trough gets rounded corners and masks what it holds.
        static void RoundBar(Transform row)
        {
            try
            {
                // The trough is the first dark image (brightest channel under 0.25) on the bar or
                // its ancestors below the row. Failing that, it is the first dark non-RH_ image
                // under the bar.
                Transform bar = Utils(row, "levelbar_total") ?? Utils(row, "levelbar");
                if (bar == null) return;
                Sprite rounded = WoodPanel.PlainRoundedSprite();
                Image trough = null;
                for (Transform t = bar; t != null && t != row && trough == null; t = t.parent)
                {
                    Image img = t.GetComponent<Image>();
                    if (img != null && Mathf.Max(img.color.r, Mathf.Max(img.color.g, img.color.b)) < 0.25f)
                        trough = img;
                }
                if (trough == null)
                {
                    foreach (Image img in bar.GetComponentsInChildren<Image>(true))
                    {
                        if (!img.name.StartsWith("RH_") && Mathf.Max(img.color.r, Mathf.Max(img.color.g, img.color.b)) < 0.25f)
                        {
                            trough = img;
                            break;
                        }
                    }
                }
                if (trough == null) return;
                trough.sprite = rounded;
                trough.overrideSprite = null;
                trough.type = Image.Type.Sliced;
                // The trough's mask shows its own graphic, so the trough still draws while
                // clipping everything inside it.
                if (trough.GetComponent<Mask>() == null)
                    trough.gameObject.AddComponent<Mask>().showMaskGraphic = true;
                foreach (Image img in trough.GetComponentsInChildren<Image>(true))
                {
                    // Filled images are skipped so their fill behaviour is kept. Other images with
                    // no sprite, or a sprite whose name contains background or uisprite, get the
                    // rounded shape.
                    if (img == trough || img.name.StartsWith("RH_") || img.type == Image.Type.Filled) continue;
                    if (img.sprite == null
                        || img.sprite.name.ToLowerInvariant().Contains("background")
                        || img.sprite.name.ToLowerInvariant().Contains("uisprite"))
                    {
                        img.sprite = rounded;
                        img.type = Image.Type.Sliced;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged.
                if (!_roundErr)
                {
                    _roundErr = true;
                    VeldeVelPlugin.Log.LogWarning("Skill bar corners: " + e.Message);
                }
            }
        }

        internal static void Divider(RectTransform row)
        {
            // A strip along the bottom edge of each row, inset a few
            // pixels at both ends and a couple of pixels tall, tinted a
            // warm brown.  RH_-named so the layout pass never counts it
            // among the row's own children.
            GameObject d = new GameObject("RH_Divider", typeof(RectTransform));
            // Parented without keeping world position, so the anchors and offsets below are in the
            // row's space.
            d.transform.SetParent(row, false);
            RectTransform r = (RectTransform)d.transform;
            r.anchorMin = new Vector2(0f, 0f);
            r.anchorMax = new Vector2(1f, 0f);
            r.pivot = new Vector2(0.5f, 0.5f);
            // Offsets of -1 and +1 around the bottom anchor make the strip 2 units tall, centred
            // on the row's bottom edge, and 4 units in from each side.
            r.offsetMin = new Vector2(4f, -1f);
            r.offsetMax = new Vector2(-4f, 1f);
            Image img = d.AddComponent<Image>();
            img.raycastTarget = false;
            img.sprite = LineSprite();
            // The game's wood material, when it has been found.
            Material wood = InventoryLayout.WoodMaterial;
            if (wood != null) img.material = wood;
            img.type = Image.Type.Simple;
            img.color = new Color(0.420f, 0.310f, 0.180f, 0.9f);
        }

        /// <summary>The inset row rule's sprite: a soft band, transparent at each end.</summary>
        static Sprite LineSprite()
        {
            // Built on the first call and reused afterwards.
            if (_lineSprite != null) return _lineSprite;
            Texture2D t = new Texture2D(4, 8, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color32[32];
            for (int y = 0; y < 8; y++)
            {
                // Alpha falls off from the middle rows: d is the row centre's distance from the
                // middle, divided by 4. The edge row y = 0 has d = 0.875 and alpha 7, while y = 3
                // has d = 0.125 and alpha 219. All four columns are identical.
                float d = Mathf.Abs((y + 0.5f) - 4f) / 4f;
                byte a = (byte)(255f * Mathf.Clamp01(1f - d * d) * Mathf.Clamp01(1f - d));
                for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color32(255, 255, 255, a);
            }
            t.SetPixels32(px);
            t.Apply();
            // 100 pixels per unit and a full-rect mesh.
            _lineSprite = Sprite.Create(t, new Rect(0, 0, 4, 8), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            return _lineSprite;
        }

        /// <summary>The first transform under root, itself included, with the given name.</summary>
        static Transform Utils(Transform root, string name)
        {
            // Inactive objects are searched too, and the whole subtree is gathered on every call;
            // null means no match.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// What Layout remembers about one row between calls.
        /// </summary>
        class RowHome
        {
            /// <summary>
            /// The row's width when first recorded; the basis for both the right-side test and the
            /// shift.
            /// </summary>
            public float Width;
            public Transform Bar;
            public DigitText Level;
            /// <summary>
            /// Anchored positions of the row's direct children when first recorded, with RH_
            /// objects excluded.
            /// </summary>
            public Dictionary<RectTransform, Vector2> Kids = new Dictionary<RectTransform, Vector2>();
        }

        /// <summary>
        /// One row's pieces, gathered in Postfix for the level and bar passes.
        /// </summary>
        class Cells
        {
            public RectTransform Row;
            public Graphic Name;
            public Graphic Level;
            public object Skill;   // the player's skill for this row, for its effects and bar text
        }
    }
}
