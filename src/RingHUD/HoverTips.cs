using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    // Hover tooltips for the new UI. A small floating panel above the hovered rect.
    // Input and localization are reached by reflection; every lookup is cached and a failing
    // member is dropped silently in favour of the fallback.
    internal static class HoverTips
    {
        private static RectTransform _tip;
        private static Image _plate;
        private static DigitText _text;

        private static readonly Vector3[] Corners = new Vector3[4];

        private static readonly Dictionary<string, string>
            Names = new Dictionary<string, string>();

        private static bool _locBound;
        private static PropertyInfo _locInstance;
        private static MethodInfo _localize;

        // Screen rect of a rect. A canvas in Overlay mode has no camera, so none is passed then.
        public static bool ScreenRect(RectTransform rt, out Rect r)
        {
            r = new Rect();
            if (rt == null) return false;
            rt.GetWorldCorners(Corners);
            Camera cam = null;
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            if (canvas != null) { canvas = canvas.rootCanvas; if (canvas.renderMode != RenderMode.ScreenSpaceOverlay) cam = canvas.worldCamera; }
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
            r = Rect.MinMaxRect(
                Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            return true;
        }

        public static bool Over(RectTransform rt, Vector2 screen, out Rect r)
        { if (!ScreenRect(rt, out r)) return false; return r.Contains(screen); }

        // Localization.instance.Localize(key), cached. Falls back to the key without its '$'.
        public static string Localize(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (Names.TryGetValue(key, out var cached)) return cached;
            if (!_locBound)
            {
                _locBound = true;
                try
                {
                    var t = AccessTools.TypeByName("Localization");
                    _locInstance = t != null ? AccessTools.Property(t, "instance") : null;
                    _localize = t != null ? AccessTools.Method(t, "Localize", new[] { typeof(string) }) : null;
                }
                catch (Exception e) { RingHUDPlugin.Log.LogWarning("Localization not found, tooltips show raw names: " + e.Message); }
            }
            string s;
            try
            {
                var inst = _locInstance?.GetValue(null, null);
                s = inst != null && _localize != null ? _localize.Invoke(inst, new object[] { key }) as string : null;
            }
            catch { s = null; }
            if (string.IsNullOrEmpty(s)) s = key.TrimStart('$');
            if (Names.Count > 512) Names.Clear();
            Names[key] = s;
            return s;
        }

        // A duration: minutes and seconds under an hour, adding hours past that.
        public static string Clock(float seconds)
        {
            int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
            int h = s / 3600, m = (s % 3600) / 60;
            return h > 0 ? h + ":" + m.ToString("00") + ":" + (s % 60).ToString("00")
                         : m + ":" + (s % 60).ToString("00");
        }

        // Pointer and click members, bound once by reflection.
        private static bool _inBound;
        private static PropertyInfo _pointer, _zInstance;
        private static MethodInfo _zMouseDown, _uMouseDown;
        private static PropertyInfo _uMouse;

        private static void BindInput()
        {
            if (_inBound) return;
            _inBound = true;
            try
            {
                var zt = AccessTools.TypeByName("ZInput");
                if (zt != null)
                {
                    _pointer = AccessTools.Property(zt, "pointerPosition");
                    _zInstance = AccessTools.Property(zt, "instance");
                    _zMouseDown = AccessTools.Method(zt, "GetMouseButtonDown", new[] { typeof(int) });
                }
                var ut = AccessTools.TypeByName("UnityEngine.Input");
                if (ut != null)
                {
                    _uMouse = AccessTools.Property(ut, "mousePosition");
                    _uMouseDown = AccessTools.Method(ut, "GetMouseButtonDown", new[] { typeof(int) });
                }
            }
            catch (Exception e) { RingHUDPlugin.Log.LogWarning("Mouse input not found, tooltips are off: " + e.Message); }
        }

        // The ZInput instance for an instance member, null for a static one.
        private static object Owner(MethodInfo getter) =>
            getter != null && !getter.IsStatic ? _zInstance?.GetValue(null, null) : null;

        // The pointer in screen space, ZInput first, UnityEngine.Input second.
        internal static bool Pointer(out Vector2 p)
        {
            p = default; BindInput();
            if (_pointer != null)
            {
                try
                {
                    var v = _pointer.GetValue(Owner(_pointer.GetGetMethod(true)), null);
                    if (v is Vector2 a) { p = a; return true; }
                    if (v is Vector3 b) { p = b; return true; }
                }
                catch (Exception e)
                {
                    RingHUDPlugin.Log.LogWarning("ZInput.pointerPosition failed, trying Unity's: " + e.Message);
                    _pointer = null;
                }
            }
            if (_uMouse != null)
            {
                try { var v = _uMouse.GetValue(null, null); if (v is Vector3 a) { p = a; return true; } }
                catch { _uMouse = null; }
            }
            return false;
        }

        // Left button held, ZInput first, UnityEngine.Input second. A failing source is dropped.
        internal static bool LeftHeld()
        {
            if (!_heldBound)
            {
                _heldBound = true;
                var zt = AccessTools.TypeByName("ZInput");
                if (zt != null) _zMouse = AccessTools.Method(zt, "GetMouseButton", new[] { typeof(int) });
                var ut = AccessTools.TypeByName("UnityEngine.Input");
                if (ut != null) _uMouseHeld = AccessTools.Method(ut, "GetMouseButton", new[] { typeof(int) });
            }
            if (_zMouse != null)
            { try { return (bool)_zMouse.Invoke(Owner(_zMouse), new object[] { 0 }); } catch { _zMouse = null; } }
            if (_uMouseHeld != null)
            { try { return (bool)_uMouseHeld.Invoke(null, new object[] { 0 }); } catch { _uMouseHeld = null; } }
            return false;
        }

        // Button and scroll, ZInput first, UnityEngine.Input second, same shape as above.
        private static bool _moreBound;
        private static MethodInfo _zHeldN, _zDownN, _uHeldN, _uDownN, _zScroll;
        private static PropertyInfo _uScroll;
        private static bool _heldBound;
        internal static int DropFrame = -1;
        private static FieldInfo _dragGo;
        private static MethodInfo _zMouse;
        private static MethodInfo _uMouseHeld;

        private static void BindMore()
        {
            if (_moreBound) return;
            _moreBound = true;
            var zt = AccessTools.TypeByName("ZInput");
            if (zt != null)
            {
                _zHeldN = AccessTools.Method(zt, "GetMouseButton", new[] { typeof(int) });
                _zDownN = AccessTools.Method(zt, "GetMouseButtonDown", new[] { typeof(int) });
                _zScroll = AccessTools.Method(zt, "GetMouseScrollWheel", Type.EmptyTypes);
            }
            var ut = AccessTools.TypeByName("UnityEngine.Input");
            if (ut != null)
            {
                _uHeldN = AccessTools.Method(ut, "GetMouseButton", new[] { typeof(int) });
                _uDownN = AccessTools.Method(ut, "GetMouseButtonDown", new[] { typeof(int) });
                _uScroll = AccessTools.Property(ut, "mouseScrollDelta");
            }
        }

        internal static bool Held(int b)
        { BindMore();
          if (_zHeldN != null) { try { return (bool)_zHeldN.Invoke(Owner(_zHeldN), new object[] { b }); } catch { _zHeldN = null; } }
          if (_uHeldN != null) { try { return (bool)_uHeldN.Invoke(null, new object[] { b }); } catch { _uHeldN = null; } }
          return false; }

        internal static bool Down(int b)
        { BindMore();
          if (_zDownN != null) { try { return (bool)_zDownN.Invoke(Owner(_zDownN), new object[] { b }); } catch { _zDownN = null; } }
          if (_uDownN != null) { try { return (bool)_uDownN.Invoke(null, new object[] { b }); } catch { _uDownN = null; } }
          return false; }

        internal static float Scroll()
        { BindMore();
          if (_zScroll != null) { try { return Convert.ToSingle(_zScroll.Invoke(Owner(_zScroll), null)); } catch { _zScroll = null; } }
          if (_uScroll != null) { try { var v = _uScroll.GetValue(null, null); if (v is Vector2 a) return a.y; } catch { _uScroll = null; } }
          return 0f; }

        // Left click this frame. A failing ZInput call is logged once and falls back to Unity's Input.
        internal static bool LeftClick()
        {
            if (_zMouseDown != null)
            {
                try { return (bool)_zMouseDown.Invoke(Owner(_zMouseDown), new object[] { 0 }); }
                catch (Exception e)
                {
                    RingHUDPlugin.Log.LogWarning("ZInput.GetMouseButtonDown failed, trying Unity's: " + e.Message);
                    _zMouseDown = null;
                }
            }
            if (_uMouseDown != null)
            { try { return (bool)_uMouseDown.Invoke(null, new object[] { 0 }); } catch { _uMouseDown = null; } }
            return false;
        }

        public static void Hide()
        {
            if (_tip != null) Tx.Active(_tip.gameObject, false);
            Grids.ReleaseFree();
        }

        public static void Tick(Transform canvas)
        {
            var gui = InventoryGui.instance;
            bool want = RingHUDPlugin.HoverTips.Value;
            // The map click opens the map regardless of the tips toggle.
            bool clickMap = RingHUDPlugin.MapClickOpens.Value;
            // Nothing of ours is hoverable while a radial is open.
            if (ItemRadial.Open) { Hide(); return; }
            if (gui == null || !InventoryGui.IsVisible() || (!want && !clickMap && !RingHUDPlugin.HotbarClickUses.Value) || !Pointer(out var mouse)) { Hide(); return; }

            // A left click on a hotbar slot uses that slot's item, unless an item is being dragged.
            if (RingHUDPlugin.HotbarClickUses.Value && LeftClick() && !Dragging(gui))
            {
                int s = HotbarScaler.SlotAt(mouse);
                var pl = Player.m_localPlayer;
                if (s > 0 && pl != null) pl.UseHotbarItem(s);
            }

            string txt = null; Rect r = default;
            ItemDrop.ItemData hovItem; Rect slotRect; int eqSlot;
            if (EquipSlots.Hit(mouse, out hovItem, out slotRect, out eqSlot))
            {
                // An equipment slot only takes a held drag; it shows no tooltip here.
                if (LeftClick() && Player.m_localPlayer != null && Dragging(gui))
                { DropOnSlot(gui, eqSlot); DropFrame = Time.frameCount; }
                Hide(); return;
            }
            // The character model takes a held drag as well.
            if (CharViewer.Over(mouse))
            { if (LeftClick() && Player.m_localPlayer != null && Dragging(gui)) { DropOnModel(gui); DropFrame = Time.frameCount; }
              Hide(); return; }
            if (want && !StatusChips.Hit(mouse, out txt, out r) && !FoodLayout.Hit(mouse, out txt, out r))
            {
                if (HealthBar.Live != null && HealthBar.Live.Hit(mouse, out r))
                {
                    var p = Player.m_localPlayer;
                    if (p != null) txt = "Health\nCurrent: <color=orange>" +
                        Mathf.CeilToInt(p.GetHealth()) + " / " + Mathf.CeilToInt(p.GetMaxHealth()) + "</color>";
                }
                else txt = null;
            }
            if (txt == null && clickMap && OverMap(mouse, out r))
            {
                txt = "Map\nClick to open the map.";
                // A click closes the inventory and opens the large map.
                if (LeftClick() && !Dragging(gui))
                { Hide(); gui.Hide(); Minimap.instance.SetMapMode(Minimap.MapMode.Large); return; }
            }
            if (txt == null) { Hide(); return; }
            Show(canvas, txt, r);
        }

        // Drag & drop onto the equipment: the dragged item must belong to the slot it lands on,
        // it moves into the player's inventory when it came from elsewhere, is equipped, and the
        // drag is cleared.
        private static FieldInfo _dragItem, _dragInv;
        private static MethodInfo _setupDrag;

        // True while an item is held on the cursor (InventoryGui.m_dragGo is set).
        internal static bool Dragging(InventoryGui gui)
        {
            if (_dragGo == null) _dragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
            if (_dragGo != null && _dragGo.GetValue(gui) is GameObject go) return go != null;
            return false;
        }

        // Equips the dragged item into slot s, moving it from its source inventory to the
        // player's first when needed.
        private static void DropOnSlot(InventoryGui gui, int s)
        {
            if (_dragItem == null) _dragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
            if (_dragInv == null) _dragInv = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
            if (_setupDrag == null)
                _setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
            var item = _dragItem?.GetValue(gui) as ItemDrop.ItemData;
            var source = _dragInv?.GetValue(gui) as Inventory;
            var pl = Player.m_localPlayer;
            if (item == null || source == null || pl == null) return;
            if (Equipment.SlotOf(item) != s) return;
            if (source != pl.GetInventory())
            {
                if (!pl.GetInventory().CanAddItem(item)) return;
                source.RemoveItem(item);
                pl.GetInventory().AddItem(item);
                source = pl.GetInventory();
            }
            if (!item.m_equipped) pl.EquipItem(item);
            try { _setupDrag?.Invoke(gui, new object[] { null, null, 1 }); } catch { }
        }

        // A drop onto the character model itself. An item with a slot goes there; any other
        // equipable item from the player's inventory is simply equipped.
        private static void DropOnModel(InventoryGui gui)
        {
            if (_dragItem == null) _dragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
            var item = _dragItem?.GetValue(gui) as ItemDrop.ItemData;
            if (item == null) return;
            int slot = Equipment.SlotOf(item);
            if (slot >= 0) { DropOnSlot(gui, slot); return; }
            var pl = Player.m_localPlayer;
            if (pl == null || !item.IsEquipable() || !pl.GetInventory().ContainsItem(item)) return;
            if (!item.m_equipped) pl.EquipItem(item);
            if (_setupDrag == null)
                _setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
            try { _setupDrag?.Invoke(gui, new object[] { null, null, 1 }); } catch { }
        }

        // The round small minimap: the circle inscribed in m_mapImageSmall's screen rect.
        private static bool OverMap(Vector2 mouse, out Rect r)
        {
            r = default;
            var mm = Minimap.instance;
            if (mm == null || mm.m_mode != Minimap.MapMode.Small || mm.m_mapImageSmall == null) return false;
            if (!mm.m_mapImageSmall.gameObject.activeInHierarchy || !ScreenRect(mm.m_mapImageSmall.rectTransform, out r)) return false;
            float rr = Mathf.Min(r.width, r.height) * 0.5f;
            return (mouse - r.center).sqrMagnitude <= rr * rr;
        }

        // A translucent panel above the anchor, below it if that would run off the top.
        private static void Show(Transform canvas, string text, Rect over)
        {
            // Optionally the game's own tooltip box at the cursor, title and detail split at the first line.
            int cut = text.IndexOf('\n');
            string head = cut >= 0 ? text.Substring(0, cut) : text, detail = cut >= 0 ? text.Substring(cut + 1) : "";
            if (RingHUDPlugin.HoverTipsGameBox.Value && Pointer(out var mp) && Grids.ShowFree(head, detail, mp))
            {
                if (_tip != null) Tx.Active(_tip.gameObject, false);
                return;
            }
            Grids.ReleaseFree();
            // The plain label gets one line with the rich text tags stripped.
            text = System.Text.RegularExpressions.Regex.Replace(text.Replace("\n", "  "), "<[^>]*>", "");
            if (_tip == null)
            {
                var go = new GameObject("HoverTip", typeof(RectTransform));
                go.transform.SetParent(canvas, false);
                _tip = (RectTransform)go.transform;
                _tip.anchorMin = _tip.anchorMax = new Vector2(0.5f, 0.5f); _tip.pivot = new Vector2(0.5f, 0f);
                var c = go.AddComponent<Canvas>(); c.overrideSorting = true; c.sortingOrder = 30000;
                _plate = go.AddComponent<Image>();
                _plate.raycastTarget = false;
                _text = DigitText.Create("Text", go.transform);
                _text.rectTransform.pivot = _text.rectTransform.anchorMin = _text.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            }
            Tx.Active(_tip.gameObject, true); Tx.Last(_tip);
            float size = RingHUDPlugin.HoverTipSize.Value;
            _text.SetText(text, size, RingHUDPlugin.Font.Value);
            _text.Shadow = 1.5f; _text.Spread = 1.2f;
            Color nc = RingHUDPlugin.NumberColor.Value * 0.86f; nc.a = RingHUDPlugin.NumberColor.Value.a;
            if (_text.color != nc) _text.color = nc;
            // Sliced plate sprite, or a flat dark colour when the sprite is missing.
            var plate = Skin.Load("map_plate", new Vector4(20, 10, 20, 10));
            if (_plate.sprite != plate) { _plate.sprite = plate; _plate.type = Image.Type.Sliced; _plate.pixelsPerUnitMultiplier = 2.0f; }
            if (plate == null) _plate.color = new Color(0.12f, 0.09f, 0.06f, 0.92f);
            else if (_plate.color != Color.white) _plate.color = Color.white;
            float w = _text.TextWidth + 40, h = size + 20;
            Tx.Size(_tip, new Vector2(w, h));
            Tx.Anchored(_text.rectTransform, Vector2.zero);
            // Sizes are in canvas units; the canvas scale turns them into screen pixels.
            float s = canvas.lossyScale.x;
            float half = w * 0.5f * s;
            float x = Mathf.Clamp(over.center.x, half + 4, Screen.width - half - 4);
            float y = over.yMax + 6 * s;
            if (y + h * s > Screen.height - 4) y = over.yMin - 6 * s - h * s;
            Tx.Pos(_tip, new Vector3(x, y, 0f));
        }
    }
}
