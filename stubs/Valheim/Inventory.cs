// Stand-in for Valheim's Inventory (the game is not available here): written from this project's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

// A grid of slots. Items of one kind and quality stack up to their max; names are the shared
// names ("$item_wood"), prefabs are the item prefabs of ObjectDB.
public class Inventory
{
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The name and background sprite are ignored here, where Valheim keeps them on the inventory.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }

    static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    // Room left in existing stacks of the kind plus the empty slots.
    int Room(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize), room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData i in m_inventory) if (SameKind(i, item)) room += Mathf.Max(0, max - i.m_stack);
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    // Fills the kind's stacks first, then takes empty slots; what is left of the item itself goes into the last one.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!SameKind(i, item) || i.m_stack >= max) continue;
            int move = Mathf.Min(max - i.m_stack, item.m_stack);
            i.m_stack += move;
            item.m_stack -= move;
        }
        while (item.m_stack > max)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            item.m_stack -= max;
            part.m_gridPos = FreeSlot();
            m_inventory.Add(part);
        }
        if (item.m_stack > 0) { item.m_gridPos = FreeSlot(); m_inventory.Add(item); }
        Changed();
        return true;
    }

    // A fresh item of the prefab; the amount spreads over as many stacks as it needs. Null when it does not fit.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        item.m_equipped = false;
        return AddItem(item) ? item : null;
    }

    Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes the amount from the smallest stacks of that name first.
    public void RemoveItem(string name, int amount)
    {
        var stacks = m_inventory.FindAll(i => i.m_shared.m_name == name);
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData i in stacks)
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    void Changed() => m_onChanged?.Invoke();

    // Items by prefab name; on load, prefabs ObjectDB no longer knows are skipped.
    public void Save(ZPackage pkg)
    {
        var items = m_inventory.FindAll(i => i.m_dropPrefab != null);
        // No format version is written before the count here, unlike Valheim's inventory save,
        // which starts with one, so the two layouts do not match.
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData i in items)
        {
            pkg.Write(Utils.GetPrefabName(i.m_dropPrefab));
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_variant);
            pkg.Write(i.m_crafterID);
            pkg.Write(i.m_crafterName ?? "");
            pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string prefab = pkg.ReadString();
            var i = new ItemDrop.ItemData { m_stack = pkg.ReadInt(), m_durability = pkg.ReadSingle() };
            i.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            i.m_equipped = pkg.ReadBool();
            i.m_quality = pkg.ReadInt();
            i.m_variant = pkg.ReadInt();
            i.m_crafterID = pkg.ReadLong();
            i.m_crafterName = pkg.ReadString();
            i.m_worldLevel = pkg.ReadInt();
            int custom = pkg.ReadInt();
            for (int c = 0; c < custom; c++) i.m_customData[pkg.ReadString()] = pkg.ReadString();
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            i.m_shared = drop.m_itemData.m_shared;
            i.m_dropPrefab = go;
            m_inventory.Add(i);
        }
        Changed();
    }
}
