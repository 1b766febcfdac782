// Stand-in for Valheim's Humanoid, VisEquipment and Talker (the game is not available here): written from this project's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

// A character with hands: an inventory, worn and held items, and attacks with what it holds.
public class Humanoid : Character
{
    [System.Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    [System.Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    protected float m_attackCooldown;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    // A creature comes into the world with its default and random gear, once.
    protected override void Start()
    {
        base.Start();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsPlayer()) return;
        foreach (GameObject go in m_defaultItems) GiveItem(go);
        GiveItem(Pick(m_randomWeapon));
        GiveItem(Pick(m_randomArmor));
        GiveItem(Pick(m_randomShield));
        if (m_randomSets.Length > 0) foreach (GameObject go in m_randomSets[Random.Range(0, m_randomSets.Length)].m_items) GiveItem(go);
        foreach (RandomItem r in m_randomItems) if (Random.value < r.m_chance) GiveItem(r.m_prefab);
    }

    static GameObject Pick(GameObject[] list) => list.Length > 0 ? list[Random.Range(0, list.Length)] : null;

    void GiveItem(GameObject prefab)
    {
        if (prefab == null) return;
        ItemDrop.ItemData item = PickupPrefab(prefab, 0, false);
        if (item != null && IsEquipable(item)) EquipItem(item, false);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem ?? (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? m_leftItem : null)
        ?? (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null);

    // A fresh item of the prefab into the inventory (stack 0 = the prefab's own stack).
    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = m_inventory.AddItem(prefab, stackSize > 0 ? stackSize : drop.m_itemData.m_stack);
        if (item == null) return null;
        if (!m_inventory.ContainsItem(item)) item = m_inventory.GetAllItems().FindLast(i => i.m_shared == item.m_shared);
        if (autoequip && IsEquipable(item)) EquipItem(item, true);
        return item;
    }

    static bool IsEquipable(ItemDrop.ItemData item) => item.m_shared.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.None or ItemDrop.ItemData.ItemType.Material or ItemDrop.ItemData.ItemType.Consumable
            or ItemDrop.ItemData.ItemType.Customization or ItemDrop.ItemData.ItemType.Trophy or ItemDrop.ItemData.ItemType.Misc
            or ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.Fish => false,
        _ => true
    };

    static bool TwoHanded(ItemDrop.ItemData item) => item != null &&
        item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow;

    // Puts the item (which must be in the inventory) on its slot, freeing what was in the way.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // The triggerEquipEffects argument is ignored here, so no equip effect plays, whereas
        // Valheim plays the item's equip effect when it is set.
        if (item == null || !m_inventory.ContainsItem(item) || !IsEquipable(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (TwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            default:
                UnequipItem(m_rightItem, false);
                if (TwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            UnequipItem(item, false);
    }

    // Equips it, or takes it off when it is on already (the hotbar's use).
    public void UseItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item.m_equipped) UnequipItem(item);
        else EquipItem(item);
    }

    static string Name(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "";

    /// <summary>
    /// The utility slot is never passed to VisEquipment here, while Valheim's version also shows
    /// the worn utility item.
    /// </summary>
    void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(Name(m_rightItem));
        m_visEquipment.SetLeftItem(Name(m_leftItem).Length > 0 ? Name(m_leftItem).GetStableHashCode() : 0, m_leftItem != null ? m_leftItem.m_variant : 0, 1);
        m_visEquipment.SetChestItem(Name(m_chestItem));
        m_visEquipment.SetLegItem(Name(m_legItem));
        m_visEquipment.SetHelmetItem(Name(m_helmetItem));
        m_visEquipment.SetShoulderItem(Name(m_shoulderItem));
    }

    // One swing (or shot) with the held weapon; false while the last one recovers or with nothing to swing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || m_attackCooldown > 0f) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        if (target != null)
        {
            Vector3 to = target.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to);
        }
        // Recovery is a fixed 0.8 seconds here, whatever the weapon, counted down in FixedUpdate;
        // in Valheim the time before the next attack follows the attack's animation.
        m_attackCooldown = 0.8f;
        if (m_zanim != null && attack.m_attackAnimation.Length > 0) m_zanim.SetTrigger(attack.m_attackAnimation);
        attack.Start(this, weapon);
        return true;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_attackCooldown > 0f) m_attackCooldown -= Time.fixedDeltaTime;
    }
}

// What a character wears and holds, as looks. Chest and legs go into the ZDO, so others can tell what is worn.
public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;

    int m_modelIndex, m_hairItem, m_beardItem, m_leftItem, m_leftVariant;
    Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    string m_rightItem = "", m_chestItem = "", m_legItem = "", m_helmetItem = "", m_shoulderItem = "";
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Model, colours, hair and beard are only stored here and nothing is drawn or attached, unlike
    /// Valheim, which rebuilds the character's look from them.
    /// </summary>
    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetLeftItem(int hash, int variant, int quality) { m_leftItem = hash; m_leftVariant = variant; }
    /// <summary>
    /// Right, left, helmet and shoulder stay local here, while Valheim's VisEquipment writes every
    /// slot to the ZDO when it is the owner.
    /// </summary>
    public void SetRightItem(string name) => m_rightItem = name ?? "";
    public void SetHelmetItem(string name) => m_helmetItem = name ?? "";
    public void SetShoulderItem(string name) => m_shoulderItem = name ?? "";
    public void SetChestItem(string name) { m_chestItem = name ?? ""; Sync(ZDOVars.s_chestItem, m_chestItem); }
    public void SetLegItem(string name) { m_legItem = name ?? ""; Sync(ZDOVars.s_legItem, m_legItem); }

    void Sync(int key, string name)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(key, name.Length > 0 ? name.GetStableHashCode() : 0);
    }
}

/// <summary>
/// Empty here; Valheim's Talker lets a character say and shout text.
/// </summary>
public class Talker : MonoBehaviour { }
