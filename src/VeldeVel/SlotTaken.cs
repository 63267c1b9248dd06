using HarmonyLib;
using UnityEngine;

namespace VeldeVel;

internal static class SlotTaken
{
    /// <summary>
    /// Returns true when the equip must not go ahead. A true result can also mean the ring was
    /// moved to the spare slot instead. Only the local player is checked, and only while both
    /// options are on.
    /// </summary>
    internal static bool Blocked(Humanoid h, ItemDrop.ItemData item)
    {
        if (!VeldeVelPlugin.EquipOn || !VeldeVelPlugin.BlockSlotSwap.Value) return false;
        // An item that is already equipped passes, so taking things off is never blocked.
        if (h is not Player p || p != Player.m_localPlayer || item == null || item.m_equipped) return false;
        int slot = Equipment.SlotOf(item);
        if (slot < 0) return false;
        // A ring that is already worn can only be worn a second time from the spare ring slot.
        if (slot == 5 && Equipment.Doubled(p.GetInventory(), item, 5))
        {
            // The spare ring slot is column 6 of the row at index Rows. A duplicate ring anywhere
            // else is refused.
            if (!Equipment.Pos(item, out int x, out int y) || y != Equipment.Rows || x != 6)
            {
                Toast.Show("You already wear " + HoverTips.Localize(item.m_shared.m_name));
                return true;
            }
        }
        ItemDrop.ItemData worn = null;
        // Takes the first other equipped item in the same slot. With none, the equip goes ahead.
        foreach (ItemDrop.ItemData gi in p.GetInventory().GetAllItems())
        {
            if (gi != item && gi.m_equipped && Equipment.SlotOf(gi) == slot)
            {
                worn = gi;
                break;
            }
        }
        if (worn == null) return false;
        if (slot == 5)
        {
            Inventory inv = p.GetInventory();
            // The spare slot exists only when the grid is wider than 6 columns and taller than
            // Rows.
            ItemDrop.ItemData ring2 = Equipment.Width(inv) > 6 && Equipment.Height(inv) > Equipment.Rows ? Equipment.InSlot(inv, 6) : null;
            if (ring2 == item) return false; // the ring already sits in the spare slot
            if (ring2 == null && Equipment.Width(inv) > 6 && Equipment.Height(inv) > Equipment.Rows)
            {
                // An identical ring is refused; any other ring is moved into the free spare slot.
                if (worn.m_shared.m_name == item.m_shared.m_name)
                {
                    Toast.Show("You already wear " + HoverTips.Localize(item.m_shared.m_name));
                    return true;
                }
                // Returning true cancels the game's own equip. The ring is only moved.
                Equipment.MoveTo(inv, item, 6, Equipment.Rows);
                return true;
            }
        }
        // Reached for every other slot, and for a ring when the spare slot is taken or absent.
        Toast.Show(Equipment.Labels[slot] + " slot is in use: take off " + HoverTips.Localize(worn.m_shared.m_name) + " first");
        return true;
    }
}

[HarmonyPatch(typeof(Player), "ToggleEquipped")]
internal static class ToggleEquipped_SlotTaken
{
    private static bool _err;
    /// <summary>
    /// Returning false skips ToggleEquipped. On an error the game's own behaviour is kept, and only
    /// the first error is logged.
    /// </summary>
    private static bool Prefix(Player __instance, ItemDrop.ItemData item)
    {
        try { return !SlotTaken.Blocked(__instance, item); }
        catch (System.Exception e) { if (!_err) { _err = true; VeldeVelPlugin.Log.LogWarning("Slot check: " + e.Message); } }
        return true;
    }
}

[HarmonyPatch(typeof(Humanoid), "EquipItem")]
internal static class EquipItem_SlotTaken
{
    private static bool _err;
    /// <summary>
    /// When the original is skipped, __result is set to false so callers see a failed equip.
    /// </summary>
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        bool blocked = false;
        try { blocked = SlotTaken.Blocked(__instance, item); }
        catch (System.Exception e) { if (!_err) { _err = true; VeldeVelPlugin.Log.LogWarning("Slot check: " + e.Message); } }
        if (!blocked) return true;
        __result = false;
        return false;
    }
}

/// <summary>
/// A short notice over the open backpack on a canvas of its own, fading out after a few seconds.
/// </summary>
internal class Toast : MonoBehaviour
{
    private static Toast _it;
    private static Component[] _text;
    private static UnityEngine.UI.Image _plate;
    private float _until;

    /// <summary>
    /// There is one shared notice. Each call replaces its text and restarts the timer.
    /// </summary>
    public static void Show(string msg)
    {
        // Outside the backpack the base game message is the right channel.
        if (InventoryGui.instance == null || !InventoryGui.IsVisible())
        {
            try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msg); } catch { }
            return;
        }
        if (_it == null)
        {
            var go = new GameObject("RH_Toast", typeof(RectTransform));
            // It is created once and kept across scene loads, hence the null check on _it.
            DontDestroyOnLoad(go);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps the notice above other overlay canvases.
            c.sortingOrder = 32000;
            var sc = go.AddComponent<UnityEngine.UI.CanvasScaler>();
            sc.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920, 1080);
            // Scales by screen height only, against the 1080 reference.
            sc.matchWidthOrHeight = 1f;
            // Backdrop first so the warning draws on top of it. A default Image starts raycasting, so turn that off.
            var plateGo = new GameObject("Plate", typeof(RectTransform));
            plateGo.transform.SetParent(go.transform, false);
            _plate = plateGo.AddComponent<UnityEngine.UI.Image>();
            _plate.raycastTarget = false;
            Sprite tip = BackpackExtras.TipSprite();
            if (tip != null) { _plate.sprite = tip; _plate.type = UnityEngine.UI.Image.Type.Sliced; _plate.color = BackpackExtras.TipColor; }
            else { _plate.color = new Color(0.07f, 0.055f, 0.045f, 0.92f); var o = plateGo.AddComponent<UnityEngine.UI.Outline>(); o.effectColor = new Color(0.62f, 0.48f, 0.28f, 0.9f); o.effectDistance = new Vector2(1.5f, -1.5f); }
            var pr = (RectTransform)plateGo.transform;
            pr.anchorMax = pr.anchorMin = new Vector2(0.5f, 1f);
            pr.pivot = new Vector2(0.5f, 0.5f);
            _it = go.AddComponent<Toast>();
        }
        // The text is rebuilt when its objects have been destroyed. Unity's null check on the
        // first component catches that.
        if (_text == null || _text[0] == null) _text = GameText.Shadowed(_plate.transform, 24f, new Color(1f, 0.85f, 0.55f, 1f), true);
        GameText.Place(_text, Vector2.zero, msg, 900f, 24f, new Color(1f, 0.85f, 0.55f, 1f));
        // Size the plate to the text.
        float w = 60f;
        // The width is read by name because the text component type is not fixed. A missing
        // property counts as 400, and an error gives 520 in total.
        try { w += System.Convert.ToSingle(AccessTools.Property(_text[1].GetType(), "preferredWidth")?.GetValue(_text[1], null) ?? 400f); } catch { w = 520f; }
        var rt = (RectTransform)_plate.transform;
        // For text 300 wide the plate is 60 + 300 + 20 = 380, capped at 1000.
        rt.sizeDelta = new Vector2(Mathf.Min(w + 20f, 1000f), 60f);
        rt.anchoredPosition = new Vector2(0f, -170f);
        _it.gameObject.SetActive(true);
        // Unscaled time lets the notice fade even while the game is paused. It lasts 2.6 seconds
        // in all.
        _it._until = Time.unscaledTime + 2.6f;
        _it.SetAlpha(1f);
    }

    // Sliced sprite draws alpha = color.a * image color.a, so scale its own alpha or the fade is cut off at TipColor.a; the Outline fallback fades off its own color.
    private void SetAlpha(float a)
    {
        if (_plate != null) _plate.color = new Color(_plate.color.r, _plate.color.g, _plate.color.b, (_plate.sprite != null ? BackpackExtras.TipColor.a : 0.92f) * a);
        if (_text != null) foreach (var c in _text) if (c is UnityEngine.UI.Graphic gr) gr.canvasRenderer.SetAlpha(a);
        if (_plate != null) _plate.canvasRenderer.SetAlpha(a);
    }

    private void Update()
    {
        float left = _until - Time.unscaledTime;
        // Deactivating stops Update until the next Show.
        if (left <= 0f) { gameObject.SetActive(false); return; }
        // Fades over the last half second, so 0.25 s left gives alpha 0.5.
        SetAlpha(Mathf.Clamp01(left / 0.5f));
    }
}
