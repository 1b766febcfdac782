// Stand-in for Valheim's ItemDrop (ItemData, SharedData) and DropTable (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

// An item lying in the world; its stack lives in its ZDO. Using it picks it up.
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class ItemData
    {
        /// <summary>
        /// Numbered from 0 without gaps here; Valheim's enum has more members, such as Hands, so
        /// most integer values differ from the game's.
        /// </summary>
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Fish, TwoHandedWeaponLeft
        }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public int m_toolTier;
            public Skills.SkillType m_skillType = Skills.SkillType.Unarmed;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public PieceTable m_buildPieces;
            public GameObject m_spawnOnHitTerrain;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        // A copy of the item; the shared data stays shared, as every stack of a kind has the same.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes d = m_shared.m_damages;
            float[] a = d.All(), b = m_shared.m_damagesPerLevel.All();
            for (int i = 0; i < a.Length; i++) a[i] += b[i] * Mathf.Max(0, m_quality - 1);
            return HitData.DamageTypes.From(a);
        }
    }

    public ItemData m_itemData = new ItemData();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The copy's item is its own (not the prefab's), and points back at the prefab it came from.
        m_itemData = m_itemData.Clone();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt("stack", 0) > 0) Load(zdo);
        else Save();
    }

    void Load(ZDO zdo)
    {
        m_itemData.m_stack = zdo.GetInt("stack", 1);
        m_itemData.m_quality = zdo.GetInt("quality", 1);
        m_itemData.m_variant = zdo.GetInt("variant", 0);
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_crafterID = zdo.GetLong("crafterID", 0L);
        m_itemData.m_crafterName = zdo.GetString("crafterName", "");
    }

    /// <summary>
    /// Custom data and world level are not stored here, while Valheim's dropped item also keeps
    /// them in its ZDO.
    /// </summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName ?? "");
    }

    // Puts a copy of the item with the given stack into the world at a spot.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null) return null;
        ItemDrop drop = Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_itemData.m_shared.m_name) : m_itemData.m_shared.m_name;

    public string GetHoverText() =>
        GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick up";

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Pickup(user);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // Into the user's pack when it fits whole; the drop is then gone everywhere.
    public bool Pickup(Humanoid user)
    {
        if (user == null || m_nview == null || !m_nview.IsValid()) return false;
        Inventory inv = user.GetInventory();
        if (!inv.CanAddItem(m_itemData)) { user.Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        m_nview.ClaimOwnership();
        inv.AddItem(m_itemData.Clone());
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

// Weighted random drops: how many rolls, and for each roll one entry with a stack between its bounds.
[System.Serializable]
public class DropTable
{
    [System.Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // One entry per unit dropped.
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return result;
        var left = new List<DropData>(m_drops);
        int rolls = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls && left.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in left) total += Mathf.Max(0.0001f, d.m_weight);
            float pick = Random.Range(0f, total);
            int at = 0;
            for (; at < left.Count - 1; at++)
            {
                pick -= Mathf.Max(0.0001f, left[at].m_weight);
                if (pick <= 0f) break;
            }
            DropData chosen = left[at];
            int stack = Random.Range(Mathf.Max(1, chosen.m_stackMin), Mathf.Max(1, chosen.m_stackMax) + 1);
            for (int s = 0; s < stack; s++) result.Add(chosen.m_item);
            if (m_oneOfEach) left.RemoveAt(at);
        }
        return result;
    }
}
