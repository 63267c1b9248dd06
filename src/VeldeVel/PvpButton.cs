/*
 * Puts a round PvP toggle beside the potion belt on the inventory screen and flips the local
 * player's PvP on click. Layout builds the button and its two sword images under the given parent,
 * sizes and places it from the belt position and slot size, and repaints it from the player's
 * current state. Tick then watches for a left click over it and switches PvP when the game allows.
 * Both return early when the PvpOnSheet setting is off, and Layout then hides the button.
 */
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    internal static class PvpButton
    {
        internal static Sprite IconOff;
        internal static Sprite IconOn;
        /// <summary>
        /// Built lazily by Layout and rebuilt whenever it is asked to lay out under a different
        /// parent.
        /// </summary>
        private static RectTransform _btn;
        private static Image _back, _icon, _swordA, _swordB;
        /// <summary>
        /// Keeps the first-press log line from repeating on later clicks.
        /// </summary>
        private static bool _logged;

        internal static bool On => VeldeVelPlugin.PvpOnSheet.Value;

        internal static void Hide()
        {
            if (_btn != null) Tx.Active(_btn.gameObject, false);
        }

        internal static void Layout(RectTransform parent, Vector2 belt, float es)
        {
            if (!On) { Hide(); return; }
            // The old objects are not destroyed here; a new button is made and the fields are
            // pointed at it.
            if (_btn == null || _btn.transform.parent != parent)
            {
                var go = new GameObject("RH_PvpButton", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                _btn = (RectTransform)go.transform;
                _btn.anchorMin = _btn.anchorMax = _btn.pivot = new Vector2(0.5f, 0.5f);
                _back = go.AddComponent<Image>();
                _back.sprite = FoodLayout.SharedCircle();
                _back.raycastTarget = true;
                _back.preserveAspect = true;

                var iconGo = new GameObject("Icon", typeof(RectTransform));
                iconGo.transform.SetParent(_btn, false);
                _icon = iconGo.AddComponent<Image>();
                _icon.raycastTarget = false;
                _icon.preserveAspect = true;
                var iconRt = (RectTransform)iconGo.transform;
                iconRt.anchorMin = Vector2.zero;
                iconRt.anchorMax = Vector2.one;
                iconRt.offsetMin = iconRt.offsetMax = Vector2.zero;
                _icon.enabled = false;

                // The two dagger-sprite swords; the on state crosses them and lights them.
                _swordA = Sword("SwordA");
                _swordB = Sword("SwordB");
            }
            Tx.Active(_btn.gameObject, true);
            // Diameter follows the slot size but never drops below 28; for es 60 it is max(28, 33)
            // = 33.
            float PvpD = Mathf.Max(28f, es * 0.55f);
            Tx.Size(_btn, new Vector2(PvpD, PvpD));
            // Left of the belt.
            float bx = belt.x - es * 0.5f - 10f - PvpD * 0.5f;
            // For es 60 and D 33: bx = belt.x - 30 - 10 - 16.5 = belt.x - 56.5, so x = belt.x -
            // 93.5; y = belt.y - 13.5 puts the button's bottom level with the slot's bottom edge.
            Tx.Anchored(_btn, new Vector2(bx - PvpD - 4f, belt.y - es * 0.5f + PvpD * 0.5f));
            Tx.Last(_btn);
            // The circle backing stays fully transparent but still takes raycasts, so the whole
            // round area is clickable.
            Color trans = new Color(0, 0, 0, 0);
            if (_back.color != trans) _back.color = trans;
            var p = Player.m_localPlayer;
            bool pvp = p != null && p.IsPVPEnabled();
            Paint(pvp);
            Grids.SetTip(_btn, "PvP",
                pvp ? "On: other players can hurt you." : "Off: other players cannot hurt you.");
        }

        private static Image Sword(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_btn, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            var im = go.AddComponent<Image>();
            im.raycastTarget = false;
            im.preserveAspect = true;
            im.sprite = StatIcons.Named("dagger");
            return im;
        }

        private static void Paint(bool pvp)
        {
            // Works from the button's current width, so it must run after Layout has sized the
            // button.
            if (_swordA == null || _swordB == null || _btn == null) return;
            float D = _btn.rect.width;
            Color col = pvp ? new Color(1f, 0.35f, 0.25f, 1f) : new Color(0.68f, 0.64f, 0.58f, 0.85f);
            for (int i = 0; i < 2; i++)
            {
                Image im = i == 0 ? _swordA : _swordB;
                float side = i == 0 ? -1f : 1f;
                Tx.Size(im.rectTransform, new Vector2(D * 0.62f, D * 0.95f));
                // Off: one upright blade to each side; on: both centred and turned to cross
                Tx.Anchored(im.rectTransform, pvp ? Vector2.zero : new Vector2(side * D * 0.17f, 0f));
                Quaternion rot = Quaternion.Euler(0f, 0f, pvp ? side * 38f : 0f);
                if (im.rectTransform.localRotation != rot) im.rectTransform.localRotation = rot;
                if (im.color != col) im.color = col;
            }
        }

        internal static void Tick()
        {
            if (!On || _btn == null || !_btn.gameObject.activeInHierarchy) return;
            // A click counts only on a left press inside the button and not beneath an open popup.
            if (!HoverTips.LeftClick() || !HoverTips.Pointer(out var m) ||
                HoverTips.UnderPopup(m, null) || !HoverTips.Over(_btn, m, out _)) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (InventoryGui.instance != null && HoverTips.Dragging(InventoryGui.instance)) return;
            // When the game refuses the switch, nothing changes and only a toast is shown.
            if (!p.CanSwitchPVP()) { Toast.Show("You can't switch PvP right now"); return; }
            bool on = !p.IsPVPEnabled();
            p.SetPVP(on);
            // Repaints from the player's state read back after SetPVP, not from the requested
            // value.
            Paint(p.IsPVPEnabled());
            Toast.Show(p.IsPVPEnabled() ? "PvP on" : "PvP off");
            if (!_logged)
            {
                _logged = true;
                VeldeVelPlugin.Log.LogInfo("VeldeVel: PvP button pressed, PvP now " +
                    (p.IsPVPEnabled() ? "on" : "off") +
                    (IconOn != null && IconOn != IconOff ? "" : " (no separate 'on' picture found; the color shows it)"));
            }
            _btn.localScale = Vector3.one;
        }
    }
}
