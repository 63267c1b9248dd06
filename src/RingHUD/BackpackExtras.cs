using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RingHUD
{
    // Inventory screen dressing: a dim surround, a tooltip plate with aligned columns,
    // tidier crafting rows, page tabs (with a crafting tab and one-click switching) and
    // the skill and trophy pages placed over the crafting panel.
    internal static partial class BackpackExtras
    {
        // ---------- dim surround ----------
        private static RectTransform _vig;
        private static Image _vigImg;
        private static Sprite _vigSprite;

        public static void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            bool open = gui != null && InventoryGui.IsVisible();
            Vignette(gui, open);
            if (!open)
            {
                CharViewer.Hide();
                Grids.TipTick();
                return;
            }
            if (gui != _gui)                            // a new menu: the per-panel caches start over
            {
                _gui = gui;
                _space0 = -1f;
                Plated.Clear();
                CraftCleared.Clear();
                _craftGroup = null;
                _tabsLooked = false;
                foreach (Page pg in Pages)
                {
                    pg.Root = null;
                    pg.Box = null;
                    pg.Moved = false;
                    pg.Stretched = false;
                }
            }
            try
            {
                Tooltip();
                Rows(gui);
                CraftBacks(gui);
                Skills(gui);
                Tabs(gui);
                CharViewer.Tick();
                Grids.TipTick();
                RowHover.Tick();
            }
            catch (Exception ex) { RingHUDPlugin.Log.LogWarning("Backpack extras: " + ex.Message); }
        }

        private static void Vignette(InventoryGui gui, bool open)
        {
            float strength = RingHUDPlugin.BackpackVignette.Value;
            if (_vig == null)
            {
                if (!open || strength <= 0f || gui == null) return;
                Canvas canvas = gui.GetComponentInParent<Canvas>();
                if (canvas == null) return;
                GameObject go = new GameObject("RH_BackpackVignette", typeof(RectTransform));
                go.transform.SetParent(canvas.rootCanvas.transform, false);
                go.transform.SetAsFirstSibling();           // behind everything else on the canvas
                _vig = (RectTransform)go.transform;
                _vig.anchorMin = Vector2.zero;
                _vig.anchorMax = Vector2.one;
                _vig.offsetMin = _vig.offsetMax = Vector2.zero;
                _vigImg = go.AddComponent<Image>();
                _vigImg.raycastTarget = false;
                _vigImg.sprite = VigSprite();
            }
            bool show = open && strength > 0f;
            Tx.Active(_vig.gameObject, show);
            if (!show) return;
            Color c = new Color(0f, 0f, 0f, Mathf.Clamp01(strength));
            if (_vigImg.color != c) _vigImg.color = c;
        }

        // A soft oval shade: light in the middle, darkest at the edges.
        private static Sprite VigSprite()
        {
            if (_vigSprite != null) return _vigSprite;
            const int n = 256;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = (x + .5f) / n * 2f - 1f;
                float v = (y + .5f) / n * 2f - 1f;
                float r = Mathf.Sqrt(u * u * 0.85f + v * v);
                float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - 0.25f) / 1.05f));
                a = 0.35f + 0.65f * a;
                px[y * n + x] = new Color32(0, 0, 0, (byte)(255f * a));
            }
            t.SetPixels32(px);
            t.Apply();
            _vigSprite = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(.5f, .5f), 100f);
            return _vigSprite;
        }

        // ---------- tooltip plate and column ----------
        private static bool _tipLooked;
        private static readonly List<FieldInfo> TipFields = new List<FieldInfo>();
        private static readonly HashSet<int> Plated = new HashSet<int>();
        private static InventoryGui _gui;             // reset the per-panel caches on a new menu
        private static Sprite _tipSprite;

        // The game keeps its tooltip objects in static fields of its tooltip type.
        private static void Tooltip()
        {
            if (!RingHUDPlugin.BackpackTooltipPlate.Value) return;
            if (!_tipLooked)
            {
                _tipLooked = true;
                Type tt = AccessTools.TypeByName("UITooltip");
                if (tt != null)
                    foreach (FieldInfo f in tt.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (f.FieldType == typeof(GameObject)) TipFields.Add(f);
                if (TipFields.Count == 0)
                    RingHUDPlugin.Log.LogWarning("Backpack tooltip: the game's tooltip object was not found; it keeps its own look.");
            }
            Sprite plate = TipSprite();
            foreach (FieldInfo f in TipFields)
            {
                GameObject tip = f.GetValue(null) as GameObject;
                if (tip == null || !tip.activeInHierarchy || !tip.name.ToLowerInvariant().Contains("tooltip")) continue;
                if (tip.GetComponentInParent<Button>() != null || tip.GetComponentInParent<Toggle>() != null) continue;
                StyleTip(tip, plate);
            }
        }

        internal static void StyleTip(GameObject tip, Sprite plate = null)
        {
            if (plate == null) plate = TipSprite();
            if (!Plated.Add(tip.GetInstanceID())) { Columns(tip); return; }
            float shrink = RingHUDPlugin.BackpackTooltipShrink.Value;
            foreach (Component text in tip.GetComponentsInChildren<Component>(true))
            {
                if (text == null || !text.GetType().Name.Contains("Text")) continue;
                PropertyInfo fs = AccessTools.Property(text.GetType(), "fontSize");
                if (fs == null || !fs.CanWrite || fs.PropertyType != typeof(float)) continue;
                string n = text.name.ToLowerInvariant();
                bool title = n.Contains("topic") || n.Contains("title") || n.Contains("header");
                float size = (float)fs.GetValue(text, null);
                fs.SetValue(text, Mathf.Max(8f, title ? size + RingHUDPlugin.TooltipTitleLarger.Value : size - shrink), null);
                // The slot names sit a touch low in the band, so hang them from the top.
                PropertyInfo al = AccessTools.Property(text.GetType(), "alignment");
                if (al != null && al.PropertyType.IsEnum)
                    try { al.SetValue(text, Enum.Parse(al.PropertyType, "TopLeft"), null); } catch { }
                PropertyInfo mg = AccessTools.Property(text.GetType(), "margin");
                if (mg != null && mg.CanWrite && mg.PropertyType == typeof(Vector4))
                    try { mg.SetValue(text, new Vector4(10f, 6f, 10f, 6f), null); } catch { }
                // A thin black backing under the lettering means it never has to sit on a
                // bright icon to be read.
                Underlay(text);
            }
            Image main = null;
            float best = 0f;
            foreach (Image img in tip.GetComponentsInChildren<Image>(true))
            {
                float a = img.rectTransform.rect.width * img.rectTransform.rect.height;
                if (a > best) { best = a; main = img; }
            }
            foreach (LayoutGroup lg in tip.GetComponentsInChildren<LayoutGroup>(true))
            {
                RectOffset p = lg.padding;
                lg.padding = new RectOffset(p.left + 8, p.right + 8, p.top + 6, p.bottom + 6);
                PropertyInfo ca = AccessTools.Property(typeof(LayoutGroup), "childAlignment");
                if (ca != null)
                    try { ca.SetValue(lg, Enum.ToObject(ca.PropertyType, 0), null); } catch { } // upper left = 0
                // A vertical group stretches its rows across the band, so right-aligned
                // values reach its right edge.
                HorizontalOrVerticalLayoutGroup hv = lg as HorizontalOrVerticalLayoutGroup;
                if (hv != null && lg is VerticalLayoutGroup) { hv.childControlWidth = true; hv.childForceExpandWidth = true; }
            }
            if (main != null)
            {
                main.sprite = plate;
                main.type = Image.Type.Sliced;
                main.pixelsPerUnitMultiplier = 1f;
                main.color = Color.white;
            }
            Columns(tip);
        }

        // Drops a "(n / m)" fraction that follows a percentage and keeps the percentage.
        internal static string PercentOnly(string v)
        {
            Match m = PctPair.Match(v);
            return m.Success ? m.Groups[1].Value : v;
        }

        // A thin black outline so lettering reads over the plate AND over a bright icon.
        internal static void Underlay(Component txt)
        {
            try
            {
                PropertyInfo fm = AccessTools.Property(txt.GetType(), "fontMaterial");
                Material m = fm?.GetValue(txt, null) as Material;
                if (m == null) return;
                if (!m.HasProperty("_UnderlayColor")) return;
                m.EnableKeyword("UNDERLAY_ON");
                m.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.65f));
                m.SetFloat("_UnderlayOffsetX", 0.6f);
                m.SetFloat("_UnderlayOffsetY", -0.6f);
                m.SetFloat("_UnderlayDilate", 0.15f);
                m.SetFloat("_UnderlaySoftness", 0.35f);
            }
            catch { }
        }

        // "Name: value" lines are rebuilt as a two-column table: names on the left, values
        // either tabbed to a measured column or pinned to the text's right edge.
        private static readonly Regex RowRx = new Regex(@"^\s*([^:<>\n]{1,32}?):\s*(.+)$");
        private static readonly Regex PctPair = new Regex(@"^(.*?%(?:</color>)?)\s*\(?\s*(?:<color=[^>]*>)?\s*\d+\s*(?:</color>)?\s*/\s*\d+\s*\)?\s*$");
        private static readonly Dictionary<int, string> Tabled = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> TabledRaw = new Dictionary<int, string>();
        private static readonly Dictionary<int, float> TabledW = new Dictionary<int, float>();
        private static void Columns(GameObject tip)
        {
            if (!RingHUDPlugin.TooltipColumns.Value) return;                    // off: the game's own layout stands
            // The maps never grow past a few hundred texts: when full they are emptied
            // and refill as tooltips are shown again.
            if (Tabled.Count > 300)
            {
                Tabled.Clear();
                TabledRaw.Clear();
                TabledW.Clear();
            }
            Component[] comps = tip.GetComponentsInChildren<Component>(false);
            for (int ci = 0; ci < comps.Length; ci++)
            {
                Component text = comps[ci];
                if (text == null || !text.GetType().Name.Contains("Text")) continue;
                string n = text.name.ToLowerInvariant();
                if (n.Contains("topic") || n.Contains("title") || n.Contains("header")) continue;
                PropertyInfo tp = AccessTools.Property(text.GetType(), "text");
                if (tp == null || !tp.CanWrite) continue;
                string val = tp.GetValue(text, null) as string;
                if (string.IsNullOrEmpty(val)) continue;
                int id = text.GetInstanceID();
                float boundW = ((RectTransform)text.transform).rect.width;
                // Our own table on a later frame: only rebuild it when the band's width
                // has moved - otherwise the right edge could never get back out.
                string prev;
                if (Tabled.TryGetValue(id, out prev) && prev == val)
                {
                    string rawPrev;
                    if (!RingHUDPlugin.TooltipValuesRight.Value
                        || !TabledW.TryGetValue(id, out float wPrev)
                        || Mathf.Abs(wPrev - boundW) < 2f
                        || !TabledRaw.TryGetValue(id, out rawPrev)) continue;
                    val = rawPrev;                                              // real band grew: lay it out afresh
                }
                else if (val.Contains("<pos=") || val.Contains(TipMark)) continue;  // a game table: leave it be
                TabledRaw[id] = val;
                TabledW[id] = boundW;

                string[] lines = val.Split('\n');
                string[] names = new string[lines.Length];
                float widest = 0f;
                MethodInfo pv = AccessTools.Method(text.GetType(), "GetPreferredValues", new Type[] { typeof(string) });
                for (int li = 0; li < lines.Length; li++)
                {
                    Match m = RowRx.Match(lines[li]);
                    if (!m.Success) continue;
                    names[li] = m.Groups[1].Value.Trim();
                    widest = Mathf.Max(widest, Measure(text, pv, names[li]));
                }
                if (widest <= 0f) { Tabled[id] = val; continue; }               // no rows; nothing to line up

                float col = Mathf.Ceil(widest + RingHUDPlugin.TooltipColumnGap.Value);
                string[] vals = new string[lines.Length];
                float[] vw = new float[lines.Length];
                float vWide = 0f;
                for (int li = 0; li < lines.Length; li++)
                {
                    if (names[li] == null) continue;
                    vals[li] = PercentOnly(RowRx.Match(lines[li]).Groups[2].Value.Trim());
                    vw[li] = Measure(text, pv, vals[li]);
                    vWide = Mathf.Max(vWide, vw[li]);
                }
                bool right = RingHUDPlugin.TooltipValuesRight.Value;
                float width = col + vWide;                                  // name track + longest value
                if (right)
                {
                    // Pin the value's right edge to the panel's. The text's own width is
                    // the band minus its margins.
                    float boxW = ((RectTransform)text.transform).rect.width;
                    Vector4 mg = Vector4.zero;
                    try
                    {
                        object mm = AccessTools.Property(text.GetType(), "margin")?.GetValue(text, null);
                        if (mm is Vector4) mg = (Vector4)mm;
                    }
                    catch { }
                    float inner = boxW - mg.x - mg.z - 2f;
                    if (inner > width && inner < 1600f) width = inner;
                }
                StringBuilder bld = new StringBuilder(val.Length + 64);
                bool inList = false;
                for (int li = 0; li < lines.Length; li++)
                {
                    if (li > 0) bld.Append('\n');
                    if (names[li] == null)
                    {
                        // Lines ahead of the first row are set in grey italics; the rest
                        // pass through as they are.
                        if (!inList && lines[li].Trim().Length > 0) bld.Append("<i><color=#B9B4AC>").Append(lines[li]).Append("</color></i>");
                        else bld.Append(lines[li]);
                        continue;
                    }
                    inList = true;
                    if (right)
                        bld.Append(names[li]).Append(TipMark).Append("\n<align=right>").Append(vals[li]).Append("</align></line-height>");
                    else
                        bld.Append(names[li]).Append("<pos=")
                           .Append(col.ToString(CultureInfo.InvariantCulture)).Append('>')
                           .Append(vals[li]);
                }
                string built = bld.ToString();
                tp.SetValue(text, built, null);
                Tabled[id] = built;
            }
        }

        // "<line-height=0.001>" shrinks a line's leading to nothing, so the next line sits
        // on the same row.
        private const string TipMark = "<line-height=0.001>";
        // The tooltip plate: a dark rounded 9-slice with a thin wood rule near its edge.
        internal static Sprite TipSprite()
        {
            if (_tipSprite != null) return _tipSprite;
            const int n = 48;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[n * n];
            float margin = 4f;                                  // corner radius
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float dx = Mathf.Max(0f, Mathf.Max(margin - (x + .5f), x + .5f - (n - margin)));
                float dy = Mathf.Max(0f, Mathf.Max(margin - (y + .5f), y + .5f - (n - margin)));
                float inset = (dx > 0f && dy > 0f) ? margin - Mathf.Sqrt(dx * dx + dy * dy)
                    : Mathf.Min(Mathf.Min(x + .5f, n - x - .5f), Mathf.Min(y + .5f, n - y - .5f));
                float coverage = Mathf.Clamp01(inset);
                Color c;
                if (inset < 1.2f) c = new Color(0.05f, 0.04f, 0.03f);          // the dark outline
                else if (inset < 3f) c = Color.Lerp(                            // wood rule, darker in the lower half
                    new Color(0.46f, 0.36f, 0.22f), new Color(0.30f, 0.23f, 0.14f),
                    (y + .5f) / n < 0.5f ? 0.6f : 0f);
                else if (inset < 4f) c = new Color(0.03f, 0.025f, 0.02f);      // and a soft shade inside it
                else c = new Color(0.075f, 0.06f, 0.045f);                     // slate band
                float a = inset < 4f ? coverage : RingHUDPlugin.BackpackTooltipOpacity.Value;  // the shade must keep soft edges or it leaks a black halo
                px[y * n + x] = new Color(c.r, c.g, c.b, a);
            }
            t.SetPixels32(px);
            t.Apply();
            _tipSprite = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(8, 8, 8, 8));
            return _tipSprite;
        }

        // ---------- recipe rows ----------
        private static FieldInfo _fListRoot, _fListSpace;

        // One-click tabs. A press on another tab while a page is open is remembered and
        // applied on release: the toggle flips or the page's button fires, and the page
        // that was open closes.
        private static void OneClickTabs()
        {
            // The release is handled before this frame's press.
            if (_pendTab != null && !HoverTips.LeftHeld())
            {
                Tab tab = _pendTab;
                _pendTab = null;
                GameObject from = _pendFrom;
                _pendFrom = null;
                if (tab.Tog != null)
                {
                    // Only if Unity did not already flip it - a double flip is a no-op.
                    if (tab.Tog.isOn == _pendOn) tab.Tog.isOn = !tab.Tog.isOn;
                }
                else if (tab.Page >= 0)
                {
                    GameObject root = Pages[tab.Page].Root;
                    bool nowOpen = root != null && root.activeInHierarchy;
                    if (!nowOpen)
                    {
                        // Fire the tab's own click, the one that opens its page.
                        Button btn = tab.Btn as Button;
                        if (btn != null) btn.onClick.Invoke();
                    }
                    // Only now move the other page away.
                    root = Pages[tab.Page].Root;
                    if (from != null && from != root && from.activeSelf) from.SetActive(false);
                }
                else
                {
                    if (from != null && from.activeSelf) from.SetActive(false);  // the crafting panel itself
                }
            }
            if (!HoverTips.LeftClick() || !HoverTips.Pointer(out Vector2 mouse)) return;
            int cur = -1;
            for (int i = 0; i < Pages.Length; i++) if (Pages[i].Root != null && Pages[i].Root.activeInHierarchy) { cur = i; break; }
            if (cur < 0) return;                        // no page open: the tabs work as they are
            foreach (Tab tab in TabList)
            {
                if (tab.Btn == null || !tab.Btn.gameObject.activeInHierarchy) continue;
                Canvas c = tab.Btn.GetComponentInParent<Canvas>();
                Camera cam = (c != null && c.renderMode != RenderMode.ScreenSpaceOverlay) ? c.rootCanvas.worldCamera : null;
                if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)tab.Btn.transform, mouse, cam)) continue;
                if (tab.Page == cur) return;            // already its own page: the native tab owns this press
                _pendTab = tab;
                _pendFrom = Pages[cur].Root;
                _pendOn = tab.Tog != null && tab.Tog.isOn;
                return;
            }
        }

        private static float _space0 = -1f;
        private static float _craftClearAt;
        private static readonly Dictionary<RectTransform, Vector3> TabLocal = new Dictionary<RectTransform, Vector3>();
        private static void CraftBacks(InventoryGui gui)
        {
            if (!RingHUDPlugin.CraftingTidy.Value || Time.unscaledTime < _craftClearAt) return;
            _craftClearAt = Time.unscaledTime + 1f;     // list cells are re-found this often, not every frame
            RectTransform cr = AccessTools.Field(typeof(InventoryGui), "m_crafting")?.GetValue(gui) as RectTransform;
            if (cr == null) return;
            foreach (Image img in cr.GetComponentsInChildren<Image>(true))
            {
                if (!CraftCleared.Add(img.GetInstanceID())) continue;   // each image is judged once per menu
                if (img.GetComponentInParent<Button>() != null) continue;          // the game's own buttons keep their look
                if (img.GetComponentInParent<Toggle>() != null) continue;
                if (img.GetComponentInParent<Scrollbar>() != null) continue;
                string n = img.name.ToLowerInvariant();
                if (n.Contains("icon") || n.Contains("selected") || n.StartsWith("rh_")) continue;
                // A mask keeps masking but stops drawing its own graphic.
                Mask mk = img.GetComponent<Mask>();
                if (mk != null) { mk.showMaskGraphic = false; continue; }
                Color cc = img.color;
                // Dark cells only; brighter art stays.
                if (Mathf.Max(cc.r, Mathf.Max(cc.g, cc.b)) >= 0.45f || cc.a <= 0f) continue;
                img.color = new Color(cc.r, cc.g, cc.b, 0f);
            }
        }

        private static void Rows(InventoryGui gui)
        {
            // Row spacing is the game's own value times the configured scale.
            if (_fListSpace == null) _fListSpace = AccessTools.Field(typeof(InventoryGui), "m_recipeListSpace");
            if (_fListRoot == null) _fListRoot = AccessTools.Field(typeof(InventoryGui), "m_recipeListRoot");
            if (_fListSpace == null) return;
            if (_space0 < 0f) _space0 = Convert.ToSingle(_fListSpace.GetValue(gui));
            // Our own row size, applied over the game's: once per change, not every frame.
            float space = _space0 * Mathf.Clamp(RingHUDPlugin.CraftRowScale.Value, 0.4f, 1.5f);
            if (Mathf.Abs(Convert.ToSingle(_fListSpace.GetValue(gui)) - space) > 0.01f)
                _fListSpace.SetValue(gui, space);
            RectTransform root = _fListRoot?.GetValue(gui) as RectTransform;
            if (root == null) return;
            for (int i = 0; i < root.childCount; i++)
            {
                RectTransform c = root.GetChild(i) as RectTransform;
                if (c == null) continue;
                // Rows under half the wanted height are left at their own size.
                if (c.rect.height > space + 0.5f || (c.rect.height < space - 0.5f && c.rect.height > space * 0.5f))
                    c.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, space);
                RowHover.Register(c, "crafting");
                Transform ex = c.Find("RH_Divider");
                Material wood = InventoryLayout.WoodMaterialFor(gui);
                if (ex != null && wood != null)
                {
                    Image xi = ex.GetComponent<Image>();
                    if (xi != null && xi.material != wood) xi.material = wood;
                }
            }
        }

        // ---------- own tabs ----------
        private class Tab
        {
            public Selectable Btn;
            public Toggle Tog;
            public Component Label;
            public Image[] Icons;
            public Color[] Orig;
            public int Page = -1;
        }
        private static readonly List<Tab> TabList = new List<Tab>();
        private static readonly string[] OpenMethods = { "OnOpenSkills", "OnOpenTrophies", "OnOpenAchievements", "OnOpenTexts" };
        private static readonly string[] OpenNames = { "Skills", "Trophies", "Achievements", "Compendium" };
        private static bool _tabsLooked;
        private static GameObject _pendFrom;
        // Home x of each tab the bar spreads, read before it is first spread.
        private static readonly Dictionary<RectTransform, float> TabHome = new Dictionary<RectTransform, float>();
        private static float _pvpHome = float.MinValue;
        // Each tab's original scale.
        private static readonly Dictionary<RectTransform, Vector3> TabScale = new Dictionary<RectTransform, Vector3>();

        // The character panel's page buttons are found once per menu by the methods their
        // clicks call; the toggles beside them are the PvP tab. Every frame the open
        // page's tab is lit and the others are dimmed.
        private static void Tabs(InventoryGui gui)
        {
            if (!_tabsLooked)
            {
                _tabsLooked = true;
                TabList.Clear();
                StringBuilder log = new StringBuilder("VeldeVel character panel buttons:");
                Transform bar = null;
                foreach (Button b in gui.GetComponentsInChildren<Button>(true))
                {
                    int page = -1;
                    string method = "";
                    for (int i = 0; i < b.onClick.GetPersistentEventCount(); i++)
                    {
                        string m = b.onClick.GetPersistentMethodName(i) ?? "";
                        int idx = Array.IndexOf(OpenMethods, m);
                        if (idx >= 0) { page = idx; method = m; }
                        else if (m.StartsWith("OnOpen") || m.StartsWith("OnShow")) method = m;
                    }
                    if (page < 0 && !method.StartsWith("OnOpen")) continue;
                    if (bar == null) bar = b.transform.parent;
                    string label = page >= 0 ? OpenNames[page] : method.Replace("OnOpen", "").Replace("OnShow", "");
                    AddTab(b, null, page, label, log);
                }
                if (bar != null)
                    foreach (Toggle tg in bar.GetComponentsInChildren<Toggle>(true))
                        AddTab(tg, tg, -1, "PvP", log);
                RingHUDPlugin.Log.LogInfo(log.ToString());
                if (RingHUDPlugin.CraftingTab.Value) CraftTab();
            }
            try
            {
                OneClickTabs();
                SpaceTabs();
                if (RingHUDPlugin.PvpByName.Value) PvpByName(gui);
                else PvpHome();
                MenuTitle(gui);
            }
            catch (Exception ex) { RingHUDPlugin.Log.LogWarning("Tab click: " + ex.Message); }
            Color lit = new Color(1f, 0.78f, 0.3f, 1f);
            Color dim = new Color(0.62f, 0.56f, 0.48f, 1f);
            for (int ti = 0; ti < TabList.Count; ti++)
            {
                Tab t = TabList[ti];
                bool on = t.Tog != null ? t.Tog.isOn
                    : t.Page == CraftPage ? !AnyPageOpen()
                    : t.Page >= 0 && Pages[t.Page].Root != null && Pages[t.Page].Root.activeInHierarchy;
                for (int i = 0; i < t.Icons.Length; i++)
                {
                    if (t.Icons[i] == null) continue;
                    Color o = t.Orig[i];
                    Color want = on ? o : new Color(o.r * 0.42f, o.g * 0.38f, o.b * 0.34f, o.a);
                    if (t.Icons[i].color != want) t.Icons[i].color = want;
                    if (t.Icons[i].overrideSprite != null) t.Icons[i].overrideSprite = null;
                }
                if (t.Label != null) GameText.SetColor(t.Label, on ? lit : dim);
            }
        }

        // The player name field shows the configured menu title instead. Only touches the
        // text when it is not already ours.
        private static Component _nameText;
        private static void MenuTitle(InventoryGui gui)
        {
            string want = RingHUDPlugin.MenuTitle.Value;
            if (string.IsNullOrEmpty(want)) return;
            if (_nameText == null)
                _nameText = AccessTools.Field(typeof(InventoryGui), "m_playerName")?.GetValue(gui) as Component;
            if (_nameText == null) return;
            PropertyInfo tp = AccessTools.Property(_nameText.GetType(), "text");
            if (tp != null && !string.Equals(tp.GetValue(_nameText, null) as string, want))
                tp.SetValue(_nameText, want, null);
        }

        private static bool _pvpMoved;
        private static Vector3 _pvpPos, _pvpScale;
        // Put the PvP tab back in its place on the bar when the option goes - a tab that stays
        // moved when its option is off looks broken, like the change didn't apply.
        private static void PvpHome()
        {
            if (!_pvpMoved) return;
            Tab pvTab = TabList.Find(t => t.Tog != null);
            _pvpMoved = false;
            if (pvTab == null || pvTab.Btn == null) return;
            pvTab.Btn.transform.localPosition = _pvpPos;
            pvTab.Btn.transform.localScale = _pvpScale;
            if (pvTab.Label != null) pvTab.Label.gameObject.SetActive(true);
        }

        // The PvP tab sits just right of the player name, sized to its lettering, with its
        // own label hidden.
        private static void PvpByName(InventoryGui gui)
        {
            Tab pvTab = TabList.Find(t => t.Tog != null);
            if (pvTab == null || pvTab.Btn == null) return;
            if (!_pvpMoved) { _pvpMoved = true; _pvpPos = pvTab.Btn.transform.localPosition; _pvpScale = pvTab.Btn.transform.localScale; }
            if (_nameText == null)
                _nameText = AccessTools.Field(typeof(InventoryGui), "m_playerName")?.GetValue(gui) as Component;
            Graphic ng = _nameText as Graphic;          // a Text or TMP_Text, whichever font the game uses
            if (ng == null || !ng.gameObject.activeInHierarchy) return;
            if (pvTab.Label != null && pvTab.Label.gameObject.activeSelf) pvTab.Label.gameObject.SetActive(false);
            RectTransform rt = (RectTransform)pvTab.Btn.transform;
            RectTransform nrt = ng.rectTransform;
            float tw = 0f, fs = 0f;
            try
            {
                tw = Convert.ToSingle(AccessTools.Property(ng.GetType(), "preferredWidth")?.GetValue(ng, null) ?? 0f);
                fs = Convert.ToSingle(AccessTools.Property(ng.GetType(), "fontSize")?.GetValue(ng, null) ?? 0f);
            }
            catch { }
            if (fs <= 0f) fs = nrt.rect.height;
            // The tab is scaled so its height is a little over the name's font size,
            // converted from the name's scale into the tab's parent space.
            float rh = rt.rect.height;
            if (rh <= 1f) return;
            float upscale = (((Transform)nrt).lossyScale.y) / Mathf.Max(0.0001f, rt.parent != null ? rt.parent.lossyScale.y : 1f);
            float sc = fs * 1.05f / rh * upscale;
            Vector3 want = new Vector3(sc, sc, 1f);
            if ((rt.localScale - want).sqrMagnitude > 0.0001f) rt.localScale = want;
            Vector3 npos = nrt.TransformPoint(nrt.rect.center);
            float half = Mathf.Min(tw, nrt.rect.width) * 0.5f * nrt.lossyScale.x;
            float tabHalf = rt.rect.width * 0.5f * rt.lossyScale.x;
            Vector3 target = npos + new Vector3(half + 10f * nrt.lossyScale.x + tabHalf, 0f, 0f);
            Vector3 tabPos = rt.TransformPoint(rt.rect.center);
            Vector3 d = target - tabPos; d.z = 0f;
            if (d.sqrMagnitude > 0.25f) rt.position += d;
        }

        // Lets other code re-run the page placement at once.
        internal static void FitNow(InventoryGui gui)
        {
            try { Skills(gui); }
            catch (Exception ex) { RingHUDPlugin.Log.LogWarning("Page placement: " + ex.Message); }
        }

        private static void SpaceTabs()
        {
            if (_craftTab == null || TabHome.Count < 2) return;
            List<RectTransform> tabs = new List<RectTransform>();
            foreach (KeyValuePair<RectTransform, float> kv in TabHome)
                if (kv.Key != null && kv.Key.gameObject.activeInHierarchy) tabs.Add(kv.Key);
            if (tabs.Count < 2) return;
            foreach (RectTransform t in tabs)
                if (!TabLocal.ContainsKey(t))
                {
                    TabLocal[t] = t.localPosition;
                    TabScale[t] = t.localScale;
                }
            if (!TabScale.ContainsKey(_craftTab)) TabScale[_craftTab] = _craftTab.localScale;
            // One world centre per tab, from its saved local position.
            List<KeyValuePair<RectTransform, Vector3>> want = new List<KeyValuePair<RectTransform, Vector3>>();
            foreach (RectTransform t in tabs)
            {
                Vector3 local = TabLocal[t];
                Vector3 half = t.TransformPoint(t.rect.center) - t.position;  // local placement moves the box, never the pivot
                Vector3 parentWorld = t.parent != null ? t.parent.TransformPoint(local) : local;
                Vector3 world = parentWorld + half;
                want.Add(new KeyValuePair<RectTransform, Vector3>(t, world));
            }
            want.Sort((a, b) => a.Value.x.CompareTo(b.Value.x));      // along the bar, wherever it sits
            float first = want[0].Value.x, last = want[want.Count - 1].Value.x, yy = want[0].Value.y;
            // The crafting tab leads; the others follow at an even step.
            int count = want.Count + 1;
            float pitch = (last - first) / (count - 1);
            float sc = Mathf.Clamp(RingHUDPlugin.TabScale.Value, 0.5f, 1.2f);
            PlaceAt(_craftTab, new Vector3(first, yy, _craftTab.position.z), TabScale[_craftTab] * sc);
            for (int i = 0; i < want.Count; i++)
                PlaceAt(want[i].Key, new Vector3(first + pitch * (i + 1), want[i].Value.y, want[i].Key.position.z), TabScale[want[i].Key] * sc);
            if (!_craftTab.gameObject.activeSelf) _craftTab.gameObject.SetActive(true);
            if (!_craftLogged)
            {
                _craftLogged = true;
                RingHUDPlugin.Log.LogInfo("VeldeVel tabs: " + count + " across " + first.ToString("0") + "-" + last.ToString("0") + " (step " + pitch.ToString("0") + ")");
            }
        }

        private const int CraftPage = -2;             // a tab with no page of its own
        private static Transform _craftRow;
        private static RectTransform _craftTab;
        private static bool _craftLogged;
        private static void PlaceAt(RectTransform t, Vector3 worldCentre, Vector3 scale)
        {
            if ((t.localScale - scale).sqrMagnitude > 0.00001f) t.localScale = scale;
            Vector3 cur = t.TransformPoint(t.rect.center);
            Vector3 d = worldCentre - cur; d.z = 0f;
            if (d.sqrMagnitude > 0.25f) t.position += d;
        }

        private static void Place(RectTransform t, float x)
        {
            Vector3 p = t.localPosition;
            if (Mathf.Abs(p.x - x) > 0.05f) t.localPosition = new Vector3(x, p.y, p.z);
        }

        private static bool AnyPageOpen()
        {
            foreach (Page pg in Pages)
                if (pg.Root != null && pg.Root.activeInHierarchy) return true;
            return false;
        }

        // Its own tab for the crafting page, cloned from a real page button.
        private static void CraftTab()
        {
            int src = TabList.FindIndex(t => t.Page >= 0 && t.Btn is Button);  // a page tab to copy, not the PvP toggle (no Button)
            if (src < 0) return;
            Button b0 = (Button)TabList[src].Btn;
            Transform at = b0.transform.parent;
            if (at.Find("RH_CraftTab") != null) return;             // already built

            GameObject g = UnityEngine.Object.Instantiate(b0.gameObject, at, false);
            g.name = "RH_CraftTab";
            // Our own additions on the source do not come along.
            foreach (Transform ch in g.GetComponentsInChildren<Transform>(true))
                if (ch != g.transform && ch.name.StartsWith("RH_")) UnityEngine.Object.Destroy(ch.gameObject);
            // The clone's tooltip named the source tab.
            Component tip = g.GetComponent("UITooltip");
            if (tip != null) UnityEngine.Object.DestroyImmediate(tip);

            Button cb = g.GetComponent<Button>();
            cb.onClick = new Button.ButtonClickedEvent();
            cb.onClick.AddListener(() =>                    // close every page, showing the crafting panel
            {
                foreach (Page pg in Pages)
                    if (pg.Root != null && pg.Root.activeSelf) pg.Root.SetActive(false);
            });

            // Its own tab art: the hammer icon, on the largest image that is not background or frame.
            Sprite icon = Skin.Load("tab_hammer");
            Image raise = null;
            float rArea = 0f;
            foreach (Image im in g.GetComponentsInChildren<Image>(true))
            {
                if (!im.enabled) continue;
                string nm = (im.name + " " + (im.sprite != null ? im.sprite.name : "")).ToLowerInvariant();
                if (nm.Contains("bkg") || nm.Contains("background") || nm.Contains("frame")) continue;
                float a = im.rectTransform.rect.width * im.rectTransform.rect.height;
                if (a > rArea) { rArea = a; raise = im; }
            }
            if (raise != null && icon != null)
            {
                raise.sprite = icon;
                raise.overrideSprite = null;
                raise.color = Color.white;
                raise.preserveAspect = true;
            }

            g.transform.SetSiblingIndex(b0.transform.GetSiblingIndex());
            _craftRow = at;
            _craftTab = (RectTransform)g.transform;
            // Home x of every tab the bar spreads; the PvP toggle is left out while it
            // follows the player name.
            TabHome.Clear();
            foreach (Tab ht in TabList)
                if (ht.Btn != null && (ht.Tog == null || !RingHUDPlugin.PvpByName.Value))
                    TabHome[(RectTransform)ht.Btn.transform] = ht.Btn.transform.localPosition.x;
            Tab pvp = TabList.Find(t => t.Tog != null);
            _pvpHome = pvp != null && RingHUDPlugin.PvpByName.Value ? pvp.Btn.transform.localPosition.x : float.MinValue;
            AddTab(cb, null, CraftPage, "Crafting", new StringBuilder());
        }


        private static void AddTab(Selectable b, Toggle tg, int page, string label, StringBuilder log)
        {
            Tab t = new Tab { Btn = b, Tog = tg, Page = page };
            // The images that brighten and dim are the tab's icons: background and frame
            // art is left out, as is a toggle's own check graphic.
            List<Image> icons = new List<Image>();
            foreach (Image im in b.GetComponentsInChildren<Image>(true))
            {
                string nm = (im.name + " " + (im.sprite != null ? im.sprite.name : "")).ToLowerInvariant();
                if (nm.Contains("bkg") || nm.Contains("background") || nm.Contains("frame")) continue;
                if (tg != null && tg.graphic == im) continue;
                icons.Add(im);
            }
            t.Icons = icons.ToArray();
            t.Orig = new Color[t.Icons.Length];
            for (int i = 0; i < t.Icons.Length; i++) t.Orig[i] = t.Icons[i].color;
            b.transition = Selectable.Transition.None;  // our lit/dim pass owns feedback - no vanilla tint/scale fighting over it
            HotbarScaler.StripEffects(b.gameObject);    // and no native glow/scale behaviour scripts holding it either
            Image[] all = b.GetComponentsInChildren<Image>(true);
            StringBuilder seen = new StringBuilder();
            foreach (Image im in all)                   // shadows, glows and near-black overlays are hidden; what was seen goes to the log
            {
                Color cc = im.color;
                string nm = im.name.ToLowerInvariant() + " " + (im.sprite != null ? im.sprite.name.ToLowerInvariant() : "");
                bool hide = nm.Contains("shadow") || nm.Contains("glow")
                    || (Mathf.Max(cc.r, Mathf.Max(cc.g, cc.b)) < 0.2f && cc.a > 0f && im.transform != b.transform);
                seen.Append(' ').Append(im.name).Append('(').Append(im.sprite != null ? im.sprite.name : "-")
                    .Append(' ').Append(ColorUtility.ToHtmlStringRGBA(cc)).Append(hide ? " hidden" : "").Append(')');
                if (hide) im.enabled = false;
            }
            RingHUDPlugin.Log.LogInfo("VeldeVel tab " + b.name + " images:" + seen);
            // After the enabled sweep: only what this tab actually draws (a disabled
            // art must not ride along at full colour).
            t.Icons = System.Array.FindAll(t.Icons, im => im != null && im.enabled);
            t.Orig = System.Array.ConvertAll(t.Icons, im => im.color);
            Component ft = b.GetComponent("UITooltip");                 // a tooltip's topic names the tab
            if (ft != null)
            {
                string topic = AccessTools.Field(ft.GetType(), "m_topic")?.GetValue(ft) as string;
                string text = AccessTools.Field(ft.GetType(), "m_text")?.GetValue(ft) as string;
                string shown = HoverTips.Localize(string.IsNullOrEmpty(topic) ? text ?? "" : topic);
                if (shown.Length > 0 && shown.Length < 18 && !shown.StartsWith("$")) label = shown;
            }
            log.Append(' ').Append(b.name).Append('/').Append(label);

            if (label.Length > 0)
            {
                // Text only; no box, no shadow.
                float lsz = RingHUDPlugin.TabLabelSize.Value;
                t.Label = GameText.Create(b.transform, label, lsz, Color.white, true);
                if (t.Label != null) { RectTransform rt = (RectTransform)t.Label.transform; rt.anchorMin = rt.anchorMax = new Vector2(.5f, 0); rt.anchoredPosition = new Vector2(0, -lsz * 0.35f); }
            }
            TabList.Add(t);
        }

        // Skill, trophy and achievement pages open over the crafting panel; the crafting
        // panel is hidden while one covers it. The compendium keeps its own place.
        private static CanvasGroup _craftGroup;
        private static void Skills(InventoryGui gui)
        {
            RectTransform craft = AccessTools.Field(typeof(InventoryGui), "m_crafting")?.GetValue(gui) as RectTransform;
            if (craft == null) return;
            bool want = RingHUDPlugin.SkillsInCraftPanel.Value;
            bool covering = false;
            foreach (Page pg in Pages)
            {
                if (pg.Root == null)                          // not awake yet, on first use
                {
                    object o = AccessTools.Field(typeof(InventoryGui), pg.Field)?.GetValue(gui);
                    pg.Root = o is GameObject ? (GameObject)o : (o as Component)?.gameObject;
                    pg.Looked = false;
                }
                if (pg.Root == null) continue;
                if (pg.Field == "m_textsDialog") { if (pg.Moved) Restore(pg); continue; }  // the compendium keeps its own place
                bool open = want && pg.Root.activeInHierarchy;
                if (!pg.Looked)
                {
                    pg.Looked = true;
                    pg.Box = FindBox(pg.Root);
                    if (pg.Box != null) Save(pg);
                }
                if (pg.Box == null) continue;
                if (!open) { if (pg.Moved) Restore(pg); continue; }
                covering = true;
                Fit(pg, craft);
                // A page inside the crafting panel ignores the panel's canvas group, so
                // hiding the panel leaves the page visible and clickable.
                if (pg.Root.transform.IsChildOf(craft))
                {
                    CanvasGroup pgx = pg.Root.GetComponent<CanvasGroup>() ?? pg.Root.AddComponent<CanvasGroup>();
                    if (!pgx.ignoreParentGroups)
                    {
                        pgx.ignoreParentGroups = true; pgx.alpha = 1f; pgx.blocksRaycasts = true; pgx.interactable = true;
                    }
                }
            }

            // The crafting panel goes invisible and unclickable while a page covers it.
            if (_craftGroup == null)
                _craftGroup = craft.GetComponent<CanvasGroup>() ?? craft.gameObject.AddComponent<CanvasGroup>();
            float want0 = covering ? 0f : 1f;
            if (_craftGroup.alpha != want0)
            {
                _craftGroup.alpha = want0; _craftGroup.blocksRaycasts = !covering; _craftGroup.interactable = !covering;
            }
        }

        // A page's box: the largest image under the root that is not near full screen,
        // walked up to the root's direct child; the root itself when there is none.
        private static RectTransform FindBox(GameObject root)
        {
            RectTransform best = null;
            float bestArea = 0f;
            Vector3[] wc = new Vector3[4];
            foreach (Image img in root.GetComponentsInChildren<Image>(true))
            {
                if (img.transform == root.transform) continue;
                img.rectTransform.GetWorldCorners(wc);
                float w = Mathf.Abs(wc[2].x - wc[0].x);
                float h = Mathf.Abs(wc[2].y - wc[0].y);
                if (w >= Screen.width * 0.8f || h >= Screen.height * 0.9f || !(w * h > bestArea)) continue;
                bestArea = w * h;
                best = img.rectTransform;
            }
            if (best == null) return root.transform as RectTransform;
            RectTransform box = best;
            while (box.parent != null && box.parent != root.transform)
            {
                RectTransform up = box.parent as RectTransform;
                if (up == null) break;
                box = up;
            }
            return box;
        }

        // Frames that span most of their parent's width or height are anchored to stretch
        // with it, at their current insets. Content inside a scroll view is left to it.
        private static void StretchInside(RectTransform root)
        {
            List<RectTransform> frames = new List<RectTransform>();
            foreach (RectTransform f in root.GetComponentsInChildren<RectTransform>(true))
                if (f != root) frames.Add(f);                      // every depth
            List<KeyValuePair<RectTransform, Vector4>> mea = new List<KeyValuePair<RectTransform, Vector4>>();
            foreach (RectTransform f in frames)
            {
                RectTransform par = f.parent as RectTransform;
                if (par == null) continue;
                if (f.GetComponentInParent<ScrollRect>() != null && par.GetComponent<ScrollRect>() == null
                    && f.GetComponent<ScrollRect>() == null)
                {
                    ScrollRect sr = f.GetComponentInParent<ScrollRect>();
                    if (sr.content != null && (f == sr.content || f.IsChildOf(sr.content))) continue;  // scroll content keeps its own layout
                }
                Rect prect = par.rect, crect = f.rect;
                if (prect.width < 1f || prect.height < 1f) continue;
                // The frame's corners in its parent's space.
                Vector2 mn = (Vector2)par.InverseTransformPoint(f.TransformPoint(crect.min));
                Vector2 mx = (Vector2)par.InverseTransformPoint(f.TransformPoint(crect.max));
                bool wide = crect.width >= prect.width * 0.70f && f.anchorMin.x == f.anchorMax.x;
                bool tall = crect.height >= prect.height * 0.60f && f.anchorMin.y == f.anchorMax.y;
                if (wide || tall)
                    mea.Add(new KeyValuePair<RectTransform, Vector4>(f, new Vector4(wide ? mn.x - prect.xMin : float.NaN, tall ? mn.y - prect.yMin : float.NaN, wide ? mx.x - prect.xMax : float.NaN, tall ? mx.y - prect.yMax : float.NaN)));
            }
            foreach (var kv in mea)                                 // measured first, written after
            {
                RectTransform r = kv.Key;
                Vector4 m = kv.Value;
                Vector2 amn = r.anchorMin, amx = r.anchorMax, omin = r.offsetMin, omax = r.offsetMax;
                if (!float.IsNaN(m.x)) { amn.x = 0f; amx.x = 1f; omin.x = m.x; omax.x = m.z; }
                if (!float.IsNaN(m.y)) { amn.y = 0f; amx.y = 1f; omin.y = m.y; omax.y = m.w; }
                r.anchorMin = amn; r.anchorMax = amx; r.offsetMin = omin; r.offsetMax = omax;
            }
        }

        private static void Save(Page pg)
        {
            RectTransform b = pg.Box;
            pg.AMin = b.anchorMin; pg.AMax = b.anchorMax; pg.Pivot = b.pivot;
            pg.Size = b.sizeDelta; pg.Pos = b.localPosition; pg.Scale = b.localScale;
        }

        private static void Restore(Page pg)
        {
            RectTransform b = pg.Box;
            b.anchorMin = pg.AMin; b.anchorMax = pg.AMax; b.pivot = pg.Pivot;
            b.sizeDelta = pg.Size; b.localPosition = pg.Pos; b.localScale = pg.Scale;
            pg.Moved = false;
        }

        private static void Fit(Page pg, RectTransform craft)
        {
            RectTransform b = pg.Box;
            RectTransform par = b.parent as RectTransform;
            if (par == null) return;
            craft.GetWorldCorners(Cc);                          // bl,tl,tr,br
            if (!pg.Stretched) { pg.Stretched = true; StretchInside(b); }
            Vector3 lo = par.InverseTransformPoint(Cc[0]);
            Vector3 hi = par.InverseTransformPoint(Cc[2]);
            Vector2 m = new Vector2(Mathf.Abs(hi.x - lo.x), Mathf.Abs(hi.y - lo.y));   // the crafting panel's size
            Vector2 c = new Vector2(.5f, .5f);
            Tx.Anchors(b, c, c, c);
            Tx.Scale(b, Vector3.one);                           // a page that arrives shrunk stays filled wrongly otherwise
            Tx.Size(b, m);
            Vector3 cw = (Cc[0] + Cc[2]) * .5f;                 // the crafting panel's centre, in world space
            Tx.Pos(b, new Vector3(cw.x, cw.y, b.position.z));
            pg.Moved = true;
            // The skills list lays itself out for the new box.
            SkillsDialog sd = pg.Root.GetComponent<SkillsDialog>() ?? pg.Root.GetComponentInChildren<SkillsDialog>(true);
            if (sd != null) SkillsDialog_Setup_Patch.Layout(sd, b);
            // The compendium: a tall narrow list on the left, the article on the right.
            TextsDialog td = pg.Root.GetComponent<TextsDialog>() ?? pg.Root.GetComponentInChildren<TextsDialog>(true);
            if (td != null)
            {
                try { Compendium(td, b); }
                catch (Exception ex) { if (!_compErr) { _compErr = true; RingHUDPlugin.Log.LogWarning("Compendium layout: " + ex); } }
            }
            // The crafting grids follow.
            Grids.Refresh();
        }

        // Compendium parts are placed in world space.
        private static readonly HashSet<Transform> CompMoved = new HashSet<Transform>();
        private static bool _compLogged, _compErr, _compPlaced;
        private static readonly Vector3[] Bc = new Vector3[4];
        internal static void PlaceWorld(RectTransform rt, Rect world)
        {
            RectTransform par = rt.parent as RectTransform;
            if (par == null) return;
            Vector3 lo = par.InverseTransformPoint(new Vector3(world.xMin, world.yMin, rt.position.z));
            Vector3 hi = par.InverseTransformPoint(new Vector3(world.xMax, world.yMax, rt.position.z));
            Vector2 size = new Vector2(Mathf.Abs(hi.x - lo.x), Mathf.Abs(hi.y - lo.y));
            Vector2 ctr = (Vector2)(lo + hi) * .5f - par.rect.center;   // centred anchors: measured from the parent's centre
            Vector2 c = new Vector2(.5f, .5f);
            if (rt.anchorMin != c || rt.anchorMax != c) { rt.anchorMin = rt.anchorMax = c; }
            if (rt.pivot != c) rt.pivot = c;
            Vector2 sd = rt.sizeDelta - size; if (sd.sqrMagnitude > .25f) rt.sizeDelta = size;
            Vector2 ap = rt.anchoredPosition - ctr; if (ap.sqrMagnitude > .25f) rt.anchoredPosition = ctr;
        }

        private static void Compendium(TextsDialog td, RectTransform box)
        {
            Component list = AccessTools.Field(typeof(TextsDialog), "m_leftScrollRect")?.GetValue(td) as Component;
            Component text = AccessTools.Field(typeof(TextsDialog), "m_textArea")?.GetValue(td) as Component;
            Component top = AccessTools.Field(typeof(TextsDialog), "m_textAreaTopic")?.GetValue(td) as Component;
            Transform root = td.transform;

            if (!_compLogged)
            {
                _compLogged = true;
                StringBuilder sb = new StringBuilder("VeldeVel compendium layout (for fixing): box ")
                    .Append(box.name).Append('\n');
                WalkWorld(sb, root, 0);
                RingHUDPlugin.Log.LogInfo(sb.ToString());
            }

            // Children of the dialog (or of the box's parent) that sit outside the box are
            // pulled into the article area.
            box.GetWorldCorners(Bc);
            float bs = box.lossyScale.x > 0f ? box.lossyScale.x : 1f;
            Rect wb = Rect.MinMaxRect(Bc[0].x, Bc[0].y, Bc[2].x, Bc[2].y);
            float frameSplit = wb.center.x;                     // where the game's own list frame meets the articles
            if (text != null)                                   // the text's own frame, when it starts well inside the box
            {
                Transform tf = text.transform;
                while (tf.parent != null && tf.parent != root && tf.parent != box) tf = tf.parent;
                if (tf is RectTransform tfr)
                {
                    Rect nr = WorldRect(tfr);
                    if (nr.xMin > wb.xMin + 40f * bs && nr.xMin < wb.xMax) frameSplit = nr.xMin - 12f * bs;
                }
            }
            Rect art = Rect.MinMaxRect(wb.xMin + 26f * bs, wb.yMin + 70f * bs, frameSplit, wb.yMax - 70f * bs);
            bool framed = false;
            foreach (Transform scan in new Transform[] { root, box.parent })
            {
                if (scan == null) continue;
                for (int i = 0; i < scan.childCount; i++)
                {
                    RectTransform c = scan.GetChild(i) as RectTransform;
                    if (c == null || c == box || !c.gameObject.activeSelf || box.IsChildOf(c)) continue;
                    Rect cr = WorldRect(c);
                    if (cr.width < 20f || cr.height < 20f) continue;
                    if ((!wb.Contains(cr.center) || CompMoved.Contains(c))
                        && cr.width < Screen.width * 0.80f)
                    {
                        PlaceWorld(c, art);
                        CompMoved.Add(c);
                        framed = true;
                    }
                }
            }

            // A pass that moved anything stops here; the split waits for the next one.
            if (framed || list == null || text == null)
                return;

            Transform bb = box.transform.Find("TextList") ?? Branch(list.transform, text.transform, root);
            Transform ob = box.transform.Find("TextArea") ?? Branch(text.transform, list.transform, root);
            // The topic falls back to a child named "topic".
            if (top == null) top = box.transform.Find("topic");
            if (bb == null || ob == null || bb == ob)
                return;

            box.GetWorldCorners(Bc);
            // List on the left 40%, article on the right, topic above the article unless it
            // lives inside it.
            float s = box.lossyScale.x > 0f ? box.lossyScale.x : 1f;
            float x0 = Bc[0].x + 26f * s, x1 = Bc[2].x - 26f * s;
            float ty = Bc[0].y + 70f * s, by = Bc[2].y - 64f * s;
            float splitX = x0 + (x1 - x0) * 0.4f, gap = 12f * s, topH = 40f * s;
            PlaceWorld(bb as RectTransform, new Rect(x0, ty, splitX - gap * 0.5f - x0, by - ty));
            bool banneredArt = top != null && top.transform.IsChildOf(ob);
            PlaceWorld(ob as RectTransform, new Rect(splitX + gap * 0.5f, ty, x1 - splitX - gap * 0.5f, (banneredArt ? by : by - topH) - ty));
            if (top != null && !banneredArt)                    // the found topic can be moved off the article
                PlaceWorld(top.transform as RectTransform, new Rect(splitX + gap * 0.5f, by - topH, x1 - splitX - gap * 0.5f, topH));

            // The scrollbars were sized for the game's own columns.
            foreach (string nm in new string[] { "m_leftScrollbar", "m_rightScrollbar" })
            {
                Component cm = AccessTools.Field(typeof(TextsDialog), nm)?.GetValue(td) as Component;
                if (cm == null) continue;
                Transform host = nm == "m_leftScrollbar" ? bb : ob;
                if (cm.transform.IsChildOf(host)) continue;                      // owned by its scrollview already
                float w = 8f * s;
                Rect hr = WorldRect(host as RectTransform);
                PlaceWorld(cm.transform as RectTransform, new Rect(hr.xMax - w, hr.yMin, w, hr.height));
            }

            // Every frame between each half and its content fills the half.
            StretchDown(bb, list.transform);
            StretchDown(ob, text.transform);
            if (!_compPlaced)
            {
                _compPlaced = true;
                RingHUDPlugin.Log.LogInfo("VeldeVel compendium placed: box " + WorldRect(box).ToString("0")
                    + " list " + bb.name + " " + WorldRect(bb as RectTransform).ToString("0")
                    + " text " + ob.name + " " + WorldRect(ob as RectTransform).ToString("0")
                    + " (wanted list x " + x0.ToString("0") + "-" + splitX.ToString("0") + ")");
            }
            // List rows take the list's width less a 6px margin each side.
            if (list is ScrollRect lsr && lsr.content != null)
            {
                float wantc = ((RectTransform)lsr.transform).rect.width - 12f;
                foreach (Transform ch in lsr.content)
                    if (ch is RectTransform ct && Mathf.Abs(ct.rect.width - wantc) > .5f
                        && ct.anchorMin.x == ct.anchorMax.x)          // width-anchored row frames; the fill keeps its own stretch
                        ct.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, wantc);
            }
        }

        // The ancestor of `from` just below root that does not also hold `other`, found by
        // walking up from `from`; null when that is not a RectTransform.
        private static Transform Branch(Transform from, Transform other, Transform root)
        {
            Transform c = from;
            while (c.parent != null && c.parent != root && !other.IsChildOf(c.parent)) c = c.parent;
            return c as RectTransform != null ? c : null;
        }
        // Anchors every frame from inner up to outer to fill its parent; frames inside a
        // scroll view's content are left alone.
        private static void StretchDown(Transform outer, Transform inner)
        {
            for (Transform c = inner; c != null && c != outer; c = c.parent)
            {
                RectTransform f = c as RectTransform;
                if (f == null) continue;
                ScrollRect vp = c.parent != null ? c.parent.GetComponentInParent<ScrollRect>() : null;
                if (vp != null && vp.content != null && (c == vp.content || c.IsChildOf(vp.content))) continue;
                if (f.anchorMin != Vector2.zero || f.anchorMax != Vector2.one) { f.anchorMin = Vector2.zero; f.anchorMax = Vector2.one; }
                if (f.offsetMin != Vector2.zero) f.offsetMin = Vector2.zero;
                if (f.offsetMax != Vector2.zero) f.offsetMax = Vector2.zero;
            }
        }

        private static void WalkWorld(StringBuilder sb, Transform t, int depth)
        {
            if (depth > 5) return;
            sb.Append(' ', 2 + depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)");
            RectTransform rt = t as RectTransform;
            if (rt != null) sb.Append(' ').Append(WorldRect(rt).ToString("0"));
            foreach (Component cc in t.GetComponents<Component>())
                if (cc != null && !(cc is Transform)) sb.Append(" [").Append(cc.GetType().Name).Append(']');
            sb.Append('\n');
            if (t.childCount > 12) { sb.Append(' ', 4 + depth * 2).Append(t.childCount).Append(" children\n"); return; }
            for (int i = 0; i < t.childCount; i++) WalkWorld(sb, t.GetChild(i), depth + 1);
        }

        private static Rect WorldRect(RectTransform rt)
        {
            rt.GetWorldCorners(Bc);
            return Rect.MinMaxRect(Bc[0].x, Bc[0].y, Bc[2].x, Bc[2].y);
        }

        private class Page
        {
            public string Field;
            public GameObject Root;
            public RectTransform Box;
            public bool Looked, Moved, Stretched;
            public Vector2 AMin, AMax, Pivot, Size;
            public Vector3 Pos, Scale;
        }
        private static readonly Page[] Pages =
        {
            new Page { Field = "m_skillsDialog"    },
            new Page { Field = "m_trophiesPanel"   },
            new Page { Field = "m_achievementsPanel" },
            new Page { Field = "m_textsDialog"       },
        };
        private static readonly Vector3[] Cc = new Vector3[4];
        private static readonly HashSet<int> CraftCleared = new HashSet<int>();

        private static Tab _pendTab;
        private static bool _pendOn;
    }
}
