// Stand-in for Valheim's furniture pieces (Bed, Chair, Door, Sign, ItemStand) (the game is not available here): written from this project's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Kept in a static field for the session only, while the real game stores the custom spawn
    /// point in the player's profile.
    /// </summary>
    static ZDOID s_spawnBed = ZDOID.None;
    public string m_name = "Bed";
    public Transform m_spawnPoint;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("owner", 0L) : 0L;

    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName", "") : "";

    public bool IsMine() => Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();

    // The bed the local player last claimed is where the player wakes up.
    public bool IsCurrent() => IsMine() && m_nview.GetZDO().m_uid.Equals(s_spawnBed);

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        if (GetOwner() != 0L && !IsMine()) return ObjectKit.Localize(m_name + " (" + GetOwnerName() + ")");
        return ObjectKit.UseText(m_name, IsCurrent() ? "Sleep" : "Set spawn point");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player) || m_nview == null || !m_nview.IsValid()) return false;
        if (GetOwner() != 0L && !IsMine()) { ObjectKit.Tell(human, "This bed belongs to " + GetOwnerName() + "."); return false; }
        if (!IsCurrent())
        {
            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set("owner", player.GetPlayerID());
            m_nview.GetZDO().Set("ownerName", player.GetPlayerName());
            s_spawnBed = m_nview.GetZDO().m_uid;
            ObjectKit.Tell(human, "Spawn point set");
            return true;
        }
        // Only a message: the real Bed also requires a fire and a roof and actually sleeps through
        // the night.
        float f = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
        ObjectKit.Tell(human, f < 0.25f || f > 0.75f ? "You rest until morning." : "You can only sleep at night.");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);

    public string GetHoverName() => m_name;

    public string GetHoverText() => ObjectKit.UseText(m_name, "Sit");

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || human == null || m_attachPoint == null) return false;
        // Moves the character onto the seat, while the real Chair attaches it with an animation;
        // m_attachAnimation and m_detachOffset go unused here.
        human.transform.position = m_attachPoint.position;
        human.transform.rotation = m_attachPoint.rotation;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Open (state 1 or -1, by the side it swung to) or shut (0), kept in the ZDO; an open door lets
// everyone through.
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Door";
    // The doors in the world, for walkers to bump into.
    public static readonly System.Collections.Generic.List<Door> s_doors = new System.Collections.Generic.List<Door>();
    ZNetView m_nview;
    bool m_open;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        s_doors.Add(this);
    }

    void OnDestroy() => s_doors.Remove(this);

    int State() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : 0;

    void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_state, State() != 0 ? 0 : forward ? 1 : -1);
    }

    void Update()
    {
        bool open = State() != 0;
        if (open == m_open) return;
        m_open = open;
        // Turns solid colliders off while the door is open, whereas the real Door swings through
        // its animator.
        foreach (Collider c in GetComponentsInChildren<Collider>()) if (!c.isTrigger) c.enabled = !open;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => ObjectKit.UseText(m_name, State() != 0 ? "Close" : "Open");

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_nview == null || !m_nview.IsValid()) return false;
        Vector3 toward = (transform.position - character.transform.position).normalized;
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, toward) > 0f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public string m_name = "Sign";
    public TMPro.TMP_Text m_textWidget;
    public int m_characterLimit = 50;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    void Update()
    {
        if (m_textWidget != null && m_textWidget.text != GetText()) m_textWidget.text = GetText();
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, "") : "";

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_text, text);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => ObjectKit.UseText(m_name, "Write", " \"" + GetText() + "\"");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character != Player.m_localPlayer || TextInput.instance == null) return false;
        TextInput.instance.RequestText(this, "Write on the sign", m_characterLimit);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Holds one item put on it; the item's prefab name and quality are kept in the ZDO.
public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Item stand";
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetAttachedItem() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("item", "") : "";

    public bool HaveAttachment() => GetAttachedItem().Length > 0;

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        GameObject prefab = HaveAttachment() && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetAttachedItem()) : null;
        string held = prefab != null ? " (" + ObjectKit.ItemName(prefab.GetComponent<ItemDrop>()) + ")" : "";
        return ObjectKit.UseText(m_name, HaveAttachment() ? "Take" : "Hang an item (1-8)", held);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || !HaveAttachment() || ObjectDB.instance == null) return false;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(GetAttachedItem());
        if (prefab == null) return false;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        item.m_quality = m_nview.GetZDO().GetInt("quality", 1);
        if (!user.GetInventory().CanAddItem(item) || !user.GetInventory().AddItem(item))
            ItemDrop.DropItem(item, 1, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("item", "");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Accepts any item with a drop prefab, without the real ItemStand's check against its
        // supported items.
        if (user == null || item == null || item.m_dropPrefab == null || HaveAttachment() || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("item", item.m_dropPrefab.name);
        m_nview.GetZDO().Set("quality", item.m_quality);
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }
}
