/*
 * Runs a hold-or-tap food key, driven once per frame through Tick. A press is only accepted when
 * no menu, chat or input dialog has the keyboard. If the key is held past a configured delay, a
 * ring of up to twelve distinct backpack foods opens at the canvas centre, and releasing over a
 * wedge eats that food. Releasing before the ring opens eats again every current food that can be
 * renewed. The state lives in static fields: _down for an accepted press, _open for a shown ring
 * and _hot for the hovered wedge. The root and hub objects are kept between openings, while Build
 * recreates the wedges each time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VeldeVel
{
    /// <summary>
    /// Eating food from a ring under the cursor.
    ///
    /// Holding the key opens a ring of the foods in your backpack, one wedge per kind of
    /// food, each with its backpack count. Lifting the key over a wedge eats that food.
    /// Foods you can't eat right now are shown faded.
    ///
    /// Tapping the key with no ring open tops you up instead: every current food that can
    /// be eaten again, in one keypress.
    /// </summary>
    internal static class FoodRadial
    {
        /// <summary>
        /// Set by an accepted press and cleared on release, cancel, reset or a failed open. Tick
        /// ignores everything else until it is set.
        /// </summary>
        static bool _down;
        static bool _open;
        /// <summary>
        /// Uses unscaled time, so the hold delay is measured the same way whatever the game's time
        /// scale is.
        /// </summary>
        static float _downAt;

        /// <summary>The game's PlayerController.TakeInput: false while a dialog owns the keyboard.</summary>
        static MethodInfo _takeInput;

        internal static bool Open => _open;

        static readonly List<Slot> Slots = new List<Slot>();
        /// <summary>
        /// Index into Slots of the hovered wedge, or -1 for none. Releasing the key while it is -1
        /// closes the ring and eats nothing.
        /// </summary>
        static int _hot = -1;

        /// <summary>
        /// One wedge of the ring. CanEat is captured when the ring is built and only drives
        /// colours; Eat checks the food again at release.
        /// </summary>
        class Slot
        {
            public ItemDrop.ItemData Item;
            public RectTransform Rt;
            public Image Disc, Icon;
            public DigitText Count;
            public bool CanEat;
        }

        /// <summary>
        /// Created on the first opening and reused afterwards, because Close only deactivates the
        /// root.
        /// </summary>
        static RectTransform _root;
        static Image _hub, _hubIcon;
        static Component _hubName;

        const float Inner = 0.36f;   // hub radius as a fraction of the ring radius
        /// <summary>
        /// Degrees left empty between neighbouring wedges. A single wedge gets no gap and fills the
        /// whole circle.
        /// </summary>
        const float GapDeg = 3f;

        /// <summary>
        /// Makes Fail log only the first exception. Later calls still close the ring and drop the
        /// press.
        /// </summary>
        static bool _failed;

        /// <summary>First failure: log once and stop for the rest of the session.</summary>
        internal static void Fail(Exception e)
        {
            // These resets run on every call, even after the first failure, so an error never
            // leaves the ring up or a press pending.
            Close();
            _down = false;
            if (_failed) return;
            _failed = true;
            VeldeVelPlugin.Log.LogWarning("Food key: " + e);
        }

        public static void Tick(Transform canvas)
        {
            KeyCode key = VeldeVelPlugin.FoodKey.Value;
            Player p = Player.m_localPlayer;
            // With no key bound, no local player, or a dead one, everything returns to idle every
            // frame, so a press can't carry over into a later one.
            if (key == KeyCode.None || p == null || p.IsDead()) { Close(); _down = false; return; }

            bool held = Bisect.KeyHeld(key);

            // Only a fresh key-down starts a press. Holding the key from before it passed CanStart
            // does nothing.
            if (!_down)
            {
                if (Bisect.KeyDown(key) && CanStart(p)) { _down = true; _downAt = Time.unscaledTime; }
                return;
            }

            // For example, with a hold delay of 0.25 and a press at 10.00, the ring opens on the
            // first frame at or after 10.25 while the key is still down. A release at 10.10
            // instead falls through to TopUp.
            if (!_open && held && Time.unscaledTime - _downAt >= VeldeVelPlugin.FoodRadialHold.Value)
            {
                // If there is no food to show, the press is dropped so the release doesn't turn
                // into a top-up.
                if (!Show(p, canvas)) { _down = false; return; }
            }

            if (_open)
            {
                // Escape or the right mouse button cancels. Clearing _down makes the coming
                // release do nothing.
                if (Bisect.KeyDown(KeyCode.Escape) || Bisect.KeyDown(KeyCode.Mouse1)) { Close(); _down = false; return; }
                Hover(canvas);
            }

            if (held) return;
            _down = false;

            if (_open)
            {
                // The hovered item is read first because Close resets _hot to -1.
                ItemDrop.ItemData pick = _hot >= 0 && _hot < Slots.Count ? Slots[_hot].Item : null;
                Close();
                if (pick != null) Eat(p, pick);
            }
            else
            {
                // Released before the hold delay passed: this is the tap path.
                TopUp(p);
            }
        }

        static bool CanStart(Player p)
        {
            // Any of these UI states means the key belongs to something else, so the press is
            // refused.
            if (Hud.InRadial() || InventoryGui.IsVisible() || Menu.IsVisible() ||
                Minimap.IsOpen() || TextInput.IsVisible() || Console.IsVisible())
                return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            PlayerController pc = p.GetComponent<PlayerController>();
            if (pc != null)
            {
                // The reflective lookup is cached after the first call. If it finds nothing, the
                // check below is skipped.
                if (_takeInput == null)
                    _takeInput = AccessTools.Method(typeof(PlayerController), "TakeInput");
                try
                {
                    // Only an explicit false result blocks the press. A failing call is swallowed,
                    // and the start is allowed.
                    if (_takeInput != null && _takeInput.Invoke(pc, new object[] { false }) is bool b && !b) return false;
                }
                catch { }
            }
            return true;
        }

        /// <summary>
        /// Counts as food only if it is a consumable that gives health, stamina or eitr. A null
        /// item or null shared data returns false.
        /// </summary>
        static bool IsFood(ItemDrop.ItemData it)
        {
            var s = it?.m_shared;
            return s != null && s.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                   (s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0);
        }

        static void Say(string msg)
        {
            // Failures are swallowed so that a missing message display can't break the key
            // handling.
            try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, msg, 0); }
            catch { }
        }

        // ---- actions --------------------------------------------------------

        static void Eat(Player p, ItemDrop.ItemData it)
        {
            Inventory inv = p.GetInventory();
            // The chosen stack may have left the inventory since the ring was built.
            if (inv == null || !inv.ContainsItem(it)) return;
            // CanEat here with the strict defaults, because the ring showed what CAN be eaten
            // a moment ago but the player can have eaten in between.
            if (!p.CanEat(it, true)) return;
            p.UseItem(inv, it, true);
        }


        /// <summary>
        /// Tap the key with nothing else going on: eat another of every current food you're
        /// holding that can be eaten again.
        /// </summary>
        static void TopUp(Player p)
        {
            // These are the food effects the player currently has active, each matched below to a
            // backpack item by shared name.
            List<Player.Food> foods = p.GetFoods();
            Inventory inv = p.GetInventory();
            if (foods == null || foods.Count == 0 || inv == null) { Say("No food to top up yet"); return; }

            int ate = 0, held = 0;
            // Iterates over a copy, since eating can change the player's food list during the
            // loop.
            foreach (Player.Food f in foods.ToArray())
            {
                string name = f?.m_item?.m_shared?.m_name;
                if (string.IsNullOrEmpty(name)) continue;
                ItemDrop.ItemData same = null;
                // Takes the first food stack in the inventory with the same shared name.
                foreach (ItemDrop.ItemData it in inv.GetAllItems()) if (IsFood(it) && it.m_shared.m_name == name) { same = it; break; }
                if (same == null) continue;
                // Counts current foods that are in the backpack, whether or not they get eaten, so
                // the message can tell the two failure cases apart.
                held++;
                if (f.CanEatAgain() && p.CanEat(same, false)) { p.UseItem(inv, same, true); ate++; }
            }
            // For example, with two current foods both in the backpack but neither renewable, held
            // is 2 and ate is 0, so the message is "Not hungry yet".
            if (ate == 0) Say(held == 0 ? "None of your current foods are in your backpack" : "Not hungry yet");
        }

        // ---- building -------------------------------------------------------

        static bool Show(Player p, Transform canvas)
        {
            Inventory inv = p.GetInventory();
            var picks = new List<ItemDrop.ItemData>();
            // Deduplicates by shared name, so the first stack found stands for all stacks of that
            // food.
            var seen = new HashSet<string>();
            if (inv != null)
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    if (IsFood(it) && seen.Add(it.m_shared.m_name)) picks.Add(it);
            if (picks.Count == 0) { Say("No food in your backpack"); return false; }
            // A failure while building hides the half-built ring, then rethrows to the caller.
            try { return ShowRing(p, canvas, inv, picks); }
            catch { Close(); throw; }
        }

        static bool ShowRing(Player p, Transform canvas, Inventory inv, List<ItemDrop.ItemData> picks)
        {
            // Alphabetical, so every food always lands in the same place on the ring,
            // no matter which slot it sits in. At most 12 wedges.
            picks.Sort((a, b) => string.Compare(
                HoverTips.Localize(a.m_shared.m_name), HoverTips.Localize(b.m_shared.m_name), StringComparison.OrdinalIgnoreCase));
            // The cut comes after the sort, so with more than twelve foods the alphabetically last
            // ones are left out.
            if (picks.Count > 12) picks.RemoveRange(12, picks.Count - 12);

            // The root gets its own Canvas with an overridden sorting order, so it draws above
            // canvases with a lower order.
            if (_root == null)
            {
                var rt = new GameObject("RH_FoodRing", typeof(RectTransform));
                rt.transform.SetParent(canvas, false);
                _root = (RectTransform)rt.transform;
                _root.pivot = _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);

                var c = rt.AddComponent<Canvas>();
                c.overrideSorting = true;
                c.sortingOrder = 30001;
            }
            Tx.Active(_root.gameObject, true);
            // The ring is re-centred on every opening.
            _root.anchoredPosition = Vector2.zero;

            Build(p, picks, inv);

            _open = true;
            // Nothing is selected until Hover runs on the next open frame.
            _hot = -1;
            return true;
        }

        /// <summary>Drop the wedges, lay out the new ones, first pick straight up.</summary>
        static void Build(Player p, List<ItemDrop.ItemData> picks, Inventory inv)
        {
            // The old wedges are destroyed on every opening, because the set of foods may have
            // changed.
            foreach (Slot s in Slots)
                if (s.Rt != null) Object.Destroy(s.Rt.gameObject);
            Slots.Clear();

            float R = VeldeVelPlugin.FoodRadialSize.Value;
            int n = picks.Count;
            float span = 360f / Mathf.Max(1, n);

            for (int i = 0; i < n; i++)
            {
                var s = new Slot { Item = picks[i] };

                var one = new GameObject("Food" + i, typeof(RectTransform));
                one.transform.SetParent(_root, false);
                s.Rt = (RectTransform)one.transform;
                s.Rt.pivot = s.Rt.anchorMin = s.Rt.anchorMax = new Vector2(0.5f, 0.5f);
                s.Rt.sizeDelta = new Vector2(R * 2f, R * 2f);

                var disc = new GameObject("Wedge", typeof(RectTransform));
                disc.transform.SetParent(s.Rt, false);
                var dr = (RectTransform)disc.transform;
                dr.anchorMin = Vector2.zero;
                dr.anchorMax = Vector2.one;
                dr.offsetMax = dr.offsetMin = Vector2.zero;
                // Centres wedge i on i*span clockwise from the top. With n=4, i=0 gives span 90
                // and ang -43.5, and the fill covers 87 degrees, so the wedge runs from -43.5 to
                // 43.5.
                float ang = (i - 0.5f) * span + (n > 1 ? GapDeg * 0.5f : 0f);
                dr.localRotation = Quaternion.Euler(0f, 0f, -ang);

                s.Disc = disc.AddComponent<Image>();
                s.Disc.sprite = ItemRadial.Wedge();
                s.Disc.type = Image.Type.Filled;
                s.Disc.fillMethod = Image.FillMethod.Radial360;
                s.Disc.fillOrigin = (int)Image.Origin360.Top;
                s.Disc.fillClockwise = true;
                // The fill spans the wedge's share of the circle minus the gap, expressed as a
                // fraction of a full turn.
                s.Disc.fillAmount = (n > 1 ? span - GapDeg : span) / 360f;
                s.Disc.raycastTarget = false;

                // Sin for x and cos for y measure the angle clockwise from straight up, matching
                // the wedges. rad sits midway between the hub edge and the outer edge, at 0.68R.
                float ring = i * span * Mathf.Deg2Rad;
                float rad = R * (1f + Inner) * 0.5f;
                Vector2 at = new Vector2(Mathf.Sin(ring), Mathf.Cos(ring)) * rad;
                // Takes the smaller of a fixed fraction of R and 62% of each wedge's arc at rad.
                // With R=200 and n=12 that is min(79.4, 44.2), so icons are about 44 units.
                float size = Mathf.Min(R * 0.64f * 0.62f, 2f * Mathf.PI * rad / n * 0.62f);

                var iconGo = new GameObject("Icon", typeof(RectTransform));
                iconGo.transform.SetParent(s.Rt, false);
                s.Icon = iconGo.AddComponent<Image>();
                s.Icon.raycastTarget = false;
                s.Icon.preserveAspect = true;
                s.Icon.sprite = picks[i].GetIcon();
                var ir = (RectTransform)iconGo.transform;
                ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 0.5f);
                ir.sizeDelta = new Vector2(size, size);
                ir.anchoredPosition = at + new Vector2(0f, size * 0.08f);

                // Counts every stack with this name, not only the stack held in Item.
                int have = inv.CountItems(picks[i].m_shared.m_name);
                s.Count = DigitText.Create("Count", s.Rt);
                s.Count.rectTransform.anchorMin = s.Count.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                s.Count.SetText(have.ToString(), size * 0.30f, VeldeVelPlugin.Font.Value);
                s.Count.Shadow = 1.2f;
                // Puts the count below and to the right of the icon centre, scaled with the icon
                // size.
                s.Count.rectTransform.anchoredPosition = at + new Vector2(size * Inner, -size * Inner);

                // This snapshot only fades the icon. Eat checks again with the other argument at
                // release.
                s.CanEat = p.CanEat(picks[i], false);

                s.Disc.color = new Color(0.78f, 0.78f, 0.78f, 1f);
                s.Icon.color = s.CanEat ? Color.white : new Color(1f, 1f, 1f, 0.45f);

                Slots.Add(s);
            }

            // The hub is built once and kept. Its sprite and size are refreshed on each opening,
            // since the ring size setting may change.
            if (_hub == null)
            {
                var go = new GameObject("Hub", typeof(RectTransform));
                go.transform.SetParent(_root, false);
                _hub = go.AddComponent<Image>();
                _hub.raycastTarget = false;

                var ig = new GameObject("Icon", typeof(RectTransform));
                ig.transform.SetParent(go.transform, false);
                _hubIcon = ig.AddComponent<Image>();
                _hubIcon.raycastTarget = false;
                _hubIcon.preserveAspect = true;
                var ir = (RectTransform)ig.transform;
                ir.anchorMin = new Vector2(0.24f, 0.30f);
                ir.anchorMax = new Vector2(0.76f, 0.82f);
                ir.offsetMax = ir.offsetMin = Vector2.zero;

                _hubName = GameText.Create(go.transform, "", 15f, Color.white);
            }
            _hub.sprite = Skin.Load("chip_back") ?? FoodLayout.SharedCircle();
            _hub.rectTransform.sizeDelta = Vector2.one * R * Inner * 2f * 0.92f;
            // Moves the hub after the newly added wedges, so it draws on top of them.
            _hub.transform.SetAsLastSibling();
            // The ring opens showing the neutral "Eat" label with no icon.
            SetHub(null);
        }

        static void SetHub(Slot s)
        {
            if (_hubIcon != null)
            {
                Sprite sp = s != null ? s.Item.GetIcon() : null;
                // The sprite is only assigned when it differs, so unchanged hovers don't reassign
                // it.
                if (_hubIcon.sprite != sp) _hubIcon.sprite = sp;
                _hubIcon.enabled = sp != null;
            }
            if (_hubName != null)
            {
                float width = VeldeVelPlugin.FoodRadialSize.Value * Inner * 2f * 0.80f;
                string t = s != null ? HoverTips.Localize(s.Item.m_shared.m_name) : "Eat";
                Color col = s == null ? new Color(0.92f, 0.89f, 0.84f, 1f)
                    : s.CanEat ? Color.white : new Color(0.75f, 0.72f, 0.68f, 1f);
                // With a hovered food, the name moves below the centre by width*Inner and uses a
                // smaller size, leaving room for the icon above it.
                GameText.Place(new[] { _hubName }, new Vector2(0f, s != null ? -width * Inner : 0f), t,
                    width, s != null ? 13f : 18f, col);
            }
        }

        // ---- hover ----------------------------------------------------------

        static void Hover(Transform canvas)
        {
            int prev = _hot;
            _hot = -1;

            if (HoverTips.Pointer(out Vector2 m) && Slots.Count > 0)
            {
                // A null camera gives the screen position for an overlay canvas.
                Vector2 c = RectTransformUtility.WorldToScreenPoint(null, _root.position);
                // Scales the configured ring size by the canvas scale, so it compares with the
                // pointer distance in screen pixels.
                float s = canvas.lossyScale.x;
                Vector2 d = m - c;
                float dist = d.magnitude;
                float R = VeldeVelPlugin.FoodRadialSize.Value * s;

                // Outside this band nothing is hovered. With R=200 at scale 1, only distances from
                // 43.2 to 320 pick a wedge, so a release near the centre cancels.
                if (dist >= R * Inner * 0.6f && dist <= R * 1.6f)
                {
                    float ang = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
                    if (ang < 0) ang += 360f;
                    float span = 360f / Slots.Count;
                    // Shifts by half a span because wedges are centred on i*span. With 4 slots,
                    // 100 degrees gives 145/90 and slot 1, while 350 degrees wraps to 35 and gives
                    // slot 0.
                    _hot = Mathf.FloorToInt(((ang + span * 0.5f) % 360f) / span);
                }
            }
            // Wedges are restyled only when the hovered index changes.
            if (_hot == prev) return;

            for (int i = 0; i < Slots.Count; i++)
            {
                Slot s = Slots[i];
                bool focused = i == _hot;
                Color c = focused
                    ? (s.CanEat ? new Color(1f, 0.82f, 0.4f, 1f) : new Color(0.62f, 0.56f, 0.5f, 1f))
                    : new Color(0.78f, 0.78f, 0.78f, 1f);
                if (s.Disc.color != c) s.Disc.color = c;

                var ic = s.CanEat ? Color.white : new Color(1f, 1f, 1f, 0.45f);
                if (s.Icon.color != ic) s.Icon.color = ic;
                float z = focused ? 1.12f : 1f;
                // The hovered icon is enlarged by 12%; all others go back to normal size.
                Tx.Scale(s.Icon.transform, new Vector3(z, z, 1f));
            }

            SetHub(_hot >= 0 ? Slots[_hot] : null);
        }

        static void Close()
        {
            _open = false;
            _hot = -1;
            // Only deactivates the root, leaving the wedges in place until the next Build replaces
            // them.
            if (_root != null && _root.gameObject.activeSelf) Tx.Active(_root.gameObject, false);
        }

        /// <summary>Put away the ring and let go of the key.</summary>
        internal static void FocusLost() { Close(); _down = false; }
    }
}
