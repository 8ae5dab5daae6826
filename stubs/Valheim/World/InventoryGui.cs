// Stand-in for Valheim's inventory window (InventoryGui, InventoryGrid, InventoryElement, UITooltip): keeps what is open, dragged and selected; draws nothing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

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

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        m_currentContainer = container;
        if (container)
            container.SetInUse(true);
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
        if (!m_visible || !Player.m_localPlayer)
            return;
        if (ZInput.GetKeyDown(KeyCode.Escape, false))
        {
            Hide();
            return;
        }
        if (m_playerGrid)
            m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
        if (m_containerGrid && m_currentContainer)
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        UpdateRepair();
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

    public void UpdateCraftingPanel(bool focusView1 = false)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe, false, 1))
            return;
        player.ConsumeResources(m_craftRecipe.m_resources, 1);
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName());
    }
}
