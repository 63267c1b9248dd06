/*
 * Builds the character sheet in the middle of the inventory panel and answers hovers over its stat
 * rows. Layout creates the child objects once per panel under a single root. On every call after
 * that it places them top to bottom: name and side lines, equipment or appearance slots, belt
 * columns, viewer and buttons, stat rows, then the records grid, each section's y or x feeding the
 * next. Hover, FoodBreakdown and ArmourBreakdown build the stat tooltips. BuildInfo's helpers
 * build the record tooltips, sharing WornList and LastIcons as scratch lists that are refilled per
 * call. Stat strings, records and food breakdowns are cached between frames, and each optional
 * section's failure is logged once through its own flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace VeldeVel
{
    // The centre of the inventory: the player's name, the equipment slots and belts, a character viewer, the
    // vital stats with their exact numbers, and a records grid below them.
    internal static class CharSheet
    {
        /// <summary>
        /// One stat line's objects; Hit carries no graphic and is only the rectangle Hover tests
        /// the mouse against.
        /// </summary>
        class StatRow {
            public Image Icon;
            public Image Line;
            public Component Label;
            public Component Value;
            public RectTransform Hit;
        }
        static RectTransform _root;
        /// <summary>
        /// Rows, Names and Icons share one index: 0 health, 1 stamina, 2 eitr, 3 armour, 4 weight.
        /// Hover, FoodBreakdownNow and Values all depend on that order.
        /// </summary>
        static readonly StatRow[] Rows = new StatRow[5];
        static readonly string[] Names = { "Health", "Stamina", "Eitr", "Armor", "Weight" };
        static readonly string[] Icons = { "stat_health", "stat_stamina", "stat_eitr", "badge_shield", "badge_weight" };
        /// <summary>
        /// Slot centres filled by Layout and handed to EquipSlots or Transmog: eight entries, two
        /// columns of four.
        /// </summary>
        static readonly Vector2[] At = new Vector2[8];
        /// <summary>
        /// Maps slot row k to its index in At: the left column takes entries 0 to 3 and the right
        /// column 4 to 7.
        /// </summary>
        static readonly int[] LeftOrder = { 0, 1, 2, 3 };
        static readonly int[] RightOrder = { 4, 5, 6, 7 };
        /// <summary>
        /// Every copy returned by GameText.Shadowed for the name; they are placed together and all
        /// measured by Ornaments.
        /// </summary>
        static Component[] _name;
        static Component[] _beltLabel;
        static Component _biome;
        /// <summary>
        /// Belt columns use this size when it is above 1, and the equipment slot size otherwise,
        /// both here and in Size.
        /// </summary>
        internal static float BeltSlot;   // the foods slot's real size, measured from what is there
        /// <summary>
        /// Latches so a failure logs once instead of every frame; _beltErr is shared by the potion
        /// belt, quiver and food columns, so the first of them to fail silences the other two.
        /// </summary>
        static bool _tmErr;
        static bool _beltErr;

        /// <summary>
        /// Width is two slot columns, a 14 gap, two 18 margins, the viewer (at least 120), an
        /// optional belt column and 32; height adds the name band, four slot rows, 30 per stat row
        /// and the records grid. With es 64, viewer 200 and no belt, width is 128+14+36+200+32 =
        /// 410; with records off, height is 86+256+42+22+150+24 = 580.
        /// </summary>
        public static Vector2 Size(float es)
        {
            float sb = 18f;
            float vw = Mathf.Max(120f, VeldeVelPlugin.ViewerWidth.Value);
            float fqs = BeltSlot > 1f ? BeltSlot : es;
            float belt = PotionBelt.On ? fqs + sb : 0f;
            return new Vector2(es * 2f + 14f + sb * 2f + vw + belt + 32f, 86f + es * 4f + 42f + 22f + Rows.Length * 30f + 24f + RecordsH());
        }

        /// <summary>
        /// Only the root is switched off; its children and the cached layout state stay for the
        /// next Layout.
        /// </summary>
        public static void Hide()
        {
            if (_root != null) Tx.Active(_root.gameObject, false);
        }

        static Image _line1, _line2;   // around where the buttons were
        /// <summary>
        /// Each phase is bracketed by Sub.Start and Sub.Stop under a "sheet." name, reusing sw for
        /// the next phase.
        /// </summary>
        public static void Layout(RectTransform panel, Rect r, float es, Color weightColour)
        {
            var pl = Player.m_localPlayer;
            // Without a local player (menus, loading) nothing is built and any existing sheet is
            // hidden.
            if (pl == null) { Hide(); return; }

            long sw = Sub.Start();
            // Children are created only on the first call or when the panel changes; otherwise the
            // same objects are reused and only repositioned below.
            if (_root == null || _root.parent != panel) {
                var go = new GameObject("RH_CharSheet", typeof(RectTransform));
                go.transform.SetParent(panel, false);
                _root = (RectTransform)go.transform;
                // Anchored at the panel's pivot with zero size and offset, so every position given
                // to children below is measured from that pivot.
                _root.anchorMin = _root.anchorMax = panel.pivot;
                _root.pivot = new Vector2(0.5f, 0.5f);
                _root.sizeDelta = Vector2.zero;
                _root.anchoredPosition = Vector2.zero;
                // Forgets belt labels and found ornament sources that belonged to the previous
                // root.
                _beltLabel = null;
                _ornLooked = false; _srcR = _srcL = null;   // new panel might carry different ornaments

                var gui = InventoryGui.instance;
                // The game's private title field is read through reflection; if the GUI or the
                // field is missing, null is passed to Shadowed.
                var vanillaName = gui != null ? AccessTools.Field(typeof(InventoryGui), "m_playerName")?.GetValue(gui) as Component : null;
                // The vanilla name, copied including both outlines, only bigger and in our face and colour.
                _name = GameText.Shadowed(_root, 26f, new Color(1f, 0.72f, 0.3f), true, vanillaName);
                _biome = GameText.Create(_root, "", 14f, new Color(0.78f, 0.74f, 0.66f), false);
                _line1 = Line();
                _line2 = Line();
                // One StatRow per entry in Names; an icon whose sprite isn't loaded yet is retried
                // on each Layout further down.
                for (int i = 0; i < Rows.Length; i++) {
                    var row = new StatRow();
                    var io = new GameObject("Icon", typeof(RectTransform));
                    io.transform.SetParent(_root, false);
                    row.Icon = io.AddComponent<Image>();
                    row.Icon.preserveAspect = true;
                    row.Icon.raycastTarget = false;
                    row.Icon.sprite = Skin.Load(Icons[i]);
                    row.Label = GameText.Create(_root, Names[i], 16f, new Color(0.92f, 0.89f, 0.84f), false);
                    row.Value = GameText.Create(_root, "", 16f, Color.white, false);
                    Align(row.Label, "Left");
                    Align(row.Value, "Right");
                    row.Line = Line();
                    var ho = new GameObject("Hit", typeof(RectTransform));
                    ho.transform.SetParent(_root, false);
                    row.Hit = (RectTransform)ho.transform;
                    Rows[i] = row;
                }
            }
            Tx.Active(_root.gameObject, true); Tx.Last(_root);
            Sub.Stop("sheet.make", sw);
            sw = Sub.Start();

            // Content edges sit 16 inside r on each side; top is 6 below r's upper edge and every
            // y below is measured from it.
            float x0 = r.xMin + 16, x1 = r.xMax - 16;
            float top = r.yMax - 6;
            // Appearance tabs sit 62 below top, centred; a failure leaves the rest of the sheet
            // drawn and logs only once.
            try { Transmog.Tabs(_root, r.center.x, top - 42f - 20f); }
            catch (System.Exception ox) { if (!_tmErr) { _tmErr = true; VeldeVelPlugin.Log.LogWarning("Appearance tabs: " + ox.Message); } }
            Sub.Stop("sheet.lookTabs", sw);
            sw = Sub.Start();
            // Ornaments compares this against the string it last measured to know when the name
            // width must be measured again.
            _namePlaced = pl.GetPlayerName();   // what GameText.Place receives below, and what the name is about to be
            GameText.Place(_name, new Vector2(r.center.x, top - 18), _namePlaced, r.width - 20, 26, new Color(1f, 0.72f, 0.3f));
            if (_biome != null) Tx.Active(_biome.gameObject, false);   // biome readout gone; icon slot kept empty at top
            // Given the name's own y, so the side lines sit level with the words.
            try { Ornaments(r, top - 18f); }
            catch (System.Exception ex) { if (!_ornErr) { _ornErr = true; VeldeVelPlugin.Log.LogWarning("Name lines: " + ex.Message); } }
            // First divider, 38 below top and 60 narrower than r.
            Bar(_line1, new Vector2(r.center.x, top - 38), r.width - 60, 0.7f);
            Sub.Stop("sheet.nameAndLines", sw);
            sw = Sub.Start();
            float gap = 14f;
            // Slot rows start 88 below top.
            float y1 = top - 48 - 40;               // top of the slot rows; rows drop from here without overlapping
            float leftX = x0 + es * 0.5f;
            float rightX = leftX + es + gap;
            var at = At;
            int[] lo = LeftOrder, ro = RightOrder;
            // Row k's centre is y1 minus half a slot minus k steps of es + gap. With es 64, gap 14
            // and y1 0, centres are -32, -110, -188 and -266, and the right column is 78 to the
            // right of the left.
            for (int k = 0; k < 4; k++) {
                float y = y1 - es * 0.5f - k * (es + gap);
                at[lo[k]] = new Vector2(leftX, y);
                at[ro[k]] = new Vector2(rightX, y);
            }
            // Bottom edge of the fourth slot row: with the same numbers, 0 - 256 - 42 = -298,
            // which is -266 - 32.
            float belly = y1 - es * 4f - gap * 3f;      // bottom of equip column
            // Halfway down the slot columns, -149 in that example; every belt column gets it as
            // its carrier position.
            float beltMid = (y1 + belly) * 0.5f;        // where the belts stand
            // Appearance mode hides the equipment slots and puts the appearance slots on the same
            // At positions; the belt columns below are hidden too, since each checks
            // !Transmog.Mode.
            if (Transmog.Mode) {
                EquipSlots.Hide();
                try { Transmog.Layout(_root, at, es); }
                catch (System.Exception ox) { if (!_tmErr) { _tmErr = true; VeldeVelPlugin.Log.LogWarning("Appearance: " + ox.Message); } }
            } else {
                Transmog.Hide();
                EquipSlots.Layout(panel, r.center.x, y1, belly, es, 2, at);
            }
            Sub.Stop("sheet.equipSlots", sw);
            sw = Sub.Start();
            // Everything on the right is lined up on the right edge and spreads leftwards as it grows, so before
            // the next column is laid out this has to know where the last one ended.
            float rs = belly, carrierLeft = belly, rx = x1;
            if (_beltLabel != null) foreach (var l in _beltLabel) Tx.Active(l.gameObject, false);
            // The potion belt is rightmost, its centre half a belt slot in from x1. The last
            // argument, es + gap - fqs, makes one belt slot plus that spacing equal the equipment
            // rows' step of es + gap.
            if (PotionBelt.On && !Transmog.Mode) {
                float fqs = BeltSlot > 1f ? BeltSlot : es;
                float pbx = x1 - fqs * 0.5f;
                float carrierX = beltMid;
                try { PotionBelt.Layout(_root, pbx, carrierX, fqs, es + gap - fqs, true); }
                catch (System.Exception ox) { if (!_beltErr) { _beltErr = true; VeldeVelPlugin.Log.LogWarning("Potion belt: " + ox.Message); } }
                rx = x1 - fqs;
            } else PotionBelt.Hide();
            // Reading QuiverColumn.Shown is guarded; if it throws, the quiver counts as hidden.
            bool qv = false; try { qv = QuiverColumn.Shown && !Transmog.Mode; } catch { }
            if (qv) {
                float fqs = BeltSlot > 1f ? BeltSlot : es;
                // The quiver sits one slot plus a gap left of the potion belt, or takes the
                // rightmost place when the belt is off.
                float qx = PotionBelt.On ? x1 - fqs * 1.5f - gap : x1 - fqs * 0.5f;
                float carrierX = beltMid;
                try { QuiverColumn.Layout(_root, qx, carrierX, fqs, es + gap - fqs); }
                catch (System.Exception ox) { if (!_beltErr) { _beltErr = true; VeldeVelPlugin.Log.LogWarning("Quiver: " + ox.Message); } }
                rx = qx - fqs * 0.5f;
            } else QuiverColumn.Hide();
            if (FoodColumn.Shown && !Transmog.Mode) {
                float fqs = BeltSlot > 1f ? BeltSlot : es;
                // Food goes left of whichever of quiver and belt are shown. With fqs 64, gap 14
                // and both on, centres are x1-32 (belt), x1-110 (quiver) and x1-188 (food), each
                // one step of fqs + gap apart.
                float fx = qv ? (PotionBelt.On ? x1 - fqs * 2.5f - gap * 2 : x1 - fqs * 1.5f - gap) : PotionBelt.On ? x1 - fqs * 1.5f - gap : x1 - fqs * 0.5f;
                float carrierX = beltMid;
                try { FoodColumn.Layout(_root, fx, carrierX, fqs, es + gap - fqs); }
                catch (System.Exception ox) { if (!_beltErr) { _beltErr = true; VeldeVelPlugin.Log.LogWarning("Food slots: " + ox.Message); } }
                // Min keeps rx at the leftmost edge reached so far.
                rx = Mathf.Min(rx, fx - fqs * 0.5f);
            } else FoodColumn.Hide();
            Sub.Stop("sheet.beltColumns", sw);
            sw = Sub.Start();

            // Viewer area runs horizontally from 18 past the right slot column to 18 short of the
            // belt columns, and vertically from the bottom of the slot rows up to their top.
            var vr = Rect.MinMaxRect(rightX + es * 0.5f + 18, rs, rx - 18, y1);
            if (VeldeVelPlugin.CharacterViewer.Value) CharViewer.Layout(panel, vr, false);
            else CharViewer.Hide();
            // Both buttons get the same point: half a slot plus 6 right of the viewer's right edge
            // and half a slot plus 4 above its bottom. A throw from either is logged once under
            // _mmErr.
            try { var pb = new Vector2(vr.xMax - 4 + es * 0.5f + 10, vr.yMin + 4 + es * 0.5f);
                  PvpButton.Layout(_root, pb, es);
                  MapMarker.Button(_root, pb, es); }
            catch (System.Exception ox) { if (!_mmErr) { _mmErr = true; VeldeVelPlugin.Log.LogWarning("Map marker button: " + ox.Message); } }
            Sub.Stop("sheet.viewerAndButtons", sw);
            sw = Sub.Start();

            // Stats fill the space under the equipment instead of leaving a void on the right.
            if (_line2 != null) Tx.Active(_line2.gameObject, false);

            // Stat rows start 38 below the bottom of the slot rows, 30 apart. shown counts only
            // visible rows, so a hidden one such as eitr leaves no gap.
            float ry = carrierLeft - 38f; int shown = 0;
            // The returned arrays are shared statics that Values overwrites on every call, so they
            // are read only within this loop.
            var vals = Values(pl, out Color[] cols, weightColour, out bool[] show);
            for (int i = 0; i < Rows.Length; i++) {
                var row = Rows[i];
                bool s = show[i];
                Tx.Active(row.Icon.gameObject, s); Tx.Active(row.Label.gameObject, s);
                // The last row never gets a divider under it.
                Tx.Active(row.Value.gameObject, s); Tx.Active(row.Line.gameObject, s && i < Rows.Length - 1);
                Tx.Active(row.Hit.gameObject, s);
                if (!s) continue;
                float rowy = ry - shown * 30f; shown++;
                // The stamina row swaps to the "wind" icon in pale gold when StatIcons has it;
                // each value is compared first so the image is only touched when it differs.
                if (i == 1) { var wind = StatIcons.Named("wind"); if (wind != null && row.Icon.sprite != wind) row.Icon.sprite = wind;
                              var paleGold = new Color(1f, 0.8f, 0.25f); if (row.Icon.color != paleGold) row.Icon.color = paleGold; }   // the wind marker, pale gold, always
                if (row.Icon.sprite == null) row.Icon.sprite = Skin.Load(Icons[i]);   // the sheet can open before the skin files have loaded
                Tx.Anchored(row.Icon.rectTransform, new Vector2(x0 + 14, rowy)); Tx.Size(row.Icon.rectTransform, new Vector2(22, 22));
                GameText.SetText(row.Label, Names[i]);
                // The label box is 200 wide centred at x0 + 134, so with left alignment its text
                // starts at x0 + 34, just right of the 22-wide icon centred at x0 + 14.
                Pos(row.Label, new Vector2(x0 + 34 + 100, rowy), new Vector2(200, 24));
                GameText.SetText(row.Value, vals[i]); GameText.SetColor(row.Value, cols[i]);
                // The value box ends at x1, and right alignment puts the numbers flush with the
                // content edge.
                Pos(row.Value, new Vector2(x1 - 100, rowy), new Vector2(200, 24));
                if (i == Rows.Length - 1) Tx.Active(row.Line.gameObject, false);
                else Bar(row.Line, new Vector2(r.center.x, rowy - 14), r.width - 40, 0.35f);
                // The hover area spans almost the whole panel width at the row's height, so
                // hovering anywhere on the line counts.
                Tx.Anchored(row.Hit, new Vector2(r.center.x, rowy)); Tx.Size(row.Hit, new Vector2(r.width - 20, 28)); Tx.Active(row.Hit.gameObject, s);
            }
            Sub.Stop("sheet.statRows", sw);
            sw = Sub.Start();

            // Records start where the next stat row would be, raised by 12.
            try { Records(x0, x1, ry - shown * 30f + 12f); }
            catch (System.Exception ex) { if (!_recErr) { _recErr = true; VeldeVelPlugin.Log.LogWarning("Records: " + ex.Message); } }
            Sub.Stop("sheet.records", sw);
        }

        /// <summary>
        /// Size gives records no height while they are switched off.
        /// </summary>
        static float RecordsH()
        {
            return VeldeVelPlugin.SheetRecords.Value ? InfoGrid.Height(InfoShape) : 0f;
        }

        // The records grid under the stats, rebuilt from the live player a few times a second.
        static readonly InfoGrid Info = new InfoGrid();
        /// <summary>
        /// Refilled in place by BuildInfo and passed to Info.Draw; InfoShape is what
        /// InfoGrid.Height measures.
        /// </summary>
        static readonly List<InfoGrid.Section> InfoSecs = new List<InfoGrid.Section>();
        static readonly int[] InfoShape = { 8, 4 };
        /// <summary>
        /// _infoAt is the next time a rebuild is due; _infoVersion goes up by one per rebuild and
        /// is passed to Draw.
        /// </summary>
        static float _infoAt; static int _infoVersion;

        static void Records(float x0, float x1, float topY)
        {
            if (!VeldeVelPlugin.SheetRecords.Value) { Info.Hide(); return; }
            var pl = Player.m_localPlayer;
            if (pl == null) return;

            // Rebuilds on the first call and then at most every 0.25 s. Unscaled time keeps it
            // updating while game time is paused.
            if (InfoSecs.Count == 0 || Time.unscaledTime >= _infoAt)
            {
                _infoAt = Time.unscaledTime + 0.25f;
                BuildInfo(pl);
                _infoVersion++;
            }
            // The mask keeps the version between 0 and 2^30 - 1 even after the counter overflows.
            Info.Draw(_root, x0, x1, topY, InfoSecs, _infoVersion & 0x3fffffff);
        }

        /// <summary>
        /// Fills three sections in order: Resistances, Combat, Effects. Each game read is wrapped
        /// on its own, so a failing read gives a placeholder ("-", "0%", the default modifier)
        /// instead of losing the grid.
        /// </summary>
        static void BuildInfo(Player p)
        {
            InfoSecs.Clear();
            var res = new InfoGrid.Section { Title = "Resistances" };
            var mods = default(HitData.DamageModifiers);
            bool haveMods = false;
            try {
                // GetDamageModifiers is looked up once through reflection and called with a single
                // null argument.
                if (_mods == null) _mods = AccessTools.Method(typeof(Character), "GetDamageModifiers");
                object got = _mods?.Invoke(p, new object[1]);
                if (got is HitData.DamageModifiers dm) { mods = dm; haveMods = true; }
            } catch { }
            // The order here must match ResNames, so each row reads its own damage type. When
            // reading fails, eight default values are used instead.
            var kinds = haveMods
                ? new[] { mods.m_blunt, mods.m_fire, mods.m_pierce, mods.m_frost, mods.m_slash, mods.m_lightning, mods.m_spirit, mods.m_poison }
                : new HitData.DamageModifier[8];
            // kinds and ResNames both have eight entries, so one index covers both.
            for (int i = 0; i < ResNames.Length; i++) {
                ModText(kinds[i], out string text, out Color c);
                var row = new InfoGrid.Row(ResNames[i], text, c, ResIcons[i]);
                // If building the tooltip throws, the row is still added, just without a tip.
                try { ResistTip(p, ResNames[i], text, ref row); } catch { }
                res.Rows.Add(row);
            }
            InfoSecs.Add(res);

            var combat = new InfoGrid.Section { Title = "Combat" };
            float speed = 1f;
            try {
                // Speed starts at 1 plus the equipment modifier, then goes through
                // ApplyStatusEffectSpeedMods. It is passed by reference, so the result is read
                // back out of args[0].
                speed = 1f + p.GetEquipmentMovementModifier();
                if (_speedMods == null) _speedMods = AccessTools.Method(typeof(SEMan), "ApplyStatusEffectSpeedMods");
                if (_speedMods != null) {
                    var args = new object[] { speed, p.transform.forward };
                    _speedMods.Invoke(p.GetSEMan(), args);
                    speed = Convert.ToSingle(args[0]);
                }
            } catch { }
            // For example, speed 0.95 gives -5, shown as "-5%" in the bad colour, and 1.1 gives
            // "+10%" in the good colour.
            int pct = Mathf.RoundToInt((speed - 1f) * 100f);
            float adr = 0f, adrMax = 0f;
            try { adr = p.GetAdrenaline(); adrMax = p.GetMaxAdrenaline(); } catch { }
            string power = "-", deflect = "-";
            try {
                // Both reflected methods are cached in statics shared with CombatTips.
                if (_blocker == null) _blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
                if (_skillFactor == null) _skillFactor = AccessTools.Method(typeof(Character), "GetSkillFactor");
                var blocker = _blocker?.Invoke(p, null) as ItemDrop.ItemData;
                if (blocker != null) {
                    float skill = 0f;
                    try { skill = Convert.ToSingle(_skillFactor?.Invoke(p, new object[] { Skills.SkillType.Blocking }) ?? 0f); } catch { }
                    // Block power includes the player's Blocking skill factor; it stays "-" while
                    // nothing is blocking.
                    power = Mathf.RoundToInt(blocker.GetBlockPower(skill)).ToString();
                    deflect = Mathf.RoundToInt(blocker.GetDeflectionForce()).ToString();
                }
            } catch { }
            var speedRow = new InfoGrid.Row("Move speed", (pct > 0 ? "+" : "") + pct + "%", pct > 0 ? InfoGrid.Good : pct < 0 ? InfoGrid.Bad : InfoGrid.Plain, "speed");
            var armorRow = new InfoGrid.Row("Block armor", power, InfoGrid.Plain, "shield");
            // A max of 0 means no trinket. Otherwise the current value is floored and the max
            // rounded: 37.8 of 100 shows "37 / 100".
            var adrenRow = new InfoGrid.Row("Adrenaline", adrMax > 0f ? Mathf.FloorToInt(adr) + " / " + Mathf.RoundToInt(adrMax) : "No trinket", InfoGrid.Plain, "adrenaline");
            var forceRow = new InfoGrid.Row("Block force", deflect, InfoGrid.Plain, "blockforce");
            try { CombatTips(p, ref speedRow, ref armorRow, ref adrenRow, ref forceRow); } catch { }
            combat.Rows.Add(speedRow);
            combat.Rows.Add(armorRow);
            combat.Rows.Add(adrenRow);
            combat.Rows.Add(forceRow);
            InfoSecs.Add(combat);

            var effects = new InfoGrid.Section { Title = "Effects" };
            StatusEffect rested = null, season = null;
            try {
                // Rested is matched by exact object name. Season is the first effect whose object
                // name or localized display name contains "season" in any case.
                foreach (var se in p.GetSEMan().GetStatusEffects()) {
                    if (se == null) continue;
                    if (se.name == "Rested") rested = se;
                    else if (season == null
                             && (se.name.IndexOf("season", StringComparison.OrdinalIgnoreCase) >= 0
                                 || HoverTips.Localize(se.m_name).IndexOf("season", StringComparison.OrdinalIgnoreCase) >= 0))
                        season = se;
                }
            } catch { }
            effects.Rows.Add(new InfoGrid.Row("Rested", rested != null ? HoverTips.Clock(rested.GetRemaningTime()) : "Not rested", rested != null ? InfoGrid.Good : InfoGrid.Label, "regen"));
            effects.Rows.Add(new InfoGrid.Row("Season", season != null ? HoverTips.Localize(season.m_name) : "-", InfoGrid.Plain, "harvest"));
        }

        // The resistance rows, in the order the damage types are read, with their icon names.
        static readonly string[] ResNames = { "Blunt", "Fire", "Pierce", "Frost", "Slash", "Lightning", "Spirit", "Poison" };
        /// <summary>
        /// Parallel to ResNames; each ResNames entry must spell the damage type's enum name,
        /// because ResistTip matches on m_type.ToString().
        /// </summary>
        static readonly string[] ResIcons = { "blunt", "fire", "pierce", "frost", "slash", "lightning", "spirit", "poison" };
        static MethodInfo _mods, _speedMods, _blocker, _skillFactor;

        /// <summary>
        /// Strips colons from the label so a name ending in ":" doesn't show two, then colours the
        /// value orange with rich-text tags.
        /// </summary>
        static string Ln(string label, string value)
        {
            return label.Replace(":", "") + ": <color=orange>" + value + "</color>";
        }

        // One GetAllItems per hover instead of one per tooltip line: each GetAllItems allocates a fresh list.
        static readonly List<ItemDrop.ItemData> WornList = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Clears first, so the one shared list can be refilled by ResistTip and CombatTips without
        /// carrying stale items.
        /// </summary>
        static void Worn(Player p, List<ItemDrop.ItemData> into)
        {
            into.Clear();
            foreach (var it in ((Humanoid)p).GetInventory().GetAllItems()) if (it != null && it.m_equipped) into.Add(it);
        }

        // One tooltip per resistance: a title row of the kind and its total, then every worn item
        // and active effect that gives some, with the icons against its name.
        static void ResistTip(Player p, string kind, string total, ref InfoGrid.Row row)
        {
            // Fills the row's tip title, body and icon list; the icons pair each line's name with
            // a sprite.
            var b = new System.Text.StringBuilder();
            var icons = new List<KeyValuePair<string, Sprite>>();
            Worn(p, WornList);
            foreach (var it in WornList) {
                var mods = it.m_shared.m_damageModifiers;
                if (mods == null) continue;
                foreach (var m in mods) {
                    // Normal entries change nothing and are left out; a kind that doesn't spell
                    // the enum name matches no line at all.
                    if (m.m_type.ToString() != kind || m.m_modifier == HitData.DamageModifier.Normal) continue;
                    ModText(m.m_modifier, out string appliesText, out Color c);
                    var name = HoverTips.Localize(it.m_shared.m_name);
                    b.Append(Ln(name, appliesText)).Append('\n');
                    icons.Add(new KeyValuePair<string, Sprite>(name, it.GetIcon()));
                }
            }
            foreach (var se in p.GetSEMan().GetStatusEffects()) {
                // Only SE_Stats effects carry m_mods, so other effects are skipped.
                if (!(se is SE_Stats st) || st.m_mods == null) continue;
                foreach (var m in st.m_mods) {
                    if (m.m_type.ToString() != kind || m.m_modifier == HitData.DamageModifier.Normal) continue;
                    ModText(m.m_modifier, out string appliesText, out Color c);
                    var name = HoverTips.Localize(se.m_name);
                    b.Append(Ln(name, appliesText)).Append('\n');
                    if (se.m_icon != null) icons.Add(new KeyValuePair<string, Sprite>(name, se.m_icon));
                }
            }
            // With nothing found, the body is a single grey italic note.
            if (b.Length == 0) b.Append(Desc("Nothing you wear or have on you changes this.")).Append('\n');
            // Title and value are separated by a tab, the same form every tip title in this file
            // uses.
            row.TipTitle = kind + "\t" + total;
            row.TipBody = b.ToString().TrimEnd('\n');
            row.TipIcons = icons;
        }

        // Bare hands show the Unarmed skill's icon; anything else shows its own item icon.
        static Sprite WeaponIcon(Player p, ItemDrop.ItemData it)
        {
            try {
                // Treated as bare hands when the item is the player's unarmed weapon data, or an
                // Unarmed-skill item that isn't in the inventory.
                var unarmed = p.m_unarmedWeapon != null && it == p.m_unarmedWeapon.m_itemData
                           || it.m_shared != null && it.m_shared.m_skillType == Skills.SkillType.Unarmed && !p.GetInventory().ContainsItem(it);
                if (unarmed) {
                    var sk = p.GetSkills();
                    if (sk != null && sk.m_skills != null)
                        foreach (var s in sk.m_skills)
                            if (s != null && s.m_skill == Skills.SkillType.Unarmed && s.m_icon != null) return s.m_icon;
                }
            } catch { }
            // Falls back to the item's own icon, or to null if even that throws.
            try { return it.GetIcon(); } catch { return null; }
        }

        /// <summary>
        /// Grey italic rich text for explanatory notes inside tips.
        /// </summary>
        static string Desc(string t) { return "<i><color=#BAB5AB>" + t + "</color></i>"; }

        /// <summary>
        /// 0.05 gives "+5%", -0.1 gives "-10%" and 0 gives "0%".
        /// </summary>
        static string Pct(float f)
        {
            int n = Mathf.RoundToInt(f * 100f);
            return (n > 0 ? "+" : "") + n + "%";
        }

        // The tooltips behind the combat rows: what changes move speed, what the blocking item and the
        // Blocking skill give, and the trinket behind adrenaline.
        static void CombatTips(Player p, ref InfoGrid.Row speed, ref InfoGrid.Row armor, ref InfoGrid.Row adren, ref InfoGrid.Row force)
        {
            // Refreshes the shared worn list before the speed and trinket parts read it.
            Worn(p, WornList);
            // Move speed: every worn item's movement modifier and every status effect with a speed modifier,
            // each with its icon.
            var sb = new System.Text.StringBuilder();
            var si = new List<KeyValuePair<string, Sprite>>();
            foreach (var it in WornList) {
                float m = it.m_shared.m_movementModifier;
                // Modifiers under 0.001 in size count as none and get no line.
                if (Mathf.Abs(m) < 0.001f) continue;
                string nm = HoverTips.Localize(it.m_shared.m_name);
                sb.Append(Ln(nm, Pct(m))).Append('\n');
                si.Add(new KeyValuePair<string, Sprite>(nm, it.GetIcon()));
            }
            foreach (var se in p.GetSEMan().GetStatusEffects()) {
                if (!(se is SE_Stats st) || Mathf.Abs(st.m_speedModifier) < 0.001f) continue;
                string nm = HoverTips.Localize(se.m_name);
                sb.Append(Ln(nm, Pct(st.m_speedModifier))).Append('\n');
                if (se.m_icon != null) si.Add(new KeyValuePair<string, Sprite>(nm, se.m_icon));
            }
            if (sb.Length == 0) sb.Append(Desc("Nothing is changing your speed.")).Append('\n');
            // speed.Value is the text BuildInfo already put on the row, so the title repeats what
            // the row shows.
            speed.TipTitle = "Move speed" + "\t" + speed.Value;
            speed.TipBody = sb.ToString().TrimEnd('\n');
            speed.TipIcons = si;

            // Which item is the one doing the blocking, then its numbers.
            ItemDrop.ItemData blocker = null;
            try {
                if (_blocker == null) _blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
                blocker = _blocker?.Invoke(p, null) as ItemDrop.ItemData;
            } catch { }
            if (blocker == null) {
                armor.TipTitle = "Block armor" + "\t" + armor.Value; armor.TipBody = Desc("Hold a shield or weapon to block.");
                force.TipTitle = "Block force" + "\t" + force.Value; force.TipBody = Desc("Hold a shield or weapon to block.");
            } else {
                // The skill factor uses the method BuildInfo cached; if it is missing, the ?.
                // chain falls to 0. The base line shows the power at skill 0 and the skill line
                // the rest: power 40 at skill 0 and 56 with it shows "+16".
                float skill = 0f; try { skill = Convert.ToSingle(_skillFactor?.Invoke(p, new object[] { Skills.SkillType.Blocking }) ?? 0f); } catch { }
                string nm = HoverTips.Localize(blocker.m_shared.m_name);
                float bp0 = blocker.GetBlockPower(0f), bp = blocker.GetBlockPower(skill);
                var si2 = new List<KeyValuePair<string, Sprite>> { new KeyValuePair<string, Sprite>(nm, WeaponIcon(p, blocker)) };
                armor.TipTitle = "Block armor" + "\t" + armor.Value;
                armor.TipBody = Desc("Damage up to this is stopped when you block.") + "\n" + Ln(nm, Mathf.RoundToInt(bp0).ToString()) + "\n" + Ln("Blocking skill", "+" + Mathf.RoundToInt(bp - bp0).ToString());
                armor.TipIcons = si2;
                float parry = blocker.m_shared.m_timedBlockBonus;   // shown only when above 1
                force.TipTitle = "Block force" + "\t" + force.Value;
                // The parry bonus is formatted "0.#": 2.5 gives "2.5x" and 2 gives "2x".
                force.TipBody = Desc("How hard a block pushes attackers back.") + "\n" + Ln(nm, Mathf.RoundToInt(blocker.GetDeflectionForce()).ToString()) + (parry > 1.01f ? "\n" + Ln("Parry bonus", parry.ToString("0.#") + "x") : "");
                force.TipIcons = new List<KeyValuePair<string, Sprite>>(si2);
            }

            // Adrenaline: the worn trinket, if there is one.
            ItemDrop.ItemData tr = null; foreach (var it in WornList) if (TypeIs(it, "Trinket")) { tr = it; break; }
            adren.TipTitle = "Adrenaline" + "\t" + adren.Value;
            if (tr == null) adren.TipBody = Desc("Wear a trinket to build adrenaline.");
            else {
                var nm = HoverTips.Localize(tr.m_shared.m_name);
                adren.TipBody = Desc("Builds as you fight; when full, the trinket's effect starts.") + "\n" + Ln(nm, adren.Value);
                adren.TipIcons = new List<KeyValuePair<string, Sprite>> { new KeyValuePair<string, Sprite>(nm, tr.GetIcon()) };
            }
        }

        static bool TypeIs(ItemDrop.ItemData it, string kind)
        {
            // Matches on Equipment.TypeName's string, so a null item or missing shared data gives
            // false.
            return it != null && it.m_shared != null && Equipment.TypeName(it.m_shared.m_itemType) == kind;
        }

        // A damage modifier's words and colour, as the resistance rows and their tooltips show them.
        static void ModText(HitData.DamageModifier m, out string text, out Color c)
        {
            switch (m) {
            case HitData.DamageModifier.SlightlyResistant: text = "Slightly resistant: -25%"; c = InfoGrid.Good; break;
            case HitData.DamageModifier.Resistant: text = "Resistant: -50%"; c = InfoGrid.Good; break;
            case HitData.DamageModifier.VeryResistant: text = "Very resistant: -75%"; c = InfoGrid.Good; break;
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore: text = "Immune: -100%"; c = InfoGrid.Good; break;
            case HitData.DamageModifier.SlightlyWeak: text = "Slightly weak: +25%"; c = InfoGrid.Bad; break;
            case HitData.DamageModifier.Weak: text = "Weak: +50%"; c = InfoGrid.Bad; break;
            case HitData.DamageModifier.VeryWeak: text = "Very weak: +100%"; c = InfoGrid.Bad; break;
            default: text = "Normal: 0%"; c = InfoGrid.Label; break;
            }
        }

        static bool _recErr;

        /// <summary>
        /// Returns true for the first visible stat row under the mouse. The camera comes from the
        /// canvas of the first active row: null for an overlay canvas, as
        /// RectangleContainsScreenPoint expects, and the root canvas's camera otherwise.
        /// </summary>
        public static bool Hover(Vector2 mouse, out RectTransform row, out string title, out string body)
        {
            row = null; title = body = null;
            var p = Player.m_localPlayer;
            if (p == null || _root == null || !_root.gameObject.activeInHierarchy) return false;
            Camera cam = null; bool first = false;
            for (int i = 0; i < Rows.Length; i++) {
                var rw = Rows[i];
                if (rw == null || rw.Hit == null || !rw.Hit.gameObject.activeInHierarchy) continue;
                if (!first) { first = true; var c = rw.Hit.GetComponentInParent<Canvas>(); cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null; }
                if (!RectTransformUtility.RectangleContainsScreenPoint(rw.Hit, mouse, cam)) continue;
                row = rw.Hit;
                // These branches depend on the row order in Names. The weight branch clears
                // LastIcons so icons from an earlier tip don't show with it.
                if (i <= 2) FoodBreakdown(p, i, out title, out body);     // health, stamina, eitr: where their cap came from
                else if (i == 3) ArmourBreakdown(p, out title, out body); // armour: which item, and what's pushing it up or down
                else { LastIcons.Clear(); title = Names[i]; body = Line2("Carrying", Mathf.RoundToInt(p.GetInventory().GetTotalWeight()) + " / " + Mathf.RoundToInt(p.GetMaxCarryWeight())); }
                return true;
            }
            return false;
        }

        // The title's own width, which the writing on it is placed from: the ornaments belong to the WORDS, not
        // to the panel, so a longer or shorter name puts them where the words end instead of where the panel does.
        internal static float PrefW(Component t)
        {
            // The text component's type is only known at runtime, so preferredWidth is read
            // through reflection, cached per type; any failure gives 0.
            try {
                var ty = t.GetType();
                if (_prefWFor != ty) { _prefWFor = ty; _prefW = AccessTools.Property(ty, "preferredWidth"); }
                return Convert.ToSingle(_prefW?.GetValue(t, null) ?? 0f);
            } catch { return 0f; }
        }
        static PropertyInfo _prefW;
        static Type _prefWFor;
        /// <summary>
        /// Ornaments measures the name width again when this differs from _nameMeasured, which
        /// happens when the name changes while the sheet is open.
        /// </summary>
        static string _namePlaced;   // the string _nameW was measured from, for a rename while the sheet is open
        static string _nameMeasured;
        static Component[] _nameMeasuredFor;   // the copies _nameW belongs to
        static float _nameW;
        static bool _mmErr;

        // The game's own lines either side of the player's name, found once: the images, and their size, gap
        // from the title's words and height offset, in the units of our own title.
        static bool _ornErr, _ornLooked;
        static Image _srcL, _srcR;
        static Image _ornL, _ornR;
        static Vector2 _sizeL, _sizeR;
        static float _gapL, _gapR;
        static float _dyL, _dyR;

        // The ornaments are thin textured images at the title's height, just past either end of its words and
        // within a few line heights of them. Our own objects (RH_) are never taken for them.
        static readonly Vector3[] Oc = new Vector3[4];
        /// <summary>
        /// Searches near the game's own name title for the lines beside it and stores their size,
        /// gap and height offset, converted into our title's units. With a font size of 30 at scale
        /// 1, ppu is 26/30 ≈ 0.87, so a 120 by 10 line becomes about 104 by 8.7.
        /// </summary>
        static void FindOrnaments()
        {
            var gui = InventoryGui.instance;
            Component title = gui != null ? AccessTools.Field(typeof(InventoryGui), "m_playerName")?.GetValue(gui) as Component : null;
            if (title == null || !(title.transform is RectTransform text)) return;
            // Falls back to 30 when the title has no readable fontSize.
            float tfs = 30f; try { tfs = Convert.ToSingle(AccessTools.Property(title.GetType(), "fontSize")?.GetValue(title, null) ?? 30f); } catch { }
            // World units to our title's units: ours is 26 where the game's is its own font size.
            float ppu = 26f / Mathf.Max(1f, tfs * Mathf.Max(0.0001f, text.lossyScale.y));
            text.GetWorldCorners(Oc);
            float cx = (Oc[0].x + Oc[2].x) * 0.5f, cy = (Oc[0].y + Oc[2].y) * 0.5f, th = Mathf.Max(1f, Oc[2].y - Oc[0].y);
            // Where the writing ENDS, not the box it sits in.
            float tw = PrefW(title) * text.lossyScale.x;
            // Uses the box's width when the preferred width can't be read.
            if (tw <= 0f) tw = Oc[2].x - Oc[0].x;
            float tL = cx - tw * 0.5f, tR = cx + tw * 0.5f;
            // Searches from the title's grandparent, or its parent when there is no grandparent,
            // so lines placed beside the title's own container are found too.
            var parent = title.transform.parent != null && title.transform.parent.parent != null ? title.transform.parent.parent : title.transform.parent;
            var log = new System.Text.StringBuilder("VeldeVel name lines: title '" + title.name + "'");
            float lBest = float.MinValue, rBest = float.MaxValue;
            foreach (var im in parent.GetComponentsInChildren<Image>(true)) {
                // Inactive images, images without a sprite and our own RH_ objects are left out.
                if (im == null || im.sprite == null || im.name.StartsWith("RH_") || !im.gameObject.activeInHierarchy) continue;
                if (title.transform.IsChildOf(im.transform)) continue;   // title frames come as its own parent chain
                im.rectTransform.GetWorldCorners(Oc);
                float x0 = Oc[0].x, x1 = Oc[2].x, y0 = Oc[0].y, y1 = Oc[2].y, lcy = (y0 + y1) * 0.5f, lh = y1 - y0;
                if (Mathf.Abs(lcy - cy) > th * 0.8f) continue;       // same height as the title
                // A candidate more than 2.5 title heights tall, or under 1 tall, isn't a line.
                if (lh > th * 2.5f || lh < 1f) continue;             // a thin line, not a box
                // The nearest line ending just before the words is the left one, the nearest starting just after
                // them the right one.
                if (x1 <= tL + th * 0.6f && x1 > tL - th * 4f && x1 > lBest) { lBest = x1; _srcL = im; _sizeL = new Vector2(x1 - x0, lh) * ppu; _gapL = (tL - x1) * ppu; _dyL = (lcy - cy) * ppu; }
                else if (x0 >= tR - th * 0.6f && x0 < tR + th * 4f && x0 < rBest) { rBest = x0; _srcR = im; _sizeR = new Vector2(x1 - x0, lh) * ppu; _gapR = (x0 - tR) * ppu; _dyR = (lcy - cy) * ppu; }
            }
            log.Append(", left: ").Append(_srcL != null ? _srcL.name + " (" + _srcL.sprite.name + ")" : "none");
            log.Append(", right: ").Append(_srcR != null ? _srcR.name + " (" + _srcR.sprite.name + ")" : "none");
            if (_srcL != null) log.Append(", type ").Append(_srcL.type).Append(" size ").Append(_srcL.rectTransform.rect.size).Append(" ppu ").Append(_srcL.pixelsPerUnitMultiplier);
            // Logs once per search what was taken on each side, or "none".
            VeldeVelPlugin.Log.LogInfo(log.ToString());
        }
        /// <summary>
        /// The pivot is on the side facing the title (right edge for the left line), so a longer
        /// line grows outwards, away from the words.
        /// </summary>
        static Image CopyLine(Image src, bool left, Transform parent = null)
        {
            var go = new GameObject(left ? "RH_NameLineL" : "RH_NameLineR", typeof(RectTransform));
            go.transform.SetParent(parent ?? _root, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(left ? 1f : 0f, 0.5f);
            var im = go.AddComponent<Image>();
            im.raycastTarget = false;
            im.sprite = src.sprite;
            im.color = src.color;
            // The material is copied only when the donor uses one other than its default.
            if (src.material != null && src.material != src.defaultMaterial) im.material = src.material;
            // The donor's own drawing type: a sliced frame border is what holds up when the line is stretched.
            im.type = src.type;
            im.preserveAspect = src.preserveAspect;               // same treatment as the donor
            im.fillMethod = src.fillMethod; im.fillOrigin = src.fillOrigin; im.fillAmount = src.fillAmount;
            im.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;   // its texel density: the size their art was drawn at
            return im;
        }

        static void Ornaments(Rect r, float cy)
        {
            // Measures the name again when the placed text changed, the copies were rebuilt, or
            // the last width wasn't positive, as happens before text has been laid out; the widest
            // copy is used.
            if (_nameMeasured == null || string.Equals(_nameMeasured, _namePlaced ?? "") == false || _nameMeasuredFor != _name || _nameW <= 0f)
            {
                float w = 0f; if (_name != null) foreach (var t in _name) if (t != null) w = Mathf.Max(w, PrefW(t));
                _nameW = w; _nameMeasured = _namePlaced ?? ""; _nameMeasuredFor = _name;
            }
            TitleLines(_root, r, cy, _nameW, ref _ornL, ref _ornR);
        }

        // The game's own framing, placed on a title of ours: the lines start where that title's letters end,
        // at whatever length they are.
        internal static void TitleLines(Transform parent, Rect r, float cy, float titleW, ref Image ornL, ref Image ornR)
        {
            // The search runs once, until Layout resets _ornLooked for a new panel; other titles
            // that call this share the same found lines.
            if (!_ornLooked) { _ornLooked = true; FindOrnaments(); }
            // Each line keeps the gap and height offset it had beside the game's own title.
            float hw = titleW * 0.5f;
            for (int side = 0; side < 2; side++)
            {
                bool left = side == 0; var src = left ? _srcL : _srcR;
                if (src == null) continue;
                var o = left ? ornL : ornR;
                if (o == null || o.transform.parent != parent) { o = CopyLine(src, left, parent); if (left) ornL = o; else ornR = o; }
                var sz = left ? _sizeL : _sizeR; float gap = left ? _gapL : _gapR, dy = left ? _dyL : _dyR;

                // The line stops short of the panel's edge, and is hidden when there is no room left for it.
                float gapMin = 8f;
                // Room for each line is half the rect minus half the title, the gap and an 8
                // margin. Width 400, title 120 and gap 6 give 200 - 60 - 6 - 8 = 126; at 10 or
                // less the line is hidden.
                float maxLen = r.width * 0.5f - hw - gap - gapMin;
                bool visible = maxLen > 10f && sz.x > 1f;
                Tx.Active(o.gameObject, visible);
                if (visible)
                {
                    // The pivot point sits just past the title's edge plus the donor's gap, on the
                    // matching side.
                    float cx = r.center.x + (left ? -(hw + gap) : (hw + gap));
                    Tx.Anchored(o.rectTransform, new Vector2(cx, cy + dy));
                    float donorH = Mathf.Max(1f, src.rectTransform.rect.height);
                    // Ratio of the stored height to the donor's actual height, so the art keeps
                    // its proportions.
                    float scale = sz.y / donorH;   // vertical scale keeps texture proportions
                    // Sliced and tiled lines keep their border art at the new size and are cut to length; any
                    // other kind is drawn as a horizontal fill running outwards from the title.
                    if (o.type == Image.Type.Sliced || o.type == Image.Type.Tiled)
                    {
                        // Dividing the donor's multiplier by the scale keeps the border art in
                        // proportion: a line drawn at half the donor's height doubles the
                        // multiplier. The length is then cut to the room available.
                        float pp = src.pixelsPerUnitMultiplier / Mathf.Max(0.01f, scale);
                        if (!Mathf.Approximately(o.pixelsPerUnitMultiplier, pp)) o.pixelsPerUnitMultiplier = pp;
                        Tx.Size(o.rectTransform, new Vector2(Mathf.Min(sz.x, maxLen), sz.y));
                    }
                    else
                    {
                        // Other drawing types are switched to a horizontal fill once, anchored at
                        // the side facing the title, so any cut removes the far end.
                        if (o.type != Image.Type.Filled)
                        {
                            o.type = Image.Type.Filled;
                            o.fillMethod = Image.FillMethod.Horizontal; o.fillOrigin = (int)(left ? Image.OriginHorizontal.Right : Image.OriginHorizontal.Left);
                        }
                        Tx.Size(o.rectTransform, sz);
                        float f = Mathf.Clamp01(maxLen / Mathf.Max(0.01f, sz.x));
                        // Skips tiny changes so the fill isn't reassigned every frame.
                        if (Mathf.Abs(o.fillAmount - f) > 0.002f) o.fillAmount = f;
                    }
                }
            }
        }

        /// <summary>
        /// Same format as Ln: the label without colons, then the value in orange.
        /// </summary>
        static string Line2(string label, string value) { return label.Replace(":", "") + ": <color=orange>" + value + "</color>"; }

        /// <summary>
        /// Icons for the tip most recently built by Hover or the breakdowns; each builder clears it
        /// first.
        /// </summary>
        internal static readonly List<KeyValuePair<string, Sprite>> LastIcons = new List<KeyValuePair<string, Sprite>>();

        // Where a vital's cap comes from, food by food, and how fast it comes back.
        internal static void FoodBreakdown(Player p, int which, out string title, out string body)
        {
            // Hovering dwells on a row, and recomputing the lines each frame allocates a fresh icon list every
            // frame; the lines only change as fast as the food ages, well within this window.
            if (_fbTitle != null && p == _fbP && which == _fbWhich && Time.unscaledTime < _fbUntil)
            {
                // Hovering dwells on a row, so the cached lines are reused here for up to 0.2 s
                // per player and row.
                title = _fbTitle; body = _fbBody;
                LastIcons.Clear(); LastIcons.AddRange(FbIcons);
                return;
            }
            FoodBreakdownNow(p, which, out title, out body);
            _fbP = p; _fbWhich = which; _fbTitle = title; _fbBody = body;
            _fbUntil = Time.unscaledTime + 0.2f;
            // Copied aside because LastIcons is cleared by the next tip built for another row.
            FbIcons.Clear(); FbIcons.AddRange(LastIcons);
        }
        static Player _fbP; static int _fbWhich = -1; static float _fbUntil; static string _fbTitle, _fbBody;
        static readonly List<KeyValuePair<string, Sprite>> FbIcons = new List<KeyValuePair<string, Sprite>>();

        static void FoodBreakdownNow(Player p, int which, out string title, out string body)
        {
            LastIcons.Clear();
            // which picks the vital: 0 health, 1 stamina, 2 eitr.
            float max = which == 0 ? p.GetMaxHealth() : which == 1 ? p.GetMaxStamina() : p.GetMaxEitr();
            // Each food's share of the cap; whatever the foods don't account for is the base.
            title = Names[which] + "\t" + Mathf.RoundToInt(max);
            var sb = new System.Text.StringBuilder();
            float foodSum = 0f;
            foreach (var f in p.GetFoods())
            {
                float add = which == 0 ? f.m_health : which == 1 ? f.m_stamina : f.m_eitr;
                if (add < 0.5f) continue;   // a food that adds nothing here (stamina food on the health bar, say)
                foodSum += add;
                // The food's own item name, where there is one.
                var nm = f.m_item != null ? HoverTips.Localize(f.m_item.m_shared.m_name) : f.m_name;
                // Remaining time in minutes, rounded up: 61 gives 2m.
                int mins = Mathf.CeilToInt(f.m_time / 60f);
                sb.Append(Line2(nm, "+" + Mathf.RoundToInt(add) + "  (" + mins + "m)")).Append('\n');
                if (f.m_item != null) LastIcons.Add(new KeyValuePair<string, Sprite>(nm.Replace(":", ""), f.m_item.GetIcon()));
            }
            float bonus = max - foodSum;
            // Whatever the foods don't account for is the base: max 120 with foods of 45 and 30
            // shows a base of 45 at the top.
            if (bonus >= 0.5f) sb.Insert(0, Line2("Base", Mathf.RoundToInt(bonus).ToString()) + "\n");
            // Inserted after the base line, so "No food" ends up first.
            if (foodSum < 0.5f) sb.Insert(0, "No food is adding to this.\n");
            // The recovery, with the status effects' multipliers applied.
            try {
                if (which == 0) {
                    float hr = 0f;
                    // Health regen is the sum of the foods' regen, times the status-effect
                    // multiplier, divided by 10: foods of 2 and 3 with multiplier 1 give "0.5/s".
                    foreach (var f in p.GetFoods()) if (f.m_item != null) hr += f.m_item.m_shared.m_foodRegen;
                    hr *= SeMult(p, "ModifyHealthRegen") / 10f;
                    sb.Append(Line2("Regen", Per(hr))).Append('\n');
                } else if (which == 1) {
                    // The player's own regen fields.
                    if (_fStamRegen == null) { _fStamRegen = AccessTools.Field(typeof(Player), "m_staminaRegen"); _fStamMult = AccessTools.Field(typeof(Player), "m_staminaRegenTimeMultiplier"); }
                    // Both fields are looked up together the first time and read from the player.
                    float baseR = Convert.ToSingle(_fStamRegen.GetValue(p)), tmul = Convert.ToSingle(_fStamMult.GetValue(p));
                    float rest = SeMult(p, "ModifyStaminaRegen");
                    // Regen with the effect multiplier, and again with the time multiplier added.
                    // Base 6, time multiplier 1 and effect multiplier 1 show "6 to 12/s"; when the
                    // two differ by 0.05 or less, only one number is shown.
                    float rested = baseR * rest, waited = baseR * (1f + tmul) * rest;
                    sb.Append(Line2("Regen", waited - rested > 0.05f ? Num1(rested) + " to " + Per(waited) : Per(rested))).Append('\n');
                }
            } catch (System.Exception ex) { if (!_regenErr) { _regenErr = true; VeldeVelPlugin.Log.LogWarning("Regen: " + ex.Message); } }
            body = sb.ToString().TrimEnd('\n');
        }
        static bool _regenErr;
        /// <summary>
        /// Below 10, one decimal that is dropped when zero (2.5 gives "2.5", 3 gives "3"); from 10
        /// up, whole numbers. Invariant culture keeps the decimal point a dot.
        /// </summary>
        static string Num1(float v) { return v.ToString(v >= 10f ? "0" : "0.#", CultureInfo.InvariantCulture); }
        static string Per(float v) { return Num1(v) + "/s"; }
        static FieldInfo _fStamRegen, _fStamMult;

        // Runs one of SEMan's modifier methods on 1 to get its multiplier; the method lookups are cached by name.
        static readonly Dictionary<string, MethodInfo> SeMethods = new Dictionary<string, MethodInfo>();
        static readonly object[] SeArg = new object[1];
        /// <summary>
        /// The modifier method changes its argument by reference, so 1 goes in and the multiplier
        /// comes back in the same reused array, which is cleared afterwards. Returns 1 when there
        /// is no SEMan or no such method.
        /// </summary>
        static float SeMult(Player p, string method)
        {
            var sem = p.GetSEMan();
            if (sem == null) return 1f;
            if (!SeMethods.TryGetValue(method, out var mi)) { mi = AccessTools.Method(typeof(SEMan), method); SeMethods[method] = mi; }
            if (mi == null) return 1f;
            SeArg[0] = 1f;
            mi.Invoke(sem, SeArg);
            float r = Convert.ToSingle(SeArg[0]);
            SeArg[0] = null;
            return r;
        }

        // The number on the Armor row, where it comes from: each worn armour piece, and whatever is left over,
        // which comes from status effects.
        static readonly HashSet<string> ArmourKinds = new HashSet<string> { "Helmet", "Chest", "Legs", "Shoulder" };
        static void ArmourBreakdown(Player p, out string title, out string body)
        {
            LastIcons.Clear();
            // Total armour 58 with worn pieces of 20, 20 and 14 leaves 4, shown as "Status
            // effects: +4"; a difference under 0.5 in size gets no line.
            float total = p.GetBodyArmor();
            title = "Armor" + "\t" + Mathf.RoundToInt(total);
            var sb = new System.Text.StringBuilder();
            float sum = 0f;
            foreach (var it in p.GetInventory().GetAllItems())
            {
                // Only equipped items whose type name is one of the four armour kinds are counted.
                if (!it.m_equipped || !ArmourKinds.Contains(Equipment.TypeName(it.m_shared.m_itemType))) continue;
                float a = it.GetArmor();
                if (a < 0.5f) continue;   // cape or mask with no armour of its own type
                sum += a;
                string nm = HoverTips.Localize(it.m_shared.m_name);
                sb.Append(Line2(nm, Mathf.RoundToInt(a).ToString())).Append('\n');
                LastIcons.Add(new KeyValuePair<string, Sprite>(nm.Replace(":", ""), it.GetIcon()));
            }
            float extra = total - sum;
            if (Mathf.Abs(extra) >= 0.5f) sb.Append(Line2("Status effects", (extra > 0 ? "+" : "") + Mathf.RoundToInt(extra))).Append('\n');
            // Put at the top when no worn piece added armour, above any status-effect line.
            if (sum < 0.5f) sb.Insert(0, "No armor worn.\n");
            body = sb.ToString().TrimEnd('\n');
        }

        static readonly string[] Vals = new string[5];
        static readonly int[] ValA = new int[5], ValB = new int[5];
        static readonly Color[] Cols = new Color[5];
        static readonly bool[] Shown = new bool[5];
        /// <summary>
        /// The string is rebuilt only when the numbers change, so unchanged frames keep the same
        /// string.
        /// </summary>
        static void Val(int i, int a, int b, bool pair)
        {
            if (Vals[i] != null && ValA[i] == a && ValB[i] == b) return;
            ValA[i] = a; ValB[i] = b;
            // Pairs read "current / max". Armour passes 0 as b and shows just its own number.
            Vals[i] = pair ? a + " / " + b : a.ToString();
        }

        /// <summary>
        /// Fills the shared static arrays and hands them back; a vital whose max is 0.5 or less,
        /// such as eitr with no eitr food, is marked hidden.
        /// </summary>
        static string[] Values(Player p, out Color[] cols, Color weightColour, out bool[] show)
        {
            Shown[0] = p.GetMaxHealth() > 0.5f;
            Shown[1] = p.GetMaxStamina() > 0.5f;
            Shown[2] = p.GetMaxEitr() > 0.5f;
            Shown[3] = true;
            Shown[4] = true;
            show = Shown;
            var inv = p.GetInventory();

            // The vitals in their bar colours, armour in grey, and the weight in the colour the caller gives.
            Cols[0] = new Color(1f, 0.5f, 0.45f);   // health: red
            Cols[1] = new Color(1f, 0.82f, 0.36f);   // stamina: yellow
            Cols[2] = new Color(0.78f, 0.62f, 1f);   // eitr: purple
            Cols[3] = new Color(0.8f, 0.84f, 0.88f);
            Cols[4] = weightColour;
            cols = Cols;

            // Rounded up, so 0.2 health shows 1 rather than 0.
            Val(0, Mathf.CeilToInt(p.GetHealth()), Mathf.CeilToInt(p.GetMaxHealth()), true);
            Val(1, Mathf.CeilToInt(p.GetStamina()), Mathf.CeilToInt(p.GetMaxStamina()), true);
            Val(2, Mathf.CeilToInt(p.GetEitr()), Mathf.CeilToInt(p.GetMaxEitr()), true);
            Val(3, Mathf.RoundToInt(p.GetBodyArmor()), 0, false);
            Val(4, Mathf.RoundToInt(inv.GetTotalWeight()), Mathf.RoundToInt(p.GetMaxCarryWeight()), true);
            return Vals;
        }

        /// <summary>
        /// Parented to _root, so this is only called after the root exists; the wood material is
        /// used when InventoryLayout has one.
        /// </summary>
        static Image Line()   // a thin divider in the panel's wood material
        {
            var go = new GameObject("RH_SheetLine", typeof(RectTransform));
            go.transform.SetParent(_root, false);
            var im = go.AddComponent<Image>();
            im.raycastTarget = false;
            var mat = InventoryLayout.WoodMaterial;
            if (mat != null) im.material = mat;
            return im;
        }
        /// <summary>
        /// Placed with a size of width by 2 in the wood-brown colour at the given alpha; the colour
        /// is only assigned when it differs.
        /// </summary>
        static void Bar(Image im, Vector2 at, float width, float alpha = 0.7f)
        {
            Tx.Anchored(im.rectTransform, at);
            Tx.Size(im.rectTransform, new Vector2(width, 2f));
            var c = new Color(0.55f, 0.42f, 0.25f, alpha);
            if (im.color != c) im.color = c;
        }
        /// <summary>
        /// Null components are ignored; the transform must be a RectTransform.
        /// </summary>
        static void Pos(Component t, Vector2 at, Vector2 size)
        {
            if (t == null) return;
            var rt = (RectTransform)t.transform;
            Tx.Anchored(rt, at);
            Tx.Size(rt, size);
        }
        /// <summary>
        /// Sets an enum property named "alignment" by member name through reflection. It does
        /// nothing when the type has no such property or the name isn't a member.
        /// </summary>
        static void Align(Component t, string how)
        {
            if (t == null) return;
            var p = AccessTools.Property(t.GetType(), "alignment");
            if (p != null && p.PropertyType.IsEnum)
                try { p.SetValue(t, Enum.Parse(p.PropertyType, how), null); } catch { }
        }
    }
}
