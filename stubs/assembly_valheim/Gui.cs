// Stand-in of the game's small GUI parts: GuiBar (a bar filled to value/max by its width) and UITooltip (hover text on a UI element), written from the mod's callers.
using UnityEngine;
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

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    private string m_text = "";
    private string m_topic = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        m_anchor = anchor;
    }

    public string GetText() => m_text;
    public string GetTopic() => m_topic;
}
