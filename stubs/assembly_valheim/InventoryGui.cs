// Stand-in of the game's InventoryGui (the inventory menu: player and container grids, dragging, crafting list and recipe panel, repair, the skills/trophies/achievements/texts pages) and its SplitDialog, written from the mod's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public struct RecipeDataPair
    {
        public Recipe Recipe { get; private set; }
        public ItemDrop.ItemData ItemData { get; private set; }
        public GameObject InterfaceElement { get; private set; }
        public bool CanCraft { get; private set; }
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft) { Recipe = recipe; ItemData = data; InterfaceElement = element; CanCraft = canCraft; }
    }

    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public GameObject m_inventoryRoot;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_dropButton;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public SplitDialog m_splitDialog;
    public GameObject m_variantDialog;
    public TextMeshProUGUI m_playerName;
    public TextMeshProUGUI m_armor;
    public TextMeshProUGUI m_weight;
    public TextMeshProUGUI m_containerName;
    public TextMeshProUGUI m_containerWeight;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_craftButton;
    public Button m_repairButton;
    public RectTransform m_repairPanel;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 30f;
    public TextMeshProUGUI m_recipeName;
    public TextMeshProUGUI m_recipeDecription;
    public Image m_recipeIcon;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public TextMeshProUGUI m_craftingStationName;
    public RectTransform m_craftingStationLevelRoot;
    public GameObject m_skillsDialog;
    public GameObject m_textsDialog;
    public GameObject m_trophiesPanel;
    public RectTransform m_trophieListRoot;
    public GameObject m_trophieElementPrefab;
    private List<GameObject> m_trophyList = new List<GameObject>();
    public GameObject m_achievementsPanel;
    public RectTransform m_achievementsListRoot;
    public GameObject m_achievementElementPrefab;
    private List<GameObject> m_achievementList = new List<GameObject>();
    public float m_craftDuration = 2f;

    private Animator m_animator;
    internal static readonly int OpenState = Animator.StringToHash("Base Layer.Open");
    private float m_recipeListBaseSize;
    private List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private int m_multiCraftAmount = 1;
    private bool m_touchMultiCrafting;
    private float m_craftTimer = -1f;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private GameObject m_dragGo;
    private bool m_visible;
    private float m_hideFrame = -1f;

    private void Awake()
    {
        instance = this;
        m_animator = GetComponent<Animator>();
        if (m_recipeListRoot != null) m_recipeListBaseSize = m_recipeListRoot.rect.height;
        if (m_playerGrid != null) { m_playerGrid.m_onSelected = OnSelectedItem; m_playerGrid.m_onRightClick = OnRightClickItem; }
        if (m_containerGrid != null) { m_containerGrid.m_onSelected = OnSelectedItem; m_containerGrid.m_onRightClick = OnRightClickItem; }
        if (m_takeAllButton != null) m_takeAllButton.onClick.AddListener(OnTakeAll);
        if (m_repairButton != null) m_repairButton.onClick.AddListener(OnRepairPressed);
        if (m_craftButton != null) m_craftButton.onClick.AddListener(OnCraftPressed);
        if (m_tabCraft != null) { m_tabCraft.onClick.AddListener(OnTabCraftPressed); m_tabCraft.interactable = false; }
        if (m_tabUpgrade != null) m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
        if (m_inventoryRoot != null) m_inventoryRoot.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// This stub ignores activeGroup; the game's InventoryGui uses it to choose which panel group
    /// takes input focus when the menu opens.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        if (m_inventoryRoot != null) m_inventoryRoot.SetActive(true);
        if (m_container != null) m_container.gameObject.SetActive(container != null);
        if (m_animator != null) m_animator.Play(OpenState, 0, 0f);   // the controller's opening state, entered as the menu shows
        UpdateCraftingPanel(false);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        // The stub only forgets the container here; in the game, hiding the menu also marks the
        // open container as no longer in use before dropping it.
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
        if (m_inventoryRoot != null) m_inventoryRoot.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (!m_visible)
        {
            if (ZInput.GetButtonDown("Inventory")) Show(null);
            return;
        }
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape)) { Hide(); return; }
        UpdateRecipeGamepadInput();
        if (m_playerGrid != null) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_containerGrid != null && m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        if (m_playerName != null) m_playerName.text = player.GetPlayerName();
        if (m_armor != null) m_armor.text = Mathf.RoundToInt(player.GetBodyArmor()).ToString();
        if (m_weight != null) m_weight.text = Mathf.RoundToInt(player.GetInventory().GetTotalWeight()) + "/" + Mathf.RoundToInt(player.GetMaxCarryWeight());
        if (m_currentContainer != null)
        {
            if (m_containerName != null) m_containerName.text = Localization.instance.Localize(m_currentContainer.GetInventory().GetName());
            if (m_containerWeight != null) m_containerWeight.text = Mathf.RoundToInt(m_currentContainer.GetInventory().GetTotalWeight()).ToString();
        }
        UpdateRecipe(player, Time.deltaTime);
        if (m_repairPanel != null) m_repairPanel.gameObject.SetActive(InCraftTab() && (player.GetCurrentCraftingStation() != null || player.NoCostCheat()));
        if (m_repairButton != null) m_repairButton.interactable = HaveRepairableItems();
        if (m_dragGo != null) m_dragGo.transform.position = Input.mousePosition;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeGamepadInput()
    {
        if (m_availableRecipes.Count == 0 || !ZInput.IsGamepadActive()) return;
        int i = GetSelectedRecipeIndex();
        if (ZInput.GetKeyDown(KeyCode.DownArrow)) SetRecipe(Mathf.Min(m_availableRecipes.Count - 1, i + 1), true);
        if (ZInput.GetKeyDown(KeyCode.UpArrow)) SetRecipe(Mathf.Max(0, i - 1), true);
    }

    /// <summary>The selected tab is the one that can't be pressed.</summary>
    private bool InCraftTab() => m_tabCraft == null || !m_tabCraft.interactable;

    private void OnTabCraftPressed() { m_tabCraft.interactable = false; if (m_tabUpgrade != null) m_tabUpgrade.interactable = true; UpdateCraftingPanel(); }
    private void OnTabUpgradePressed() { m_tabCraft.interactable = true; m_tabUpgrade.interactable = false; UpdateCraftingPanel(); }

    private static bool AtStation(Recipe r, CraftingStation station) => r.m_craftingStation == null || station != null && station.m_name == r.m_craftingStation.m_name;

    /// <summary>The craft tab: recipes of no station or of the current one. The upgrade tab: carried items below their top quality whose station is here and high enough. Also the station's name and level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false)
    {
        var player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;
        var station = player.GetCurrentCraftingStation();
        if (m_craftingStationName != null) m_craftingStationName.text = Localization.instance.Localize(station != null ? station.m_name : "$hud_crafting");
        if (m_craftingStationLevelRoot != null) m_craftingStationLevelRoot.gameObject.SetActive(station != null);
        if (InCraftTab())
        {
            var recipes = new List<Recipe>();
            foreach (var r in ObjectDB.instance.m_recipes) if (r.m_enabled && r.m_item != null && AtStation(r, station)) recipes.Add(r);
            UpdateRecipeList(recipes);
        }
        else
        {
            foreach (var p in m_availableRecipes) Destroy(p.InterfaceElement);
            m_availableRecipes.Clear();
            foreach (var it in player.GetInventory().GetAllItems())
            {
                var r = ObjectDB.instance.GetRecipe(it);
                if (r == null || it.m_quality >= it.m_shared.m_maxQuality || station == null || r.m_craftingStation == null || !AtStation(r, station)
                    || station.GetLevel() < r.GetRequiredStationLevel(it.m_quality + 1)) continue;
                AddRecipeToList(player, r, it, HaveRequirements(player, r, 1, it.m_quality + 1));
            }
        }
        SetRecipe(m_availableRecipes.Count > 0 ? 0 : -1, focusView);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (var p in m_availableRecipes) Destroy(p.InterfaceElement);
        m_availableRecipes.Clear();
        var player = Player.m_localPlayer;
        foreach (var r in recipes) AddRecipeToList(player, r, null, HaveRequirements(player, r, 1));
        if (m_recipeListRoot != null)
            m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject el = null;
        if (m_recipeElementPrefab != null && m_recipeListRoot != null)
        {
            el = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
            el.SetActive(true);
            ((RectTransform)el.transform).anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
            var icon = el.transform.Find("icon")?.GetComponent<Image>();
            if (icon != null) { icon.sprite = recipe.m_item.m_itemData.GetIcon(); icon.color = canCraft ? Color.white : new Color(1f, 0f, 1f, 0f); }
            var name = el.transform.Find("name")?.GetComponent<TMP_Text>();
            if (name != null) { name.text = recipe.m_item.m_itemData.m_shared.m_name + (recipe.m_amount > 1 ? " x" + recipe.m_amount : ""); name.color = canCraft ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f); }
            var button = el.GetComponent<Button>();
            if (button != null) button.onClick.AddListener(() => SetRecipe(m_availableRecipes.FindIndex(p => p.InterfaceElement == el), false));
        }
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, el, canCraft));
    }

    private int GetSelectedRecipeIndex()
    {
        for (int i = 0; i < m_availableRecipes.Count; i++) if (m_availableRecipes[i].Recipe == m_selectedRecipe.Recipe) return i;
        return 0;
    }

    /// <summary>
    /// The center flag is ignored in this stub, which only moves the selected mark; the game's
    /// version also scrolls the recipe list so the chosen entry is in view when center is true.
    /// </summary>
    private void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        for (int i = 0; i < m_availableRecipes.Count; i++)
        {
            var sel = m_availableRecipes[i].InterfaceElement?.transform.Find("selected");
            if (sel != null) sel.gameObject.SetActive(i == index);
        }
    }

    /// <summary>The selected recipe's name, description (the item's tooltip), requirements, and the craft timer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        var recipe = m_selectedRecipe.Recipe;
        if (recipe == null)
        {
            if (m_recipeName != null) m_recipeName.text = "";
            if (m_recipeDecription != null) m_recipeDecription.text = "";
            return;
        }
        var item = m_selectedRecipe.ItemData ?? recipe.m_item.m_itemData;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        if (m_recipeIcon != null) m_recipeIcon.sprite = item.GetIcon();
        if (m_recipeName != null) m_recipeName.text = Localization.instance.Localize(item.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
        if (m_recipeDecription != null) m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, quality, true, Game.m_worldLevel));
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var slot = m_recipeRequirementList[i];
            bool on = i < recipe.m_resources.Length && recipe.m_resources[i].m_resItem != null;
            slot.SetActive(on);
            if (!on) continue;
            var req = recipe.m_resources[i];
            var icon = slot.transform.Find("res_icon")?.GetComponent<Image>();
            if (icon != null) icon.sprite = req.m_resItem.m_itemData.GetIcon();
            var name = slot.transform.Find("res_name")?.GetComponent<TMP_Text>();
            if (name != null) name.text = req.m_resItem.m_itemData.m_shared.m_name;
            var amount = slot.transform.Find("res_amount")?.GetComponent<TMP_Text>();
            if (amount != null) amount.text = req.GetAmount(quality).ToString();
        }
        if (m_craftButton != null) m_craftButton.interactable = HaveRequirements(player, recipe, m_multiCraftAmount, quality);
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += dt;
            if (m_craftTimer >= m_craftDuration) { DoCrafting(player); m_craftTimer = -1f; }
        }
    }

    private static bool HaveRequirements(Player player, Recipe recipe, int amount, int quality = 1)
    {
        if (player == null) return false;
        if (player.NoCostCheat()) return true;
        var station = player.GetCurrentCraftingStation();
        if (recipe.m_craftingStation != null && (station == null || station.GetLevel() < recipe.GetRequiredStationLevel(quality))) return false;
        foreach (var req in recipe.m_resources)
            if (req.m_resItem != null && player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(quality) * amount) return false;
        return true;
    }

    private void OnCraftPressed() { if (m_selectedRecipe.Recipe != null) m_craftTimer = 0f; }

    private void DoCrafting(Player player)
    {
        var recipe = m_selectedRecipe.Recipe;
        var upgrade = m_selectedRecipe.ItemData;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (recipe == null || !HaveRequirements(player, recipe, upgrade != null ? 1 : m_multiCraftAmount, quality)) return;
        var inv = player.GetInventory();
        for (int n = 0; n < (upgrade != null ? 1 : m_multiCraftAmount); n++)
        {
            foreach (var req in recipe.m_resources)
            {
                if (req.m_resItem == null) continue;
                int left = req.GetAmount(quality);
                foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (left <= 0) break;
                    if (it.m_shared.m_name != req.m_resItem.m_itemData.m_shared.m_name) continue;
                    int take = Mathf.Min(left, it.m_stack);
                    inv.RemoveItem(it, take);
                    left -= take;
                }
            }
            if (upgrade != null) { upgrade.m_quality = quality; upgrade.m_durability = upgrade.GetMaxDurability(); UpdateCraftingPanel(); return; }
            var made = recipe.m_item.m_itemData.Clone();
            made.m_stack = recipe.m_amount;
            made.m_durability = made.GetMaxDurability();
            made.m_dropPrefab = recipe.m_item.gameObject;
            made.m_crafterID = player.GetPlayerID();
            inv.AddItem(made);
        }
    }

    /// <summary>A worn item whose recipe's station (or repair station) is the current one, at least at the level the recipe first asks for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanRepair(ItemDrop.ItemData item)
    {
        if (!item.m_shared.m_useDurability || item.m_durability >= item.GetMaxDurability()) return false;
        var player = Player.m_localPlayer;
        if (player == null) return false;
        if (player.NoCostCheat()) return true;
        var station = player.GetCurrentCraftingStation();
        var recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
        if (station == null || recipe == null) return false;
        bool here = recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == station.m_name || recipe.m_repairStation != null && recipe.m_repairStation.m_name == station.m_name;
        return here && station.GetLevel() >= recipe.m_minStationLevel;
    }

    private bool HaveRepairableItems()
    {
        var player = Player.m_localPlayer;
        if (player == null) return false;
        foreach (var it in player.GetInventory().GetAllItems()) if (CanRepair(it)) return true;
        return false;
    }

    private void OnRepairPressed() { RepairOneItem(); }

    private void RepairOneItem()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var it in player.GetInventory().GetAllItems())
            if (CanRepair(it)) { it.m_durability = it.GetMaxDurability(); player.Message(MessageHud.MessageType.Center, "$msg_repaired"); return; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTrophyList()
    {
        // One element per trophy the player holds, listed down the page: its icon, name and description.
        foreach (var go in m_trophyList) Destroy(go);
        m_trophyList.Clear();
        var player = Player.m_localPlayer;
        if (player == null || m_trophieElementPrefab == null || m_trophieListRoot == null || ObjectDB.instance == null) return;
        foreach (var name in player.GetTrophies())
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) continue;
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            var el = Instantiate(m_trophieElementPrefab, m_trophieListRoot);
            el.SetActive(true);
            ((RectTransform)el.transform).anchoredPosition = new Vector2(0f, -m_trophyList.Count * 140f);
            var icon = el.transform.Find("icon_bkg/icon")?.GetComponent<Image>();
            if (icon != null) icon.sprite = shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            el.transform.Find("name").GetComponent<TMP_Text>().text = shared.m_name;
            el.transform.Find("description").GetComponent<TMP_Text>().text = shared.m_name + "_lore";
            m_trophyList.Add(el);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAchievementsList()
    {
        // The page opens with one element per achievement the player has earned, listed down the page: its icon, name and description.
        if (m_achievementsPanel != null) m_achievementsPanel.SetActive(true);
        foreach (var go in m_achievementList) Destroy(go);
        m_achievementList.Clear();
        var player = Player.m_localPlayer;
        if (player == null || m_achievementElementPrefab == null || m_achievementsListRoot == null) return;
        foreach (var a in player.GetAchievements())
        {
            var el = Instantiate(m_achievementElementPrefab, m_achievementsListRoot);
            el.SetActive(true);
            ((RectTransform)el.transform).anchoredPosition = new Vector2(0f, -m_achievementList.Count * 140f);
            el.transform.Find("icon").GetComponent<Image>().sprite = a.m_icon;
            el.transform.Find("name").GetComponent<TMP_Text>().text = a.m_name;
            el.transform.Find("description").GetComponent<TMP_Text>().text = a.m_description;
            m_achievementList.Add(el);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenSkills() { if (m_skillsDialog != null) { m_skillsDialog.SetActive(true); m_skillsDialog.GetComponent<SkillsDialog>()?.Setup(Player.m_localPlayer); } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenTexts() { if (m_textsDialog != null) m_textsDialog.SetActive(true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenTrophies() { if (m_trophiesPanel != null) m_trophiesPanel.SetActive(true); UpdateTrophyList(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenAchievements() { UpdateAchievementsList(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTakeAll()
    {
        var player = Player.m_localPlayer;
        if (m_currentContainer == null || player == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.TakeAll(player);
    }

    /// <summary>A click on a cell picks the item up, or puts the held one down there (Shift on a stack opens the split dialog).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (m_dragItem != null)
        {
            if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
            {
                if (m_dragItem.m_equipped && grid.GetInventory() != player.GetInventory()) player.UnequipItem(m_dragItem);
                grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            }
            SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1) { ShowSplitDialog(item, grid.GetInventory()); return; }
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
        {
            var to = grid.GetInventory() == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
            if (item.m_equipped) player.UnequipItem(item);
            to.MoveItemToThis(grid.GetInventory(), item);
            return;
        }
        SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        var player = Player.m_localPlayer;
        if (item != null && player != null && grid.GetInventory() == player.GetInventory()) player.UseItem(grid.GetInventory(), item, true);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = new GameObject("drag_item", typeof(RectTransform));
        m_dragGo.transform.SetParent(transform, false);
        var img = m_dragGo.AddComponent<Image>();
        img.sprite = item.GetIcon();
        img.raycastTarget = false;
    }

    private void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        if (m_splitDialog == null) return;
        m_splitDialog.Open(item, fromInventory, amount => SetupDragItem(item, fromInventory, amount));
    }
}

/// <summary>The dialog choosing how many of a stack to pick up (m_amount, half the stack to start, 1 to the stack).</summary>
public class SplitDialog : MonoBehaviour
{
    public TextMeshProUGUI m_splitAmount;
    public Button m_okButton;
    public int m_amount = 1;
    private int m_max = 1;
    private System.Action<int> m_onOk;

    private void Awake()
    {
        if (m_okButton != null) m_okButton.onClick.AddListener(() => { gameObject.SetActive(false); m_onOk?.Invoke(Mathf.Clamp(m_amount, 1, m_max)); });
    }

    public bool IsOpen() => gameObject.activeSelf;

    public void Open(ItemDrop.ItemData item, Inventory fromInventory, System.Action<int> onOk)
    {
        m_onOk = onOk;
        m_max = item.m_stack;
        m_amount = Mathf.CeilToInt(item.m_stack / 2f);
        gameObject.SetActive(true);
    }

    private void Update()
    {
        if (m_splitAmount != null) m_splitAmount.text = Mathf.Clamp(m_amount, 1, m_max) + "/" + m_max;
    }
}
