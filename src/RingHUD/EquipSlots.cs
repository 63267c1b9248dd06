using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    // Equipment class chips for the inventory panel: one tile per armor slot (helmet, cape, chest, legs, trinket, belt).
    // Each tile shows the equipped item's own icon with its durability bar, or is empty.
    internal static class EquipSlots
    {
        private static readonly Slot[] Slots = new Slot[6];
        private static RectTransform _root;

        public static void Hide()
        {
            if (_root != null) Tx.Active(_root.gameObject, false);
        }

        private static readonly string[] SlotTitles = { "Helmet", "Cape", "Chest", "Legs", "Trinket", "Belt" };
        private static MethodInfo _barSet, _barMax;
        private static FieldInfo _elDur;
        private static MethodInfo _createTip;
        private static FieldInfo _elTip;
        private static FieldInfo _topic, _text;

        // Approximate body-silhouette icons for the empty slots. The slots are empty, so a known item of that class is borrowed
        // as a faint template, tinted with the silhouette colour. Leather armor is tried first, bronze where the slot can hold one.
        private static readonly string[][] GhostNames =
        {
            new[] { "HelmetLeather", "HelmetBronze" },
            new[] { "CapeDeerHide", "CapeTrollHide" },
            new[] { "ArmorLeatherChest", "ArmorBronzeChest" },
            new[] { "ArmorLeatherLegs", "ArmorBronzeLegs" },
            new string[0],  // trinket - no named candidate, so any item of its class is used
            new[] { "BeltStrength" }
        };

        private static readonly Sprite[] Ghosts = new Sprite[6];
        private static readonly bool[] GhostSearched = new bool[6];

        private static float _ghostTry;
        private static readonly float[] GhostRetry = new float[6];

        private static Image _bpBack;     // the backpack grid element's image, fetched once

        // A slot's name is drawn when silhouettes are switched off, or when no silhouette was found for the slot.
        private static bool NameInstead(int i)
        {
            return !RingHUDPlugin.ArmourSilhouettes.Value
                || (i >= 0 && i < 6 && GhostSearched[i] && Ghosts[i] == null);
        }

        private static Sprite IconOf(ItemDrop d)
        {
            try
            {
                var sh = d != null ? d.m_itemData?.m_shared : null;
                if (sh == null || sh.m_icons == null || sh.m_icons.Length == 0) return null;
                return sh.m_icons[0];
            }
            catch { return null; }
        }

        // The empty-slot silhouette for slot i, or null if nothing was found. Borrows the icon of the first matching prefab from the built-in candidate list,
        // else any item of the slot's class; a found icon is cached. While ObjectDB is still loading it re-tries after a quarter second, after a failed search after ten.
        private static Sprite Silhouette(int i)
        {
            if (i < 0 || i >= Ghosts.Length) return null;
            if (Ghosts[i] != null) return Ghosts[i];
            if (Time.unscaledTime < _ghostTry || Time.unscaledTime < GhostRetry[i]) return null;

            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0)
            {
                _ghostTry = Time.unscaledTime + 0.25f;
                return null;
            }
            foreach (string n in GhostNames[i])
            {
                ItemDrop d = null;
                try { d = db.GetItemPrefab(n)?.GetComponent<ItemDrop>(); } catch { }
                Sprite icon = IconOf(d);
                if (icon != null) { GhostSearched[i] = true; return Ghosts[i] = icon; }
            }
            string type = Equipment.Kinds[i];
            string pickName = null;
            Sprite pickIcon = null;
            // Ordered by prefab name so the substitute is the same every launch.
            foreach (var go in db.m_items)
            {
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                string t = null;
                try { t = d?.m_itemData?.m_shared?.m_itemType.ToString(); } catch { }
                if (t != type) continue;
                Sprite icon = IconOf(d);
                if (icon == null) continue;
                if (pickName == null || string.CompareOrdinal(go.name, pickName) < 0)
                {
                    pickName = go.name;
                    pickIcon = icon;
                }
            }
            if (pickIcon == null) GhostRetry[i] = Time.unscaledTime + 10f;  // nothing cached, so re-search later
            if (pickIcon == null && !GhostSearched[i])
                RingHUDPlugin.Log.LogInfo($"VeldeVel: no item found to outline the {Equipment.Labels[i]} slot; its name shows instead.");
            GhostSearched[i] = true;
            return Ghosts[i] = pickIcon;
        }

        private class Slot
        {
            public RectTransform Rt;
            public Image Back, Icon, DurBack, Dur;
            public DigitText Label;
            public Component[] Name;        // the empty-slot name (GuiText shadow pair)
            public Component Tip;           // a copy of the game's InventoryElement tooltip, for the hover card
            public ItemDrop.ItemData TipItem;
            public float TipAt;             // the copied text is rebuilt at most once a second, not every layout pass
            public bool TipEmpty;           // the stock "Empty slot" copy is already in the fields, so an empty slot does not rebuild it every pass
            public Image Dot;               // armour-value badge, top-right
            public Image Well;              // readability well behind the silhouette/name
            public Image Ghost;             // the empty-slot body silhouette, tinted
            public Component[] DotNum;      // the badge's value text
            public GameObject GameBar;      // durability bar cloned from the inventory grid's own element
            public Component GameBarCtl;    // its GuiBar component, for SetValue / SetMaxValue
            public Graphic[] GameFill;      // the clone's graphics, recoloured here and in RetintBars
            public float GameBarW;
        }

        // Build/position the six chips centred on (cx, midY) inside `panel`. `at`, when given, positions each chip explicitly.
        public static void Layout(RectTransform panel, float cx, float yTop, float yBottom, float size,
            int cols = 2, Vector2[] at = null)
        {
            Inventory inv = Equipment.Local;
            if (inv == null || !Equipment.On) { Hide(); return; }
            if (_root == null || _root.parent != panel)
            {
                var go = new GameObject("RH_EquipSlots", typeof(RectTransform));
                go.transform.SetParent(panel, false);
                _root = go.transform as RectTransform;
                _root.anchorMin = _root.anchorMax = panel.pivot;
                _root.pivot = new Vector2(0.5f, 0.5f);
                _root.sizeDelta = Vector2.zero;
                for (int i = 0; i < Slots.Length; i++) Slots[i] = Make(_root, i);
            }
            Tx.Active(_root.gameObject, true);
            Tx.Last(_root);
            cols = Mathf.Clamp(cols, 1, 6);
            float gap = size * 0.12f, pitch = size + gap;
            float rows = Mathf.Ceil(6f / cols);
            float totalH = rows * size + (rows - 1f) * gap;
            float midY = (yTop + yBottom) * 0.5f;
            for (int i = 0; i < Slots.Length; i++)
            {
                Slot s = Slots[i];
                int col = i % cols, row = i / cols;
                float px = cx + (col - (cols - 1) * 0.5f) * pitch;
                float py = midY + totalH * 0.5f - size * 0.5f - row * (size + gap);
                if (at != null && i < at.Length) { px = at[i].x; py = at[i].y; }
                Tx.Anchored(s.Rt, new Vector2(px, py));
                Tx.Size(s.Rt, new Vector2(size, size));
                ItemDrop.ItemData it = Equipment.InSlot(inv, i);
                bool has = it != null;
                GameTooltip(s, it, i);   // install the game's InventoryElement tooltip onto the chip (lazily, once) and keep it bound to the worn item
                Sprite spr = has ? it.GetIcon() : null;
                if (s.Icon.sprite != spr) s.Icon.sprite = spr;
                Tx.Enabled(s.Icon, spr != null);
                Tx.Enabled(s.Label, false);
                if (s.Name == null) s.Name = GameText.Shadowed(s.Rt, size * 0.22f, new Color(1f, 1f, 1f, 0.5f));
                // Approximate body silhouette behind the empty slot, tinted with the configured silhouette colour so an empty slot stays identifiable.
                Sprite noIcon = !has && RingHUDPlugin.ArmourSilhouettes.Value ? Silhouette(i) : null;
                if (s.Ghost.sprite != noIcon) s.Ghost.sprite = noIcon;
                Tx.Enabled(s.Ghost, noIcon != null);
                if (noIcon != null)
                {
                    Color g = RingHUDPlugin.SilhouetteColor.Value;
                    if (s.Ghost.color != g) s.Ghost.color = g;
                }
                bool showName = !has && noIcon == null && NameInstead(i);
                if (s.Name != null) foreach (var c in s.Name) Tx.Active(c.gameObject, showName);
                bool hideBack = RingHUDPlugin.InventoryHideEmptyBacks.Value;
                Color bc = has || hideBack ? new Color(0, 0, 0, 0) : new Color(0, 0, 0, 0.35f);
                if (s.Back.color != bc) s.Back.color = bc;
                Tx.Enabled(s.Well, !hideBack);
                SlotBorder.Show(s.Rt, hideBack, !has);
                ArmourDot(s, size, has ? Mathf.RoundToInt(it.GetArmor()) : 0);
                if (showName && s.Name != null)
                    GameText.Place(s.Name, Vector2.zero, Equipment.Labels[i], size * 0.9f, size * 0.22f, new Color(1f, 1f, 1f, 0.5f));
                // Durability bar: the game's own element, cloned from its grid slot. When that cannot be cloned, a plain bar is drawn instead.
                bool usesDur = has && it.m_shared.m_useDurability;
                if (GameBar(s, size, usesDur ? it : null))
                {
                    Tx.Enabled(s.DurBack, false);
                    Tx.Enabled(s.Dur, false);
                }
                else
                {
                    Tx.Enabled(s.DurBack, usesDur);
                    Tx.Enabled(s.Dur, usesDur);
                    if (usesDur)
                    {
                        float pct = Mathf.Clamp01(it.GetDurabilityPercentage());
                        float bw = size * 0.8f, bh = Mathf.Max(2f, size * 0.05f);
                        Tx.Size(s.DurBack.rectTransform, new Vector2(bw, bh));
                        Tx.Anchored(s.DurBack.rectTransform, new Vector2(0f, -size * 0.5f + bh * 0.5f + 2f));
                        Tx.Size(s.Dur.rectTransform, new Vector2(bw * pct, bh));
                        Tx.Anchored(s.Dur.rectTransform, new Vector2(-bw * 0.5f + bw * pct * 0.5f, -size * 0.5f + bh * 0.5f + 2f));
                        Color dc = RingHUDPlugin.DurabilityColors.Value ? HotbarScaler.DurabilityColor(pct) : UnityEngine.Color.white;
                        if (s.Dur.color != dc) s.Dur.color = dc;
                    }
                }
            }
        }

        // The armour-value badge, top right of the chip, its centre near the corner. The badge is currently switched off.
        private static void ArmourDot(Slot s, float size, int armour)
        {
            bool show = false;
            Tx.Active(s.Dot.gameObject, show);
            if (!show) return;
            float h = size * 0.29f, w = h * 0.85f;
            Tx.Size(s.Dot.rectTransform, new Vector2(w, h));
            Tx.Anchored(s.Dot.rectTransform, new Vector2(-w * 0.3f, -h * 0.3f));
            Tx.Last(s.Dot.transform);
            if (s.DotNum == null) s.DotNum = GameText.Shadowed(s.Dot.transform, h * 0.5f, Color.white);
            GameText.Place(s.DotNum, new Vector2(0f, h * 0.05f), armour.ToString(), w * 0.8f, h * 0.5f, Color.white);
        }

        // Re-apply the durability colour on every equipment bar currently on screen, when durability colours are on and the slots are visible.
        internal static void RetintBars()
        {
            if (!RingHUDPlugin.DurabilityColors.Value) return;
            if (_root == null || !_root.gameObject.activeInHierarchy) return;
            Inventory inv = Equipment.Local;
            if (inv == null) return;
            for (int i = 0; i < Slots.Length; i++)
            {
                Slot s = Slots[i];
                if (s == null || s.GameFill == null) continue;
                ItemDrop.ItemData it = Equipment.InSlot(inv, i);
                if (it == null || !it.m_shared.m_useDurability) continue;
                Color c = HotbarScaler.DurabilityColor(Mathf.Clamp01(it.GetDurabilityPercentage()));
                foreach (var g in s.GameFill)
                    if (g != null && g.color != c) g.color = c;
            }
        }

        // Clone the durability element from the inventory grid's InventoryElement onto the chip, once, and keep it set to the item's durability.
        // False when it cannot be cloned, so the caller draws its plain bar instead.
        private static bool GameBar(Slot s, float size, ItemDrop.ItemData it)
        {
            if (s.GameBar == null)
            {
                var inv = InventoryGui.instance;
                var grid = inv != null ? inv.m_playerGrid : null;
                if (grid == null || grid.m_gridRoot == null) return false;
                if (_elDur == null) _elDur = AccessTools.Field(typeof(InventoryElement), "m_durability");
                InventoryElement ie = grid.m_gridRoot.GetComponentInChildren<InventoryElement>(true);
                object dur = ie != null ? _elDur?.GetValue(ie) : null;
                GameObject src = dur as GameObject ?? (dur as Component)?.gameObject;
                if (src == null) return false;
                s.GameBar = UnityEngine.Object.Instantiate(src, s.Rt, false);
                s.GameBar.name = "RH_Durability";
                var br = s.GameBar.transform as RectTransform;
                s.GameBarW = ((RectTransform)src.transform).rect.width;
                float barOwnerW = ((RectTransform)ie.transform).rect.width;
                Vector2 barSize = br.rect.size;
                br.anchorMax = br.anchorMin = new Vector2(0.5f, 0f);
                br.pivot = new Vector2(0.5f, 0f);
                br.sizeDelta = barSize;
                br.anchoredPosition = Vector2.zero;
                // Scale the cloned element to the chip width; its height by the configured factor.
                float scale = barOwnerW > 1f ? size / barOwnerW : 1f;
                br.localScale = new Vector3(scale, RingHUDPlugin.InventoryDurabilityHeight.Value, 1f);
                s.GameBarCtl = s.GameBar.GetComponent("GuiBar");
                if (s.GameBarCtl != null)
                {
                    Type gt = s.GameBarCtl.GetType();
                    _barSet = AccessTools.Method(gt, "SetValue", new[] { typeof(float) });
                    _barMax = AccessTools.Method(gt, "SetMaxValue", new[] { typeof(float) });
                    try { _barMax?.Invoke(s.GameBarCtl, new object[] { 1f }); } catch { }
                }
                // The clone's graphics, kept so the durability colour can be re-applied to them.
                var tagged = new List<Graphic>();
                foreach (var g in s.GameBar.GetComponentsInChildren<Graphic>(true))
                    if (g.transform != s.GameBar.transform) tagged.Add(g);  // skip the root; keep the nested fill + border
                if (tagged.Count == 0) { Graphic self = s.GameBar.GetComponent<Graphic>(); if (self != null) tagged.Add(self); }
                s.GameFill = tagged.ToArray();
            }
            bool showBar = it != null;
            Tx.Active(s.GameBar, showBar);
            if (!showBar) return true;
            float pct = Mathf.Clamp01(it.GetDurabilityPercentage());
            try { _barSet?.Invoke(s.GameBarCtl, new object[] { pct }); } catch { }
            if (RingHUDPlugin.DurabilityColors.Value)  // set here too, so the colour is instant instead of waiting on the RetintBars pass
            {
                Color c = HotbarScaler.DurabilityColor(pct);
                foreach (var g in s.GameFill)
                    if (g != null && g.color != c) g.color = c;
            }
            return true;
        }

        // Copy the inventory grid's own InventoryElement tooltip component and its fields onto the chip, so hovering the worn item shows the game's card.
        // Lazy, once per chip; the item is refreshed every pass and the text rebuilt at most once a second. An empty slot shows its title and "Empty slot".
        private static void GameTooltip(Slot s, ItemDrop.ItemData it, int i)
        {
            var inv0 = InventoryGui.instance;
            var grid0 = inv0 != null ? inv0.m_playerGrid : null;
            if (grid0 == null) return;
            if (s.Tip == null)
            {
                if (_elTip == null) _elTip = AccessTools.Field(typeof(InventoryElement), "m_tooltip");
                var ie = grid0.m_gridRoot != null ? grid0.m_gridRoot.GetComponentInChildren<InventoryElement>(true) : null;
                Component src = ie != null ? _elTip?.GetValue(ie) as Component : null;
                if (src == null) return;
                Type t = src.GetType();
                s.Tip = s.Rt.gameObject.AddComponent(t);
                for (Type ct = t; ct != null && ct != typeof(MonoBehaviour); ct = ct.BaseType)
                {
                    foreach (FieldInfo f in ct.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
                    { try { f.SetValue(s.Tip, f.GetValue(src)); } catch { } }
                }
                _topic = AccessTools.Field(t, "m_topic");
                _text = AccessTools.Field(t, "m_text");
            }
            var b = s.Tip as Behaviour;
            if (it == null)
            {
                if (b != null && !b.enabled) b.enabled = true;
                if (s.TipItem != null || !s.TipEmpty)     // the stock empty copy does not read the item, so only when the item truly changes or at first
                {
                    s.TipItem = null;
                    s.TipEmpty = true;
                    _topic?.SetValue(s.Tip, i >= 0 && i < SlotTitles.Length ? SlotTitles[i] : "Slot");
                    _text?.SetValue(s.Tip, "Empty slot");
                }
                return;
            }
            s.TipEmpty = false;                 // the fields now hold item data, so a later empty state rebuilds the copy
            if (b != null && !b.enabled) b.enabled = true;
            if (it == s.TipItem && Time.unscaledTime < s.TipAt) return;
            s.TipItem = it;
            s.TipAt = Time.unscaledTime + 1f;
            if (_createTip == null) _createTip = AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");
            try { _createTip?.Invoke(grid0, new object[] { it, s.Tip }); }
            catch (Exception e) { RingHUDPlugin.Log.LogWarning("Equipment slot tooltip: " + e.Message); _createTip = null; }
        }

        private static Image BackpackBack(InventoryGrid grid)
        {
            if (_bpBack != null) return _bpBack;
            if (grid == null || grid.m_gridRoot == null) return null;
            var e = grid.m_gridRoot.GetComponentInChildren<InventoryElement>(true);
            return _bpBack = e != null ? e.GetComponent<Image>() : null;
        }

        private static Slot Make(RectTransform parent, int i)
        {
            var s = new Slot();
            var go = new GameObject("Slot" + i, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            s.Rt = go.transform as RectTransform;
            s.Rt.anchorMin = s.Rt.anchorMax = s.Rt.pivot = new Vector2(0.5f, 0.5f);
            var wellGo = new GameObject("RH_Well", typeof(RectTransform));
            wellGo.transform.SetParent(go.transform, false);
            RectTransform wt = wellGo.transform as RectTransform;
            wt.anchorMin = Vector2.zero; wt.anchorMax = Vector2.one;
            wt.offsetMin = new Vector2(-6f, -6f); wt.offsetMax = new Vector2(6f, 6f);   // a few px past the chip on every side
            s.Well = wellGo.AddComponent<Image>();
            s.Well.raycastTarget = false;
            s.Well.sprite = WellSprite();
            s.Well.type = Image.Type.Sliced;                // rounded corners, from the cached soft-edged square below
            s.Well.color = new Color(0f, 0f, 0f, 0.42f);
            s.Back = go.AddComponent<Image>();
            s.Back.color = new Color(0, 0, 0, 0.35f);
            s.Back.raycastTarget = true;
            s.Ghost = Child(go.transform, "RH_Silhouette", true);
            s.Ghost.rectTransform.anchorMin = new Vector2(0.17f, 0.17f);
            s.Ghost.rectTransform.anchorMax = new Vector2(0.83f, 0.83f);   // fill the inset Icon area; the tint is the thing, not the detail
            s.Ghost.preserveAspect = true;
            s.Ghost.enabled = false;
            s.Icon = Child(go.transform, "Icon", true);
            s.Icon.preserveAspect = true;
            s.DurBack = Child(go.transform, "DurBack", false);
            s.DurBack.color = new Color(0, 0, 0, 0.6f);
            s.Dur = Child(go.transform, "Dur", false);
            s.Label = DigitText.Create("Label", go.transform);
            s.Label.rectTransform.anchorMin = s.Label.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            s.Dot = Child(go.transform, "ArmourDot", false);   // the shield badge, top right
            Sprite shield = Skin.Load("badge_shield", default);
            s.Dot.sprite = shield ?? FoodLayout.SharedCircle();
            s.Dot.color = shield != null ? Color.white : new Color(0.24f, 0.29f, 0.35f, 0.95f);   // dark chip fallback, like the food badges
            s.Dot.rectTransform.anchorMin = s.Dot.rectTransform.anchorMax = new Vector2(1f, 1f);
            return s;
        }

        // Lazily built once: a rounded square with a soft feather, pure white, as a 9-slice Image source so the well keeps
        // crisp corners at any size.
        private static Sprite _well;
        private static Sprite WellSprite()
        {
            if (_well != null) return _well;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            const float inner = 18f, feather = inner;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = Mathf.Max(0f, Mathf.Max(inner - x, x - (63 - inner)));
                    float dy = Mathf.Max(0f, Mathf.Max(inner - y, y - (63 - inner)));
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d / feather);
                    a = a * a * (3f - 2f * a);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply();
            _well = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(18f, 18f, 18f, 18f));
            return _well;
        }

        private static Image Child(Transform parent, string name, bool fill)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.transform as RectTransform;
            if (fill) { rt.anchorMin = new Vector2(0.1f, 0.1f); rt.anchorMax = new Vector2(0.9f, 0.9f); rt.offsetMin = rt.offsetMax = Vector2.zero; }
            else { rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f); }
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;
            return img;
        }

        // A hovered equipment slot: its item (null when empty) and the element's rect in screen space, for `HoverTips`.
        public static bool Hit(Vector2 screen, out ItemDrop.ItemData item, out Rect r)
            => Hit(screen, out item, out r, out _);

        // As above, also the row the cursor is over (0 helmet, 1 cape, 2 chest, 3 legs, 4 trinket, 5 belt), so the context menu can wear the item.
        public static bool Hit(Vector2 screen, out ItemDrop.ItemData item, out Rect r, out int slot)
        {
            item = null;
            r = default;
            slot = -1;
            if (_root == null || !_root.gameObject.activeInHierarchy) return false;
            Inventory inv = Equipment.Local;
            if (inv == null) return false;
            for (int i = 0; i < Slots.Length; i++)
            {
                var s = Slots[i];
                if (s != null && HoverTips.Over(s.Rt, screen, out r))
                {
                    item = Equipment.InSlot(inv, i);
                    slot = i;
                    return true;
                }
            }
            return false;
        }
    }
}
