// Stand-in for Valheim's Container and InventoryGui (the game is not available here): written from this project's calls.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

// A chest: its inventory lives in the ZDO, so every copy of the object sees the same contents.
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;

    ZNetView m_nview;
    Inventory m_inventory;
    string m_saved = "";

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        Sync();
    }

    // A local change is written to the ZDO; a change made elsewhere is read from it.
    void Update() => Sync();

    void Sync()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        string now = pkg.GetBase64();
        string stored = m_nview.GetZDO().GetString("items", "");
        if (now != m_saved && m_saved.Length > 0 || stored.Length == 0)
        {
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            m_nview.GetZDO().Set("items", now);
            m_saved = now;
        }
        else if (stored != m_saved)
        {
            m_inventory.Load(new ZPackage(stored));
            m_saved = stored;
        }
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("InUse", false);

    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("InUse", inUse);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => ObjectKit.UseText(m_name, "Open", m_inventory.GetAllItems().Count == 0 ? " (empty)" : "");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Opens the window at once, unlike the real Container, which first checks ward and privacy
        // access and asks the chest's owner through an RPC before opening.
        if (hold || character != Player.m_localPlayer || InventoryGui.instance == null) return false;
        if (IsInUse()) { ObjectKit.Tell(character, "Someone else is using it."); return false; }
        Sync();
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// The pack window: the player's items and, beside them, an open chest.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    GameObject m_panel;
    Text m_text;

    void Awake()
    {
        instance = this;
        m_panel = GuiKit.Panel(transform, "Inventory");
        m_text = GuiKit.Label(m_panel.transform, "");
        // The real InventoryGui moves items by dragging them between slot grids; this stub only
        // lists them as text and offers Take all.
        GuiKit.Button(m_panel.transform, "Take all", TakeAll);
        GuiKit.Button(m_panel.transform, "Close", Hide);
        m_panel.SetActive(false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    public void Show(Container container)
    {
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        m_panel.SetActive(true);
        Refresh();
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_panel.SetActive(false);
    }

    public void TakeAll()
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_currentContainer == null) return;
        Inventory from = m_currentContainer.GetInventory(), to = p.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToArray())
            if (to.CanAddItem(item) && to.AddItem(item.Clone())) from.RemoveItem(item);
        Refresh();
    }

    void Refresh()
    {
        Player p = Player.m_localPlayer;
        string text = "Pack:" + (p != null ? GuiKit.Items(p.GetInventory()) : " -");
        if (m_currentContainer != null) text += "\n" + ObjectKit.Localize(m_currentContainer.m_name) + ":" + GuiKit.Items(m_currentContainer.GetInventory());
        m_text.text = text;
    }

    void Update()
    {
        bool tab = Input.GetKeyDown(KeyCode.Tab);
        if (IsVisible())
        {
            Player p = Player.m_localPlayer;
            bool away = m_currentContainer == null ? false : p == null || (m_currentContainer.transform.position - p.transform.position).sqrMagnitude > 25f;
            if (away || tab || Input.GetKeyDown(KeyCode.Escape)) { GuiKit.TookEscape(); Hide(); }
            else Refresh();
        }
        else if (tab && Player.m_localPlayer != null && !GuiKit.AnyOpen()) Show(null);
    }
}
