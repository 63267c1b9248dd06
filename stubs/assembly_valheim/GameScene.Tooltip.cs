// Stand-in only: the game's item tooltip box, the prefab the inventory slots' UITooltip shows ("InventoryTooltip": a plate image with a vertical layout sized to its content, holding the texts "Topic" and "Text"; it lets the pointer through). Kept off every canvas, inactive, as a prefab.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameScene
{
    private static GameObject _tooltipPrefab;

    private static GameObject TooltipPrefab()
    {
        if (_tooltipPrefab != null) return _tooltipPrefab;
        var go = new GameObject("InventoryTooltip", typeof(RectTransform));
        go.SetActive(false);
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = new Vector2(320f, 120f);
        go.AddComponent<Image>().raycastTarget = false;
        go.AddComponent<CanvasGroup>().blocksRaycasts = false; // the box never takes the pointer from what it describes
        var lg = go.AddComponent<VerticalLayoutGroup>();
        lg.padding = new RectOffset(10, 10, 10, 10);
        lg.spacing = 6f;
        lg.childControlWidth = lg.childControlHeight = true;
        lg.childForceExpandWidth = true;
        lg.childForceExpandHeight = false;
        go.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var topic = Text("Topic", rt, "", 300f, 30f);
        topic.fontSize = 24f;
        var body = Text("Text", rt, "", 300f, 80f);
        body.fontSize = 18f;
        return _tooltipPrefab = go;
    }
}
