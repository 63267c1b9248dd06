// Stand-in of the game's Hud (the in-game overlay: vitals bars, food icons, status effect list, guardian power, crosshair and hover text, build panel), written from the mod's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public RectTransform m_healthPanel;
    public GameObject m_healthBarRoot;
    public GameObject m_staminaBar2Root;
    public GameObject m_eitrBarRoot;
    public GameObject m_adrenalineBarRoot;
    public GuiBar m_healthBarFast;
    public GuiBar m_staminaBar2Fast;
    public GuiBar m_eitrBarFast;
    public GuiBar m_adrenalineBar;
    public TextMeshProUGUI m_healthText;
    public Image[] m_foodIcons = new Image[0];
    public Image[] m_foodBars = new Image[0];
    public TMP_Text[] m_foodTime = new TMP_Text[0];
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_statusEffectTemplate;
    public float m_statusEffectSpacing = 55f;
    public RectTransform m_gpRoot;
    public Image m_gpIcon;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;
    public GameObject m_actionBarRoot;
    public GuiBar m_actionProgress;
    public TMP_Text m_actionName;
    public Animator m_staggerAnimator;
    public GuiBar m_staggerProgress;
    public TextMeshProUGUI m_hoverName;
    public Image m_crosshair;
    public GameObject m_buildHud;
    public Image m_buildIcon;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public BuildUi m_buildUi;
    public GameObject m_pieceSelectionWindow;
    public RectTransform m_pieceHealthRoot;
    public GuiBar m_pieceHealthBar;
    private bool m_userHidden;
    private readonly List<RectTransform> m_statusEffects = new List<RectTransform>();
    private readonly List<StatusEffect> m_hudEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (m_pieceSelectionWindow != null) m_pieceSelectionWindow.SetActive(false);
        if (m_buildHud != null) m_buildHud.SetActive(false);
        if (m_statusEffectTemplate != null) m_statusEffectTemplate.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public void SetUserHidden(bool hidden) => m_userHidden = hidden;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InRadial() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_rootObject != null) m_rootObject.SetActive(!m_userHidden);
        var player = Player.m_localPlayer;
        if (player == null) return;
        UpdateHealth(player);
        UpdateFood(player);
        UpdateStatusEffects(player);
        UpdateGuardianPower(player);
        UpdateAdrenaline(player);
        UpdateActionProgress(player);
        UpdateStagger(player);
        // A bow draw of 0 is passed, and UpdateCrosshair ignores the value; the game uses it to
        // fill its bow-draw crosshair.
        UpdateCrosshair(player, 0f);
        UpdateBuild(player);
    }

    private void UpdateHealth(Player player)
    {
        if (m_healthBarFast != null) { m_healthBarFast.SetMaxValue(player.GetMaxHealth()); m_healthBarFast.SetValue(player.GetHealth()); }
        if (m_staminaBar2Fast != null) { m_staminaBar2Fast.SetMaxValue(player.GetMaxStamina()); m_staminaBar2Fast.SetValue(player.GetStamina()); }
        if (m_eitrBarRoot != null) m_eitrBarRoot.SetActive(player.GetMaxEitr() > 0f);
        if (m_eitrBarFast != null) { m_eitrBarFast.SetMaxValue(player.GetMaxEitr()); m_eitrBarFast.SetValue(player.GetEitr()); }
        if (m_healthText != null) m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
    }

    /// <summary>One icon per eaten food, its time left as minutes (or seconds under a minute) under it.</summary>
    private void UpdateFood(Player player)
    {
        var foods = player.GetFoods();
        for (int i = 0; i < m_foodIcons.Length; i++)
        {
            var icon = m_foodIcons[i];
            bool on = i < foods.Count;
            icon.gameObject.SetActive(on);
            if (i < m_foodTime.Length && m_foodTime[i] != null) m_foodTime[i].gameObject.SetActive(on);
            if (!on) continue;
            var f = foods[i];
            icon.sprite = f.m_item.GetIcon();
            icon.color = f.CanEatAgain() ? new Color(1f, 1f, 1f, 0.7f) : Color.white;
            if (i < m_foodTime.Length && m_foodTime[i] != null)
                m_foodTime[i].text = f.m_time >= 60f ? Mathf.CeilToInt(f.m_time / 60f) + "m" : Mathf.FloorToInt(f.m_time) + "s";
        }
    }

    /// <summary>A copy of the template per effect with an icon, laid out in a row.</summary>
    private void UpdateStatusEffects(Player player)
    {
        if (m_statusEffectListRoot == null || m_statusEffectTemplate == null) return;
        player.GetSEMan().GetHUDStatusEffects(m_hudEffects);
        while (m_statusEffects.Count > m_hudEffects.Count)
        {
            Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        while (m_statusEffects.Count < m_hudEffects.Count)
        {
            var rt = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            rt.gameObject.SetActive(true);
            m_statusEffects.Add(rt);
        }
        for (int i = 0; i < m_hudEffects.Count; i++)
        {
            var se = m_hudEffects[i];
            var rt = m_statusEffects[i];
            rt.anchoredPosition = new Vector2(-i * m_statusEffectSpacing, 0f);
            var icon = rt.Find("Icon")?.GetComponent<Image>();
            if (icon != null) icon.sprite = se.m_icon;
            var name = rt.Find("Name")?.GetComponent<TMP_Text>();
            if (name != null) name.text = se.m_name;
            var time = rt.Find("TimeText")?.GetComponent<TMP_Text>();
            if (time != null) time.text = se.m_ttl > 0f ? Mathf.CeilToInt(se.GetRemaningTime()) + "s" : "";
        }
    }

    private void UpdateGuardianPower(Player player)
    {
        if (m_gpRoot == null) return;
        player.GetGuardianPowerHUD(out var se, out float cooldown);
        m_gpRoot.gameObject.SetActive(se != null);
        if (se == null) return;
        if (m_gpIcon != null) { m_gpIcon.sprite = se.m_icon; m_gpIcon.color = cooldown <= 0f ? Color.white : new Color(1f, 0f, 1f, 0f); }
        if (m_gpName != null) m_gpName.text = se.m_name;
        if (m_gpCooldown != null) m_gpCooldown.text = cooldown > 0f ? Mathf.CeilToInt(cooldown) + "s" : "$hud_ready";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAdrenaline(Player player)
    {
        if (m_adrenalineBarRoot == null) return;
        float max = player.GetMaxAdrenaline();
        m_adrenalineBarRoot.SetActive(max > 0f);
        if (m_adrenalineBar != null) { m_adrenalineBar.SetMaxValue(max); m_adrenalineBar.SetValue(player.GetAdrenaline()); }
    }

    private void UpdateActionProgress(Player player)
    {
        if (m_actionBarRoot == null) return;
        string name = null; float progress = 0f;
        player.GetActionProgress(ref name, ref progress);
        m_actionBarRoot.SetActive(!string.IsNullOrEmpty(name));
        if (string.IsNullOrEmpty(name)) return;
        if (m_actionName != null) m_actionName.text = name;
        if (m_actionProgress != null) m_actionProgress.SetValue(progress);
    }

    private void UpdateStagger(Player player)
    {
        float s = player.GetStaggerPercentage();
        if (m_staggerAnimator != null) m_staggerAnimator.gameObject.SetActive(s > 0f);
        if (m_staggerProgress != null) m_staggerProgress.SetValue(s);
    }

    /// <summary>The hover text names what the player looks at (the world is not simulated: the host sets it with SetHoverText).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        if (m_hoverName != null) m_hoverName.text = Localization.instance.Localize(m_hoverText);
        if (m_crosshair != null) m_crosshair.color = string.IsNullOrEmpty(m_hoverText) ? new Color(1f, 1f, 1f, 0.5f) : Color.white;
    }

    private string m_hoverText = "";
    public void SetHoverText(string text) => m_hoverText = text ?? "";

    /// <summary>In build mode the panel shows the selected piece; BuildMenu (right button) opens and closes the piece menu; the aimed piece's health shows in its bar.</summary>
    private void UpdateBuild(Player player)
    {
        var wnt = player.GetHoveringPiece() != null ? player.GetHoveringPiece().GetComponent<WearNTear>() : null;
        if (m_pieceHealthRoot != null) m_pieceHealthRoot.gameObject.SetActive(wnt != null);
        if (wnt != null && m_pieceHealthBar != null) m_pieceHealthBar.SetValue(wnt.GetHealthPercentage());
        bool place = player.InPlaceMode();
        if (m_pieceSelectionWindow != null && (!place || ZInput.GetButtonDown("BuildMenu"))) m_pieceSelectionWindow.SetActive(place && !m_pieceSelectionWindow.activeSelf);
        if (m_buildHud != null) m_buildHud.SetActive(place);
        var piece = player.GetSelectedPiece();
        if (piece == null) return;
        if (m_buildIcon != null) m_buildIcon.sprite = piece.m_icon;
        if (m_buildSelection != null) m_buildSelection.text = piece.m_name;
        if (m_pieceDescription != null) m_pieceDescription.text = piece.m_description;
    }
}
