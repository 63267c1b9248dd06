using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel {
  // Seats the map's outer ring on the target's rim and keeps it there.
  //
  // A child of the map root, relaid every frame. Visibility follows the target's own state and the
  // minimap-home gate.
  internal class RimFollower : MonoBehaviour {
    public RectTransform Target;
    private Graphic[] _parts;

    private void LateUpdate() {
      if (Target == null) { Destroy(gameObject); return; }
      if (_parts == null) _parts = GetComponents<Graphic>();
      bool show = Target.gameObject.activeInHierarchy && !Bisect.MinimapHome;
      for (int i = 0; i < _parts.Length; i++) if (_parts[i] != null) Tx.Enabled(_parts[i], show);
      for (int i = 0; i < transform.childCount; i++) Tx.Active(transform.GetChild(i).gameObject, show);
      if (!show) return;
      RectTransform t = (RectTransform)transform;
      // The target's rim radius: half of its smaller side.
      float radius = Mathf.Min(Target.rect.width, Target.rect.height) * 0.5f;
      // The target's scale relative to our parent's, so the radius is laid in our parent's points.
      Transform p = t.parent;
      float parentScale = p != null && p.lossyScale.x > 1e-5f ? Target.lossyScale.x / p.lossyScale.x : 1f;
      float d = 2f * (radius * parentScale - 1f) / 0.9537366f;
      Tx.Size(t, new Vector2(d, d));
      Tx.Pos(t, Target.TransformPoint(Target.rect.center));
      Tx.Last(t);
    }
  }
}
