// Stand-in only: builds, in code, the objects the game's loaded scene would hold (GUI canvas, Hud, InventoryGui, Minimap, the HUD singletons, ZNet, ObjectDB, Game, EnvMan and a local Player), with the game's object names, and (Portal, Boat) the world pieces a test places. Each object is made inactive, given its component and fields, then activated, so Awake sees them as in a loaded scene.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static partial class GameScene
{
    /// <summary>The "GUI" overlay canvas every game panel hangs under.</summary>
    public static Canvas Gui { get; private set; }

    public static void Load()
    {
        var world = new GameObject("_GameMain");
        world.SetActive(false);
        world.AddComponent<ZNet>();
        world.AddComponent<ObjectDB>();
        var game = world.AddComponent<Game>();
        world.AddComponent<EnvMan>();
        var cam = new GameObject("Main Camera");
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        cam.transform.SetParent(world.transform, false);
        world.SetActive(true);

        var gui = new GameObject("GUI", typeof(RectTransform));
        gui.SetActive(false);
        Gui = gui.AddComponent<Canvas>();
        Gui.renderMode = RenderMode.ScreenSpaceOverlay;
        gui.AddComponent<GraphicRaycaster>();
        var root = (RectTransform)gui.transform;
        root.sizeDelta = new Vector2(Screen.width, Screen.height);
        var es = new GameObject("EventSystem");
        es.AddComponent<EventSystem>();

        BuildHud(root);
        BuildInventoryGui(root);
        BuildMinimap(root);
        BuildSingletons(root);
        gui.SetActive(true);

        game.m_playerPrefab = PlayerPrefab();
        var player = Object.Instantiate(game.m_playerPrefab);
        player.name = "Player";
        Player.m_localPlayer = player.GetComponent<Player>();
        player.SetActive(true);
    }

    // ---- helpers ----

    private static RectTransform Rect(string name, Transform parent, float w = 100f, float h = 100f)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    /// <summary>A button with its backing image, at pos in its parent.</summary>
    private static Button Pressable(string name, Transform parent, float w, float h, Vector2 pos)
    {
        var rt = Rect(name, parent, w, h);
        rt.anchoredPosition = pos;
        rt.gameObject.AddComponent<Image>();
        return rt.gameObject.AddComponent<Button>();
    }

    private static Image Img(string name, Transform parent, float w = 32f, float h = 32f) => Rect(name, parent, w, h).gameObject.AddComponent<Image>();

    private static TextMeshProUGUI Text(string name, Transform parent, string text = "", float w = 160f, float h = 30f)
    {
        var t = Rect(name, parent, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    /// <summary>A bar: the object carries the GuiBar, its child "bar" is the filled Image.</summary>
    private static GuiBar Bar(string name, Transform parent, float w = 200f, float h = 16f)
    {
        var rt = Rect(name, parent, w, h);
        var fill = Img("bar", rt, w, h);
        var bar = rt.gameObject.AddComponent<GuiBar>();
        bar.m_bar = fill.rectTransform;
        return bar;
    }

    private static GameObject Template(string name, Transform parent, float w, float h, out RectTransform rt)
    {
        rt = Rect(name, parent, w, h);
        rt.gameObject.SetActive(false);
        return rt.gameObject;
    }

    // ---- Hud ----

    private static void BuildHud(Transform gui)
    {
        var hudRt = Rect("hud", gui, Screen.width, Screen.height);
        var go = hudRt.gameObject;
        go.SetActive(false);
        var hud = go.AddComponent<Hud>();
        var rootRt = Rect("hudroot", hudRt, Screen.width, Screen.height);
        hud.m_rootObject = rootRt.gameObject;

        var health = Rect("healthpanel", rootRt, 300f, 120f);
        hud.m_healthPanel = health;
        Img("healthicon", health);
        Img("foodicon (1)", health);
        hud.m_healthBarRoot = Rect("Health", health, 220f, 24f).gameObject;
        hud.m_healthBarFast = Bar("health_fast", hud.m_healthBarRoot.transform, 220f, 24f);
        hud.m_healthText = Text("HealthText", hud.m_healthBarRoot.transform, "");
        var icons = new List<Image>();
        var times = new List<TMP_Text>();
        for (int i = 0; i < 3; i++)
        {
            // A slot with its backing: the icon and its timer text under it.
            var slot = Img("food" + i, health, 44f, 44f);
            slot.rectTransform.anchoredPosition = new Vector2(i * 48f, 60f);
            var icon = Img("foodicon", slot.transform, 40f, 40f);
            icons.Add(icon);
            times.Add(Text("time", slot.transform, "", 40f, 16f));
        }
        hud.m_foodIcons = icons.ToArray();
        hud.m_foodTime = times.ToArray();

        hud.m_staminaBar2Root = Rect("staminapanel", rootRt, 220f, 20f).gameObject;
        hud.m_staminaBar2Fast = Bar("stamina_fast", hud.m_staminaBar2Root.transform, 220f, 20f);
        hud.m_eitrBarRoot = Rect("eitrpanel", rootRt, 220f, 20f).gameObject;
        hud.m_eitrBarFast = Bar("eitr_fast", hud.m_eitrBarRoot.transform, 220f, 20f);
        hud.m_adrenalineBarRoot = Rect("AdrenalineBar", rootRt, 220f, 12f).gameObject;
        hud.m_adrenalineBar = Bar("adrenaline", hud.m_adrenalineBarRoot.transform, 220f, 12f);

        hud.m_statusEffectListRoot = Rect("StatusEffects", rootRt, 400f, 60f);
        var se = Rect("StatusEffectTemplate", hud.m_statusEffectListRoot, 50f, 50f);
        Img("Icon", se, 40f, 40f);
        Text("Name", se);
        Text("TimeText", se);
        hud.m_statusEffectTemplate = se;

        hud.m_gpRoot = Rect("GuardianPower", rootRt, 64f, 64f);
        hud.m_gpIcon = Img("GuardianIcon", hud.m_gpRoot, 48f, 48f);
        hud.m_gpName = Text("Name", hud.m_gpRoot);
        hud.m_gpCooldown = Text("TimeText", hud.m_gpRoot);

        hud.m_actionBarRoot = Rect("ActionProgress", rootRt, 200f, 20f).gameObject;
        hud.m_actionProgress = Bar("bar", hud.m_actionBarRoot.transform);
        hud.m_actionName = Text("Name", hud.m_actionBarRoot.transform);
        var stagger = Rect("StaggerBar", rootRt, 200f, 10f);
        hud.m_staggerAnimator = stagger.gameObject.AddComponent<Animator>();
        hud.m_staggerProgress = Bar("StaggerProgress", stagger);

        var crosshair = Rect("crosshair", rootRt, 10f, 10f);
        hud.m_crosshair = crosshair.gameObject.AddComponent<Image>();
        hud.m_hoverName = Text("HoverName", crosshair, "", 300f, 60f);

        var bar = Rect("HotKeyBar", rootRt, 560f, 70f);
        var hk = bar.gameObject.AddComponent<HotkeyBar>();
        hk.m_elementPrefab = SlotPrefab("HotkeyElement", bar, false);
        var hkRt = (RectTransform)hk.m_elementPrefab.transform; // slots hang from the bar's top-left corner
        hkRt.anchorMin = hkRt.anchorMax = hkRt.pivot = new Vector2(0f, 1f);

        hud.m_buildHud = Rect("BuildHud", rootRt, 400f, 200f).gameObject;
        var sel = Rect("SelectedInfo", hud.m_buildHud.transform, 300f, 80f);
        hud.m_buildIcon = Img("selected_piece", sel, 64f, 64f);
        hud.m_buildSelection = Text("Name", sel);
        hud.m_pieceDescription = Text("Info", sel, "", 300f, 60f);
        var window = Rect("PieceSelection", rootRt, 600f, 400f);
        hud.m_pieceSelectionWindow = window.gameObject;
        hud.m_buildUi = window.gameObject.AddComponent<BuildUi>();
        BuildMenu(window, hud.m_buildUi);
        hud.m_pieceHealthRoot = Rect("PieceHealthRoot", rootRt, 100f, 10f);
        hud.m_pieceHealthBar = Bar("PieceHealthBar", hud.m_pieceHealthRoot, 100f, 10f);

        go.SetActive(true);
    }

    /// <summary>A grid or hotbar slot: icon, amount, quality, binding, durability bar, equiped, queued, selected; an InventoryElement on inventory slots.</summary>
    private static GameObject SlotPrefab(string name, Transform parent, bool inventory)
    {
        var t = Template(name, parent, 64f, 64f, out var rt);
        rt.gameObject.AddComponent<Image>();
        var icon = Img("icon", rt, 56f, 56f);
        var amount = Text("amount", rt, "", 60f, 20f);
        var quality = Text("quality", rt, "", 20f, 20f);
        Text("binding", rt, "", 20f, 20f);
        var dur = Bar("durability", rt, 56f, 6f);
        var eq = Img("equiped", rt, 64f, 64f);
        var queued = Img("queued", rt, 64f, 64f);
        var selected = Img("selected", rt, 64f, 64f);
        selected.gameObject.SetActive(false);
        if (inventory)
        {
            var el = rt.gameObject.AddComponent<InventoryElement>();
            el.m_icon = icon;
            el.m_amount = amount;
            el.m_quality = quality;
            el.m_durability = dur;
            el.m_equiped = eq;
            el.m_queued = queued;
            el.m_selected = selected;
            el.m_dropFocus = Img("dropfocus", rt, 64f, 64f);
            el.m_tooltip = rt.gameObject.AddComponent<UITooltip>();
            el.m_tooltip.m_tooltipPrefab = TooltipPrefab();
        }
        return t;
    }

    // ---- InventoryGui ----

    private static void BuildInventoryGui(Transform gui)
    {
        var screen = Rect("Inventory_screen", gui, Screen.width, Screen.height);
        var go = screen.gameObject;
        go.SetActive(false);
        var inv = go.AddComponent<InventoryGui>();
        var anim = go.AddComponent<Animator>();   // the menu's opening animation, a quarter second on unscaled time
        anim.updateMode = AnimatorUpdateMode.UnscaledTime;
        anim.stateLengths[InventoryGui.OpenState] = 0.25f;
        var root = Rect("root", screen, Screen.width, Screen.height);
        inv.m_inventoryRoot = root.gameObject;

        // As in the game's menu: the backpack top left of centre, a container under it, the crafting board to their right.
        inv.m_player = Rect("Player", root, 600f, 420f);
        inv.m_player.anchoredPosition = new Vector2(-300f, 250f);
        inv.m_player.gameObject.AddComponent<Image>().sprite = Blank("panel_bkg"); // the panel's art
        inv.m_playerGrid = Grid("PlayerGrid", inv.m_player);
        inv.m_playerName = Text("Name", inv.m_player); // the name and the armour and weight figures sit in the panel's top strip, above the grid
        inv.m_playerName.rectTransform.anchoredPosition = new Vector2(0f, 190f);
        inv.m_armor = Text("Armor", inv.m_player, "", 60f, 30f);
        inv.m_armor.rectTransform.anchoredPosition = new Vector2(-260f, 190f);
        inv.m_weight = Text("Weight", inv.m_player, "", 60f, 30f);
        inv.m_weight.rectTransform.anchoredPosition = new Vector2(260f, 190f);
        inv.m_dropButton = Rect("Drop", root, 80f, 80f).gameObject.AddComponent<Button>();

        inv.m_container = Rect("Container", root, 600f, 300f);
        inv.m_container.anchoredPosition = new Vector2(-300f, -150f);
        inv.m_containerGrid = Grid("ContainerGrid", inv.m_container);
        inv.m_containerName = Text("container_name", inv.m_container);
        inv.m_containerWeight = Text("Weight", inv.m_container);
        inv.m_takeAllButton = Img("TakeAll", inv.m_container, 120f, 40f).gameObject.AddComponent<Button>();
        inv.m_stackAllButton = Rect("StackAll", inv.m_container, 120f, 40f).gameObject.AddComponent<Button>();

        inv.m_crafting = Rect("Crafting", root, 560f, 500f);
        inv.m_crafting.anchoredPosition = new Vector2(620f, 100f);
        inv.m_tabCraft = Pressable("TabCraft", inv.m_crafting, 120f, 40f, new Vector2(-220f, 225f));
        Text("Text", inv.m_tabCraft.transform, "Craft", 120f, 40f);
        inv.m_tabUpgrade = Pressable("TabUpgrade", inv.m_crafting, 120f, 40f, new Vector2(-90f, 225f));
        var list = Rect("RecipeList", inv.m_crafting, 240f, 400f);
        list.anchoredPosition = new Vector2(-150f, -20f);
        inv.m_recipeListRoot = Rect("Recipes", list, 240f, 400f);
        var recipe = Template("RecipeElement", inv.m_crafting, 240f, 30f, out var rrt);
        rrt.gameObject.AddComponent<Image>();
        rrt.gameObject.AddComponent<Button>();
        Img("icon", rrt, 28f, 28f);
        Text("name", rrt, "", 200f, 28f);
        Img("selected", rrt, 240f, 30f).gameObject.SetActive(false);
        inv.m_recipeElementPrefab = recipe;
        var desc = Rect("Decription", inv.m_crafting, 280f, 400f);
        desc.anchoredPosition = new Vector2(130f, -20f);
        inv.m_recipeIcon = Img("icon", desc, 64f, 64f);
        inv.m_recipeName = Text("name", desc);
        inv.m_recipeDecription = Text("Description", desc, "", 260f, 200f);
        var reqs = Rect("Requirements", desc, 280f, 80f);
        var slots = new List<GameObject>();
        for (int i = 0; i < 4; i++)
        {
            var r = Rect("res_bkg", reqs, 70f, 70f);
            r.gameObject.AddComponent<Image>();
            Img("res_icon", r, 48f, 48f);
            Text("res_name", r, "", 70f, 16f);
            Text("res_amount", r, "", 70f, 16f);
            r.gameObject.SetActive(false);
            slots.Add(r.gameObject);
        }
        inv.m_recipeRequirementList = slots.ToArray();
        inv.m_craftButton = Pressable("CraftButton", desc, 160f, 40f, new Vector2(0f, -175f));
        inv.m_repairPanel = Rect("RepairSimple", inv.m_crafting, 60f, 60f);
        inv.m_repairPanel.anchoredPosition = new Vector2(250f, 215f);
        inv.m_repairButton = Pressable("RepairButton", inv.m_repairPanel, 60f, 60f, Vector2.zero);
        var station = Rect("StationInfo", inv.m_crafting, 240f, 40f);
        station.anchoredPosition = new Vector2(110f, 225f);
        inv.m_craftingStationName = Text("StationName", station);
        inv.m_craftingStationLevelRoot = Rect("StationLevel", station, 40f, 40f);

        var split = Rect("SplitDialog", root, 300f, 150f);
        split.gameObject.SetActive(false);
        var sd = split.gameObject.AddComponent<SplitDialog>();
        sd.m_splitAmount = Text("amount", split);
        sd.m_okButton = Img("OkButton", split, 80f, 30f).gameObject.AddComponent<Button>();
        inv.m_splitDialog = sd;
        inv.m_variantDialog = Rect("VariantDialog", root, 300f, 200f).gameObject;
        inv.m_variantDialog.SetActive(false);

        BuildMenuPages(inv, root);

        go.SetActive(true);
    }

    private static InventoryGrid Grid(string name, Transform parent)
    {
        var rt = Rect(name, parent, 560f, 280f);
        var grid = rt.gameObject.AddComponent<InventoryGrid>();
        grid.m_gridRoot = Rect("Root", rt, 560f, 280f);
        grid.m_elementPrefab = SlotPrefab("InventoryElement", rt, true);
        // As in the game, the cells are laid from the root's top-left, and the root from the grid's.
        var el = (RectTransform)grid.m_elementPrefab.transform;
        grid.m_gridRoot.anchorMin = grid.m_gridRoot.anchorMax = grid.m_gridRoot.pivot = el.anchorMin = el.anchorMax = new Vector2(0f, 1f);
        return grid;
    }

    // ---- Minimap ----

    private static void BuildMinimap(Transform gui)
    {
        var rt = Rect("Minimap", gui, Screen.width, Screen.height);
        rt.gameObject.SetActive(false);
        var mm = rt.gameObject.AddComponent<Minimap>();
        var small = Rect("small", rt, 256f, 256f);
        small.gameObject.AddComponent<Image>();
        mm.m_smallRoot = small.gameObject;
        var smap = Rect("map", small, 256f, 256f);
        mm.m_mapImageSmall = smap.gameObject.AddComponent<RawImage>();
        mm.m_smallMarker = Img("player_marker", smap, 16f, 16f).rectTransform;
        Img("wind_marker", smap, 16f, 16f);
        mm.m_biomeNameSmall = Text("small_biome", small);
        mm.m_pinRootSmall = Rect("pin_root", smap, 256f, 256f);

        var large = Rect("large", rt, 1000f, 1000f);
        mm.m_largeRoot = large.gameObject;
        var lmap = Rect("map", large, 1000f, 1000f);
        mm.m_mapImageLarge = lmap.gameObject.AddComponent<RawImage>();
        mm.m_largeMarker = Img("player_marker", lmap, 24f, 24f).rectTransform;
        mm.m_pinRootLarge = Rect("pin_root", lmap, 1000f, 1000f);
        mm.m_pinNameRootLarge = Rect("pin_name_root", lmap, 1000f, 1000f);
        var hints = Rect("KeyHints", large, 400f, 40f);
        mm.m_hints.Add(Text("hint", hints).gameObject);
        mm.m_smallShipMarker = Img("ship_marker", smap, 16f, 16f).rectTransform;
        mm.m_largeShipMarker = Img("ship_marker", lmap, 24f, 24f).rectTransform;
        mm.m_smallShipMarker.gameObject.SetActive(false);
        mm.m_largeShipMarker.gameObject.SetActive(false);
        // Each pin kind's picture (blank), and the pin list: a button per kind players place, with its picture and selection frame.
        foreach (Minimap.PinType t in System.Enum.GetValues(typeof(Minimap.PinType)))
            mm.m_icons.Add(new Minimap.SpriteData { m_name = t, m_icon = Blank("mapicon_" + t) });
        var kinds = new[] { Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2, Minimap.PinType.Icon3, Minimap.PinType.Icon4 };
        var presses = new UnityEngine.Events.UnityAction[] { mm.OnPressedIcon0, mm.OnPressedIcon1, mm.OnPressedIcon2, mm.OnPressedIcon3, mm.OnPressedIcon4 };
        var panel = Rect("IconPanel", large, 300f, 50f);
        panel.anchoredPosition = new Vector2(0f, -470f); // along the big map's bottom edge
        var row = panel.gameObject.AddComponent<HorizontalLayoutGroup>(); // the buttons side by side, added ones after
        row.spacing = 4f;
        row.childControlWidth = row.childControlHeight = row.childForceExpandWidth = row.childForceExpandHeight = false;
        var frames = new Image[kinds.Length];
        for (int i = 0; i < kinds.Length; i++)
        {
            var b = Rect("Icon" + i, panel, 48f, 48f);
            b.gameObject.AddComponent<Image>();
            b.gameObject.AddComponent<Button>().onClick.AddListener(presses[i]);
            Img("Icon", b, 40f, 40f).sprite = mm.m_icons[(int)kinds[i]].m_icon;
            frames[i] = Img("Selected", b, 48f, 48f);
        }
        mm.m_selectedIcon0 = frames[0]; mm.m_selectedIcon1 = frames[1]; mm.m_selectedIcon2 = frames[2]; mm.m_selectedIcon3 = frames[3]; mm.m_selectedIcon4 = frames[4];
        rt.gameObject.SetActive(true);
    }

    /// <summary>
    /// Each sprite made here is an unpainted 32 by 32 texture that carries only the given name,
    /// where the game's sprites hold drawn art.
    /// </summary>
    private static Sprite Blank(string name)
    {
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        var s = Sprite.Create(tex, new UnityEngine.Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
        s.name = name;
        return s;
    }

    // ---- world pieces ----

    /// <summary>A portal standing at pos with its tag, as the game spawns the piece.</summary>
    public static TeleportWorld Portal(Vector3 pos, string tag)
    {
        var go = new GameObject("portal_wood");
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        go.AddComponent<WearNTear>();
        var portal = go.AddComponent<TeleportWorld>();
        go.SetActive(true);
        portal.SetText(tag);
        return portal;
    }

    /// <summary>A boat floating at pos.</summary>
    public static Ship Boat(Vector3 pos)
    {
        var go = new GameObject("Karve");
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        go.AddComponent<WearNTear>();
        var ship = go.AddComponent<Ship>();
        BoatStorage(ship);
        go.SetActive(true);
        return ship;
    }

    // ---- the other HUD singletons ----

    private static void BuildSingletons(Transform gui)
    {
        var eh = Rect("EnemyHud", gui, Screen.width, Screen.height);
        eh.gameObject.SetActive(false);
        var enemy = eh.gameObject.AddComponent<EnemyHud>();
        enemy.m_hudRoot = Rect("HudRoot", eh, Screen.width, Screen.height).gameObject;
        var baseHud = Template("BaseHud", eh, 120f, 30f, out var bh);
        Text("Name", bh);
        var hp = Rect("Health", bh, 100f, 8f);
        Bar("health_fast", hp, 100f, 8f);
        Bar("health_fast_friendly", hp, 100f, 8f);
        Bar("health_slow", hp, 100f, 8f);
        Text("HealthText", hp).gameObject.SetActive(false); // a creature's bar carries no number
        enemy.m_baseHud = baseHud;
        eh.gameObject.SetActive(true);

        var kh = Rect("KeyHints", gui, 400f, 300f);
        kh.gameObject.SetActive(false);
        var hints = kh.gameObject.AddComponent<KeyHints>();
        hints.m_combatHints = Rect("CombatHints", kh, 400f, 100f).gameObject;
        hints.m_inventoryHints = Rect("InventoryHints", kh, 400f, 100f).gameObject;
        hints.m_buildHints = Rect("BuildHints", kh, 400f, 100f).gameObject;
        kh.gameObject.SetActive(true);

        var mh = Rect("MessageHud", gui, Screen.width, Screen.height);
        mh.gameObject.SetActive(false);
        var msg = mh.gameObject.AddComponent<MessageHud>();
        msg.m_messageText = Text("TopLeftMessage", mh, "", 600f, 40f);
        msg.m_messageCenterText = Text("CenterMessage", mh, "", 800f, 40f);
        msg.m_messageText.raycastTarget = msg.m_messageCenterText.raycastTarget = false; // messages don't catch clicks
        var unlock = Template("UnlockMessage", mh, 300f, 100f, out var um);
        Img("Icon", um, 64f, 64f);
        Text("Topic", um);
        Text("Description", um);
        msg.m_unlockMsgPrefab = unlock;
        mh.gameObject.SetActive(true);

        var chat = Rect("Chat", gui, 500f, 300f);
        chat.gameObject.SetActive(false);
        Rect("Input", chat, 500f, 30f).gameObject.AddComponent<TMP_InputField>();
        chat.gameObject.AddComponent<Chat>();
        chat.gameObject.SetActive(true);

        var ti = Rect("TextInput", gui, 500f, 200f);
        ti.gameObject.SetActive(false);
        var input = ti.gameObject.AddComponent<TextInput>();
        input.m_panel = Rect("panel", ti, 500f, 200f).gameObject;
        input.m_topic = Text("topic", input.m_panel.transform);
        input.m_inputField = Rect("InputField", input.m_panel.transform, 400f, 30f).gameObject.AddComponent<TMP_InputField>();
        ti.gameObject.SetActive(true);

        var menu = Rect("Menu", gui, 400f, 400f);
        menu.gameObject.SetActive(false);
        var m = menu.gameObject.AddComponent<Menu>();
        m.m_root = Rect("MenuRoot", menu, 400f, 400f).gameObject;
        m.m_root.SetActive(false);
        menu.gameObject.SetActive(true);
    }

    // ---- player ----

    /// <summary>The player prefab: inactive, so each Instantiate copy wakes when activated.</summary>
    private static GameObject PlayerPrefab()
    {
        // A prefab stays active under an inactive holder: it sleeps, and its copies wake at once.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var go = new GameObject("Player");
        go.transform.SetParent(prefabs.transform, false);
        go.AddComponent<ZNetView>();
        go.AddComponent<Skills>();
        go.AddComponent<VisEquipment>();
        go.AddComponent<PlayerController>();
        go.AddComponent<Player>();
        return go;
    }
}
