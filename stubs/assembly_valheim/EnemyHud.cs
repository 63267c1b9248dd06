// Stand-in of the game's EnemyHud (a health bar with name over each creature near the player), written from the mod's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public GameObject m_baseHudBoss;
    public float m_maxShowDistance = 10f;
    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public GuiBar m_healthFast;
        public GuiBar m_healthFastFriendly;
        public GuiBar m_healthSlow;
        public TextMeshProUGUI m_healthText;
        public TextMeshProUGUI m_name;
        /// <summary>
        /// Nothing in this stub advances or reads this timer, which the game uses for huds shown on
        /// hover.
        /// </summary>
        public float m_hoverTimer = 99999f;
    }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var c in Character.GetAllCharacters())
            if (c != player && !c.IsPlayer() && Vector3.Distance(c.transform.position, player.transform.position) < m_maxShowDistance) ShowHud(c);
        UpdateHuds(player, Time.deltaTime);
    }

    private void ShowHud(Character c)
    {
        if (m_huds.ContainsKey(c) || m_baseHud == null) return;
        var go = Instantiate(c.IsBoss() && m_baseHudBoss != null ? m_baseHudBoss : m_baseHud, m_hudRoot != null ? m_hudRoot.transform : transform);
        go.SetActive(true);
        var hd = new HudData { m_character = c, m_gui = go };
        hd.m_healthFast = go.transform.Find("Health/health_fast")?.GetComponent<GuiBar>();
        hd.m_healthFastFriendly = go.transform.Find("Health/health_fast_friendly")?.GetComponent<GuiBar>();
        hd.m_healthSlow = go.transform.Find("Health/health_slow")?.GetComponent<GuiBar>();
        // A tamed creature shows the friendly fill, any other the foe fill.
        hd.m_healthFast?.gameObject.SetActive(!c.IsTamed());
        hd.m_healthFastFriendly?.gameObject.SetActive(c.IsTamed());
        hd.m_healthText = go.transform.Find("Health/HealthText")?.GetComponent<TextMeshProUGUI>();
        hd.m_name = go.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
        if (hd.m_name != null) hd.m_name.text = c.m_name;
        m_huds[c] = hd;
    }

    /// <summary>Bars follow their creature's health; huds of dead, gone or far creatures are removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        var gone = new List<Character>();
        foreach (var kv in m_huds)
        {
            var c = kv.Key;
            var hd = kv.Value;
            if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            {
                gone.Add(c);
                Destroy(hd.m_gui);
                continue;
            }
            float pct = c.GetHealthPercentage();
            var bar = c.IsTamed() ? hd.m_healthFastFriendly : hd.m_healthFast;
            if (bar != null) bar.SetValue(pct);
            if (hd.m_healthSlow != null) hd.m_healthSlow.SetValue(pct);
            if (hd.m_healthText != null) hd.m_healthText.text = Mathf.CeilToInt(c.GetHealth()).ToString();
        }
        foreach (var c in gone) m_huds.Remove(c);
    }
}
