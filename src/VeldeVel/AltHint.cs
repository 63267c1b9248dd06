/*
 * Draws a key label just left of a row, shown only while the potion belt is on and a layout has
 * stamped the row within the last two frames. Other code fills RowLeft, RowY, Parent and Canvas
 * and sets LaidAt to the current frame. Tick, run each frame, builds the label once per parent,
 * refreshes its text, size, font and color from the settings, and then places it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    internal static class AltHint
    {
        internal static float RowLeft;
        internal static float RowY;
        internal static Transform Parent;
        internal static Canvas Canvas;
        private static DigitText _t;
        /// <summary>
        /// Starts well in the past so the frame check in Tick hides the label until some layout
        /// first stamps a frame.
        /// </summary>
        internal static int LaidAt = -10;

        internal static void Tick()
        {
            if (!PotionBelt.On || Parent == null || Time.frameCount - LaidAt > 2 || Canvas == null)
            {
                if (_t != null && _t.gameObject.activeSelf) _t.gameObject.SetActive(false);
                return;
            }
            // A new Parent means the old label belongs to a stale row, so it is destroyed and
            // rebuilt under the new one.
            if (_t == null || _t.transform.parent != Parent)
            {
                if (_t != null) Object.Destroy(_t.gameObject);
                _t = DigitText.Create("RH_AltHint", Parent);
                _t.rectTransform.anchorMin = _t.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                _t.raycastTarget = false;
            }
            if (!_t.gameObject.activeSelf) _t.gameObject.SetActive(true);
            _t.SetText(VeldeVelPlugin.KeyLabel(VeldeVelPlugin.SwitchKey.Value),
                       VeldeVelPlugin.HotbarNumberSize.Value, VeldeVelPlugin.Font.Value);
            _t.Shadow = 1.5f;
            Color c = VeldeVelPlugin.CircleKeyColor.Value;
            if (_t.color != c) _t.color = c;

            float scale = Canvas.scaleFactor > 0f ? Canvas.scaleFactor : 1f;
            float w = _t.TextWidth * _t.rectTransform.lossyScale.x;
            // Centre sits half the label's width plus 6 scaled units left of RowLeft; with scale 2
            // and w 40 that is RowLeft - 32, leaving a 12-unit gap to the row.
            Vector2 pos = new Vector2(RowLeft - 6f * scale - w * 0.5f, RowY);
            if (Canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                Tx.Pos(_t.rectTransform, new Vector3(pos.x, pos.y, Parent.position.z));
            else if (RectTransformUtility.ScreenPointToWorldPointInRectangle((RectTransform)Parent, pos,
                     Canvas.worldCamera, out var wp))
                Tx.Pos(_t.rectTransform, wp);
            Tx.Last(_t.transform);
        }
    }
}
