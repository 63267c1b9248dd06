using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// Tick lines across a ring band, one every interval of max and none on the ends, at the
    /// angles where RingArc's fill edge stands at that value: symmetric ticks pair off outward
    /// from the centre, the others run from the start + sweep / 2 end. Feathered ticks fade out
    /// to both sides, as VialTicks do.
    /// </summary>
    internal class RingTicks : MaskableGraphic
    {
        private float _radius, _thick, _start, _sweep, _max, _interval, _width;
        private bool _sym, _feathered;

        public bool Feathered { set { if (_feathered != value) { _feathered = value; SetVerticesDirty(); } } }

        public static RingTicks Create(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<RingTicks>();
            t.raycastTarget = false;
            return t;
        }

        public void Set(float radius, float thickness, float start, float sweep, bool symmetric,
                        float max, float interval, float width, Color c)
        {
            if (Mathf.Approximately(radius, _radius) && Mathf.Approximately(thickness, _thick)
                && Mathf.Approximately(start, _start) && Mathf.Approximately(sweep, _sweep)
                && symmetric == _sym && Mathf.Approximately(max, _max)
                && Mathf.Approximately(interval, _interval) && Mathf.Approximately(width, _width)
                && color == c) return;
            _radius = radius; _thick = thickness; _start = start; _sweep = sweep; _sym = symmetric;
            _max = max; _interval = interval; _width = width;
            if (color != c) color = c;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_interval <= 0.01f || _max <= _interval || _thick <= 0f) return;
            float half = _sweep * 0.5f, inner = _radius - _thick * 0.5f, outer = _radius + _thick * 0.5f;
            // Offsets along the arc: feathered, clear at -width, full on the line, clear at +width;
            // plain, solid and width wide.
            float[] off = _feathered ? new[] { -_width, 0f, _width } : new[] { -_width * 0.5f, _width * 0.5f };
            Color32 c = color, clear = new Color32(c.r, c.g, c.b, 0);
            for (int k = 1; k * _interval < _max - 0.01f && k < 200; k++)
            {
                float fr = k * _interval / _max;
                for (int side = 0; side < (_sym ? 2 : 1); side++)
                {
                    float a = (_sym ? _start + (side == 0 ? -half : half) * fr : _start + half - _sweep * fr) * Mathf.Deg2Rad;
                    var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    var tan = new Vector2(-dir.y, dir.x);
                    int v = vh.currentVertCount;
                    for (int j = 0; j < off.Length; j++)
                    {
                        Color32 cj = _feathered && j != 1 ? clear : c;
                        vh.AddVert(dir * inner + tan * off[j], cj, Vector2.zero);
                        vh.AddVert(dir * outer + tan * off[j], cj, Vector2.zero);
                        if (j == 0) continue;
                        int b = v + j * 2 - 2;
                        vh.AddTriangle(b, b + 1, b + 3);
                        vh.AddTriangle(b, b + 3, b + 2);
                    }
                }
            }
        }
    }
}
