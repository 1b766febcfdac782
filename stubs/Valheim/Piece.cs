// Stand-in for Valheim's building pieces (Piece, PieceTable, CraftingStation, WearNTear) (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max, All = 100 }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;
    public bool m_groundOnly;
    public bool m_allowedInDungeons;
    public bool m_noInWater;

    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && (piece.transform.position - p).sqrMagnitude <= radius * radius) pieces.Add(piece);
    }

    public void SetCreator(long uid, Splatform.PlatformUserID author)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("creator", uid);
        m_nview.GetZDO().Set("creatorPlatform", author.ToString());
    }

    // Gives back the recoverable building materials at the piece's spot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement r in m_resources)
            if (r != null && r.m_recover && r.m_resItem != null && r.m_amount > 0)
                ObjectKit.Drop(r.m_resItem.gameObject, r.m_amount, transform.position + Vector3.up * 0.5f);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>
/// This stub's crafting station is empty, while Valheim's crafting station carries its own name,
/// build range and upgrade level.
/// </summary>
public class CraftingStation : MonoBehaviour { }

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true;
    float m_support = 100f;

    ZNetView m_nview;
    Piece m_piece;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        // These support values are set here but nothing reads them, while Valheim works out each
        // piece's support from the pieces under it and breaks pieces that lose it.
        m_support = m_materialType == MaterialType.Wood ? 100f : m_materialType == MaterialType.HardWood ? 140f : m_materialType == MaterialType.Iron ? 1500f : 1000f;
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null) return;
        // The full total damage is taken here, while Valheim's WearNTear first scales the hit by
        // the piece's damage modifiers.
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) Remove();
    }

    // Breaks the piece down: the materials drop and the object goes away everywhere.
    public bool Remove()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        if (m_piece != null) m_piece.DropResources();
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}
