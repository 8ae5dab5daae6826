// Stand-in for Valheim's StoreGui (a trader's store): a list of the trader's wares to pick from, Buy and Sell; coins pay.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Awake builds a hidden panel with a list root, then Buy and Sell rows. Show fetches the coin
/// prefab and lists the trader's available items, keeping the previous pick if it is still offered.
/// Update hides the panel beyond 15 m, or once the trader or the player is gone. Buying spends
/// coins only after the stack was added. Selling turns the first valued non-coin item into coins at
/// its value times its stack.
/// </summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public RectTransform m_listRoot;
    public ItemDrop m_coinPrefab;
    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;

    private void Awake()
    {
        instance = this;
        m_rootPanel = new GameObject("Store", typeof(RectTransform));
        m_rootPanel.transform.SetParent(transform, false);
        m_listRoot = (RectTransform)new GameObject("List", typeof(RectTransform)).transform;
        m_listRoot.SetParent(m_rootPanel.transform, false);
        Row(m_rootPanel.transform, BuySelectedItem, "Buy");
        Row(m_rootPanel.transform, SellItem, "Sell");
        m_rootPanel.SetActive(false);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (IsVisible() && (!m_trader || !player || Vector3.Distance(m_trader.transform.position, player.transform.position) > 15f))
            Hide();
    }

    public static bool IsVisible() => instance && instance.m_rootPanel.activeSelf;

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>();
        m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    private void FillList()
    {
        foreach (Transform row in m_listRoot.Cast<Transform>().ToList())
            Destroy(row.gameObject);
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        m_selectedItem = items.Find(i => i.m_prefab == m_selectedItem?.m_prefab) ?? items.FirstOrDefault();
        foreach (Trader.TradeItem item in items)
            Row(m_listRoot, () => m_selectedItem = item, Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name),
                "x" + item.m_stack, item.m_price.ToString());
    }

    private static void Row(Transform parent, UnityEngine.Events.UnityAction click, params string[] texts)
    {
        var go = new GameObject(texts[0], typeof(RectTransform));
        go.transform.SetParent(parent, false);
        foreach (string text in texts)
        {
            var label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = text;
        }
        go.AddComponent<Button>().onClick.AddListener(click);
    }

    private int GetPlayerCoins() => Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);

    private void BuySelectedItem()
    {
        Trader.TradeItem item = m_selectedItem;
        if (item == null || GetPlayerCoins() < item.m_price)
            return;
        Inventory inventory = Player.m_localPlayer.GetInventory();
        if (inventory.AddItem(item.m_prefab.name, item.m_stack, item.m_prefab.m_itemData.m_quality, 0, 0L, "") == null)
            return;
        inventory.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, item.m_price);
        m_trader.OnBought(item);
        FillList();
    }

    private void SellItem()
    {
        ItemDrop.ItemData sold = Player.m_localPlayer.GetInventory().GetAllItems()
            .Find(i => i.m_shared.m_value > 0 && i.m_shared.m_name != m_coinPrefab.m_itemData.m_shared.m_name);
        if (sold == null)
            return;
        Player.m_localPlayer.GetInventory().RemoveItem(sold);
        Player.m_localPlayer.GetInventory().AddItem(m_coinPrefab.name, sold.m_shared.m_value * sold.m_stack, 1, 0, 0L, "");
        m_trader.Say(m_trader.m_randomSell, "Sell");
        FillList();
    }
}
