// Stand-in of the game's MessageHud (centre and corner messages, unlock pop-ups) and KeyHints (the key hint panel), written from the mod's callers.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TextMeshProUGUI m_messageText;
    public TextMeshProUGUI m_messageCenterText;
    public GameObject m_unlockMsgPrefab;
    public float m_maxUnlockMsgSpace = 110f;
    public float m_messageTime = 4f;
    private List<GameObject> m_unlockMessages = new List<GameObject>();
    private readonly List<string> m_log = new List<string>();
    private float m_msgTimer;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool localize = true, bool fromServer = false)
    {
        // The localize, icon and fromServer arguments are ignored, so the text stays untranslated,
        // whereas the game localizes it when localize is set.
        if (amount > 1) text += " x" + amount;
        m_log.Add(text);
        var t = type == MessageType.Center ? m_messageCenterText : m_messageText;
        if (t != null) t.text = text;
        m_msgTimer = m_messageTime;
    }

    /// <summary>Every message shown, oldest first.</summary>
    public List<string> GetMessages() => m_log;

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        // The description argument is ignored in this stub, while the game's pop-up shows it under
        // the topic.
        if (m_unlockMsgPrefab == null) return;
        var go = Instantiate(m_unlockMsgPrefab, transform);
        go.SetActive(true);
        ((RectTransform)go.transform).anchoredPosition = new Vector2(0f, -m_unlockMessages.Count * m_maxUnlockMsgSpace);
        var title = go.transform.Find("Topic")?.GetComponent<TMP_Text>();
        if (title != null) title.text = topic;
        m_unlockMessages.Add(go);
    }

    private void Update()
    {
        if (m_msgTimer <= 0f) return;
        m_msgTimer -= Time.deltaTime;
        if (m_msgTimer > 0f) return;
        if (m_messageCenterText != null) m_messageCenterText.text = "";
        if (m_messageText != null) m_messageText.text = "";
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;
    public GameObject m_inventoryHints;
    public GameObject m_combatHints;
    private bool m_keyHintsEnabled = true;

    private void Awake() { instance = this; ApplySettings(); }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The player's setting: on.</summary>
    public void ApplySettings() { m_keyHintsEnabled = true; }

    private void Update()
    {
        bool inv = InventoryGui.IsVisible();
        if (m_inventoryHints != null) m_inventoryHints.SetActive(m_keyHintsEnabled && inv);
        if (m_combatHints != null) m_combatHints.SetActive(m_keyHintsEnabled && !inv);
        if (m_buildHints != null) m_buildHints.SetActive(m_keyHintsEnabled && !inv && Player.m_localPlayer != null && Player.m_localPlayer.GetSelectedPiece() != null);
    }
}
