using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // Lays out the Trophies and Achievements pages as icon grids: each cell gets a centered icon
    // over its name, and hovering a cell shows its name and description in a tooltip.
    internal static partial class Grids
    {
        private static readonly List<RectTransform> Roots = new List<RectTransform>();
        private static readonly Dictionary<RectTransform, KeyValuePair<string, string>> Cells =
            new Dictionary<RectTransform, KeyValuePair<string, string>>();
        private static FieldInfo _elTip;
        private static PropertyInfo _tp;
        private static bool _logged;
        private static RectTransform _tip;
        private static Component _tTitle, _tBody;
        private static bool _plateLogged;
        private static RectTransform _game;
        private static Component _gTopic, _gText;
        private static string _gTitle, _gBody;
        private static bool _gameFailed;
        // The image inside the copied tooltip box that carries the tooltip sprite.
        private static RectTransform _gPlate;
        // The outermost layout controller between the plate and the box, rebuilt after width changes.
        private static RectTransform _gTop;
        private static VerticalLayoutGroup _gGroup;
        private static ContentSizeFitter _gFit;
        private static bool _gNoPlate;
        private static float _gW0;
        private static bool _fitLogged, _fitErr;
        private static PropertyInfo _fitBounds;
        private static MethodInfo _fitForce;
        private static Type _fitFor;

        // The icons belonging to the element currently hovered, or null when there are none.
        internal static List<KeyValuePair<string, Sprite>> TipIcons;
        private static bool _iconErr;
        private static List<KeyValuePair<string, Sprite>> _pickFrom;
        private static PropertyInfo _fontStyle;
        private static MethodInfo _prefValues;
        private static Type _prefFor;

        // A label reduced for comparison: rich-text tags, colons and extra whitespace removed.
        internal static string SameName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Non-breaking spaces become plain spaces so the whitespace collapse also merges them.
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "").Replace(":", "").Replace('\u00A0', ' ');
            return StatIcons.Bare(System.Text.RegularExpressions.Regex.Replace(s, "\\s+", " "));
        }

        // Finds the icon for a row label among the held icons: the exact name first, then the
        // reduced name.
        private static readonly Func<string, Sprite> PickItem = delegate(string label)
        {
            var from = _pickFrom;
            if (from == null) return null;
            // Exact label matches win over reduced matches.
            foreach (var o in from) if (o.Key == label) return o.Value;
            var want = SameName(label);
            foreach (var o in from) if (SameName(o.Key) == want) return o.Value;
            return null;
        };

        private static readonly object[] FitForceArgs = new object[] { true, true };
        private static readonly Vector3[] FitWc = new Vector3[4];

        // The canvas each cell is drawn on, cached per cell.
        private static readonly Dictionary<RectTransform, Canvas> CellCanvas =
            new Dictionary<RectTransform, Canvas>();

        // The frame in which a free tooltip was last shown; the box stays up while it is recent.
        private static int _heldFrame = -10;

        // Frames up to which the tooltip's top and bottom padding is still being evened out.
        private static int _gSettle = -1;

        public static void Trophies(InventoryGui gui)
        {
            if (!VeldeVelPlugin.IconGrids.Value) return;
            var root = AccessTools.Field(typeof(InventoryGui), "m_trophieListRoot")
                ?.GetValue(gui) as RectTransform;
            if (root == null) return;
            var cells = new List<RectTransform>();
            foreach (Transform ch in root)
            {
                var el = ch as RectTransform;
                if (el != null && ch.gameObject.activeSelf) cells.Add(el);
            }
            // Reading order: top to bottom, then left to right within a row.
            cells.Sort(delegate(RectTransform a, RectTransform b) {
                // Positions within 1 unit vertically count as the same row. A higher y sorts first
                // because it is higher on screen.
                return (Mathf.Abs(a.anchoredPosition.y - b.anchoredPosition.y) > 1f)
                    ? b.anchoredPosition.y.CompareTo(a.anchoredPosition.y)
                    : a.anchoredPosition.x.CompareTo(b.anchoredPosition.x);
            });
            for (int i = 0; i < cells.Count; i++)
            {
                // The grid places children by sibling index, so this fixes the reading order.
                cells[i].SetSiblingIndex(i);
                Cell(cells[i], "icon_bkg");
            }
            MakeGrid(root);
        }

        public static void Achievements(InventoryGui gui)
        {
            if (!VeldeVelPlugin.IconGrids.Value) return;
            var root = AccessTools.Field(typeof(InventoryGui), "m_achievementsListRoot")
                ?.GetValue(gui) as RectTransform;
            if (root == null) return;
            // The diagnostic runs once, and only when the list has cells.
            if (!_logged && root.childCount > 0)
            {
                _logged = true;
                // Logs the canvas groups above the list and the components of the first cell.
                var info = new System.Text.StringBuilder("VeldeVel achievements: ");
                for (var r = (Transform)root; r != null; r = r.parent)
                {
                    var cg = r.GetComponent<CanvasGroup>();
                    if (cg != null)
                        info.Append(r.name).Append("[CanvasGroup raycasts=")
                            .Append(cg.blocksRaycasts).Append(" ignoreParent=")
                            .Append(cg.ignoreParentGroups).Append("] ");
                }
                var first = root.GetChild(0);
                info.Append(" first cell ").Append(first.name).Append(':');
                foreach (var c in first.GetComponentsInChildren<Component>(true))
                    if (c != null && !(c is Transform))
                        info.Append(' ').Append(c.name).Append('/').Append(c.GetType().Name);
                VeldeVelPlugin.Log.LogInfo(info.ToString());
            }
            foreach (Transform ch in root)
            {
                var el = ch as RectTransform;
                if (el != null && ch.gameObject.activeSelf) Cell(el, "icon");
            }
            MakeGrid(root);
        }

        // The text of the first text component on a transform, or "" when there is none.
        private static string Text(Transform t)
        {
            if (t == null) return "";
            foreach (var c in t.GetComponents<Component>())
                if (c != null && TextKind.Is(c.GetType()))
                {
                    if (_tp == null) _tp = AccessTools.Property(c.GetType(), "text");
                    return (_tp?.GetValue(c, null) as string) ?? "";
                }
            return "";
        }

        // One cell: the icon centered in its upper part, the name below it, the description hidden
        // and remembered for the tooltip.
        private static void Cell(RectTransform el, string iconPath)
        {
            var nameT = el.Find("name");
            var desc = el.Find("description");
            var icon = el.Find(iconPath);
            string title = Text(nameT), body = Text(desc);
            // The description is read before being hidden, so the tooltip keeps its text.
            if (desc != null) desc.gameObject.SetActive(false);
            // The cell's own layout is switched off so its parts keep the positions set here.
            foreach (var le in el.GetComponents<LayoutElement>()) le.ignoreLayout = false;
            foreach (var lg in el.GetComponents<LayoutGroup>()) lg.enabled = false;
            var iconRT = icon as RectTransform;
            if (iconRT != null)
            {
                // Worked for a 130 × 136.5 cell: the icon gets about 83 × 91, and the name gets
                // 126 × 41 below it.
                iconRT.anchorMin = new Vector2(0.18f, 0.30f);
                iconRT.anchorMax = new Vector2(0.82f, 0.97f);
                iconRT.pivot = new Vector2(0.5f, 0.5f);
                iconRT.offsetMin = iconRT.offsetMax = Vector2.zero;
                // Icons keep their proportions instead of stretching.
                foreach (var img in icon.GetComponentsInChildren<Image>(true))
                    img.preserveAspect = true;
            }
            var nameRT = nameT as RectTransform;
            if (nameRT != null)
            {
                nameRT.anchorMin = new Vector2(0f, 0f); nameRT.anchorMax = new Vector2(1f, 0.30f);
                nameRT.pivot = new Vector2(0.5f, 0.5f);
                nameRT.offsetMin = new Vector2(2f, 0f); nameRT.offsetMax = new Vector2(-2f, 0f);
                // Every text on the name: wrapped, auto-sized and centered.
                foreach (var c in nameT.GetComponents<Component>())
                    if (c != null && TextKind.Is(c.GetType()))
                    {
                        var tt = c.GetType();
                        try
                        {
                            AccessTools.Property(tt, "enableWordWrapping")?.SetValue(c, true, null);
                            AccessTools.Property(tt, "enableAutoSizing")?.SetValue(c, true, null);
                            AccessTools.Property(tt, "fontSizeMin")?.SetValue(c, 8f, null);
                            AccessTools.Property(tt, "fontSizeMax")?.SetValue(c, VeldeVelPlugin.GridNameSize.Value, null);
                            var align = AccessTools.Property(tt, "alignment");
                            if (align != null && align.PropertyType.IsEnum)
                                align.SetValue(c, Enum.Parse(align.PropertyType, "Center"), null);
                        }
                        catch { }
                        // The names are drawn in a light parchment colour.
                        if (c is Graphic gr)
                        {
                            var want = new Color(0.92f, 0.89f, 0.84f, 1f);
                            // The colour is compared first so an unchanged graphic is not marked
                            // dirty.
                            if (gr.color != want) gr.color = want;
                        }
                    }
            }
            // The cell's text is stored before any tooltip lookup.
            Cells[el] = new KeyValuePair<string, string>(title, body);
            if (el.GetComponent<Graphic>() == null)
                el.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        }

        // Registers an element's tooltip text without icons.
        internal static void SetTip(RectTransform el, string title, string body)
        {
            Cells[el] = new KeyValuePair<string, string>(title, body);
            // Plain text replaces any icons registered earlier for this element.
            CellIcons.Remove(el);
        }

        // Registers an element's tooltip text together with the icons to show in it.
        internal static void SetTip(RectTransform el, string title, string body,
            List<KeyValuePair<string, Sprite>> icons)
        {
            Cells[el] = new KeyValuePair<string, string>(title, body);
            // An empty icon list counts as no icons.
            if (icons != null && icons.Count > 0) CellIcons[el] = icons;
            else CellIcons.Remove(el);
        }

        private static readonly Dictionary<RectTransform, List<KeyValuePair<string, Sprite>>> CellIcons =
            new Dictionary<RectTransform, List<KeyValuePair<string, Sprite>>>();
        private static readonly List<RectTransform> Dead = new List<RectTransform>();

        private static Canvas CanvasOf(RectTransform c)
        {
            // The cached canvas is rechecked because a destroyed canvas compares equal to null.
            if (CellCanvas.TryGetValue(c, out var root) && root != null) return root;
            root = c.GetComponentInParent<Canvas>();
            if (root != null) CellCanvas[c] = root;
            return root;
        }

        // Each frame: shows the tooltip of the registered element or character sheet row under the
        // pointer, and hides the tooltips when nothing is hovered.
        public static void TipTick()
        {
            RectTransform hit = null;
            if (Cells.Count > 0 && HoverTips.Pointer(out var mouse))
                if (!HoverTips.UnderPopup(mouse))
                {
                    Dead.Clear();
                    foreach (var kv in Cells)
                    {
                        // Destroyed elements compare equal to null in Unity. They are collected
                        // and removed after the loop, because the dictionary cannot change while
                        // it is being enumerated.
                        if (kv.Key == null) { Dead.Add(kv.Key); continue; }
                        if (!kv.Key.gameObject.activeInHierarchy) continue;
                        var root = CanvasOf(kv.Key);
                        // A screen-space overlay canvas needs a null camera for the hit test.
                        // Other modes use the root canvas's camera.
                        var cam = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.rootCanvas.worldCamera : null;
                        if (RectTransformUtility.RectangleContainsScreenPoint(kv.Key, mouse, cam)) { hit = kv.Key; break; }
                    }
                    foreach (var d in Dead) { Cells.Remove(d); CellCanvas.Remove(d); }
                    Dead.Clear();
                    if (hit != null)
                    {
                        // TipIcons must be set before Show, because ShowGame places icons from it.
                        TipIcons = CellIcons.TryGetValue(hit, out var held) ? held : null;
                        Show(hit, Cells[hit].Key, Cells[hit].Value, mouse);
                    }
                }
            // Not one of the registered cells: the character sheet's rows.
            if (hit == null && HoverTips.Pointer(out var mouse2) &&
                CharSheet.Hover(mouse2, out var cs, out var cst, out var csb))
            {
                TipIcons = CharSheet.LastIcons;
                // Character sheet rows show their body in upright text, unlike cells.
                Show(cs, cst, csb, mouse2, false);
                return;
            }
            // The small tooltip hides at once when nothing is hovered.
            if (hit == null && _tip != null && _tip.gameObject.activeSelf) _tip.gameObject.SetActive(false);
            // The copied box stays up while ShowFree ran this frame or the previous one
            // (difference of 0 or 1). After that, a frame with nothing hovered hides it.
            if (hit == null && _game != null && _game.gameObject.activeSelf && Time.frameCount - _heldFrame > 1)
                _game.gameObject.SetActive(false);
        }

        // Puts the tooltip sprite on the copied box's background image (the box's own image, or
        // else its largest one) and makes other images of similar size transparent.
        private static void Plate()
        {
            if (_game == null) return;
            var plate = BackpackExtras.TipSprite();
            if (plate == null) return;
            var root = _game.GetComponent<Image>();
            float best = 0f;
            var imgs = _game.GetComponentsInChildren<Image>(true);
            if (root == null)
                foreach (var im in imgs)
                {
                    var a = im.rectTransform.rect.width * im.rectTransform.rect.height;
                    if (a > best) { best = a; root = im; }
                }
            if (root == null) return;
            root.sprite = plate;
            root.type = Image.Type.Sliced;
            root.pixelsPerUnitMultiplier = 1f;
            root.color = BackpackExtras.TipColor;
            var area = root.rectTransform.rect.width * root.rectTransform.rect.height;
            // The StringBuilder is null after the first log, so the image listing is written only
            // once.
            var sb = _plateLogged ? null : new System.Text.StringBuilder("VeldeVel tooltip copy: plate on '" + root.name + "'");
            foreach (var im in imgs)
            {
                if (im == root) continue;
                var a = im.rectTransform.rect.width * im.rectTransform.rect.height;
                sb?.Append(", ").Append(im.name).Append(' ').Append(im.rectTransform.rect.size);
                // Images covering at least 60% of the plate's area are made transparent. For a 400
                // × 300 plate that means 72000 square units or more. Zero area means no layout
                // yet, so nothing is cleared.
                if (area > 0f && a >= area * 0.6f && im.color.a > 0f)
                    im.color = new Color(im.color.r, im.color.g, im.color.b, 0f);
            }
            if (sb != null)
            {
                _plateLogged = true;
                VeldeVelPlugin.Log.LogInfo(sb.ToString());
            }
        }

        // Keeps both tooltip boxes inside the screen while they are shown.
        internal static void KeepOwnTipsOnScreen()
        {
            if (_game != null && _game.gameObject.activeInHierarchy) BackpackExtras.KeepOnScreen(_game);
            if (_tip != null && _tip.gameObject.activeInHierarchy) BackpackExtras.KeepOnScreen(_tip);
        }

        // Shows the copied tooltip box for something that is not a registered cell, on the
        // inventory's canvas. False when there is no such canvas or the box could not be shown.
        internal static bool ShowFree(string title, string body, Vector2 mouse,
            List<KeyValuePair<string, Sprite>> icons = null)
        {
            TipIcons = icons;
            var inv = InventoryGui.instance;
            var parent = inv != null ? inv.GetComponentInParent<Canvas>() : null;
            var root = parent != null ? parent.rootCanvas : null;
            if (root == null || !ShowGame(root, title, body, mouse)) return false;
            // Records the frame for the hold check in TipTick, so a free tooltip is not hidden by
            // a tick that found no registered cell.
            _heldFrame = Time.frameCount;
            if (_tip != null && _tip.gameObject.activeSelf) _tip.gameObject.SetActive(false);
            return true;
        }

        // Ends a free tooltip and hides the box.
        internal static void ReleaseFree()
        {
            // A negative _heldFrame means no free tooltip is being held, so there is nothing to
            // release.
            if (_heldFrame < 0) return;
            // The value -10 keeps Time.frameCount - _heldFrame above 1 on every frame, so the hold
            // check never keeps the box up after a release.
            _heldFrame = -10;
            if (_game != null && _game.gameObject.activeSelf) _game.gameObject.SetActive(false);
        }

        // A title with a tab: the part after the tab is drawn right-aligned on the same line.
        internal static string TitleText(string title)
        {
            if (string.IsNullOrEmpty(title)) return "";
            int tab = title.IndexOf('\t');
            if (tab < 0) return title;
            // "Name\t12" becomes "Name" plus a near-zero line height before "12", which pulls the
            // right-aligned part back up onto the title's line.
            return title.Substring(0, tab) + "<line-height=0.001>\n<align=right>" + title.Substring(tab + 1) + "</align></line-height>";
        }

        // Shows a copy of the game's item tooltip box with the given title and body next to the
        // pointer. False when the box could not be found or copied.
        private static bool ShowGame(Canvas root, string title, string body, Vector2 mouse)
        {
            // One failure disables the copied box for the rest of the session. Show then always
            // uses its own small tooltip.
            if (_gameFailed) return false;
            try
            {
                // The box lives directly under the root canvas, so a different root canvas means
                // building a new copy.
                if (_game == null || _game.parent != root.transform)
                {
                    if (_game != null) UnityEngine.Object.Destroy(_game.gameObject);
                    _game = null; _gBody = null; _gTitle = null;
                    var inv = InventoryGui.instance;
                    var grid = inv != null ? inv.m_playerGrid : null;
                    if (grid == null || grid.m_gridRoot == null) return false;
                    if (_elTip == null) _elTip = AccessTools.Field(typeof(InventoryElement), "m_tooltip");
                    var el = grid.m_gridRoot.GetComponentInChildren<InventoryElement>(true);
                    var tipComp = el != null ? _elTip?.GetValue(el) as Component : null;
                    if (tipComp == null) return false;
                    GameObject prefab = null;
                    var pf = AccessTools.Field(tipComp.GetType(), "m_tooltipPrefab");
                    if (pf != null) prefab = pf.GetValue(tipComp) as GameObject;
                    if (prefab == null)
                        foreach (var f in tipComp.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                            if (f.FieldType == typeof(GameObject) && f.Name.ToLowerInvariant().Contains("prefab"))
                            { prefab = f.GetValue(tipComp) as GameObject; if (prefab != null) break; }
                    if (prefab == null)
                    {
                        _gameFailed = true;
                        VeldeVelPlugin.Log.LogWarning("Stat tooltips: the game's tooltip box was not found; using the HUD's own.");
                        return false;
                    }
                    var copy = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                    copy.name = "RH_StatTooltip";
                    _game = (RectTransform)copy.transform;
                    _gPlate = null;
                    _gGroup = null; _gTop = null; _gFit = null;
                    // A new copy starts with no plate lookup done, clearing the latch from any
                    // earlier copy.
                    _gNoPlate = false;
                    _gW0 = 0f;
                    // The widest image in the prefab, used as the base for the box's width.
                    foreach (var gImg in copy.GetComponentsInChildren<Image>(true))
                        if (gImg != null) _gW0 = Mathf.Max(_gW0, gImg.rectTransform.rect.width);
                    // Drawn above everything else and never catching the pointer.
                    var ghost = copy.GetComponent<Canvas>() ?? copy.AddComponent<Canvas>();
                    // Override sorting gives this nested canvas its own order, so 30000 draws it
                    // over the rest of the UI.
                    ghost.overrideSorting = true;
                    ghost.sortingOrder = 30000;
                    // Raycasts are off so the box never takes clicks or hover from the UI below
                    // it.
                    foreach (var gimg in copy.GetComponentsInChildren<Graphic>(true))
                        gimg.raycastTarget = false;
                    _gText = null; _gTopic = null;
                    // The title is a text named like a topic, title or header; the body is the one
                    // named "text", or else the first other text.
                    foreach (var c in copy.GetComponentsInChildren<Component>(true))
                        if (c != null && TextKind.Is(c.GetType()) && AccessTools.Property(c.GetType(), "text") != null)
                        {
                            var nm = c.name.ToLowerInvariant();
                            // The continue stops the title text from also being taken as the body.
                            if (_gTopic == null && (nm.Contains("topic") || nm.Contains("title") || nm.Contains("header"))) { _gTopic = c; continue; }
                            if (_gText == null && nm == "text") _gText = c;
                        }
                    if (_gText == null)
                        foreach (var c in copy.GetComponentsInChildren<Component>(true))
                            if (c != null && c != _gTopic && TextKind.Is(c.GetType()) && AccessTools.Property(c.GetType(), "text") != null)
                            { _gText = c; break; }
                    if (_gTopic == null || _gText == null)
                    {
                        _gameFailed = true; UnityEngine.Object.Destroy(copy); _game = null;
                        VeldeVelPlugin.Log.LogWarning("Stat tooltips: the game's tooltip box has no title/text; using the HUD's own.");
                        return false;
                    }
                    // With anchors at the canvas's bottom left and a top-left pivot, the anchored
                    // position is the box's top-left corner measured from the canvas's bottom
                    // left.
                    _game.anchorMin = _game.anchorMax = Vector2.zero;
                    _game.pivot = new Vector2(0f, 1f);
                }
                if (!_game.gameObject.activeSelf) _game.gameObject.SetActive(true);
                // The layout is rebuilt and restyled only when the title or body differs from what
                // the box already shows. Identical text on later frames takes the cheaper branch
                // below.
                if (title != _gTitle || body != _gBody)
                {
                    _gTitle = title; _gBody = body;
                    GameText.SetText(_gTopic, TitleText(title));
                    GameText.SetText(_gText, body ?? "");
                    Tx.Active(_gText.gameObject, !string.IsNullOrEmpty(body));
                    // The rebuild runs both before and after styling, and the style-and-fit pair
                    // runs twice, because each step can change sizes the next one measures.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(_game);
                    BackpackExtras.StyleTip(_game.gameObject);
                    LayoutRebuilder.ForceRebuildLayoutImmediate(_game);
                    // Plate must run before the first FitCopy. FitCopyInner finds the plate as the
                    // image whose sprite is the tooltip sprite, and only Plate assigns that
                    // sprite. If the fit ran first, _gNoPlate would latch true and this copy would
                    // never be fitted.
                    Plate();
                    FitCopy(true);
                    BackpackExtras.StyleTip(_game.gameObject);
                    FitCopy(true);
                }
                else { BackpackExtras.StyleTip(_game.gameObject); FitCopy(false); }
                // Below and to the right of the pointer, pushed back inside the canvas.
                var scale = root.transform.lossyScale.x > 0f ? root.transform.lossyScale.x : 1f;
                // Offset from the pointer in screen pixels, then divided by the canvas scale. At
                // scale 2, a pointer at (1000, 500) gives (509, 241).
                var pos = (mouse + new Vector2(18f, -18f)) / scale;
                var size = ((RectTransform)root.transform).rect.size;
                // The plate can extend past the box's own rect, so the larger of the two sizes is
                // used for clamping.
                var boxSize = _gPlate != null ? Vector2.Max(_game.rect.size, _gPlate.rect.size) : _game.rect.size;
                pos.x = Mathf.Min(pos.x, size.x - boxSize.x - 4f);
                // The box hangs down from pos, so pos.y must be at least its height plus 4 for the
                // bottom edge to stay on the canvas. The x limit keeps the right edge 4 units
                // inside.
                pos.y = Mathf.Max(pos.y, boxSize.y + 4f);
                Tx.Anchored(_game, pos);
                Tx.Last(_game);
                // An icon failure is logged once and still leaves the tooltip shown.
                try { PlaceIcons(); } catch (Exception e)
                {
                    if (!_iconErr) { _iconErr = true; VeldeVelPlugin.Log.LogWarning("Tooltip icons: " + e.Message); }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any error destroys the copy and switches permanently to the fallback tooltip.
                _gameFailed = true;
                VeldeVelPlugin.Log.LogWarning("Stat tooltips: " + e.Message + "; using the HUD's own.");
                if (_game != null) { UnityEngine.Object.Destroy(_game.gameObject); _game = null; }
                return false;
            }
        }

        // Sizes the copied box to its contents; errors are logged once.
        private static void FitCopy(bool changed)
        {
            try { FitCopyInner(changed); }
            catch (Exception e)
            {
                if (!_fitErr) { _fitErr = true; VeldeVelPlugin.Log.LogWarning("Tooltip fit: " + e.Message); }
            }
        }

        private static void FitCopyInner(bool changed)
        {
            if (_game == null) return;
            if (_gPlate == null)
            {
                // Once no plate was found for this copy, the search is not repeated each frame.
                if (_gNoPlate) return;
                var sp = BackpackExtras.TipSprite();
                if (sp != null)
                    foreach (var im in _game.GetComponentsInChildren<Image>(true))
                        if (im != null && im.sprite == sp) { _gPlate = im.rectTransform; break; }
                if (_gPlate == null) { _gNoPlate = true; return; }
                // The plate's vertical layout and fitter, and the outermost layout controller up to
                // the box, which is rebuilt after the width changes.
                _gGroup = _gPlate.GetComponent<VerticalLayoutGroup>();
                _gFit = _gPlate.GetComponent<ContentSizeFitter>();
                _gTop = _gPlate;
                // The walk goes from the plate up to and including the box. The last layout
                // controller met, the outermost one, wins.
                for (var t = (Transform)_gPlate; t != null; t = t.parent)
                {
                    var rt = t as RectTransform;
                    if (rt != null && t.GetComponent<ILayoutController>() != null) _gTop = rt;
                    if (t == _game) break;
                }
                if (!_fitLogged)
                {
                    _fitLogged = true;
                    var cfm = _gFit;
                    VeldeVelPlugin.Log.LogInfo("VeldeVel tooltip copy layout: plate '" + _gPlate.name + "' " +
                        (_gGroup != null ? "with" : "without") + " a vertical layout" +
                        (_gGroup != null ? " (padding " + _gGroup.padding.left + "," + _gGroup.padding.right + "," +
                            _gGroup.padding.top + "," + _gGroup.padding.bottom + ")" : "") +
                        "; fitter " + (cfm != null ? cfm.horizontalFit + "/" + cfm.verticalFit : "none") +
                        "; width " + (_gPlate.anchorMin.x == _gPlate.anchorMax.x ? "its own" : "follows the tooltip") +
                        "; laid out from '" + _gTop.name + "'; the game's width " + _gW0.ToString("0"));
                }
            }
            var plate = _gPlate;
            var group = _gGroup;
            if (group == null) // no layout group to drive; only balance the texts' right edges
            {
                BackpackExtras.BalanceRight(_gTopic, plate);
                BackpackExtras.BalanceRight(_gText, plate);
                return;
            }
            // Width control and force-expand make each text take the plate's inner width, which is
            // the width OffWidth checks against.
            if (!group.childControlWidth) group.childControlWidth = true;
            if (!group.childForceExpandWidth) group.childForceExpandWidth = true;
            var pad = group.padding;
            if (pad.right != pad.left) pad.right = pad.left; // even the edges before the width is worked out
            // The width is set here rather than by the fitter.
            var cf = _gFit;
            if (cf != null && cf.horizontalFit != ContentSizeFitter.FitMode.Unconstrained)
                cf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // The prefab's width widened a little and clamped, or 427 when it is unknown.
            float gw = _gW0 >= 100f ? Mathf.Clamp(_gW0 * 1.22f, 380f, 640f) : 427f;
            // Wider when a row asks for more, up to 1600.
            float rows = Mathf.Max(RowsWidth(_gTopic), RowsWidth(_gText));
            // gw is the prefab width × 1.22 clamped to 380..640. For example, 400 gives 488, 300
            // gives 380 and 600 gives 640. Rows asking for 500 with paddings of 20 and 20 give gn
            // = max(488, 540) = 540, capped at 1600.
            float gn = Mathf.Min(1600f, Mathf.Max(gw, rows + pad.left + pad.right));
            var gbase = plate.rect.width;
            bool wide = Mathf.Abs(gbase - gn) > 0.5f;
            // The 0.5 tolerance in wide ignores rounding differences. For a stretched plate the
            // box changes by the difference: with a box 500 wide, a plate 480 and gn 540, the box
            // becomes 560 wide.
            if (wide)
            {
                // A plate with its own width is resized directly; one stretched across the box
                // changes with the box.
                if (plate.anchorMin.x == plate.anchorMax.x) plate.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, gn);
                else _game.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(1f, _game.rect.width + (gn - gbase)));
            }
            // After a change of text, the layout is rebuilt for a couple more frames.
            if (changed)
                _gSettle = Time.frameCount + 2;
            // _gSettle is the current frame plus 2, so burst is true for the frame of a text
            // change and the two frames after it.
            bool burst = Time.frameCount <= _gSettle;
            float inner = gn - pad.left - pad.right;
            // A rebuild from _gTop is forced only when the width changed, the box is settling, or
            // a text's width disagrees with the inner width. Steady frames skip the cost.
            bool off = wide || burst || OffWidth(_gTopic, inner) || OffWidth(_gText, inner);
            if (off) LayoutRebuilder.ForceRebuildLayoutImmediate(_gTop);
            BackpackExtras.BalanceRight(_gTopic, plate);
            BackpackExtras.BalanceRight(_gText, plate);
            // While settling, the space above the first text and below the last is evened out.
            if (burst && EvenTopBottom(plate, pad)) LayoutRebuilder.ForceRebuildLayoutImmediate(_gTop);
        }

        // Whether an active text's width differs from the width it should have.
        private static bool OffWidth(Component text, float inner)
        {
            if (text != null && text.gameObject.activeInHierarchy && text.transform is RectTransform rt)
                return Mathf.Abs(rt.rect.width - inner) > 0.5f;
            return false;
        }

        // The minimum width a text's LayoutElement asks for, or 0 when there is none.
        private static float RowsWidth(Component text)
        {
            if (text == null || !text.gameObject.activeInHierarchy) return 0f;
            var le = text.GetComponent<LayoutElement>();
            return le != null && le.minWidth > 0f ? le.minWidth : 0f;
        }

        // Sets the top and bottom padding so the space between the plate's edges and the drawn text
        // matches the room on the left. True when the padding changed.
        private static bool EvenTopBottom(RectTransform plate, RectOffset pad)
        {
            bool es = _gText != null && _gText.gameObject.activeInHierarchy;
            // first is the title when active, otherwise the body. second is the body when active,
            // otherwise the same text as first.
            var first = _gTopic != null && _gTopic.gameObject.activeInHierarchy ? _gTopic : es ? _gText : null;
            var second = es ? _gText : first;
            if (first == null || second == null) return false;
            float want = BackpackExtras.LeftRoom(second, plate);
            // A left margin under 4 or over 80 is not used as the target.
            if (want < 4f || want > 80f) return false;
            if (!Ink(first, out var top, out _) || !Ink(second, out _, out var bottom)) return false;
            plate.GetWorldCorners(FitWc);
            float s = plate.lossyScale.y > 0f ? plate.lossyScale.y : 1f;
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so [1].y is
            // the plate's top and [0].y its bottom. Dividing by the scale turns world distances
            // into layout units.
            float tIn = (FitWc[1].y - top) / s, bIn = (bottom - FitWc[0].y) / s;
            // Readings outside -20..200 are taken as unmeasured layout and leave the padding
            // alone.
            if (tIn < -20f || tIn > 200f || bIn < -20f || bIn > 200f) return false;
            // New padding is the old value minus the excess over want, clamped to 0..60. For
            // example, top 10, tIn 18 and want 12 give 10 - 6 = 4.
            int nt = Mathf.Clamp(pad.top - Mathf.RoundToInt(tIn - want), 0, 60);
            int nb = Mathf.Clamp(pad.bottom - Mathf.RoundToInt(bIn - want), 0, 60);
            if (nt == pad.top && nb == pad.bottom) return false;
            pad.top = nt; pad.bottom = nb;
            return true;
        }

        // Writes s into a text wrapped at width and sizes its box to the height the wrapped text
        // takes, which it returns; 0 for a missing text. The height comes from the text's
        // GetPreferredValues(string, width, height), looked up again only for a new text type.
        private static float Fill(Component text, string s, float width)
        {
            if (text == null) return 0f;
            var t = text.GetType();
            if (_prefFor != t)
            {
                _prefFor = t;
                _prefValues = AccessTools.Method(t, "GetPreferredValues", new[] { typeof(string), typeof(float), typeof(float) });
            }
            GameText.SetText(text, s ?? "");
            float h = 0f;
            // The height is left unbounded, so only the width decides where lines wrap.
            try { if (_prefValues != null) h = Mathf.Ceil(((Vector2)_prefValues.Invoke(text, new object[] { s ?? "", width, 10000f })).y); }
            catch { }
            Tx.Size((RectTransform)text.transform, new Vector2(width, h));
            return h;
        }

        // The world-space top and bottom of a text's drawn glyphs, read from its textBounds.
        private static bool Ink(Component text, out float top, out float bottom)
        {
            top = bottom = 0f;
            var t = text.GetType();
            // The reflected members are looked up again only when the text type differs from the
            // last call.
            if (_fitFor != t)
            {
                _fitFor = t;
                _fitBounds = AccessTools.Property(t, "textBounds");
                _fitForce = AccessTools.Method(t, "ForceMeshUpdate", new[] { typeof(bool), typeof(bool) });
            }
            if (_fitBounds == null || _fitBounds.PropertyType != typeof(Bounds)) return false;
            // The mesh is updated first so textBounds reflects the text just set.
            _fitForce?.Invoke(text, FitForceArgs);
            var b = (Bounds)_fitBounds.GetValue(text, null);
            // Bounds under 1 unit tall mean no glyphs are drawn yet, so there is nothing to
            // measure.
            if (b.size.y < 1f) return false;
            var tr = text.transform;
            top = tr.TransformPoint(new Vector3(b.center.x, b.max.y, 0f)).y;
            bottom = tr.TransformPoint(new Vector3(b.center.x, b.min.y, 0f)).y;
            return true;
        }

        // Places the held icons in the copied box, matched to its rows by label.
        private static void PlaceIcons()
        {
            if (_game == null) return;
            var from = TipIcons;
            // PickItem reads _pickFrom, so it must be set before BackpackExtras.PlaceIcons calls
            // the delegate. One shared delegate avoids a new closure per tooltip.
            _pickFrom = from;
            BackpackExtras.PlaceIcons(_game.gameObject, from == null || from.Count == 0 ? null :
                (PickItem));
        }

        // Shows the tooltip for a hovered element: the copied game box when possible, otherwise a
        // small tooltip of our own, built once on the canvas and placed next to the pointer.
        internal static void Show(RectTransform cell, string title, string body, Vector2 mouse, bool italic = true)
        {
            var root = cell.GetComponentInParent<Canvas>()?.rootCanvas;
            if (root == null) return;
            if (ShowGame(root, title, body, mouse))
            {
                if (_tip != null && _tip.gameObject.activeSelf) _tip.gameObject.SetActive(false);
                return;
            }
            if (_tip == null || _tip.parent != root.transform)
            {
                if (_tip != null) UnityEngine.Object.Destroy(_tip.gameObject);
                var go = new GameObject("RH_GridTip", typeof(RectTransform));
                go.transform.SetParent(root.transform, false);
                _tip = go.transform as RectTransform;
                _tip.anchorMin = _tip.anchorMax = new Vector2(0f, 0f);
                _tip.pivot = new Vector2(0f, 1f);
                var over = go.AddComponent<Canvas>(); over.overrideSorting = true; over.sortingOrder = 30000;
                var img = go.AddComponent<Image>();
                img.raycastTarget = false;
                var slice = BackpackExtras.TipSprite();
                if (slice != null)
                {
                    // The tooltip sprite, sliced, in the tooltip colour.
                    img.sprite = slice; img.type = Image.Type.Sliced;
                    img.color = BackpackExtras.TipColor;
                }
                else img.color = new Color(0.070f, 0.055f, 0.045f, 0.96f);
                _tTitle = GameText.Create(go.transform, "", 19f, new Color(1f, 0.72f, 0.30f, 1f), true);
                _tBody = GameText.Create(go.transform, "", 15f, new Color(0.78f, 0.76f, 0.72f, 1f), false);
                // Both texts anchored at the top left, wrapped and aligned top left.
                foreach (var t in new[] { _tTitle, _tBody })
                    if (t != null)
                    {
                        var trt = (RectTransform)t.transform;
                        trt.anchorMin = new Vector2(0f, 1f);
                        trt.anchorMax = new Vector2(0f, 1f);
                        trt.pivot = new Vector2(0f, 1f);
                        var tt = t.GetType();
                        try { AccessTools.Property(tt, "enableWordWrapping")?.SetValue(t, true, null); } catch { }
                        var align = AccessTools.Property(tt, "alignment");
                        if (align != null && align.PropertyType.IsEnum)
                            try { align.SetValue(t, Enum.Parse(align.PropertyType, "TopLeft"), null); } catch { }
                    }
                if (_tBody != null) BackpackExtras.Underlay(_tBody);
                if (_tTitle != null) BackpackExtras.Underlay(_tTitle);
            }
            if (_tBody != null)
            {
                if (_fontStyle == null) _fontStyle = AccessTools.Property(_tBody.GetType(), "fontStyle");
                if (_fontStyle != null && _fontStyle.PropertyType.IsEnum)
                    try { _fontStyle.SetValue(_tBody, Enum.Parse(_fontStyle.PropertyType, italic ? "Italic" : "Normal"), null); } catch { }
                GameText.SetColor(_tBody, italic ? new Color(0.73f, 0.71f, 0.67f, 1f) : new Color(0.92f, 0.89f, 0.84f, 1f));
            }
            // With 16 units of margin on each side, the small tooltip is 340 wide.
            const float width = 308f;
            float th = Fill(_tTitle, title, width);
            // An empty body measures 0, which hides the body text and drops the 4-unit gap.
            float bh = string.IsNullOrEmpty(body) ? 0f : Fill(_tBody, body, width);
            if (_tTitle != null) Tx.Anchored((RectTransform)_tTitle.transform, new Vector2(16f, -16f));
            if (_tBody != null)
            {
                Tx.Active(_tBody.gameObject, bh > 0f);
                Tx.Anchored((RectTransform)_tBody.transform, new Vector2(16f, -16f - th - 4f));
            }
            // For example, a title 24 tall and a body 60 tall give 32 + 24 + 4 + 60 = 120.
            float height = 32f + th + (bh > 0f ? 4f + bh : 0f);
            Tx.Size(_tip, new Vector2(width + 32f, height));
            var scale = root.transform.lossyScale.x > 0f ? root.transform.lossyScale.x : 1f;
            var pos = (mouse + new Vector2(18f, -18f)) / scale;
            var size = ((RectTransform)root.transform).rect.size;
            pos.x = Mathf.Min(pos.x, size.x - (width + 32f) - 4f);
            pos.y = Mathf.Max(pos.y, height + 4f);
            Tx.Anchored(_tip, pos);
            if (!_tip.gameObject.activeSelf) _tip.gameObject.SetActive(true);
            Tx.Last(_tip);
        }

        // Turns a list root into a fixed-column grid stretched across its parent's width.
        private static void MakeGrid(RectTransform root)
        {
            // Other layout groups on the root are replaced by the grid.
            foreach (var lg in root.GetComponents<LayoutGroup>())
                if (!(lg is GridLayoutGroup)) UnityEngine.Object.DestroyImmediate(lg);
            var g = root.GetComponent<GridLayoutGroup>() ?? root.gameObject.AddComponent<GridLayoutGroup>();
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // At least one column, even if the setting is 0 or negative.
            g.constraintCount = Mathf.Max(1, VeldeVelPlugin.GridColumns.Value);
            // Filled row by row from the top left.
            g.startCorner = GridLayoutGroup.Corner.UpperLeft;
            g.startAxis = GridLayoutGroup.Axis.Horizontal;
            // Rows centered at the top.
            var align = AccessTools.Property(typeof(LayoutGroup), "childAlignment");
            try { if (align != null) align.SetValue(g, Enum.ToObject(align.PropertyType, 1), null); } catch { }
            var fit = root.GetComponent<ContentSizeFitter>() ?? root.gameObject.AddComponent<ContentSizeFitter>();
            // The height follows the rows; the width comes from the anchors.
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // Stretched across the parent's width and pinned to its top.
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(0.5f, 1f);
            root.offsetMin = new Vector2(0f, root.offsetMin.y);
            root.offsetMax = new Vector2(0f, root.offsetMax.y);
            root.anchoredPosition = new Vector2(0f, 0f);
            // Each root is listed once, so Refresh resizes it on later calls.
            if (!Roots.Contains(root)) Roots.Add(root);
            ClearDark(root);
            Refresh();
        }

        // Makes dark backgrounds behind the grid transparent.
        private static void ClearDark(RectTransform root)
        {
            // The root and up to four ancestors.
            Transform t = root;
            // Level 0 is the root itself, then up to four ancestors.
            for (int level = 0; level < 5 && t != null; level++, t = t.parent)
            {
                foreach (var img in t.GetComponents<Image>())
                {
                    var mask = img.GetComponent<Mask>();
                    if (mask != null)
                    {
                        // A mask keeps masking but no longer draws its graphic.
                        if (mask.showMaskGraphic) mask.showMaskGraphic = false;
                        continue;
                    }
                    var c0 = img.color;
                    // Colours with no channel above 0.45 count as dark. Images that are already
                    // clear are skipped.
                    if (Mathf.Max(c0.r, Mathf.Max(c0.g, c0.b)) < 0.45f && c0.a > 0f)
                        img.color = new Color(c0.r, c0.g, c0.b, 0f);
                }
                // A dark, childless sibling image of about the same size is an overlay as well.
                if (t.parent != null)
                    foreach (Transform sib in t.parent)
                        if (sib != t && sib is RectTransform sr)
                        {
                            var img = sib.GetComponent<Image>();
                            if (img == null || sib.childCount > 0) continue;
                            var tr = t as RectTransform;
                            if (tr == null) continue;
                            var c = img.color;
                            // Siblings within 40 units of the element's width and height count as
                            // the same size.
                            if (Mathf.Abs(sr.rect.width - tr.rect.width) < 40f &&
                                Mathf.Abs(sr.rect.height - tr.rect.height) < 40f &&
                                Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.45f && c.a > 0f)
                                img.color = new Color(c.r, c.g, c.b, 0f);
                        }
            }
        }

        // Recomputes the cell size of every grid from the width it can draw in.
        public static void Refresh()
        {
            // Iterating backwards lets RemoveAt drop destroyed roots without skipping one.
            for (int i = Roots.Count - 1; i >= 0; i--)
            {
                var root = Roots[i];
                if (root == null) { Roots.RemoveAt(i); continue; }
                var g = root.GetComponent<GridLayoutGroup>();
                if (g == null || !root.gameObject.activeInHierarchy) continue;
                var per = Mathf.Max(1, g.constraintCount);
                // Padding and spacing are 8 units, with 8 on each side of the grid.
                float ce = 8f, sp = 8f;
                // The usable width: the root's own, narrowed to the nearest masking ancestor's.
                float W = root.rect.width;
                // Only the nearest masking ancestor is used.
                for (var p = root.parent; p != null; p = p.parent)
                    if ((p.GetComponent<Mask>() != null || p.GetComponent<RectMask2D>() != null) && p is RectTransform pm)
                    { W = Mathf.Min(W, pm.rect.width); break; }
                // Too small to measure yet.
                if (W < 50f) continue;
                // Cells share the width evenly, at most 150 wide.
                float el = Mathf.Min(150f, Mathf.Floor((W - ce * 2f - sp * (per - 1)) / per));
                // For example, W 700 and 5 columns give floor((700 - 16 - 32) / 5) = 130, so cells
                // are 130 × 136.5. Widths under 50 are skipped and retried on the next Refresh.
                var sz = new Vector2(el, el * 1.05f);
                // Assigned only when the size moves by more than 0.5 units, so repeated Refresh
                // calls do not dirty the layout.
                if ((g.cellSize - sz).sqrMagnitude > 0.25f) g.cellSize = sz;
                if (g.spacing != new Vector2(sp, sp)) g.spacing = new Vector2(sp, sp);
                // The padding is reset only when its left value differs from 8.
                if (g.padding.left != (int)ce) g.padding = new RectOffset((int)ce, (int)ce, (int)ce, (int)ce);
            }
        }
    }
}
