using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    internal static class StatusLayout
    {
        private static string _name;
        private static FieldInfo _field;
        private static Canvas _canvas;

        public static void Apply(Hud hud)
        {
            if (!VeldeVelPlugin.MoveStatus.Value || Bisect.FoodOff) { return; }

            string name = VeldeVelPlugin.StatusRootField.Value;
            // The field is resolved again only when the configured name changes, so a missing
            // field logs once for each name.
            if (name != _name)
            {
                _name = name;
                _field = AccessTools.Field(typeof(Hud), name);
                if (_field == null)
                    VeldeVelPlugin.Log.LogWarning("Status effect list field not found on Hud: " + name);
            }
            if (_field == null) { return; }
            if (!(_field.GetValue(hud) is RectTransform root)) { return; }

            // Icon pitch and margins, in the 1080p design units the vanilla hud
            // was authored in.
            float step = VeldeVelPlugin.StatusSpacing.Value;
            float margin = VeldeVelPlugin.Edge(VeldeVelPlugin.StatusMargin);

            // The list keeps its own width; only where the icons land is set here.
            float main = Screen.height / 1080f;
            // This is the screen width in 1080-high units. At 2560 x 1440, main is 1.333 and devW
            // is 1920.
            float devW = Screen.width / main;

            // Top of the first icon, from the top edge. Negative means the default:
            // half an icon inside the margin.
            float top = VeldeVelPlugin.StatusTop.Value;
            if (top < 0f) top = margin + step * 0.5f;

            // Screen y counts up from the bottom, so the distance from the top is flipped.
            float iconY = 1080f - top;

            // The icons live on the game's own Canvas. Place them by screen position,
            // converted with the canvas' own camera.
            if (_canvas == null)
            {
                Canvas c = root.GetComponentInParent<Canvas>();
                _canvas = c != null ? c.rootCanvas : null;
            }
            Canvas cv = _canvas;
            if (cv == null) { return; }

            int i = 0;
            int n = root.childCount;
            for (int c = 0; c < n; c++)
            {
                Transform child = root.GetChild(c);
                // Inactive children take no slot, so the visible icons pack together without
                // holes.
                if (!child.gameObject.activeSelf) continue;
                if (!(child is RectTransform rt)) continue;

                // Icons run right to left from the right margin. At devW 1920 with margin 20 and
                // step 32, the first icon sits at x = 1884, which is then scaled to pixels.
                Vector2 sp = new Vector2(devW - margin - step * (i + 0.5f), iconY) * main;

                // On an overlay canvas the screen point is already the world position.
                if (cv.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    Tx.Pos(rt, new Vector3(sp.x, sp.y, rt.position.z));
                }
                else if (RectTransformUtility.ScreenPointToWorldPointInRectangle(root, sp, cv.worldCamera, out Vector3 w))
                {
                    Tx.Pos(rt, w);
                }
                // The slot is used even when the conversion fails, and that icon stays where it
                // was.
                i++;
            }
        }
    }

    // Measurement only: logs the graphics that sit in the bottom-left corner of the
    // HUD, with their ancestor path, type and position. One dump per session, a few
    // seconds after the HUD is first seen.
    internal static class CornerDump
    {
        private static bool _done;
        private static float _at = -1f;

        public static void Tick(Hud hud)
        {
            if (_done || hud == null) { return; }
            // The first call only arms the timer, and the dump runs 4 s later.
            if (_at < 0f)
            {
                _at = Time.unscaledTime + 4f;
                return;
            }
            if (Time.unscaledTime < _at) { return; }

            // This is set before the dump, so a failure is not retried.
            _done = true;
            try
            {
                float scale = Screen.height / 1080f;
                VeldeVelPlugin.Log.LogInfo("VeldeVel corner === live HUD graphics in the bottom-left corner ===");
                foreach (Graphic gr in hud.GetComponentsInChildren<Graphic>(false))
                {
                    if (gr == null || !gr.gameObject.activeInHierarchy) continue;
                    Vector3 pos = gr.transform.position;
                    // Positions are divided by the same height scale, so the 480 x 280 box is in
                    // 1080-high units.
                    float x = pos.x / scale;
                    float y = pos.y / scale;
                    if (x > 480f || y > 280f) continue;
                    VeldeVelPlugin.Log.LogInfo("VeldeVel corner " + Path(gr.transform) + "  " + gr.GetType().Name
                        + " at=(" + x.ToString("0") + "," + y.ToString("0") + ")");
                }
                VeldeVelPlugin.Log.LogInfo("VeldeVel corner === end ===");
            }
            catch (System.Exception e)
            {
                Quiet.Warn("VeldeVel corner dump failed: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the path from the root down, with names joined by "/".
        /// </summary>
        private static string Path(Transform t)
        {
            StringBuilder sb = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent)
                sb.Insert(0, p.name + "/");
            return sb.ToString();
        }
    }
}
