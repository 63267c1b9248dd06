using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel {
  // Eight rivets around the map, countersunk into an invisible rim - nothing is drawn but their faces.
  internal class MapRivets : MaskableGraphic {
    protected override void Awake() {
      base.Awake();
      raycastTarget = false;   // drawing only, nobody clicks it
    }
    protected override void OnRectTransformDimensionsChange() { base.OnRectTransformDimensionsChange(); SetVerticesDirty(); }

    protected override void OnPopulateMesh(VertexHelper vh) {
      vh.Clear();
      if (VeldeVelPlugin.Style.Value == FrameStyle.Plain) return;
      Rect r = rectTransform.rect;
      // Even 45 degree spacing - the SAME eight angles the skinned studs (MapStuds.cs) sit at. Where the
      // skinned set draws, this set stays hidden - see MapStuds.
      float radius = Mathf.Min(r.width, r.height) * 0.4884f;
      float rivet = Mathf.Max(1.6f, radius * 0.02f);
      StylePreset pr = StylePreset.Get(VeldeVelPlugin.Style.Value);
      Color cs = VeldeVelPlugin.MapRimColor.Value;
      Color cp = pr.Inner.a > 0f ? pr.Inner : RingDecor.Shade(cs, 0.35f);
      for (int i = 0; i < 8; i++) {
        float a = i * Mathf.PI * 0.25f + Mathf.PI * 0.5f;   // first one at top centre
        RingDecor.AddRivet(vh, r.center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, rivet, cs, cp, pr.Aged);
      }
    }
  }
}
