// Stand-in for Valheim's production pieces (Fireplace, Smelter, Beehive) (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using UnityEngine;

// Burns its fuel (kept in the ZDO) down over network time; fuel goes in from the pack or by RPC.
public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 300f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    ZNetView m_nview;
    float m_tick;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f) zdo.Set(ZDOVars.s_fuel, m_startFuel);
        if ((m_tick -= Time.deltaTime) > 0f) return;
        m_tick = 1f;
        float dt = ObjectKit.Elapsed(zdo, "fuelTime");
        if (!m_infiniteFuel && dt > 0f) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? Mathf.Max(0f, m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_startFuel)) : 0f;

    public void AddFuel() => m_nview.InvokeRPC("RPC_AddFuel");

    void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() + 1f <= m_maxFuel) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => ObjectKit.UseText(m_name, "Add " + ObjectKit.ItemName(m_fuelItem),
        m_infiniteFuel ? "" : " (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")");

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Refuel(user);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) =>
        m_fuelItem != null && item != null && item.m_shared.m_name == ObjectKit.ItemName(m_fuelItem) && Refuel(user);

    bool Refuel(Humanoid user)
    {
        if (user == null || m_infiniteFuel || !m_canRefill || m_fuelItem == null || m_nview == null || !m_nview.IsValid()) return false;
        if (GetFuel() + 1f > m_maxFuel) { ObjectKit.Tell(user, "It's full."); return false; }
        string fuel = ObjectKit.ItemName(m_fuelItem);
        if (user.GetInventory().CountItems(fuel) <= 0) { ObjectKit.Tell(user, "You need " + fuel + "."); return false; }
        user.GetInventory().RemoveItem(fuel, 1);
        AddFuel();
        return true;
    }
}

// A kiln or smelter: ore queued in the ZDO turns into products at the output point, one every
// m_secPerProduct seconds of network time (with fuel when it takes fuel).
public class Smelter : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    ZNetView m_nview;
    float m_tick;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) return;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    int GetQueueSize() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("queued", 0) : 0;

    float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    ItemConversion ConversionFrom(string prefab) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == prefab);

    void RPC_AddOre(long sender, string name, bool quiet)
    {
        if (!m_nview.IsOwner() || GetQueueSize() >= m_maxOre || ConversionFrom(name) == null) return;
        int n = GetQueueSize();
        m_nview.GetZDO().Set("item" + n, name);
        m_nview.GetZDO().Set("queued", n + 1);
    }

    void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() + 1f <= m_maxFuel) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || (m_tick -= Time.deltaTime) > 0f) return;
        m_tick = 1f;
        ZDO zdo = m_nview.GetZDO();
        float acc = zdo.GetFloat("progress", 0f) + ObjectKit.Elapsed(zdo, "smeltTime");
        while (acc >= m_secPerProduct && GetQueueSize() > 0 && (m_maxFuel <= 0 || GetFuel() >= m_fuelPerProduct))
        {
            acc -= m_secPerProduct;
            if (m_maxFuel > 0) zdo.Set(ZDOVars.s_fuel, GetFuel() - m_fuelPerProduct);
            ItemConversion conv = ConversionFrom(zdo.GetString("item0", ""));
            int n = GetQueueSize();
            for (int i = 1; i < n; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
            zdo.Set("queued", n - 1);
            if (conv != null && conv.m_to != null)
                ObjectKit.Drop(conv.m_to.gameObject, 1, m_outputPoint != null ? m_outputPoint.position : transform.position + transform.forward * 1.5f + Vector3.up * 0.5f);
        }
        zdo.Set("progress", GetQueueSize() > 0 ? acc : 0f);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => ObjectKit.UseText(m_name, "Add ore",
        " (" + GetQueueSize() + "/" + m_maxOre + (m_maxFuel > 0 ? ", fuel " + Mathf.FloorToInt(GetFuel()) + "/" + m_maxFuel : "") + ")");

    /// <summary>
    /// A single Interact here puts in ore first and fuel only when the pack holds no ore, while
    /// Valheim's smelter has separate switches for adding ore and adding fuel.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        foreach (ItemConversion c in m_conversion)
            if (c.m_from != null && user.GetInventory().CountItems(ObjectKit.ItemName(c.m_from)) > 0) return Add(user, c.m_from);
        if (m_fuelItem != null && m_maxFuel > 0 && user.GetInventory().CountItems(ObjectKit.ItemName(m_fuelItem)) > 0) return Add(user, m_fuelItem);
        ObjectKit.Tell(user, "You have nothing to put in.");
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null) return false;
        foreach (ItemConversion c in m_conversion)
            if (c.m_from != null && ObjectKit.ItemName(c.m_from) == item.m_shared.m_name) return Add(user, c.m_from);
        return m_fuelItem != null && m_maxFuel > 0 && ObjectKit.ItemName(m_fuelItem) == item.m_shared.m_name && Add(user, m_fuelItem);
    }

    bool Add(Humanoid user, ItemDrop what)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        bool fuel = what == m_fuelItem;
        if (fuel ? GetFuel() + 1f > m_maxFuel : GetQueueSize() >= m_maxOre) { ObjectKit.Tell(user, "It's full."); return false; }
        user.GetInventory().RemoveItem(ObjectKit.ItemName(what), 1);
        if (fuel) m_nview.InvokeRPC("RPC_AddFuel");
        else m_nview.InvokeRPC("RPC_AddOre", what.gameObject.name, false);
        return true;
    }
}

// Makes honey (the ZDO's level) over network time, up to m_maxHoney; taking it empties the hive.
public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Beehive";
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    ZNetView m_nview;
    float m_tick;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public int GetHoneyLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || (m_tick -= Time.deltaTime) > 0f) return;
        m_tick = 1f;
        ZDO zdo = m_nview.GetZDO();
        float acc = zdo.GetFloat("product", 0f) + ObjectKit.Elapsed(zdo, "beeTime");
        int level = GetHoneyLevel();
        // Honey builds up here with no check on biome, roof cover or daylight, which Valheim's
        // beehive needs before it makes any.
        while (acc >= m_secPerUnit && level < m_maxHoney) { acc -= m_secPerUnit; level++; }
        if (level != GetHoneyLevel()) zdo.Set(ZDOVars.s_level, level);
        zdo.Set("product", level >= m_maxHoney ? 0f : acc);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => ObjectKit.UseText(m_name, "Extract", " (" + GetHoneyLevel() + "/" + m_maxHoney + ")");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        int level = GetHoneyLevel();
        if (hold || user == null || level <= 0 || m_honeyItem == null) { if (!hold) ObjectKit.Tell(user, "There is no honey yet."); return false; }
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        ObjectKit.Give(user, m_honeyItem.gameObject, level, transform.position + transform.forward + Vector3.up * 0.5f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
