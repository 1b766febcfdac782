// Stand-in for Valheim's Player (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A player: id and name in the ZDO, unique keys, building with the hammer, and the local
// player's hands: hotbar keys 1-8, Use on what it hovers, Mouse0 to attack.
public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    static readonly List<Player> s_players = new List<Player>();

    public bool m_noPlacementCost;
    public float m_placeDistance = 2.5f;

    long m_playerID;
    string m_playerName = "";
    bool m_godMode, m_ghostMode, m_debugFly;
    internal HashSet<string> m_uniqueKeys;
    GameObject m_placementGhost;
    GameObject m_hovering;
    internal Quaternion m_lookYaw = Quaternion.identity;
    float m_lookPitch = 15f;   // degrees down: the player looks at the ground a few metres ahead
    internal float LookPitch => m_lookPitch;
    int m_blockedFrame = -10;

    protected override void Awake()
    {
        base.Awake();
        m_uniqueKeys = new HashSet<string>();
        m_lookYaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Destroy(m_placementGhost);
        base.OnDestroy();
    }

    public override bool IsPlayer() => true;
    public override string GetHoverName() => GetPlayerName();
    public override bool IsDebugFlying() => m_debugFly;
    public override bool InGodMode() => m_godMode;
    public override bool InGhostMode() => m_ghostMode;

    public void SetLocalPlayer() => m_localPlayer = this;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set("playerName", m_playerName);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", m_playerName) : m_playerName;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bd = maxRange * maxRange;
        foreach (Player p in s_players)
        {
            if (p == null) continue;
            float d = (p.transform.position - point).sqrMagnitude;
            if (d <= bd) { bd = d; best = p; }
        }
        return best;
    }

    // ---- keys and cheats ----
    public void AddUniqueKey(string name) => m_uniqueKeys.Add(name);
    public bool HaveUniqueKey(string name) => m_uniqueKeys.Contains(name);
    public void SetGodMode(bool god) => m_godMode = god;
    public void SetGhostMode(bool ghost) => m_ghostMode = ghost;
    public void ToggleDebugFly() => m_debugFly = !m_debugFly;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        m_lookYaw = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
        if (m_body != null) { m_body.position = pos; m_body.linearVelocity = Vector3.zero; }
        return true;
    }

    // A player is not removed on death: it lies dead for a moment (the death screen), then the health comes back and the
    // player stays where it fell.
    float m_reviveAt;

    protected override void OnDeath()
    {
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        m_dead = true;
        m_reviveAt = Time.time + 2f;
        m_lastHit = null;
    }

    // ---- hovering and the hands ----
    public GameObject GetHoveringObject() => m_hovering;
    public void SetHovering(GameObject go) => m_hovering = go;

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }

    // A key that closed a window in this frame does not also act in the world.
    void Update()
    {
        if (m_dead && Time.time >= m_reviveAt) { m_dead = false; SetHealth(GetMaxHealth()); }
        transform.rotation = m_lookYaw;   // the body follows the look yaw
        if (m_localPlayer != this || IsDead() || !TakeInput() || m_blockedFrame >= Time.frameCount - 1) return;
        // A hotbar item is first offered to what the player looks at (an item stand takes it), else used.
        Interactable looked = m_hovering != null ? m_hovering.GetComponentInParent<Interactable>() : null;
        for (int i = 0; i < 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i) && m_inventory.GetItemAt(i, 0) is ItemDrop.ItemData slot && (looked == null || !looked.UseItem(this, slot)))
                UseItem(slot);
        bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        if (ZInput.GetButtonDown("Use") && m_hovering != null) Interact(m_hovering, false, alt);
        ItemDrop.ItemData right = GetRightItem();
        bool building = right != null && right.m_shared.m_buildPieces != null;
        if (Input.GetMouseButtonDown(0) && !building) StartAttack(null, false);
        if (Input.GetMouseButtonDown(1) && building && m_hovering != null) RemovePiece(m_hovering.GetComponentInParent<Piece>());
    }

    void LateUpdate()
    {
        if (!TakeInput()) m_blockedFrame = Time.frameCount;
    }

    static bool TakeInput() =>
        !Jotunn.Managers.GUIManager.InputBlocked && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen()
        && (Chat.instance == null || !Chat.instance.HasFocus());

    // ---- building ----
    // Where a piece goes: a few metres in front, on the ground, facing the player's way.
    public void UpdatePlacementGhost(Piece piece)
    {
        if (m_placementGhost == null) m_placementGhost = new GameObject("PlacementGhost");
        Vector3 pos = transform.position + transform.forward * m_placeDistance;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h)) pos.y = h;
        m_placementGhost.transform.position = pos;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        m_placementGhost.SetActive(piece != null);
    }

    public bool HaveRequirements(Piece piece)
    {
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement r in piece.m_resources)
            if (r != null && r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) return false;
        return true;
    }

    // Builds the piece at the ghost's spot (or in front), paying its materials from the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        if (!HaveRequirements(piece)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        if (m_placementGhost == null || !m_placementGhost.activeSelf) UpdatePlacementGhost(piece);
        GameObject go = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        go.SetActive(true);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID(), default(Splatform.PlatformUserID));
        if (!m_noPlacementCost)
            foreach (Piece.Requirement r in piece.m_resources)
                if (r != null && r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece) => piece != null && piece.m_canBeRemoved;

    // Takes a piece down: its materials drop and it goes away everywhere.
    public bool RemovePiece(Piece piece)
    {
        if (!CheckCanRemovePiece(piece)) return false;
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        view.ClaimOwnership();
        piece.DropResources();
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }
}
