// Stand-in for Valheim's Trader and StoreGui (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "Trader";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public float m_randomTalkInterval = 30f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    bool m_didGreet;
    float m_talkTimer;

    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (item.m_prefab != null && (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
                list.Add(item);
        return list;
    }

    // Greets the local player coming near, says goodbye as the player leaves, and talks now and then.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        float d = Vector3.Distance(p.transform.position, transform.position);
        if (!m_didGreet && d < m_greetRange) { m_didGreet = true; Say(m_randomGreets); }
        else if (m_didGreet && d > m_byeRange) { m_didGreet = false; Say(m_randomGoodbye); }
        if ((m_talkTimer += Time.deltaTime) > m_randomTalkInterval) { m_talkTimer = 0f; RandomTalk(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RandomTalk()
    {
        Player p = Player.m_localPlayer;
        if (p != null && Vector3.Distance(p.transform.position, transform.position) < m_standRange) Say(m_randomTalk);
    }

    void Say(List<string> texts)
    {
        if (texts.Count > 0 && Chat.instance != null)
            Chat.instance.SetNpcText(gameObject, Vector3.up * 1.5f, 20f, 5f, "", texts[Random.Range(0, texts.Count)], false);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => ObjectKit.UseText(m_name, "Trade");

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character != Player.m_localPlayer || StoreGui.instance == null) return false;
        StoreGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// The trading window: a button per ware to buy for coins, and per valuable in the pack to sell.
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public ItemDrop m_coinPrefab;
    public Trader m_trader;
    GameObject m_panel;

    void Awake()
    {
        instance = this;
        m_panel = GuiKit.Panel(transform, "Store");
        m_panel.SetActive(false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_panel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_panel.SetActive(false);
    }

    ItemDrop Coin()
    {
        // When no coin prefab is set, this stub looks up the ObjectDB item named Coins, while in
        // the game the store's coin prefab is set on its object.
        if (m_coinPrefab == null && ObjectDB.instance != null)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab("Coins");
            if (go != null) m_coinPrefab = go.GetComponent<ItemDrop>();
        }
        return m_coinPrefab;
    }

    public int GetPlayerCoins()
    {
        Player p = Player.m_localPlayer;
        return p != null && Coin() != null ? p.GetInventory().CountItems(ObjectKit.ItemName(Coin())) : 0;
    }

    public bool BuyItem(Trader.TradeItem item)
    {
        Player p = Player.m_localPlayer;
        if (p == null || item == null || item.m_prefab == null || Coin() == null) return false;
        Inventory inv = p.GetInventory();
        string what = ObjectKit.Localize(ObjectKit.ItemName(item.m_prefab));
        if (GetPlayerCoins() < item.m_price) { ObjectKit.Tell(p, "Not enough coins for " + what + "."); return false; }
        if (!inv.CanAddItem(item.m_prefab.gameObject, item.m_stack)) { ObjectKit.Tell(p, "Your pack is full."); return false; }
        inv.RemoveItem(ObjectKit.ItemName(Coin()), item.m_price);
        inv.AddItem(item.m_prefab.gameObject, item.m_stack);
        ObjectKit.Tell(p, "Bought " + what + " x" + item.m_stack + " for " + item.m_price + " coins.");
        FillList();
        return true;
    }

    public bool SellItem(ItemDrop.ItemData item)
    {
        Player p = Player.m_localPlayer;
        if (p == null || item == null || item.m_shared.m_value <= 0 || Coin() == null) return false;
        int price = item.m_shared.m_value * item.m_stack;
        p.GetInventory().RemoveItem(item);
        ObjectKit.Give(p, Coin().gameObject, price, p.transform.position + p.transform.forward);
        ObjectKit.Tell(p, "Sold " + ObjectKit.Localize(item.m_shared.m_name) + " x" + item.m_stack + " for " + price + " coins.");
        FillList();
        return true;
    }

    void FillList()
    {
        GuiKit.Clear(m_panel.transform);
        if (m_trader == null) return;
        GuiKit.Label(m_panel.transform, ObjectKit.Localize(m_trader.m_name) + " - your coins: " + GetPlayerCoins());
        foreach (Trader.TradeItem item in m_trader.GetAvailableItems())
        {
            Trader.TradeItem ware = item;
            GuiKit.Button(m_panel.transform, "Buy " + ObjectKit.Localize(ObjectKit.ItemName(ware.m_prefab)) + " x" + ware.m_stack + " (" + ware.m_price + " coins)", () => BuyItem(ware));
        }
        Player p = Player.m_localPlayer;
        if (p != null)
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_value <= 0) continue;
                ItemDrop.ItemData sold = item;
                GuiKit.Button(m_panel.transform, "Sell " + ObjectKit.Localize(sold.m_shared.m_name) + " x" + sold.m_stack + " (" + sold.m_shared.m_value * sold.m_stack + " coins)", () => SellItem(sold));
            }
        GuiKit.Button(m_panel.transform, "Close", Hide);
    }

    void Update()
    {
        if (!IsVisible()) return;
        Player p = Player.m_localPlayer;
        bool away = m_trader == null || p == null || Vector3.Distance(p.transform.position, m_trader.transform.position) > 15f;
        if (away || Input.GetKeyDown(KeyCode.Escape)) { GuiKit.TookEscape(); Hide(); }
    }
}
