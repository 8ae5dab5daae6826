// Stand-in for Valheim's inventory window (InventoryGui, InventoryGrid, InventoryElement, UITooltip): keeps what is open, dragged and selected,
// lists the recipes of the station in use and crafts or upgrades; draws nothing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// InventoryGui drives the flow: Update opens or closes the window and refreshes the grids,
/// UpdateCraftingPanel rebuilds the recipe list and keeps the selected index in range, and
/// OnCraftPressed passes the chosen recipe to DoCrafting.
/// </summary>
public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public bool m_hovered;
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop
    }

    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public int m_width = 4;
    public int m_height = 4;
    public RectTransform m_gridRoot;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>
    /// This only rebuilds bare elements when the grid size changes; the player and dragItem
    /// arguments are unused, and no item icons or counts are shown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null)
            return;
        if (m_width != m_inventory.GetWidth() || m_height != m_inventory.GetHeight())
        {
            foreach (InventoryElement e in m_elements)
                if (e)
                    Destroy(e.gameObject);
            m_elements.Clear();
            m_width = m_inventory.GetWidth();
            m_height = m_inventory.GetHeight();
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    var go = new GameObject("Element", typeof(RectTransform));
                    go.transform.SetParent(m_gridRoot ? m_gridRoot : transform, false);
                    InventoryElement element = go.AddComponent<InventoryElement>();
                    element.m_pos = new Vector2i(x, y);
                    m_elements.Add(element);
                }
        }
    }

    public InventoryElement GetHoveredElement() => m_elements.Find(e => e && e.m_hovered);

    public Vector2i GetElementPos(InventoryElement element) => element.m_pos;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_repairButton;
    public GameObject m_repairButtonGlow;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_visible;
    public RectTransform m_recipeListRoot;
    public Button m_craftButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    private readonly List<KeyValuePair<Recipe, ItemDrop.ItemData>> m_availableRecipes = new List<KeyValuePair<Recipe, ItemDrop.ItemData>>();
    private readonly List<GameObject> m_recipeList = new List<GameObject>();
    private int m_selectedRecipe = -1;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>
    /// The activeGroup argument is ignored in this stub.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        m_currentContainer = container;
        if (container)
            container.SetInUse(true);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        m_visible = false;
        m_inventoryRoot.gameObject.SetActive(false);
        if (m_currentContainer)
            m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        SetupDragItem(null, null, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Player.m_localPlayer)
            return;
        // The Inventory key (Tab) opens the inventory, and closes it again as Esc does.
        bool key = ZInput.GetButtonDown("Inventory") && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible();
        if (!m_visible)
        {
            if (key)
                Show(null);
            return;
        }
        if (ZInput.GetKeyDown(KeyCode.Escape, false) || key)
        {
            Hide();
            return;
        }
        if (m_playerGrid)
            m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
        if (m_containerGrid && m_currentContainer)
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        UpdateRepair();
        UpdateRecipe(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo)
            Destroy(m_dragGo);
        m_dragGo = item != null ? new GameObject("DragItem") : null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>
    /// The modifier is ignored, so split, move and drop all act as a plain select that picks up the
    /// whole stack.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Inventory target = grid.GetInventory();
        if (m_dragItem == null)
        {
            if (item != null)
                SetupDragItem(item, target, item.m_stack);
            return;
        }
        if (item == m_dragItem)
        {
            SetupDragItem(null, null, 0);
            return;
        }
        if (target.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y))
            SetupDragItem(null, null, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRepair()
    {
        if (m_repairButton)
            m_repairButton.interactable = Player.m_localPlayer && Player.m_localPlayer.GetCurrentCraftingStation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item)
    {
        CraftingStation station = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        if (!item.m_shared.m_canBeReparied || !station)
            return false;
        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        return recipe != null && recipe.m_craftingStation && recipe.m_craftingStation.m_name == station.m_name;
    }

    public bool InUpgradeTab() => m_tabUpgrade && !m_tabUpgrade.interactable;

    public void OnTabCraftPressed() => SetTab(false);

    public void OnTabUpgradePressed() => SetTab(true);

    private void SetTab(bool upgrade)
    {
        m_tabCraft.interactable = upgrade;
        m_tabUpgrade.interactable = !upgrade;
        m_selectedRecipe = -1;
        UpdateCraftingPanel();
    }

    // Known recipes of the station in use (craft tab), or the carried items they can raise a quality (upgrade tab).
    public void UpdateCraftingPanel(bool focusView1 = false)
    {
        foreach (GameObject element in m_recipeList)
            Destroy(element);
        m_recipeList.Clear();
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (!player || !m_recipeListRoot || !ObjectDB.instance)
            return;
        CraftingStation station = player.GetCurrentCraftingStation();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe || !recipe.m_enabled || !recipe.m_item || !player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) && !player.NoCostCheat())
                continue;
            if (recipe.m_craftingStation ? !station || station.m_name != recipe.m_craftingStation.m_name : station && !station.m_showBasicRecipies)
                continue;
            if (!InUpgradeTab())
                AddRecipeToList(recipe, null);
            else
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                        AddRecipeToList(recipe, item);
        }
        if (m_selectedRecipe >= m_availableRecipes.Count)
            m_selectedRecipe = -1;
        m_craftButton.GetComponentInChildren<TMP_Text>().text = InUpgradeTab() ? "Upgrade" : "Craft";
        UpdateRecipe(player);
    }

    private void UpdateRecipe(Player player)
    {
        if (m_craftButton)
            m_craftButton.interactable = m_selectedRecipe >= 0 && player.HaveRequirements(m_availableRecipes[m_selectedRecipe].Key, false, Quality(m_availableRecipes[m_selectedRecipe].Value));
    }

    private static int Quality(ItemDrop.ItemData upgrade) => upgrade != null ? upgrade.m_quality + 1 : 1;

    private void AddRecipeToList(Recipe recipe, ItemDrop.ItemData item)
    {
        int index = m_availableRecipes.Count;
        m_availableRecipes.Add(new KeyValuePair<Recipe, ItemDrop.ItemData>(recipe, item));
        var element = new GameObject("RecipeElement", typeof(RectTransform));
        element.transform.SetParent(m_recipeListRoot, false);
        var name = new GameObject("name", typeof(RectTransform));
        name.transform.SetParent(element.transform, false);
        name.AddComponent<TextMeshProUGUI>().text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
        element.AddComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(index));
        m_recipeList.Add(element);
    }

    private void OnSelectedRecipe(int index)
    {
        m_selectedRecipe = index;
        UpdateCraftingPanel();
    }

    /// <summary>
    /// Crafting happens as soon as the button is pressed. The game's crafting timer, which runs
    /// before DoCrafting, is skipped here.
    /// </summary>
    public void OnCraftPressed()
    {
        if (m_selectedRecipe < 0 || !Player.m_localPlayer)
            return;
        m_craftRecipe = m_availableRecipes[m_selectedRecipe].Key;
        m_craftUpgradeItem = m_availableRecipes[m_selectedRecipe].Value;
        DoCrafting(Player.m_localPlayer);
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        int quality = Quality(m_craftUpgradeItem);
        if (m_craftRecipe == null || quality > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality || !player.HaveRequirements(m_craftRecipe, false, quality))
            return;
        if (m_craftUpgradeItem != null)
        {
            if (!player.GetInventory().ContainsItem(m_craftUpgradeItem))
                return;
            player.UnequipItem(m_craftUpgradeItem);
            player.GetInventory().RemoveItem(m_craftUpgradeItem);
        }
        ItemDrop.ItemData made = player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, quality, 0, player.GetPlayerID(), player.GetPlayerName());
        if (made == null)
            return;
        if (m_craftUpgradeItem != null)
            made.m_customData = new Dictionary<string, string>(m_craftUpgradeItem.m_customData);
        if (!player.NoCostCheat())
            player.ConsumeResources(m_craftRecipe.m_resources, quality);
    }
}
