using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    /// <summary>The icon grids — Trophies and Achievements — laid out like the
    /// real inventory grid: cells of fixed size and spacing, the name settled
    /// on the strip at the bottom, the icon sitting entirely above it.</summary>
    internal static partial class Grids
    {
        private static readonly List<RectTransform> Roots = new List<RectTransform>();
        // Every cell's own texts, so the tooltip can show them.
        private static readonly Dictionary<RectTransform, KeyValuePair<string, string>> Cells =
            new Dictionary<RectTransform, KeyValuePair<string, string>>();
        private static readonly Vector3[] Wc = new Vector3[4];

        public static void Trophies(InventoryGui gui)
        {
            if (!RingHUDPlugin.IconGrids.Value) return;
            RectTransform root = AccessTools.Field(typeof(InventoryGui), "m_trophieListRoot") != null
                ? AccessTools.Field(typeof(InventoryGui), "m_trophieListRoot").GetValue(gui) as RectTransform
                : null;
            if (root == null) return;
            List<RectTransform> cells = new List<RectTransform>();
            foreach (Transform c in root)
            {
                RectTransform r = c as RectTransform;
                if (r != null && c.gameObject.activeSelf) cells.Add(r);
            }
            // Order the cells as they stand on screen: top to bottom, then left to right
            // across each row.
            cells.Sort((a, b) => Mathf.Abs(a.anchoredPosition.y - b.anchoredPosition.y) > 1f
                ? b.anchoredPosition.y.CompareTo(a.anchoredPosition.y)
                : a.anchoredPosition.x.CompareTo(b.anchoredPosition.x));
            for (int i = 0; i < cells.Count; i++)
            {
                cells[i].SetSiblingIndex(i);
                Cell(cells[i], "icon_bkg");
            }
            MakeGrid(root);
        }

        public static void Achievements(InventoryGui gui)
        {
            if (!RingHUDPlugin.IconGrids.Value) return;
            RectTransform root = AccessTools.Field(typeof(InventoryGui), "m_achievementsListRoot") != null
                ? AccessTools.Field(typeof(InventoryGui), "m_achievementsListRoot").GetValue(gui) as RectTransform
                : null;
            if (root == null) return;
            if (!_logged && root.childCount > 0)
            {
                _logged = true;
                StringBuilder sb = new StringBuilder("VeldeVel achievements: ");
                for (Transform p = root; p != null; p = p.parent)
                {
                    CanvasGroup cg = p.GetComponent<CanvasGroup>();
                    if (cg != null)
                        sb.Append(p.name).Append("[CanvasGroup raycasts=").Append(cg.blocksRaycasts)
                          .Append(" ignoreParent=").Append(cg.ignoreParentGroups).Append("] ");
                }
                Transform first = root.GetChild(0);
                sb.Append(" first cell ").Append(first.name).Append(':');
                foreach (Component c in first.GetComponentsInChildren<Component>(true))
                    if (c != null && !(c is Transform)) sb.Append(' ').Append(c.name).Append('/')
                        .Append(c.GetType().Name);
                RingHUDPlugin.Log.LogInfo(sb.ToString());
            }
            foreach (Transform c in root)
            {
                RectTransform r = c as RectTransform;
                if (r != null && c.gameObject.activeSelf) Cell(r, "icon");
            }
            MakeGrid(root);
        }

        private static string Text(Transform t)
        {
            if (t == null) return "";
            foreach (Component c in t.GetComponents<Component>())
                if (c != null && c.GetType().Name.Contains("Text"))
                {
                    if (_tp == null) _tp = AccessTools.Property(c.GetType(), "text");
                    return _tp != null ? (_tp.GetValue(c, null) as string) ?? "" : "";
                }
            return "";
        }

        private static void Cell(RectTransform el, string iconPath)
        {
            Transform name = el.Find("name");
            Transform desc = el.Find("description");
            Transform icon = el.Find(iconPath);
            string nameText = Text(name), bodyText = Text(desc);
            if (desc != null) desc.gameObject.SetActive(false);
            foreach (LayoutElement le in el.GetComponents<LayoutElement>()) le.ignoreLayout = false;
            foreach (LayoutGroup lg in el.GetComponents<LayoutGroup>()) lg.enabled = false;

            RectTransform ic = icon as RectTransform;
            if (ic != null)
            {
                ic.anchorMin = new Vector2(0.18f, 0.30f);
                ic.anchorMax = new Vector2(0.82f, 0.97f);
                ic.pivot = new Vector2(0.5f, 0.5f);
                ic.offsetMin = ic.offsetMax = Vector2.zero;
                foreach (Image im in ic.GetComponentsInChildren<Image>(true)) im.preserveAspect = true;
            }
            RectTransform nm = name as RectTransform;
            if (nm != null)
            {
                nm.anchorMin = new Vector2(0f, 0f);
                nm.anchorMax = new Vector2(1f, 0.30f);
                nm.pivot = new Vector2(0.5f, 0.5f);
                nm.offsetMin = new Vector2(2f, 0f);
                nm.offsetMax = new Vector2(-2f, 0f);
                foreach (Component c in name.GetComponents<Component>())
                {
                    if (c == null || !c.GetType().Name.Contains("Text")) continue;
                    Type t = c.GetType();
                    try
                    {
                        PropertyInfo wrap = AccessTools.Property(t, "enableWordWrapping");
                        if (wrap != null) wrap.SetValue(c, true, null);
                        // Shrink to fit, but not too far — eight points is still readable, six is not.
                        PropertyInfo auto = AccessTools.Property(t, "enableAutoSizing");
                        if (auto != null) auto.SetValue(c, true, null);
                        PropertyInfo lo = AccessTools.Property(t, "fontSizeMin");
                        if (lo != null) lo.SetValue(c, 8f, null);
                        PropertyInfo hi = AccessTools.Property(t, "fontSizeMax");
                        if (hi != null) hi.SetValue(c, RingHUDPlugin.GridNameSize.Value, null);
                        PropertyInfo al = AccessTools.Property(t, "alignment");
                        if (al != null && al.PropertyType.IsEnum)
                            al.SetValue(c, Enum.Parse(al.PropertyType, "Center"), null);
                    }
                    catch { }
                    // The name is parchment-cream.
                    Graphic g = c as Graphic;
                    if (g != null)
                    {
                        Color parchment = new Color(0.92f, 0.89f, 0.84f, 1f);
                        if (g.color != parchment) g.color = parchment;
                    }
                }
            }

            Cells[el] = new KeyValuePair<string, string>(nameText, bodyText);
            if (el.GetComponent<Graphic>() == null)
            {
                Image clear = el.gameObject.AddComponent<Image>();
                clear.color = new Color(0f, 0f, 0f, 0f);
            }
            // No tooltip attached to the cell: the box is shown by TipTick, which also
            // asks CharSheet about the stat rows.
        }

        /// <summary>Record a cell's title and full text, whether or not anything is
        /// attached to it.</summary>
        internal static void SetTip(RectTransform el, string title, string body)
        { Cells[el] = new KeyValuePair<string, string>(title, body); }

        /// <summary>While the pointer is over a grid cell, show title + full text
        /// in a tooltip box; otherwise a hovered stat row gets its own.</summary>
        public static void TipTick()
        {
            RectTransform under = null;
            Vector2 mouse;
            if (Cells.Count > 0 && HoverTips.Pointer(out mouse))
            {
                List<RectTransform> dead = new List<RectTransform>();
                foreach (KeyValuePair<RectTransform, KeyValuePair<string, string>> pair in Cells)
                {
                    RectTransform cell = pair.Key;
                    if (cell == null) { dead.Add(cell); continue; }
                    if (!cell.gameObject.activeInHierarchy) continue;
                    Canvas cv = cell.GetComponentInParent<Canvas>();
                    Camera cam = cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay
                        ? cv.rootCanvas.worldCamera : null;
                    if (RectTransformUtility.RectangleContainsScreenPoint(cell, mouse, cam)) { under = cell; break; }
                }
                foreach (RectTransform d in dead) Cells.Remove(d);
                if (under != null)
                    Show(under, Cells[under].Key, Cells[under].Value, mouse, true);
            }
            Vector2 statMouse;
            RectTransform srow;
            string stitle, sbody;
            if (under == null && HoverTips.Pointer(out statMouse)
                && CharSheet.Hover(statMouse, out srow, out stitle, out sbody))
            {
                Show(srow, stitle, sbody, statMouse, false);
                return;
            }
            // With the pointer on neither grid cell, nor on a stat row, the grid box goes.
            if (under == null && _tip != null && _tip.gameObject.activeSelf) _tip.gameObject.SetActive(false);
            if (under == null && _game != null && _game.gameObject.activeSelf && Time.frameCount - _heldFrame > 1)
                _game.gameObject.SetActive(false);
        }

        // ---- The copied tooltip plate -------------------------------------
        // The plate goes on the clone's root image, or else on its largest image,
        // and takes the requested sprite. The HUD's own texts then go on top of it.
        private static bool _plateLogged;

        private static void Plate()
        {
            if (_game == null) return;
            Sprite plate = BackpackExtras.TipSprite();
            if (plate == null) return;
            Image panel = _game.GetComponent<Image>();
            float bestArea = 0f;
            Image[] imgs = _game.GetComponentsInChildren<Image>(true);
            if (panel == null)
                foreach (Image im in imgs)
                {
                    RectTransform rt = im.rectTransform;
                    float a = rt.rect.width * rt.rect.height;
                    if (a > bestArea) { bestArea = a; panel = im; }
                }
            if (panel == null) return;
            panel.sprite = plate;
            panel.type = Image.Type.Sliced;
            panel.pixelsPerUnitMultiplier = 1f;   // cloned sliced setting must not alter the plate.
            panel.color = Color.white;

            // Other images nearly as large as the plate would show as extra boxes,
            // so they are made transparent and only the plate is kept.
            float rootArea = panel.rectTransform.rect.width * panel.rectTransform.rect.height;
            StringBuilder hidden = _plateLogged ? null : new StringBuilder("VeldeVel tooltip copy: plate on '"
                + panel.name + "'");
            foreach (Image im in imgs)
            {
                if (im == panel) continue;
                RectTransform rt = im.rectTransform;
                float area = rt.rect.width * rt.rect.height;
                if (hidden != null) hidden.Append(", ").Append(im.name).Append(' ').Append(rt.rect.size);
                if (rootArea > 0f && area >= rootArea * 0.6f && im.color.a > 0f)
                    im.color = new Color(im.color.r, im.color.g, im.color.b, 0f);
            }
            if (hidden != null)
            {
                _plateLogged = true;
                RingHUDPlugin.Log.LogInfo(hidden.ToString());
            }
        }
        private static int _heldFrame = -10;

        /// <summary>A stat's explanation, shown in the game's own tooltip box. Returns
        /// false when the game's box or its text fields cannot be found, in which case
        /// the caller falls back to its own.</summary>
        internal static bool ShowFree(string title, string body, Vector2 mouse)
        {
            InventoryGui gui = InventoryGui.instance;
            Canvas root = gui != null ? gui.GetComponentInParent<Canvas>() : null;
            if (root != null) root = root.rootCanvas;
            if (root == null || !ShowGame(root, title, body, mouse)) return false;
            _heldFrame = Time.frameCount;
            if (_tip != null && _tip.gameObject.activeSelf) _tip.gameObject.SetActive(false);
            return true;
        }

        /// <summary>Let go of a free-standing stat box.</summary>
        internal static void ReleaseFree()
        {
            if (_heldFrame < 0) return;
            _heldFrame = -10;
            if (_game != null && _game.gameObject.activeSelf) _game.gameObject.SetActive(false);
        }

        // The game's own tooltip box: a clone of the prefab the inventory's item
        // tooltips are made of, with its title and body texts.
        private static bool _gameFailed;
        private static Component _gTopic, _gText;
        private static string _gTitle, _gBody;

        private static bool ShowGame(Canvas root, string title, string body, Vector2 mouse)
        {
            if (_gameFailed) return false;
            try
            {
            if (_game == null || _game.parent != root.transform)
            {
                if (_game != null) UnityEngine.Object.Destroy(_game.gameObject);
                _game = null;
                _gBody = null;
                _gTitle = null;
                // The box is the one the inventory shows its item tooltips in.
                InventoryGui gui = InventoryGui.instance;
                InventoryGrid grid = gui != null ? gui.m_playerGrid : null;
                if (grid == null || grid.m_gridRoot == null) return false;
                if (_elTip == null) _elTip = AccessTools.Field(typeof(InventoryElement), "m_tooltip");
                InventoryElement anyEl = grid.m_gridRoot.GetComponentInChildren<InventoryElement>(true);
                Component box = anyEl != null && _elTip != null ? _elTip.GetValue(anyEl) as Component : null;
                if (box == null) return false;
                // The prefab field by name, or else any GameObject field named like a prefab.
                GameObject prefab = null;
                FieldInfo pref = AccessTools.Field(box.GetType(), "m_tooltipPrefab");
                if (pref != null) prefab = pref.GetValue(box) as GameObject;
                if (prefab == null)
                    foreach (FieldInfo f in box.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (f.FieldType == typeof(GameObject) && f.Name.ToLowerInvariant().Contains("prefab"))
                        { prefab = f.GetValue(box) as GameObject; if (prefab != null) break; }
                if (prefab == null)
                {
                    _gameFailed = true;
                    RingHUDPlugin.Log.LogWarning("Stat tooltips: the game's tooltip box was not found; using the HUD's own.");
                    return false;
                }
                GameObject go = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                go.name = "RH_StatTooltip";
                _game = (RectTransform)go.transform;
                // Its own Canvas, sorted above the rest of the screen.
                Canvas cv = go.GetComponent<Canvas>() ?? go.AddComponent<Canvas>();
                cv.overrideSorting = true;
                cv.sortingOrder = 30000;
                foreach (Graphic g in go.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
                // Its two texts: a title and the body.
                _gText = null;
                _gTopic = null;
                foreach (Component t in go.GetComponentsInChildren<Component>(true))
                    if (t != null && t.GetType().Name.Contains("Text") && AccessTools.Property(t.GetType(), "text") != null)
                    {
                        string nm = t.name.ToLowerInvariant();
                        if (_gTopic == null && (nm.Contains("topic") || nm.Contains("title") || nm.Contains("header")))
                        { _gTopic = t; continue; }
                        if (_gText == null && nm == "text") _gText = t;
                    }
                if (_gText == null)
                    foreach (Component t in go.GetComponentsInChildren<Component>(true))
                        if (t != null && t != _gTopic && t.GetType().Name.Contains("Text")
                            && AccessTools.Property(t.GetType(), "text") != null) { _gText = t; break; }
                if (_gTopic == null || _gText == null)
                {
                    _gameFailed = true;
                    UnityEngine.Object.Destroy(go);
                    _game = null;
                    RingHUDPlugin.Log.LogWarning("Stat tooltips: the game's tooltip box has no title/text; using the HUD's own.");
                    return false;
                }
                _game.anchorMin = _game.anchorMax = Vector2.zero;
                _game.pivot = new Vector2(0f, 1f);
            }
            if (!_game.gameObject.activeSelf) _game.gameObject.SetActive(true);
            if (title != _gTitle || body != _gBody)
            {
                _gTitle = title;
                _gBody = body;
                GameText.SetText(_gTopic, title ?? "");
                GameText.SetText(_gText, body ?? "");
                Tx.Active(_gText.gameObject, !string.IsNullOrEmpty(body));
                // The layout needs a fresh pass before its size is read below.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_game);
                BackpackExtras.StyleTip(_game.gameObject, null);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_game);
                // After the style pass, which may replace the box graphic.
                Plate();
            }
            else
                BackpackExtras.StyleTip(_game.gameObject, null);
            float scale = root.transform.lossyScale.x > 0f ? root.transform.lossyScale.x : 1f;
            Vector2 off = (mouse + new Vector2(18f, -18f)) / scale;
            Vector2 rs = ((RectTransform)root.transform).rect.size;
            Vector2 sz = _game.rect.size;
            off.x = Mathf.Min(off.x, rs.x - sz.x - 4f);
            off.y = Mathf.Max(off.y, sz.y + 4f);
            _game.anchoredPosition = off;
            _game.SetAsLastSibling();
            return true;
            }
            catch (Exception ex)
            {
                _gameFailed = true;
                RingHUDPlugin.Log.LogWarning("Stat tooltips: " + ex.Message + "; using the HUD's own.");
                if (_game != null) { UnityEngine.Object.Destroy(_game.gameObject); _game = null; }
                return false;
            }
        }

        // The HUD's own tooltip box and the clone of the game's.
        private static RectTransform _tip, _game;
        private static Component _tTitle, _tBody;
        private static Image _plateImg;
        private static PropertyInfo _fontStyle;   // FontStyle on the HUD's TMP text — read once.

        internal static void Show(RectTransform cell, string title, string body, Vector2 mouse, bool italic = true)
        {
            Canvas vr = cell.GetComponentInParent<Canvas>();
            Canvas root = vr != null ? vr.rootCanvas : null;
            if (root == null) return;
            // The game's own box when it is to hand; the HUD's box below otherwise.
            if (ShowGame(root, title, body, mouse))
            {
                if (_tip != null && _tip.gameObject.activeSelf) _tip.gameObject.SetActive(false);
                return;
            }
            if (_tip == null || _tip.parent != root.transform)
            {
                // A reloaded scene leaves this reference pointing at a dead object, so it
                // is checked against a live parent and recreated.
                if (_tip != null) UnityEngine.Object.Destroy(_tip.gameObject);
                GameObject go = new GameObject("RH_GridTip", typeof(RectTransform));
                go.transform.SetParent(root.transform, false);
                _tip = (RectTransform)go.transform;
                _tip.anchorMin = _tip.anchorMax = new Vector2(0f, 0f);
                _tip.pivot = new Vector2(0f, 1f);
                Canvas tc = go.AddComponent<Canvas>();
                tc.overrideSorting = true;
                tc.sortingOrder = 30000;
                Image panel = go.AddComponent<Image>();
                panel.raycastTarget = false;
                // The parchment plate when its sprite is available, else a dark box.
                Sprite plate = BackpackExtras.TipSprite();
                if (plate != null)
                {
                    panel.sprite = plate;
                    panel.type = Image.Type.Sliced;
                    panel.color = Color.white;
                }
                else panel.color = new Color(0.07f, 0.055f, 0.045f, 0.96f);
                _plateImg = panel;
                _tTitle = GameText.Create(go.transform, "", 19f, new Color(1f, 0.72f, 0.3f, 1f), true);
                _tBody = GameText.Create(go.transform, "", 15f, new Color(0.78f, 0.76f, 0.72f, 1f), false);
                foreach (Component t in new Component[] { _tTitle, _tBody })
                {
                    if (t == null) continue;
                    RectTransform rt = (RectTransform)t.transform;
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                    rt.pivot = new Vector2(0f, 1f);
                    Type ty = t.GetType();
                    try { PropertyInfo wrap = AccessTools.Property(ty, "enableWordWrapping"); if (wrap != null) wrap.SetValue(t, true, null); } catch { }
                    PropertyInfo al = AccessTools.Property(ty, "alignment");
                    if (al != null && al.PropertyType.IsEnum)
                        try { al.SetValue(t, Enum.Parse(al.PropertyType, "TopLeft"), null); } catch { }
                }
                if (_tBody != null) BackpackExtras.Underlay(_tBody);
                if (_tTitle != null) BackpackExtras.Underlay(_tTitle);
            }
            if (_tBody != null)
            {
                // Italic for an aside, plain for a statement.
                if (_fontStyle == null) _fontStyle = AccessTools.Property(_tBody.GetType(), "fontStyle");
                if (_fontStyle != null && _fontStyle.PropertyType.IsEnum)
                    try { _fontStyle.SetValue(_tBody, Enum.Parse(_fontStyle.PropertyType, italic ? "Italic" : "Normal"), null); } catch { }
                GameText.SetColor(_tBody, italic
                    ? new Color(0.73f, 0.71f, 0.67f, 1f)    // the game's own muted body colour
                    : new Color(0.92f, 0.89f, 0.84f, 1f));  // the value colour, at full weight
            }
            float tw = 308f;                               // body width inside the box
            float th = Fill(_tTitle, title, tw);
            float bh = string.IsNullOrEmpty(body) ? 0f : Fill(_tBody, body, tw);
            if (_tTitle != null) ((RectTransform)_tTitle.transform).anchoredPosition = new Vector2(16f, -16f);
            if (_tBody != null)
            {
                _tBody.gameObject.SetActive((bh > 0f));
                ((RectTransform)_tBody.transform).anchoredPosition = new Vector2(16f, -16f - th - 4f);
            }
            float ht = (32f + th + (bh > 0f ? 4f + bh : 0f));
            _tip.sizeDelta = new Vector2(340f, ht);
            float scale = root.transform.lossyScale.x > 0f ? root.transform.lossyScale.x : 1f;
            Vector2 off = (mouse + new Vector2(18f, -18f)) / scale;
            Vector2 rs = ((RectTransform)root.transform).rect.size;
            off.x = Mathf.Min(off.x, rs.x - 340f - 4f);
            off.y = Mathf.Max(off.y, ht + 4f);
            _tip.anchoredPosition = off;
            if (!_tip.gameObject.activeSelf) _tip.gameObject.SetActive(true);
            _tip.SetAsLastSibling();
        }
        private static PropertyInfo _tp;
        private static FieldInfo _elTip, _topic, _text;
        private static bool _logged;

        /// <summary>Put a game tooltip on the cell: the same component the item
        /// slots use, with its settings copied. A cell with no graphic to catch
        /// the cursor gets a transparent one.</summary>
        private static void Tip(GameObject go, string topic, string text)
        {
            InventoryGui gui = InventoryGui.instance;
            InventoryGrid grid = gui != null ? gui.m_playerGrid : null;
            if (grid == null || grid.m_gridRoot == null) return;
            if (_elTip == null) _elTip = AccessTools.Field(typeof(InventoryElement), "m_tooltip");
            // Take the component from whichever slot comes first.
            InventoryElement any = grid.m_gridRoot.GetComponentInChildren<InventoryElement>(true);
            Component source = any != null && _elTip != null ? _elTip.GetValue(any) as Component : null;
            if (source == null) return;
            Type t = source.GetType();
            Component c = go.GetComponent(t);
            if (c == null)
            {
                c = go.AddComponent(t);
                // Copy the settings, whatever they are called in this version
                for (Type b = t; b != null && b != typeof(MonoBehaviour); b = b.BaseType)
                    foreach (FieldInfo f in b.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        try { f.SetValue(c, f.GetValue(source)); } catch { }
            }
            // The copied anchor and gamepad focus belong to the slot, not to this cell.
            foreach (string fieldName in new string[] { "m_anchor", "m_gamepadFocusObject" })
            {
                try
                {
                    FieldInfo f = AccessTools.Field(t, fieldName);
                    if (f != null && !f.FieldType.IsValueType) f.SetValue(c, null);
                }
                catch { }
            }
            if (_topic == null) { _topic = AccessTools.Field(t, "m_topic"); _text = AccessTools.Field(t, "m_text"); }
            if (_topic != null) _topic.SetValue(c, topic);
            if (_text != null) _text.SetValue(c, text);
            // The cell must catch the pointer.
            Graphic g = go.GetComponent<Graphic>();
            if (g == null)
            {
                Image hit = go.AddComponent<Image>();
                hit.color = new Color(0f, 0f, 0f, 0f);
            }
            else g.raycastTarget = true;
        }

        private static void MakeGrid(RectTransform root)
        {
            // Strip whatever layout the game gave the list, then set our own grid.
            foreach (LayoutGroup lg in root.GetComponents<LayoutGroup>())
                if (!(lg is GridLayoutGroup)) UnityEngine.Object.DestroyImmediate(lg);
            GridLayoutGroup g = root.GetComponent<GridLayoutGroup>() ?? root.gameObject.AddComponent<GridLayoutGroup>();
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.constraintCount = Mathf.Max(1, RingHUDPlugin.GridColumns.Value);
            g.startCorner = GridLayoutGroup.Corner.UpperLeft;
            g.startAxis = GridLayoutGroup.Axis.Horizontal;
            PropertyInfo ca = AccessTools.Property(typeof(LayoutGroup), "childAlignment");
            try { if (ca != null) ca.SetValue(g, Enum.ToObject(ca.PropertyType, 1), null); } catch { }
            ContentSizeFitter fit = root.GetComponent<ContentSizeFitter>() ?? root.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(0.5f, 1f);
            root.offsetMin = new Vector2(0f, root.offsetMin.y);
            root.offsetMax = new Vector2(0f, root.offsetMax.y);
            root.anchoredPosition = new Vector2(0f, 0f);

            if (!Roots.Contains(root)) Roots.Add(root);
            ClearDark(root);
            Refresh();
        }

        // Retire the game's dark fills behind the grids, on the list and up to four
        // of its parents, and on same-sized childless siblings of each.
        private static void ClearDark(RectTransform root)
        {
            Transform p = root;
            for (int up = 0; up < 5 && p != null; up++, p = p.parent)
            {
                foreach (Image im in p.GetComponents<Image>())
                {
                    Mask m = im.GetComponent<Mask>();
                    // A mask keeps clipping; only its graphic is hidden.
                    if (m != null) { if (m.showMaskGraphic) m.showMaskGraphic = false; continue; }
                    Color c = im.color;
                    if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.45f && c.a > 0f)
                        im.color = new Color(c.r, c.g, c.b, 0f);
                }
                if (p.parent != null)
                    foreach (Transform sib in p.parent)
                    {
                        if (sib == p) continue;
                        RectTransform sr = sib as RectTransform;
                        if (sr == null) continue;
                        RectTransform pr = p as RectTransform;
                        if (pr == null) continue;
                        Image fi = sib.GetComponent<Image>();
                        if (fi == null || sib.childCount > 0) continue;
                        Color c = fi.color;
                        if (Mathf.Abs(sr.rect.width - pr.rect.width) < 40f &&
                            Mathf.Abs(sr.rect.height - pr.rect.height) < 40f &&
                            Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.45f && c.a > 0f)
                            fi.color = new Color(c.r, c.g, c.b, 0f);
                    }
            }
        }

        /// <summary>Re-read each grid's rectangle and size its cells to fit the
        /// column count, changing the settings only when they actually differ.</summary>
        public static void Refresh()
        {
            for (int i = Roots.Count - 1; i >= 0; i--)
            {
                RectTransform root = Roots[i];
                if (root == null) { Roots.RemoveAt(i); continue; }
                GridLayoutGroup g = root.GetComponent<GridLayoutGroup>();
                if (g == null || !root.gameObject.activeInHierarchy) continue;
                int cols = Mathf.Max(1, g.constraintCount);
                float pad = 8f, gap = 8f;
                float width = root.rect.width;
                if (width < 50f) continue;   // not laid out yet
                float cell = Mathf.Floor((width - pad * 2f - gap * (cols - 1)) / cols);
                // Near-square cells, set only when they genuinely change.
                Vector2 size = new Vector2(cell, cell * 1.05f);
                if ((g.cellSize - size).sqrMagnitude > 0.25f) g.cellSize = size;
                if (g.spacing != new Vector2(gap, gap)) g.spacing = new Vector2(gap, gap);
                if (g.padding.left != (int)pad) g.padding = new RectOffset((int)pad, (int)pad, (int)pad, (int)pad);
            }
        }
    }
}
