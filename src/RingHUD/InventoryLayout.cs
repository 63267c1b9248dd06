/*
 * Rearranges the game's inventory window while it is open. Apply is the entry point: it binds the
 * reflected fields once, starts over with Reset when the InventoryGui instance changes, lays out
 * an open chest with DressContainer, then runs Run on the player grid. Run collects the slot
 * transforms, measures the game's own backdrop and row gap in Look, pushes the backpack rows down,
 * draws new panel images behind the hotbar row, the backpack rows and the stats, and restyles the
 * slot numbers, backs, stack counts and durability bars. All state is static and shared.
 * Dictionaries keep the original colours, alphas and positions so that Restore can put them back.
 * Run is throttled to once every 0.1 s unless the slot list was rebuilt, and a failure in Run
 * restores the layout and switches it off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    // Lays the player's inventory grid out in panels of its own (hotbar row, backpack rows, stats),
    // and gives an open chest's contents a panel of the same kind.
    internal static class InventoryLayout
    {
        /// <summary>
        /// Scans Elems in order and returns the first active slot that HoverTips.Over reports under
        /// the point, so an earlier slot wins where two rects overlap. The index follows the grid's
        /// order, and Collect may trim Elems, so only the rows still shown can be hit.
        /// </summary>
        internal static int ElementAt(Vector2 screen)
        {
            for (int i = 0; i < Elems.Count; i++)
                if (Elems[i] != null && Elems[i].gameObject.activeInHierarchy && HoverTips.Over(Elems[i], screen, out _))
                    return i;
            return -1; // the player panel's slot under the cursor, in this screen's pixels; -1 when none
        }
        /// <summary>
        /// Holds the value Collect last read from the grid's m_width. It is 0 until Run has
        /// collected once.
        /// </summary>
        internal static int GridWidth { get { return _width; } } // the player grid's slots in a row
        /// <summary>
        /// Runs the reflection lookups only once. _bound latches even when a lookup fails, so a
        /// missing required field is warned about once and every later call returns false at once.
        /// Only m_player and m_width are required; the other fields may stay null, and their uses
        /// go through ?. .
        /// </summary>
        static bool Bind()
        {
            if (_bound) return _fPlayer != null && _fWidth != null;
            _bound = true;
            _fPlayer = AccessTools.Field(typeof(InventoryGui), "m_player");
            _fArmor = AccessTools.Field(typeof(InventoryGui), "m_armor");
            _fWeight = AccessTools.Field(typeof(InventoryGui), "m_weight");
            _fWidth = AccessTools.Field(typeof(InventoryGrid), "m_width");
            _fElements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
            if (_fPlayer == null || _fWidth == null)
                RingHUDPlugin.Log.LogWarning("Backpack panels: InventoryGui.m_player or InventoryGrid.m_width not found; the backpack stays as it is.");
            return _fPlayer != null && _fWidth != null;
        }

        // the chest's own backdrop alphas, scale and child places, given back
        static void UndressContainer(RectTransform container)
        {
            // ContFaded keeps each image's alpha from before it was faded. Only the alpha is
            // written back; the colour channels were never changed.
            foreach (var f in ContFaded)
                if (f.Key != null && f.Key.color.a != f.Value) f.Key.color = new Color(f.Key.color.r, f.Key.color.g, f.Key.color.b, f.Value);
            ContFaded.Clear();
            // _contScale0 is captured the first time DressContainer rescales the chest, so this
            // returns the chest to its scale from before any rescale.
            if (_contScaled) { container.localScale = _contScale0; _contScaled = false; }
            // _contMoved is the sum of every offset DressContainer applied, in the container's
            // local units. Children named RH_ are skipped here because they were skipped when the
            // moves were made.
            if (_contMoved == Vector3.zero) return;
            for (int i = 0; i < container.childCount; i++)
            {
                Transform ch = container.GetChild(i);
                if (!ch.name.StartsWith("RH_")) ch.localPosition -= _contMoved;
            }
            _contMoved = Vector3.zero;
        }

        /// <summary>
        /// Gives an open chest a panel under the player's panels. First it checks the option and
        /// that the container is shown. Next it measures the shown slots and rescales the chest so
        /// its cells match the player's cells; after a rescale it stops until the next pass. It
        /// then moves the chest's children below the player panel and lays the button row and the
        /// name and weight between the buttons. Last, it fades the chest's own backdrop, places
        /// RH_ContainerPanel behind everything and restyles the slot backs.
        /// </summary>
        static void DressContainer(InventoryGui gui)
        {
            // The field is looked up by reflection on every call. If it is missing, container is
            // null and the method only hides the panel.
            var container = AccessTools.Field(typeof(InventoryGui), "m_container")?.GetValue(gui) as RectTransform;
            if (!RingHUDPlugin.ChestPanel.Value || container == null || !container.gameObject.activeInHierarchy)
            {
                // With the option on but the container hidden, only the panel is hidden. The
                // chest's scale, child offsets and faded alphas are put back only when the option
                // itself is off.
                if (_contPanel != null) Tx.Active(_contPanel.gameObject, false);
                if (!RingHUDPlugin.ChestPanel.Value && container != null) UndressContainer(container);
                return;
            }
            var grid = AccessTools.Field(typeof(InventoryGui), "m_containerGrid")?.GetValue(gui) as InventoryGrid;
            if (grid == null || grid.m_gridRoot == null) return; // mid-rebuild: left alone, the next pass finds it
            // Passing false leaves out inactive slots, so hidden slots add nothing to the bounds
            // or to the restyling below.
            InventoryElement[] slots = grid.m_gridRoot.GetComponentsInChildren<InventoryElement>(false);
            if (slots.Length == 0) return;

            // Runs once per session: _contLogged is not cleared by Reset.
            if (!_contLogged)
            {
                _contLogged = true;
                var sb = new StringBuilder("VeldeVel chest panel layout:\n");
                Walk(sb, container, 0, grid.m_gridRoot);
                RingHUDPlugin.Log.LogInfo(sb.ToString());
            }

            // the shown slots' world bounds, clipped to the grid where it masks its children
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            // A local function that widens the running min/max with a rect's world bottom-left and
            // top-right corners. Null or inactive rects are ignored.
            void Add(RectTransform r)
            {
                if (r == null || !r.gameObject.activeInHierarchy) return;
                r.GetWorldCorners(C); // bottom-left, top-left, top-right, bottom-right
                minX = Mathf.Min(minX, C[0].x); minY = Mathf.Min(minY, C[0].y);
                maxX = Mathf.Max(maxX, C[2].x); maxY = Mathf.Max(maxY, C[2].y);
            }
            foreach (var s in slots) Add(s.transform as RectTransform);
            var gr = grid.transform as RectTransform;
            // With a RectMask2D on the grid, the bounds are cut down to the grid's own rect. Slots
            // scrolled out of view then do not stretch the content area.
            if (gr != null && gr.GetComponent<RectMask2D>() != null)
            {
                gr.GetWorldCorners(C);
                minX = Mathf.Max(minX, C[0].x); minY = Mathf.Max(minY, C[0].y);
                maxX = Mathf.Min(maxX, C[2].x); maxY = Mathf.Min(maxY, C[2].y);
            }
            Rect content = Rect.MinMaxRect(minX, minY, maxX, maxY); // the slot area, before the chest's extras join below
            // The name, weight and button rects widen minX..maxY but not content. The widened
            // values are used only by the fallback box further down.
            foreach (string nm in new[] { "m_containerName", "m_containerWeight", "m_takeAllButton", "m_stackAllButton" })
                Add(AccessTools.Field(typeof(InventoryGui), nm)?.GetValue(gui) is Component ro ? ro.transform as RectTransform : null);

            // The chest's world scale turns the unscaled sizes below into world units. If the
            // scale is zero or negative, 1 is used.
            float s0 = container.lossyScale.x > 0 ? container.lossyScale.x : 1f;
            float border = 14f * s0; // same border width as the player panel
            // The chest hangs below the lowest player panel: the backpack panel when it is shown,
            // else the hotbar panel. Both are null until Run has built them, and then the fallback
            // box is used.
            Image autoBg = _bottom != null && _bottom.gameObject.activeInHierarchy ? _bottom : _top;
            Rect box;
            if (autoBg != null)
            {
                // the player's shown slot columns, and one cell's width
                float left = float.MaxValue, right = float.MinValue, cell = 0f;
                foreach (var el in Elems)
                {
                    if (el == null || !el.gameObject.activeInHierarchy) continue;
                    el.GetWorldCorners(C);
                    left = Mathf.Min(left, C[0].x);
                    right = Mathf.Max(right, C[2].x);
                    // The cell width is taken from the first active player slot only, which
                    // assumes every cell has the same width.
                    if (cell <= 0f) cell = C[2].x - C[0].x;
                }
                ((RectTransform)slots[0].transform).GetWorldCorners(C);
                float chestCell = C[2].x - C[0].x;
                if (cell > 0f && chestCell > 0f)
                {
                    // the chest's slots are scaled to the player's slot size; a rescale waits for the next pass
                    if (!_contScaled) { _contScaled = true; _contScale0 = container.localScale; }
                    // now is the current scale as a multiple of the original one. Dividing the
                    // chest's measured cell by now gives its cell at the original scale. Example:
                    // original scale 1, now 1, player cell 70 and chest cell 56 give want = 70/56
                    // = 1.25. The scale is set to 1.25 and the method returns. On the next pass
                    // the chest cell is 70 and now is 1.25, so want = 70/(70/1.25) = 1.25, and
                    // layout goes on.
                    float now = container.localScale.x / Mathf.Max(0.0001f, _contScale0.x);
                    float want = Mathf.Clamp(cell / (chestCell / Mathf.Max(0.0001f, now)), 0.5f, 1.6f);
                    // The 0.005 dead band stops small rounding differences from rescaling the
                    // chest on every pass.
                    if (Mathf.Abs(want - now) > 0.005f)
                    {
                        container.localScale = _contScale0 * want;
                        // The return skips the rest of this pass, because the slot corners
                        // measured above were taken at the old scale.
                        return;
                    }
                }
                autoBg.rectTransform.GetWorldCorners(C);
                float panelL = C[0].x, panelR = C[2].x, panelB = C[0].y;
                // If no player slot is active, the chest's columns run from the panel's edges
                // inset by the border.
                if (left == float.MaxValue) { left = panelL + border; right = panelR - border; }
                float gap = RingHUDPlugin.InventoryRowGap.Value * s0;
                RectTransform takeAll = Field<RectTransform>(gui, "m_takeAllButton"),
                             stackAll = Field<RectTransform>(gui, "m_stackAllButton");
                float toh = 0f; // the button row's height
                foreach (RectTransform b in new[] { takeAll, stackAll })
                    if (b != null && b.gameObject.activeInHierarchy) { b.GetWorldCorners(C); toh = Mathf.Max(toh, C[2].y - C[0].y); }
                if (toh <= 0f) toh = 30f * s0;
                float ownGap = 8f * s0;
                // rowTop is one gap below the player panel. The button row fills the band under
                // the border, and the slots start ownGap below it. Example: panelB 300, gap 10,
                // border 14, button height 30, ownGap 8 give rowTop 290, qay = 290 - 14 - 15 =
                // 261, and a slot top of 290 - 14 - 30 - 8 = 238.
                float rowTop = panelB - gap; // the chest sits one gap below the player's panel
                float qay = rowTop - border - toh * 0.5f;
                // away is the world offset that brings the content's top-left corner to the
                // player's left column edge and to the slot top computed above.
                Vector3 away = new Vector3(left - content.xMin, rowTop - border - toh - ownGap - content.yMax, 0f);
                // The threshold (0.25 squared, or 0.5 world units) keeps an already-placed chest
                // from being nudged on every pass.
                if (away.sqrMagnitude > 0.25f)
                {
                    for (int i = 0; i < container.childCount; i++)
                    {
                        Transform ch = container.GetChild(i);
                        if (!ch.name.StartsWith("RH_")) ch.position += away;
                    }
                    // The offset is stored in the container's local units because UndressContainer
                    // subtracts it from localPosition.
                    _contMoved += container.InverseTransformVector(away);
                    // content is moved by the same offset, so the box and the fade test below use
                    // the new place.
                    content = new Rect(content.x + away.x, content.y + away.y, content.width, content.height);
                }
                // taX and drX start at the column edges. They become the inner edges of the
                // take-all and stack-all buttons, and the name row is centred between them.
                float taX = left, drX = right;
                if (takeAll != null && takeAll.gameObject.activeInHierarchy)
                { PutAt(takeAll, left, qay, false); takeAll.GetWorldCorners(C); taX = C[2].x; }
                if (stackAll != null && stackAll.gameObject.activeInHierarchy)
                { PutAt(stackAll, right, qay, true); stackAll.GetWorldCorners(C); drX = C[0].x; }
                Component tokName = Field<Component>(gui, "m_containerName");
                Component wText = Field<Component>(gui, "m_containerWeight");
                RectTransform iconRt = null;
                // The weight text's parent is treated as a separate group only when it is not the
                // container itself. Otherwise every image in the chest would pass through this
                // loop.
                if (wText != null && wText.transform.parent != null && wText.transform.parent != container)
                {
                    // the weight's icon gets the skin's badge; the other art around the weight is faded
                    foreach (var im in wText.transform.parent.GetComponentsInChildren<Image>(true))
                    {
                        string iname = im.name.ToLowerInvariant();
                        // Any image whose name contains "icon" becomes the weight icon and gets
                        // the skin's badge, if the skin has one, in plain white.
                        if (iname.Contains("icon"))
                        {
                            iconRt = im.rectTransform;
                            Sprite ico = Skin.Load("badge_weight", default);
                            if (ico != null && im.sprite != ico) { im.sprite = ico; im.preserveAspect = true; }
                            if (im.color != Color.white) im.color = Color.white;
                            continue;
                        }
                        // The original alpha is recorded only the first time, so later passes do
                        // not record the faded 0 as the original.
                        if (!ContFaded.ContainsKey(im)) ContFaded[im] = im.color.a;
                        if (im.color.a <= 0f) continue;
                        im.color = new Color(im.color.r, im.color.g, im.color.b, 0f);
                    }
                }
                // name, icon and weight centred in one row between the two buttons
                float txH = tokName != null ? TextWidth(tokName) : 0f;
                float icW = 0f;
                if (iconRt != null) { iconRt.GetWorldCorners(C); icW = C[2].x - C[0].x; }
                float wTw = wText != null ? TextWidth(wText) : 0f;
                float markGap = 12f * s0, iconGap = icW > 0f ? 4f * s0 : 0f;
                // total is the width of the name, the gap, the icon, the icon gap and the weight
                // text. rx starts it so the row is centred between taX and drX. Example with s0 =
                // 1: name 100, icon 20, weight 40 give total = 100 + 12 + 20 + 4 + 40 = 176. With
                // taX 200 and drX 600 the centre is 400, so rx = 312.
                float total = txH + (wText != null ? markGap + icW + iconGap + wTw : 0f);
                float rx = (taX + drX) * 0.5f - total * 0.5f;
                if (tokName != null) { Align(tokName, "Left"); PutAt(tokName.transform as RectTransform, rx, qay, false); }
                if (wText != null)
                {
                    // Continuing the example: the icon goes at 312 + 100 + 12 = 424 and the weight
                    // text at 424 + 20 + 4 = 448.
                    float cx2 = rx + txH + markGap;
                    if (iconRt != null) { PutAt(iconRt, cx2, qay, false); cx2 += icW + 4f * s0; }
                    Align(wText, "Left");
                    // The chest weight uses a fixed cream colour, not WeightColor, which tracks
                    // only the player's own load.
                    GameText.SetColor(wText, new Color(1f, 0.94f, 0.78f, 1f));
                    PutAt(wText.transform as RectTransform, cx2, qay, false);
                }
                // The box spans the player panel's full width, from the border below the slots up
                // to rowTop, so it lines up with the player's panels.
                box = Rect.MinMaxRect(panelL, content.yMin - border, panelR, rowTop);
            }
            else
                box = Rect.MinMaxRect(minX - border, minY - border, maxX + border, maxY + border);

            // the chest's own backdrop under its slots is faded
            foreach (Image im in container.GetComponentsInChildren<Image>(true))
            {
                // The new panel, the slots' own art and any button art are never faded.
                if (im == _contPanel || im.transform.IsChildOf(grid.m_gridRoot)) continue;
                if (im.GetComponentInParent<Button>() != null) continue;
                RectTransform ir = im.rectTransform;
                ir.GetWorldCorners(C);
                Rect b = Rect.MinMaxRect(C[0].x, C[0].y, C[2].x, C[2].y);
                // Only an image that contains the centre of the slot area and covers at least 90%
                // of its width and height counts as the chest's backdrop. Smaller decorations are
                // left alone.
                if (!b.Contains(content.center) || b.width < content.width * 0.9f || b.height < content.height * 0.9f) continue;
                if (!ContFaded.ContainsKey(im)) ContFaded[im] = im.color.a;
                if (im.color.a > 0f) im.color = new Color(im.color.r, im.color.g, im.color.b, 0f);
            }

            // made once, parented on the container so it closes with it
            if (_contPanel == null || _contPanel.transform.parent != container)
            {
                var go = new GameObject("RH_ContainerPanel", typeof(RectTransform));
                go.transform.SetParent(container, false);
                _contPanel = go.AddComponent<Image>();
                _contPanel.raycastTarget = true; // eats clicks like the player's panels
            }
            Tx.Active(_contPanel.gameObject, true);
            // It is moved to the first sibling on every pass so that children added later still
            // draw above it.
            _contPanel.transform.SetAsFirstSibling(); // beneath the slots
            Dress(_contPanel);
            // The box is in world units, which is why it goes through PlaceWorld rather than
            // Tx.Anchored.
            BackpackExtras.PlaceWorld(_contPanel.rectTransform, box);

            if (_fQuality == null) _fQuality = AccessTools.Field(typeof(InventoryElement), "m_quality");
            if (_fIcon == null) _fIcon = AccessTools.Field(typeof(InventoryElement), "m_icon");
            // Slot backs: hideE hides every back, and hideF hides the backs of filled slots.
            // Otherwise the recorded original alpha is used.
            bool hideF = RingHUDPlugin.InventoryHideFilledBacks.Value, hideE = RingHUDPlugin.InventoryHideEmptyBacks.Value;
            foreach (InventoryElement ie in slots)
            {
                var el = (RectTransform)ie.transform;
                Amount(ie, el, el.GetInstanceID());
                QualityStars.Apply(_fQuality?.GetValue(ie) as Graphic, RingHUDPlugin.QualityStars.Value);
                var img = el.GetComponent<Image>();
                if (img == null) continue;
                // The first alpha seen is kept in BackAlpha, which Reset does not clear, so a
                // hidden back can later get its own alpha back.
                if (!BackAlpha.TryGetValue(img, out float a0)) { a0 = img.color.a; BackAlpha[img] = a0; }
                bool filled = false;
                UnityEngine.UI.Image ic = _fIcon?.GetValue(ie) as Image;
                // A slot counts as filled when its icon image is enabled, active and has a sprite.
                if (ic != null) filled = ic.enabled && ic.gameObject.activeInHierarchy && ic.sprite != null;
                float alpha = (filled && hideF) || hideE ? 0f : a0;
                SlotBorder.Show(el, hideE, !filled);
                if (Mathf.Abs(img.color.a - alpha) > 0.001f)
                    img.color = new Color(img.color.r, img.color.g, img.color.b, alpha);
            }
        }

        /// <summary>
        /// Reads an InventoryGui field by name. When a RectTransform is asked for and the field
        /// holds some other component, such as a text, that component's transform is returned.
        /// </summary>
        static T Field<T>(InventoryGui gui, string f) where T : class
        {
            object val = AccessTools.Field(typeof(InventoryGui), f)?.GetValue(gui);
            if (val is T t) return t;
            if (typeof(T) == typeof(RectTransform) && val is Component c) return c.transform as T; // m_containerName etc. are Texts
            return null;
        }
        /// <summary>
        /// Positions are in world units. A move smaller than about 0.1 units is skipped, so a
        /// placed rect is not touched on every pass.
        /// </summary>
        static void PutAt(RectTransform r, float x, float y, bool rightEdge) // moves r so its left (or right) edge sits at x and its middle at y
        {
            r.GetWorldCorners(C);
            float dx = x - (rightEdge ? C[2].x : C[0].x), dy = y - (C[0].y + C[2].y) * 0.5f;
            if (dx * dx + dy * dy > 0.01f) r.position += new Vector3(dx, dy, 0f);
        }
        /// <summary>
        /// Reads preferredWidth by reflection, so it works for any text type that has that
        /// property. A missing property or a failing read falls back to the rect width, and the
        /// result is scaled into world units.
        /// </summary>
        static float TextWidth(Component t) // preferred width; the box width as a fallback
        {
            float w = 0f;
            try { w = Convert.ToSingle(AccessTools.Property(t.GetType(), "preferredWidth")?.GetValue(t, null) ?? 0f); } catch { }
            if (w <= 0f) w = ((RectTransform)t.transform).rect.width;
            return w * t.transform.lossyScale.x;
        }
        /// <summary>
        /// Sets an "alignment" enum by its member name. If the type has no such member or the set
        /// throws, nothing changes.
        /// </summary>
        static void Align(Component t, string how) // "alignment" enum by value name
        {
            PropertyInfo p = AccessTools.Property(t.GetType(), "alignment");
            if (p == null || !p.PropertyType.IsEnum) return;
            try { object v = Enum.Parse(p.PropertyType, how); if (!Equals(p.GetValue(t, null), v)) p.SetValue(t, v, null); } catch { }
        }

        public static void Apply()
        {
            var gui = InventoryGui.instance;
            bool open = gui != null && InventoryGui.IsVisible();
            // On the frame the window opens, _nextRun = 0 lets Run through its throttle at once.
            // _openedAt starts the 0.6 s window in which Centre and MakeRoomAbove keep an existing
            // shift.
            if (open && !_wasOpen) { _nextRun = 0f; _openedAt = Time.unscaledTime; } // force a pass on open; remember it for the centring
            _wasOpen = open;
            // While closed or unbound, only the chest panel is hidden. The player panel's layout
            // is left as it was.
            if (!open || !Bind())
            {
                if (_contPanel != null) Tx.Active(_contPanel.gameObject, false);
                return;
            }
            // A new InventoryGui instance invalidates every cached transform, so all of them are
            // dropped.
            if (gui != _gui) Reset(gui);
            // _panel is null either because Reset did not find it or because a failure switched
            // the layout off. It stays that way until another InventoryGui instance appears.
            if (_panel == null) return;
            // Chest errors are logged once and do not stop the player layout.
            try { DressContainer(gui); } catch (Exception e) { if (!_contErr) { _contErr = true; RingHUDPlugin.Log.LogWarning("Chest panel: " + e); } }
            try { Run(gui); }
            catch (Exception e) // switch off, restore, carry on without
            {
                RingHUDPlugin.Log.LogWarning("Backpack panels failed and are switched off for this session: " + e);
                Restore();
                _panel = null;
            }
        }

        /// <summary>
        /// Clears the per-window caches for the new instance. BackAlpha, AmountStyled, ContFaded,
        /// the chest panel state, the pads and the one-time log flags are kept.
        /// </summary>
        static void Reset(InventoryGui gui)
        {
            _gui = gui;
            _panel = _fPlayer.GetValue(gui) as RectTransform;
            _style = null;
            Faded.Clear(); _looked = false;
            _gameWood = null;
            _woodLooked = false;
            WoodHome.Clear();
            _woodShadeAt = -10f;
            _stats = null; _bottom = null; _top = null;
            _firstElem = null; _count = -1; _shift = 0f; _roomShift = 0f; _hShift = 0f; _cont = null;
            Shifted.Clear();
            _weightTab = null; _armorTab = null; _weightText = null; _armorText = null; _weightDisc = null; _armorDisc = null;
            Numbers.Clear(); Bindings.Clear();
            Clips.Clear(); ClipGraphics.Clear();
            Dressed.Clear();
            EqGraphics.Clear(); Amounts.Clear(); DurFills.Clear();
            if (_panel == null) RingHUDPlugin.Log.LogWarning("Backpack panels: the player panel was not found.");
        }

        static void Run(InventoryGui gui)
        {
            InventoryGrid grid = gui.m_playerGrid;
            if (grid == null) return;
            // Collect returns true when it rebuilt Elems. That bypasses the throttle and
            // remeasures the row gap.
            bool fresh = Collect(grid); // the slot list is rebuilt when the grid rebuilds it
            if (Elems.Count == 0 || _width <= 0) return;
            // Unchanged passes run at most every 0.1 s of unscaled time.
            if (!fresh && Time.unscaledTime < _nextRun) return;
            _nextRun = Time.unscaledTime + 0.1f;
            if (fresh)
            {
                // New elements sit at the game's own positions, so the recorded shift starts again
                // from 0.
                _shift = 0f;
                Numbers.Clear(); Bindings.Clear();
                if (Elems.Count > _width)
                {
                    // the gap between the first two rows as the game lays them out
                    Rect top = Bounds(0, _width), bot = Bounds(_width, Mathf.Min(Elems.Count, _width * 2));
                    // The gap is measured only when the grid has a second row.
                    _gap0 = top.yMin - bot.yMax; // local, y up; positive when the lower row sits lower
                }
            }

            // Look runs once per window, after the first collection, because it measures against
            // the slot bounds.
            if (!_looked) Look(gui);

            bool split = RingHUDPlugin.InventorySplit.Value;
            // band is the smallest of the four pads, clamped to 4..24. Example: pads 10, 10, 16
            // and 8 give band 8.
            float band = Mathf.Clamp(Mathf.Min(Mathf.Min(_padL, _padR), Mathf.Min(_padT, _padB)), 4f, 24f);
            if (Skin.Load("backpack_panel", PanelBorder) != null) // the skin's panel art needs room for its border
            {
                band = Mathf.Max(band, 13f);
                // The pads themselves are raised to 13, so they stay raised until Look measures
                // them again.
                _padL = Mathf.Max(_padL, 13f); _padR = Mathf.Max(_padR, 13f); _padT = Mathf.Max(_padT, 13f); _padB = Mathf.Max(_padB, 13f);
            }
            // The backpack rows move down by enough to turn the game's gap into RowGap + 2 × band.
            // Example: RowGap 12, band 10 and gap0 4 give a shift of 12 + 20 - 4 = 28. With the
            // split off, 0 undoes any shift.
            Shift(split && Elems.Count > _width ? Mathf.Max(0f, RingHUDPlugin.InventoryRowGap.Value + 2f * band - _gap0) : 0f);
            Numbers1to8(RingHUDPlugin.InventoryNumberFont.Value);
            SlotBacks(RingHUDPlugin.InventoryHideFilledBacks.Value || RingHUDPlugin.InventoryHideEmptyBacks.Value);

            // ShadeWood throttles itself to once a second.
            if (RingHUDPlugin.InventoryGameWood.Value) ShadeWood(gui);
            SlotDress();

            if (!split)
            {
                // With the split off, Restore runs on every pass after the number, back and slot
                // styling above. Those keep working without the panels.
                Restore();
                return;
            }

            // Each backdrop keeps its recorded colour but gets alpha 0, so Restore only has to
            // write the stored colour back.
            foreach (var pair in Faded)
                if (pair.Key != null && pair.Key.color.a != 0f) pair.Key.color = new Color(pair.Value.r, pair.Value.g, pair.Value.b, 0f);
            // The masks between the grid and the panel are switched off so the shifted rows are
            // not clipped.
            for (int i = 0; i < Clips.Count; i++)
                if (Clips[i] != null) Tx.Enabled(Clips[i], false);
            for (int i = 0; i < ClipGraphics.Count; i++)
                if (ClipGraphics[i] != null) Tx.Enabled(ClipGraphics[i], false);

            // one panel around the hotbar row, one around the backpack rows
            Rect hotbar = Bounds(0, _width);
            Rect back = Elems.Count > _width ? Bounds(_width, Elems.Count) : hotbar;
            Rect rHot = Rect.MinMaxRect(hotbar.xMin - _padL, hotbar.yMin - band, hotbar.xMax + _padR, hotbar.yMax + _padT);
            Rect rBack = Rect.MinMaxRect(back.xMin - _padL, back.yMin - _padB, back.xMax + _padR, back.yMax + band);
            _top = Panel(_top, "RH_HotbarRowPanel", rHot);
            // A single-row grid gets only the hotbar panel. back then equals hotbar, so rBack is
            // still valid for the stats column below.
            if (Elems.Count > _width) _bottom = Panel(_bottom, "RH_BackpackPanel", rBack);
            if (_armorTab != null || _weightTab != null)
            {
                float txw = _armorTab != null ? LocalSize(_armorTab).x : 0f, wtw = _weightTab != null ? LocalSize(_weightTab).x : 0f;
                float tabw = Mathf.Max(txw, wtw);
                bool cv = Equipment.On;
                bool av = cv && RingHUDPlugin.CharacterViewer.Value;
                float slot = RingHUDPlugin.EquipSlotSize.Value;
                float disc = RingHUDPlugin.StatDiscSize.Value;
                // pair is two slot widths plus a small gutter. Example: slot 64 gives 135.68.
                float pair = slot * 2f + slot * 0.12f;               // the two columns' width
                float gap = 10f;                                     // between figure and columns
                // vw is at least wide enough for the narrower shield disc, the weight disc and 18
                // units between them.
                float vw = Mathf.Max(RingHUDPlugin.ViewerWidth.Value,
                                     disc * 0.85f + disc + 18f);     // the two discs fit under the figure
                if (cv) tabw = Mathf.Max(pair, 150f);
                // The stats column starts InventoryStatsGap to the right of the wider panel. It
                // spans from the hotbar top to the bottom of the lowest panel.
                float sx = Mathf.Max(rHot.xMax, rBack.xMax) + RingHUDPlugin.InventoryStatsGap.Value;
                float top = rHot.yMax, bot = Elems.Count > _width ? rBack.yMin : rHot.yMin;
                Rect srect = Rect.MinMaxRect(sx, bot, sx + tabw + 2f * band, top);
                bool sheet = cv && RingHUDPlugin.CharacterSheet.Value;
                bool above = cv && !sheet && RingHUDPlugin.ArmourPanelAbove.Value;
                if (sheet)
                {
                    Vector2 sz = CharSheet.Size(slot);
                    if (RingHUDPlugin.SheetOnLeft.Value)
                    {
                        float lx = ScreenLeft() + 16f;
                        // The sheet's bottom is lowered when the sheet is taller than the panels,
                        // and it is never raised above them.
                        srect = Rect.MinMaxRect(lx, Mathf.Min(bot, top - sz.y), lx + sz.x, top);
                    }
                    else
                        srect = Rect.MinMaxRect(sx, Mathf.Min(bot, top - sz.y), sx + sz.x, top);
                }
                if (above)
                {
                    float equipH = slot * 2f + slot * 0.12f;
                    // The panel above the hotbar is tall enough for the tallest of the viewer, the
                    // two equipment rows, or two slots plus 10, with band and 24 added.
                    float need = band + 24f + Mathf.Max(av ? RingHUDPlugin.ViewerHeight.Value : 0f, Mathf.Max(equipH, slot * 2f + 10f));
                    float gap2 = RingHUDPlugin.InventoryRowGap.Value;
                    srect = Rect.MinMaxRect(rHot.xMin, rHot.yMax + gap2, rHot.xMax, rHot.yMax + gap2 + need);
                    // The panel contents are pushed down so the new panel's top stays on screen.
                    // Any other layout passes -infinity and undoes that push.
                    MakeRoomAbove(gui, srect.yMax);
                }
                else
                    MakeRoomAbove(gui, float.NegativeInfinity);
                if (av && !above && !sheet)
                {
                    // Viewer beside the columns: the panel widens to the figure, the gap and both
                    // columns, and grows down to fit three slot rows or a disc under the viewer.
                    tabw = vw + gap + pair;
                    srect.xMax = srect.xMin + tabw + 2f * band;
                    float need = Mathf.Max(band + slot * 3.24f, band + disc + 6f + RingHUDPlugin.ViewerHeight.Value);
                    if (srect.height < need) srect.yMin = srect.yMax - need;
                }
                _stats = Panel(_stats, "RH_StatsPanel", srect);
                if (RingHUDPlugin.CentreBackpack.Value)
                    Centre(gui, Mathf.Min(rHot.xMin, rBack.xMin), Mathf.Max(rHot.xMax, rBack.xMax));
                else
                    Centre(gui, float.NaN, float.NaN);
                if (sheet)
                {
                    CharSheet.Layout(_panel, srect, slot, WeightColor());
                    // The sheet draws its own stats, so the discs are hidden.
                    if (_armorDisc != null) Tx.Active(_armorDisc.Root.gameObject, false);
                    if (_weightDisc != null) Tx.Active(_weightDisc.Root.gameObject, false);
                }
                else
                {
                    CharSheet.Hide();
                }
                if (!sheet)
                {
                    if (above)
                    {
                        // above the hotbar, from the left: figure; gap; discs; then the columns
                        float relX = srect.xMin + band * 0.5f + 14f,
                              relR = srect.xMax - band * 0.5f - 10f,
                              relB = srect.yMin + band * 0.5f + 12f,
                              relT = srect.yMax - band * 0.5f - 12f,
                              midY = (relB + relT) * 0.5f;
                        if (av)
                            CharViewer.Layout(_panel, Rect.MinMaxRect(relX, relB, relX + vw, relT));
                        else
                            CharViewer.Hide();
                        float figR = (av ? relX + vw + gap : relX) + slot * 0.5f;
                        _armorDisc = StatDisc(_armorDisc, _armorTab, "RH_ArmourDisc",
                            new Vector2(figR, midY + slot * 0.5f + 5f), slot, new Color(0.40f, 0.46f, 0.53f, 1f));
                        _weightDisc = StatDisc(_weightDisc, _weightTab, "RH_WeightDisc",
                            new Vector2(figR, midY - slot * 0.5f - 5f), slot, new Color(0.74f, 0.55f, 0.27f, 1f));
                        // The equipment columns are centred between the right edge of the discs
                        // plus two gaps and the panel's inner right edge.
                        float cbar = figR + slot * 0.5f + gap * 2f, cfar = relR;
                        EquipSlots.Layout(_panel, (cbar + cfar) * 0.5f, midY + (slot * 2f + slot * 0.12f) * 0.5f,
                            midY - (slot * 2f + slot * 0.12f) * 0.5f, slot, 3);
                    }
                    else if (cv && av) // figure with the discs under it, the columns beside
                    {
                        float figX = srect.xMin + band * 0.5f, vxr = figX + vw, rx = vxr + gap, relR = srect.xMax - band * 0.5f, relT = srect.yMax - band * 0.5f;
                        float relBkt = srect.yMin + band * 0.5f + disc * 0.5f;
                        float sw = disc * 0.85f, rw = disc;
                        // The width under the figure, less the two disc widths, is split into
                        // three equal gaps. Example: vw 160 and disc 50 give sw 42.5 and uw = (160
                        // - 92.5)/3 = 22.5. Armour is then centred at figX + 43.75 and weight at
                        // figX + 112.5.
                        float uw = Mathf.Max(4f, (vw - sw - rw) / 3f);
                        _armorDisc = StatDisc(_armorDisc, _armorTab, "RH_ArmourDisc",
                            new Vector2(figX + uw + sw * 0.5f, relBkt), disc, new Color(0.40f, 0.46f, 0.53f, 1f));
                        _weightDisc = StatDisc(_weightDisc, _weightTab, "RH_WeightDisc",
                            new Vector2(vxr - uw - rw * 0.5f, relBkt), disc, new Color(0.74f, 0.55f, 0.27f, 1f));
                        // The viewer stands above the discs and fills the rest of the figure's
                        // column.
                        CharViewer.Layout(_panel, Rect.MinMaxRect(figX, relBkt + disc * 0.5f + 6f, vxr, relT));
                        EquipSlots.Layout(_panel, (rx + relR) * 0.5f, relT, relT - slot * 3.24f, slot, 2);
                    }
                    else if (cv) // the columns with the discs under them
                    {
                        CharViewer.Hide();
                        float discY = srect.yMin + band * 0.5f + disc * 0.5f;
                        float sw = disc * 0.85f, rw = disc;
                        float uw = Mathf.Max(4f, (srect.width - sw - rw) / 3f);
                        _armorDisc = StatDisc(_armorDisc, _armorTab, "RH_ArmourDisc",
                            new Vector2(srect.xMin + uw + sw * 0.5f, discY), disc, new Color(0.40f, 0.46f, 0.53f, 1f));
                        _weightDisc = StatDisc(_weightDisc, _weightTab, "RH_WeightDisc",
                            new Vector2(srect.xMax - uw - rw * 0.5f, discY), disc, new Color(0.74f, 0.55f, 0.27f, 1f));
                        // The columns hang from the panel top down to 4 units above the discs.
                        EquipSlots.Layout(_panel, srect.center.x, srect.yMax - band * 0.5f, discY + disc * 0.5f + 4f, slot, 2);
                    }
                    else
                    {
                        // stats only: the game's own tabs, stacked in the stats panel
                        EquipSlots.Hide();
                        CharViewer.Hide();
                        // The two stock tabs are centred a quarter of the height in from the top
                        // and from the bottom.
                        float rail = srect.height * 0.25f;
                        if (_armorTab != null) MoveCenter(_armorTab, new Vector2(srect.center.x, srect.yMax - rail));
                        if (_weightTab != null) MoveCenter(_weightTab, new Vector2(srect.center.x, srect.yMin + rail));
                    }
                }
            }
            // This block runs whether or not the split is on, so the stock tabs follow the current
            // equipment options.
            if (Equipment.On && RingHUDPlugin.CharacterSheet.Value)
            {
                // the sheet shows the stats itself: the stock tabs stay hidden
                if (_armorTab != null) Tx.Active(_armorTab.gameObject, false);
                if (_weightTab != null) Tx.Active(_weightTab.gameObject, false);
            }
            else if (Equipment.On && _armorDisc != null && _armorDisc.Root.gameObject.activeSelf)
            {
                // the numbers drawn over the discs; the stock texts hidden
                DiscNumber(_armorDisc, _fArmor?.GetValue(gui) as Graphic, new Color(0.72f, 0.74f, 0.77f, 1f));
                DiscNumber(_weightDisc, _fWeight?.GetValue(gui) as Graphic, WeightColor());
                if (_armorText != null) Tx.Enabled(_armorText, false);
                if (_weightText != null) Tx.Enabled(_weightText, false);
            }
            else
            {
                if (_armorDisc != null) Tx.Active(_armorDisc.Root.gameObject, false);
                if (_weightDisc != null) Tx.Active(_weightDisc.Root.gameObject, false);
                if (_armorTab != null) Tx.Active(_armorTab.gameObject, true);
                if (_weightTab != null) Tx.Active(_weightTab.gameObject, true);
                // Without discs, the stock tabs come back and their values are drawn over them as
                // DigitText.
                StatText(_fArmor?.GetValue(gui) as Graphic, ref _armorText, Color.white);
                StatText(_fWeight?.GetValue(gui) as Graphic, ref _weightText, WeightColor());
            }

            // The dump runs once per session, when the option is on.
            if (RingHUDPlugin.InventoryLogTree.Value && !_logged) { _logged = true; Dump(gui); }
        }

        // a badge with its value inside, replacing the stock stat tab
        static Disc StatDisc(Disc d, RectTransform tab, string name, Vector2 at, float size, Color colour)
        {
            // The disc's objects are built only when it is new or its root was destroyed. Every
            // later pass only positions and recolours it.
            bool bornNow = d == null || d.Root == null;
            if (bornNow)
            {
                d = new Disc();
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(_panel, false);
                d.Root = (RectTransform)go.transform;
                // Anchoring at the panel's pivot makes anchoredPosition equal the panel-local
                // point that Local and Bounds produce.
                d.Root.anchorMin = d.Root.anchorMax = _panel.pivot; d.Root.pivot = new Vector2(0.5f, 0.5f);
                d.Fill = go.AddComponent<Image>(); d.Fill.raycastTarget = false;
                var art = Skin.Load(name.Contains("Weight") ? "badge_weight" : "badge_shield", default);
                d.Art = art != null;
                // With skin art the fill is drawn white and the rim is off. Otherwise the drawn
                // badge is tinted with colour and gets a rim.
                d.Fill.sprite = art ?? Badge.Get(name.Contains("Weight"), false); // the drawn badge when the skin has none
                d.Icon = DiscChild(go.transform, "Icon", 0.62f); d.Icon.preserveAspect = true;
                d.Rim = DiscChild(go.transform, "Rim", 1f); d.Rim.sprite = Badge.Get(name.Contains("Weight"), true);
                d.Weight = name.Contains("Weight");
                d.Rim.color = d.Weight ? new Color(0.36f, 0.25f, 0.11f, 1f) : new Color(0.66f, 0.71f, 0.77f, 1f);
                // the tab's own icon, if it has one
                if (tab != null)
                    foreach (var im in tab.GetComponentsInChildren<Image>(true))
                        if (im.transform != tab && im.sprite != null && !im.GetType().Name.Contains("Text"))
                        {
                            d.Icon.sprite = im.sprite;
                            break;
                        }
            }
            Tx.Active(d.Root.gameObject, true);
            Tx.Last(d.Root);
            Tx.Anchored(d.Root, at);
            float diameter = size;
            if (d.Num == null) d.Num = GameText.Shadowed(d.Root, RingHUDPlugin.InventoryStatSize.Value, Color.white, true);
            // The width follows Badge.Aspect: the weight disc is square and the shield is 0.85 as
            // wide as it is high.
            Tx.Size(d.Root, new Vector2(diameter * Badge.Aspect(d.Weight), diameter));
            Color wanted = d.Art ? Color.white : colour;
            if (d.Fill.color != wanted) d.Fill.color = wanted;
            Tx.Enabled(d.Rim, !d.Art);
            Tx.Enabled(d.Icon, false);
            // The stock tab is hidden on every pass while the disc stands in for it.
            if (tab != null) Tx.Active(tab.gameObject, false);
            return d;
        }

        /// <summary>
        /// A child image stretched over the middle share of its parent. Example: share 0.62 gives
        /// anchors 0.19..0.81, and share 1 covers the whole parent.
        /// </summary>
        static Image DiscChild(Transform parent, string name, float share)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            float inset = (1f - share) * 0.5f;
            r.anchorMin = new Vector2(inset, inset); r.anchorMax = new Vector2(1f - inset, 1f - inset);
            r.offsetMin = r.offsetMax = Vector2.zero;
            var img = go.AddComponent<Image>(); img.raycastTarget = false;
            return img;
        }

        static void DiscNumber(Disc d, Graphic g, Color colour)
        {
            if (d == null || g == null) return;
            // The property is looked up on the first graphic's type and reused for both stats and
            // for StatText.
            if (_statProp == null) _statProp = AccessTools.Property(g.GetType(), "text");
            // Rich-text tags, outer whitespace and inner spaces are removed. Example: "12 / 300"
            // becomes "12/300".
            string v = System.Text.RegularExpressions.Regex.Replace(_statProp?.GetValue(g, null) as string ?? "",
                "<[^>]*>", "").Trim().Replace(" ", "");
            // The font is at least 38% of the disc's height. The weight number sits 17% of the
            // height below the centre and the armour number 5% above it.
            float s = Mathf.Max(RingHUDPlugin.InventoryStatSize.Value, d.Root.sizeDelta.y * 0.38f);
            Vector2 sz = d.Root.sizeDelta;
            float cy = sz.y * 0.5f * (d.Weight ? -0.34f : 0.1f);
            float width = d.Weight ? sz.x * 0.72f : sz.x * 0.72f;
            GameText.Place(d.Num, new Vector2(0f, cy), v, width, s, colour);
        }

        static Color WeightColor()
        {
            var p = Player.m_localPlayer;
            if (p == null) return Color.white;
            // Example with max 300 and warn 20: 301 is red, 285 is orange, 280 is orange because
            // the test uses <=, and 250 is cream.
            float w = p.GetInventory().GetTotalWeight(), max = p.GetMaxCarryWeight();
            if (w > max) return new Color(1f, 0.32f, 0.25f, 1f);                                    // overburdened: red
            if (max - w <= RingHUDPlugin.WeightWarnBelow.Value) return new Color(1f, 0.62f, 0.2f, 1f); // about to be: orange
            return new Color(1f, 0.94f, 0.78f, 1f);
        }

        static void StatText(Graphic g, ref DigitText dt, Color colour)
        {
            if (g == null) return;
            // The text is rebuilt when missing or when the stat text has moved to another parent,
            // because it is anchored in that parent.
            if (dt == null || dt.transform.parent != g.transform.parent)
            {
                dt = DigitText.Create("VikingStat", g.transform.parent);
                var rt = dt.rectTransform; rt.anchorMin = rt.anchorMax = ((RectTransform)g.transform.parent).pivot; rt.pivot = new Vector2(0.5f, 0.5f);
            }
            if (_statProp == null) _statProp = AccessTools.Property(g.GetType(), "text");
            string v = System.Text.RegularExpressions.Regex.Replace(_statProp?.GetValue(g, null) as string ?? "",
                "<[^>]*>", "").Trim().Replace(" ", "");
            // The stock text is hidden through its renderer's alpha, not disabled, and its text is
            // still read on each pass.
            if (g.canvasRenderer.GetAlpha() > 0f) g.canvasRenderer.SetAlpha(0f);
            Tx.Enabled(dt, v.Length > 0);
            if (v.Length == 0) return;
            var r = g.rectTransform;
            // The stock text's rect centre is converted into the parent's local space; the
            // parent's pivot anchors make that the anchored position.
            Tx.Anchored(dt.rectTransform, g.transform.parent.InverseTransformPoint(r.TransformPoint(r.rect.center)));
            dt.SetText(v, RingHUDPlugin.InventoryStatSize.Value, RingHUDPlugin.Font.Value);
            dt.Shadow = 1.5f;
            if (dt.color != colour) dt.color = colour;
        }

        // The grid's slots in visual order, and the grid's width; true when the list was rebuilt
        static bool Collect(InventoryGrid grid)
        {
            // The width is read on every call, even when the list is unchanged.
            _width = Convert.ToInt32(_fWidth.GetValue(grid));
            var list = _fElements?.GetValue(grid) as System.Collections.IList;
            if (list != null)
            {
                // unchanged when the count and the first element are the same
                object first = list.Count > 0 ? list[0] : null;
                // Change is detected by the element count and the identity of the first element. A
                // destroyed first element (Unity null) also forces a rebuild.
                if (list.Count == _count && first == _firstElem && Elems.Count > 0 && Elems[0] != null) return false;
                _count = list.Count; _firstElem = first;
                Elems.Clear();
                for (int i = 0; i < list.Count; i++)
                {
                    object o = list[i];
                    if (o == null) continue;
                    // Entries may be components or plain objects holding their GameObject in m_go.
                    // The m_go field is looked up once, from the first non-component entry.
                    if (o is Component c) { if (c != null) { if (c.transform is RectTransform rt0) Elems.Add(rt0); } continue; }
                    if (_fGo == null) _fGo = AccessTools.Field(o.GetType(), "m_go");
                    if (_fGo?.GetValue(o) is GameObject g && g != null) Elems.Add((RectTransform)g.transform);
                }
                // with the equipment on, only Equipment.Rows rows are shown
                if (Equipment.On && _width > 0 && Elems.Count > _width * Equipment.Rows)
                {
                    for (int i = _width * Equipment.Rows; i < Elems.Count; i++)
                        if (Elems[i] != null) Elems[i].gameObject.SetActive(false);
                    Elems.RemoveRange(_width * Equipment.Rows, Elems.Count - _width * Equipment.Rows);
                }
                return true;
            }
            // With no m_elements list, the grid root's direct children are the slots.
            var root = grid.m_gridRoot;
            if (root == null) return false;
            object first2 = root.childCount > 0 ? root.GetChild(0) : null;
            if (root.childCount == _count && first2 == _firstElem) return false;
            _count = root.childCount; _firstElem = first2;
            Elems.Clear();
            for (int i = 0; i < root.childCount; i++)
                if (root.GetChild(i) is RectTransform rt) Elems.Add(rt);
            return true;
        }

        // Learn the panel background behind the grid, the masks over the grid, and the stat tabs
        static void Look(InventoryGui gui)
        {
            _looked = true;
            // Despite its name, this rect covers every slot, so a backdrop must cover the whole
            // grid.
            Rect hotbar = Bounds(0, Elems.Count);
            var cand = new List<Image>();
            var pImg = _panel.GetComponent<Image>();
            if (pImg != null) cand.Add(pImg);
            // The candidates are the panel's own image and the images on its children and
            // grandchildren.
            for (int i = 0; i < _panel.childCount; i++)
            {
                var ch = _panel.GetChild(i);
                var img = ch.GetComponent<Image>();
                if (img != null) cand.Add(img);
                for (int j = 0; j < ch.childCount; j++)
                {
                    var ci = ch.GetChild(j).GetComponent<Image>();
                    if (ci != null) cand.Add(ci);
                }
            }
            RectTransform ownRoot = gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null;
            Image best = null; float bestScore = -1f; bool bestHit = false;
            foreach (var im in cand)
            {
                // Images inside the grid belong to the slots and are never candidates.
                if (ownRoot != null && im.transform.IsChildOf(ownRoot)) continue;
                Rect r = Local(im.rectTransform);
                if (!r.Contains(hotbar.center) || r.width < hotbar.width * 0.95f || r.height < hotbar.height * 0.95f) continue; // must cover the grid
                // Every image that covers the grid is faded in split mode, not only the chosen
                // one.
                if (!Faded.ContainsKey(im)) Faded[im] = im.color;
                string nm = (im.name + " " + (im.sprite != null ? im.sprite.name : "")).ToLowerInvariant();
                bool soft = nm.Contains("shadow") || nm.Contains("glow") || nm.Contains("blur"); // a soft shadow or glow, drawn a bit larger
                bool hit = im.sprite != null && im.color.a >= 0.5f && im.enabled && im.gameObject.activeInHierarchy && !soft;
                // A qualifying image outscores any other, and the smaller area wins among them.
                // Example: 600×400 scores 1000000 - 240 and 700×500 scores 1000000 - 350, so the
                // first is taken.
                float score = (hit ? 1000000f : 0f) - r.width * r.height * 0.001f; // qualifying ones first, the smaller one breaking ties
                Picks.Add(im.name + " sprite=" + (im.sprite != null ? im.sprite.name : "none") + " a=" + im.color.a.ToString("0.00") + " size=" + r.size.ToString() + (hit ? "" : " (skipped)"));
                if (score > bestScore) { bestScore = score; best = im; bestHit = hit; }
            }
            // If nothing qualified, no style is picked and the pads keep their previous values, 10
            // at first.
            if (!bestHit) best = null;
            foreach (var k in Faded.Keys)
            {
                if (k != best) continue;
                Rect r = Local(k.rectTransform);
                _style = k;
                // The pads are the distances from the grid's edges to the backdrop's edges,
                // clamped to 4..40.
                _padL = hotbar.xMin - r.xMin; _padR = r.xMax - hotbar.xMax; _padT = r.yMax - hotbar.yMax; _padB = hotbar.yMin - r.yMin;
                _padL = Mathf.Clamp(_padL, 4f, 40f); _padR = Mathf.Clamp(_padR, 4f, 40f); _padT = Mathf.Clamp(_padT, 4f, 40f); _padB = Mathf.Clamp(_padB, 4f, 40f);
            }
            if (_style == null) RingHUDPlugin.Log.LogWarning("Backpack panels: the panel background was not found; new panels are drawn plain.");

            // the masks between the grid and the panel
            for (Transform t = ownRoot; t != null && t != _panel; t = t.parent)
            {
                foreach (var m in t.GetComponents<RectMask2D>()) Clips.Add(m);
                foreach (var m in t.GetComponents<Mask>())
                {
                    Clips.Add(m);
                    var g = m.GetComponent<Graphic>();
                    // A mask's own graphic is hidden only when the mask was not showing it.
                    if (g != null && !m.showMaskGraphic) ClipGraphics.Add(g);
                }
            }

            _armorTab = Tab(_fArmor?.GetValue(gui) as Component, out _armorHome);
            _weightTab = Tab(_fWeight?.GetValue(gui) as Component, out _weightHome);
        }

        static RectTransform Tab(Component text, out Vector3 home)
        {
            home = Vector3.zero;
            if (text == null) return null;
            // the tab: the text's parent, unless that is the panel itself
            RectTransform tab = (text.transform.parent != null && text.transform.parent != _panel
                ? text.transform.parent : text.transform) as RectTransform;
            if (tab == null) return null;
            home = tab.localPosition;
            Rect bounds = Local(tab);
            // the tab's board: its own image and the children nearly as large
            var cand = new List<Image>();
            var im0 = tab.GetComponent<Image>();
            if (im0 != null) cand.Add(im0);
            for (int i = 0; i < tab.childCount; i++)
            {
                var ci = tab.GetChild(i).GetComponent<Image>();
                if (ci == null || ci.transform == text.transform) continue;
                Rect r = Local(ci.rectTransform);
                // Child images count as the tab's board when they cover at least 60% of its width
                // and 40% of its height. The text is left out.
                if (r.width >= bounds.width * 0.6f && r.height >= bounds.height * 0.4f) cand.Add(ci);
            }
            foreach (var im in cand)
                if (!Faded.ContainsKey(im)) { Faded[im] = im.color; Picks.Add("tab board " + im.name); }
            return tab;
        }
        static void Shift(float want)
        {
            // want is an absolute offset and only the difference from the recorded _shift is
            // applied, so repeated calls do not add up.
            if (Mathf.Abs(want - _shift) < 0.01f) return;
            float dy = want - _shift;
            // Only the rows after the first move; the hotbar row stays where the game put it.
            for (int i = _width; i < Elems.Count; i++)
            {
                var el = Elems[i];
                if (el == null) continue;
                // in the parent's units, so a scaled parent moves the rows by the panel's distance
                var parent = el.parent;
                // ys converts panel units into the parent's units. Example: panel scale 1 and
                // parent scale 0.5 give ys 2, so 10 panel units become 20 parent units.
                float ys = parent != null && Mathf.Abs(parent.lossyScale.y) > 1e-5f ? _panel.lossyScale.y / parent.lossyScale.y : 1f;
                el.anchoredPosition += new Vector2(0f, -dy * ys);
            }
            _shift = want;
        }

        /// <summary>
        /// Gives out the slot back's recorded original alpha, if one is known.
        /// </summary>
        internal static bool BackAlphaOf(Image im, out float a) { return BackAlpha.TryGetValue(im, out a); }
        /// <summary>
        /// on is true when either hide option is set. A slot counts as filled only while on. A
        /// filled slot, or any slot when empty backs are hidden, gets alpha 0; every other slot
        /// gets its recorded alpha.
        /// </summary>
        static void SlotBacks(bool on)
        {
            if (_fIcon == null) _fIcon = AccessTools.Field(typeof(InventoryElement), "m_icon");
            for (int i = 0; i < Elems.Count; i++)
            {
                var el = Elems[i];
                if (el == null) continue;
                var img = el.GetComponent<Image>();
                if (img == null) continue;
                if (!BackAlpha.TryGetValue(img, out float a0)) { a0 = img.color.a; BackAlpha[img] = a0; }
                bool filled = false;
                if (on && _fIcon != null)
                {
                    var ie = el.GetComponent<InventoryElement>();
                    if (ie != null && _fIcon.GetValue(ie) is Image ic)
                        filled = ic.enabled && ic.gameObject.activeInHierarchy && ic.sprite != null;
                }
                float alpha = filled || on && RingHUDPlugin.InventoryHideEmptyBacks.Value ? 0f : a0;
                // SlotBorder gets the hide-empty option and whether the slot is empty.
                SlotBorder.Show(el, RingHUDPlugin.InventoryHideEmptyBacks.Value, !filled);
                Color bc = img.color;
                if (Mathf.Abs(bc.a - alpha) > 0.001f) { bc.a = alpha; img.color = bc; }
            }
            // Past 400 entries, keys whose images were destroyed (Unity null) are removed.
            if (BackAlpha.Count > 400) // drop the destroyed ones
            {
                var gone = new List<Image>();
                foreach (var im in BackAlpha.Keys) if (im == null) gone.Add(im);
                foreach (var im in gone) BackAlpha.Remove(im);
            }
        }

        internal static void TintNow(InventoryGrid grid)
        {
            // Acts only on the current window's player grid and only while durability colours are
            // on.
            if (_gui == null || grid != _gui.m_playerGrid || !RingHUDPlugin.DurabilityColors.Value) return;
            if (_fDurability == null) _fDurability = AccessTools.Field(typeof(InventoryElement), "m_durability");
            for (int i = 0; i < Elems.Count; i++)
            {
                var el = Elems[i];
                if (el == null) continue;
                var ie = el.GetComponent<InventoryElement>();
                if (ie == null) continue;
                GameObject du = Go(_fDurability?.GetValue(ie));
                if (du != null) DurColour(du, i);
            }
        }

        // the durability bar's fill tinted by the item's remaining durability
        static void DurColour(GameObject du, int index)
        {
            if (!RingHUDPlugin.DurabilityColors.Value || !du.activeInHierarchy) return;
            var p = Player.m_localPlayer;
            if (p == null || _width <= 0) return;
            // The Elems index is turned into grid coordinates. Example: width 8 and index 10 give
            // column 2, row 1.
            ItemDrop.ItemData item = p.GetInventory().GetItemAt(index % _width, index / _width);
            if (item == null || item.m_shared == null || !item.m_shared.m_useDurability) return;
            int id = du.GetInstanceID();
            // The fill graphics are cached per bar instance: all child graphics, or the bar's own
            // graphic when it has no children.
            if (!DurFills.TryGetValue(id, out Graphic[] fills))
            {
                var list = new List<Graphic>();
                foreach (var g in du.GetComponentsInChildren<Graphic>(true))
                    if (g.transform != du.transform) list.Add(g);
                if (list.Count == 0)
                {
                    var own = du.GetComponent<Graphic>();
                    if (own != null) list.Add(own);
                }
                fills = list.ToArray();
                DurFills[id] = fills;
            }
            Color colour = HotbarScaler.DurabilityColor(item.GetDurabilityPercentage());
            foreach (var g in fills)
                if (g != null && g.color != colour) g.color = colour;
        }

        static GameObject Go(object o) { return o is GameObject g ? g : o is Component c ? c.gameObject : null; }

        static void SlotDress()
        {
            if (_fEquiped == null) _fEquiped = AccessTools.Field(typeof(InventoryElement), "m_equiped");
            if (_fDurability == null) _fDurability = AccessTools.Field(typeof(InventoryElement), "m_durability");
            bool puss = RingHUDPlugin.InventorySquareSlots.Value;
            float durH = RingHUDPlugin.InventoryDurabilityHeight.Value;
            Color selCol = RingHUDPlugin.SelectedColor.Value;
            Sprite olive = Skin.Load("hotbar_equipped", default);
            for (int i = 0; i < Elems.Count; i++)
            {
                var el = Elems[i];
                if (el == null) continue;
                var ie = el.GetComponent<InventoryElement>();
                if (ie == null) continue;
                int id = el.GetInstanceID();
                // Dressed.Add is true the first time a slot's instance id is seen, and the
                // one-time changes below depend on it.
                bool first = Dressed.Add(id);
                if (first) foreach (string f in new[] { "m_selected", "m_queued", "m_dropFocus" })
                    { GameObject g0 = Go(AccessTools.Field(typeof(InventoryElement), f)?.GetValue(ie)); if (g0 != null) HotbarScaler.StripEffects(g0); }
                // With square slots on, the back's sprite is removed once so it draws as a plain
                // rect.
                if (puss && first && el.GetComponent<Image>() is Image bimg && bimg.sprite != null) { bimg.sprite = null; bimg.type = Image.Type.Simple; }
                GameObject oGo = Go(_fEquiped?.GetValue(ie));
                if (puss && oGo != null)
                {
                    int oid = oGo.GetInstanceID();
                    // the equipped frame: the skin's art, the selected colour, no mesh effects
                    if (!EqGraphics.TryGetValue(oid, out Graphic[] eqg))
                    {
                        eqg = oGo.GetComponentsInChildren<Graphic>(true);
                        foreach (var g0 in eqg)
                            if (g0 is Image im) { if (olive != null) { im.sprite = olive; im.type = Image.Type.Simple; } }
                        foreach (var e in oGo.GetComponentsInChildren<BaseMeshEffect>(true))
                            e.enabled = false;
                        EqGraphics[oid] = eqg;
                    }
                    for (int k = 0; k < eqg.Length; k++)
                        if (eqg[k] != null && eqg[k].color != selCol) eqg[k].color = selCol;
                    bool lit;
                    if (!oGo.activeInHierarchy) lit = false;
                    else { var iem = _fEquiped.GetValue(ie) as Behaviour; lit = iem == null || iem.enabled; }
                    HotbarScaler.Outline(oGo, oid, lit);
                }
                Amount(ie, el, id);
                GameObject dGo = Go(_fDurability?.GetValue(ie));
                if (dGo != null) DurColour(dGo, i);
                if (_fQuality == null) _fQuality = AccessTools.Field(typeof(InventoryElement), "m_quality");
                QualityStars.Apply(_fQuality?.GetValue(ie) as Graphic, RingHUDPlugin.QualityStars.Value);
                if (dGo != null) // the durability bar hugs the slot's bottom edge, scaled in height
                {
                    if (!(dGo.transform is RectTransform or2)) continue;
                    // On first sight the bar is anchored and pivoted at the slot's bottom centre,
                    // keeping its size. After that it sits at the bottom edge and only its height
                    // is scaled, by 0.1..2.
                    if (first) { var sz = or2.rect.size; or2.anchorMin = or2.anchorMax = new Vector2(0.5f, 0f); or2.pivot = new Vector2(0.5f, 0f); or2.sizeDelta = sz; }
                    Tx.Anchored(or2, Vector2.zero);
                    Tx.Scale(or2, new Vector3(1f, Mathf.Clamp(durH, 0.1f, 2f), 1f));
                }
            }
            // Past 2000 ids the set is cleared, so the one-time changes run again for every slot.
            if (Dressed.Count > 2000) Dressed.Clear();
        }

        // the stack count: the game's own text restyled, or a drawn number in the slot's bottom-right corner
        static void Amount(InventoryElement ie, RectTransform el, int id)
        {
            if (_fAmount == null) _fAmount = AccessTools.Field(typeof(InventoryElement), "m_amount");
            var text = _fAmount?.GetValue(ie) as Graphic;
            if (text == null) return;
            float size = RingHUDPlugin.InventoryAmountSize.Value;
            Amounts.TryGetValue(id, out DigitText dt);
            // A size of 0.01 or less turns the restyling off and shows the stock text.
            if (size <= 0.01f)
            {
                Tx.Enabled(text, true);
                if (dt != null) Tx.Enabled(dt, false);
                return;
            }
            // The game-font option keeps the stock text, restyled, and hides the drawn copy.
            if (RingHUDPlugin.InventoryAmountGameFont.Value)
            {
                if (dt != null) Tx.Enabled(dt, false);
                if (text.canvasRenderer.GetAlpha() < 1f) text.canvasRenderer.SetAlpha(1f);
                GameAmount(text, size);
                return;
            }
            if (_textProp == null) _textProp = AccessTools.Property(text.GetType(), "text");
            // The value is read before the stock text is hidden. An inactive or disabled stock
            // text gives an empty value, which hides the drawn copy.
            string v = text.enabled && text.gameObject.activeInHierarchy ? (_textProp?.GetValue(text, null) as string ?? "").Trim() : "";
            if (text.canvasRenderer.GetAlpha() > 0f) text.canvasRenderer.SetAlpha(0f);
            if (dt == null)
            {
                dt = DigitText.Create("VikingAmount", el);
                var rt = dt.rectTransform; rt.anchorMin = rt.anchorMax = el.pivot; rt.pivot = new Vector2(0.5f, 0.5f);
                Amounts[id] = dt;
            }
            Tx.Enabled(dt, v.Length > 0);
            if (v.Length == 0) return;
            Tx.Last(dt.transform);
            dt.SetText(v.Replace(" ", ""), size, RingHUDPlugin.Font.Value);
            Rect r = el.rect;
            // The number is right-aligned 4 units inside the right edge and sits 5 units above the
            // bottom. Example: a 64-unit cell centred on its pivot, text width 14 and size 16 give
            // (32 - 4 - 7, -32 + 5 + 8) = (21, -19).
            Tx.Anchored(dt.rectTransform, new Vector2(r.xMax - 4f - dt.TextWidth * 0.5f, r.yMin + 5f + size * 0.5f));
            dt.Shadow = 1.5f;
            Color nc = RingHUDPlugin.NumberColor.Value;
            if (dt.color != nc) dt.color = nc;
        }

        static void GameAmount(Graphic g, float size)
        {
            RectTransform rt = g.rectTransform;
            var lo = new Vector2(4f, 5f);
            var hi = new Vector2(-4f, -2f);
            // The stock text is stretched over the slot with insets of 4 left, 5 bottom, 4 right
            // and 2 top. These and the colour are applied on every pass.
            if (rt.anchorMin != Vector2.zero || rt.anchorMax != Vector2.one) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; }
            if (rt.offsetMin != lo) rt.offsetMin = lo;
            if (rt.offsetMax != hi) rt.offsetMax = hi;
            Color nc = RingHUDPlugin.NumberColor.Value;
            if (g.color != nc) g.color = nc;
            int id = g.GetInstanceID();
            // Font settings are applied once per text instance. AmountStyled is never cleared.
            if (AmountStyled.Contains(id)) return;
            AmountStyled.Add(id);
            Type t = g.GetType();
            // The properties are looked up once, on the first text's type, and reused for all
            // later texts.
            if (_amSize == null)
            {
                _amSize = AccessTools.Property(t, "fontSize");
                _amAlign = AccessTools.Property(t, "alignment");
                _amAuto = AccessTools.Property(t, "enableAutoSizing");
                _amMargin = AccessTools.Property(t, "margin");
            }
            try
            {
                _amAuto?.SetValue(g, false, null);
                _amSize?.SetValue(g, size, null);
                if (_amAlign != null && _amAlign.PropertyType.IsEnum)
                    _amAlign.SetValue(g, Enum.Parse(_amAlign.PropertyType, "BottomRight"), null);
                if (_amMargin != null && _amMargin.PropertyType == typeof(Vector4))
                    _amMargin.SetValue(g, Vector4.zero, null);
            }
            catch (Exception e) { RingHUDPlugin.Log.LogWarning("Stack count text: " + e.Message); }
        }

        // the hotbar's key numbers: drawn over the game's "binding" text, or the game's own
        static void Numbers1to8(bool on)
        {
            // Only the first _width slots, the hotbar row, get numbers. The label is i + 1, so a
            // width of 8 gives 1..8.
            for (int i = 0; i < _width && i < Elems.Count; i++)
            {
                var el = Elems[i];
                if (el == null) continue;
                Transform binding = el.Find("binding");
                Graphic bg = binding != null ? binding.GetComponent<Graphic>() : null;
                if (bg != null)
                {
                    if (!Bindings.Contains(bg)) Bindings.Add(bg);
                    // The game's binding text is hidden while the drawn numbers are on.
                    Tx.Enabled(bg, !on);
                }
                int id = el.GetInstanceID();
                Numbers.TryGetValue(id, out DigitText num);
                if (!on)
                {
                    if (num != null) Tx.Enabled(num, false);
                    continue;
                }
                if (num == null)
                {
                    num = DigitText.Create("VikingNumber", el);
                    var rt = num.rectTransform; rt.anchorMin = rt.anchorMax = el.pivot; rt.pivot = new Vector2(0.5f, 0.5f);
                    Numbers[id] = num;
                }
                Tx.Enabled(num, true);
                Tx.Last(num.transform);
                Vector2 at;
                // The number sits at the binding text's centre, or 10 units in from the top-left
                // corner when there is none.
                if (binding is RectTransform br) at = el.InverseTransformPoint(br.TransformPoint(br.rect.center));
                else { Rect r = el.rect; at = new Vector2(r.xMin + 10f, r.yMax - 10f); }
                Tx.Anchored(num.rectTransform, at);
                num.SetText((i + 1).ToString(), RingHUDPlugin.InventoryNumberSize.Value, RingHUDPlugin.Font.Value);
                num.Shadow = 1.5f;
                Color nc = RingHUDPlugin.NumberColor.Value;
                if (num.color != nc) num.color = nc;
            }
        }

        // the screen's left edge in the panel's units
        static float ScreenLeft()
        {
            // Returns 0 when no canvas is found.
            var canvas = _panel.GetComponentInParent<Canvas>();
            var root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (root == null) return 0f;
            root.GetWorldCorners(C);
            return _panel.InverseTransformPoint(C[0]).x;
        }

        // moves the panel's contents sideways so minX..maxX sits in the screen's middle, clear of the crafting panel
        static void Centre(InventoryGui gui, float minX, float maxX)
        {
            if (_cont == null) _cont = AccessTools.Field(typeof(InventoryGui), "m_container")?.GetValue(gui) as RectTransform;
            float want = 0f;
            if (!float.IsNaN(minX))
            {
                var canvas = _panel.GetComponentInParent<Canvas>();
                var root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
                if (root == null) return;
                root.GetWorldCorners(C);
                float left = _panel.InverseTransformPoint(C[0]).x, right = _panel.InverseTransformPoint(C[2]).x;
                // move brings the span's middle to the screen's middle. Example: screen -960..960
                // and span -400..500 give move -50. With crafting starting at 420, 420 - 16 - 500
                // = -96 wins. The floor, -952 + 400 = -552, does not apply, so move is -96.
                float move = (left + right) * 0.5f - (minX + maxX) * 0.5f;
                var crafting = AccessTools.Field(typeof(InventoryGui), "m_crafting")?.GetValue(gui) as RectTransform;
                if (crafting != null)
                {
                    crafting.GetWorldCorners(C);
                    float craftL = _panel.InverseTransformPoint(C[0]).x;
                    // The crafting limit applies only when the crafting panel starts to the right
                    // of the span.
                    if (craftL > maxX) move = Mathf.Min(move, craftL - 16f - maxX);
                }
                move = Mathf.Max(move, left + 8f - minX);
                // The measurements already include the current shift, so the new target is the
                // current shift plus the remaining move.
                want = _hShift + move;
            }
            // Changes under 1 unit are ignored. NaN gives a target of 0, which undoes the
            // centring.
            if (Mathf.Abs(want - _hShift) < 1f) return;
            // During the first 0.6 s after opening, an existing shift is kept, not recentred.
            if (!float.IsNaN(minX) && Time.unscaledTime - _openedAt < 0.6f && _hShift != 0f) return;
            _hShift = want;
            ShiftKids(_panel);
        }

        // moves the panel's contents down so wantTop stays on screen
        static void MakeRoomAbove(InventoryGui gui, float wantTop)
        {
            if (_cont == null) _cont = AccessTools.Field(typeof(InventoryGui), "m_container")?.GetValue(gui) as RectTransform;
            float want = 0f;
            if (!float.IsNegativeInfinity(wantTop))
            {
                var canvas = _panel.GetComponentInParent<Canvas>();
                var root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
                if (root == null) return;
                root.GetWorldCorners(C);
                float screenTop = _panel.InverseTransformPoint(C[1]).y;
                // Example: screen top 540, wantTop 560 and no shift give 28. On the next pass
                // wantTop is 532, so 28 + (540 - 540) = 28 holds steady. The result never goes
                // below 0.
                want = Mathf.Max(0f, _roomShift + (wantTop + 8f - screenTop));
            }
            if (Mathf.Abs(want - _roomShift) < 1f) return;
            // As in Centre, an existing push is not changed in the first 0.6 s after opening,
            // except to remove it.
            if (_roomShift > 0f && !float.IsNegativeInfinity(wantTop) && Time.unscaledTime - _openedAt < 0.6f) return;
            _roomShift = want;
            ShiftKids(_panel);
        }

        static void ShiftKids(Transform parent)
        {
            // The horizontal and vertical shifts are combined into one target offset.
            var want = new Vector2(_hShift, -_roomShift);
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform ch = parent.GetChild(i);
                // RH_ children are skipped because they are placed from the slot bounds, which
                // already include the shift.
                if (ch.name.StartsWith("RH_")) continue;
                // Shifted records the offset applied so far to each child. Only the difference is
                // added, so a child that appears later gets the full offset.
                Shifted.TryGetValue(ch, out Vector2 done);
                Vector2 d = want - done;
                if (d.sqrMagnitude < 0.0001f) continue;
                ch.localPosition += new Vector3(d.x, d.y, 0f);
                Shifted[ch] = want;
            }
        }

        // puts the game's own layout back
        static void Restore()
        {
            if (_panel == null) return;
            // The shifts are undone before the colours, so positions return to the game's own
            // first.
            MakeRoomAbove(_gui, float.NegativeInfinity);
            Centre(_gui, float.NaN, float.NaN);
            Shift(0f);
            foreach (var pair in Faded)
                if (pair.Key != null && pair.Key.color != pair.Value) pair.Key.color = pair.Value;
            for (int i = 0; i < Clips.Count; i++)
                if (Clips[i] != null) Tx.Enabled(Clips[i], true);
            for (int i = 0; i < ClipGraphics.Count; i++)
                if (ClipGraphics[i] != null) Tx.Enabled(ClipGraphics[i], true);
            if (_armorTab != null)
            {
                // The tab is reactivated directly and sent back to the position recorded in Tab.
                _armorTab.gameObject.SetActive(true);
                _armorTab.localPosition = _armorHome;
            }
            if (_weightTab != null) _weightTab.gameObject.SetActive(true);
            if (_armorDisc != null) Tx.Active(_armorDisc.Root.gameObject, false);
            if (_weightDisc != null) Tx.Active(_weightDisc.Root.gameObject, false);
            if (_weightTab != null) _weightTab.localPosition = _weightHome;
            if (_top != null) Tx.Active(_top.gameObject, false);
            if (_bottom != null) Tx.Active(_bottom.gameObject, false);
            if (_stats != null) Tx.Active(_stats.gameObject, false);
            CharSheet.Hide();
            EquipSlots.Hide();
            CharViewer.Hide();
        }

        // the crafting panel's largest plain backdrop, found once per window
        static Image GameWood(InventoryGui gui)
        {
            // The search runs once per window; Reset clears _woodLooked.
            if (_woodLooked) return _gameWood;
            _woodLooked = true;
            var crafting = AccessTools.Field(typeof(InventoryGui), "m_crafting")?.GetValue(gui) as RectTransform;
            if (crafting == null)
            {
                RingHUDPlugin.Log.LogWarning("Backpack panels: the crafting panel was not found; using the mod's own wood.");
                return null;
            }
            float best = 0f;
            foreach (var im in crafting.GetComponentsInChildren<Image>(true))
            {
                if (im.sprite == null || im.color.a < 0.5f) continue;
                Color.RGBToHSV(im.color, out _, out float sat, out _);
                // Strongly coloured images and any image inside a button or toggle are not
                // backdrops.
                if (sat > 0.25f || im.GetComponentInParent<Button>() != null || im.GetComponentInParent<Toggle>() != null) continue;
                string nm = (im.name + " " + im.sprite.name).ToLowerInvariant();
                if (nm.Contains("shadow") || nm.Contains("glow") || nm.Contains("blur") || nm.Contains("icon")) continue;
                Rect r = im.rectTransform.rect;
                // The area is in world units, so images under different scales compare fairly. A
                // "wood" name multiplies it by 1.5.
                float area = Mathf.Abs(r.width * r.height * im.rectTransform.lossyScale.x * im.rectTransform.lossyScale.y);
                if (nm.Contains("wood")) area *= 1.5f;
                Picks.Add("game wood candidate: " + im.name + " sprite=" + im.sprite.name + " type=" + im.type.ToString() + " area=" + area.ToString("0"));
                if (area > best) { best = area; _gameWood = im; }
            }
            if (_gameWood != null) Picks.Add("game wood used: " + _gameWood.name + " (" + _gameWood.sprite.name + ")");
            return _gameWood;
        }

        internal static Material WoodMaterialFor(InventoryGui gui)
        {
            if (gui == null) return null;
            Image wood = GameWood(gui);
            return wood != null ? wood.material : null;
        }

        internal static Material WoodMaterial
        {
            get
            {
                if (_gui == null || GameWood(_gui) == null) return null;
                // GameWood is cached after the first call, so the second call only returns the
                // stored image.
                return GameWood(_gui).material;
            }
        }

        // every image in the window drawn with the game's wood is shaded, at most once a second
        static void ShadeWood(InventoryGui gui)
        {
            // At most one pass per second of unscaled time.
            if (Time.unscaledTime < _woodShadeAt) return;
            _woodShadeAt = Time.unscaledTime + 1f;
            Image wood = GameWood(gui);
            if (wood == null || wood.sprite == null) return;
            float shade = Mathf.Clamp(RingHUDPlugin.WoodShade.Value, 0.3f, 1.2f);
            foreach (var im in gui.GetComponentsInChildren<Image>(true))
            {
                if (im.sprite != wood.sprite || im.name.StartsWith("RH_")) continue;
                // The colour first seen is kept in WoodHome as the base, so the shade never
                // compounds. Example: shade 0.8 on (1, 0.9, 0.8) gives (0.8, 0.72, 0.64), with
                // alpha unchanged.
                if (!WoodHome.TryGetValue(im, out Color home)) { home = im.color; WoodHome[im] = home; }
                var c = new Color(home.r * shade, home.g * shade, home.b * shade, home.a);
                if (im.color != c) im.color = c;
            }
        }

        // a panel's look: the game's wood, else the skin's panel art, else a plain dark fill
        static void Dress(Image img)
        {
            Image wood = RingHUDPlugin.InventoryGameWood.Value && _gui != null ? GameWood(_gui) : null;
            if (wood != null)
            {
                // The sprite, type, material and pixels-per-unit are copied only when the sprite
                // differs, so an already dressed panel is not reset each time.
                if (img.sprite != wood.sprite)
                {
                    img.sprite = wood.sprite;
                    img.type = wood.type;
                    img.material = wood.material;
                    img.pixelsPerUnitMultiplier = wood.pixelsPerUnitMultiplier;
                }
                // The wood's base colour from WoodHome is used, so the shade is applied to the
                // original colour and not to an already shaded one. The panel is always opaque.
                Color home = WoodHome.TryGetValue(wood, out Color h) ? h : wood.color;
                float shade = Mathf.Clamp(RingHUDPlugin.WoodShade.Value, 0.3f, 1.2f);
                var c = new Color(home.r * shade, home.g * shade, home.b * shade, 1f);
                if (img.color != c) img.color = c;
                return;
            }
            Sprite art = Skin.Load("backpack_panel", PanelBorder);
            if (art != null)
            {
                if (img.sprite != art)
                {
                    img.sprite = art;
                    // Sliced with a pixels-per-unit multiplier of 2, so the skin's border draws at
                    // half its pixel size.
                    img.type = Image.Type.Sliced;
                    img.pixelsPerUnitMultiplier = 2f;
                    img.material = null;
                    img.color = Color.white;
                }
                return;
            }
            // The dark fill is set only when the image still has a sprite or is faint, so it is
            // not reassigned on every pass.
            if (img.sprite != null || img.color.a < 0.5f)
            {
                img.sprite = null;
                img.color = new Color(0.16f, 0.11f, 0.07f, 0.92f);
            }
        }

        static Image Panel(Image img, string name, Rect r)
        {
            if (img == null)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(_panel, false);
                // Made the first sibling only when created, so the panel draws behind the game's
                // own children.
                go.transform.SetAsFirstSibling();
                img = go.AddComponent<Image>();
                img.raycastTarget = true;
            }
            Dress(img);
            Tx.Active(img.gameObject, true);
            RectTransform rt = img.rectTransform;
            // Anchors and pivot at the panel's pivot make r, given in panel-local units, land at
            // its own centre and size.
            Tx.Anchors(rt, _panel.pivot, _panel.pivot, new Vector2(0.5f, 0.5f));
            Tx.Anchored(rt, r.center);
            Tx.Size(rt, r.size);
            return img;
        }

        static void MoveCenter(RectTransform t, Vector2 panelPoint)
        {
            Vector3 from = t.TransformPoint(t.rect.center);
            Vector3 d = _panel.TransformPoint(panelPoint) - from;
            // The depth is left unchanged; only the x/y difference between the centres is applied.
            d.z = 0f;
            if (d.sqrMagnitude > 0.0001f) t.position += d;
        }

        static Vector2 LocalSize(RectTransform t) { return Local(t).size; }

        // t's bounds in the player panel's units
        static Rect Local(RectTransform t)
        {
            t.GetWorldCorners(C);
            Vector3 a = _panel.InverseTransformPoint(C[0]);
            Vector3 b = _panel.InverseTransformPoint(C[2]);
            // Only the bottom-left and top-right corners are used. min/max keep the size positive
            // under a negative scale.
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        // the bounds of slots from..to-1, in the player panel's units
        static Rect Bounds(int from, int to)
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            // Example: width 8 with from 8 and to 16 gives the second row. A range past the list's
            // end is cut short.
            for (int i = from; i < to && i < Elems.Count; i++)
            {
                if (Elems[i] == null) continue;
                Rect r = Local(Elems[i]);
                x0 = Mathf.Min(x0, r.xMin); y0 = Mathf.Min(y0, r.yMin);
                x1 = Mathf.Max(x1, r.xMax); y1 = Mathf.Max(y1, r.yMax);
            }
            // An empty or all-null range gives a zero rect at the origin.
            return x0 > x1 ? new Rect(0f, 0f, 0f, 0f) : Rect.MinMaxRect(x0, y0, x1, y1);
        }

        static void Dump(InventoryGui gui)
        {
            var sb = new StringBuilder("VeldeVel backpack panel layout (LogPanelTree):\n");
            sb.Append("  grid width ").Append(_width).Append(", slots ").Append(Elems.Count)
              .Append(", row gap at start ").Append(_gap0.ToString("0.0"))
              .Append(", pads L/R/T/B ").Append(_padL.ToString("0")).Append('/').Append(_padR.ToString("0")).Append('/')
              .Append(_padT.ToString("0")).Append('/').Append(_padB.ToString("0")).Append('\n');
            foreach (string p in Picks) sb.Append("  background candidate: ").Append(p).Append('\n');
            sb.Append("  background copied: ")
              .Append(_style != null ? _style.name + " (" + (_style.sprite != null ? _style.sprite.name : "no sprite") + ")" : "none")
              .Append(", faded: ").Append(Faded.Count).Append('\n');
            sb.Append("  masks over the grid switched off: ").Append(Clips.Count).Append('\n');
            sb.Append("  armour tab: ").Append(_armorTab != null ? _armorTab.name : "none")
              .Append(", weight tab: ").Append(_weightTab != null ? _weightTab.name : "none").Append('\n');
            Walk(sb, _panel, 0, gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null);
            var container = AccessTools.Field(typeof(InventoryGui), "m_container")?.GetValue(gui) as RectTransform;
            if (container != null)
                sb.Append("  container panel (chest) in player-panel units: ").Append(Local(container)).Append('\n');
            RingHUDPlugin.Log.LogInfo(sb.ToString());
        }

        // the hierarchy below t, four levels deep; of the grid only its first slot
        static void Walk(StringBuilder sb, Transform t, int depth, Transform gridRoot)
        {
            // Depths 0 to 4 are written, and deeper children are cut off.
            if (depth > 4) return;
            sb.Append(' ', 2 + depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)");
            if (t is RectTransform rt) sb.Append(' ').Append(Local(rt).ToString());
            foreach (var comp in t.GetComponents<Component>())
                if (comp != null && !(comp is Transform)) sb.Append(" [").Append(comp.GetType().Name).Append(']');
            sb.Append('\n');
            // Of the grid root only the first slot is written; the rest are counted on one line.
            int shown = t == gridRoot ? Mathf.Min(1, t.childCount) : t.childCount;
            for (int i = 0; i < shown; i++) Walk(sb, t.GetChild(i), depth + 1, gridRoot);
            if (t == gridRoot && t.childCount > 1)
                sb.Append(' ', 4 + depth * 2).Append("... ").Append(t.childCount - 1).Append(" more slots\n");
        }

        /// <summary>
        /// One stat disc. Weight picks the weight shape over the shield, and Art records whether
        /// the skin supplied the fill sprite.
        /// </summary>
        class Disc
        {
            public RectTransform Root;
            public Image Fill;
            public Image Rim;
            public Image Icon;
            public Component[] Num;
            public bool Weight;
            public bool Art;
        }

        // the drawn stat badges: a shield for armour, a weight for weight; filled or as a rim
        static class Badge
        {
            internal static float Aspect(bool weight) { return weight ? 1f : 0.85f; }

            /// <summary>
            /// Tests a point in shape units: y runs from -1 to 1 and x from -aspect to aspect. The
            /// shield has a top edge at 0.92 whose corners slope down past |x| 0.66, straight sides
            /// at |x| 0.8 down to y 0.05, and below that it narrows to a point near y -0.98.
            /// </summary>
            static bool Inside(bool weight, float x, float y)
            {
                if (!weight)
                {
                    if (y > 0.92f - Mathf.Max(0f, Mathf.Abs(x) - 0.66f) * 0.8f) return false;
                    if (y >= 0.05f) return Mathf.Abs(x) <= 0.8f;
                    float t = Mathf.Clamp01((0.05f - y) / 1.03f);
                    return y >= -0.98f && Mathf.Abs(x) <= 0.8f * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Pow(t, 1.6f)), 0.9f);
                }
                // The weight's body is a trapezoid from y -0.94 to 0.32, with a half-width of 1 at
                // the bottom and 0.7 at the top.
                if (y >= -0.94f && y <= 0.32f)
                {
                    float t = (y + 0.94f) / 1.26f;
                    if (Mathf.Abs(x) <= 1f - 0.3f * t) return true;
                }
                // The handle is a ring centred at (0, 0.62) with radii 0.15 to 0.32, kept only
                // above y 0.2.
                float ring = Mathf.Sqrt(x * x + (y - 0.62f) * (y - 0.62f));
                return y > 0.2f && ring <= 0.32f && ring >= 0.15f;
            }

            internal static Sprite Get(bool weight, bool rim)
            {
                // Four sprites are cached, one for each pair of weight/shield and fill/rim.
                int key = (weight ? 2 : 0) + (rim ? 1 : 0);
                if (_s[key] != null) return _s[key];
                float aspect = Aspect(weight);
                // The sprite is 128 pixels high and 128 × aspect wide; the shield rounds to 109.
                int w = Mathf.RoundToInt(128f * aspect);
                var tex = new Texture2D(w, 128, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                var px = new Color32[w * 128];
                var around = new Vector2[16];
                for (int i = 0; i < 16; i++)
                {
                    float ang = i / 16f * Mathf.PI * 2f;
                    // Sixteen probes on a circle of radius 0.05 in shape units. A sample is deep
                    // only when every probe is inside too, so the rim is about 0.05 thick.
                    around[i] = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.05f;
                }
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        // 4x4 samples per pixel; the rim is what lies inside but not deep inside
                        float cover = 0f, inner = 0f;
                        for (int sy = 0; sy < 4; sy++)
                        {
                            for (int sx = 0; sx < 4; sx++)
                            {
                                // Each pixel takes 4×4 samples across a 512-wide grid mapped to
                                // -aspect..aspect and -1..1. The 1.04 factor leaves a small margin
                                // at the texture's edges.
                                float u = ((x * 4 + sx + 0.5f) / 512f * 2f - aspect) * 1.04f;
                                float v = ((y * 4 + sy + 0.5f) / 512f * 2f - 1f) * 1.04f;
                                if (!Inside(weight, u, v)) continue;
                                cover++;
                                if (rim)
                                {
                                    bool deep = true;
                                    for (int k = 0; k < 16 && deep; k++)
                                        deep = Inside(weight, u + around[k].x, v + around[k].y);
                                    if (deep) inner++;
                                }
                            }
                        }
                        cover /= 16f;
                        inner /= 16f;
                        float lift = y / 127f;
                        // The grey rises from 0.72 (0.78 for the rim) at the bottom row to 1 at
                        // the top. Alpha is the covered fraction, or the covered-but-not-deep
                        // fraction for the rim.
                        float shade = rim ? Mathf.Lerp(0.78f, 1f, lift) : Mathf.Lerp(0.72f, 1f, lift);
                        float alpha = rim ? Mathf.Clamp01(cover - inner) : cover;
                        byte grey = (byte)(shade * 255f);
                        px[y * w + x] = new Color32(grey, grey, grey, (byte)(alpha * 255f));
                    }
                }
                tex.SetPixels32(px);
                tex.Apply();
                // Pivot at the centre, 100 pixels per unit.
                _s[key] = Sprite.Create(tex, new Rect(0f, 0f, w, 128f), new Vector2(0.5f, 0.5f), 100f);
                return _s[key];
            }

            static readonly Sprite[] _s = new Sprite[4];
        }

        static FieldInfo _fPlayer;
        static FieldInfo _fArmor;
        static FieldInfo _fWeight;
        static FieldInfo _fWidth;
        static FieldInfo _fElements;
        static FieldInfo _fGo;
        static bool _bound;
        static InventoryGui _gui;
        static RectTransform _panel;
        static Image _style;
        static bool _looked;
        static bool _logged;
        static Image _top;
        static Image _bottom;
        static Image _stats;
        /// <summary>
        /// Together with _count, this is Collect's marker for an unchanged slot list. _count starts
        /// at -1 so the first call always rebuilds.
        /// </summary>
        static object _firstElem;
        static int _width;
        /// <summary>
        /// The downward offset Shift has applied to the backpack rows, in panel units.
        /// </summary>
        static float _shift;
        /// <summary>
        /// The game's own gap between the first two rows, measured when the slot list is rebuilt.
        /// </summary>
        static float _gap0;
        static RectTransform _armorTab;
        static RectTransform _weightTab;
        static Vector3 _armorHome;
        static Vector3 _weightHome;
        static float _nextRun;
        static bool _wasOpen;
        static Image _contPanel;
        static bool _contErr;
        static bool _contLogged;
        static bool _contScaled;
        /// <summary>
        /// _contScale0 is the chest's scale before any rescale. _contMoved is the sum of the local
        /// offsets applied to its children.
        /// </summary>
        static Vector3 _contScale0, _contMoved;
        static DigitText _armorText;
        static DigitText _weightText;
        static PropertyInfo _statProp;
        static Disc _armorDisc;
        static Disc _weightDisc;
        static FieldInfo _fIcon;
        static FieldInfo _fEquiped;
        static FieldInfo _fDurability;
        static FieldInfo _fQuality;
        static FieldInfo _fAmount;
        static PropertyInfo _textProp;
        static PropertyInfo _amSize;
        static PropertyInfo _amAlign;
        static PropertyInfo _amAuto;
        static PropertyInfo _amMargin;
        /// <summary>
        /// How far ShiftKids has pushed the panel contents down for the panel above the hotbar.
        /// </summary>
        static float _roomShift;
        static RectTransform _cont;
        /// <summary>
        /// How far ShiftKids has moved the panel contents sideways for the centring.
        /// </summary>
        static float _hShift;
        static Image _gameWood;
        static bool _woodLooked;
        static readonly Dictionary<UnityEngine.UI.Image, Color> Faded = new Dictionary<UnityEngine.UI.Image, Color>(); // the game's backdrops, with their own colours
        static float _padL = 10f, _padR = 10f, _padT = 10f, _padB = 10f;
        static int _count = -1;
        static readonly List<RectTransform> Elems = new List<RectTransform>();
        static readonly Dictionary<int, DigitText> Numbers = new Dictionary<int, DigitText>();
        static readonly List<Graphic> Bindings = new List<Graphic>();
        /// <summary>
        /// A shared corner buffer for GetWorldCorners. Each use reads it before the next call
        /// overwrites it.
        /// </summary>
        static readonly Vector3[] C = new Vector3[4];
        /// <summary>
        /// Descriptions of the backdrop and wood candidates, written only by Dump and never
        /// cleared.
        /// </summary>
        static readonly List<string> Picks = new List<string>();
        static readonly List<Behaviour> Clips = new List<Behaviour>();
        static readonly List<Graphic> ClipGraphics = new List<Graphic>();
        /// <summary>
        /// Chest images faded by DressContainer, each with the alpha it had before.
        /// </summary>
        static readonly Dictionary<UnityEngine.UI.Image, float> ContFaded = new Dictionary<UnityEngine.UI.Image, float>();
        static float _openedAt = -10f;
        static readonly Dictionary<UnityEngine.UI.Image, float> BackAlpha = new Dictionary<UnityEngine.UI.Image, float>(); // each slot backdrop's own alpha
        static readonly Dictionary<int, Graphic[]> DurFills = new Dictionary<int, Graphic[]>();
        /// <summary>
        /// Instance ids of the slots that have had their one-time changes in SlotDress.
        /// </summary>
        static readonly HashSet<int> Dressed = new HashSet<int>();
        static readonly Dictionary<int, Graphic[]> EqGraphics = new Dictionary<int, Graphic[]>();
        static readonly Dictionary<int, DigitText> Amounts = new Dictionary<int, DigitText>();
        static readonly HashSet<int> AmountStyled = new HashSet<int>();
        /// <summary>
        /// The offset ShiftKids last applied to each child of the panel.
        /// </summary>
        static readonly Dictionary<Transform, Vector2> Shifted = new Dictionary<Transform, Vector2>();
        /// <summary>
        /// Border sizes passed to Skin.Load for the sliced panel art.
        /// </summary>
        static readonly Vector4 PanelBorder = new Vector4(28f, 28f, 28f, 28f);
        /// <summary>
        /// Original colours of the images using the game's wood, kept so the shade is applied to
        /// the base colour.
        /// </summary>
        static readonly Dictionary<UnityEngine.UI.Image, Color> WoodHome = new Dictionary<UnityEngine.UI.Image, Color>();
        static float _woodShadeAt = -10f;
    }
}
