using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD {
  // Repositions the stock status-effect icon strip: its live icons are laid in a row from the right
  // edge of the screen, a configurable distance below the top.
  internal static class StatusLayout {
    private static string _name;   // the Hud field name last resolved - taken from the config
    private static FieldInfo _field;   // null when the named field was not found
    private static Canvas _canvas;   // the root canvas, looked up once

    public static void Apply(Hud hud) {
      if (!RingHUDPlugin.MoveStatus.Value || Bisect.FoodOff) return;
      string root = RingHUDPlugin.StatusRootField.Value;
      if (root != _name) {
        _name = root;
        _field = AccessTools.Field(typeof(Hud), root);
        if (_field == null) RingHUDPlugin.Log.LogWarning("Status effect list field not found on Hud: " + root);
      }
      // Not every Hud build ships the list
      if (_field == null || !(_field.GetValue(hud) is RectTransform list)) return;
      float spacing = RingHUDPlugin.StatusSpacing.Value;
      float margin = RingHUDPlugin.Edge(RingHUDPlugin.StatusMargin);
      float unit = Screen.height / 1080f;                 // screen pixels per HUD unit
      float width = Screen.width / unit;                  // HUD units across the screen
      float top = RingHUDPlugin.StatusTop.Value;
      if (top < 0f) top = margin + spacing * 0.5f;        // row clear of the ring
      float y = 1080f - top;                              // HUD units measured up from the bottom edge
      if (_canvas == null) { Canvas cc = list.GetComponentInParent<Canvas>(); _canvas = cc != null ? cc.rootCanvas : null; }
      Canvas root2 = _canvas;
      if (root2 == null) return;
      // An overlay canvas takes screen points as positions; any other maps the point through its camera.
      int placed = 0;
      for (int i = 0; i < list.childCount; i++) {
        Transform child = list.GetChild(i);
        if (!child.gameObject.activeSelf || !(child is RectTransform icon)) continue;
        Vector2 screenPoint = new Vector2((width - margin - spacing * (placed + 0.5f)) * unit, y * unit);
        if (root2.renderMode == RenderMode.ScreenSpaceOverlay)
          Tx.Pos(icon, new Vector3(screenPoint.x, screenPoint.y, icon.position.z));
        else if (RectTransformUtility.ScreenPointToWorldPointInRectangle(list, screenPoint, root2.worldCamera, out Vector3 world))
          Tx.Pos(icon, world);
        placed++;
      }
    }
  }
}
