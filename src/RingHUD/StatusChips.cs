using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD {
  // The game's status effect list, rebuilt as small circular chips under the portrait: each effect's
  // icon in a disc with its remaining time as a timer ring - the same disc language as the food chips.
  //
  // When the action chip is enabled, the action in progress rides the same row as one more chip, with
  // its name under it.
  //
  // The game's own strip is hidden while ours shows; this reads the same live list the strip shows.
  internal static class StatusChips {
    private static readonly List<StatusEffect> Effects = new List<StatusEffect>();
    private static RectTransform _row;
    private static GameObject _vanilla;
    private static bool _looked;
    private class Chip {
      public GameObject Go;
      public Image Back, Ring, Icon;
      public DigitText Time;
      public int LastVal = int.MinValue;
      public string LastText = "";
    }
    private static readonly List<Chip> Chips = new List<Chip>();

    public static void Hide() {
      if (_row != null) Tx.Active(_row.gameObject, false);   // the action label lives under the row and goes with it
      if (_vanilla != null) Tx.Active(_vanilla, true);
    }

    public static void Apply(Hud hud) {
      RingHudController ctl = RingHudController.Instance;
      Player p = Player.m_localPlayer;
      if (!_looked || (!ReferenceEquals(_vanilla, null) && _vanilla == null)) {   // looked up again once the found strip is destroyed
        _looked = true;
        object f = AccessTools.Field(typeof(Hud), "m_statusEffectListRoot")?.GetValue(hud);
        _vanilla = f as GameObject ?? (f as Component)?.gameObject;
        if (_vanilla == null) RingHUDPlugin.Log.LogWarning("Status chips: the game's status list was not found; it stays as it is.");
      }
      if (ctl == null || ctl.Root == null || p == null) return;
      if (_vanilla != null) Tx.Active(_vanilla, false);
      if (_row == null) {
        // Ours, under the map root: it shares its fate
        GameObject go = new GameObject("StatusChips", typeof(RectTransform));
        go.transform.SetParent(ctl.Root, false);
        _row = (RectTransform)go.transform;
        _row.anchorMin = _row.anchorMax = new Vector2(0.5f, 0.5f);
        _row.sizeDelta = Vector2.zero;
      }
      Tx.Active(_row.gameObject, true);
      Effects.Clear();
      p.GetSEMan().GetHUDStatusEffects(Effects);
      // Docked under the portrait: below the lowest ring band, shifted by StatusChipsY.
      float thickness = RingHUDPlugin.Thickness.Value;
      float spread = thickness + RingHUDPlugin.Gap.Value;
      float radius = RingHUDPlugin.Radius.Value;
      float botOuter = (RingHUDPlugin.ShowEitr.Value && p.GetMaxEitr() > 0.01f)
          ? radius + spread + thickness * 0.45f          // lower Eitr band semi-outer edge
          : radius + thickness * RingHUDPlugin.StaminaThickness.Value * 0.5f + RingHUDPlugin.FrameWidth.Value;
      float chip = RingHUDPlugin.StatusChipSize.Value;
      float gap = 8f * chip / 28f;   // proportional to the chip
      float y = -(botOuter + 20f + chip * 0.5f) + RingHUDPlugin.StatusChipsY.Value;
      Tx.Anchored(_row, new Vector2(0f, y));
      int n = Effects.Count;
      // The action chip: the local player's action in progress, as one more chip in the row.
      string actionName = null;
      float actionPct = 0f;
      if (RingHUDPlugin.ActionChip.Value) p.GetActionProgress(out actionName, out actionPct);
      bool hasAction = RingHUDPlugin.ActionChip.Value && actionPct > 0f && !string.IsNullOrEmpty(actionName);
      int total = n + (hasAction ? 1 : 0);
      float startX = -(total * chip + (total - 1) * gap) * 0.5f + chip * 0.5f;
      // The backing and its ring from the skin; without that art, the same plain circle and ring the
      // food chips use.
      Sprite back = Skin.Load("chip_back") ?? FoodLayout.SharedCircle();
      Sprite ring = Skin.Load("chip_ring") ?? FoodLayout.SharedRing();
      for (int i = 0; i < n; i++) {
        StatusEffect e = Effects[i];
        Chip c = GetChip(i, back, ring);
        Tx.Active(c.Go, true);
        Tx.Anchored((RectTransform)c.Go.transform, new Vector2(startX + i * (chip + gap), 0f));
        Tx.Size((RectTransform)c.Go.transform, new Vector2(chip, chip));
        if (c.Icon.sprite != e.m_icon) c.Icon.sprite = e.m_icon;   // sprites are cached - one test, no copy
        Tx.Enabled(c.Icon, e.m_icon != null);
        float ttl = e.m_ttl;
        float left = ttl > 0f ? e.GetRemaningTime() : 0f;
        float frac = ttl > 0f ? Mathf.Clamp01(left / ttl) : 1f;
        if (Mathf.Abs(c.Ring.fillAmount - frac) > 0.002f) c.Ring.fillAmount = frac;
        Color rc = RingHUDPlugin.StatusRingColor.Value;
        if (c.Ring.color != rc) c.Ring.color = rc;
        int nv = ttl <= 0f ? 0 : (left >= 60f ? 1000 + Mathf.CeilToInt(left / 60f) : Mathf.CeilToInt(left));
        if (nv != c.LastVal) {
          c.LastVal = nv;
          c.LastText = nv == 0 ? "" : nv >= 1000 ? (nv - 1000) + "m" : nv + "s";
        }
        string num = c.LastText;
        Tx.Enabled(c.Time, num.Length > 0);
        if (num.Length > 0) {
          float fs = chip * 10f / 28f + 2f;
          Tx.Anchored(c.Time.rectTransform, new Vector2(chip * 0.29f, -chip * 0.32f));
          c.Time.SetText(num, fs, RingHUDPlugin.Font.Value);
          c.Time.Shadow = 1.2f;
          Color tc = RingHUDPlugin.NumberColor.Value;   // the shared digit ink
          if (c.Time.color != tc) c.Time.color = tc;
        }
      }
      if (hasAction) ActionChipUpdate(hud, p, n, back, ring, startX + n * (chip + gap), chip, actionName, actionPct);
      else if (_actLabel != null) Tx.Enabled(_actLabel, false);
      for (int i = total; i < Chips.Count; i++) Tx.Active(Chips[i].Go, false);
    }

    // Whether a strip effect sits under the pointer, its text - the effect's name, and for a timed one
    // how long is left - and its disc for the hint above it.
    public static bool Hit(Vector2 screen, out string text, out Rect r) {
      text = null; r = default;
      if (_row == null || !_row.gameObject.activeInHierarchy) return false;
      for (int i = 0; i < Effects.Count && i < Chips.Count; i++) {
        Chip c = Chips[i];
        if (!c.Go.activeSelf || !HoverTips.Over((RectTransform)c.Go.transform, screen, out r)) continue;
        StatusEffect e = Effects[i];
        if (e == null) return false;
        text = HoverTips.Localize(e.m_name);
        if (e.m_ttl > 0f) text += "\nTime left: <color=orange>" + HoverTips.Clock(e.GetRemaningTime()) + "</color>";
        return true;
      }
      return false;
    }

    // The action in progress, drawn as one more chip - the queued item's icon in the disc, the
    // action's progress as the ring, the action's name under it. The game's own action bar is hidden
    // while it shows.
    private static System.Reflection.FieldInfo QueueField;
    private static System.Reflection.FieldInfo ActionItemField;
    private static System.Reflection.FieldInfo ActionBarField;
    private static DigitText _actLabel;
    private static string ActionLabeledName;   // the raw name the shown label was made from
    private static string ActionLabelShown;

    private static void ActionChipUpdate(Hud hud, Player p, int i, Sprite back, Sprite ring, float x, float size, string name, float progress) {
      Chip c = GetChip(i, back, ring);
      Tx.Active(c.Go, true);
      Tx.Anchored((RectTransform)c.Go.transform, new Vector2(x, 0f));
      Tx.Size((RectTransform)c.Go.transform, new Vector2(size, size));
      // The first entry of the player's action queue is the one under way; its item's icon goes in the
      // disc. Read by reflection; any failure leaves an empty disc.
      Sprite icon = null;
      try {
        if (QueueField == null) QueueField = AccessTools.Field(typeof(Player), "m_actionQueue");
        if (QueueField?.GetValue(p) is System.Collections.IList q && q.Count > 0 && q[0] != null) {
          if (ActionItemField == null) ActionItemField = AccessTools.Field(q[0].GetType(), "m_item");
          if (ActionItemField?.GetValue(q[0]) is ItemDrop.ItemData item) icon = item.GetIcon();
        }
      } catch { }
      if (c.Icon.sprite != icon) c.Icon.sprite = icon;
      Tx.Enabled(c.Icon, icon != null);
      float v = Mathf.Clamp01(progress);
      if (Mathf.Abs(c.Ring.fillAmount - v) > 0.002f) c.Ring.fillAmount = v;
      // The same ring colour as the status chips - one setting for both.
      Color rc = RingHUDPlugin.StatusRingColor.Value;
      if (c.Ring.color != rc) c.Ring.color = rc;
      Tx.Enabled(c.Time, false);   // number stays blank - the ring carries it
      // Its name, in its own text object under the chip.
      if (_actLabel == null) {
        _actLabel = DigitText.Create("ActionLabel", _row);
        _actLabel.rectTransform.anchorMin = _actLabel.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
      }
      Tx.Enabled(_actLabel, true);
      if (name != ActionLabeledName) {
        ActionLabeledName = name;
        ActionLabelShown = HoverTips.Localize(name).Replace("  ", " ");
      }
      float fs = size * 11f / 28f;
      _actLabel.SetText(ActionLabelShown, fs, RingHUDPlugin.Font.Value);
      _actLabel.Shadow = 1.2f;
      Color lc = RingHUDPlugin.NumberColor.Value;
      if (_actLabel.color != lc) _actLabel.color = lc;
      Tx.Anchored(_actLabel.rectTransform, new Vector2(x, -size * 0.5f - fs * 0.75f));
      // The game's own action bar stays hidden while the chip shows
      if (ActionBarField == null) ActionBarField = HarmonyLib.AccessTools.Field(typeof(Hud), "m_actionBarRoot");
      object actionBar = ActionBarField?.GetValue(hud);
      GameObject actionBarRoot = actionBar as GameObject ?? (actionBar as Component)?.gameObject;
      if (actionBarRoot != null) Tx.Active(actionBarRoot, false);
    }

    private static Chip GetChip(int i, Sprite back, Sprite ring) {
      while (Chips.Count <= i) {
        Chip c = new Chip { Go = new GameObject("Chip", typeof(RectTransform)) };
        c.Go.transform.SetParent(_row, false);
        RectTransform root = (RectTransform)c.Go.transform;
        root.pivot = root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
        c.Back = Part(c.Go.transform, "Disc", 1.1428572f);   // the backing reaches a little past the chip box
        c.Ring = Part(c.Go.transform, "Timer", 1.1428572f);
        c.Ring.type = Image.Type.Filled; c.Ring.fillMethod = Image.FillMethod.Radial360;
        c.Ring.fillOrigin = (int)Image.Origin360.Top; c.Ring.fillClockwise = true;
        c.Icon = Part(c.Go.transform, "Icon", 0.6785714f);   // icon fitted inside the backing
        c.Icon.preserveAspect = true;
        c.Time = DigitText.Create("Time", c.Go.transform);
        c.Time.rectTransform.anchorMin = c.Time.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        Chips.Add(c);
      }
      Chip r = Chips[i];
      if (r.Back.sprite != back) r.Back.sprite = back;
      if (r.Ring.sprite != ring) r.Ring.sprite = ring;
      return r;
    }

    private static Image Part(Transform parent, string name, float share) {
      GameObject go = new GameObject(name, typeof(RectTransform));
      go.transform.SetParent(parent, false);
      RectTransform r = (RectTransform)go.transform;
      // Anchored to a SHARE of the chip box, never constant pixels, so every part scales with the chip.
      float inset = (1f - share) * 0.5f;
      r.anchorMin = new Vector2(inset, inset); r.anchorMax = new Vector2(1f - inset, 1f - inset);
      r.offsetMin = r.offsetMax = Vector2.zero;
      Image im = go.AddComponent<Image>();
      im.raycastTarget = false;
      return im;
    }
  }
}
