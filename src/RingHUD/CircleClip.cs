/*
 * Replaces a RawImage's quad with a disc inscribed in the smaller side of its rect, built as a
 * triangle fan around the centre, with each vertex's UV mapped from its position through the
 * image's uvRect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel {
  // Turns a square RawImage into a disc. The quad is replaced by a triangle fan, so no Mask and no
  // second stencil is needed.
  internal class CircleClip : BaseMeshEffect {
    private const int Segments = 72;

    public override void ModifyMesh(VertexHelper vh) {
      if (!IsActive() || vh.currentVertCount < 4) return;
      RawImage raw = graphic as RawImage;
      if (raw == null) return;
      Texture tex = raw.mainTexture;
      Rect r = raw.GetPixelAdjustedRect();
      Rect uv = raw.uvRect;
      float sx = tex != null ? tex.width * tex.texelSize.x : 1f;
      float sy = tex != null ? tex.height * tex.texelSize.y : 1f;
      // Checked before Clear, so a near-zero rect keeps its original quad and Uv never divides by
      // a tiny width or height.
      if (r.width <= 0.001f || r.height <= 0.001f) return;
      Color32 c = (Color32)raw.color;
      Vector2 center = r.center;
      float radius = Mathf.Min(r.width, r.height) * 0.5f;
      vh.Clear();
      vh.AddVert(center, c, Uv(center, r, uv, sx, sy));
      // Runs to Segments inclusive, so the last rim vertex repeats the first and closes the fan.
      for (int i = 0; i <= Segments; i++) {
        float a = i * Mathf.PI * 2f / Segments;
        Vector2 p = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
        vh.AddVert(p, c, Uv(p, r, uv, sx, sy));
      }
      // Rim vertex i sits at index i + 1 because the centre is index 0.
      for (int i = 0; i < Segments; i++) vh.AddTriangle(0, i + 2, i + 1);
    }

    private static Vector2 Uv(Vector2 p, Rect r, Rect uv, float sx, float sy) {
      // With uvRect (0,0,1,1), the centre maps to (0.5, 0.5) scaled by sx and sy.
      float u = (p.x - r.xMin) / r.width;
      float v = (p.y - r.yMin) / r.height;
      return new Vector2(Mathf.Lerp(uv.xMin, uv.xMax, u) * sx,
                         Mathf.Lerp(uv.yMin, uv.yMax, v) * sy);
    }
  }
}
