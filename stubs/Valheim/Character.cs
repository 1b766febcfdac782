// Stand-in for Valheim's Character, Hoverable, Interactable, Tameable and CharacterDrop (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// A creature or a player: health and level in its ZDO, straight-line movement on the ground,
// damage through its net view's owner, death with drops and a kill report.
public class Character : MonoBehaviour, Hoverable, IDestructible
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, MountainMonsters, PlainsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_hideHud;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public GameObject m_visual;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected BaseAI m_baseAI;
    protected Vector3 m_moveDir;
    protected Vector3 m_velocity;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_dead;
    protected HitData m_lastHit;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>(true);
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_visual == null) m_visual = gameObject;
        s_characters.Add(this);
        ZDO zdo = Zdo();
        if (zdo == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        if (m_nview.IsOwner() && zdo.GetFloat("max_health", 0f) <= 0f) SetupMaxHealth(true);
    }

    protected virtual void Start() { }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    ZDO Zdo() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public static List<Character> GetAllCharacters() => s_characters;

    // ---- identity ----
    public virtual bool IsPlayer() => false;
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public virtual string GetHoverText() => GetHoverName();
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZDOID GetZDOID() => Zdo() != null ? Zdo().m_uid : ZDOID.None;
    public bool IsTamed() => Zdo() != null && Zdo().GetBool("tamed", false);
    public virtual bool IsDebugFlying() => false;
    public virtual bool InGodMode() => false;
    public virtual bool InGhostMode() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // ---- level and health ----
    public int GetLevel() => Zdo() != null ? Zdo().GetInt(ZDOVars.s_level, 1) : 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        if (Zdo() == null || level < 1) return;
        Zdo().Set(ZDOVars.s_level, level);
        SetupMaxHealth(false);
    }

    // Each star level adds the base health once more.
    void SetupMaxHealth(bool full)
    {
        float max = m_health * GetLevel();
        SetMaxHealth(max);
        if (full || GetHealth() > max) SetHealth(max);
    }

    public float GetMaxHealth() => Zdo() != null ? Zdo().GetFloat("max_health", m_health) : m_health;
    public void SetMaxHealth(float health) { if (Zdo() != null) Zdo().Set("max_health", health); }
    public float GetHealth() => Zdo() != null ? Zdo().GetFloat("health", GetMaxHealth()) : m_health;
    public void SetHealth(float health) { if (Zdo() != null) Zdo().Set("health", Mathf.Clamp(health, 0f, GetMaxHealth())); }
    public void Heal(float hp, bool showText = true) { if (!m_dead) SetHealth(GetHealth() + hp); }
    public bool IsDead() => m_dead;

    // ---- damage and death ----
    public void Damage(HitData hit)
    {
        if (hit != null && Zdo() != null) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RPC_Damage(long sender, HitData hit)
    {
        if (Zdo() == null || !m_nview.IsOwner() || m_dead || hit == null || InGodMode()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_lastHit = hit;
        SetHealth(GetHealth() - damage);
        Character attacker = hit.GetAttacker();
        if (m_baseAI != null) m_baseAI.OnDamaged(damage, attacker);
        if (GetHealth() <= 0f) OnDeath();
    }

    // The killer's client hears of the kill; the drops fall; the body goes away everywhere.
    protected virtual void OnDeath()
    {
        m_dead = true;
        Character killer = m_lastHit != null ? m_lastHit.GetAttacker() : null;
        if (killer is Player && ZRoutedRpc.instance != null)
        {
            ZNetView view = killer.GetComponent<ZNetView>();
            long peer = view != null && view.IsValid() ? view.GetZDO().GetOwner() : ZRoutedRpc.Everybody;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "RPC_RegisterKill", m_name);
        }
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // ---- movement ----
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;
    public Vector3 GetVelocity() => m_velocity;
    public float GetCurrentSpeed() => m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (0.9f * transform.localScale.y);
    public Vector3 GetEyePoint() => transform.position + Vector3.up * (1.6f * transform.localScale.y);
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * (1.8f * transform.localScale.y);

    // A closed door is in the way (an open one has its colliders off); other pieces are walked through.
    static bool ClosedDoorAt(Vector3 pos)
    {
        Vector3 body = pos + Vector3.up;
        foreach (Door d in Door.s_doors)
            if (d != null && d.gameObject.activeInHierarchy && (d.transform.position - pos).sqrMagnitude < 25f)
                foreach (Collider c in d.GetComponentsInChildren<Collider>())
                    if (c.enabled && !c.isTrigger && c.bounds.SqrDistance(body) <= 0.09f) return true;
        return false;
    }

    // A frozen body (no gravity) stays where it was put: in a bed, on a chair.
    bool Frozen => m_body != null && !m_body.useGravity;

    protected virtual void FixedUpdate()
    {
        if (Zdo() == null || !m_nview.IsOwner() || m_dead) return;
        float dt = Time.fixedDeltaTime;
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        m_velocity = Frozen ? Vector3.zero : dir * GetCurrentSpeed();
        if (m_velocity.sqrMagnitude > 0f && ClosedDoorAt(transform.position + m_velocity * dt)) m_velocity = Vector3.zero;
        if (m_velocity.sqrMagnitude > 0f)
        {
            transform.position += m_velocity * dt;
            transform.rotation = Quaternion.LookRotation(dir);
        }
        if (Frozen || IsDebugFlying() || Physics.GroundHeight == null) return;
        Vector3 p = transform.position;
        p.y = Physics.GroundHeight(p.x, p.z);
        transform.position = p;
    }
}

// What a creature leaves behind when it dies.
public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    public void OnDeath()
    {
        Character character = GetComponent<Character>();
        int level = character != null ? character.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || Random.value > d.m_chance) continue;
            int amount = Random.Range(d.m_amountMin, d.m_amountMax + 1) * (d.m_levelMultiplier ? level : 1);
            ObjectKit.Drop(d.m_prefab, amount, transform.position + Vector3.up * 0.5f);
        }
    }
}
