using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel {
  // The skin's rivet set around the map - eight small studs evenly round the rim, drawn from the
  // skin's "vial_rivet_*" art. While the skin ships that art, the drawn MapRivets fallback is hidden,
  // so only one set of rivets shows.
  internal class MapStuds : MonoBehaviour {
    public MapRivets Fallback;   // hidden when the skinned rivets take over - one rim, not two

    private readonly Image[] _studs = new Image[8];
    private Vector2 _laid = new Vector2(-1f, -1f);   // no real size matches
    private int _skinVersion = -1;

    private void Awake() {
      for (int i = 0; i < _studs.Length; i++) {
        GameObject go = new GameObject("Rivet", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        RectTransform t = (RectTransform)go.transform;
        t.pivot = t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
        Image im = go.AddComponent<Image>();
        im.raycastTarget = false;
        _studs[i] = im;
      }
    }

    private void LateUpdate() {
      Vector2 rect = ((RectTransform)transform).rect.size;
      Tx.First(transform);
      // Relaid only when the skin or the size changes.
      if (_skinVersion == Skin.Version && rect == _laid) return;
      _skinVersion = Skin.Version;
      _laid = rect;
      bool skinned = Skin.Load("vial_rivet_0") != null;
      if (Fallback != null) Tx.Enabled(Fallback, !skinned);
      float half = Mathf.Min(rect.x, rect.y) * 0.5f;
      float radius = half * 0.9941406f - half * 0.04040404f * 0.5f;
      for (int i = 0; i < _studs.Length; i++) {
        Image im = _studs[i];
        if (!skinned || (i == 4 && VeldeVelPlugin.BiomeAtBottom.Value)) { im.enabled = false; continue; }
        int key = 5000 + i;
        Sprite sprite = Skin.Load("vial_rivet_" + (int)(VialBar.Hash(key, 1) * 6f));
        im.sprite = sprite;
        im.enabled = sprite != null;
        float deg = i * 45f + 90f;   // N E S W and the diagonals
        // The two side studs sit dead on the rim at a fixed size; the others jitter a little in
        // angle, radius and size so the set does not read as copies.
        bool cardinal = i == 2 || i == 6;
        float a = (deg + (cardinal ? 0f : (VialBar.Hash(key, 3) - 0.5f) * 8f)) * Mathf.Deg2Rad;
        float r = radius + (cardinal ? 0f : (VialBar.Hash(key, 4) - 0.5f) * 0.9f);
        float size = 8f * (cardinal ? 0.95f : 0.82f + 0.32f * VialBar.Hash(key, 2));
        RectTransform t = im.rectTransform;
        t.anchoredPosition = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
        t.sizeDelta = new Vector2(size, size);
        t.localRotation = Quaternion.Euler(0f, 0f, VialBar.Hash(key, 5) * 360f);
        // Lit from above: the upper studs full, the lower ones shaded, the side ones in between.
        float light = Mathf.Sin(a);   // +1 top, -1 bottom
        float shade = light > 0.05f ? 1f : light < -0.05f ? 0.65f : 0.82f;
        float v = (cardinal ? 1f : 0.86f + 0.2f * VialBar.Hash(key, 6)) * shade;
        im.color = new Color(v, v * 0.98f, v * 0.95f, 1f);
      }
    }
  }
}
