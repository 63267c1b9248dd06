/*
 * Lets the player draw fading freehand lines on the minimap while a configured key and the left
 * mouse button are held, shares them through a ZRoutedRpc call, and adds a wooden frame behind the
 * large map and a key hint to its hint row. Tick drives everything: it registers the RPC for a new
 * session, updates the frame, turns input into the current stroke, drops expired strokes and marks
 * the two LineGraphic overlays dirty when needed. Strokes keep world positions, so the overlays
 * reproject them through private minimap conversions that Bind looks up once by reflection. Blocks
 * and Hold keep the minimap's own click and drag handling out of the way while drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    internal static class MapDraw
    {
        /// <summary>
        /// All visible strokes, local and received, oldest first; the renderer's vertex budget
        /// drops from the front and expiry walks it backwards.
        /// </summary>
        private static readonly List<Stroke> Strokes = new List<Stroke>();
        /// <summary>
        /// The stroke being drawn right now, or null; it never ages and is excluded from expiry.
        /// </summary>
        private static Stroke _mine;
        /// <summary>
        /// Screen position of the last point added, used for the 4-pixel spacing test.
        /// </summary>
        private static Vector2 _lastScreen;
        /// <summary>
        /// How many points of _mine were already sent; 0 means nothing sent yet for this stroke.
        /// </summary>
        private static int _sentUpTo;
        private static float _sentAt;
        private static bool _drawing;
        /// <summary>
        /// Starts far in the past so TheirClick's 0.75 s window after movement is closed until the
        /// first real stroke.
        /// </summary>
        private static float _movedAt = -100f;
        private delegate void W2M(Minimap self, Vector3 p, out float mx, out float my);
        private static W2M _w2m;
        private static Func<Minimap, float, float, RawImage, Vector2> _m2g;
        private static Func<Minimap, Vector3, Vector3> _s2w;
        private static FieldInfo _fSmallImg, _fLargeImg, _fLeftDown, _fDragView;
        /// <summary>
        /// _bound records that binding was tried; _bindFailed records that it threw, so a failure
        /// is not retried.
        /// </summary>
        private static bool _bound, _bindFailed;

        /// <summary>
        /// Born is refreshed while the stroke is being drawn and on finish, so a line's lifetime
        /// counts from when it was last touched.
        /// </summary>
        private class Stroke { public Color Col; public float Born; public readonly List<Vector3> Pts = new List<Vector3>(); }

        /// <summary>
        /// Resolves the private minimap methods and fields once. Delegate.CreateDelegate throws
        /// when a method is not found, which sets _bindFailed, logs once and turns drawing off for
        /// good; the field lookups are null-checked where they are used.
        /// </summary>
        private static bool Bind()
        {
            if (_bound) return !_bindFailed;
            _bound = true;
            try
            {
                Type m = typeof(Minimap);
                _w2m = (W2M)Delegate.CreateDelegate(typeof(W2M), AccessTools.Method(m, "WorldToMapPoint"));
                _m2g = (Func<Minimap, float, float, RawImage, Vector2>)Delegate.CreateDelegate(typeof(Func<Minimap, float, float, RawImage, Vector2>), AccessTools.Method(m, "MapPointToLocalGuiPos", new Type[] { typeof(float), typeof(float), typeof(RawImage) }));
                _s2w = (Func<Minimap, Vector3, Vector3>)Delegate.CreateDelegate(typeof(Func<Minimap, Vector3, Vector3>), AccessTools.Method(m, "ScreenToWorldPoint"));
                _fSmallImg = AccessTools.Field(m, "m_mapImageSmall");
                _fLargeImg = AccessTools.Field(m, "m_mapImageLarge");
                _fLeftDown = AccessTools.Field(m, "m_leftDownTime");
                _fDragView = AccessTools.Field(m, "m_dragView");
            }
            catch (Exception e)
            {
                _bindFailed = true;
                VeldeVelPlugin.Log.LogWarning("Map drawing is off: " + e.Message);
            }
            return !_bindFailed;
        }

        /// <summary>
        /// True when drawing is enabled, the draw key is held and the click does not belong to the
        /// other handler reported by SharedMapCompat.
        /// </summary>
        internal static bool Blocks(bool doubleClick)
        {
            if (!VeldeVelPlugin.MapDrawOn.Value || !CtrlHeld()) return false;
            return !TheirClick(doubleClick);
        }

        /// <summary>
        /// A click is handed to SharedMapCompat only when no stroke is in progress and no stroke
        /// point was added in the last 0.75 unscaled seconds, so releasing after a drag does not
        /// also fire its action; double clicks check the private key, single clicks the publish
        /// key.
        /// </summary>
        private static bool TheirClick(bool doubleClick)
        {
            if (_drawing || Time.unscaledTime - _movedAt <= 0.75f) return false;
            KeyCode k = VeldeVelPlugin.MapDrawKey.Value;
            return doubleClick ? SharedMapCompat.PrivateKeyIs(k) : SharedMapCompat.PublishKeyIs(k);
        }

        internal static bool CtrlHeld()
        {
            return VeldeVelPlugin.Held(VeldeVelPlugin.MapDrawKey.Value) && !Minimap.InTextInput();
        }

        /// <summary>
        /// Sync runs first so a new session clears old strokes before any input is taken; a null
        /// minimap stops drawing but keeps strokes.
        /// </summary>
        internal static void Tick(Minimap mm)
        {
            Sync();
            if (mm == null) { _drawing = false; return; }
            // Frame errors are logged only once through _frameErr; the frame has its own switch
            // and runs even when drawing is off.
            try { Frame(mm.m_mapImageLarge); }
            catch (Exception e) { if (!_frameErr) { _frameErr = true; VeldeVelPlugin.Log.LogWarning("Map frame: " + e.Message); } }

            bool on = VeldeVelPlugin.MapDrawOn.Value && Bind();
            RawImage large = _fLargeImg != null ? _fLargeImg.GetValue(mm) as RawImage : null;
            RawImage small = _fSmallImg != null ? _fSmallImg.GetValue(mm) as RawImage : null;

            // With drawing off or binding failed, all strokes are discarded and both overlays and
            // the hint hidden, so turning it back on starts empty.
            if (!on)
            {
                _drawing = false;
                _armed = false;
                _mine = null;
                if (Strokes.Count > 0) Strokes.Clear();
                if (_large != null && _large.enabled) _large.enabled = false;
                if (_small != null && _small.enabled) _small.enabled = false;
                if (_hint != null && _hint.activeSelf) _hint.SetActive(false);
                return;
            }
            Input(mm, large);
            try { Hint(mm); }
            catch (Exception e) { if (!_hintErr) { _hintErr = true; VeldeVelPlugin.Log.LogWarning("Map draw hint: " + e.Message); } }
            float life = VeldeVelPlugin.MapDrawSeconds.Value;
            // Walks backwards so RemoveAt does not skip entries. Example: with a 10 s life, a
            // received stroke born at 100 s is removed once Time.time passes 110 s.
            for (int i = Strokes.Count - 1; i >= 0; i--) if (Strokes[i] != _mine && Time.time - Strokes[i].Born > life) Strokes.RemoveAt(i);

            // The large map uses 3-pixel lines and the small map 1.875-pixel lines.
            Graphic(ref _large, large, 3f);
            Graphic(ref _small, small, 1.875f);
        }

        /// <summary>
        /// _armed marks a press that waits for 4 pixels of movement before drawing; _pressSeen and
        /// _pressOnButton classify the press once at its start.
        /// </summary>
        private static bool _armed;
        private static bool _pressSeen, _pressOnButton;
        private static Vector2 _armAt;

        private static void Input(Minimap mm, RawImage large)
        {
            // Drawing needs the map open, the large image active, the key held without text input,
            // the left button down and a pointer position; losing any of these ends the stroke.
            bool mapping = Minimap.IsOpen() && large != null && large.gameObject.activeInHierarchy && CtrlHeld() && Bisect.KeyHeld(KeyCode.Mouse0) && HoverTips.Pointer(out Vector2 mouse);
            if (!mapping)
            {
                // Finish sends the unsent tail of the stroke before it is released.
                if (_mine != null) Finish();
                _drawing = false;
                _armed = false;
                _pressSeen = false;
                _pressOnButton = false;
                return;
            }
            HoverTips.Pointer(out Vector2 now);
            if (!_drawing)
            {
                // A press outside the large map image is ignored; the check repeats each call
                // until the pointer is inside.
                if (!RectTransformUtility.RectangleContainsScreenPoint(large.rectTransform, now)) return;
                if (!_pressSeen)
                {
                    _pressSeen = true;
                    GameObject top = HoverTips.TopHit(now);
                    // Decided once per press: if the topmost hit sits under a Selectable, the
                    // whole press is left to the UI until the button is released.
                    _pressOnButton = top != null && top.GetComponentInParent<Selectable>() != null;
                }
                if (_pressOnButton) return;
                Vector2 start = now;
                // When SharedMapCompat uses the same key, the first frame only arms; drawing
                // begins after 4 pixels of movement (sqrMagnitude 16) and starts from the armed
                // point, so a plain click stays a click.
                if (SharedMapCompat.UsesKey(VeldeVelPlugin.MapDrawKey.Value))
                {
                    if (!_armed) { _armed = true; _armAt = now; return; }
                    if ((now - _armAt).sqrMagnitude < 16f) return;
                    start = _armAt;
                }
                _armed = false;
                _drawing = true;
                _mine = new Stroke { Col = MapMarker.Swatch(MapMarker.MyColor), Born = Time.time };
                Strokes.Add(_mine);
                _sentUpTo = 0;
                _sentAt = Time.time;
                Add(mm, start);
                // When the stroke starts from the armed point, the current point is added too and
                // counts as movement.
                if (start != now) { Add(mm, now); _movedAt = Time.unscaledTime; }
            }
            else
            {
                // Points are added only after 4 pixels of movement since the last one, which
                // bounds point count for slow drags.
                if ((now - _lastScreen).sqrMagnitude >= 16f) { Add(mm, now); _movedAt = Time.unscaledTime; }
                _mine.Born = Time.time;
                // Unsent points go out in batches at most every 0.25 s of game time.
                if (Time.time - _sentAt > 0.25f) SendNew();
            }
        }

        /// <summary>
        /// Converts the screen position to a world point through the minimap's ScreenToWorldPoint.
        /// Past 400 points the stroke is finished and sent, and a new stroke with the same colour
        /// starts from the same world point so the line stays connected.
        /// </summary>
        private static void Add(Minimap mm, Vector2 screen)
        {
            _lastScreen = screen;
            Vector3 w = _s2w(mm, new Vector3(screen.x, screen.y, 0f));
            _mine.Pts.Add(w);
            if (_mine.Pts.Count > 400)
            {
                Color c = _mine.Col;
                Finish();
                _mine = new Stroke { Col = c, Born = Time.time };
                Strokes.Add(_mine);
                _sentUpTo = 0;
                _sentAt = Time.time;
                _mine.Pts.Add(w);
            }
        }

        /// <summary>
        /// Sends whatever is unsent and restarts the stroke's lifetime from now, so a finished line
        /// fades from its release.
        /// </summary>
        private static void Finish()
        {
            if (_mine != null) { SendNew(); _mine.Born = Time.time; }
            _mine = null;
        }

        // The bag's wood around the map.
        private static bool _frameErr;
        private static Image _frame;

        /// <summary>
        /// Keeps a non-raycast Image under the map's parent, placed just behind the map and grown
        /// by MapFrameWidth on every side; it is rebuilt when the map changes parent.
        /// </summary>
        private static void Frame(RawImage map)
        {
            if (!VeldeVelPlugin.MapFrameOn.Value || map == null || !map.gameObject.activeInHierarchy)
            {
                if (_frame != null && _frame.gameObject.activeSelf) _frame.gameObject.SetActive(false);
                return;
            }
            RectTransform m = map.rectTransform;
            if (_frame == null || _frame.transform.parent != m.parent)
            {
                if (_frame != null) UnityEngine.Object.Destroy(_frame.gameObject);
                var go = new GameObject("RH_MapFrame", typeof(RectTransform));
                go.transform.SetParent(m.parent, false);
                _frame = go.AddComponent<Image>();
                _frame.raycastTarget = false;
            }
            if (!_frame.gameObject.activeSelf) _frame.gameObject.SetActive(true);
            // Worked case: children [F,A,B,M] put F at index 3, giving [A,B,M,F]; F is now after
            // M, so it is moved to M's index 2, giving [A,B,F,M], directly behind the map.
            if (_frame.transform.GetSiblingIndex() != m.GetSiblingIndex() - 1)
            {
                _frame.transform.SetSiblingIndex(Mathf.Max(0, m.GetSiblingIndex()));
                if (_frame.transform.GetSiblingIndex() > m.GetSiblingIndex()) _frame.transform.SetSiblingIndex(m.GetSiblingIndex());
            }
            BackpackExtras_Wood(_frame);
            RectTransform r = _frame.rectTransform;
            float rim = VeldeVelPlugin.MapFrameWidth.Value;
            Tx.Anchors(r, m.anchorMin, m.anchorMax, m.pivot);
            if (r.localScale != m.localScale) r.localScale = m.localScale;
            if (r.localRotation != m.localRotation) r.localRotation = m.localRotation;
            // Example: rim 12 and map offsetMin (-200,-200) give a frame offsetMin of (-212,-212);
            // offsetMax grows by 12 the other way.
            Vector2 lo = m.offsetMin - new Vector2(rim, rim);
            Vector2 hi = m.offsetMax + new Vector2(rim, rim);
            if (r.offsetMin != lo) r.offsetMin = lo;
            if (r.offsetMax != hi) r.offsetMax = hi;
        }

        private static void BackpackExtras_Wood(Image img) { InventoryLayout.WoodOn(img); }

        private static string HintText(KeyCode key)
        {
            return "Draw   " + VeldeVelPlugin.KeyLabel(key) + " +";
        }

        private static GameObject _hint;
        private static Component _hintLabel;
        private static KeyCode _hintKey;
        private static bool _hintErr, _hintLooked;

        /// <summary>
        /// Clones one entry of the large map's hint row and relabels it with the draw key. The
        /// search runs once per Minimap instance after the large root is active and hint holders
        /// exist, retrying at most every 0.5 unscaled seconds until then.
        /// </summary>
        private static void Hint(Minimap mm)
        {
            if (mm != _hintFor)
            {
                _hintFor = mm;
                _hintLooked = false;
                _hint = null;
                _hintLabel = null;
            }
            KeyCode key = VeldeVelPlugin.MapDrawKey.Value;
            // Once built, the hint follows key changes and hides while the key is None.
            if (_hint != null)
            {
                if (key != _hintKey)
                {
                    _hintKey = key;
                    if (_hintLabel != null) GameText.SetText(_hintLabel, HintText(key));
                }
                if (_hint.activeSelf != (key != KeyCode.None)) _hint.SetActive(key != KeyCode.None);
            }
            if (_hint != null || _hintLooked) return;
            if (_fLargeRoot == null) _fLargeRoot = AccessTools.Field(typeof(Minimap), "m_largeRoot");
            GameObject root = _fLargeRoot != null ? _fLargeRoot.GetValue(mm) as GameObject : null;
            if (root == null || !root.activeInHierarchy) return;
            if (Time.unscaledTime < _hintTryAt) return;
            _hintTryAt = Time.unscaledTime + 0.5f;
            if (_fHints == null) _fHints = AccessTools.Field(typeof(Minimap), "m_hints");
            var buttons = new List<Transform>();
            var holders = _fHints != null ? _fHints.GetValue(mm) as System.Collections.IEnumerable : null;
            if (holders != null)
                foreach (object holder in holders)
                {
                    GameObject go = holder as GameObject ?? (holder as Component)?.gameObject;
                    if (go != null && go.activeInHierarchy) buttons.Add(go.transform);
                }
            if (buttons.Count == 0) return;
            // From here the search is not repeated for this minimap, even when it finds nothing.
            _hintLooked = true;
            Transform best = null;
            int bestText = 0;
            var skip = new List<Transform>();
            // Anything that contains or lies under the pin roots or the map image is never taken
            // as the hint row.
            foreach (string n in new string[] { "m_pinRootLarge", "m_pinNameRootLarge", "m_mapImageLarge" })
                if (AccessTools.Field(typeof(Minimap), n)?.GetValue(mm) is Component c) skip.Add(c.transform);
            var all = new List<Transform>();
            foreach (Transform b in buttons) all.AddRange(b.GetComponentsInChildren<Transform>(false));
            foreach (Transform p in all)
            {
                bool overPin = false;
                foreach (Transform s in skip)
                    if (s != null && (p.IsChildOf(s) || s.IsChildOf(p))) { overPin = true; break; }
                if (overPin) continue;
                // Counts active direct children holding a component whose type name contains
                // TextMeshPro; the row must have at least 3, beat the best so far and not sit in a
                // ScrollRect.
                int texts = 0;
                for (int i = 0; i < p.childCount; i++)
                {
                    Transform ch = p.GetChild(i);
                    if (!ch.gameObject.activeSelf) continue;
                    foreach (Component c in ch.GetComponentsInChildren<Component>(false))
                        if (c != null && c.GetType().Name.Contains("TextMeshPro")) { texts++; break; }
                }
                if (texts < 3 || texts <= bestText || p.GetComponentInParent<ScrollRect>() != null) continue;
                bestText = texts;
                best = p;
            }
            if (best == null)
            {
                VeldeVelPlugin.Log.LogInfo("VeldeVel: the big map's hint row was not found; no drawing hint added.");
                return;
            }
            var names = new StringBuilder("VeldeVel map hints: " + best.name + " [" + (best.GetComponent<LayoutGroup>() != null ? best.GetComponent<LayoutGroup>().GetType().Name : "no layout") + "]");
            Transform src = null, prev = null, prior = null;
            // Picks the second active child as the template, or the last active one when there is
            // only one.
            for (int i = 0; i < best.childCount; i++)
            {
                Transform c = best.GetChild(i);
                if (!c.gameObject.activeSelf) continue;
                names.Append(" | ").Append(c.name);
                prior = prev;
                prev = c;
                if (src == null && prior != null) src = c;
            }
            VeldeVelPlugin.Log.LogInfo(names.ToString());
            if (src == null) src = prev;
            if (src == null) return;
            // A template holding a RawImage is refused, so no hint is added.
            if (src.GetComponentInChildren<RawImage>(true) != null)
            {
                VeldeVelPlugin.Log.LogInfo("VeldeVel: the big map's hint row was not what was expected; no drawing hint added.");
                return;
            }
            _hint = UnityEngine.Object.Instantiate(src.gameObject, best, false);
            _hint.name = "RH_DrawHint";
            _hint.transform.SetAsLastSibling();
            Component label = null;
            foreach (Component c in _hint.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name.Contains("TextMeshPro")) { label = c; break; }
            if (label != null)
            {
                // Behaviours on the label whose type name contains Locali are disabled before the
                // text is set.
                foreach (Component comp in label.GetComponents<Component>())
                    if (comp != null && comp.GetType().Name.Contains("Locali"))
                        if (comp is Behaviour b) b.enabled = false;
                _hintLabel = label;
                _hintKey = VeldeVelPlugin.MapDrawKey.Value;
                GameText.SetText(label, HintText(_hintKey));
                if (_hintKey == KeyCode.None) _hint.SetActive(false);
            }
            // Without a LayoutGroup the clone is placed by hand one step past the last child,
            // using the spacing between the last two children or the last width plus 40.
            if (best.GetComponent<LayoutGroup>() == null && prev is RectTransform pr && _hint.transform is RectTransform hr)
                hr.anchoredPosition = pr.anchoredPosition + (prior is RectTransform prr ? pr.anchoredPosition - prr.anchoredPosition : new Vector2(pr.rect.width + 40f, 0f));
        }

        private static Minimap _hintFor;
        private static FieldInfo _fLargeRoot, _fHints;
        private static float _hintTryAt;
        const string Rpc = "VeldeVel_MapLine";
        private static ZRoutedRpc _registered;

        /// <summary>
        /// Draws all strokes as a mesh over one map image; the Last fields let Graphic skip
        /// rebuilding when nothing changed.
        /// </summary>
        internal class LineGraphic : MaskableGraphic
        {
            public RawImage Img;
            public float Width = 3f;
            public int LastPts = -1, LastCount = -1;
            public Rect LastUv;
            public Vector2 LastSize;

            /// <summary>
            /// Shared scratch list of GUI positions reused for each stroke.
            /// </summary>
            static readonly List<Vector2> Pts = new List<Vector2>();

            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                Minimap mm = Minimap.instance;
                if (mm == null || Img == null || _w2m == null) return;
                float life = VeldeVelPlugin.MapDrawSeconds.Value;
                float fade = Mathf.Min(1.5f, life * 0.5f);
                List<Vector2> pts = Pts;
                int from = 0, cost = 0;
                // Counts vertices from the newest stroke back: each segment costs 8 (outline and
                // fill quads), each point 10 (one 8-sided dot), a lone point 20. A 100-point
                // stroke costs 99*8+100*10=1792; once 64000 would be passed, older strokes are
                // skipped.
                for (int i = Strokes.Count - 1; i >= 0; i--)
                {
                    int n = Strokes[i].Pts.Count;
                    int q = n <= 1 ? 20 : (n - 1) * 8 + n * 10;
                    if (cost + q > 64000) { from = i + 1; break; }
                    cost += q;
                }
                for (int s = from; s < Strokes.Count; s++)
                {
                    Stroke st = Strokes[s];
                    float age = st == _mine ? 0f : Time.time - st.Born;
                    // Alpha scales down over the last fade seconds, fade being min(1.5, life/2).
                    // With life 10 and age 9, fadeLeft is 1/1.5, about 0.67.
                    float fadeLeft = Mathf.Clamp01((life - age) / Mathf.Max(0.01f, fade));
                    if (fadeLeft <= 0f || st.Pts.Count == 0) continue;
                    pts.Clear();
                    foreach (Vector3 w in st.Pts)
                    {
                        // World point to map coordinates, then to local GUI position in this
                        // image, so strokes follow panning and zooming.
                        _w2m(mm, w, out float mx, out float my);
                        pts.Add(_m2g(mm, mx, my, Img));
                    }
                    Color32 col = (Color32)new Color(st.Col.r, st.Col.g, st.Col.b, st.Col.a * fadeLeft);
                    Color32 outline = (Color32)new Color(0f, 0f, 0f, 0.6f * fadeLeft);
                    if (pts.Count == 1) { Dot(vh, pts[0], Width * 0.9f, outline); Dot(vh, pts[0], Width * 0.6f, col); continue; }
                    // A black outline 1.5 pixels wider goes under the coloured line, and dots
                    // round the joints.
                    for (int i = 1; i < pts.Count; i++) Seg(vh, pts[i - 1], pts[i], Width + 1.5f, outline);
                    for (int i = 1; i < pts.Count; i++) Seg(vh, pts[i - 1], pts[i], Width, col);
                    for (int i = 0; i < pts.Count; i++) Dot(vh, pts[i], Width * 0.5f, col);
                }
            }

            /// <summary>
            /// Builds a quad by offsetting both ends by half the width along the segment's normal;
            /// near-zero segments are skipped because the normal would be undefined.
            /// </summary>
            private static void Seg(VertexHelper vh, Vector2 a, Vector2 b, float w, Color32 c)
            {
                Vector2 d = b - a;
                if (d.sqrMagnitude < 0.0001f) return;
                Vector2 n = new Vector2(-d.y, d.x).normalized * (w * 0.5f);
                int i = vh.currentVertCount;
                vh.AddVert(a - n, c, Vector2.zero);
                vh.AddVert(a + n, c, Vector2.zero);
                vh.AddVert(b + n, c, Vector2.zero);
                vh.AddVert(b - n, c, Vector2.zero);
                vh.AddTriangle(i, i + 1, i + 2);
                vh.AddTriangle(i, i + 2, i + 3);
            }

            /// <summary>
            /// A triangle fan of 8 slices; the ring gets 9 vertices because the last repeats the
            /// first angle to close the circle.
            /// </summary>
            private static void Dot(VertexHelper vh, Vector2 p, float r, Color32 c)
            {
                const int n = 8;
                int center = vh.currentVertCount;
                vh.AddVert(p, c, Vector2.zero);
                for (int i = 0; i <= n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    vh.AddVert(p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r, c, Vector2.zero);
                    if (i > 0) vh.AddTriangle(center, center + i, center + i + 1);
                }
            }
        }

        private static LineGraphic _small, _large;

        /// <summary>
        /// Creates the overlay as a child of the map image stretched over it, kept as its first
        /// sibling. The mesh is rebuilt only when the point total, stroke count, image uvRect or
        /// size changed, or a stroke is within its fade window.
        /// </summary>
        private static void Graphic(ref LineGraphic g, RawImage img, float width)
        {
            if (img == null) return;
            if (g == null || g.transform.parent != img.transform)
            {
                var go = new GameObject("RH_MapLines", typeof(RectTransform));
                go.transform.SetParent(img.transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                rt.pivot = Vector2.zero;
                g = go.AddComponent<LineGraphic>();
                g.raycastTarget = false;
            }
            g.Img = img;
            g.Width = width;
            if (g.transform.GetSiblingIndex() != 0) g.transform.SetAsFirstSibling();
            bool on = Strokes.Count > 0;
            if (g.enabled != on) g.enabled = on;
            if (!on) { g.LastPts = -1; return; }
            int n = 0;
            bool aging = false;
            float life = VeldeVelPlugin.MapDrawSeconds.Value;
            float fade = Mathf.Min(1.5f, life * 0.5f);
            foreach (Stroke s in Strokes)
            {
                n += s.Pts.Count;
                if (s != _mine && Time.time - s.Born > life - fade) aging = true;
            }
            Rect uv = img.uvRect;
            Vector2 sz = ((RectTransform)img.transform).rect.size;
            if (!aging && n == g.LastPts && uv == g.LastUv && sz == g.LastSize && g.LastCount == Strokes.Count) return;
            g.LastPts = n;
            g.LastUv = uv;
            g.LastSize = sz;
            g.LastCount = Strokes.Count;
            g.SetVerticesDirty();
        }

        /// <summary>
        /// Runs on each new ZRoutedRpc instance: strokes from the previous session are dropped and
        /// the handler is registered once for it.
        /// </summary>
        private static void Sync()
        {
            ZRoutedRpc z = ZRoutedRpc.instance;
            if (z == null || z == _registered) return;
            _registered = z;
            Strokes.Clear();
            _mine = null;
            _drawing = false;
            try { z.Register<string, int, string>(Rpc, OnLine); }
            catch (Exception e) { Quiet.Warn("Map line sharing is off: " + e.Message); }
        }

        /// <summary>
        /// Sends points from one before the last sent one, so each received chunk joins the
        /// previous. Example: _sentUpTo 5 and 9 points send indices 4 to 8 and set _sentUpTo to 9;
        /// the first send needs one point, later ones at least one new point.
        /// </summary>
        private static void SendNew()
        {
            _sentAt = Time.time;
            if (_mine == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            int from = Mathf.Max(0, _sentUpTo - 1);
            if (_mine.Pts.Count - from < (_sentUpTo == 0 ? 1 : 2)) return;
            var sb = new StringBuilder();
            for (int i = from; i < _mine.Pts.Count; i++)
            {
                if (sb.Length > 0) sb.Append(';');
                // Only x and z go over the wire, rounded to whole units, as "x,z" pairs separated
                // by semicolons.
                sb.Append(Mathf.RoundToInt(_mine.Pts[i].x).ToString(CultureInfo.InvariantCulture)).Append(',').Append(Mathf.RoundToInt(_mine.Pts[i].z).ToString(CultureInfo.InvariantCulture));
            }
            _sentUpTo = _mine.Pts.Count;
            try { ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, Player.m_localPlayer.GetPlayerName(), MapMarker.MyColor, sb.ToString()); }
            catch (Exception e) { Quiet.Warn("Map line send: " + e.Message); }
        }

        /// <summary>
        /// Echoes from this peer are ignored. Payloads over 16000 characters are dropped, malformed
        /// pairs skipped, points capped at 600 with y set to 0, and nothing is added once 300
        /// strokes exist.
        /// </summary>
        private static void OnLine(long sender, string name, int colour, string data)
        {
            if (sender == ZNet.GetUID()) return;
            if (!VeldeVelPlugin.MapDrawOn.Value || string.IsNullOrEmpty(data)) return;
            if (data.Length > 16000) return;
            var st = new Stroke { Col = MapMarker.Swatch(colour), Born = Time.time };
            foreach (string pair in data.Split(';'))
            {
                string[] xz = pair.Split(',');
                if (xz.Length != 2) continue;
                if (int.TryParse(xz[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) && int.TryParse(xz[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int z))
                    st.Pts.Add(new Vector3(x, 0f, z));
                if (st.Pts.Count >= 600) break;
            }
            if (st.Pts.Count > 0 && Strokes.Count < 300) Strokes.Add(st);
        }

        /// <summary>
        /// While drawing is possible, clears the minimap's drag flag and zeroes its left-down time
        /// unless a single click belongs to SharedMapCompat.
        /// </summary>
        internal static void Hold(Minimap mm)
        {
            if (!VeldeVelPlugin.MapDrawOn.Value || !Bind() || !Minimap.IsOpen() || !CtrlHeld()) return;
            try
            {
                if (_fLeftDown != null && !TheirClick(false)) _fLeftDown.SetValue(mm, 0f);
                if (_fDragView != null) _fDragView.SetValue(mm, false);
            }
            catch { }
        }
    }
}
