/*
 * Builds and positions a character sheet inside the inventory panel: a name heading with ornaments
 * copied from the game's own title, six equipment slot positions around a character viewer, and up
 * to five stat rows. Layout creates the UI objects once for each parent panel and repositions them
 * on every call. Hover hit-tests the row rectangles that Layout last placed and builds tooltip
 * text from the local player. FindOrnaments runs once, measuring the images beside the game's name
 * title in units of the sheet's 26-point name, and Ornaments reuses those numbers on every layout.
 * Two Harmony prefixes also refuse to equip an item into a slot that another equipped item already
 * holds.
 */
using System;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    // Puts character stats in the inventory panel: big name, five rows each with
    // an icon, and a tooltip with the breakdown on hover (food buffs most of all).
    internal static class CharSheet
    {
        /// <summary>Size the container has to be set to.</summary>
        public static Vector2 Size(float es)
        {
            // Width is two slot columns, padding on both sides, the viewer width (at least 120)
            // and 32 more. Height adds the heading, three slot rows, spacing and 30 per stat row.
            // With es=40 and a configured width of 100: width = 80+36+120+32 = 268, height =
            // 46+120+28+22+150+24 = 390.
            float pad = 18f;
            float v = Mathf.Max(120f, RingHUDPlugin.ViewerWidth.Value);
            return new Vector2(es * 2f + pad * 2f + v + 32f, 46f + es * 3f + 28f + 22f + Rows.Length * 30f + 24f);
        }

        /// <summary>
        /// Container for every object this class creates. It is rebuilt whenever Layout is given a
        /// different panel.
        /// </summary>
        private static RectTransform _root;
        /// <summary>
        /// Text layers returned by GameText.Shadowed. Ornaments uses the widest preferred width
        /// among them as the name's width.
        /// </summary>
        private static Component[] _name;
        private static Component _biome;
        private static UnityEngine.UI.Image _line1, _line2;

        /// <summary>
        /// The UI pieces of one stat row. Hit is an empty rect sized to the row, and Hover tests
        /// the mouse against it.
        /// </summary>
        private class StatRow
        {
            public UnityEngine.UI.Image Icon, Line;
            public Component Label, Value;
            public RectTransform Hit;
        }
        /// <summary>
        /// Rows, Names and Icons are parallel by index: 0–2 are health, stamina and eitr (food
        /// breakdown), 3 is armour and 4 is weight. Hover and Values both depend on this order.
        /// </summary>
        private static readonly StatRow[] Rows = new StatRow[5];
        private static readonly string[] Names = { "Health", "Stamina", "Eitr", "Armour", "Weight" };
        private static readonly string[] Icons = { "stat_health", "stat_stamina", "stat_eitr", "badge_shield", "badge_weight" };
        /// <summary>
        /// Scratch buffer for GetWorldCorners, where index 0 is bottom-left and 2 is top-right. It
        /// is shared by FindOrnaments.
        /// </summary>
        private static readonly Vector3[] Oc = new Vector3[4];

        /// <summary>
        /// Looked up on the first Biome call. While the lookup gives null, it is retried on every
        /// call.
        /// </summary>
        private static FieldInfo _biomeField;

        private static string Line2(string label, string value)
        {
            // Strips colons from the label and wraps the value in an orange rich-text tag, so
            // ("Food:", "+20") becomes "Food: <color=orange>+20</color>".
            return label.Replace(":", "") + ": <color=orange>" + value + "</color>";
        }

        // Food lines with the minutes each food has left.
        private static void FoodBreakdown(Player p, int which, out string title, out string body)
        {
            // which = 0 is health, 1 is stamina, and any other value is eitr.
            float total = which == 0 ? p.GetMaxHealth() : which == 1 ? p.GetMaxStamina() : p.GetMaxEitr();
            title = Names[which] + "  " + Mathf.RoundToInt(total);
            StringBuilder b = new StringBuilder();
            float fromFood = 0f;
            foreach (Player.Food fd in p.GetFoods())
            {
                float v = which == 0 ? fd.m_health : which == 1 ? fd.m_stamina : fd.m_eitr;
                // Foods giving less than half a point to this stat are neither listed nor counted.
                if (v < 0.5f) continue;
                fromFood += v;
                string nm = fd.m_item != null ? HoverTips.Localize(fd.m_item.m_shared.m_name) : fd.m_name;
                // Treats m_time as seconds and rounds up, so 61 seconds shows as 2m.
                int mins = Mathf.CeilToInt(fd.m_time / 60f);
                b.Append(Line2(nm, "+" + Mathf.RoundToInt(v) + "  (" + mins + "m)")).Append('\n');
            }
            // Base is the part of the total that the foods don't explain. For example, max health
            // 85 with two foods of 30 gives Base 25. It is inserted at the front, above the food
            // lines.
            float rest = total - fromFood;
            if (rest >= 0.5f) b.Insert(0, Line2("Base", Mathf.RoundToInt(rest).ToString()) + "\n");
            // Inserted after Base, so this notice ends up as the first line.
            if (fromFood < 0.5f) b.Insert(0, "No food is adding to this.\n");
            body = b.ToString().TrimEnd('\n');
        }

        private static void ArmourBreakdown(Player p, out string title, out string body)
        {
            // The total is body armour. The equipped pieces are listed, and any remainder,
            // positive or negative, appears as "Other effects".
            float total = p.GetBodyArmor();
            title = "Armour  " + Mathf.RoundToInt(total);
            StringBuilder b = new StringBuilder();
            float fromPieces = 0f;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (!it.m_equipped) continue;
                float a = it.GetArmor();
                if (a < 0.5f) continue;
                fromPieces += a;
                b.Append(Line2(HoverTips.Localize(it.m_shared.m_name), Mathf.RoundToInt(a).ToString())).Append('\n');
            }
            float rest = total - fromPieces;
            // Shown only when the gap is at least half a point either way. Positive values get an
            // explicit plus; negative values already carry their minus sign from the integer.
            if (Mathf.Abs(rest) >= 0.5f) b.Append(Line2("Other effects", (rest > 0 ? "+" : "") + Mathf.RoundToInt(rest))).Append('\n');
            if (fromPieces < 0.5f) b.Insert(0, "No armour worn.\n");
            body = b.ToString().TrimEnd('\n');
        }

        private static string Biome(Player p)
        {
            if (_biomeField == null) _biomeField = AccessTools.Field(typeof(Player), "m_currentBiome");
            object raw = _biomeField?.GetValue(p);
            if (raw == null) return "";
            // Builds a localisation key from the lowercased enum name. A result still starting
            // with "$" is taken as untranslated, and the raw name is shown instead.
            string nm = HoverTips.Localize("$biome_" + raw.ToString().ToLowerInvariant());
            return nm.StartsWith("$") ? raw.ToString() : nm;
        }

        public static void Hide()
        {
            if (_root != null) Tx.Active(_root.gameObject, false);
        }

        /// <summary>
        /// r is the sheet area, es is the equipment slot size, and weightColour colours the weight
        /// value. Positions are computed in the frame of _root, which sits at the panel's pivot.
        /// </summary>
        public static void Layout(RectTransform panel, Rect r, float es, Color weightColour)
        {
            Player p = Player.m_localPlayer;
            // With no local player, the whole sheet is hidden.
            if (p == null) { Hide(); return; }

            // Built on the first call, and again if the sheet has been moved to another panel.
            // Later calls only reposition.
            if (_root == null || _root.parent != panel)
            {
                GameObject g = new GameObject("RH_CharSheet", typeof(RectTransform));
                g.transform.SetParent(panel, false);
                _root = (RectTransform)g.transform;
                // A zero-size root at the panel's pivot, so the anchored positions given to its
                // children below are measured from that pivot.
                _root.anchorMin = _root.anchorMax = panel.pivot;
                _root.pivot = new Vector2(0.5f, 0.5f);
                _root.sizeDelta = Vector2.zero;
                _root.anchoredPosition = Vector2.zero;

                // Name in the game's own gold, borrowed from the title field.
                InventoryGui InventoryGUI = InventoryGui.instance;
                // The game's player-name text is read by reflection and passed as a template, so
                // the name matches its style. It is null if the inventory UI doesn't exist yet.
                Component nm = InventoryGUI != null
                    ? AccessTools.Field(typeof(InventoryGui), "m_playerName")?.GetValue(InventoryGUI) as Component
                    : null;
                _name = GameText.Shadowed(_root, 26f, new Color(1.00f, 0.72f, 0.30f, 1f), true, nm);
                _biome = GameText.Create(_root, "", 14f, new Color(0.78f, 0.74f, 0.66f, 1f));
                _line1 = Line();
                _line2 = Line();

                // All five rows are created here, shown or not. Layout toggles them afterwards.
                for (int i = 0; i < Rows.Length; i++)
                {
                    StatRow row = new StatRow();
                    GameObject io = new GameObject("Icon", typeof(RectTransform));
                    io.transform.SetParent(_root, false);
                    row.Icon = io.AddComponent<UnityEngine.UI.Image>();
                    row.Icon.preserveAspect = true;
                    row.Icon.raycastTarget = false;
                    row.Icon.sprite = Skin.Load(Icons[i]);
                    row.Label = GameText.Create(_root, Names[i], 16f, new Color(0.92f, 0.89f, 0.84f, 1f));
                    row.Value = GameText.Create(_root, "", 16f, Color.white);
                    Align(row.Label, "Left");
                    Align(row.Value, "Right");
                    row.Line = Line();
                    GameObject ho = new GameObject("Hit", typeof(RectTransform));
                    ho.transform.SetParent(_root, false);
                    row.Hit = (RectTransform)ho.transform;
                    Rows[i] = row;
                }
            }
            Tx.Active(_root.gameObject, true);
            Tx.Last(_root);

            // One slot column at each side, the character viewer between them.
            float lx = r.xMin + 16f;
            float rx = r.xMax - 16f;

            float top = r.yMax - 6f;
            GameText.Place(_name, new Vector2(r.center.x, top - 18f), p.GetPlayerName(), r.width - 20f, 26f, new Color(1.00f, 0.72f, 0.30f, 1f));
            // The biome label is created but kept hidden in this layout.
            if (_biome != null) Tx.Active(_biome.gameObject, false);
            // A failure while placing ornaments is logged once, through _ornErr, and the rest of
            // the layout still runs.
            try
            {
                Ornaments(r, top - 18f);
            }
            catch (Exception ex)
            {
                if (!_ornErr)
                {
                    _ornErr = true;
                    RingHUDPlugin.Log.LogWarning("Name lines: " + ex.Message);
                }
            }
            // Divider under the name, 60 narrower than the sheet.
            Bar(_line1, new Vector2(r.center.x, top - 38f), r.width - 60f);

            float pitch = 30f;
            float y0 = top - 48f;
            float ix = 18f;
            // Column centres lie half a slot in from the inner edges.
            float dollL = lx + es * 0.5f;        // left column centres
            float dollR = rx - es * 0.5f;        // right column centres

            // Six equipment slots under the name, three down each side.
            Vector2[] cell = new Vector2[6];
            // Slots 0, 2 and 3 go down the left side and 1, 4 and 5 down the right, in
            // top-to-bottom order. So slot 0 is top-left and slot 1 is top-right.
            int[] leftCells = { 0, 2, 3 }, rightCells = { 1, 4, 5 };
            for (int i = 0; i < 3; i++)
            {
                // Rows are es+14 apart. With es=40 and y0=100, the centres are 80, 26 and -28.
                float y = y0 - es * 0.5f - i * (es + 14f);
                cell[leftCells[i]] = new Vector2(dollL, y);
                cell[rightCells[i]] = new Vector2(dollR, y);
            }
            // Same example: 100 - 120 - 28 = -48, which is the bottom edge of the lowest slot.
            float slotsBottom = y0 - es * 3 - 14f * 2;
            EquipSlots.Layout(panel, r.center.x, y0, slotsBottom, es, 2, cell);

            // Viewer between the two columns, level with the slots.
            if (RingHUDPlugin.CharacterViewer.Value)
                CharViewer.Layout(panel, Rect.MinMaxRect(dollL + es * 0.5f + ix, slotsBottom, dollR - es * 0.5f - ix, y0), false);
            else
                CharViewer.Hide();
            if (_line2 != null) Tx.Active(_line2.gameObject, false);

            // Stat rows start 38 below the slots.
            float startY = slotsBottom - 38f;

            Color[] cols;
            bool[] show;
            string[] vals = Values(p, out cols, weightColour, out show);
            // n counts only visible rows, so a hidden row such as eitr with zero maximum leaves no
            // gap.
            int n = 0;
            for (int i = 0; i < Rows.Length; i++)
            {
                StatRow row = Rows[i];
                bool used = show[i];
                Tx.Active(row.Icon.gameObject, used);
                Tx.Active(row.Label.gameObject, used);
                Tx.Active(row.Value.gameObject, used);
                Tx.Active(row.Line.gameObject, used);
                Tx.Active(row.Hit.gameObject, used);
                if (!used) continue;
                float y = startY - n * pitch;
                n++;
                // Retries the icon if the load at creation gave no sprite.
                if (row.Icon.sprite == null) row.Icon.sprite = Skin.Load(Icons[i]);
                Tx.Anchored(row.Icon.rectTransform, new Vector2(lx + 14f, y));
                Tx.Size(row.Icon.rectTransform, new Vector2(22f, 22f));
                GameText.SetText(row.Label, Names[i]);
                // The label is centred at lx+134 and 200 wide, so its left edge is at lx+34, just
                // right of the 22-wide icon centred at lx+14. The value is centred at rx-100, so
                // its right edge sits at rx.
                Pos(row.Label, new Vector2(lx + 34f + 100f, y), new Vector2(200f, 24f));
                GameText.SetText(row.Value, vals[i]);
                GameText.SetColor(row.Value, cols[i]);
                Pos(row.Value, new Vector2(rx - 100f, y), new Vector2(200f, 24f));
                // Faint separator 14 below each row, at alpha 0.35.
                Bar(row.Line, new Vector2(r.center.x, y - 14f), r.width - 40f, 0.35f);

                Tx.Anchored(row.Hit, new Vector2(r.center.x, y));
                // The hit area spans almost the full sheet width and is 28 tall, just under the 30
                // pitch, so neighbouring rows don't overlap.
                Tx.Size(row.Hit, new Vector2(r.width - 20f, 28f));
                Tx.Active(row.Hit.gameObject, used);
            }
        }

        // Finds the sheet row under the mouse and fills in its tooltip.
        public static bool Hover(Vector2 mouse, out RectTransform row, out string title, out string body)
        {
            row = null;
            title = body = null;
            Player p = Player.m_localPlayer;
            // Returns false whenever the sheet isn't showing, leaving row, title and body null.
            if (p == null || _root == null || !_root.gameObject.activeInHierarchy) return false;
            for (int i = 0; i < Rows.Length; i++)
            {
                StatRow s = Rows[i];
                // Skips rows that are not built yet or are hidden, so a hidden stat never gets a
                // tooltip.
                if (s == null || s.Hit == null || !s.Hit.gameObject.activeInHierarchy) continue;
                Canvas c = s.Hit.GetComponentInParent<Canvas>();
                // RectangleContainsScreenPoint wants a null camera for overlay canvases and the
                // root canvas camera otherwise.
                Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
                if (!RectTransformUtility.RectangleContainsScreenPoint(s.Hit, mouse, cam)) continue;
                row = s.Hit;
                // Rows 0–2 get a food breakdown, row 3 armour, and row 4 a single carried-weight
                // line.
                if (i <= 2) FoodBreakdown(p, i, out title, out body);
                else if (i == 3) ArmourBreakdown(p, out title, out body);
                else { title = Names[i]; body = Line2("Carrying", Mathf.RoundToInt(p.GetInventory().GetTotalWeight()) + " / " + Mathf.RoundToInt(p.GetMaxCarryWeight())); }
                return true;
            }
            return false;
        }

        private static string[] Values(Player p, out Color[] cols, Color weightColour, out bool[] show)
        {
            // Health, stamina and eitr rows appear only when their maximum is above half a point.
            // Armour and weight always appear.
            show = new[] { p.GetMaxHealth() > 0.5f, p.GetMaxStamina() > 0.5f, p.GetMaxEitr() > 0.5f, true, true };
            Inventory INV = p.GetInventory();
            float w = INV.GetTotalWeight();
            float max = p.GetMaxCarryWeight();
            cols = new[] { new Color(1.00f, 0.50f, 0.45f, 1f), new Color(1.00f, 0.82f, 0.36f, 1f), new Color(0.78f, 0.62f, 1.00f, 1f), new Color(0.80f, 0.84f, 0.88f, 1f), weightColour };
            // Pools are rounded up, so 0.2 health shows as 1 rather than 0. Armour and weight are
            // rounded to the nearest whole number.
            return new[]
            {
                Mathf.CeilToInt(p.GetHealth()) + " / " + Mathf.CeilToInt(p.GetMaxHealth()),
                Mathf.CeilToInt(p.GetStamina()) + " / " + Mathf.CeilToInt(p.GetMaxStamina()),
                Mathf.CeilToInt(p.GetEitr()) + " / " + Mathf.CeilToInt(p.GetMaxEitr()),
                Mathf.RoundToInt(p.GetBodyArmor()).ToString(),
                Mathf.RoundToInt(w) + " / " + Mathf.RoundToInt(max),
            };
        }

        private static UnityEngine.UI.Image Line()
        {
            // Parents to _root, so it must only be called after _root is set.
            GameObject g = new GameObject("RH_SheetLine", typeof(RectTransform));
            g.transform.SetParent(_root, false);
            UnityEngine.UI.Image im = g.AddComponent<UnityEngine.UI.Image>();
            im.raycastTarget = false;
            // The game's wood material, when it has been found.
            Material wood = InventoryLayout.WoodMaterial;
            // The material is applied only if it is known when the line is created. Lines made
            // earlier keep the default.
            if (wood != null) im.material = wood;
            return im;
        }
        private static void Bar(UnityEngine.UI.Image im, Vector2 at, float width, float alpha = 0.7f)
        {
            Tx.Anchored(im.rectTransform, at);
            Tx.Size(im.rectTransform, new Vector2(width, 2f));
            Color line = new Color(0.55f, 0.42f, 0.25f, alpha);
            // Resets the line to the fixed brown with the given alpha, and assigns only when the
            // colour differs.
            if (im.color != line) im.color = line;
        }
        private static void Pos(Component t, Vector2 at, Vector2 size)
        {
            // Tolerates a missing component, as can happen with texts built through reflection.
            if (t == null) return;
            RectTransform r = (RectTransform)t.transform;
            Tx.Anchored(r, at);
            Tx.Size(r, size);
        }
        private static void Align(Component t, string how)
        {
            if (t == null) return;
            // The text type isn't fixed, so alignment is set by reflection and parsed by enum
            // name. "Left" and "Right" must be member names. A failed parse is ignored, and the
            // default alignment stays.
            PropertyInfo p = AccessTools.Property(t.GetType(), "alignment");
            if (p != null && p.PropertyType.IsEnum) { try { p.SetValue(t, Enum.Parse(p.PropertyType, how), null); } catch { } }
        }

        // The ornament images the game draws beside its own name title, one each
        // side, with their size, gap to the name and vertical offset measured in
        // the sheet's name scale; and the copies drawn beside the sheet's name.
        private static UnityEngine.UI.Image _srcL, _srcR, _ornL, _ornR;
        /// <summary>
        /// Stored in sheet-name units. A gap is measured from the text edge to the image's inner
        /// edge, and dy is the offset of the image's centre from the title's centre.
        /// </summary>
        private static Vector2 _sizeL, _sizeR;
        private static float _gapL, _gapR;
        private static float _dyL, _dyR;
        /// <summary>
        /// _ornLooked makes the search run once. _ornErr limits the ornament warning to one
        /// message.
        /// </summary>
        private static bool _ornLooked, _ornErr;

        private static void FindOrnaments()
        {
            InventoryGui InventoryGUI = InventoryGui.instance;
            Component title = InventoryGUI != null
                ? AccessTools.Field(typeof(InventoryGui), "m_playerName")?.GetValue(InventoryGUI) as Component
                : null;
            // Without a title rect, nothing is found. Both sources stay null, Ornaments skips both
            // sides, and the search is never retried.
            if (title == null || !(title.transform is RectTransform tr)) return;

            // Sheet name pixels per title pixel, from the title's font size and world scale.
            float fontSize = 30f;
            // Font size is read by reflection and falls back to 30 if the property is missing or
            // can't be converted.
            try { fontSize = System.Convert.ToSingle(AccessTools.Property(title.GetType(), "fontSize")?.GetValue(title, null) ?? 30f); }
            catch { }
            // Converts world units to sheet units. With fontSize 30 and lossyScale 0.5, the factor
            // is 26/15 ≈ 1.73, so an image 30 world units wide becomes about 52. The Max calls
            // guard against zero.
            float pxPerText = 26f / Mathf.Max(1f, fontSize * Mathf.Max(0.0001f, tr.lossyScale.y));
            tr.GetWorldCorners(Oc);
            float cx = (Oc[0].x + Oc[2].x) * 0.5f;
            float cy = (Oc[0].y + Oc[2].y) * 0.5f;
            // half holds the title rect's full world height, at least 1. It serves as the
            // tolerance unit in the tests below.
            float half = Mathf.Max(1f, Oc[2].y - Oc[0].y);
            // Measures from the text's own edges rather than the rect's. When the preferred width
            // is 0, the rect width is used instead.
            float w = PrefW(title) * tr.lossyScale.x;
            if (w <= 0f) w = Oc[2].x - Oc[0].x;
            float left = cx - w * 0.5f, right = cx + w * 0.5f;

            // The nearest images level with the title on either side of its text.
            Transform anchor = tr.parent != null && tr.parent.parent != null ? tr.parent.parent : tr.parent;
            var log = new System.Text.StringBuilder("VeldeVel name lines: title '" + title.name + "'");
            float nearL = float.MinValue, nearR = float.MaxValue;
            foreach (UnityEngine.UI.Image im in anchor.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                // Skips this class's own RH_ copies, inactive images, and any image the title sits
                // inside.
                if (im == null || im.sprite == null || im.name.StartsWith("RH_")) continue;
                if (!im.gameObject.activeInHierarchy || title.transform.IsChildOf(im.transform)) continue;
                im.rectTransform.GetWorldCorners(Oc);
                float x0 = Oc[0].x, x1 = Oc[2].x, y0 = Oc[0].y, y1 = Oc[2].y;
                float cyIm = (y0 + y1) * 0.5f;
                float hIm = y1 - y0;
                // A candidate must be centred within 0.8 title-heights of the title's centre and
                // be between 1 unit and 2.5 title-heights tall.
                if (Mathf.Abs(cyIm - cy) > half * 0.8f || hIm > half * 2.5f || hIm < 1f) continue;
                // A left candidate must end no more than 0.6 heights into the text and no more
                // than 4 heights before it. With height 20 and left = 100, x1 must lie in (20,
                // 112], and the largest x1 wins. The right side mirrors this, and the smallest x0
                // wins. Because of the else, an image that qualifies on the left is never tested
                // for the right.
                if (x1 <= left + half * 0.6f && x1 > left - half * 4f && x1 > nearL)
                {
                    nearL = x1;
                    _srcL = im;
                    _sizeL = new Vector2(x1 - x0, hIm) * pxPerText;
                    _gapL = (left - x1) * pxPerText;
                    _dyL = (cyIm - cy) * pxPerText;
                }
                else if (x0 >= right - half * 0.6f && x0 < right + half * 4f && x0 < nearR)
                {
                    nearR = x0;
                    _srcR = im;
                    _sizeR = new Vector2(x1 - x0, hIm) * pxPerText;
                    _gapR = (x0 - right) * pxPerText;
                    _dyR = (cyIm - cy) * pxPerText;
                }
            }
            // Logs the images chosen, or "none", so the result of the search can be seen in the
            // log.
            log.Append(", left: ").Append(_srcL != null ? _srcL.name + " (" + _srcL.sprite.name + ")" : "none");
            log.Append(", right: ").Append(_srcR != null ? _srcR.name + " (" + _srcR.sprite.name + ")" : "none");
            if (_srcL != null) log.Append(", type ").Append(_srcL.type).Append(" size ").Append(_srcL.rectTransform.rect.size).Append(" ppu ").Append(_srcL.pixelsPerUnitMultiplier);
            RingHUDPlugin.Log.LogInfo(log.ToString());
        }

        private static UnityEngine.UI.Image CopyLine(UnityEngine.UI.Image src, bool left)
        {
            GameObject go = new GameObject(left ? "RH_NameLineL" : "RH_NameLineR", typeof(RectTransform));
            go.transform.SetParent(_root, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Pivot on the side facing the name.
            rt.pivot = new Vector2(left ? 1f : 0f, 0.5f);
            UnityEngine.UI.Image im = go.AddComponent<UnityEngine.UI.Image>();
            im.raycastTarget = false;
            im.sprite = src.sprite;
            im.color = src.color;
            // Only when the game's drew with a material of its own; null already means default.
            if (src.material != null && src.material != src.defaultMaterial) im.material = src.material;
            im.type = src.type;
            im.preserveAspect = src.preserveAspect;
            im.fillMethod = src.fillMethod;
            im.fillOrigin = src.fillOrigin;
            im.fillAmount = src.fillAmount;
            im.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
            return im;
        }

        // Places the copied ornaments beside the sheet's name, cut to the width left.
        private static void Ornaments(Rect r, float cy)
        {
            // The search runs only on the first call, even if it found nothing.
            if (!_ornLooked) { _ornLooked = true; FindOrnaments(); }
            // Half the widest of the name's text layers.
            float half = 0f;
            // The name's half-width comes from the widest of its text layers.
            if (_name != null)
                foreach (Component nt in _name)
                    if (nt != null) half = Mathf.Max(half, PrefW(nt));
            half *= 0.5f;

            for (int side = 0; side < 2; side++)
            {
                bool left = side == 0;
                UnityEngine.UI.Image src = left ? _srcL : _srcR;
                if (src == null) continue;
                UnityEngine.UI.Image orn = left ? _ornL : _ornR;
                if (orn == null || orn.transform.parent != _root)
                {
                    orn = CopyLine(src, left);
                    if (left) _ornL = orn; else _ornR = orn;
                }
                Vector2 size = left ? _sizeL : _sizeR;
                float gap = left ? _gapL : _gapR;
                float dy = left ? _dyL : _dyR;
                // Space between the name's edge plus gap and the sheet's edge.
                float beyond = r.width * 0.5f - half - gap - 8f;
                bool show = beyond > 10f && size.x > 1f;
                Tx.Active(orn.gameObject, show);
                if (!show) continue;
                // The inner end of the ornament sits gap beyond the name's edge.
                float ox = r.center.x + (left ? -(half + gap) : (half + gap));
                Tx.Anchored(orn.rectTransform, new Vector2(ox, cy + dy));
                float srcH = Mathf.Max(1f, src.rectTransform.rect.height);
                // Ratio of the target height to the source image's own rect height.
                float scale = size.y / srcH;
                if (orn.type == UnityEngine.UI.Image.Type.Sliced || orn.type == UnityEngine.UI.Image.Type.Tiled)
                {
                    // Scale the sprite's pixels with the line, and cut the width to the space left.
                    float want = src.pixelsPerUnitMultiplier / Mathf.Max(0.01f, scale);
                    if (!Mathf.Approximately(orn.pixelsPerUnitMultiplier, want)) orn.pixelsPerUnitMultiplier = want;
                    Tx.Size(orn.rectTransform, new Vector2(Mathf.Min(size.x, beyond), size.y));
                }
                else
                {
                    if (orn.type != UnityEngine.UI.Image.Type.Filled)
                    {
                        // Other types are converted once to a horizontal fill. The origin is at
                        // the end facing the name (1 for the left ornament, 0 for the right), so
                        // trimming removes the outer end.
                        orn.type = UnityEngine.UI.Image.Type.Filled;
                        orn.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
                        orn.fillOrigin = left ? 1 : 0;
                    }
                    Tx.Size(orn.rectTransform, size);
                    // With size.x 100 and beyond 72, fill is 0.72. Changes of 0.002 or less are
                    // not applied.
                    float fill = Mathf.Clamp01(beyond / size.x);
                    if (Mathf.Abs(orn.fillAmount - fill) > 0.002f) orn.fillAmount = fill;
                }
            }
        }

        // The text's preferred width, read by reflection since the text type varies.
        private static float PrefW(Component t)
        {
            // Returns 0 when the property is missing or unreadable. FindOrnaments takes 0 as the
            // cue to fall back to the rect width.
            try { return System.Convert.ToSingle(AccessTools.Property(t.GetType(), "preferredWidth")?.GetValue(t, null) ?? 0f); }
            catch { return 0f; }
        }
    }

    // Equipping into a slot that is already taken is stopped, and the player is
    // told what is in the way.
    internal static class SlotTaken
    {
        internal static bool Blocked(Humanoid h, ItemDrop.ItemData item)
        {
            // Active only when both the equipment-slot and block-swap settings are on.
            if (!RingHUDPlugin.EquipmentSlots.Value || !RingHUDPlugin.BlockSlotSwap.Value) return false;
            Player p = h as Player;
            // Applies only to the local player and to items not yet equipped, so unequipping
            // through a toggle always goes through.
            if (p == null || p != Player.m_localPlayer || item == null || item.m_equipped) return false;
            int slot = Equipment.SlotOf(item);
            // A negative slot means the item is not one of the managed slot types.
            if (slot < 0) return false;
            ItemDrop.ItemData held = null;
            // The first other equipped item in the same slot is the one named in the message.
            foreach (ItemDrop.ItemData o in p.GetInventory().GetAllItems())
                if (o != item && o.m_equipped && Equipment.SlotOf(o) == slot) { held = o; break; }
            if (held == null) return false;
            Toast.Show(Equipment.Labels[slot] + " slot is in use: take off " + HoverTips.Localize(held.m_shared.m_name) + " first");
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "ToggleEquipped")]
    internal static class ToggleEquipped_SlotTaken
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original ToggleEquipped.
        /// </summary>
        private static bool Prefix(Player __instance, ItemDrop.ItemData item) => !SlotTaken.Blocked(__instance, item);
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class EquipItem_SlotTaken
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!SlotTaken.Blocked(__instance, item)) return true;
            // Besides skipping the original, the prefix reports failure to the caller through the
            // result.
            __result = false;
            return false;
        }
    }
}
