// Stand-in of the game's small GUI parts: GuiBar (a bar filled to value/max by its width) and UITooltip (hover text on a UI element, shown in a box made from its prefab), written from the mod's callers.
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public Color m_originalColor = Color.white;
    private float m_width = -1f;
    private float m_value = 1f;
    private float m_maxValue = 1f;

    private void Awake()
    {
        if (m_bar == null) return;
        if (m_width < 0f) m_width = m_bar.sizeDelta.x;
        var img = m_bar.GetComponent<Image>();
        if (img != null) m_originalColor = img.color;
    }

    public void SetMaxValue(float max) { m_maxValue = max; Apply(); }
    public void SetValue(float value) { m_value = value; Apply(); }
    public float GetSmoothValue() => m_value;

    public void SetColor(Color color)
    {
        var img = m_bar != null ? m_bar.GetComponent<Image>() : null;
        if (img != null) img.color = color;
    }

    public void ResetColor() => SetColor(m_originalColor);

    private void Apply()
    {
        if (m_bar == null) return;
        if (m_width < 0f) m_width = m_bar.sizeDelta.x;
        float f = m_maxValue > 0f ? Mathf.Clamp01(m_value / m_maxValue) : 0f;
        m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_width * f);
    }
}

/// <summary>While the pointer is over its element, shows one box made from m_tooltipPrefab (children "Topic" and "Text", localized) on the root canvas, its top-left corner at the pointer; the box shown is held in the static m_tooltip.</summary>
public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    private string m_text = "";
    private string m_topic = "";
    private static UITooltip m_current;
    private static GameObject m_tooltip;
    private static string s_shownTopic, s_shownText;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        m_anchor = anchor;
    }

    public string GetText() => m_text;
    public string GetTopic() => m_topic;

    public void OnPointerEnter(PointerEventData eventData) => m_current = this;
    public void OnPointerExit(PointerEventData eventData) { if (m_current == this) Close(); }
    private void OnDisable() { if (m_current == this) Close(); }

    private void LateUpdate()
    {
        if (m_current != this) return;
        if (m_tooltipPrefab == null || (m_text.Length == 0 && m_topic.Length == 0)) { HideBox(); return; }
        if (m_tooltip == null)
        {
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            m_tooltip = Instantiate(m_tooltipPrefab, canvas.rootCanvas.transform, false);
            m_tooltip.SetActive(true);
            s_shownTopic = s_shownText = null;
        }
        // The texts are written when they change, not every frame.
        if (m_topic != s_shownTopic || m_text != s_shownText)
        {
            s_shownTopic = m_topic;
            s_shownText = m_text;
            var topic = m_tooltip.transform.Find("Topic")?.GetComponent<TMP_Text>();
            var body = m_tooltip.transform.Find("Text")?.GetComponent<TMP_Text>();
            if (topic != null) topic.text = Localization.instance.Localize(m_topic);
            if (body != null) body.text = Localization.instance.Localize(m_text);
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)m_tooltip.transform);
        }
        var rt = (RectTransform)m_tooltip.transform;
        rt.pivot = new Vector2(0f, 1f);
        rt.position = Input.mousePosition;
    }

    private static void HideBox()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
    }

    private static void Close() { m_current = null; HideBox(); }
}
