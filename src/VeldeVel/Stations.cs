using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VeldeVel
{
    /// <summary>
    /// Info on what the look-at shows for production pieces that don't show it already: how
    /// long a fermenter has left and what it is making, time and percent for a growing plant,
    /// how far along the aimed slot of a cooking station is, and how full a chest is. Could be
    /// anyone's piece, so the usual guard-stone rules apply.
    /// </summary>
    internal static class Stations
    {
        internal enum TimeStyle { Off, TimeAndPercent, TimeLeft, Percent }
        internal enum SlotStyle { Off, UsedOfTotal, FreeSlots, UsedAndFree, Percent }

        internal static ConfigEntry<TimeStyle> Fermenter, Plants, Cooking;
        internal static ConfigEntry<SlotStyle> Chests;
        internal static ConfigEntry<bool> BurnWarning;

        internal static void Bind(ConfigFile cfg)
        {
            const string s = "13. Look-at info";
            Fermenter = cfg.Bind(s, "Fermenter", TimeStyle.TimeAndPercent,
                "Fermenters: fermenting time left, completion percentage, both, or off.");
            Plants = cfg.Bind(s, "Plants", TimeStyle.TimeAndPercent,
                "Growing plants: grow time left, grow percentage, both, or off.");
            Cooking = cfg.Bind(s, "CookingStation", TimeStyle.TimeAndPercent,
                "Cooking stations: each slot's cook time left, cook percentage, both, or off.");
            BurnWarning = cfg.Bind(s, "CookingBurnWarning", true,
                "Cooking stations: once an item is cooked, how long until it burns to coal, in red.");
            Chests = cfg.Bind(s, "Chest", SlotStyle.UsedOfTotal,
                "Chests: slots taken out of the total (12/32 slots taken), free slots, both, a percentage, or off.");
        }

        private const string Info = "#C9C1B4";
        internal const string Burn = "#FF5A4A";

        /// <summary>The line, memoized on what it shows. UpdateHover runs every frame for as
        /// long as the piece is being looked at, but the shown text changes far less often.</summary>
        private static int _lnTime = int.MinValue, _lnPct = int.MinValue;
        private static string _lnText, _lnWhat;
        private static TimeStyle _lnStyle;

        internal static string Line(TimeStyle style, string what, float left, float frac)
        {
            // The fraction is clamped so the percent stays between 0 and 100, even for an elapsed
            // time past the duration or below zero.
            frac = Mathf.Clamp01(frac);
            float left2 = Mathf.Max(0f, left);
            // Quantize to what can be shown, so the cache turns over at the rate it redraws.
            int tk = left2 < 60f ? Mathf.RoundToInt(left2 * 10f) : 1000000 + Mathf.CeilToInt(left2);
            int pk = Mathf.FloorToInt(frac * 100f);
            // The one cache is shared by fermenters, plants and cooking slots, so hovering a
            // different kind of piece rebuilds the line. An Off style yields null, which is never
            // reused.
            if (_lnText != null && style == _lnStyle && tk == _lnTime && pk == _lnPct && string.Equals(what, _lnWhat))
                return _lnText;
            string line = LineNow(style, what, left, frac);
            _lnStyle = style; _lnTime = tk; _lnPct = pk; _lnWhat = what; _lnText = line;
            return line;
        }

        private static string LineNow(TimeStyle style, string what, float left, float frac)
        {
            // Flooring keeps 99.9% at 99%, so 100% only shows once the time has fully run.
            string pct = Mathf.FloorToInt(frac * 100f) + "%";
            string t = Precise(left);
            switch (style)
            {
                case TimeStyle.TimeLeft:       return "<color=" + Info + ">" + what + ": " + t + " left</color>";
                case TimeStyle.Percent:        return "<color=" + Info + ">" + what + ": " + pct + "</color>";
                case TimeStyle.TimeAndPercent: return "<color=" + Info + ">" + what + ": " + t + " left (" + pct + ")</color>";
                default:                       return null;
            }
        }

        /// <summary>Tenths of a second under a minute, the shared clock format from a
        /// minute on.</summary>
        internal static string Precise(float sec)
        {
            sec = Mathf.Max(0f, sec);
            if (sec >= 60f) return HoverTips.Clock(sec);
            // Invariant culture keeps the decimal point a dot whatever the player's locale.
            return sec.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>Guard-stone test for the piece at a resolved hover's object; unknown
        /// pieces pass, and so does a guard stone that is not there to ask.</summary>
        internal static bool Allowed(Component piece)
        {
            // A null piece passes. Any exception from the access check also lets the line through.
            try { return piece == null || PrivateArea.CheckAccess(piece.transform.position, 0f, false, false); }
            catch { return true; }
        }

        /// <summary>Puts a line right under the title line; empty text becomes the line,
        /// no line leaves it.</summary>
        internal static string Append(string text, string line)
        {
            if (string.IsNullOrEmpty(line)) return text;
            if (string.IsNullOrEmpty(text)) return line;
            // The line is inserted after the first line, and the rest keeps its leading newline.
            // For example, "Chest\n[E] Open" becomes "Chest\n" + line + "\n[E] Open".
            int nl = text.IndexOf('\n');
            return nl < 0
                ? text + "\n" + line
                : text.Substring(0, nl) + "\n" + line + text.Substring(nl);
        }
    }

    /// <summary>The fermenter's current batch: the content index looks up the item conversion,
    /// whose input item gives the name and the icon shown under the progress line.</summary>
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
    internal static class Fermenter_Info
    {
        private static System.Reflection.MethodInfo _status, _time, _content, _conv;
        private static System.Reflection.FieldInfo _from;
        private static ItemDrop.ItemData _lastItem;
        private static int _lastContent = int.MinValue;
        private static object _fermenting;
        private static Func<Fermenter, double> _timeD;

        private static ItemDrop.ItemData Content(Fermenter f)
        {
            try
            {
                if (_content == null)
                {
                    _content = AccessTools.Method(typeof(Fermenter), "GetContent");
                    _conv = AccessTools.Method(typeof(Fermenter), "GetItemConversion", new[] { typeof(int) });
                }
                if (_content == null || _conv == null) return null;
                int c = Convert.ToInt32(_content.Invoke(f, null));
                // The cache is reused only when it holds an item, so a failed lookup is retried
                // next time. It is keyed on the content index alone and is shared by all
                // fermenters.
                if (c == _lastContent && _lastItem != null) return _lastItem;
                object cv = _conv.Invoke(f, new object[] { c });
                if (cv == null) return null;
                // The field is taken once, from the type of the first conversion seen.
                if (_from == null) _from = AccessTools.Field(cv.GetType(), "m_from");
                ItemDrop id = _from?.GetValue(cv) as ItemDrop;
                // The index is recorded only after a conversion was found, so a null conversion
                // does not poison the cache.
                _lastContent = c;
                _lastItem = id != null ? id.m_itemData : null;
                return _lastItem;
            }
            catch { return null; }
        }

        private static void Postfix(Fermenter __instance, ref string __result)
        {
            if (Stations.Fermenter == null || Stations.Fermenter.Value == Stations.TimeStyle.Off) return;
            try
            {
                if (!Stations.Allowed(__instance)) return;
                if (_status == null)
                {
                    _status = AccessTools.Method(typeof(Fermenter), "GetStatus");
                    _time = AccessTools.Method(typeof(Fermenter), "GetFermentationTime");
                    // The enum value is parsed once and compared with Equals. If the status type
                    // is not an enum, the comparison falls back to the name as text.
                    try { if (_status != null && _status.ReturnType.IsEnum) _fermenting = Enum.Parse(_status.ReturnType, "Fermenting"); }
                    catch { _fermenting = null; }
                    // An open delegate over the instance method avoids reflection and boxing on
                    // every frame. Passing false makes a signature mismatch leave it null, so
                    // Invoke is used instead.
                    try { if (_time != null && _time.ReturnType == typeof(double)) _timeD = (Func<Fermenter, double>)Delegate.CreateDelegate(typeof(Func<Fermenter, double>), _time, false); }
                    catch { _timeD = null; }
                }
                object st = _status?.Invoke(__instance, null);
                if (st == null || (_fermenting != null ? !st.Equals(_fermenting) : st.ToString() != "Fermenting")) return;
                // If neither the delegate nor the method exists, this throws and the outer catch
                // leaves the text as it was.
                double elapsed = _timeD != null ? _timeD(__instance) : Convert.ToDouble(_time.Invoke(__instance, null));
                // A duration of at least 1 keeps the division finite when the field is zero.
                float dur = Mathf.Max(1f, __instance.m_fermentationDuration);
                string line = Stations.Line(Stations.Fermenter.Value, "Fermenting", dur - (float)elapsed, (float)(elapsed / dur));
                ItemDrop.ItemData content = Content(__instance);
                if (content != null && !string.IsNullOrEmpty(line))
                {
                    string name = HoverTips.Localize(content.m_shared.m_name);
                    // The title line is replaced by the progress line, and the gap plus the
                    // ingredient name comes next. The name therefore starts the second line, which
                    // is where HoverIcon looks for it. Everything after the first line is kept.
                    int nl = __result.IndexOf('\n');
                    string tail = nl < 0 ? "" : __result.Substring(nl);
                    __result = line + "\n" + HoverIcon.Gap + name + tail;
                    // This must be asked every frame the hover is built, because HoverIcon hides
                    // the icon after more than one frame without a request.
                    HoverIcon.Want(content.GetIcon(), name);
                }
                else
                    __result = Stations.Append(__result, line);
            }
            catch { }
        }
    }

    /// <summary>
    /// A small icon drawn just ahead of a name in the hover text, as an image under the hover
    /// text's own object. The line leaves a gap where the icon stands; this reads the hover's
    /// mesh (forcing one update when the text changes) and places the square just left of the
    /// name's first character, a little taller than the text. Nothing is shown unless an icon
    /// was asked for this frame or the one before.
    /// </summary>
    internal static class HoverIcon
    {
        /// <summary>
        /// The gap has to be at least as wide as the icon placed in it, which is 1.45 times the
        /// character height plus margin.
        /// </summary>
        internal const string Gap = "<space=1.5em>";
        private static Sprite _want;
        private static string _label;
        private static int _wantFrame = -10;
        private static UnityEngine.UI.Image _img;
        private static Component _for;
        private static string _metText, _placeFor, _placeLabel;
        private static PropertyInfo _textP, _info;
        private static MethodInfo _force;
        private static FieldInfo _count, _chars, _fc, _fbl, _ftl;
        /// <summary>
        /// These are reused on every forced update to avoid an allocation per call.
        /// </summary>
        private static readonly object[] ForceArgs = { true, false };
        private static FieldInfo _hoverF;
        private static Hud _hudFor;
        private static Component _hoverText;

        internal static void Want(Sprite icon, string label) { _want = icon; _label = label; _wantFrame = Time.frameCount; }

        internal static void Tick()
        {
            // The icon is shown only when it was asked for this frame or the one before.
            if (_want == null || Time.frameCount - _wantFrame > 1)
            {
                if (_img != null && _img.gameObject.activeSelf) _img.gameObject.SetActive(false);
                return;
            }
            Hud hud = Hud.instance;
            if (_hoverF == null) _hoverF = AccessTools.Field(typeof(Hud), "m_hoverName");
            // The hover text component is looked up again when the Hud instance changes or the
            // cached component has been destroyed.
            if (hud != _hudFor || _hoverText == null)
            {
                _hudFor = hud;
                _hoverText = hud != null ? _hoverF?.GetValue(hud) as Component : null;
            }
            Component ht = _hoverText;
            if (ht == null || !ht.gameObject.activeInHierarchy)
            {
                if (_img != null && _img.gameObject.activeSelf) _img.gameObject.SetActive(false);
                return;
            }
            if (_img == null || _for != ht)
            {
                // A new hover text object gets a fresh image, and the old one is destroyed so none
                // is left behind.
                if (_img != null) UnityEngine.Object.Destroy(_img.gameObject);
                _for = ht; _placeFor = null;
                var go = new GameObject("RH_HoverIcon", typeof(RectTransform));
                go.transform.SetParent(ht.transform, false);
                _img = go.AddComponent<UnityEngine.UI.Image>();
                // This keeps the icon from catching pointer events meant for the UI underneath.
                _img.raycastTarget = false;
                _img.preserveAspect = true;
                var rt = _img.rectTransform;
                rt.pivot = new Vector2(0.5f, 0.5f);
                // A centered pivot and anchor make localPosition the icon's center, which matches
                // how the placement below is computed.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            }
            Type tt = ht.GetType();
            if (_textP == null)
            {
                _textP = AccessTools.Property(tt, "text");
                _info = AccessTools.Property(tt, "textInfo");
                _force = AccessTools.Method(tt, "ForceMeshUpdate", new[] { typeof(bool), typeof(bool) });
            }
            string cur = _textP?.GetValue(ht, null) as string ?? "";
            // The mesh is forced only when the text changes, so textInfo matches the current text
            // without rebuilding it every frame.
            if (cur != _metText)
            {
                _metText = cur;
                try { _force?.Invoke(ht, ForceArgs); } catch { }
            }
            // Re-read the anchor when the hover text is replaced or our label changes.
            if (cur != _placeFor || _label != _placeLabel)
            {
                _placeFor = cur; _placeLabel = _label;
                _placeOk = false;
                object ti = _info?.GetValue(ht, null);
                // With no text info, clearing _placeFor makes the next frame try again.
                if (ti == null) { _placeFor = null; return; }
                if (_count == null)
                {
                    _count = AccessTools.Field(ti.GetType(), "characterCount");
                    _chars = AccessTools.Field(ti.GetType(), "characterInfo");
                }
                int count = (int)_count.GetValue(ti);
                var chars = _chars.GetValue(ti) as Array;
                // At least a line break and one character are needed to find an anchor.
                if (chars == null || count < 2) { _placeFor = null; return; }
                if (_fc == null)
                {
                    Type ct = chars.GetValue(0).GetType();
                    _fc = AccessTools.Field(ct, "character");
                    _fbl = AccessTools.Field(ct, "bottomLeft");
                    _ftl = AccessTools.Field(ct, "topLeft");
                }
                // The anchor is the first character after a line break that matches the
                // label's first letter.
                int sp = -1;
                bool afterNewline = false;
                char lead = string.IsNullOrEmpty(_label) ? '\0' : _label[0];
                // Only the first letter is matched, so an earlier line starting with the same
                // letter would be taken. When the label is empty, the lead is '\0'.
                for (int j = 0; j < count && j < chars.Length; j++)
                {
                    char k = (char)_fc.GetValue(chars.GetValue(j));
                    if (k == '\n') { afterNewline = true; continue; }
                    if (afterNewline && k == lead) { sp = j; break; }
                }
                if (sp >= 0)
                {
                    object oc = chars.GetValue(sp);
                    Vector3 bl = (Vector3)_fbl.GetValue(oc), tl = (Vector3)_ftl.GetValue(oc);
                    // The icon is 1.45 times the character height, never under 8. For example,
                    // with h = 20 and the left edge at x = 100, the center lands at 87 and the
                    // icon spans 77 to 97, leaving a margin of 3.
                    _placeH = Mathf.Max(8f, (tl.y - bl.y) * 1.45f);
                    // Centered half an icon plus a small margin left of the character's left edge.
                    _placeAt = new Vector3(bl.x - _placeH * 0.5f - _placeH * 0.15f, (bl.y + tl.y) * 0.5f, 0f);
                    _placeOk = true;
                }
            }
            if (!_placeOk)
            {
                if (_img.gameObject.activeSelf) _img.gameObject.SetActive(false);
                return;
            }
            float h = _placeH;
            if (_img.sprite != _want) _img.sprite = _want;
            Tx.Size(_img.rectTransform, new Vector2(h, h));
            Vector3 p = _placeAt;
            // The position is set only when it is off by more than 0.1, so the transform is not
            // dirtied every frame.
            if ((_img.rectTransform.localPosition - p).sqrMagnitude > 0.01f) _img.rectTransform.localPosition = p;
            if (!_img.gameObject.activeSelf) _img.gameObject.SetActive(true);
        }
        private static bool _placeOk;
        private static float _placeH;
        private static Vector3 _placeAt;
    }

    /// <summary>Growing plants: grow time and the percentage, per the Plants setting.</summary>
    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    internal static class Plant_Info
    {
        private static System.Reflection.MethodInfo _since, _grow;
        private static Func<Plant, double> _sinceD;
        private static Func<Plant, float> _growF;
        // Another mod may already have put its own growth line on the plant; its color
        // (#9FE07A) marks it, and when it's there ours is left out.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Plant __instance, ref string __result)
        {
            // Priority.Last runs this after other postfixes, so a growth line from another mod is
            // already in the text when its color is checked.
            if (Stations.Plants == null || Stations.Plants.Value == Stations.TimeStyle.Off) return;
            if (__result != null && VeldeVelPlugin.OtherModOverlap.Value &&
                __result.IndexOf("#9FE07A", StringComparison.OrdinalIgnoreCase) >= 0)
                return;
            try
            {
                if (_since == null)
                {
                    _since = AccessTools.Method(typeof(Plant), "TimeSincePlanted");
                    _grow = AccessTools.Method(typeof(Plant), "GetGrowTime");
                    try { if (_since != null && _since.ReturnType == typeof(double)) _sinceD = (Func<Plant, double>)Delegate.CreateDelegate(typeof(Func<Plant, double>), _since, false); }
                    catch { _sinceD = null; }
                    try { if (_grow != null && _grow.ReturnType == typeof(float)) _growF = (Func<Plant, float>)Delegate.CreateDelegate(typeof(Func<Plant, float>), _grow, false); }
                    catch { _growF = null; }
                }
                double elapsed = _sinceD != null ? _sinceD(__instance) : Convert.ToDouble(_since.Invoke(__instance, null));
                // A grow time of at least 1 keeps the division finite. An elapsed time past the
                // grow time shows 0s and 100%.
                float grow = Mathf.Max(1f, _growF != null ? _growF(__instance) : Convert.ToSingle(_grow.Invoke(__instance, null)));
                __result = Stations.Append(__result, Stations.Line(Stations.Plants.Value, "Growing", grow - (float)elapsed, (float)(elapsed / grow)));
            }
            catch { }
        }
    }

    /// <summary>The aimed slot of a cooking station: until the slot's item is done, how long
    /// its cooking runs and how far along it is; once it is cooked, when it turns to coal.
    /// The stored cook time only changes now and then, so the shown time is moved on from
    /// the moment it was read, by at most a second and a half. Burnt slots show nothing.</summary>
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
    internal static class Cooking_Info
    {
        /// <summary>Per slot: stored time and when it was read. Cleared wholesale past a cap,
        /// since entries are never removed one by one.</summary>
        private static readonly Dictionary<long, KeyValuePair<float, float>> Seen = new Dictionary<long, KeyValuePair<float, float>>();
        private static readonly object[] Args = new object[5];
        private static readonly object[] ConvArgs = new object[1];
        private static MethodInfo _slot, _conv;
        private static FieldInfo _cookTime;
        private static void Postfix(CookingStation __instance, ref string __result) { Add(__instance, ref __result); }

        /// <summary>The slot lines, shared with the station's add-food switch hover below.</summary>
        internal static void Add(CookingStation __instance, ref string __result)
        {
            bool timers = Stations.Cooking != null && Stations.Cooking.Value != Stations.TimeStyle.Off;
            bool burn = Stations.BurnWarning != null && Stations.BurnWarning.Value;
            if (!timers && !burn) return;
            try
            {
                if (_slot == null)
                {
                    _slot = AccessTools.Method(typeof(CookingStation), "GetSlot");
                    _conv = AccessTools.Method(typeof(CookingStation), "GetItemConversion", new[] { typeof(string) });
                }
                if (_slot == null || _conv == null || __instance.m_slots == null) return;
                var sb = new System.Text.StringBuilder();
                int aimed = AimedSlot(__instance);
                for (int i = 0; i < __instance.m_slots.Length; i++)
                {
                    // Only the slot under the look ray.
                    if (i != aimed) continue;
                    // GetSlot fills its out parameters through this shared array, so every slot is
                    // reset before the call and read back after it.
                    Args[0] = i; Args[1] = null; Args[2] = 0f; Args[3] = null; Args[4] = false;
                    _slot.Invoke(__instance, Args);
                    string prefab = Args[1] as string;
                    if (string.IsNullOrEmpty(prefab)) continue;
                    // Smoothing runs before the burnt check, so burnt slots still refresh their
                    // stored entry.
                    float cooked = Smooth(__instance, i, Convert.ToSingle(Args[2]));
                    string st = Convert.ToString(Args[3]);
                    if (st == "Burnt") continue; // coal: nothing to time
                    ConvArgs[0] = prefab;
                    object conv = _conv.Invoke(__instance, ConvArgs);
                    // Clearing the argument stops the shared array from holding the prefab name.
                    ConvArgs[0] = null;
                    if (conv == null) continue;
                    if (_cookTime == null) _cookTime = AccessTools.Field(conv.GetType(), "m_cookTime");
                    // Without the cook-time field, no slot lines are added at all.
                    if (_cookTime == null) return;
                    float dur = Mathf.Max(1f, Convert.ToSingle(_cookTime.GetValue(conv)));
                    string nice = Pretty(prefab);
                    // A done slot never gets a timer line, even with timers on. It shows only the
                    // burn line, when that is enabled.
                    if (st == "Done" || cooked >= dur)
                    {
                        // The burn line appears only on stations that can overcook.
                        if (burn && __instance.m_canOvercookItems)
                        {
                            float left = dur * 2f - cooked; // the game's burn point: twice the cook time
                            if (sb.Length > 0) sb.Append('\n');
                            sb.Append("<color=" + Stations.Burn + ">" + nice + ": burns in " + Stations.Precise(left) + "</color>");
                        }
                    }
                    else if (timers)
                    {
                        string l = Stations.Line(Stations.Cooking.Value, nice, dur - cooked, cooked / dur);
                        if (l != null) { if (sb.Length > 0) sb.Append('\n'); sb.Append(l); }
                    }
                }
                if (sb.Length > 0) __result = Stations.Append(__result, sb.ToString());
            }
            catch { }
        }

        /// <summary>Which slot the player is looking at: the slot nearest to the ray through
        /// the middle of the game camera's view, or -1 when none is close enough.</summary>
        private static GameCamera _camFor;
        private static Camera _cam;
        private static int AimedSlot(CookingStation st)
        {
            GameCamera gc = GameCamera.instance;
            if (gc != null && (gc != _camFor || _cam == null)) { _camFor = gc; _cam = gc.GetComponent<Camera>(); }
            Camera cam = gc != null ? _cam : Camera.main;
            if (cam == null || st.m_slots == null) return -1;
            // The ray goes through the center of the view, where the crosshair sits.
            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            int best = -1;
            float bestD = 0.6f; // farther from the ray than this picks no slot
            for (int i = 0; i < st.m_slots.Length; i++)
            {
                Transform t = st.m_slots[i];
                if (t == null) continue;
                Vector3 to = t.position - ray.origin;
                float along = Vector3.Dot(to, ray.direction);
                // Slots behind the camera are skipped.
                if (along < 0f) continue;
                // This is the perpendicular distance from the slot to the ray. A slot 0.4 from the
                // ray beats one at 0.5, and neither at 0.6 or more is picked.
                float d = (to - ray.direction * along).magnitude;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        private static float Smooth(CookingStation st, int slot, float stored)
        {
            // The station id is shifted left four bits, and the slot index is folded into the low
            // bits.
            long key = ((long)st.GetInstanceID() << 4) ^ slot;
            float now = Time.time;
            KeyValuePair<float, float> e;
            // A stored value that moved by more than 0.0001 starts a new reading time.
            if (!Seen.TryGetValue(key, out e) || Mathf.Abs(e.Key - stored) > 0.0001f)
            {
                // Past 256 entries the whole table is cleared rather than trimmed.
                if (Seen.Count > 256) Seen.Clear();
                e = new KeyValuePair<float, float>(stored, now); // new read: trust the stored value
                Seen[key] = e;
            }
            // The shown time runs on from the stored one for at most 1.5s. For example, stored 10
            // read 0.4s ago gives 10.4, and read 3s ago gives 11.5.
            return stored + Mathf.Min(1.5f, now - e.Value);
        }

        private static string Pretty(string prefab)
        {
            // Prefab name to the item's display name; the prefab name when there is none.
            try
            {
                GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d != null) return HoverTips.Localize(d.m_itemData.m_shared.m_name);
            }
            catch { }
            return prefab;
        }
    }

    /// <summary>The cooking station's add-food switch gets the station's slot lines too. The
    /// owning station is looked up once per switch and kept, not searched for on every frame
    /// the switch is aimed at.</summary>
    [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
    internal static class Cooking_SwitchInfo
    {
        private static readonly Dictionary<int, CookingStation> Owner = new Dictionary<int, CookingStation>();

        private static void Postfix(Switch __instance, ref string __result)
        {
            try
            {
                if (__instance == null) return;
                int key = __instance.GetInstanceID();
                CookingStation st;
                // An entry holding a destroyed station is looked up again. A cached plain null,
                // meaning no station above the switch, is kept and never searched again.
                if (!Owner.TryGetValue(key, out st) || ((object)st != null && st == null))
                {
                    st = __instance.GetComponentInParent<CookingStation>();
                    if (Owner.Count > 256) Owner.Clear();
                    Owner[key] = st;
                }
                // Only the station's own add-food switch gets the lines, not other switches under
                // it.
                if (st == null || st.m_addFoodSwitch != __instance) return;
                Cooking_Info.Add(st, ref __result);
            }
            catch { }
        }
    }

    /// <summary>"12/32 slots taken" and company, off the container's own inventory. The line
    /// is cached on what it counts, so a hover that lingers recomputes only when the chest
    /// changes.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class Container_Info
    {
        private static string _line;
        private static int _used, _total;
        private static Stations.SlotStyle _style;

        private static void Postfix(Container __instance, ref string __result)
        {
            if (Stations.Chests == null || Stations.Chests.Value == Stations.SlotStyle.Off) return;
            try
            {
                // The guard-stone test applies only to containers that ask for it.
                if (__instance.m_checkGuardStone && !Stations.Allowed(__instance)) return;
                Inventory inv = __instance.GetInventory();
                if (inv == null) return;
                int total = inv.GetWidth() * inv.GetHeight();
                if (total <= 0) return;
                // Each item stack takes one slot, so the item count is the number of slots taken.
                int used = inv.GetAllItems().Count;
                // The clamp keeps free at zero or more.
                if (used > total) used = total;
                int free = total - used;
                Stations.SlotStyle style = Stations.Chests.Value;
                // The cache is shared across chests and rebuilt only when the counts or the style
                // differ from the last line.
                if (_line == null || used != _used || total != _total || style != _style)
                {
                    _used = used; _total = total; _style = style;
                    string t;
                    switch (style)
                    {
                        case Stations.SlotStyle.FreeSlots: t = free + " slots free"; break;
                        case Stations.SlotStyle.UsedAndFree: t = used + "/" + total + " slots taken, " + free + " free"; break;
                        // For example, 10 used of 32 gives 31.25, shown as 31% full.
                        case Stations.SlotStyle.Percent: t = Mathf.RoundToInt(100f * used / total) + "% full"; break;
                        default: t = used + "/" + total + " slots taken"; break;
                    }
                    _line = "<color=#C9C1B4>" + t + "</color>";
                }
                __result = Stations.Append(__result, _line);
            }
            catch { }
        }
    }
}
