// Stand-in of the game's menu pages: SkillsDialog (the skill list), TextsDialog (the compendium), written from the mod's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public ScrollRect skillListScrollRect;
    public Scrollbar scrollbar;
    private float m_spacing = 80f;
    private List<GameObject> m_elements = new List<GameObject>();

    /// <summary>One row per skill the player has: icon, name, level text and a level bar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (var e in m_elements) Destroy(e);
        m_elements.Clear();
        if (player == null || player.GetSkills() == null || m_elementPrefab == null || m_listRoot == null) return;
        var skills = player.GetSkills().GetSkillList();
        for (int i = 0; i < skills.Count; i++)
        {
            var s = skills[i];
            var go = Instantiate(m_elementPrefab, m_listRoot);
            go.SetActive(true);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(0f, -i * m_spacing);
            var icon = go.transform.Find("icon")?.GetComponent<Image>();
            if (icon != null) icon.sprite = s.m_info.m_icon;
            var name = go.transform.Find("name")?.GetComponent<TMP_Text>();
            // The row shows the raw $skill_ token; the game localizes it before setting the text.
            if (name != null) name.text = "$skill_" + s.m_info.m_skill.ToString().ToLower();
            var level = go.transform.Find("leveltext")?.GetComponent<TMP_Text>();
            if (level != null) level.text = ((int)s.m_level).ToString();
            var bar = go.transform.Find("levelbar")?.GetComponent<GuiBar>();
            if (bar != null) bar.SetValue(s.m_level / 100f);
            m_elements.Add(go);
        }
        m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, skills.Count * m_spacing);
    }
}

public class TextsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public TextMeshProUGUI m_textArea;
    public ScrollRect m_leftScrollRect;
    private readonly List<KeyValuePair<string, string>> m_texts = new List<KeyValuePair<string, string>>();

    public void AddText(string topic, string text) => m_texts.Add(new KeyValuePair<string, string>(topic, text));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_textArea != null && m_texts.Count > 0 && string.IsNullOrEmpty(m_textArea.text)) m_textArea.text = m_texts[0].Value;
    }
}
