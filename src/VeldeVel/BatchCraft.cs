using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>Bulk crafting through the game's own multi-craft amount. Small plus and minus
    /// steppers sit beside the craft button and set how many of the selected recipe the game
    /// crafts. Holding <b>shift</b> steps by ten. The count goes back to 1 whenever the selected
    /// recipe changes.</summary>
    internal static class BatchCraft
    {
        /// <summary>
        /// Original width and position of the craft button, captured once per button instance; -1
        /// means not captured yet.
        /// </summary>
        private static RectTransform _root, _plus, _minus, _box;
        private static Component _plusT, _minusT;
        private static RectTransform _craftRt;
        private static float _origW = -1f;
        private static Vector2 _origPos;
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// One-slot array reused for GameText.Place, so no array is allocated each frame.
        /// </summary>
        private static readonly Component[] One = new Component[1];
        private static object _lastRecipe;
        /// <summary>
        /// Chosen batch size, kept between 1 and 99 by the stepper input.
        /// </summary>
        private static int _count = 1;
        /// <summary>
        /// The game's own amount, read on the first frame; -1 means not read yet.
        /// </summary>
        private static int _defaultAmount = -1;

        // Cache for last time.
        private static FieldInfo _fBtn, _fAmount, _fTouch, _fSel;
        private static MethodInfo _inCraft;

        // Pre-compiled field-ref for the amount and touch fields so the per-frame Tick doesn't run
        // reflection SetValue under a live accessor. Probed once on first Tick.
        private static AccessTools.FieldRef<InventoryGui, int> _amountRef;
        private static AccessTools.FieldRef<InventoryGui, bool> _touchRef;
        private static bool _refsLooked;

        /// <summary>
        /// Writes through the field ref when one was built, and falls back to reflection otherwise.
        /// </summary>
        private static void SetAmount(InventoryGui gui, int n)
        {
            var r = _amountRef;
            if (r != null)
            {
                ref var cur = ref r(gui);
                // Written only when the value differs, so an unchanged frame leaves the field
                // untouched.
                if (cur != n) cur = n;
            }
            else
                _fAmount.SetValue(gui, n);
        }
        private static void SetTouch(InventoryGui gui, bool on)
        {
            var r = _touchRef;
            if (r != null)
            {
                ref var cur = ref r(gui);
                if (cur != on) cur = on;
            }
            else
                _fTouch.SetValue(gui, on);
        }

        /// <summary>
        /// Lays out and drives the steppers. Does nothing while the craft button or the amount or
        /// touch field cannot be found.
        /// </summary>
        internal static void Tick(InventoryGui gui)
        {
            if (_fBtn == null)
            {
                _fBtn = AccessTools.Field(typeof(InventoryGui), "m_craftButton");
                _fAmount = AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount");
                _fTouch = AccessTools.Field(typeof(InventoryGui), "m_touchMultiCrafting");
                _fSel = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
                _inCraft = AccessTools.Method(typeof(InventoryGui), "InCraftTab");
            }
            var craft = _fBtn?.GetValue(gui) as Button;
            if (craft == null || _fAmount == null || _fTouch == null) return;

            // Pre-compile field refs (replaces per-frame reflection SetValue with direct field set
            // once we have enough reflection access to probe field types).
            if (!_refsLooked)
            {
                // Set before probing, so a failed probe is not retried on later frames.
                _refsLooked = true;
                // The ref is built only when the field really is an int; otherwise it stays null
                // and SetAmount uses reflection.
                try { if (_fAmount.FieldType == typeof(int)) _amountRef = AccessTools.FieldRefAccess<InventoryGui, int>(_fAmount); }
                catch { _amountRef = null; }
                try { if (_fTouch.FieldType == typeof(bool)) _touchRef = AccessTools.FieldRefAccess<InventoryGui, bool>(_fTouch); }
                catch { _touchRef = null; }
            }
            var craftRt = (RectTransform)craft.transform;
            bool on = VeldeVelPlugin.BatchCrafting.Value;
            bool here = true;
            // When InCraftTab is not found, or it throws, this counts as the craft tab.
            try { here = _inCraft == null || (bool)_inCraft.Invoke(gui, null); } catch { }
            bool show = on && here && craft.gameObject.activeInHierarchy;

            // The game's own default amount is read once; any frame the selected recipe has
            // changed, the count goes back to 1 before anything is drawn.
            if (_defaultAmount < 0) _defaultAmount = Convert.ToInt32(_fAmount.GetValue(gui));
            var sel = _fSel?.GetValue(gui);
            // The Recipe property is looked up again only when the selection's type changes.
            if (sel != null && sel.GetType() != _recipeFor) { _recipeFor = sel.GetType(); _recipeProp = AccessTools.Property(_recipeFor, "Recipe"); }
            object recipe = sel != null ? _recipeProp?.GetValue(sel, null) : null;
            // Compared by reference; losing the selection also counts as a change and resets the
            // count.
            if (recipe != _lastRecipe) { _lastRecipe = recipe; _count = 1; }

            {
                // Width and position are taken once per button, so shrinking is always measured
                // from the original and never compounds.
                if (!ReferenceEquals(_craftRt, craftRt)) { _craftRt = craftRt; _origW = craftRt.rect.width; _origPos = craftRt.anchoredPosition; }
            }
            float ch0 = craftRt.rect.height;
            // Steppers are 46% of the button height wide. For example, height 40 gives 18.4, so
            // addW is 18.4 + 2 * 6 = 30.4.
            float bw0 = ch0 * 0.46f;
            float gap = 6f;

            // Give the steppers their own piece of the row rather than drawing over anything,
            // and give it back when you are done so normal crafting is exactly as it was.
            float addW = show ? bw0 + gap * 2f : 0f;
            float w = _origW - addW;
            // The half-unit tolerance stops the size being reapplied on every frame.
            if (Mathf.Abs(craftRt.rect.width - w) > 0.5f)
            {
                craftRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);
                // Shifts by addW * pivot.x so the left edge stays put. With pivot 0.5 and
                // addW 30.4 it moves 15.2 left, and the right edge pulls in by 30.4.
                craftRt.anchoredPosition = new Vector2(_origPos.x - addW * craftRt.pivot.x, _origPos.y);
            }

            if (!show) {
                // When the control does not apply - whether by the toggle or because this tab does
                // not craft - it is hidden and the row is given back whole.
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                if (_fTimer == null) _fTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
                // While the toggle is on and the game's craft timer is not negative, a count above
                // 1 is kept rather than dropped back to the default.
                bool keep = on && _count > 1 && _fTimer != null && _fTimer.GetValue(gui) is float ft && ft >= 0;
                SetAmount(gui, keep ? _count : _defaultAmount);
                // The multi-craft flag follows whether a count above 1 is kept.
                SetTouch(gui, keep);
                return;
            }

            // Rebuilt whenever the craft button's parent changes; clearing _stoned makes the look
            // be copied again.
            if (_root == null || _root.parent != craftRt.parent) { Make(craftRt.parent); _stoned = false; }

            // Follow the craft button's own look, copied once per rebuild.
            if (!_stoned)
            {
                var src = craft.targetGraphic as Image ?? craft.GetComponent<Image>();
                // With no sprite yet, the copy is tried again on the next frame.
                if (src != null && src.sprite != null)
                {
                    _stoned = true;
                    foreach (var s in new[] { _plus, _minus })
                    {
                        var im = s.GetComponent<Image>();
                        im.sprite = src.sprite; im.type = src.type; im.material = src.material;
                        // A doubled multiplier draws the sliced borders at half the craft button's
                        // size, to suit the smaller squares.
                        im.color = src.color; im.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier * 2;
                    }
                }
            }

            // Relaid every time it is displayed, from the craft button at its new width, so it
            // draws in the freed piece of the row rather than over the top of the button.
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            var wc = Corners;
            craftRt.GetWorldCorners(wc);
            // Right edge of the craft button at its vertical middle, in the parent's space, then
            // one gap further right.
            var loc = (Vector2)craftRt.parent.InverseTransformPoint(new Vector3(wc[2].x, (wc[0].y + wc[1].y) * 0.5f, wc[0].z)) + new Vector2(gap, 0);
            _root.localPosition = new Vector3(loc.x, loc.y, 0);

            float bw = bw0, ch = ch0;
            // Plus sits a quarter of the button height above the middle and minus a quarter below.
            // For example, height 40 gives 18.4 by 16.4 squares centred at +10 and -10.
            Tx.Size(_plus, new Vector2(bw, bw - 2)); Tx.Anchored(_plus, new Vector2(bw * 0.5f, ch * 0.25f));
            Tx.Size(_minus, new Vector2(bw, bw - 2)); Tx.Anchored(_minus, new Vector2(bw * 0.5f, -ch * 0.25f));

            // The count is not drawn here. The game already keeps that total in its own amount
            // box next to the craft button, so this control's own box stays hidden.
            if (_box.gameObject.activeSelf) _box.gameObject.SetActive(false);
            One[0] = _plusT; GameText.Place(One, Vector2.zero, "+", bw, bw * 0.8f, new Color(1f, 0.85f, 0.55f));
            One[0] = _minusT; GameText.Place(One, Vector2.zero, "-", bw, bw * 0.8f, new Color(1f, 0.85f, 0.55f));
            // Cleared so the shared array does not keep a reference to the text component.
            One[0] = null;

            // Clicks and scrolling are taken only when the pointer is not under a popup.
            if (HoverTips.Pointer(out var ip) && !HoverTips.UnderPopup(ip))
            {
                int step = Bisect.KeyHeld(KeyCode.LeftShift) || Bisect.KeyHeld(KeyCode.RightShift) ? 10 : 1;
                if (HoverTips.LeftClick())
                {
                    if (HoverTips.Over(_plus, ip, out _)) _count += step;
                    else if (HoverTips.Over(_minus, ip, out _)) _count -= step;
                }
                if (HoverTips.Over(_plus, ip, out _) || HoverTips.Over(_minus, ip, out _))
                {
                    float sc = HoverTips.Scroll();
                    // Tiny scroll values are ignored.
                    if (sc > 0.001f) _count += step; else if (sc < -0.001f) _count -= step;
                }
                // For example, 95 plus a shifted step of 10 becomes 99, and 1 minus 10 becomes 1.
                _count = Mathf.Clamp(_count, 1, 99);
            }

            // Drive the game's own box. Above 1 it crafts that many; at 1 the game's default
            // amount is put back.
            SetAmount(gui, _count > 1 ? _count : _defaultAmount);
            // The game's multi-craft flag is on only while more than one is chosen.
            SetTouch(gui, _count > 1);
        }

        private static void Make(Transform parent)
        {
            // Any earlier root is destroyed along with its stepper children before new ones are
            // made.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            var ro = new GameObject("RH_BatchCraft", typeof(RectTransform));
            ro.transform.SetParent(parent, false);
            _root = (RectTransform)ro.transform;
            _root.anchorMin = _root.anchorMax = (parent as RectTransform)?.pivot ?? new Vector2(0.5f, 0.5f);
            // Left-middle pivot, so the localPosition set in Tick is where the steppers begin.
            _root.pivot = new Vector2(0, 0.5f);
            _root.sizeDelta = Vector2.zero;
            _plus = Square("Plus", out _plusT);
            _minus = Square("Minus", out _minusT);
            // Made like the steppers, but Tick always keeps it hidden.
            _box = Square("Count", out _);
        }
        private static RectTransform Square(string name, out Component text)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_root, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f);
            var img = go.AddComponent<Image>();
            // Placeholder look until the craft button's sprite is copied over it.
            img.sprite = BackpackExtras.TipSprite(); img.type = Image.Type.Sliced; img.pixelsPerUnitMultiplier = 1.6f;
            img.color = Color.white; img.raycastTarget = true;
            text = GameText.Create(go.transform, "", 20, Color.white, true);
            if (text != null)
            {
                // Moved into the middle of the button and centred.
                var t = (RectTransform)text.transform;
                t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f); t.pivot = new Vector2(0.5f, 0.5f);
                var ap = AccessTools.Property(text.GetType(), "alignment");
                // Alignment is set by name through reflection, so any text type with a Center enum
                // value works; a failure leaves the default.
                if (ap != null && ap.PropertyType.IsEnum) { try { ap.SetValue(text, Enum.Parse(ap.PropertyType, "Center"), null); } catch { } }
            }
            return rt;
        }

        private static bool _stoned;
        private static PropertyInfo _recipeProp;   // cached per selected-recipe type
        private static System.Type _recipeFor;
        private static FieldInfo _fTimer;
    }
}
