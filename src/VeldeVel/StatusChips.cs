/*
 * Draws a row of round chips under the player's rings, each with an icon, a radial ring and a
 * small number, and shows them in place of the game's status-effect list. Apply runs on each HUD
 * update. It hides the game's list and refills the shared Effects list from the player. It then
 * lays out pooled chips by slot: an adrenaline chip in slot 0 when shown, the effects next, and an
 * action chip last. Hit reads the same Effects list and the _adrenShown flag that Apply leaves
 * behind, so its tooltips follow the layout of the last Apply. Hide switches the row off and the
 * game's list back on.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // Our own status strip: each chip is the Food-style ring on a dark disc, with
    // the time left drawn over it in the number font. The game's strip is switched
    // off while ours is shown and switched back when ours is hidden.
    //
    // Adrenaline comes first, as its own chip with the charge as the ring.
    internal static class StatusChips
    {
        /// <summary>
        /// Refilled on every Apply instead of reallocated, and read by Hit afterwards, so its order
        /// must stay the same as the chip order.
        /// </summary>
        private static readonly List<StatusEffect> Effects = new List<StatusEffect>();
        /// <summary>
        /// Chip pool indexed by slot; it only grows, and unused tail chips are deactivated rather
        /// than destroyed.
        /// </summary>
        private static readonly List<Chip> Chips = new List<Chip>();
        private static RectTransform _row;
        private static GameObject _vanilla;
        /// <summary>
        /// Set after the first lookup attempt, so a missing field is warned about once, not every
        /// frame.
        /// </summary>
        private static bool _looked;

        private class Chip
        {
            public GameObject Go;
            public Image Back;
            public Image Ring;
            public Image Icon;
            public DigitText Time;
            /// <summary>
            /// Cache key for LastText: the encoded time value from Apply; int.MinValue forces the
            /// next comparison to miss.
            /// </summary>
            public int LastVal = int.MinValue;
            public string LastText = "";
        }

        public static void Hide()
        {
            // Each step is null-guarded, so Hide is harmless before the first Apply or when the
            // game's list was never found.
            if (_row != null) Tx.Active(_row.gameObject, false);
            if (_vanilla != null) Tx.Active(_vanilla, true);
        }

        public static void Apply(Hud hud)
        {
            MiberiaController c = MiberiaController.Instance;
            Player p = Player.m_localPlayer;

            // The vanilla strip is found once. If the game replaces its HUD and the
            // reference dies, it is looked up again.
            if (!_looked || ((object)_vanilla != null && _vanilla == null))
            {
                _looked = true;
                // AccessTools.Field gives null for an unknown name, and the ?. then leaves v null;
                // the value may be either a GameObject or a Component, hence both casts on the
                // next line.
                object v = AccessTools.Field(typeof(Hud), "m_statusEffectListRoot")?.GetValue(hud);
                _vanilla = v as GameObject ?? (v as Component)?.gameObject;

                if (_vanilla == null)
                    VeldeVelPlugin.Log.LogWarning("Status chips: the game's status list was not found; it stays as it is.");
            }

            // The vanilla lookup above runs even when there is no player or controller yet;
            // nothing is hidden or drawn until all three exist.
            if (c == null || c.Root == null || p == null) return;

            // The game's own strip is hidden while ours is shown.
            if (_vanilla != null) Tx.Active(_vanilla, false);

            // The row is created once under the controller's root, centred on it, with zero size;
            // the chips are positioned relative to its centre.
            if (_row == null)
            {
                GameObject go = new GameObject("StatusChips", typeof(RectTransform));
                go.transform.SetParent(c.Root, false);
                _row = (RectTransform)go.transform;
                _row.anchorMin = _row.anchorMax = new Vector2(0.5f, 0.5f);
                _row.sizeDelta = Vector2.zero;
            }
            Tx.Active(_row.gameObject, true);

            Effects.Clear();
            p.GetSEMan().GetHUDStatusEffects(Effects);

            float t = VeldeVelPlugin.Thickness.Value;
            float g = t + VeldeVelPlugin.Gap.Value;
            float dr = VeldeVelPlugin.Radius.Value;
            // Distance from the ring centre to the bottom of the outermost ring: past the eitr
            // ring when it is enabled and the player has eitr, otherwise past the stamina ring and
            // frame.
            float bot = VeldeVelPlugin.ShowEitr.Value && p.GetMaxEitr() > 0.01f
                ? dr + g + t * 0.45f
                : dr + t * VeldeVelPlugin.StaminaThickness.Value * 0.5f + VeldeVelPlugin.FrameWidth.Value;
            float size = VeldeVelPlugin.StatusChipSize.Value;
            // Gap scales with chip size: 8 units at the base size of 28, 16 at 56.
            float gap = 8f * size / 28f;
            // Row centre sits 20 units below the rings plus half a chip, then shifted by the user
            // offset; negative is downward.
            float y = -(bot + 20f + size * 0.5f) + VeldeVelPlugin.StatusChipsY.Value;
            Tx.Anchored(_row, new Vector2(0f, y));

            int n = Effects.Count;

            float ad = 0f, adCur = 0f;
            // If either adrenaline call throws, both stay 0 and the adrenaline chip is not shown.
            try { ad = p.GetMaxAdrenaline(); adCur = p.GetAdrenaline(); } catch { }

            bool adOn = VeldeVelPlugin.AdrenalineRing.Value && ad > 0.01f;

            // While the "full" effect is on, it takes the adrenaline chip's place at the
            // front of the row and the adrenaline chip itself is not shown.
            if (adOn)
            {
                // The full-adrenaline effect is taken from the first equipped trinket; with no
                // trinket, full stays null and no swap happens.
                ItemDrop.ItemData col = Trinket(p);
                StatusEffect full = col?.m_shared?.m_fullAdrenalineSE;
                int at = -1;
                if (full != null)
                {
                    int h = full.NameHash();
                    for (int i = 0; i < Effects.Count; i++)
                        if (Effects[i] != null && Effects[i].NameHash() == h) { at = i; break; }
                }
                if (at >= 0)
                {
                    StatusEffect fullOn = Effects[at];
                    Effects.RemoveAt(at);
                    // The reorder is made in the shared list, so Hit sees the full effect at index
                    // 0 too, matching its chip.
                    Effects.Insert(0, fullOn);
                    adOn = false;
                    n = Effects.Count;
                }
            }

            // This flag follows the config and charge only and stays true during the full-effect
            // swap, unlike adOn.
            MiberiaController.AdrenalineRingShown = VeldeVelPlugin.AdrenalineRing.Value && ad > 0.01f;
            _adrenShown = adOn;
            // Resetting the cached charge makes AdrenalineChip rewrite its text when the chip
            // comes back, because slot 0 may have shown an effect's time meanwhile.
            if (!adOn) _adrenLast = int.MinValue;

            int a0 = adOn ? 1 : 0;

            // An action in progress gets a chip of its own: the action's item icon, with
            // the progress as the ring.
            string actName = null;
            float actLeft = 0f;
            if (VeldeVelPlugin.ActionChip.Value)
                p.GetActionProgress(ref actName, ref actLeft);

            bool actOn = VeldeVelPlugin.ActionChip.Value && actLeft > 0f && !string.IsNullOrEmpty(actName);

            int count = n + a0 + (actOn ? 1 : 0);
            // Chips are centred on the row: with 3 chips of size 28 and gap 8, half = (84 + 16) /
            // 2 = 50, x0 = -36, and the centres fall at -36, 0 and 36.
            float half = (count * size + (count - 1) * gap) * 0.5f;
            float x0 = -half + size * 0.5f;

            // Skin sprites win; the shared food circle and ring are the fallback.
            Sprite back = Skin.Load("chip_back") ?? FoodLayout.SharedCircle();
            Sprite ring = Skin.Load("chip_ring") ?? FoodLayout.SharedRing();

            for (int i = 0; i < n; i++)
            {
                StatusEffect se = Effects[i];
                // Effect i sits in slot i + a0, after the adrenaline chip when that is shown.
                Chip ch = GetChip(i + a0, back, ring);

                Tx.Active(ch.Go, true);
                Tx.Anchored((RectTransform)ch.Go.transform, new Vector2(x0 + (i + a0) * (size + gap), 0f));
                Tx.Size((RectTransform)ch.Go.transform, new Vector2(size, size));

                // Assigning only on change avoids marking the Image dirty every frame; the 0.002
                // threshold on fill below does the same.
                if (ch.Icon.sprite != se.m_icon) ch.Icon.sprite = se.m_icon;
                Tx.Enabled(ch.Icon, se.m_icon != null);

                float ttl = se.m_ttl;
                float left = ttl > 0f ? se.GetRemaningTime() : 0f;
                // An effect without a duration shows a full ring and no time text.
                float fill = ttl > 0f ? Mathf.Clamp01(left / ttl) : 1f;
                if (Mathf.Abs(ch.Ring.fillAmount - fill) > 0.002f) ch.Ring.fillAmount = fill;

                Color rc = VeldeVelPlugin.StatusRingColor.Value;
                if (ch.Ring.color != rc) ch.Ring.color = rc;

                // Minutes once the time left is a minute or more, seconds below that.
                // Whole units, no sub-second noise.
                int n2 = ttl <= 0f ? 0 : left >= 60f ? 1000 + Mathf.CeilToInt(left / 60f) : Mathf.CeilToInt(left);
                // The string is rebuilt only when the encoded value changes, not every frame.
                if (n2 != ch.LastVal)
                {
                    ch.LastVal = n2;
                    ch.LastText = n2 == 0 ? "" : n2 >= 1000 ? (n2 - 1000) + "m" : n2 + "s";
                }

                string s = ch.LastText;
                Tx.Enabled(ch.Time, s.Length > 0);
                if (s.Length > 0)
                {
                    // Number size grows with the chip: 12 at size 28.
                    float numSize = size * 10f / 28f + 2f;
                    // Puts the number at the lower right of the chip.
                    Tx.Anchored(ch.Time.rectTransform, new Vector2(size * 0.29f, -size * 0.32f));
                    ch.Time.SetText(s, numSize, VeldeVelPlugin.Font.Value);
                    ch.Time.Shadow = 1.2f;
                    Color nc = VeldeVelPlugin.NumberColor.Value;
                    if (ch.Time.color != nc) ch.Time.color = nc;
                }
            }

            // Slot 0 is filled after the loop, at the first position x0.
            if (adOn) AdrenalineChip(p, back, ring, x0, size, adCur, ad);

            if (actOn)
            {
                // The action chip takes the slot after the last effect, which is also the last
                // slot counted in count.
                ActionChipUpdate(hud, p, n + a0, back, ring, x0 + (n + a0) * (size + gap),
                    size, actName, actLeft);
            }
            else if (_actLabel != null)
            {
                Tx.Enabled(_actLabel, false);
            }

            // Extra chips from an earlier, larger list are switched off.
            for (int i = count; i < Chips.Count; i++) Tx.Active(Chips[i].Go, false);
        }

        // ---------------------------------------------------------------- tooltips

        // One cached string per effect: while the pointer stays on a chip the text is
        // not rebuilt every frame.
        private static StatusEffect _tipFor;
        /// <summary>
        /// Whole seconds left when the text was built, or -1 for effects without a duration; part
        /// of the cache key.
        /// </summary>
        private static int _tipSecs;
        /// <summary>
        /// Unscaled time after which the cached text is rebuilt even if nothing else changed.
        /// </summary>
        private static float _tipUntil;
        private static string _tipText;

        // Effect list index n lives on Chips[n + offset]: while the adrenaline chip is
        // shown it takes Chips[0].
        private static bool _adrenShown;

        /// <summary>
        /// Tests a screen point against the visible chips and returns the tooltip text and the chip
        /// rect for the first hit; false when the row is hidden or nothing is hit.
        /// </summary>
        public static bool Hit(Vector2 screen, out string text, out Rect r)
        {
            text = null;
            r = default(Rect);
            if (_row == null || !_row.gameObject.activeInHierarchy) { return false; }

            int offset = _adrenShown ? 1 : 0;

            // The adrenaline chip is tested only when the last Apply drew it, which is what makes
            // slot 0 an adrenaline chip rather than an effect.
            if (offset == 1 && Chips.Count > 0 && Chips[0].Go.activeSelf
                && HoverTips.Over((RectTransform)Chips[0].Go.transform, screen, out r))
            {
                Player p = Player.m_localPlayer;
                ItemDrop.ItemData trinket = Trinket(p);
                text = "Adrenaline";

                StatusEffect full = trinket?.m_shared?.m_fullAdrenalineSE;
                if (trinket != null)
                    text += "\n<i><color=#B9B4AC>" + HoverTips.Localize(trinket.m_shared.m_name) + ": when full, " + (full != null ? HoverTips.Localize(full.m_name) : "its effect") + ".</color></i>";

                if (full != null)
                {
                    string s = "";
                    // A throwing tooltip builder leaves s empty, and its section is dropped.
                    try { s = HoverTips.Localize(full.GetTooltipString() ?? "").Trim(); } catch { }
                    if (s.Length > 0) text += "\n\n" + s;
                    if (full.m_ttl > 0f) text += "\nLasts: <color=orange>" + HoverTips.Clock(full.m_ttl) + "</color>";
                }

                if (p != null)
                    text += "\nCurrent: <color=orange>" + Mathf.FloorToInt(p.GetAdrenaline()) + " / " + Mathf.RoundToInt(p.GetMaxAdrenaline()) + "</color>";
                return true;
            }

            // Stops at whichever ends first, the effects or the pool; slots past the effects are
            // not tested here.
            for (int i = 0; i < Effects.Count && (i + offset) < Chips.Count; i++)
            {
                Chip ch = Chips[i + offset];
                if (!ch.Go.activeSelf) { continue; }
                if (!HoverTips.Over((RectTransform)ch.Go.transform, screen, out r)) { continue; }

                StatusEffect se = Effects[i];
                // A null effect ends the search with no tooltip instead of going on to later
                // chips.
                if (se == null) { return false; }

                int secs = se.m_ttl > 0f ? Mathf.Max(0, Mathf.CeilToInt(se.GetRemaningTime())) : -1;
                // Cached text is reused only for the same effect, the same whole second and within
                // 0.2 s, so a countdown stays current while hovering.
                if (_tipText != null && se == _tipFor && secs == _tipSecs && Time.unscaledTime < _tipUntil)
                {
                    text = _tipText;
                    return true;
                }

                text = HoverTips.Localize(se.m_name);
                string desc = "";
                try { desc = HoverTips.Localize(se.GetTooltipString() ?? "").Trim(); } catch { }
                if (desc.Length > 0) text += "\n" + desc;
                if (se.m_ttl > 0f) text += "\nTime left: <color=orange>" + HoverTips.Clock(se.GetRemaningTime()) + "</color>";

                _tipFor = se; _tipSecs = secs; _tipText = text;
                // Unscaled time keeps the 0.2 s window independent of game speed.
                _tipUntil = Time.unscaledTime + 0.2f;
                return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- adrenaline

        private static ItemDrop.ItemData Trinket(Player p)
        {
            // Returns the first equipped item whose type name is "Trinket", or null if there is no
            // player or none is equipped.
            if (p == null) return null;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (it == null || !it.m_equipped || it.m_shared == null) continue;
                if (Equipment.TypeName(it.m_shared.m_itemType) == "Trinket") return it;
            }
            return null;
        }

        // Health-Food treatment: the trinket's own icon, the charge as a ring around it,
        // and the amount along the bottom edge in the number font.
        private static int _adrenLast = int.MinValue;

        private static void AdrenalineChip(Player p, Sprite back, Sprite ring, float x, float size,
            float ad, float max)
        {
            // Set again here so Hit treats slot 0 as adrenaline on the frame it is drawn.
            _adrenShown = true;
            Chip ch = GetChip(0, back, ring);

            Tx.Active(ch.Go, true);
            Tx.Anchored((RectTransform)ch.Go.transform, new Vector2(x, 0f));
            Tx.Size((RectTransform)ch.Go.transform, new Vector2(size, size));

            // The icon comes from the equipped item's GetIcon().
            ItemDrop.ItemData trinket = Trinket(p);
            Sprite icon = trinket != null ? trinket.GetIcon() : null;
            if (ch.Icon.sprite != icon) ch.Icon.sprite = icon;
            Tx.Enabled(ch.Icon, icon != null);

            // A max of 0 or less gives an empty ring instead of a division by zero.
            float fill = max > 0f ? Mathf.Clamp01(ad / max) : 0f;
            if (Mathf.Abs(ch.Ring.fillAmount - fill) > 0.002f) ch.Ring.fillAmount = fill;
            Color ac = VeldeVelPlugin.AdrenalineColor.Value;
            if (ch.Ring.color != ac) ch.Ring.color = ac;

            // The charge is shown as a floored whole number, and the text is rebuilt only when
            // that number changes.
            int n = Mathf.FloorToInt(ad);
            if (n != _adrenLast)
            {
                _adrenLast = n;
                ch.LastText = n.ToString();
                // Clears the effect cache key so that, if this slot next shows an effect, its time
                // text is rebuilt instead of keeping the charge.
                ch.LastVal = int.MinValue;
            }

            Tx.Enabled(ch.Time, true);
            float numSize = size * 10f / 28f + 2f;
            Tx.Anchored(ch.Time.rectTransform, new Vector2(size * 0.29f, -size * 0.32f));
            ch.Time.SetText(ch.LastText, numSize, VeldeVelPlugin.Font.Value);
            ch.Time.Shadow = 1.2f;
            Color nc = VeldeVelPlugin.NumberColor.Value;
            if (ch.Time.color != nc) ch.Time.color = nc;
        }

        // ---------------------------------------------------------------- action chip

        // While the player is busy with an action, the action's item icon sits in a chip
        // with the progress as the ring, and the action's name sits beneath the row.
        private static DigitText _actLabel;
        private static FieldInfo _actQueue, _actItem, _actBar;

        private static void ActionChipUpdate(Hud hud, Player p, int i, Sprite back, Sprite ring,
            float x, float size, string name, float progress)
        {
            Chip ch = GetChip(i, back, ring);
            Tx.Active(ch.Go, true);
            Tx.Anchored((RectTransform)ch.Go.transform, new Vector2(x, 0f));
            Tx.Size((RectTransform)ch.Go.transform, new Vector2(size, size));

            Sprite icon = null;
            try
            {
                // Fields are looked up once; after a failed lookup _actQueue stays null and is
                // looked up again on the next call.
                if (_actQueue == null) _actQueue = AccessTools.Field(typeof(Player), "m_actionQueue");
                System.Collections.IList queue = _actQueue?.GetValue(p) as System.Collections.IList;
                if (queue != null && queue.Count > 0 && queue[0] != null)
                {
                    // The item field is taken from the type of the first queued entry and reused
                    // for later entries.
                    if (_actItem == null) _actItem = AccessTools.Field(queue[0].GetType(), "m_item");
                    ItemDrop.ItemData it = _actItem?.GetValue(queue[0]) as ItemDrop.ItemData;
                    if (it != null) icon = it.GetIcon();
                }
            }
            catch { }

            if (ch.Icon.sprite != icon) ch.Icon.sprite = icon;
            Tx.Enabled(ch.Icon, icon != null);

            float fill = Mathf.Clamp01(progress);
            if (Mathf.Abs(ch.Ring.fillAmount - fill) > 0.002f) ch.Ring.fillAmount = fill;
            Color rc = VeldeVelPlugin.StatusRingColor.Value;
            if (ch.Ring.color != rc) ch.Ring.color = rc;
            // The action chip shows no number; the ring alone shows progress.
            Tx.Enabled(ch.Time, false);

            // Name beneath the row, centred on the chip (chips are centred on the row).
            if (_actLabel == null)
            {
                // The label is created once under the row, so hiding the row hides it too.
                _actLabel = DigitText.Create("ActionLabel", _row);
                _actLabel.rectTransform.anchorMin = _actLabel.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            }
            Tx.Enabled(_actLabel, true);
            // Localising is done only when the raw name changes; the result is kept in _actShown.
            if (name != _actRaw)
            {
                _actRaw = name;
                _actShown = HoverTips.Localize(name).Replace("  ", " ");
            }
            float ls = size * 11f / 28f;
            _actLabel.SetText(_actShown, ls, VeldeVelPlugin.Font.Value);
            _actLabel.Shadow = 1.2f;
            Color lc = VeldeVelPlugin.NumberColor.Value;
            if (_actLabel.color != lc) _actLabel.color = lc;
            // The label sits under the action chip: at size 28, ls = 11 and y = -14 - 8.25 =
            // -22.25.
            Tx.Anchored(_actLabel.rectTransform, new Vector2(x, -size * 0.5f - ls * 0.75f));

            // The game's own action bar is hidden while the chip shows the action.
            if (_actBar == null) _actBar = AccessTools.Field(typeof(Hud), "m_actionBarRoot");
            object bar = _actBar?.GetValue(hud);
            GameObject go = bar as GameObject ?? (bar as Component)?.gameObject;
            // This runs on every update while the action chip is shown.
            if (go != null) Tx.Active(go, false);
        }

        private static string _actRaw, _actShown;

        // Chips are pooled per slot; the back and ring sprites are set again only when
        // they change.
        private static Chip GetChip(int i, Sprite back, Sprite ring)
        {
            // Fills every missing slot up to i, so a request for slot 3 on an empty pool creates
            // chips 0 to 3.
            while (Chips.Count <= i)
            {
                Chip ch = new Chip();
                ch.Go = new GameObject("Chip", typeof(RectTransform));
                ch.Go.transform.SetParent(_row, false);
                RectTransform rt = (RectTransform)ch.Go.transform;
                rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);

                // Disc and ring are 32/28 of the chip, so they extend past its edges; the icon is
                // 19/28, inside the ring.
                ch.Back = Part(ch.Go.transform, "Disc", 32f / 28f);
                ch.Ring = Part(ch.Go.transform, "Timer", 32f / 28f);
                ch.Ring.type = Image.Type.Filled;
                ch.Ring.fillMethod = Image.FillMethod.Radial360;
                // The ring fills clockwise from the top, so fillAmount 0.25 covers the first
                // quarter from twelve o'clock.
                ch.Ring.fillOrigin = (int)Image.Origin360.Top;
                ch.Ring.fillClockwise = true;
                ch.Icon = Part(ch.Go.transform, "Icon", 19f / 28f);
                ch.Icon.preserveAspect = true;

                ch.Time = DigitText.Create("Time", ch.Go.transform);
                ch.Time.rectTransform.anchorMin = ch.Time.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);

                Chips.Add(ch);
            }
            Chip c = Chips[i];
            if (c.Back.sprite != back) c.Back.sprite = back;
            if (c.Ring.sprite != ring) c.Ring.sprite = ring;
            return c;
        }

        private static Image Part(Transform parent, string name, float share)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            // Insets the anchors equally on each side so the image takes the given share of the
            // parent. For example, share 32/28 gives m = -0.071, which stretches the image 2 units
            // past each side of a 28-unit chip; share 19/28 gives m = 0.161.
            float m = (1f - share) * 0.5f;
            rt.anchorMin = new Vector2(m, m);
            rt.anchorMax = new Vector2(1f - m, 1f - m);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image im = go.AddComponent<Image>();
            // The chips do not catch pointer events; tooltips come from Hit's rect tests instead.
            im.raycastTarget = false;
            return im;
        }
    }
}
