// Stand-in only: the menu's pages as the game's scene holds them (skills, compendium, trophies, achievements: each a framed box on the screen), the icon row that opens them (one button per page, wired in the editor to the InventoryGui method that opens it, and the PvP toggle), and the trophy and achievement element prefabs.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static partial class GameScene
{
    private static void BuildMenuPages(InventoryGui inv, Transform root)
    {
        // Skills: a frame holding the scrolling list of rows and its scrollbar.
        var skills = Rect("SkillsDialog", root, Screen.width, Screen.height);
        skills.gameObject.SetActive(false);
        var sk = skills.gameObject.AddComponent<SkillsDialog>();
        var frame = Img("Skills_frame", skills, 600f, 600f).rectTransform;
        var list = Rect("SkillList", frame, 540f, 520f);
        var sr = list.gameObject.AddComponent<ScrollRect>();
        sr.viewport = Rect("Viewport", list, 500f, 520f);
        sr.viewport.gameObject.AddComponent<RectMask2D>();
        sk.m_listRoot = sr.content = Rect("SkillElements", sr.viewport, 500f, 520f);
        var bar = Rect("Scrollbar", list, 12f, 520f);
        bar.anchoredPosition = new Vector2(264f, 0f);
        sk.scrollbar = sr.verticalScrollbar = bar.gameObject.AddComponent<Scrollbar>();
        sk.skillListScrollRect = sr;
        var skillEl = Template("SkillElement", skills, 500f, 60f, out var srt);
        Img("icon", srt, 40f, 40f).rectTransform.anchoredPosition = new Vector2(-220f, 0f);
        Text("name", srt).rectTransform.anchoredPosition = new Vector2(-100f, 10f);
        Text("leveltext", srt, "", 60f, 30f).rectTransform.anchoredPosition = new Vector2(200f, 10f);
        Bar("levelbar", srt, 300f, 10f).transform.localPosition = new Vector3(40f, -15f, 0f);
        sk.m_elementPrefab = skillEl;
        inv.m_skillsDialog = skills.gameObject;

        var texts = Rect("TextsDialog", root, Screen.width, Screen.height);
        texts.gameObject.SetActive(false);
        var td = texts.gameObject.AddComponent<TextsDialog>();
        var tframe = Rect("Texts_frame", texts, 600f, 600f);
        Img("bkg", tframe, 600f, 600f);
        td.m_listRoot = Rect("TextList", tframe, 200f, 500f);
        td.m_textArea = Text("TextArea", tframe, "", 380f, 500f);
        inv.m_textsDialog = texts.gameObject;

        inv.m_trophiesPanel = Rect("TrophiesFrame", root, Screen.width, Screen.height).gameObject;
        var trophies = Img("Trophies", inv.m_trophiesPanel.transform, 700f, 600f).rectTransform;
        inv.m_trophieListRoot = Rect("TrophyList", trophies, 660f, 540f);
        inv.m_trophiesPanel.SetActive(false);
        inv.m_achievementsPanel = Rect("AchievementsFrame", root, Screen.width, Screen.height).gameObject;
        var achievements = Img("Achievements", inv.m_achievementsPanel.transform, 700f, 600f).rectTransform;
        inv.m_achievementsListRoot = Rect("AchievementList", achievements, 660f, 540f);
        inv.m_achievementsPanel.SetActive(false);

        var el = Template("TrophyElement", inv.m_trophiesPanel.transform, 130f, 136f, out var ert);
        Img("icon", Img("icon_bkg", ert, 90f, 90f).transform, 80f, 80f);
        Text("name", ert, "", 126f, 30f).rectTransform.anchoredPosition = new Vector2(0f, -50f);
        Text("description", ert, "", 126f, 60f);
        inv.m_trophieElementPrefab = el;
        var ach = Template("AchievementElement", inv.m_achievementsPanel.transform, 130f, 136f, out var art);
        Img("icon", art, 80f, 80f);
        Text("name", art, "", 126f, 30f).rectTransform.anchoredPosition = new Vector2(0f, -50f);
        Text("description", art, "", 126f, 60f);
        inv.m_achievementElementPrefab = ach;

        // The icon row over the character panel.
        var row = Rect("Tabs", inv.m_player, 420f, 60f);
        row.anchoredPosition = new Vector2(0f, 250f);
        var opens = new UnityAction[] { inv.OnOpenSkills, inv.OnOpenTrophies, inv.OnOpenAchievements, inv.OnOpenTexts };
        var names = new[] { "Skills", "Trophies", "Achievements", "Texts" };
        for (int i = 0; i < opens.Length; i++)
        {
            var b = Rect(names[i], row, 50f, 50f);
            b.anchoredPosition = new Vector2(-160f + i * 80f, 0f);
            Img("bkg", b, 50f, 50f);
            var icon = Img("icon", b, 40f, 40f);
            // The page buttons get blank 32 by 32 sprites named after each page, where the game's
            // icon row shows drawn art.
            icon.sprite = Blank("icon_" + names[i].ToLowerInvariant());
            var btn = b.gameObject.AddComponent<Button>();
            btn.targetGraphic = icon;
            btn.onClick.AddPersistentListener(opens[i]);
        }
        var pvp = Rect("PVP", row, 50f, 50f);
        pvp.anchoredPosition = new Vector2(160f, 0f);
        var back = Img("bkg", pvp, 50f, 50f);
        back.sprite = Blank("pvp_off");
        var check = Img("Checkmark", pvp, 40f, 40f);
        check.sprite = Blank("pvp_on");
        var tg = pvp.gameObject.AddComponent<Toggle>();
        tg.targetGraphic = back;
        tg.graphic = check;
        tg.onValueChanged.AddPersistentListener(on => Player.m_localPlayer?.SetPVP(on));
    }
}
