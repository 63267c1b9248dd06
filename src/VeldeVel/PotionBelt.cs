/*
 * Keeps a three-slot potion belt on one inventory row (columns 0 to Count-1 of row Equipment.Rows
 * + 1) and draws it in two places. Layout draws the belt beside the open inventory, and MenuTick
 * turns clicks on those slots into stow or take actions. HudLayout draws a column over the HUD
 * food slot, and what it shows depends on Mode. KeyTick runs every frame: it first lets AltTick
 * cycle Mode or pick it from a radial, then uses the item in the shown column for the pressed belt
 * key. All of this state is static and shared, and SlotAt finds nothing until Layout has built and
 * shown the slots.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
  // Three potion slots on their own inventory row, drunk from with their own keys.
  internal static class PotionBelt {

    /// <summary>
    /// The number of belt columns; the per-slot key caches below are sized 3 to match.
    /// </summary>
    internal const int Count = 3;

    // The key's label per slot, cached until it is rebound.
    private static readonly KeyCode[] NamedKey = new KeyCode[3];
    private static readonly string[] KeyNames = new string[3];

    /// <summary>
    /// Returns "" for an unbound key and reuses the cached label while the slot's key is unchanged.
    /// Otherwise it strips "Alpha" and maps Minus to "-", so Alpha2 gives "2" and Minus gives "-",
    /// while F stays "F". Indexes outside 0..2 are computed each call and never cached.
    /// </summary>
    internal static string KeyName(int i) {
      var k = Key(i);
      if (k == KeyCode.None) { return ""; }
      if(i >= 0 && i < 3 && KeyNames[i] != null && NamedKey[i] == k) { return KeyNames[i]; }
      var s = k.ToString();
      if(s.StartsWith("Alpha")) s = s.Substring(5); else if(s == "Minus") s = "-";
      if(i >= 0 && i < 3){ NamedKey[i] = k; KeyNames[i] = s; }
      return s;
    }

    /// <summary>
    /// The order matters: AltTick cycles by casting Mode to int and adding 1 modulo 4, so Potions
    /// wraps back to Eaten.
    /// </summary>
    internal enum HudMode { Eaten, Food, Arrows, Potions }
    internal static HudMode Mode = HudMode.Eaten;

    /// <summary>
    /// The UI objects of one inventory belt slot. TipItem, TipSet and TipAt decide when Layout
    /// rebuilds its tooltip.
    /// </summary>
    private class Slot {
      public RectTransform Rt;
      public Image Hit, Icon, Ghost;
      public DigitText Num, Key;
      public UnityEngine.Component Cnt;
      public ItemDrop.ItemData TipItem;
      public bool TipSet;
      public float TipAt;
    }

    private static readonly Slot[] Slots = new Slot[Count];

    // Off when the setting is off or another equipment mod owns the slots.
    internal static bool On => VeldeVelPlugin.PotionBeltOn.Value
                               && !Compat.EquipmentAndQuickSlots;

    // One row below Equipment's highest.
    internal static int Row => Equipment.Rows + 1;

    // Only items the game itself calls Consumable. Food stays where it is.
    internal static bool IsPotion(ItemDrop.ItemData it) {
      // A null item or null shared data counts as no potion. A consumable that restores any
      // health, stamina or eitr as food is excluded, so a mead with all three at zero passes.
      if(it?.m_shared is not { } s || s.m_itemType != ItemDrop.ItemData.ItemType.Consumable) {
        return false;
      }
      return s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f;
    }

    /// <summary>
    /// True only for a potion dropped on the belt row within its first Count columns while the belt
    /// is on.
    /// </summary>
    internal static bool Keeps(ItemDrop.ItemData it, int x, int y) =>
      On && y == Row && x >= 0 && x < Count && IsPotion(it);

    /// <summary>
    /// A non-potion lying in a belt cell reads as empty, and so does any cell when the inventory is
    /// null.
    /// </summary>
    internal static ItemDrop.ItemData In(Inventory inv, int i) {
      var it = inv?.GetItemAt(i, Row);
      return it is not null && IsPotion(it) ? it : null;
    }

    // The silhouette under an empty slot, borrowed from a mead's icon.
    private static Sprite _ghost;
    /// <summary>
    /// Set only once ObjectDB exists, so a call made before the item database loads retries later;
    /// after that a null icon stays cached.
    /// </summary>
    private static bool _ghostLooked;
    private static RectTransform _root;

    private static Sprite Ghost() {
      if(_ghostLooked) return _ghost;
      if(ObjectDB.instance == null) { return null; }
      _ghostLooked = true;
      try {
        // The first of these prefabs that yields an icon wins. An exception stops the search and
        // keeps whatever was found so far.
        foreach(var name in new[] { "MeadHealthMinor", "MeadStaminaMinor", "MeadTasty" }) {
          var pre = ObjectDB.instance.GetItemPrefab(name);
          var id = pre == null ? null : pre.GetComponent<ItemDrop>();
          if(id == null) continue;
          _ghost = id.m_itemData.GetIcon();
          if(_ghost != null) { break; }
        }
      } catch {
      }
      return _ghost;
    }

    public static void Hide() {
      if(_root != null) { Tx.Active(_root.gameObject, false); }
    }

    // Three squares beside the bag. cx/cy is the middle one's centre, parent-local.
    public static void Layout(RectTransform parent, float cx, float cy, float size
      , float gapAt = -1f, bool vertical = false) {
      // With the belt off, the slots are hidden and none are built or updated. The root is rebuilt
      // whenever it is missing or the caller passes a different parent, which destroys the old
      // objects and remakes all three slots.
      if(!On) { Hide(); return; }
      if(_root == null || _root.parent != parent) {
        if(_root != null) { UnityEngine.Object.Destroy(_root.gameObject); }
        // Anchored at the parent's pivot, with no size of its own.
        var host = new GameObject("RH_PotionBelt", typeof(RectTransform));
        host.transform.SetParent(parent, false);
        _root = (RectTransform)host.transform;
        _root.anchorMin = _root.anchorMax = parent.pivot;
        _root.pivot = new Vector2(0.5f, 0.5f); _root.sizeDelta = Vector2.zero;
        for(var i = 0; i < Count; i++) { Slots[i] = Make(i); }
      }
      // Re-raised every time: a HUD laid out after us would sit on top again.
      Tx.Active(_root.gameObject, true);
      Tx.Last(_root);
      Tx.Anchored(_root, Vector2.zero);
      // Without a local player the inventory is null, so every slot draws as empty.
      var player = Player.m_localPlayer;
      var inv = player == null ? null : player.GetInventory();

      // The given gap, else 12% of a slot and at least 6.
      var gap = gapAt >= 0f ? gapAt : Mathf.Max(6f, size * 0.12f);
      // The middle slot (i = 1) sits exactly on cx/cy. With size 50 and gap 6, slot 0 is at cx-56
      // and slot 2 at cx+56. Vertically, slot 0 is at cy+56 (on top) and slot 2 at cy-56.
      for(var i = 0; i < Count; i++) {
        var s = Slots[i];
        // Each one steps by a full cell and gap.
        var at = vertical ? new Vector2(cx, cy - (i - 1) * (size + gap))
                          : new Vector2(cx + (i - 1) * (size + gap), cy);
        Tx.Anchored(s.Rt, at);
        Tx.Size(s.Rt, new Vector2(size, size));
        var it = In(inv, i);
        var filled = it != null;
        SlotBorder.Show(s.Rt, true, !filled);

        var icon = filled ? it.GetIcon() : null;
        // Sprites and colours are written only when they differ, so a steady frame leaves the
        // Image untouched.
        if(s.Icon.sprite != icon) { s.Icon.sprite = icon; }
        Tx.Enabled(s.Icon, icon != null);

        // The silhouette appears only in an empty slot, and only while ArmourSilhouettes is on.
        var ghost = !filled && VeldeVelPlugin.ArmourSilhouettes.Value ? Ghost() : null;
        if(s.Ghost.sprite != ghost) { s.Ghost.sprite = ghost; }
        Tx.Enabled(s.Ghost, ghost != null);
        if(ghost != null) {
          var gc = VeldeVelPlugin.SilhouetteColor.Value;
          if(s.Ghost.color != gc) s.Ghost.color = gc;
        }

        // The shared slot count when there is one, else digits of our own.
        if(s.Cnt == null) s.Cnt = SlotCount.Make(s.Rt);
        var grid_on = s.Cnt != null;
        if(grid_on) { SlotCount.Show(s.Cnt, filled ? it.m_stack : 0); }
        Tx.Enabled(s.Num, !grid_on && filled && it.m_stack > 1);
        // Our own digits show only for stacks above 1, placed toward the lower right at (0.28,
        // -0.3) of the slot size from its centre.
        if(!grid_on && filled && it.m_stack > 1) {
          s.Num.SetText(NumberText.Int(it.m_stack)
                       , Mathf.Max(12f, size * 0.32f), VeldeVelPlugin.Font.Value);
          s.Num.Shadow = 1.3f;
          if(s.Num.color != Color.white) { s.Num.color = Color.white; }
          Tx.Anchored(s.Num.rectTransform, new Vector2(size * 0.28f, -size * 0.3f));
        }

        // The key label goes toward the upper left at (-0.34, 0.32) of the slot size, and is
        // raised so it draws over the icon and count.
        s.Key.SetText(KeyName(i), Mathf.Max(12f, size * 0.30f), VeldeVelPlugin.Font.Value);
        s.Key.Shadow = 1.3f;
        var c = VeldeVelPlugin.NumberColor.Value;
        if(s.Key.color != c) { s.Key.color = c; }
        Tx.Anchored(s.Key.rectTransform, new Vector2(-size * 0.34f, size * 0.32f));
        Tx.Last(s.Key.transform);

        // Set when the item changes and refreshed once a second.
        if(!s.TipSet || s.TipItem != it || Time.unscaledTime >= s.TipAt) {
          s.TipSet = true;
          s.TipItem = it;
          s.TipAt = Time.unscaledTime + 1f;
          var nm = filled ? HoverTips.Localize(it.m_shared.m_name) : "Potion belt";
          var tip = filled ? FullTip(it) : "Drag a potion here.";
          Grids.SetTip(s.Rt, nm, tip);
        }
      }
    }

    /// <summary>
    /// Uses the game's full tooltip for the item, localized. If that is empty or throws, it falls
    /// back to the localized description.
    /// </summary>
    private static string FullTip(ItemDrop.ItemData it) {
      try {
        var tt = it.GetTooltip(-1);
        if(!string.IsNullOrEmpty(tt)) { return HoverTips.Localize(tt); }
      } catch {
      }
      return HoverTips.Localize(it.m_shared.m_description);
    }

    /// <summary>
    /// The host Image is fully transparent but stays a raycast target, so HoverTips.Over and the
    /// slot tooltip have something to hit. Icon and ghost are inset by 12% and 14% per side and
    /// ignore raycasts. Both labels are anchored at the centre, so Layout's positions are offsets
    /// from the slot's middle.
    /// </summary>
    private static Slot Make(int i) {
      var s = new Slot();
      var host = new GameObject("Potion" + i, typeof(RectTransform));
      host.transform.SetParent(_root, false);
      s.Rt = (RectTransform)host.transform;
      s.Rt.anchorMin = s.Rt.anchorMax = s.Rt.pivot = new Vector2(0.5f, 0.5f);
      s.Hit = host.AddComponent<Image>();
      s.Hit.color = new Color(0f, 0f, 0f, 0f);  // clear, but an
      s.Hit.raycastTarget = true;               // target to hover over

      var ic = new GameObject("Icon", typeof(RectTransform));
      ic.transform.SetParent(host.transform, false);
      var ir = (RectTransform)ic.transform;
      ir.anchorMin = new Vector2(0.12f, 0.12f); ir.anchorMax = new Vector2(0.88f, 0.88f);
      ir.offsetMax = ir.offsetMin = Vector2.zero;
      s.Icon = ic.AddComponent<Image>();
      s.Icon.raycastTarget = false;
      s.Icon.preserveAspect = true;

      // The empty slot's shape under it.
      var gh = new GameObject("Ghost", typeof(RectTransform));
      gh.transform.SetParent(host.transform, false);
      var gr = (RectTransform)gh.transform;
      gr.anchorMin = new Vector2(0.14f, 0.14f); gr.anchorMax = new Vector2(0.86f, 0.86f);
      gr.offsetMax = gr.offsetMin = Vector2.zero;
      s.Ghost = gh.AddComponent<Image>();
      s.Ghost.raycastTarget = false;
      s.Ghost.preserveAspect = true;

      s.Num = DigitText.Create("Count", host.transform);
      s.Num.rectTransform.anchorMin = s.Num.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
      s.Key = DigitText.Create("Key", host.transform);
      s.Key.rectTransform.anchorMin = s.Key.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
      return s;
    }

    /// <summary>
    /// Returns the index of the first slot under the screen point. It returns -1 when there is
    /// none, or when the belt is missing or inactive.
    /// </summary>
    private static int SlotAt(Vector2 screen) {
      if(_root == null || !_root.gameObject.activeInHierarchy) { return -1; }
      for(var i = 0; i < Count; i++) {
        if(Slots[i] is { } s && HoverTips.Over(s.Rt, screen, out _)) { return i; }
      }
      return -1;
    }

    // The selected-slot overlay: the hotbar_equipped art re-cut to a circle, plus a thin
    // ring around its edge.
    private static Sprite _selFill, _selRing;

    /// <summary>
    /// Runs once, guarded by _selFill, and bakes two 128x128 sprites. The fill is the source art
    /// clipped to a circle of radius 63.5 with a one-pixel soft edge. The ring is a band from
    /// radius about 57.7 to 63.5: a pixel at distance 60 gets full alpha, while one at 50 gets
    /// none.
    /// </summary>
    private static void SelSprites() {
      if(_selFill != null) { return; }
      var src = Skin.Load("hotbar_equipped", new Vector4());
      var tex = src == null ? null : src.texture;
      var readable = false;
      try { readable = tex != null && tex.isReadable; } catch { }
      // Baked once. Without a readable texture, a white haze stands in for the art.
      var rect = src == null ? new Rect() : src.textureRect;
      const int n = 128;
      var fillPx = new Color32[n * n]; var ringPx = new Color32[n * n];
      const float mid = (n - 1) / 2f, rMax = mid, rMin = rMax - 5.76f;
      for(var y = 0; y < n; y++)
        for(var x = 0; x < n; x++) {
          var dd = Mathf.Sqrt((x - mid) * (x - mid) + (y - mid) * (y - mid));
          var inside = Mathf.Clamp01(rMax + 0.5f - dd);
          var u = (x + 0.5f) / n; var v = (y + 0.5f) / n;
          // Because texture v runs upward, (u + 1 - v)/2 is 0 at the top-left and 1 at the
          // bottom-right. The haze therefore fades from alpha 1 at the top-left to 0.12 at the
          // bottom-right, and the ring always uses it.
          var haze = Mathf.Lerp(1f, 0.12f, Mathf.Clamp01((u + (1f - v)) * 0.5f));
          var c = new Color(1f, 1f, 1f, haze);
          if(readable) {
            try {
              // If a read throws, readable turns false, and this pixel and every later one use the
              // haze.
              c = tex.GetPixelBilinear((rect.x + u * rect.width) / tex.width,
                                       (rect.y + v * rect.height) / tex.height);
            } catch { readable = false; }
          }
          c.a *= inside;
          fillPx[y * n + x] = c;
          var t = Mathf.Clamp01(rMax + 0.5f - dd) * Mathf.Clamp01(dd - rMin + 0.5f);
          ringPx[y * n + x] = new Color(1f, 1f, 1f, t * haze);
        }
      _selFill = Make(fillPx, n);
      _selRing = Make(ringPx, n);
    }

    /// <summary>
    /// An RGBA texture without mipmaps, clamped and bilinear, wrapped in a centre-pivot sprite at
    /// 100 pixels per unit.
    /// </summary>
    private static Sprite Make(Color32[] px, int n) {
      var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) {
        wrapMode = TextureWrapMode.Clamp,
        filterMode = FilterMode.Bilinear
      };
      tex.SetPixels32(px);
      tex.Apply();
      return Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// A non-raycast Image stretched over its whole parent, used for the selection fill and ring.
    /// </summary>
    private static Image Layer(Transform parent, string name) {
      var go = new GameObject(name, typeof(RectTransform));
      go.transform.SetParent(parent, false);
      var rt = (RectTransform)go.transform;
      rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
      rt.offsetMin = rt.offsetMax = Vector2.zero;
      var img = go.AddComponent<Image>();
      img.raycastTarget = false;
      return img;
    }

    // A count's display form. Counts from 0 to 1000 are cached and shared.
    private static readonly string[] Counts = new string[1001];
    /// <summary>
    /// The uint cast sends negatives past 1000 (for example, -1 becomes 4294967295), so they are
    /// formatted fresh; 0..1000 are filled in lazily on first use.
    /// </summary>
    private static string Count_(int n) => (uint)n <= 1000u
      ? (Counts[n] ?? (Counts[n] = n.ToString()))
      : n.ToString();

    // The active column drawn over the HUD food slot, in its look, with a ring around
    // whichever column item is equipped.
    private class HudSlot { public RectTransform Rt; public Image Back, Icon, Sel, Stroke;
      public DigitText Num, NumX, Key; }
    /// <summary>
    /// One HUD column entry per belt index, each rebuilt by HudLayout when the food slot's parent
    /// changes.
    /// </summary>
    private static readonly HudSlot[] HudSlots = new HudSlot[Count];
    /// <summary>
    /// Caches the food slot's Image. The lookup is redone when a different food transform is passed
    /// or the cached Image is gone.
    /// </summary>
    private static RectTransform _fbFor;
    private static Image _fb;

    /// <summary>
    /// Only entries that were already built are deactivated; nothing is created here.
    /// </summary>
    internal static void HudHide() {
      foreach(var s in HudSlots) {
        if(s != null && s.Rt != null) { Tx.Active(s.Rt.gameObject, false); }
      }
    }

    /// <summary>
    /// Draws up to Count entries, but never more than at has positions. Arrows mode reads the
    /// quiver column and Food the food column. Any other mode reaching here, Eaten included, reads
    /// the belt.
    /// </summary>
    internal static void HudLayout(RectTransform food, RectTransform foodIcon
      , Vector3[] at) {
      var player = Player.m_localPlayer;
      var inv = player == null ? null : player.GetInventory();
      if(!ReferenceEquals(food, _fbFor) || _fb == null) { _fbFor = food; _fb = food.GetComponent<Image>(); }
      var fb = _fb;
      for(var i = 0; i < Count && i < at.Length; i++) {
        var s = HudSlots[i];
        if(s == null || s.Rt == null || s.Rt.parent != food.parent) {
          // Rebuilt beside the food slot whenever its parent changes.
          if(s != null && s.Rt != null) { UnityEngine.Object.Destroy(s.Rt.gameObject); }
          s = HudSlots[i] = new HudSlot();
          var host = new GameObject("RH_BeltHud" + i, typeof(RectTransform));
          host.transform.SetParent(food.parent, false);
          s.Rt = (RectTransform)host.transform;
          s.Back = host.AddComponent<Image>();   // the food slot's backing
          s.Back.raycastTarget = false;
          var ic = new GameObject("Icon", typeof(RectTransform));
          ic.transform.SetParent(host.transform, false);
          var ir = (RectTransform)ic.transform;
          ir.anchorMin = new Vector2(0.17f, 0.17f); ir.anchorMax = new Vector2(0.83f, 0.83f);
          ir.offsetMax = ir.offsetMin = Vector2.zero;
          s.Icon = ic.AddComponent<Image>();
          s.Icon.raycastTarget = false;
          s.Icon.preserveAspect = true;
          s.Num = DigitText.Create("Count", host.transform);
          s.Num.rectTransform.anchorMin = s.Num.rectTransform.anchorMax
            = new Vector2(0.5f, 0.5f);
          // The 'x' after the count, in the same font and shadow as the digits.
          s.NumX = DigitText.Create("CountX", host.transform);
          s.NumX.rectTransform.anchorMin = s.NumX.rectTransform.anchorMax
            = new Vector2(0.5f, 0.5f);
          s.Key = DigitText.Create("Key", host.transform);
          s.Key.rectTransform.anchorMin = s.Key.rectTransform.anchorMax
            = new Vector2(0.5f, 0.5f);
        }
        var picked = ShowArrows;
        var it = picked ? QuiverColumn.In(inv, i)
               : Mode == HudMode.Food ? FoodColumn.In(inv, i) : In(inv, i);
        // An empty column position hides its entry and skips every update below it.
        Tx.Active(s.Rt.gameObject, it != null);
        if(it == null) { continue; }
        // The food slot's own anchors and size, placed at the given position.
        Tx.Anchors(s.Rt, food.anchorMin, food.anchorMax, food.pivot);
        Tx.Size(s.Rt, food.sizeDelta);
        var scale = VeldeVelPlugin.FoodSlotScale.Value;
        Tx.Scale(s.Rt, new Vector3(scale, scale, 1f));
        Tx.Pos(s.Rt, at[i]);
        // The backing copies the food slot Image's sprite, type, aspect, material and colour, so
        // the column matches it. This is skipped when the food slot has no Image.
        if(fb != null) {
          if(s.Back.sprite != fb.sprite) { s.Back.sprite = fb.sprite; }
          if(s.Back.type != fb.type) { s.Back.type = fb.type; }
          if(s.Back.preserveAspect != fb.preserveAspect) { s.Back.preserveAspect = fb.preserveAspect; }
          if(s.Back.material != fb.material) { s.Back.material = fb.material; }
          var bc = fb.color;
          if(s.Back.color != bc) { s.Back.color = bc; }
        }
        // The ring around the equipped item, only while arrows are shown.
        var sel = picked && it.m_equipped;
        if(sel && s.Sel == null) {
          SelSprites();
          s.Sel = Layer(s.Rt, "RH_Selected");
          s.Sel.sprite = _selFill;
          s.Sel.transform.SetAsFirstSibling();
          s.Stroke = Layer(s.Rt, "RH_SelectedRing");
          s.Stroke.sprite = _selRing;
          s.Stroke.transform.SetSiblingIndex(s.Icon.transform.GetSiblingIndex() + 1);
        }
        // Once built, the layers are switched off again whenever the shown item isn't equipped or
        // arrows aren't shown.
        if(s.Sel != null) {
          Tx.Enabled(s.Sel, sel);
          Tx.Enabled(s.Stroke, sel);
          var sc = VeldeVelPlugin.SelectedColor.Value;
          var ssc = VeldeVelPlugin.SelectedStrokeColor.Value;
          if(s.Sel.color != sc) { s.Sel.color = sc; }
          if(s.Stroke.color != ssc) { s.Stroke.color = ssc; }
        }
        var itIcon = it.GetIcon();
        if(s.Icon.sprite != itIcon) { s.Icon.sprite = itIcon; }
        // The game's own icon rect, when it is the food slot's child.
        var rtIcon = s.Icon.rectTransform;
        // Without a food icon child, the icon keeps its 17%–83% inset from creation.
        if(foodIcon != null && foodIcon.parent == food) {
          Tx.Anchors(rtIcon, foodIcon.anchorMin, foodIcon.anchorMax
            , foodIcon.pivot);
          Tx.Size(rtIcon, foodIcon.sizeDelta);
          Tx.Anchored(rtIcon, foodIcon.anchoredPosition);
          Tx.Scale(rtIcon, foodIcon.localScale);
        }
        // The labels are counter-scaled, so they keep their size at every FoodSlotScale.
        var inv2 = 1f / Mathf.Max(0.05f, scale);
        var centre = s.Rt.rect.center;
        var hasNum = it.m_stack > 1;
        Tx.Enabled(s.Num, hasNum);
        Tx.Enabled(s.NumX, hasNum);
        Tx.Scale(s.Num.transform, new Vector3(inv2, inv2, 1f));
        Tx.Scale(s.NumX.transform, new Vector3(inv2, inv2, 1f));
        // The order of these raises leaves NumX below Num, and the key, raised later, on top.
        Tx.Last(s.NumX.transform);
        Tx.Last(s.Num.transform);
        if(hasNum) {
          var f = VeldeVelPlugin.FoodTimerSize.Value;
          s.Num.SetText(Count_(it.m_stack), f, VeldeVelPlugin.Font.Value);
          s.NumX.SetText("x", f, VeldeVelPlugin.Font.Value);
          s.Num.Shadow = s.NumX.Shadow = VeldeVelPlugin.FoodTimerShadow.Value;
          var nc = VeldeVelPlugin.NumberColor.Value;
          if(s.Num.color != nc) { s.Num.color = nc; }
          if(s.NumX.color != nc) { s.NumX.color = nc; }
          // Placed where the food timer sits, the 'x' and the number side by side.
          var t = new Vector2(centre.x + VeldeVelPlugin.FoodTimerX.Value
            , centre.y + VeldeVelPlugin.FoodTimerY.Value);
          // The widths are multiplied by inv2 to convert them into the slot's units. With Num 20
          // wide and x 10 wide at inv2 1, Num centres at t+4.25 and x at t-10, so the pair
          // straddles the timer point.
          var w1 = s.Num.TextWidth * inv2;
          var wx = s.NumX.TextWidth * inv2 * 0.85f;
          Tx.Anchored(s.Num.rectTransform, t + new Vector2(wx * 0.5f, 0f));
          Tx.Anchored(s.NumX.rectTransform, t - new Vector2(w1 * 0.5f, 0f));
        }
        // The key label at the slot's top-left corner.
        var h = s.Rt.rect.height * 0.5f;
        Tx.Scale(s.Key.transform, new Vector3(inv2, inv2, 1f));
        Tx.Last(s.Key.transform);
        var kn = KeyName(i);
        // An unbound key leaves the label hidden.
        Tx.Enabled(s.Key, kn.Length > 0);
        s.Key.SetText(kn, VeldeVelPlugin.HotbarNumberSize.Value
                    , VeldeVelPlugin.Font.Value);
        s.Key.Shadow = 1.5f;
        var kc = VeldeVelPlugin.CircleKeyColor.Value;
        if(s.Key.color != kc) { s.Key.color = kc; }
        Tx.Anchored(s.Key.rectTransform
          , new Vector2(centre.x - h * 0.72f, centre.y + h * 0.72f));
      }
    }

    // The inventory, open: clicks on a belt slot stow or take a potion.
    internal static void MenuTick() {
      var igui = InventoryGui.instance;
      var player = Player.m_localPlayer;
      if(!On || igui == null || player == null || !InventoryGui.IsVisible()
         || !HoverTips.Pointer(out var pos)) { return; }
      // Not through a popup.
      if(HoverTips.UnderPopup(pos, null)) { return; }
      var over = SlotAt(pos);
      if(over < 0) { return; }
      var inv = player.GetInventory();
      BeltClicks.Tick(igui, player, inv, In(inv, over), over, Row, IsPotion
        , "Only potions go in the belt");
    }

    internal static bool ShowArrows => Mode == HudMode.Arrows;
    // A focus regain starts a short grace, so an alt-tab doesn't count as a hold.
    private static float _focusAt = -10f;
    /// <summary>
    /// Any focus change spoils the current switch-key hold. Gaining focus also starts the 0.5 s
    /// grace that AltTick checks, and losing it closes the mode radial.
    /// </summary>
    internal static void FocusChanged(bool focus) {
      _altSpoilt = true;
      if(focus) _focusAt = Time.unscaledTime;
      else if(ModeRadial.IsOpen) ModeRadial.Close();
    }
    private static bool _altDown, _altSpoilt;
    private static float _altSince;

    /// <summary>
    /// On press it records the time and whether the hold is already spoilt. While held, losing
    /// focus, Tab, F4, Return, a digit, or an unusable context with no open radial spoils it.
    /// Holding for ModeWheelHold seconds (when that is above 0) opens the radial. On release, an
    /// open radial sets Mode from its choice, while a clean tap advances Mode instead.
    /// </summary>
    private static void AltTick() {
      // Something made a column unusable: settle on Eaten.
      if(Mode != HudMode.Eaten && !Usable(Mode)) { Mode = HudMode.Eaten; }
      var held = VeldeVelPlugin.Held(VeldeVelPlugin.SwitchKey.Value);
      if(held && !_altDown) { _altDown = true; _altSpoilt = Time.unscaledTime - _focusAt < 0.5f
                                          || !Application.isFocused;
                              _altSince = Time.unscaledTime; }
      if(held && !Application.isFocused) { _altSpoilt = true; }
      // Alt-Tab, Alt-F4 and Alt-Enter are not a switch.
      if(held && (Bisect.KeyHeld(KeyCode.Tab) || Bisect.KeyHeld(KeyCode.F4)
                  || Bisect.KeyHeld(KeyCode.Return))) { _altSpoilt = true; }
      // Alt+number is no switch either.
      if(held) for(var nk = KeyCode.Alpha0; nk <= KeyCode.Alpha9; nk++)
        if(Bisect.KeyHeld(nk)) { _altSpoilt = true; break; }
      var usable = !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible()
        && (Chat.instance == null || !Chat.instance.HasFocus())
        && !TextInput.IsVisible() && !Minimap.InTextInput() && !Minimap.IsOpen()
        && Player.m_localPlayer != null && !FoodRadial.Open;
      if(held && !usable && !ModeRadial.IsOpen) { _altSpoilt = true; }
      if(held && _altDown && !_altSpoilt && usable && !ModeRadial.IsOpen
         && Time.unscaledTime - _altSince >= VeldeVelPlugin.ModeWheelHold.Value
         && VeldeVelPlugin.ModeWheelHold.Value > 0f) { ModeRadial.Open(); }
      if(ModeRadial.IsOpen) {
        if(_altSpoilt || !usable) { ModeRadial.Close(); }
      }
      ModeRadial.Tick();
      if(!held && _altDown) {
        _altDown = false;
        if(ModeRadial.IsOpen) {
          var radial_k = ModeRadial.Close();
          // A negative result from Close means no choice was made, so Mode stays as it was.
          if(radial_k >= 0) { Mode = ModeRadial.ModeOf(radial_k); }
        } else if(!_altSpoilt && usable) {
          // Skip columns that have nothing to show.
          for(var step = 0; step < 4; step++) {
            // From Eaten it moves to Food, then Arrows, then Potions, skipping each one that isn't
            // usable. If none are, it lands back on Eaten, which always stops the loop; from
            // Potions it steps straight to Eaten.
            Mode = (HudMode)(((int)Mode + 1) % 4);
            if(Mode == HudMode.Eaten || Usable(Mode)) { break; }
          }
        }
      }
    }

    // Whether a mode has anything worth showing.
    internal static bool Usable(HudMode m) {
      // Without a local player's inventory, every mode reads as not usable, Eaten included.
      var inv = Player.m_localPlayer?.GetInventory();
      if(inv == null) { return false; }
      switch(m) {
        case HudMode.Potions:
          if(!On) { return false; }
          for(var i = 0; i < Count; i++) { if(In(inv, i) != null) { return true; } }
          return false;
        case HudMode.Food:
          if(!FoodColumn.Shown) { return false; }
          for(var i = 0; i < Count; i++) { if(FoodColumn.In(inv, i) != null) { return true; } }
          return false;
        case HudMode.Arrows:
          // An exception reading QuiverColumn.Shown counts as not shown.
          var aq = false; try { aq = QuiverColumn.Shown; } catch { }
          if(!aq) { return false; }
          for(var i = 0; i < Count; i++) { if(QuiverColumn.In(inv, i) != null) { return true; } }
          return false;
        default: return true;
      }
    }

    // The belt keys use the item in the shown column through the game's own UseItem, so
    // its rules and cooldowns apply.
    internal static void KeyTick() {
      // Each tick runs in its own catch, so a failure in either one is reported through Quiet.Warn
      // and still lets the belt keys work.
      try { AltTick(); } catch(System.Exception ex) { Quiet.Warn("Switch key: " + ex.Message); }
      try { BetterArcheryCompat.HudTick(); } catch(System.Exception ex) { Quiet.Warn("Better Archery HUD: " + ex.Message); }
      var player = Player.m_localPlayer;
      if(player == null || player.IsDead()) { return; }
      var i2 = -1;
      // If several belt keys go down in the same frame, the lowest slot index wins.
      for(var i = 0; i < Count; i++) {
        var k = Key(i);
        if(k != KeyCode.None && Bisect.KeyDown(k)) { i2 = i; break; }
      }
      if(i2 < 0) return;
      if(InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible()
         || Console.IsVisible() || Hud.InRadial()) { return; }
      if(Chat.instance != null && Chat.instance.HasFocus()) { return; }
      // The game's own input gate.
      var pc = player.GetComponent<PlayerController>();
      if(pc != null) {
        // The method is looked up by reflection and cached. A missing method, or a call that
        // throws, lets the key through; only a false result blocks it.
        _takeInput ??= AccessTools.Method(typeof(PlayerController), "TakeInput");
        try {
          if(_takeInput != null && _takeInput.Invoke(pc, new object[] { false })
               is bool keys_open && !keys_open) { return; }
        } catch {
        }
      }
      var inv = player.GetInventory();
      // Eaten and Food both use the food column.
      var food = Mode == HudMode.Eaten || Mode == HudMode.Food;
      // When the food column isn't shown, the key is dropped without a toast.
      if(food && !FoodColumn.Shown) { return; }
      var it = Mode == HudMode.Arrows ? QuiverColumn.In(inv, i2)
             : food ? FoodColumn.In(inv, i2) : In(inv, i2);
      if(it == null) {
        // An empty position names the column and key, for example "Potion slot 2 is empty".
        Toast.Show((Mode == HudMode.Arrows ? "Quiver slot " : food ? "Food slot " : "Potion slot ")
                   + KeyName(i2) + " is empty");
        return;
      }
      // The item is used through the player's own UseItem, so the game's own checks for it apply.
      player.UseItem(inv, it, true);
    }

    /// <summary>
    /// The cached TakeInput method, filled on the first belt key press that reaches the input gate.
    /// </summary>
    private static MethodInfo _takeInput;
    // The configured key per slot.
    private static KeyCode Key(int i) => i switch {
        1 => VeldeVelPlugin.BeltKey2.Value,
        0 => VeldeVelPlugin.BeltKey1.Value,
        _ => VeldeVelPlugin.BeltKey3.Value,
    };
  }
}
