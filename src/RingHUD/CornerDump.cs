using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD {
  // Diagnostic: logs every live graphic the HUD has in the bottom-left corner of the screen, once,
  // about four seconds after the first tick. Log-only, nothing draws or edits.
  internal static class CornerDump {
    private static float _at = -1f;
    private static bool _done;

    public static void Tick(Hud hud) {
      if (_done || hud == null) return;
      if (_at < 0f) { _at = Time.unscaledTime + 4f; return; }
      if (Time.unscaledTime < _at) return;
      _done = true;
      try {
        float ui = Screen.height / 1080f;   // screen pixels per HUD unit
        RingHUDPlugin.Log.LogInfo("VeldeVel corner === live HUD graphics in the bottom-left corner ===");
        foreach (Graphic g in hud.GetComponentsInChildren<Graphic>(false)) {
          if (g == null || !g.gameObject.activeInHierarchy) continue;
          Vector3 p = g.transform.position;
          float ex = p.x / ui, ly = p.y / ui;
          if (ex > 480f || ly > 280f) continue;   // only the corner: 480 x 280 HUD units
          RingHUDPlugin.Log.LogInfo("VeldeVel corner " + Path(g.transform)
              + "  " + g.GetType().Name + " at=(" + ex.ToString("0") + "," + ly.ToString("0") + ")");
        }
        RingHUDPlugin.Log.LogInfo("VeldeVel corner === end ===");
      } catch (System.Exception ex2) {
        RingHUDPlugin.Log.LogWarning("VeldeVel corner dump failed: " + ex2.Message);
      }
    }

    private static string Path(Transform t) {
      StringBuilder b = new StringBuilder(t.name);
      for (Transform p = t.parent; p != null; p = p.parent) b.Insert(0, p.name + "/");
      return b.ToString();
    }
  }
}
