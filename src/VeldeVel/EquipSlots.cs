/*
 * Builds and refreshes a grid of eight equipment cells under an inventory panel, reading each
 * cell's item through Equipment.InSlot on the local inventory. Layout is the entry point on every
 * refresh: it builds the cell tree on first use or when the panel changes, places the cells, and
 * sets each cell's icon, silhouette or name, background, stack count and durability bar. The
 * durability bar is a clone of the player grid's native bar when one can be found (GameBar), and
 * the cell's own drawn bar otherwise. Silhouette finds and caches each slot's outline sprite from
 * the item database, using retry timers while the database is empty. GameTooltip copies the player
 * grid's tooltip component onto each cell and refills it through reflection. Hit maps a screen
 * point to a cell and its item, and RetintBars recolours the native bar fills.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // Eight equipped-gear slots drawn on the inventory panel: helmet, cape, chest, legs, trinket, two utility
    // slots and a key ring. Each slot shows its item's icon, stack count, durability bar and tooltip; an empty
    // slot shows a silhouette of the gear it takes, or its name when no silhouette is found.
    internal static class EquipSlots
    {
        // layout scratch, no per-frame allocations
        private static int _ownNumKey;
        /// <summary>
        /// Works with _ownNumKey as one cache of the "stack/max" text, shared by every cell; the
        /// key combines both numbers, so the string is rebuilt only when either of them differs
        /// from the last one formatted.
        /// </summary>
        private static string _ownNumText;
        /// <summary>
        /// The container that holds all eight cells. It is null until the first Layout and is
        /// rebuilt when Layout is given a different panel.
        /// </summary>
        private static RectTransform _root;
        // Embedded PNG art for the key-ring slot's silhouette.
        private const string KeyRingArt = "iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAYAAADDPmHLAAAJSUlEQVR42u2dfZBXVRnHnwMLQrCxSEKmEeIgrslbgGG+IEjlTFOTbehQDZU1OlNU/zTN6DQMTTU2mjUyiIk1xqKJpIX6RzqIY7jCYiBNqbA4zpAvjAwuLy5iwLKf/vidrW2959z7+917d8/93ec7szM793fvfV6+zzn3vD3niCgUCoVCoVAoFAqFQqFQKEoBUwYjgUkiskBE5ojIBSIySUTGichoe8sxEXlbRPaJyF4R2SEiTxtjXtMQKS7p5wHLgQ5qx27gx8DH1KPFIX460Ap0kx1OA48Dc9XD4RI/DrgH6CFfbAAmqMfDIv8rwGEGDoeB69Xzg0/8GcAaBg+/AYZrL2BwyG8UkT+JyKKEj+wSkadFpN229F+3rX+xvYGPishUEZknIleLyIyE790kIl8yxhzTIjmA5APtCUroO8AvgQtrkNFsn+1KIGcbMFqZGbhqf1MMIacseWMzalz+2r7ThyeL/jkoSgCsSdB3n5GD3FkJxhRWK0P5t/Z9eDTPqth+eh6L0eE6ZSof5384pqvXCjQMgB4NwDqPHp3AWcpY9o5fF1PyGwZQlwY7MujCfcpY9t/fHs83f/Qg6NQI7HXo1ANMV+ayc/YfPa39mYOo12zPnMN6ZS4bJ59nJ2OicEcA+t3p0K0bmKgMpnfwcoeDu4BxAeg3zg44ReEWZTC9g11979sD0vFXDh1fUgbTOXaip6V9YUB6XuTR89yQfTwk8Bi42nH978aYPaEoaYx5WUT+6fh5oQZA7ZjtuP5UgLpudlyfowFQO6Y6rm8PUNf2Km3QAEiAyY7rHQHq6tLpfA2A2jHGcf3NAHV9o0obNAASoNFxPcTVN11V2qABoNAAqKdS1VilDRoACXDUcf2cAHV1Dfgc0QCoHa8WqGs1tUobNAASYK/j+icD1PXSAnVZCxMAOxzXFwWoq0unndrUrBExk0EXB6RnYSeDihAEexyOfa/P/weBNuBWYHaOuswGfg5sAd6yS796gGMOHV9UBtM7fXkNOXvbgAUZ6rDIvrNa3KwMpnP8aODPKZI37wVGppA/ClibQv6DaeSXnfzxwK4MMni317J0zMp/ISP5Zyqj1Zf8LMjvxfPVlEQrf2eG8tu1JqguAFpzyOVfM8jy71Fmkzn/0zlt5tADXJlA/mdylH+FMhxPwPM57ujx7CDL36IM+51/SQIn7k1JwnSP/Dkp370nwT3TdCjYjZaY3x8QkWlS2ZYlDxktKd77hIhMF5F1KW0sdQ2wNWZnrrF9Wunbaiylmz3yn6vxnf/dIgYYAxzy3PuUMu0moNPjuN9GdNWerIGsTmAmcCYw3P6Ns9e6anjfE/2zk+0AlAtvKNPR5A+NcfT3I54ZDqwexG3iVgHDIvT6nueZf2sbwBED9i8xjDEnjTHfEZHrReTQAOp6SES+bIxZZow5FaVajJ0aABFk9ojIYc8tMz3PbhCRKSKyUkR6cg7SdSLSbIx5xHOfb5OqTq3v3Z+BtphGYFOCd8wDTuRQ3Z8CrkogfyxwxPOeTVoDuOEbqGkSkVWA8TjfiMh3RSSP/foaROSmBPJXiT8Z5Fkt6m4Hzk1QEu+PqgmAppiNpHrxnN1zoNPWFCfs/x0Jdx9dHzW7Z0v+HxI8f3FIPjcBBsF2Ebkk5rajUtkneJe1YaaIXGtrCR+2GGPmx8hvl/hFp++IyEYrHxGZJSJflPg0sGeMMQu0qPsJyHMy6PIE8hflKP8yZThZENyXAwGrq5C/Ngf5dyuzyQkYBfwtQ+e3ASOqlJ/lgpCt1chXVEi4LKNzf9qSdB8j5J8F7MhoNVKTMlo9AX/N4Jt7V5qSZ2uCtJ+jR5TN6h2/OKXTn8mywQUsSDFTeDq0rl/o3cCRIrJbRFxn9T0qlVTsZqkc/igictA+0yYiDxtjXspJt1lSmc+/XCrJoBNsN/CAVA6edC32WG+MWaJFO5mTfYkgr4bamLKbR3d6to2dquzGO/EcT5oVwLUFDt7fK8PxDnyglpU8Aek/xnOoRTcwRVl2O+9Sz5kA3UXZfx/4WRa5CWUjf4hNoXLhrgLZ4ts9/CR6EHWk077pIf8Q8KGC2XObbxmZMv7+1vP+atYCFsCmCcC7rjWBwEeU+f856xce8l+OWnRZELvu9Nh1hzJfcdJkWyJcuKbAtp3dbxeTvngXGK8B4N/84bE6sO9uj323lp38hR7nnAAuqAMbJ3oWqHYVrXGbpWOGAv/wBMBtdWTr7zx2/qSsAbDM45QDwJg6svV83CePHyndWgG7evagJwC+VYc23++x95ayBcBKjzNeAIbWoc3NnsMv3wYay0J+sx0OdeHKOrZ9g8fuHyZ8x5RCDyXbVGrnnnp1Hvwf99QCbwEf8Dx7kd246hSwtqgO+IKH/ONlmCQBNlaZ/j7NEt9d6Gllm8ff4TF+RUk+gbM8U977e1c7ATPsJ8N1771FM/xHHvJfB0aVqBH8F9/4R8zvfQfKJhbF4PEx6dKlWixp09ddOJpwlfHDwOR6GAnb6ku3ruMg2BxTul3EPw58omjfvNMeg+ZKCQFc5QmAIxF+2kBAp6VXY6gvu+c14DopKagcOoFn6dhJ2wOYUlQDl3gMfK/fTtrzShgAn/VtJefrFgMNhHwUDTAS2Ocx8FhENdcKTChZEPjSzRZH3D8MWGq71DuDbT8BK6r4xvWfI18BnFGSAPi8xxcvAkP6jKMsBV4JfsUUcG5Mds+BBF2dDuBzJQkCXwp6C3CjHSuJ3KI2RIMe9GX32JTrn9rhXx929ZaAOg+AFo8PDiYoLAtDMuZTMdk90/rVFK2e++eXpAYwMaujejy/7QdaQjFkSMxhCysdz83n/ecDPVSyxuCSmM2to7rQPyCkc4iAb8fM9j3kauXb4Flqp0WPA5NKFgBDYw6b6K0F9lniR4RmQFx2z/EkrXy72eM1UkIA34iZMPs60BCq8jfF7PEbdezLYlH0rwVe8fjxipCVv6HGRszGMk4Gefx4o+9gipAVH+WY4dod04W5XWn/Pz8Otw08F84OvTvzNTuODfAvmxkT1cqvu/X/GfpxmSereGwRDBhmz98Z4Wjl9+IGpTvSfyOANyP2SPhqPRjXZNPBt5VhlC+Fn+bZHVP2ADcDH6w3AxuUZoVCoVAoFAqFQqFQKBQKhUKhUCgUCoVCoVAoFAqFQqFQKBQKhSIj/Ac9exauVsdiBwAAAABJRU5ErkJggg==";

        /// <summary>
        /// Indexed by slot number 0..7, the same index used for Equipment.InSlot, Equipment.Labels,
        /// SlotTitles, GhostNames and the ghost caches. Make fills every entry at once when _root
        /// is built.
        /// </summary>
        private static readonly Slot[] Slots = new Slot[8];
        /// <summary>
        /// Before the first Layout this does nothing. The cells and their cached sprites, bars and
        /// tooltips stay in place for the next Layout.
        /// </summary>
        public static void Hide()
        {
            if (_root != null) Tx.Active(_root.gameObject, false);
        }
        /// <summary>
        /// cx is the grid's horizontal centre, and the midpoint of yTop and yBottom is its vertical
        /// centre; size is a cell's edge. Positions are offsets from the panel's pivot, because
        /// _root is anchored there with zero size. When 'at' is given, its entries replace the grid
        /// positions for matching indices.
        /// </summary>
        public static void Layout(RectTransform panel, float cx, float yTop, float yBottom, float size,
            int cols = 2, Vector2[] at = null)
        {
            Inventory inv = Equipment.Local;
            // With no local inventory, or with Equipment.On false, the grid is hidden and nothing
            // else is updated.
            if (inv == null || !Equipment.On) { Hide(); return; }
            // A different parent panel builds a fresh container and a fresh set of cells,
            // replacing every entry in Slots.
            if (_root == null || _root.parent != panel)
            {
                GameObject g = new GameObject("RH_EquipSlots", typeof(RectTransform));
                g.transform.SetParent(panel, false);
                _root = (RectTransform)g.transform;
                _root.anchorMin = _root.anchorMax = panel.pivot;
                _root.pivot = new Vector2(0.5f, 0.5f);
                _root.sizeDelta = Vector2.zero;
                for (int i = 0; i < Slots.Length; i++) Slots[i] = Make(_root, i);
            }
            Tx.Active(_root.gameObject, true);
            Tx.Last(_root);
            // Keeps the column count between 1 and 6; a value of 0 would otherwise divide by zero
            // in the row and column maths below.
            cols = Mathf.Clamp(cols, 1, 6);
            // The gap is 12% of a cell, and pitch is the distance between cell centres. For size
            // 64 the gap is 7.68 and the pitch is 71.68; with 2 columns there are 4 rows, so gridH
            // = 4*64 + 3*7.68 = 279.04.
            float gap = size * 0.12f, pitch = size + gap;
            // Rows are rounded up, so 8 cells in 3 columns make 3 rows, with two cells in the last
            // row.
            float rows = Mathf.Ceil(Slots.Length / (float)cols);
            float gridH = rows * size + (rows - 1) * gap;
            float ay = (yTop + yBottom) * 0.5f;
            for (int i = 0; i < Slots.Length; i++)
            {
                Slot s = Slots[i];
                int col = i % cols, row = i / cols;
                // Columns are centred on cx. With 2 columns and a pitch of 71.68, column 0 sits at
                // cx-35.84 and column 1 at cx+35.84.
                float sx = cx + (col - (cols - 1) * 0.5f) * pitch;
                // Row 0 is the top row. With size 64 and gridH 279.04, row 0 is at ay+107.52 and
                // row 3 at ay-107.52, which is symmetric about ay.
                float sy = ay + gridH * 0.5f - size * 0.5f - row * (size + gap);
                // Indices past the end of 'at' keep their grid position.
                if (at != null && i < at.Length) { sx = at[i].x; sy = at[i].y; }
                Tx.Anchored(s.Rt, new Vector2(sx, sy));
                Tx.Size(s.Rt, new Vector2(size, size));
                ItemDrop.ItemData it = Equipment.InSlot(inv, i);
                bool has = it != null;
                // Runs on every refresh; GameTooltip throttles its own rebuilds.
                GameTooltip(s, it, i);
                Sprite spr = has ? it.GetIcon() : null;
                if (s.Icon.sprite != spr) s.Icon.sprite = spr;
                RectTransform ir = s.Icon.rectTransform;
                Vector2 a = new Vector2(0.5f, 0.5f);
                // Make anchors the icon at 10%–90% of the cell. Here it is switched to a centred
                // point with an explicit size of 80% of the cell, which keeps it square as 'size'
                // changes.
                if (ir.anchorMin != a || ir.anchorMax != a || ir.pivot != a)
                    ir.anchorMin = ir.anchorMax = ir.pivot = a;
                Tx.Anchored(ir, Vector2.zero);
                Tx.Size(ir, new Vector2(size * 0.8f, size * 0.8f));
                if (ir.localScale != Vector3.one) ir.localScale = Vector3.one;
                Tx.Enabled(s.Icon, spr != null);
                // An item in a slot below Equipment.Kinds.Length that is not equipped is drawn at
                // 45% alpha; slots at or past that length are drawn opaque.
                Color ic = has && i < Equipment.Kinds.Length && !it.m_equipped
                    ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
                if (s.Icon.color != ic) s.Icon.color = ic;
                // The name text is created once per cell; GameText.Place passes the size again
                // each time the name is shown.
                if (s.Name == null)
                    s.Name = GameText.Shadowed(s.Rt, size * 0.22f, new Color(1f, 1f, 1f, 0.5f), false);
                // Silhouette can return null while the item database is still empty. In that case
                // neither the silhouette nor the name shows until a search completes.
                Sprite gh = !has && VeldeVelPlugin.ArmourSilhouettes.Value ? Silhouette(i) : null;
                if (s.Ghost.sprite != gh) s.Ghost.sprite = gh;
                Tx.Enabled(s.Ghost, gh != null);
                if (gh != null)
                {
                    Color gc = VeldeVelPlugin.SilhouetteColor.Value;
                    if (s.Ghost.color != gc) s.Ghost.color = gc;
                }
                // The name needs an empty slot, no silhouette, and NameInstead, which holds when
                // silhouettes are turned off or a finished search found nothing.
                bool wantName = !has && gh == null && NameInstead(i);
                if (s.Name != null)
                    foreach (Component nc in s.Name) Tx.Active(nc.gameObject, wantName);
                bool noBack = VeldeVelPlugin.InventoryHideEmptyBacks.Value;
                // With empty backs hidden, every back is transparent and the well is turned off.
                // Otherwise only empty cells get the 35% black back.
                Color bc = (has || noBack) ? new Color(0f, 0f, 0f, 0f) : new Color(0f, 0f, 0f, 0.35f);
                if (s.Back.color != bc) s.Back.color = bc;
                Tx.Enabled(s.Well, !noBack);
                SlotBorder.Show(s.Rt, noBack, !has);
                // The armour is rounded to a whole number; empty slots pass 0.
                ArmourDot(s, size, has ? Mathf.RoundToInt(it.GetArmor()) : 0);
                // The count shows only for items that can stack, that is, with a maximum stack
                // above 1.
                bool shows = has && it.m_shared.m_maxStackSize > 1;
                // The SlotCount widget is created the first time a stackable item appears. If it
                // comes back null, the cell's own label is used instead.
                if (shows && s.Cnt == null) s.Cnt = SlotCount.Make(s.Rt);
                // Once the widget exists, a non-stackable or empty slot passes 0/0 to it.
                if (s.Cnt != null) SlotCount.Show(s.Cnt, shows ? it.m_stack : 0, shows ? it.m_shared.m_maxStackSize : 0);
                bool ownTxt = shows && s.Cnt == null;
                Tx.Enabled(s.Label, ownTxt);
                if (ownTxt)
                {
                    // Packs stack and maximum into one int. Stack 20 with maximum 50 gives
                    // 20*100003 + 50 = 2000110.
                    int nk = it.m_stack * 100003 + it.m_shared.m_maxStackSize;
                    if (nk != _ownNumKey || _ownNumText == null)
                    {
                        _ownNumKey = nk;
                        _ownNumText = NumberText.Int(it.m_stack) + "/" + NumberText.Int(it.m_shared.m_maxStackSize);
                    }
                    // The font follows the cell size but never drops below 11.
                    s.Label.SetText(_ownNumText, Mathf.Max(11f, size * 0.24f), VeldeVelPlugin.Font.Value);
                    s.Label.Shadow = 1.3f;
                    if (s.Label.color != Color.white) s.Label.color = Color.white;
                    // The label sits right of and below the centre: for size 64 that is (7.68,
                    // -20.48).
                    Tx.Anchored(s.Label.rectTransform, new Vector2(size * 0.12f, -size * 0.32f));
                }
                if (wantName && s.Name != null)
                    GameText.Place(s.Name, Vector2.zero, Equipment.Labels[i], size * 0.9f, size * 0.22f,
                        new Color(1f, 1f, 1f, 0.5f));
                bool showDur = has && it.m_shared.m_useDurability;
                // A true result means the native bar handled this cell, including hiding itself
                // when there is no durability, so the drawn bar is turned off. It is false only
                // when no native bar could be cloned.
                if (GameBar(s, size, showDur ? it : null))
                {
                    Tx.Enabled(s.DurBack, false);
                    Tx.Enabled(s.Dur, false);
                    continue;
                }
                Tx.Enabled(s.DurBack, showDur);
                Tx.Enabled(s.Dur, showDur);
                if (!showDur) continue;
                float f = Mathf.Clamp01(it.GetDurabilityPercentage());
                // The drawn bar spans 80% of the cell and is at least 2 px tall: for size 64, bw =
                // 51.2 and bh = 3.2.
                float bw = size * 0.8f, bh = Mathf.Max(2f, size * 0.05f);
                Tx.Size(s.DurBack.rectTransform, new Vector2(bw, bh));
                // The bar's bottom edge sits 2 px above the cell's bottom: for size 64 its centre
                // y is -32 + 1.6 + 2 = -28.4.
                Tx.Anchored(s.DurBack.rectTransform, new Vector2(0f, -size * 0.5f + bh * 0.5f + 2f));
                Tx.Size(s.Dur.rectTransform, new Vector2(bw * f, bh));
                // The fill is left-aligned with the back. With f = 0.5 and bw = 51.2, the fill is
                // 25.6 wide and centred at -12.8, so its left edge is at -25.6, the same as the
                // back's.
                Tx.Anchored(s.Dur.rectTransform, new Vector2(-bw * 0.5f + bw * f * 0.5f, -size * 0.5f + bh * 0.5f + 2f));
                // The same colour mapping as the native bar in GameBar, so the drawn bar and the
                // native bar agree.
                Color dc = VeldeVelPlugin.DurabilityColors.Value ? HotbarScaler.DurabilityColor(f) : Color.white;
                if (s.Dur.color != dc) s.Dur.color = dc;
            }
        }
        // The armour badge in the slot's corner. It is switched off; the rest sizes and fills it when on.
        private static void ArmourDot(Slot s, float size, int armour)
        {
            bool on = false;
            Tx.Active(s.Dot.gameObject, on);
            if (!on) return;
            float d = size * 0.29f;
            float w = d * 0.85f;
            Tx.Size(s.Dot.rectTransform, new Vector2(w, d));
            Tx.Anchored(s.Dot.rectTransform, new Vector2(-w * 0.3f, -d * 0.3f));
            Tx.Last(s.Dot.transform);                        // stays above the icon
            if (s.DotNum == null)
                s.DotNum = GameText.Shadowed(s.Dot.transform, d * 0.5f, Color.white, false);
            GameText.Place(s.DotNum, new Vector2(0f, d * 0.05f), armour.ToString(), w * 0.8f, d * 0.5f, Color.white);
        }

        // Reapplies the durability colours to the native bars of the equipped items.
        internal static void RetintBars()
        {
            // Does nothing when durability colours are off, before the first Layout, or while the
            // grid is inactive in the hierarchy.
            if (!VeldeVelPlugin.DurabilityColors.Value || _root == null || !_root.gameObject.activeInHierarchy) return;
            Inventory inv = Equipment.Local;
            if (inv == null) return;
            for (int i = 0; i < Slots.Length; i++)
            {
                Slot s = Slots[i];
                // Skips cells with no cloned native bar; their drawn bar is coloured in Layout.
                if (s == null || s.GameFill == null) continue;
                ItemDrop.ItemData it = Equipment.InSlot(inv, i);
                if (it == null || !it.m_shared.m_useDurability) continue;
                // Reads the durability again on each call, so the colour matches the item's
                // current state.
                Color c = HotbarScaler.DurabilityColor(Mathf.Clamp01(it.GetDurabilityPercentage()));
                foreach (Graphic g in s.GameFill)
                    if (g != null && g.color != c) g.color = c;
            }
        }
        // An empty slot shows its name when silhouettes are off, or when the search found no item to outline it.
        private static bool NameInstead(int i) =>
            !VeldeVelPlugin.ArmourSilhouettes.Value
            || (i >= 0 && i < Ghosts.Length && GhostSearched[i] && Ghosts[i] == null);


        // An item prefab's first icon, or null.
        private static Sprite IconOf(ItemDrop d)
        {
            // Any exception while reading the prefab's data is taken as "no icon".
            try
            {
                ItemDrop.ItemData.SharedData s = d == null ? null : d.m_itemData?.m_shared;
                return s == null || s.m_icons == null || s.m_icons.Length == 0 ? null : s.m_icons[0];
            }
            catch { return null; }
        }

        // The key-ring slot's silhouette, decoded from the embedded art; the drawn satchel is the fallback.
        private static Sprite KeyRingShape()
        {
            // The 2×2 size is only a starting size: LoadImage resizes the texture to the decoded
            // image, which is why the sprite's rect reads tex.width and tex.height afterwards.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // If decoding fails, the slot uses the satchel drawn in code. The result is cached by
            // Silhouette in Ghosts[7], so this runs once per successful call there.
            if (!tex.LoadImage(Convert.FromBase64String(KeyRingArt))) return SatchelShape();
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f);
        }

        // A satchel drawn in code: a rounded bag body with a flap line and clasp cut out, and a strap above.
        // Coverage is super-sampled 3×3 per texel rather than 0/1 per texel, so the edges are smooth.
        private static Sprite SatchelShape()
        {
            // Body: qa and qb are the distances beyond the rectangle x 16..48, y 14..36. Points
            // within 6 units of it (36 = 6²) are inside, so the bag spans x 10..54, y 8..42 with
            // rounded corners.
            bool Inside(float x, float y)
            {
                // Coordinates in a 64px grid, y upward.
                float qa = Mathf.Max(Mathf.Abs(x - 32f) - 16f, 0f), qb = Mathf.Max(Mathf.Abs(y - 25f) - 11f, 0f);
                bool body = qa * qa + qb * qb <= 36f;
                // The flap line is a band at y 29..31 across x 12..52, broken where |x-32| ≤ 5 so
                // that it leaves a gap at the centre above the clasp.
                bool flap = y >= 29f && y <= 31f && x >= 12f && x <= 52f && Mathf.Abs(x - 32f) > 5f;
                bool clasp = x >= 29.5f && x <= 34.5f && y >= 24f && y <= 27f;
                float dx = x - 32f, dy = y - 40f;
                // k is an elliptical radius around (32,40), with y stretched by 1/sqrt(0.55). On
                // the centre line the ring k 15..19 covers y ≈ 51.1..54.1; just above y = 40 it
                // covers x 13..17 and 47..51.
                float k = Mathf.Sqrt((dx * dx) / 1.0f + (dy * dy) / 0.55f);
                // Only the upper half of the ring (y > 40) is kept, which forms an arch above the
                // bag.
                bool strap = y > 40f && k >= 15f && k <= 19f;
                return (body && !flap && !clasp) || strap;
            }
            const int n = 64;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int hit = 0;
                    // Nine samples per texel, at offsets 1/6, 1/2 and 5/6 on each axis.
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                            if (Inside(x + (sx + 0.5f) / 3f, y + (sy + 0.5f) / 3f)) hit++;
                    // Alpha is 255*hit/9 in integer maths, so 4 hits give 113 and 9 hits give 255.
                    // Row 0 of the pixel array is the texture's bottom row, which matches Inside's
                    // upward y.
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(255 * hit / 9));
                }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), 100f);
        }

        // Item prefabs whose icons outline each empty slot, tried in order before a scan by item type.
        private static readonly string[][] GhostNames = new string[][]
        {
            new string[] { "HelmetLeather", "HelmetBronze" },
            new string[] { "CapeDeerHide", "CapeTrollHide" },
            new string[] { "ArmorLeatherChest", "ArmorBronzeChest" },
            new string[] { "ArmorLeatherLegs", "ArmorBronzeLegs" },
            new string[0],
            new string[] { "BeltStrength" },
            new string[] { "BeltStrength" },
            new string[] { "CryptKey" },
        };
        /// <summary>
        /// The cached outline sprite for each slot. A null here together with GhostSearched set
        /// means a search finished and found nothing.
        /// </summary>
        private static readonly Sprite[] Ghosts = new Sprite[8];
        /// <summary>
        /// Set after any completed search. It lets NameInstead show the name, and it limits the "no
        /// item found" log message to the first miss.
        /// </summary>
        private static readonly bool[] GhostSearched = new bool[8];

        /// <summary>
        /// Retry time while the item database is still empty, shared by all slots.
        /// </summary>
        private static float _ghostTry;
        /// <summary>
        /// Each slot's own retry time after a search that found nothing.
        /// </summary>
        private static readonly float[] GhostRetry = new float[8];
        /// <summary>
        /// Returns a cached sprite when there is one. Otherwise it tries the slot's named prefabs
        /// in order and then scans the whole item database by item type. Null is returned while the
        /// retry timers are running.
        /// </summary>
        internal static Sprite Silhouette(int i)
        {
            // An out-of-range slot has no silhouette.
            if (i < 0 || i >= Ghosts.Length) return null;
            if (Ghosts[i] != null) return Ghosts[i];
            // The key ring has its own art; no item list is needed.
            if (i == 7) { GhostSearched[i] = true; return Ghosts[i] = KeyRingShape(); }
            // Retries later while the item database is not yet filled.
            if (UnityEngine.Time.unscaledTime < _ghostTry || UnityEngine.Time.unscaledTime < GhostRetry[i]) return null;
            ObjectDB db = ObjectDB.instance;
            // An empty or missing database sets the shared retry time 0.25 s ahead and leaves
            // GhostSearched false, so the name stays hidden meanwhile.
            if (db == null || db.m_items == null || db.m_items.Count == 0) { _ghostTry = UnityEngine.Time.unscaledTime + 0.25f; return null; }
            // The first named prefab that yields an icon wins and is cached. Slot 4 has no names
            // and goes straight to the type scan.
            foreach (string name in GhostNames[i])
            {
                ItemDrop d = null;
                // A failing lookup counts as a missing prefab.
                try { d = db.GetItemPrefab(name)?.GetComponent<ItemDrop>(); } catch { }
                Sprite s = IconOf(d);
                if (s != null) { GhostSearched[i] = true; return Ghosts[i] = s; }
            }
            // The wanted type name comes from Equipment.Kinds for slots within its length. Past
            // that, slot 6 wants "Utility" and any other slot wants nothing. It is compared with
            // the item type enum's ToString.
            string want = i < Equipment.Kinds.Length ? Equipment.Kinds[i] : (i == 6 ? "Utility" : null);
            // The ordinally first prefab name wins, so the choice does not depend on the list's order.
            string bestName = null;
            Sprite best = null;
            // A slot with no wanted type is marked searched with no sprite, so NameInstead shows
            // its name.
            if (want == null) { GhostSearched[i] = true; return Ghosts[i] = null; }
            foreach (GameObject o in db.m_items)
            {
                ItemDrop d = o == null ? null : o.GetComponent<ItemDrop>();
                string type = null;
                try { type = d == null ? null : d.m_itemData?.m_shared?.m_itemType.ToString(); } catch { }
                if (type != want) continue;
                Sprite s = IconOf(d);
                if (s == null) continue;
                // Ordinal comparison orders by character code: "HelmetBronze" sorts before
                // "HelmetLeather" because 'B' < 'L'.
                if (bestName == null || string.CompareOrdinal(o.name, bestName) < 0) { bestName = o.name; best = s; }
            }
            // A miss is retried after a while, as the item list may still grow; hits are cached.
            if (best == null) GhostRetry[i] = UnityEngine.Time.unscaledTime + 10f;
            // GhostSearched is still false only on the first completed search, so a slot logs its
            // miss once.
            if (best == null && !GhostSearched[i])
                VeldeVelPlugin.Log.LogInfo("VeldeVel: no item found to outline the "
                    + Equipment.Labels[i] + " slot; its name shows instead.");
            GhostSearched[i] = true;
            return Ghosts[i] = best;
        }

        /// <summary>
        /// Builds one cell. The Back image sits on the cell object itself, so it is drawn before
        /// all its children. The children are drawn in the order they are added: well, silhouette,
        /// icon, bar back, bar fill, label, badge. Each later child is drawn over the earlier ones.
        /// </summary>
        private static Slot Make(RectTransform parent, int i)
        {
            Slot s = new Slot();
            GameObject go = new GameObject("Slot" + i, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            s.Rt = (RectTransform)go.transform;
            s.Rt.anchorMin = s.Rt.anchorMax = s.Rt.pivot = new Vector2(0.5f, 0.5f);
            GameObject w = new GameObject("RH_Well", typeof(RectTransform));
            w.transform.SetParent(go.transform, false);
            RectTransform wr = (RectTransform)w.transform;
            wr.anchorMin = Vector2.zero;
            wr.anchorMax = Vector2.one;
            // The well reaches 6 px past every edge of the cell, so it shows as a soft rim around
            // the cell.
            wr.offsetMin = new Vector2(-6f, -6f);
            wr.offsetMax = new Vector2(6f, 6f);
            s.Well = w.AddComponent<Image>();
            s.Well.raycastTarget = false;
            s.Well.sprite = WellSprite();
            s.Well.type = Image.Type.Sliced;
            s.Well.color = new Color(0f, 0f, 0f, 0.42f);
            s.Back = go.AddComponent<Image>();
            s.Back.color = new Color(0f, 0f, 0f, 0.35f);
            // The back is the only image in the cell that takes raycasts; every child is made
            // non-raycast.
            s.Back.raycastTarget = true;
            s.Ghost = Child(go.transform, "RH_Silhouette", true);
            // The silhouette fills the middle 66% of the cell and keeps its aspect ratio.
            s.Ghost.rectTransform.anchorMin = new Vector2(0.17f, 0.17f);
            s.Ghost.rectTransform.anchorMax = new Vector2(0.83f, 0.83f);
            s.Ghost.preserveAspect = true;
            // Starts disabled; Layout turns it on once a sprite is found.
            s.Ghost.enabled = false;
            // These fill anchors are replaced by Layout with a centred, explicitly sized rect.
            s.Icon = Child(go.transform, "Icon", true);
            s.Icon.preserveAspect = true;
            // The drawn bar's parts are centred points; Layout sizes and places them.
            s.DurBack = Child(go.transform, "DurBack", false);
            s.DurBack.color = new Color(0f, 0f, 0f, 0.6f);
            s.Dur = Child(go.transform, "Dur", false);
            s.Label = DigitText.Create("Label", go.transform);
            s.Label.rectTransform.anchorMin = s.Label.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            // The armour badge in the top-right corner, shown or hidden by ArmourDot.
            s.Dot = Child(go.transform, "ArmourDot", false);
            // Without the skin's shield sprite, the badge uses the shared circle tinted a dark
            // slate.
            Sprite shield = Skin.Load("badge_shield");
            s.Dot.sprite = shield != null ? shield : FoodLayout.SharedCircle();
            s.Dot.color = shield != null ? Color.white : new Color(0.24f, 0.29f, 0.35f, 0.95f);
            // Anchored at the cell's top-right corner.
            s.Dot.rectTransform.anchorMin = s.Dot.rectTransform.anchorMax = new Vector2(1f, 1f);
            return s;
        }
        private static Sprite _well;
        private static Sprite WellSprite()
        {
            // Built once and shared by every cell's well.
            if (_well != null) return _well;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // ex and ey are the distances outside the inner square 18..45 on each axis.
                    // Alpha falls from 1 at that square to 0 at 18 px from it, then goes through
                    // smoothstep. For example, x = 9, y = 30 gives d = 9 and a = 0.5, which
                    // smoothsteps to 0.5 and gives alpha 127; a corner texel is at d ≈ 25.5 and is
                    // fully transparent.
                    float ex = Mathf.Max(0f, 18f - x, x - 45), ey = Mathf.Max(0f, 18f - y, y - 45);
                    float d = Mathf.Sqrt(ex * ex + ey * ey);
                    float a = Mathf.Clamp01(1f - d / 18f);
                    a = a * a * (3f - 2f * a);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply();
            // An 18 px border on every side makes the sliced image keep the soft edge at its own
            // width when the well is stretched.
            _well = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect, new Vector4(18f, 18f, 18f, 18f));
            return _well;
        }
        private static Image Child(Transform parent, string name, bool fill)
        {
            GameObject g = new GameObject(name, typeof(RectTransform));
            g.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)g.transform;
            // Fill children cover 10%–90% of the cell; the others are zero-size centred points
            // until Layout sizes them.
            if (fill)
            {
                r.anchorMin = new Vector2(0.1f, 0.1f);
                r.anchorMax = new Vector2(0.9f, 0.9f);
                r.offsetMin = r.offsetMax = Vector2.zero;
            }
            else
            {
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            }
            Image im = g.AddComponent<Image>();
            im.raycastTarget = false;
            return im;
        }
        /// <summary>
        /// Same as the overload below, with the slot index thrown away.
        /// </summary>
        public static bool Hit(Vector2 screen, out ItemDrop.ItemData item, out Rect r)
            => Hit(screen, out item, out r, out _);
        public static bool Hit(Vector2 screen, out ItemDrop.ItemData item, out Rect r, out int slot)
        {
            // The outputs are reset first, so a false result leaves a null item, a default rect
            // and slot -1.
            item = null; r = default; slot = -1;
            if (_root == null || !_root.gameObject.activeInHierarchy) return false;
            // A popup over the point takes the hover.
            if (HoverTips.UnderPopup(screen)) return false;
            Inventory inv = Equipment.Local;
            if (inv == null) return false;
            for (int i = 0; i < Slots.Length; i++)
            {
                // The first cell containing the point wins, so when positions passed through 'at'
                // overlap, the lowest index is reported. An empty cell still counts as a hit, with
                // a null item.
                if (Slots[i] == null || !HoverTips.Over(Slots[i].Rt, screen, out r)) continue;
                item = Equipment.InSlot(inv, i);
                slot = i;
                return true;
            }
            return false;
        }
        // Reflection handles for the native durability bar and item tooltip.
        private static MethodInfo _barSet, _barMax;
        /// <summary>
        /// These handles are looked up from the first element or bar found and are shared by all
        /// cells.
        /// </summary>
        private static FieldInfo _elDur, _barWidth, _barFill;
        /// <summary>
        /// _fullW caches the width GuiBar measures in once it is found; _fullLook is the earliest
        /// time of the next lookup.
        /// </summary>
        private static float _fullW, _fullLook;
        private static MethodInfo _createTip;
        private static FieldInfo _elTip, _topic, _text;
        /// <summary>
        /// Matched by index to Slots; used as the tooltip title for empty slots.
        /// </summary>
        private static readonly string[] SlotTitles = { "Helmet", "Cape", "Chest", "Legs", "Trinket", "Equipment",
            "Equipment", "Key ring" };
        /// <summary>
        /// Holds one cell's objects and the state that throttles its refreshes. The Tip fields let
        /// GameTooltip skip rebuilds, and the GameBar fields track the cloned bar's width and the
        /// last fraction sent.
        /// </summary>
        private class Slot
        {
            public RectTransform Rt;
            public Image Back, Icon, DurBack, Dur;
            public DigitText Label;
            public Component[] Name;
            public Component Tip;
            public ItemDrop.ItemData TipItem;
            public float TipAt;
            public int TipSig;
            /// <summary>
            /// True after the empty-slot text has been written, so it is written once per run of
            /// empty frames.
            /// </summary>
            public bool TipEmpty;
            public Image Dot, Well, Ghost;
            public Component[] DotNum;
            public GameObject GameBar;
            public Component GameBarCtl;
            public Graphic[] GameFill;
            public float GameBarFull;
            public float GameBarW;
            public Component Cnt;
            /// <summary>
            /// -1 lies outside 0..1, so the first fraction always differs by more than 0.0005 and
            /// is sent to SetValue.
            /// </summary>
            public float GameBarF = -1f;
        }
        // Reused argument array for GuiBar.SetValue, so the per-frame call does not allocate.
        private static readonly object[] BarArg = new object[1];

        // The native durability GuiBar on an equipment cell: a clone of the player grid element's bar, scaled
        // to the cell. Returns false when no native bar can be had, so the cell draws its own.
        private static bool GameBar(Slot s, float size, ItemDrop.ItemData it)
        {
            // The clone is made on the first call that finds the player grid and an element with a
            // durability bar. Until then each call returns false and Layout draws its own bar.
            if (s.GameBar == null)
            {
                InventoryGui gui = InventoryGui.instance;
                InventoryGrid grid = gui != null ? gui.m_playerGrid : null;
                if (grid == null || grid.m_gridRoot == null) return false;
                if (_elDur == null) _elDur = AccessTools.Field(typeof(InventoryElement), "m_durability");
                InventoryElement el = grid.m_gridRoot.GetComponentInChildren<InventoryElement>(true);
                object dur = el != null ? _elDur?.GetValue(el) : null;
                // The element's m_durability field is accepted as either a GameObject or a
                // Component.
                GameObject proto = dur as GameObject ?? (dur as Component)?.gameObject;
                if (proto == null) return false;
                s.GameBar = UnityEngine.Object.Instantiate(proto, s.Rt, false);
                s.GameBar.name = "RH_Durability";
                RectTransform bt = (RectTransform)s.GameBar.transform;
                s.GameBarW = ((RectTransform)proto.transform).rect.width;
                float pw = ((RectTransform)el.transform).rect.width;
                Vector2 sz = bt.rect.size;
                // The clone is pinned to the cell's bottom centre and keeps its original size;
                // scale does the fitting.
                bt.anchorMax = bt.anchorMin = new Vector2(0.5f, 0f);
                bt.pivot = new Vector2(0.5f, 0f);
                bt.sizeDelta = sz;
                bt.anchoredPosition = Vector2.zero;
                // Scaled to 88% of the cell from the bar's own width (or the element's); the height setting
                // scales it vertically.
                float barScale = s.GameBarW > 1f ? size * 0.88f / s.GameBarW
                    : pw > 1f ? size / pw : 1f;
                bt.localScale = new Vector3(barScale, VeldeVelPlugin.InventoryDurabilityHeight.Value, 1f);
                // The controller is found by type name. Without it, no handles are set here, and
                // the bar shows as cloned but is still coloured below.
                s.GameBarCtl = s.GameBar.GetComponent("GuiBar");
                if (s.GameBarCtl != null)
                {
                    Type gt = s.GameBarCtl.GetType();
                    _barWidth = AccessTools.Field(gt, "m_width");
                    _barSet = AccessTools.Method(gt, "SetValue", new[] { typeof(float) });
                    _barMax = AccessTools.Method(gt, "SetMaxValue", new[] { typeof(float) });
                    // With a maximum of 1, SetValue takes the 0..1 durability fraction directly.
                    try { _barMax?.Invoke(s.GameBarCtl, new object[] { 1f }); } catch { }
                }
                // The fill images are the clone's children; the clone itself only when it has none.
                List<Graphic> fills = new List<Graphic>();
                // Inactive children are included, so fills that are hidden now are still
                // recoloured.
                foreach (Graphic g in s.GameBar.GetComponentsInChildren<Graphic>(true))
                    if (g.transform != s.GameBar.transform) fills.Add(g);
                if (fills.Count == 0)
                {
                    Graphic own = s.GameBar.GetComponent<Graphic>();
                    if (own != null) fills.Add(own);
                }
                s.GameFill = fills.ToArray();
            }
            bool show = it != null;
            Tx.Active(s.GameBar, show);
            // The bar is hidden when there is no durability, and true is still returned so Layout
            // keeps its own bar off.
            if (!show) return true;
            float prev = BarFull(s);
            // When BarFull reports a width above 1 that differs from the one last applied to this
            // cell, it is written into m_width. GameBarF is then reset so the next SetValue
            // redraws at that width. This is done only while the bar is active in the hierarchy.
            if (prev > 1f && Mathf.Abs(prev - s.GameBarFull) > 0.01f && _barWidth != null
                && s.GameBarCtl != null && s.GameBar.activeInHierarchy)
            {
                try
                {
                    _barWidth.SetValue(s.GameBarCtl, prev);
                    s.GameBarFull = prev;
                    s.GameBarF = -1f;
                }
                catch { s.GameBarFull = prev; }
            }
            float f = Mathf.Clamp01(it.GetDurabilityPercentage());
            // SetValue is called only when the fraction moves by more than 0.0005, reusing BarArg.
            if (_barSet != null && Mathf.Abs(f - s.GameBarF) > 0.0005f)
            {
                s.GameBarF = f;
                BarArg[0] = f;
                try { _barSet.Invoke(s.GameBarCtl, BarArg); } catch { }
            }
            if (VeldeVelPlugin.DurabilityColors.Value)
            {
                Color c = HotbarScaler.DurabilityColor(f);
                foreach (Graphic g in s.GameFill)
                    if (g != null && g.color != c) g.color = c;
            }
            return true;
        }
        // The full width GuiBar's m_width is expressed in, read off the element prefab (or the widest live
        // cell) and cached once found; until then it is looked up at most once a second.
        private static float BarFull(Slot s)
        {
            // Once a width above 1 is found, it is returned for good.
            if (_fullW > 1f) return _fullW;
            if (Time.unscaledTime < _fullLook)
                return s.GameBarW;
            _fullLook = Time.unscaledTime + 1f;
            InventoryGui gui = InventoryGui.instance;
            InventoryGrid grid = gui != null ? gui.m_playerGrid : null;
            // The handles come from GameBar; until they exist, the cell's prototype width is used.
            if (grid == null || grid.m_gridRoot == null || _elDur == null || _barWidth == null)
                return s.GameBarW;
            try
            {
                // The element prefab's bar is read first.
                InventoryElement pref = grid.m_elementPrefab != null ? grid.m_elementPrefab.GetComponent<InventoryElement>() : null;
                object pd = pref != null ? _elDur.GetValue(pref) as object : null;
                GameObject pg = pd as GameObject ?? (pd as Component)?.gameObject;
                Component pc = pg != null ? pg.GetComponent("GuiBar") : null;
                if (pc != null)
                {
                    if (_barFill == null) _barFill = AccessTools.Field(pc.GetType(), "m_bar");
                    // The prefab bar's m_bar rect width is used when it is above 1.
                    if (_barFill?.GetValue(pc) is RectTransform bt && bt.sizeDelta.x > 1f)
                        return _fullW = bt.sizeDelta.x;
                }
            }
            catch { }
            // Otherwise the widest live cell's bar width.
            float w = 0f;
            // Inactive elements are scanned too, and the largest m_width among them is kept.
            foreach (InventoryElement e in grid.m_gridRoot.GetComponentsInChildren<InventoryElement>(true))
            {
                object d = _elDur.GetValue(e);
                GameObject g = d as GameObject ?? (d as Component)?.gameObject;
                Component c = g != null ? g.GetComponent("GuiBar") : null;
                if (c == null) continue;
                try { w = Mathf.Max(w, (float)_barWidth.GetValue(c)); } catch { }
            }
            // Only a width above 1 is cached; otherwise another lookup follows a second later.
            return w > 1f ? _fullW = w : s.GameBarW;
        }
        // The native item tooltip on an equipment slot: a copy of the player grid element's tooltip component,
        // filled through the grid's own CreateItemTooltip.
        private static void GameTooltip(Slot s, ItemDrop.ItemData it, int i)
        {
            InventoryGui gui = InventoryGui.instance;
            InventoryGrid grid = gui != null ? gui.m_playerGrid : null;
            if (grid == null) return;
            // On first use, a component of the source's type is added to the cell. Every declared
            // instance field is then copied from the source, walking base types up to, but not
            // including, MonoBehaviour. Fields that fail to copy are skipped.
            if (s.Tip == null)
            {
                if (_elTip == null) _elTip = AccessTools.Field(typeof(InventoryElement), "m_tooltip");
                InventoryElement el = grid.m_gridRoot != null
                    ? grid.m_gridRoot.GetComponentInChildren<InventoryElement>(true) : null;
                Component src = el != null ? _elTip?.GetValue(el) as Component : null;
                if (src == null) return;
                Type ct = src.GetType();
                s.Tip = s.Rt.gameObject.AddComponent(ct);
                for (Type t = ct; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        try { f.SetValue(s.Tip, f.GetValue(src)); } catch { }
                // These handles are static and come from the type of the tooltip copied most
                // recently.
                _topic = AccessTools.Field(ct, "m_topic");
                _text = AccessTools.Field(ct, "m_text");
            }
            Behaviour b = s.Tip as Behaviour;
            if (it == null)
            {
                // Empty slots show the slot's title and a short note.
                if (b != null && !b.enabled) b.enabled = true;
                // The empty text is written once, when the slot becomes empty or on its first
                // empty refresh.
                if (s.TipItem != null || !s.TipEmpty)
                {
                    s.TipItem = null;
                    s.TipEmpty = true;
                    _topic?.SetValue(s.Tip, i >= 0 && i < SlotTitles.Length ? SlotTitles[i] : "Slot");
                    // Slot 7 gets its own note; every other slot says "Empty slot".
                    _text?.SetValue(s.Tip, i == 7 ? "Holds keys." : "Empty slot");
                }
                return;
            }
            s.TipEmpty = false;
            if (b != null && !b.enabled) b.enabled = true;
            // The same item is not checked again within a second of the last check.
            if (it == s.TipItem && Time.unscaledTime < s.TipAt) return;
            // The signature mixes stack, quality, rounded durability and equipped state. Stack 1,
            // quality 2, durability 100, equipped gives ((1*31+2)*31+100)*31+1 = 34814.
            int sig = (((it.m_stack * 31 + it.m_quality) * 31 + Mathf.RoundToInt(it.m_durability)) * 31
                      + (it.m_equipped ? 1 : 0));
            // If nothing changed, the next check is put off another second without rebuilding.
            if (it == s.TipItem && sig == s.TipSig) { s.TipAt = Time.unscaledTime + 1f; return; }
            s.TipItem = it;
            s.TipAt = Time.unscaledTime + 1f;
            s.TipSig = sig;
            if (_createTip == null) _createTip = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");
            // If the call throws, a warning is logged and the handle is cleared, so the next
            // rebuild looks the method up again.
            try { _createTip?.Invoke(grid, new object[] { it, s.Tip }); }
            catch (Exception e) { Quiet.Warn("Equipment slot tooltip: " + e.Message); _createTip = null; }
        }
    }
}
