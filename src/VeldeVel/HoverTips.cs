/*
 * Runs the hover tips and pointer input for the inventory screen. Tick is called each frame with a
 * canvas. It routes the pointer through hotbar clicks, gear slots, the character model, the status
 * widgets, the health and weight bar and the small map, then draws a tip either in Grids' free box
 * or on a plate built lazily here. Mouse state comes by reflection from ZInput first and from
 * UnityEngine.Input as the fallback; each member is looked up once, becomes a typed delegate when
 * its signature allows, and is set to null after it throws so the next source takes over. Most
 * readers cache one answer per Time.frameCount.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// All state is static, so every cache and binding below is shared by all callers and kept
    /// between frames.
    /// </summary>
    internal static class HoverTips
    {
        /// <summary>
        /// The tip plate, built on the first call to Show that reaches the plate path; _plate is an
        /// Image on the same object and _text a child of it, so the three are created together.
        /// </summary>
        private static RectTransform _tip;
        private static Image _plate;
        private static DigitText _text;

        /// <summary>
        /// Null until the plate has been built once, so callers must check for null.
        /// </summary>
        internal static RectTransform TipRect { get { return _tip; } }

        // Screen space bounds of a rect, with y up from the screen bottom.
        public static bool ScreenRect(RectTransform rt, out Rect r)
        {
            // On a false return r stays all zero, so callers should test the result before reading
            // it.
            r = default(Rect);
            if (rt == null) return false;
            // GetWorldCorners fills Corners in the order bottom-left, top-left, top-right,
            // bottom-right, so indices 0 and 2 are opposite corners. The shared static array
            // avoids an allocation per call.
            rt.GetWorldCorners(Corners);
            Camera cam = null;
            // The root canvas decides the camera: overlay canvases map world to screen with a null
            // camera, while camera and world-space canvases need their worldCamera.
            Canvas c = rt.GetComponentInParent<Canvas>();
            if (c != null)
            {
                c = c.rootCanvas;
                if (c.renderMode != RenderMode.ScreenSpaceOverlay) cam = c.worldCamera;
            }
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
            // Taking min and max of both corners keeps width and height positive when the rect is
            // mirrored or turned; corners projected to (300,200) and (100,50) give x 100..300 and
            // y 50..200.
            r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            return true;
        }

        /// <summary>
        /// False both when rt is null and when the point lies outside; r is filled whenever rt is
        /// not null.
        /// </summary>
        public static bool Over(RectTransform rt, Vector2 screen, out Rect r)
        {
            if (!ScreenRect(rt, out r)) return false;
            return r.Contains(screen);
        }

        // Item names are localisation keys, "$item_bronze_sword" and so on, which is why tips used to
        // show the raw key. This asks the game for the real name. Cached, because it runs every frame
        // while something is under the pointer. Falls back to the key without the "$" if it cannot.
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        /// <summary>
        /// Set on the first lookup whether or not it succeeds, so the Localization type is searched
        /// for only once.
        /// </summary>
        private static bool _locBound;
        private static PropertyInfo _locInstance;
        private static MethodInfo _localize;

        public static string Localize(string key)
        {
            // Null or empty keys give "" and are never put in the cache.
            if (string.IsNullOrEmpty(key)) return "";
            string hit;
            if (Names.TryGetValue(key, out hit)) return hit;
            if (!_locBound)
            {
                // Flagged before the try, so a throwing lookup is not repeated each frame.
                _locBound = true;
                try
                {
                    Type t = TypeCache.ByName("Localization");
                    _locInstance = t != null ? AccessTools.Property(t, "instance") : null;
                    _localize = t != null ? AccessTools.Method(t, "Localize", new Type[] { typeof(string) }) : null;
                }
                catch (Exception ex) { Quiet.Warn("Localization not found, tooltips show raw names: " + ex.Message); }
            }
            string text = null;
            try
            {
                // The instance is read on every miss rather than kept, so an instance that appears
                // later is still picked up.
                object inst = _locInstance != null ? _locInstance.GetValue(null, null) : null;
                if (inst != null && _localize != null) text = _localize.Invoke(inst, new object[] { key }) as string;
            }
            catch { text = null; }
            // Also used when the game returns an empty string; TrimStart drops every leading "$",
            // not just one.
            if (string.IsNullOrEmpty(text)) text = key.TrimStart('$');
            // The whole cache is wiped past 512 entries instead of evicting one. Fallback names
            // are cached too, so a key looked up before the instance existed stays raw until a
            // wipe.
            if (Names.Count > 512) Names.Clear();
            Names[key] = text;
            return text;
        }


        // "2:05" or "1:02:05" from a number of seconds.
        public static string Clock(float seconds)
        {
            // Rounds up and clamps negatives to zero. 125.2 becomes 126, giving "2:06"; 3725 gives
            // h 1, m 2, sec 5, so "1:02:05"; minutes are unpadded without hours, so 65 gives
            // "1:05".
            int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
            int h = s / 3600, m = (s % 3600) / 60, sec = s % 60;
            return h > 0 ? h + ":" + m.ToString("00") + ":" + sec.ToString("00")
                         : m + ":" + sec.ToString("00");
        }

        private static bool _inBound;
        private static PropertyInfo _pointer;      // ZInput.pointerPosition
        private static PropertyInfo _zInstance;
        private static MethodInfo _zMouseDown;     // ZInput.GetMouseButtonDown(int)
        private static MethodInfo _uMouseDown;     // UnityEngine.Input.GetMouseButtonDown(int)
        private static PropertyInfo _uMouse;

        /// <summary>
        /// Binds the ZInput pointer, instance and button-down members plus Unity's mousePosition
        /// and GetMouseButtonDown once. A failure leaves the fields null, which every reader treats
        /// as that source being absent.
        /// </summary>
        private static void BindInput()
        {
            if (_inBound) return;
            _inBound = true;
            try
            {
                Type z = TypeCache.ByName("ZInput");
                if (z != null)
                {
                    _pointer = AccessTools.Property(z, "pointerPosition");
                    _zInstance = AccessTools.Property(z, "instance");
                    _zMouseDown = AccessTools.Method(z, "GetMouseButtonDown", new Type[] { typeof(int) });
                }
                Type i = TypeCache.ByName("UnityEngine.Input");
                if (i != null)
                {
                    _uMouse = AccessTools.Property(i, "mousePosition");
                    _uMouseDown = AccessTools.Method(i, "GetMouseButtonDown", new Type[] { typeof(int) });
                }
            }
            catch (Exception ex) { Quiet.Warn("Mouse input not found, tooltips are off: " + ex.Message); }
        }

        // One boxed argument per button, built once, so a reflected call does not build a new array each time.
        private static readonly object[][] BtnArgs = new object[][] { new object[] { 0 }, new object[] { 1 }, new object[] { 2 } };

        private static object[] Btn(int b)
        {
            // Buttons 0 to 2 reuse a shared array; any other number allocates a fresh one.
            return b >= 0 && b < BtnArgs.Length ? BtnArgs[b] : new object[] { b };
        }

        /// <summary>
        /// Keyed by MethodInfo; a null value is stored for methods that fail the delegate check so
        /// the check is not repeated.
        /// </summary>
        private static readonly Dictionary<MethodInfo, Func<int, bool>> IntBools = new Dictionary<MethodInfo, Func<int, bool>>();

        // A direct delegate for a static bool method taking one int, such as GetMouseButton, checked by
        // its signature first. Anything else goes through MethodInfo.Invoke.
        private static bool Call(MethodInfo m, int b)
        {
            Func<int, bool> f;
            if (!IntBools.TryGetValue(m, out f))
            {
                f = null;
                try
                {
                    ParameterInfo[] ps = m.GetParameters();
                    // Only an exact static bool(int) qualifies; CreateDelegate with
                    // throwOnBindFailure false yields null instead of throwing, which also routes
                    // to Invoke.
                    if (m.IsStatic && m.ReturnType == typeof(bool) && ps.Length == 1 && ps[0].ParameterType == typeof(int))
                        f = (Func<int, bool>)Delegate.CreateDelegate(typeof(Func<int, bool>), m, false);
                }
                catch { f = null; }
                IntBools[m] = f;
            }
            // The Invoke path passes the ZInput instance for non-static methods; a non-bool result
            // makes the cast throw, and every caller catches that and drops the method.
            if (f == null) return (bool)m.Invoke(Owner(m), Btn(b));
            return f(b);
        }

        private static object Owner(MethodInfo getter)
        {
            // Null for static getters and for a null argument, otherwise ZInput.instance, or null
            // if that property was not bound.
            return getter != null && !getter.IsStatic ? _zInstance?.GetValue(null, null) : null;
        }

        // The radial, the split dialog, a text input or the console has the input right now.
        internal static bool Modal()
        {
            // Any exception counts as not modal, so input stays live when one of the checks fails.
            try { return ItemRadial.Open || SplitOpen() || TextInput.IsVisible() || Console.IsVisible(); }
            catch { return false; }
        }

        /// <summary>
        /// Frame stamps start at -1 so the first call in any frame, including frame 0, does a real
        /// read.
        /// </summary>
        private static int _ptrFrame = -1;
        private static Vector2 _ptrVal;
        private static bool _ptrOk;
        private static int _clickFrame = -1;
        private static bool _clickVal;

        /// <summary>
        /// One PointerEventData and one hit list shared by OverMenu and TopHit; the event data is
        /// rebuilt when EventSystem.current changes.
        /// </summary>
        private static PointerEventData _menuPtr;
        private static EventSystem _menuPtrFor;
        /// <summary>
        /// The last OverMenu answer with the position and unscaled time it was taken at, used for
        /// its short reuse window.
        /// </summary>
        private static Vector2 _overAt;
        private static float _overWhen = -1f;
        private static bool _overVal;
        private static readonly List<RaycastResult> MenuHits = new List<RaycastResult>();

        // Pop-up panels that count as the menu while the pointer is over them.
        private static readonly List<RectTransform> Popups = new List<RectTransform>();

        /// <summary>
        /// Duplicates are ignored, and entries are never removed here; UnderPopup prunes destroyed
        /// ones.
        /// </summary>
        internal static void Popup(RectTransform rt) { if (rt != null && !Popups.Contains(rt)) Popups.Add(rt); }


        internal static bool UnderPopup(Vector2 at, RectTransform except = null)
        {
            // Walks backwards so RemoveAt does not skip the next entry; destroyed Unity objects
            // compare equal to null and are dropped.
            for (int i = Popups.Count - 1; i >= 0; i--)
            {
                RectTransform r = Popups[i];
                if (r == null) { Popups.RemoveAt(i); continue; }
                // except lets a popup ask whether another popup covers the point; inactive panels
                // are skipped but stay registered.
                if (r == except || !r.gameObject.activeInHierarchy) continue;
                Canvas c = r.GetComponentInParent<Canvas>();
                Camera cam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? c.rootCanvas.worldCamera : null;
                if (RectTransformUtility.RectangleContainsScreenPoint(r, at, cam)) return true;
            }
            return false;
        }

        // The pointer position, read once per frame.
        internal static bool Pointer(out Vector2 p)
        {
            // One real read per frame, however many callers ask.
            int f = Time.frameCount;
            if (f != _ptrFrame)
            {
                _ptrOk = PointerNow(out _ptrVal);
                _ptrFrame = f;
            }
            p = _ptrVal;
            return _ptrOk;
        }

        private static MethodInfo _pointerGet;

        // The same bound getters as delegates, built once. ZInput.pointerPosition and
        // Input.mousePosition are static properties, so they delegate cleanly; calling the getter
        // through MethodInfo.Invoke boxed its return on every call.
        private static Func<Vector2> _zPtr2;
        /// <summary>
        /// _zPtr2 or _zPtr3 is set depending on whether pointerPosition returns Vector2 or Vector3;
        /// at most one of them is non-null.
        /// </summary>
        private static Func<Vector3> _zPtr3;
        private static Func<Vector3> _uPtr3;
        /// <summary>
        /// Delegates are looked for once; later changes to _pointer or _uMouse do not rebind them.
        /// </summary>
        private static bool _ptrDelLooked;

        private static void BindPointerDelegates()
        {
            if (_ptrDelLooked) return;
            _ptrDelLooked = true;
            try
            {
                // GetGetMethod(true) also finds a non-public getter.
                MethodInfo g = _pointer != null ? _pointer.GetGetMethod(true) : null;
                // Only static, parameterless getters become delegates; an instance getter goes
                // through the PropertyInfo.GetValue path in PointerNow.
                if (g != null && g.IsStatic && g.GetParameters().Length == 0)
                {
                    if (g.ReturnType == typeof(Vector2))
                        _zPtr2 = (Func<Vector2>)Delegate.CreateDelegate(typeof(Func<Vector2>), g, false);
                    else if (g.ReturnType == typeof(Vector3))
                        _zPtr3 = (Func<Vector3>)Delegate.CreateDelegate(typeof(Func<Vector3>), g, false);
                }
            }
            catch { _zPtr2 = null; _zPtr3 = null; }
            try
            {
                MethodInfo g = _uMouse != null ? _uMouse.GetGetMethod(true) : null;
                if (g != null && g.IsStatic && g.ReturnType == typeof(Vector3) && g.GetParameters().Length == 0)
                    _uPtr3 = (Func<Vector3>)Delegate.CreateDelegate(typeof(Func<Vector3>), g, false);
            }
            catch { _uPtr3 = null; }
        }

        /// <summary>
        /// Tries in order the ZInput delegate, the ZInput reflected getter, Unity's delegate and
        /// Unity's property. Each source that throws is nulled, so later frames start at the next
        /// one.
        /// </summary>
        private static bool PointerNow(out Vector2 p)
        {
            p = default(Vector2);
            BindInput();
            BindPointerDelegates();
            if (_pointer != null)
            {
                if (_zPtr2 != null || _zPtr3 != null)
                {
                    try
                    {
                        // A Vector3 result is cast down, dropping z.
                        p = _zPtr2 != null ? _zPtr2() : (Vector2)_zPtr3();
                        return true;
                    }
                    catch { _zPtr2 = null; _zPtr3 = null; }
                }
                // Also reached in the same call after a delegate throws, so one failure does not
                // lose the frame's pointer.
                try
                {
                    // The getter is kept only to choose the owner, static or the ZInput instance.
                    if (_pointerGet == null) _pointerGet = _pointer.GetGetMethod(true);
                    object v = _pointer.GetValue(Owner(_pointerGet), null);
                    // A value of any other type falls through to Unity's sources without disabling
                    // the ZInput property.
                    if (v is Vector2) { p = (Vector2)v; return true; }
                    if (v is Vector3) { p = (Vector3)v; return true; }
                }
                catch (Exception ex) { Quiet.Warn("ZInput.pointerPosition failed, trying Unity's: " + ex.Message); _pointer = null; }
            }
            if (_uPtr3 != null)
            {
                try { p = (Vector2)_uPtr3(); return true; }
                catch { _uPtr3 = null; }
            }
            if (_uMouse != null)
            {
                try
                {
                    object v = _uMouse.GetValue(null, null);
                    if (v is Vector3) { p = (Vector3)v; return true; }
                }
                catch { _uMouse = null; }
            }
            // Every source missing or failed; p stays zero.
            return false;
        }

        // Held down right now. GetMouseButton is side-effect free, so caching one answer per frame only
        // changes how many times we ask, never what we get.
        private static int _heldFrame = -1;
        private static bool _heldVal;

        /// <summary>
        /// Button 0 held, cached per frame; this uses its own bindings, separate from Held(0).
        /// </summary>
        internal static bool LeftHeld()
        {
            int f = Time.frameCount;
            if (f != _heldFrame)
            {
                _heldVal = LeftHeldNow();
                _heldFrame = f;
            }
            return _heldVal;
        }

        /// <summary>
        /// Binds the held-button methods on first use, ZInput before Unity.
        /// </summary>
        private static bool LeftHeldNow()
        {
            if (!_heldBound)
            {
                _heldBound = true;
                Type z = TypeCache.ByName("ZInput");
                if (z != null) _zMouse = AccessTools.Method(z, "GetMouseButton", new Type[] { typeof(int) });
                Type i = TypeCache.ByName("UnityEngine.Input");
                if (i != null) _uMouseHeld = AccessTools.Method(i, "GetMouseButton", new Type[] { typeof(int) });
            }
            // A throwing source is nulled and the Unity method is tried in the same call.
            if (_zMouse != null) { try { return Call(_zMouse, 0); } catch { _zMouse = null; } }
            if (_uMouseHeld != null) { try { return Call(_uMouseHeld, 0); } catch { _uMouseHeld = null; } }
            return false;
        }

        private static MethodInfo _zMouse, _uMouseHeld;

        private static bool _heldBound;
        // Mouse buttons and the scroll wheel, read the same way. Button 0 is the left one.
        private static MethodInfo _zHeldN, _zDownN, _zScroll, _uHeldN, _uDownN;
        private static PropertyInfo _uScroll;
        private static bool _moreBound;
        /// <summary>
        /// Per-button frame stamps and values for buttons 0 to 2.
        /// </summary>
        private static readonly int[] _downFrame = new int[] { -1, -1, -1 };
        private static readonly int[] _heldNFrame = new int[] { -1, -1, -1 };
        private static readonly bool[] _downVal = new bool[3];
        private static readonly bool[] _heldNVal = new bool[3];

        /// <summary>
        /// Binds the numbered button, button-down and scroll members once; ZInput's scroll is a
        /// parameterless method, Unity's is the mouseScrollDelta property.
        /// </summary>
        private static void BindMore()
        {
            if (_moreBound) return;
            _moreBound = true;
            Type z = TypeCache.ByName("ZInput");
            if (z != null)
            {
                _zHeldN = AccessTools.Method(z, "GetMouseButton", new Type[] { typeof(int) });
                _zDownN = AccessTools.Method(z, "GetMouseButtonDown", new Type[] { typeof(int) });
                _zScroll = AccessTools.Method(z, "GetMouseScrollWheel", Type.EmptyTypes);
            }
            Type i = TypeCache.ByName("UnityEngine.Input");
            if (i != null)
            {
                _uHeldN = AccessTools.Method(i, "GetMouseButton", new Type[] { typeof(int) });
                _uDownN = AccessTools.Method(i, "GetMouseButtonDown", new Type[] { typeof(int) });
                _uScroll = AccessTools.Property(i, "mouseScrollDelta");
            }
        }

        // A mouse button's state by number: 0 left, 1 right, 2 middle.
        internal static bool Held(int b)
        {
            // Button numbers outside 0 to 2 skip the cache and query on every call.
            if (b < 0 || b > 2) return HeldNow(b);
            int f = Time.frameCount;
            if (_heldNFrame[b] != f) { _heldNVal[b] = HeldNow(b); _heldNFrame[b] = f; }
            return _heldNVal[b];
        }

        private static bool HeldNow(int b)
        {
            BindMore();
            if (_zHeldN != null) { try { return Call(_zHeldN, b); } catch { _zHeldN = null; } }
            if (_uHeldN != null) { try { return Call(_uHeldN, b); } catch { _uHeldN = null; } }
            return false;
        }

        internal static bool Down(int b)
        {
            // The button state is cached per frame, but Modal is checked on every call, so a
            // dialog opening mid-frame silences later callers.
            if (b < 0 || b > 2) return DownNow(b) && !Modal();
            int f = Time.frameCount;
            if (_downFrame[b] != f) { _downVal[b] = DownNow(b); _downFrame[b] = f; }
            return _downVal[b] && !Modal();
        }

        private static bool DownNow(int b)
        {
            BindMore();
            if (_zDownN != null) { try { return Call(_zDownN, b); } catch { _zDownN = null; } }
            if (_uDownN != null) { try { return Call(_uDownN, b); } catch { _uDownN = null; } }
            return false;
        }

        // The scroll wheel, up positive. ZInput has it; Unity's scroll delta is the fallback.
        private static int _scrollFrame = -1;
        private static float _scrollVal;

        /// <summary>
        /// Unlike Down, the Modal check sits inside the cache, so the first call in a frame fixes
        /// the value for the rest of it.
        /// </summary>
        internal static float Scroll()
        {
            int f = Time.frameCount;
            if (f != _scrollFrame) { _scrollVal = Modal() ? 0f : ScrollNow(); _scrollFrame = f; }
            return _scrollVal;
        }

        // Is the game's split dialog on screen?
        internal static bool SplitOpen()
        {
            // False when no inventory GUI exists or it has no split dialog.
            InventoryGui gui = InventoryGui.instance;
            SplitDialog d = gui != null ? gui.m_splitDialog : null;
            return d != null && d.gameObject.activeInHierarchy;
        }

        // Is the pointer over the game's inventory window right now? Pop-ups count, and so do the
        // window's dialogs and any part of it that is drawn there. The answer is kept for a fifth of a
        // second while the pointer stays put, unless a fresh one is asked for.
        internal static bool OverMenu(Vector2 screen, bool fresh = false)
        {
            // Pop-ups are checked before the cache on every call, so they count at once.
            if (UnderPopup(screen, null)) return true;
            if (!fresh)
            {
                Vector2 moved = screen - _overAt;
                // A move of 0.5 px (sqrMagnitude 0.25) within 0.2 s returns the last answer;
                // unscaled time keeps the window the same when time scale changes.
                if (moved.sqrMagnitude < 1f && Time.unscaledTime - _overWhen < 0.2f) return _overVal;
            }
            // Stamped before the work, so a failure or an early return still caches false.
            _overAt = screen;
            _overWhen = Time.unscaledTime;
            _overVal = false;
            try
            {
                EventSystem es = EventSystem.current;
                InventoryGui gui = InventoryGui.instance;
                if (es == null || gui == null) return false;
                if (_menuPtr == null || _menuPtrFor != es)
                {
                    _menuPtr = new PointerEventData(es);
                    _menuPtrFor = es;
                }
                _menuPtr.position = screen;
                MenuHits.Clear();
                // RaycastAll sorts its results topmost first, so the loop decides on the first hit
                // that settles the question.
                es.RaycastAll(_menuPtr, MenuHits);
                bool over = false;
                for (int i = 0; i < MenuHits.Count; i++)
                {
                    GameObject g = MenuHits[i].gameObject;
                    if (g == null) continue;
                    Transform t = g.transform;
                    // Something outside the window, or its drop button, sits on top.
                    if (!t.IsChildOf(gui.transform) || (gui.m_dropButton != null && t.IsChildOf(gui.m_dropButton.transform))) break;
                    // The window's dialogs and the backpack page count at once, whatever they
                    // draw.
                    if ((gui.m_splitDialog != null && t.IsChildOf(gui.m_splitDialog.transform))
                        || (gui.m_variantDialog != null && t.IsChildOf(gui.m_variantDialog.transform))
                        || BackpackExtras.InPage(t))
                    {
                        over = true;
                        break;
                    }
                    // A full screen backdrop is not the menu.
                    if (FillsScreen(t)) break;
                    // Otherwise a hit counts only if something visible between it and the window
                    // root is drawn under the point; an invisible hit falls through to the next
                    // one.
                    if (DrawnAt(t, gui.transform, screen))
                    {
                        over = true;
                        break;
                    }
                }
                // Cleared again so the shared list holds no references between calls.
                MenuHits.Clear();
                _overVal = over;
            }
            catch { _overVal = false; }
            return _overVal;
        }

        // The topmost UI object under a screen point, or null.
        internal static GameObject TopHit(Vector2 screen)
        {
            // Leaves the OverMenu cache alone, though it shares the pointer event and hit list
            // with it.
            try
            {
                EventSystem es = EventSystem.current;
                if (es == null) return null;
                if (_menuPtr == null || _menuPtrFor != es)
                {
                    _menuPtr = new PointerEventData(es);
                    _menuPtrFor = es;
                }
                _menuPtr.position = screen;
                MenuHits.Clear();
                es.RaycastAll(_menuPtr, MenuHits);
                // Index 0 is the topmost hit after RaycastAll's sort.
                GameObject top = MenuHits.Count > 0 ? MenuHits[0].gameObject : null;
                MenuHits.Clear();
                return top;
            }
            catch { return null; }
        }

        private static bool FillsScreen(Transform t)
        {
            RectTransform rt = t as RectTransform;
            Rect r;
            // Both sides must reach 95% of the screen; on 1920x1080 that is at least 1824 by 1026.
            return rt != null && ScreenRect(rt, out r) && r.width >= Screen.width * 0.95f && r.height >= Screen.height * 0.95f;
        }

        // Is something visible drawn at the point, from this object up to the top one? Near full screen rects don't count.
        private static bool DrawnAt(Transform t, Transform top, Vector2 screen)
        {
            // Walks from the hit up its parents, stopping before the window root itself.
            for (Transform cur = t; cur != null && cur != top; cur = cur.parent)
            {
                Graphic g = cur.GetComponent<Graphic>();
                // The colour's alpha times the inherited alpha must reach 0.05, so faded or hidden
                // graphics are skipped.
                if (g == null || !g.enabled || g.color.a * g.canvasRenderer.GetInheritedAlpha() < 0.05f) continue;
                RectTransform rt = cur as RectTransform;
                Rect r;
                if (rt != null && ScreenRect(rt, out r) && r.Contains(screen))
                {
                    // Only rects near full screen in both width and height are refused; a
                    // full-width strip still counts.
                    if (r.width < Screen.width * 0.95f || r.height < Screen.height * 0.95f) return true;
                }
            }
            return false;
        }

        // The delegates are checked by their signature before they are bound.
        private static Func<float> _zScrollF;
        private static Func<Vector2> _uScrollF;

        /// <summary>
        /// Binds the scroll delegates on first use, then reads ZInput before Unity.
        /// </summary>
        private static float ScrollNow()
        {
            BindMore();
            if (!_scrollDelLooked)
            {
                _scrollDelLooked = true;
                try
                {
                    // Only a static float method becomes a delegate; anything else goes through
                    // Invoke with the ZInput instance as owner.
                    if (_zScroll != null && _zScroll.IsStatic && _zScroll.ReturnType == typeof(float))
                        _zScrollF = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), _zScroll, false);
                }
                catch { _zScrollF = null; }
                try
                {
                    MethodInfo g = _uScroll != null ? _uScroll.GetGetMethod(true) : null;
                    if (g != null && g.IsStatic && g.ReturnType == typeof(Vector2))
                        _uScrollF = (Func<Vector2>)Delegate.CreateDelegate(typeof(Func<Vector2>), g, false);
                }
                catch { _uScrollF = null; }
            }
            if (_zScroll != null)
            {
                // Convert.ToSingle also accepts other numeric return types; a throw drops ZInput's
                // scroll for good.
                try { return _zScrollF != null ? _zScrollF() : Convert.ToSingle(_zScroll.Invoke(Owner(_zScroll), null)); }
                catch { _zScroll = null; }
            }
            if (_uScroll != null)
            {
                try
                {
                    // Only the vertical wheel is used.
                    if (_uScrollF != null) return _uScrollF().y;
                    object v = _uScroll.GetValue(null, null);
                    if (v is Vector2) return ((Vector2)v).y;
                }
                catch { _uScroll = null; }
            }
            return 0f;
        }
        private static bool _scrollDelLooked;

        // The left mouse button went down this frame, unless a dialog has the input.
        internal static bool LeftClick()
        {
            // The modal check sits outside the per-frame cache, so it is read fresh on each call.
            return LeftClickRaw() && !Modal();
        }

        // Same click, without the modal check.
        internal static bool LeftClickRaw()
        {
            int f = Time.frameCount;
            // The raw click is cached for the frame, so every caller in a frame sees the same
            // answer.
            if (f != _clickFrame) { _clickVal = LeftClickNow(); _clickFrame = f; }
            return _clickVal;
        }


        /// <summary>
        /// ZInput first; when it throws it is warned about once and nulled, since the next call
        /// skips it.
        /// </summary>
        private static bool LeftClickNow()
        {
            BindInput();
            if (_zMouseDown != null)
            {
                try { return Call(_zMouseDown, 0); }
                catch (Exception e) { Quiet.Warn("ZInput.GetMouseButtonDown failed, trying Unity's: " + e.Message); _zMouseDown = null; }
            }
            if (_uMouseDown != null) { try { return Call(_uMouseDown, 0); } catch { _uMouseDown = null; } }
            return false;
        }
        /// <summary>
        /// Closes both tip paths: the plate is deactivated and Grids' free box is released.
        /// </summary>
        public static void Hide()
        {
            if (_tip != null) Tx.Active(_tip.gameObject, false);
            Grids.ReleaseFree();
        }

        public static void Tick(Transform canvas)
        {
            // Every exception from TickInner is caught so the per-frame caller keeps running.
            try { TickInner(canvas); }
            catch (Exception ex)
            {
                // This runs every frame, so a failure that repeats must only be told once.
                if (ex.Message != _tickErr)
                {
                    // A message is logged again if a different one came in between.
                    _tickErr = ex.Message;
                    VeldeVelPlugin.Log.LogWarning("Hover tips: " + ex);
                }
            }
        }
        private static string _tickErr;

        /// <summary>
        /// Frame number of the last drop handled on a gear slot or the character model, -1 before
        /// any.
        /// </summary>
        internal static int DropFrame = -1;

        /// <summary>
        /// Weight tip text and the rounded values it was built from, so it is rebuilt only when one
        /// of them changes.
        /// </summary>
        private static string _wText;
        private static int _wA, _wB, _wLeft;
        private static bool _wHeavy;
        /// <summary>
        /// Health tip inputs and result; reuse depends on FoodBreakdown handing back the same
        /// string instances.
        /// </summary>
        private static string _hTitle, _hBody, _hText;

        /// <summary>
        /// The order is fixed: radial, visibility, hotbar click, gear slots, character model, tips,
        /// map. Each branch that returns hides the tip first, so a lower one never draws over a
        /// higher one.
        /// </summary>
        private static void TickInner(Transform canvas)
        {
            InventoryGui gui = InventoryGui.instance;
            bool tips = VeldeVelPlugin.HoverTips.Value;
            bool mapClick = VeldeVelPlugin.MapClickOpens.Value;
            if (ItemRadial.Open)
            {
                Hide();
                return;
            }
            Vector2 mouse;
            // Hidden when the inventory is closed, every feature is off, or the pointer cannot be
            // read.
            if (gui == null || !InventoryGui.IsVisible() || (!tips && !mapClick && !VeldeVelPlugin.HotbarClickUses.Value && !VeldeVelPlugin.EquipOn) || !Pointer(out mouse))
            {
                Hide();
                return;
            }
            // Hotbar clicks are handled before the slot checks, and never while an item is being
            // dragged.
            if (VeldeVelPlugin.HotbarClickUses.Value && LeftClick() && !Dragging(gui))
            {
                // Only a slot number above zero is used; anything else means no hotbar slot is
                // under the pointer.
                int s = HotbarScaler.SlotAt(mouse);
                Player pl = Player.m_localPlayer;
                // A fresh OverMenu answer so a cached one cannot let a click reach the menu.
                if (s > 0 && pl != null && !OverMenu(mouse, true)) pl.UseHotbarItem(s);
            }
            string text = null;
            Rect over = default(Rect);
            // Reset each frame so icons appear only when the health branch sets them.
            _showIcons = null;
            {
                ItemDrop.ItemData hov;
                Rect cellRect;
                int eslot;
                // Over a gear slot no tip is drawn here; the branch handles clicks, hides and
                // returns.
                if (EquipSlots.Hit(mouse, out hov, out cellRect, out eslot))
                {
                    // Releasing a dragged item over a slot puts it on; a right click sends the slot's item to the backpack.
                    if (LeftClick() && Player.m_localPlayer != null && Dragging(gui))
                    {
                        DropOnSlot(gui, eslot);
                        // Records the frame of the drop.
                        DropFrame = Time.frameCount;
                    }
                    else if (hov != null && Player.m_localPlayer != null && !Dragging(gui) && Bisect.KeyDown(KeyCode.Mouse1) && !Modal())
                    {
                        Player bp = Player.m_localPlayer;
                        Inventory bpInv = bp.GetInventory();
                        // Room is checked before unequipping, so an equipped item is not taken off
                        // without a place to go.
                        if (hov.m_equipped)
                        {
                            if (!Equipment.HasRoom(bpInv)) Toast.Show("No room in your backpack");
                            else
                            {
                                bp.UnequipItem(hov, true);
                                Equipment.ToBackpack(bpInv, hov);
                            }
                        }
                        else if (!Equipment.ToBackpack(bpInv, hov)) Toast.Show("No room in your backpack");
                    }
                    Hide();
                    return;
                }
            }
            if (CharViewer.Over(mouse))
            {
                if (LeftClick() && Player.m_localPlayer != null && Dragging(gui))
                {
                    DropOnModel(gui);
                    DropFrame = Time.frameCount;
                }
                Hide();
                return;
            }
            if (tips)
            {
                // The first widget that reports a hit wins; each fills text and the rect the tip
                // is placed against.
                if (StatusChips.Hit(mouse, out text, out over)) { }
                else if (FoodLayout.Hit(mouse, out text, out over)) { }
                else if (PowerDock.Hit(mouse, out text, out over)) { }
                else if (HealthBar.Live != null && HealthBar.Live.WeightHit(mouse, out over))
                {
                    Player pw = Player.m_localPlayer;
                    if (pw != null)
                    {
                        float kg = pw.GetInventory().GetTotalWeight();
                        float cap = pw.GetMaxCarryWeight();
                        // Carrying 151.6 of 300 shows "152 / 300" and room round(148.4) = 148;
                        // heavy compares the unrounded values.
                        int kgs = Mathf.RoundToInt(kg), caps = Mathf.RoundToInt(cap);
                        int room = Mathf.Max(0, Mathf.RoundToInt(cap - kg));
                        bool heavy = kg > cap;
                        if (_wText == null || kgs != _wA || caps != _wB || room != _wLeft || heavy != _wHeavy)
                        {
                            _wA = kgs; _wB = caps; _wLeft = room; _wHeavy = heavy;
                            _wText = "Weight\nCarrying: <color=orange>" + kgs + " / " + caps + "</color>"
                                + "\nRoom left: <color=orange>" + room + "</color>";
                            if (heavy) _wText += "\n<color=#FF5A4A>Too heavy: you cannot run</color>";
                        }
                        text = _wText;
                    }
                }
                else if (HealthBar.Live != null && HealthBar.Live.Hit(mouse, out over))
                {
                    Player pl = Player.m_localPlayer;
                    if (pl != null)
                    {
                        try
                        {
                            string ht, hb;
                            CharSheet.FoodBreakdown(pl, 0, out ht, out hb);
                            // Compared by reference, so new string instances with the same content
                            // still rebuild the text.
                            if (!ReferenceEquals(ht, _hTitle) || !ReferenceEquals(hb, _hBody) || _hText == null)
                            {
                                _hTitle = ht; _hBody = hb;
                                // Trailing newlines come off the body so the tip has no empty last
                                // line.
                                _hText = ht + "\n" + hb.TrimEnd('\n');
                            }
                            text = _hText;
                            _showIcons = CharSheet.LastIcons;
                        }
                        catch { text = "Health\nCurrent: <color=orange>" + Mathf.CeilToInt(pl.GetHealth()) + " / " + Mathf.CeilToInt(pl.GetMaxHealth()) + "</color>"; }
                    }
                }
                else text = null;
                // No tip while the pointer is over the menu.
                if (text != null && OverMenu(mouse, false)) text = null;
            }
            // A click on the small map opens the large one.
            if (text == null && mapClick && OverMap(mouse, out over) && !OverMenu(mouse, false))
            {
                // The first line becomes the tip's title in Show.
                text = "Map\nClick to open the map.";
                // A fresh OverMenu answer guards the click.
                if (LeftClick() && !Dragging(gui) && !OverMenu(mouse, true))
                {
                    Hide();
                    // Closes the inventory, then opens the large map, and returns before Show.
                    gui.Hide();
                    Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                    return;
                }
            }

            if (text == null)
            {
                Hide();
                return;
            }
            Show(canvas, text, over);
        }

        private static FieldInfo _dragItem, _dragInv;
        private static MethodInfo _setupDrag;

        // Let go of a dragged item over a gear slot: it is taken into the inventory if need be and put on.
        private static void DropOnSlot(InventoryGui gui, int s)
        {
            // Each member of InventoryGui is looked up once and kept in its static field.
            if (_dragItem == null) _dragItem = InventoryReflection.Gui("m_dragItem");
            if (_dragInv == null) _dragInv = InventoryReflection.Gui("m_dragInventory");
            if (_setupDrag == null) _setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
            if (_dragAmt == null) _dragAmt = InventoryReflection.Gui("m_dragAmount");
            ItemDrop.ItemData it = _dragItem?.GetValue(gui) as ItemDrop.ItemData;
            Inventory from = _dragInv?.GetValue(gui) as Inventory;
            Player p = Player.m_localPlayer;
            // Returns quietly when nothing is dragged or its data is missing.
            if (it == null || from == null || p == null || it.m_shared == null) return;
            if (!Equipment.Fits(it, s)) return;
            Inventory own = p.GetInventory();
            // The dragged item must really be in the inventory it came from.
            if (own == null || !from.ContainsItem(it)) return;
            // Slots 6 and 7 are the two extra slots and follow their own rules.
            if (s == 6 || s == 7)
            {
                DropOnExtra(gui, p, own, from, it, s);
                return;
            }
            // An item from another inventory is moved in first; the move is checked afterwards
            // because it can leave the item where it was.
            if (from != own)
            {
                if (!own.CanAddItem(it)) { Toast.Show("No room in your backpack"); return; }
                own.MoveItemToThis(from, it);
                if (!own.ContainsItem(it)) { Toast.Show("Could not take " + Localize(it.m_shared.m_name)); return; }
            }
            // Equips only if not already worn, then ends the drag.
            if (!it.m_equipped) p.EquipItem(it, true);
            Release(gui);
        }

        // Let go on one of the two extra slots. A stack joins a matching one there; whatever sat in the
        // slot goes back to the backpack first.
        private static void DropOnExtra(InventoryGui gui, Player p, Inventory own, Inventory from,
            ItemDrop.ItemData it, int s)
        {
            // Returns when the inventory grid is too small to hold slot s at row Equipment.Rows.
            if (Equipment.Width(own) <= s || Equipment.Height(own) <= Equipment.Rows) return;

            // Two of one kind cannot be worn.
            if (s == 6 && Equipment.Doubled(own, it, s))
            {
                // Refused with a message, and the drag is left as it is.
                Toast.Show("You already wear " + Localize(it.m_shared.m_name));
                return;
            }

            // The whole stack by default; a drag amount is clamped to 1..stack, so 5 of 20 gives 5
            // and 0 gives 1.
            int amount = it.m_stack;
            try
            {
                if (_dragAmt != null)
                    amount = Mathf.Clamp(Convert.ToInt32(_dragAmt.GetValue(gui)), 1, it.m_stack);
            }
            catch { }

            ItemDrop.ItemData have = Equipment.InSlot(own, s);
            // Dropping onto its own slot only ends the drag.
            if (have == it) { Release(gui); return; }

            bool stackable = it.m_shared.m_maxStackSize > 1;
            if (have != null && stackable
                && have.m_shared.m_name == it.m_shared.m_name && have.m_quality == it.m_quality)
            {
                // With 45 of 50 in the slot and 10 dragged, add is 5; the dragged stack keeps 5,
                // and it is removed only when all of it fits.
                int add = Mathf.Min(amount, have.m_shared.m_maxStackSize - have.m_stack);
                if (add <= 0) { Toast.Show("The " + Equipment.Labels[s].ToLowerInvariant() + " is full"); return; }
                have.m_stack += add;
                if (add >= it.m_stack) from.RemoveItem(it);
                else it.m_stack -= add;
                // Both inventories are told of the change when they differ.
                Equipment.CallChanged(own);
                if (from != own) Equipment.CallChanged(from);
                Release(gui);
                return;
            }

            if (have != null)
            {
                // When the whole stack moves within the inventory and its cell is known, the
                // occupant swaps into that cell; otherwise it goes to the backpack.
                int vc = -1, vr = -1;
                bool freed = from == own && amount >= it.m_stack && Equipment.Pos(it, out vc, out vr)
                    ? Equipment.Displace(own, have, vc, vr)
                    : Equipment.ToBackpack(own, have);
                if (!freed) { Toast.Show("No room in your backpack for " + Localize(have.m_shared.m_name)); return; }
                // The slot must really be empty before anything is moved into it.
                if (Equipment.InSlot(own, s) != null) { Toast.Show("No room in your backpack for " + Localize(have.m_shared.m_name)); return; }
            }

            if (it.m_equipped) p.UnequipItem(it, true);
            // The whole stack within the inventory moves directly; part of a stack or one from
            // elsewhere goes through MoveItemToThis into slot s at row Equipment.Rows.
            if (from == own && amount >= it.m_stack) Equipment.MoveTo(own, it, s, Equipment.Rows);
            else own.MoveItemToThis(from, it, amount, s, Equipment.Rows);
            Release(gui);
        }

        private static void Release(InventoryGui gui)
        {
            // SetupDragItem with nulls ends the drag; exceptions are ignored.
            try { _setupDrag?.Invoke(gui, new object[] { null, null, 1 }); } catch { }
        }

        // Let go of an item over the character model: it goes to its slot, or is put on.
        private static void DropOnModel(InventoryGui gui)
        {
            if (_dragItem == null) _dragItem = InventoryReflection.Gui("m_dragItem");
            ItemDrop.ItemData it = _dragItem?.GetValue(gui) as ItemDrop.ItemData;
            if (it == null) return;

            // Slot -1 means the item has no gear slot of its own.
            int slot = Equipment.SlotOf(it);
            Inventory own = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            // Pouch items go to 7, and an item for slot 5 goes to 6 when 5 is taken and 6 is free.
            if (slot < 0 && Equipment.IsPouchItem(it)) slot = 7;
            else if (slot == 5 && own != null && Equipment.InSlot(own, 5) != null && Equipment.InSlot(own, 6) == null)
                slot = 6;
            if (slot >= 0) { DropOnSlot(gui, slot); return; }

            Player p = Player.m_localPlayer;
            // Items without a slot are simply put on, if they can be.
            if (p == null || own == null || !it.IsEquipable()) return;
            if (!own.ContainsItem(it))
            {
                if (_dragInv == null) _dragInv = InventoryReflection.Gui("m_dragInventory");
                Inventory from = _dragInv?.GetValue(gui) as Inventory;
                if (from == null || !from.ContainsItem(it)) return;
                if (!own.CanAddItem(it)) { Toast.Show("No room in your backpack"); return; }
                own.MoveItemToThis(from, it);
                if (!own.ContainsItem(it)) { Toast.Show("Could not take " + Localize(it.m_shared.m_name)); return; }
            }
            if (!it.m_equipped) p.EquipItem(it, true);
            if (_setupDrag == null) _setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
            try { _setupDrag?.Invoke(gui, new object[] { null, null, 1 }); } catch { }
        }

        private static FieldInfo _dragAmt;

        // Is the game carrying a dragged item right now?
        internal static bool Dragging(InventoryGui gui)
        {
            // The drag object field is looked up once.
            if (_dragGo == null) _dragGo = InventoryReflection.Gui("m_dragGo");
            if (_dragGo != null)
            {
                GameObject g = _dragGo.GetValue(gui) as GameObject;
                if (g != null) return g != null;
            }
            return false;
        }
        private static FieldInfo _dragGo;

        private static bool OverMap(Vector2 mouse, out Rect r)
        {
            r = default(Rect);
            Minimap mm = Minimap.instance;
            if (mm == null || mm.m_mode != Minimap.MapMode.Small || mm.m_mapImageSmall == null) return false;
            if (!mm.m_mapImageSmall.gameObject.activeInHierarchy || !ScreenRect(mm.m_mapImageSmall.rectTransform, out r)) return false;
            // The small map is a disc, so its corners do not count.
            float half = Mathf.Min(r.width, r.height) * 0.5f;
            return (mouse - r.center).sqrMagnitude <= half * half;
        }

        private static readonly Vector3[] Corners = new Vector3[4];

        private static void Show(Transform canvas, string text, Rect over)
        {
            // Title and body are split at the first newline only when the text changes; text
            // without one has an empty body.
            if (!string.Equals(text, _showRaw))
            {
                _showRaw = text;
                int nl = text.IndexOf('\n');
                _showTitle = nl >= 0 ? text.Substring(0, nl) : text;
                _showBody = nl >= 0 ? text.Substring(nl + 1) : "";
                // Cleared so the plain form is rebuilt for the new text.
                _showPlain = null;
            }
            string t = _showTitle; string b = _showBody;

            // "Game box" mode: the tip is drawn in the game's own box. Falls through to our plate
            // whenever that is not possible.
            Vector2 mouse;
            if (VeldeVelPlugin.HoverTipsGameBox.Value && Pointer(out mouse)
                && Grids.ShowFree(t, b, mouse, _showIcons))
            {
                // The free box took the tip, so the plate is hidden.
                if (_tip != null) Tx.Active(_tip.gameObject, false);
                return;
            }
            // Releases the free box when the plate is used instead.
            Grids.ReleaseFree();

            // Our plate shows plain text on one line, so the tags come off here.
            if (_showPlain == null)
                _showPlain = System.Text.RegularExpressions.Regex.Replace(text.Replace("\n", "  "), "<[^>]*>", "");
            // "Map\nClick to open the map." becomes "Map  Click to open the map.", and tags such
            // as <color=orange> are removed.
            text = _showPlain;
            if (_tip == null)
            {
                // Built once under the canvas of the first call; later calls with another canvas
                // keep the first parent.
                GameObject go = new GameObject("HoverTip", typeof(RectTransform));
                go.transform.SetParent(canvas, false);
                _tip = (RectTransform)go.transform;
                _tip.anchorMin = _tip.anchorMax = new Vector2(0.5f, 0.5f);
                // A bottom-centre pivot makes the position set below the tip's bottom middle.
                _tip.pivot = new Vector2(0.5f, 0f);
                // Its own canvas, sorted above the rest.
                Canvas c = go.AddComponent<Canvas>();
                c.overrideSorting = true;
                // Its own canvas with overrideSorting and a high order draws it above the
                // surrounding UI.
                c.sortingOrder = 30000;

                _plate = go.AddComponent<Image>();
                // The plate is no raycast target, so it does not take pointer hits from the UI
                // under it.
                _plate.raycastTarget = false;
                _text = DigitText.Create("Text", go.transform);
                RectTransform tr = _text.rectTransform;
                tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
                tr.pivot = new Vector2(0.5f, 0.5f);
            }
            Tx.Active(_tip.gameObject, true);
            Tx.Last(_tip);

            float size = VeldeVelPlugin.HoverTipSize.Value;
            _text.SetText(text, size, VeldeVelPlugin.Font.Value);
            _text.Shadow = 1.5f;
            _text.Spread = 1.2f;
            Color tipTint = VeldeVelPlugin.NumberColor.Value * 0.86f;
            // Multiplying a Color scales alpha too, so alpha is restored: the text is 86% as
            // bright as NumberColor at its full alpha.
            tipTint.a = VeldeVelPlugin.NumberColor.Value.a;
            // Assigned only on change, so the text is not touched every frame.
            if (_text.color != tipTint) _text.color = tipTint;
            // The game's map plate behind the text, or a dark box if it cannot be loaded.
            Sprite plate = Skin.Load("map_plate", new Vector4(20f, 10f, 20f, 10f));
            // The sprite and its slicing are set only when the loaded sprite changes.
            if (_plate.sprite != plate)
            {
                _plate.sprite = plate;
                _plate.type = Image.Type.Sliced;
                _plate.pixelsPerUnitMultiplier = 2f;
            }
            // A dark box when the sprite cannot be loaded, white otherwise.
            if (plate == null) _plate.color = new Color(0.12f, 0.09f, 0.06f, 0.92f);
            else if (_plate.color != Color.white) _plate.color = Color.white;
            // Font size 18 and text width 200 give a 240 by 38 plate.
            float w = _text.TextWidth + 40f;
            float h = size + 20f;
            Tx.Size(_tip, new Vector2(w, h));
            Tx.Anchored(_text.rectTransform, Vector2.zero);
            // The scaled canvas changes the pixel size of this layout rect, so allow for it.
            float px = canvas.lossyScale.x;
            float halfW = w * 0.5f * px;
            // Keeps 4 px from the screen edges: on 1920 wide with w 240 and scale 1, x is clamped
            // to 124..1796.
            float x = Mathf.Clamp(over.center.x, halfW + 4f, Screen.width - halfW - 4f);
            float y = over.yMax + 6f * px;
            // When the tip would cross the top of the screen, it goes below the hovered rect
            // instead.
            if (y + h * px > Screen.height - 4f) y = over.yMin - 6f * px - h * px;
            Tx.Pos(_tip, new Vector3(x, y, 0f));
        }
        /// <summary>
        /// The last raw text with its title, body and plain form, reused while the text is
        /// unchanged.
        /// </summary>
        private static string _showRaw, _showTitle, _showBody, _showPlain;
        /// <summary>
        /// Icons for the game box, set only by the health tip and reset at the start of each tick.
        /// </summary>
        private static List<KeyValuePair<string, Sprite>> _showIcons;
    }
}
