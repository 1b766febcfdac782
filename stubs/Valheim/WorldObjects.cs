// Stand-in for Valheim's harvestable world objects (TreeBase, TreeLog, Destructible, MineRock, MineRock5, Pickable) (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using UnityEngine;

// Shared chores of the stand-in world objects: network time, dropping and handing out items.
static class ObjectKit
{
    public static double Now() => ZNet.instance != null ? ZNet.instance.GetTime().Ticks / 1e7 : Time.time;

    // Seconds since the time kept under `key` in the ZDO, which then holds the present time.
    public static float Elapsed(ZDO zdo, string key)
    {
        long now = (long)(Now() * 1e7), last = zdo.GetLong(key, 0L);
        zdo.Set(key, now);
        return last == 0L || now < last ? 0f : (float)((now - last) / 1e7);
    }

    public static void Drop(GameObject prefab, int amount, Vector3 pos)
    {
        if (prefab == null || amount <= 0) return;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) { Object.Instantiate(prefab, pos, Quaternion.identity); return; }
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(amount, max);
            amount -= item.m_stack;
            ItemDrop.DropItem(item, item.m_stack, pos + new Vector3(Random.Range(-0.4f, 0.4f), 0f, Random.Range(-0.4f, 0.4f)), Quaternion.identity);
        }
    }

    public static void DropAll(DropTable table, Vector3 pos)
    {
        if (table == null) return;
        var counts = new Dictionary<GameObject, int>();
        foreach (GameObject go in table.GetDropList())
            if (go != null) { counts.TryGetValue(go, out int n); counts[go] = n + 1; }
        foreach (KeyValuePair<GameObject, int> kv in counts) Drop(kv.Key, kv.Value, pos);
    }

    // Into the user's pack when there is room, else at the given spot.
    public static void Give(Humanoid user, GameObject prefab, int amount, Vector3 pos)
    {
        Inventory inv = user != null ? user.GetInventory() : null;
        if (inv != null && inv.CanAddItem(prefab, amount)) inv.AddItem(prefab, amount);
        else Drop(prefab, amount, pos);
    }

    public static string ItemName(ItemDrop item) => item != null ? item.m_itemData.m_shared.m_name : "";

    public static void Tell(Humanoid user, string text)
    {
        if (user != null && user == Player.m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }

    public static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

    public static string UseText(string name, string action, string extra = "") =>
        Localize(name + extra + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
}

// Something with health in its ZDO that breaks into drops once the right tool hits it enough.
public abstract class Breakable : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public int m_minToolTier;
    public EffectList m_hitEffect = new EffectList();
    protected ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    protected abstract float DamageOf(HitData hit);

    protected abstract void Broken();

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    /// <summary>
    /// The hit is applied right here by whoever calls, after taking ownership, using the raw value
    /// from DamageOf. In the game, Damage only sends the hit by RPC to the object's owner, and the
    /// owner applies the object's damage modifiers before lowering its health.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null || hit.m_toolTier < m_minToolTier) return;
        float damage = DamageOf(hit);
        if (damage <= 0f) return;
        if (m_hitEffect != null) m_hitEffect.Create(hit.m_point, Quaternion.identity, null, 1f);
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set("health", health);
        if (health > 0f) return;
        Broken();
        ZNetScene.instance.Destroy(gameObject);
    }

    protected Vector3 DropPoint => transform.position + Vector3.up * 0.5f;
}

public class TreeBase : Breakable
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;

    protected override float DamageOf(HitData hit) => hit.m_damage.m_chop;

    protected override void Broken()
    {
        ObjectKit.DropAll(m_dropWhenDestroyed, DropPoint);
        if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
    }
}

public class TreeLog : Breakable
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;

    protected override float DamageOf(HitData hit) => hit.m_damage.m_chop;

    protected override void Broken()
    {
        ObjectKit.DropAll(m_dropWhenDestroyed, DropPoint);
        if (m_subLogPrefab != null) Instantiate(m_subLogPrefab, transform.position, transform.rotation);
    }
}

public class Destructible : Breakable
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_spawnWhenDestroyed;

    // Tools count too: the stonemason breaks a destructible rock with pickaxe damage alone.
    protected override float DamageOf(HitData hit) => hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;

    protected override void Broken()
    {
        ObjectKit.DropAll(m_dropWhenDestroyed, DropPoint);
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
    }
}

public class MineRock : Breakable
{
    public DropTable m_dropItems = new DropTable();

    protected override float DamageOf(HitData hit) => hit.m_damage.m_pickaxe;

    protected override void Broken() => ObjectKit.DropAll(m_dropItems, DropPoint);
}

public class MineRock5 : Breakable
{
    public DropTable m_dropItems = new DropTable();

    protected override float DamageOf(HitData hit) => hit.m_damage.m_pickaxe;

    protected override void Broken() => ObjectKit.DropAll(m_dropItems, DropPoint);
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    void Update()
    {
        if (m_respawnTimeMinutes <= 0f || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !GetPicked()) return;
        if (ObjectKit.Now() - m_nview.GetZDO().GetLong("pickedTime", 0L) / 1e7 >= m_respawnTimeMinutes * 60f)
            m_nview.GetZDO().Set("picked", false);
    }

    public bool GetPicked() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("picked", false);

    public string GetHoverName() =>
        m_overrideName.Length > 0 ? m_overrideName : ObjectKit.ItemName(m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null);

    public string GetHoverText() => GetPicked() ? "" : ObjectKit.UseText(GetHoverName(), "Pick");

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_itemPrefab == null || m_nview == null || !m_nview.IsValid() || GetPicked()) return false;
        m_nview.ClaimOwnership();
        ObjectKit.Give(character, m_itemPrefab, m_amount, transform.position + Vector3.up * 0.3f);
        if (m_respawnTimeMinutes <= 0f) { ZNetScene.instance.Destroy(gameObject); return true; }
        m_nview.GetZDO().Set("picked", true);
        m_nview.GetZDO().Set("pickedTime", (long)(ObjectKit.Now() * 1e7));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
