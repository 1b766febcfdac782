// Stand-in for Valheim's BaseAI, MonsterAI, AnimalAI and Pathfinding (the game is not available here): written from this project's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid }
}

// The brain of a creature, run by the owner of its ZDO: walks in straight lines, picks enemies by
// faction, and keeps "alerted" and "has a target" in the ZDO so every client can read them.
public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public Pathfinding.AgentType m_pathAgentType;
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    public float m_moveMinAngle = 10f;
    public bool m_smoothMovement = true;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_aggravatable;
    public float m_jumpInterval;

    protected Character m_character;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Vector3 m_spawnPoint;
    Vector3 m_randomMoveTarget;
    float m_randomMoveTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
    }

    protected virtual void OnDisable()
    {
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    void FixedUpdate()
    {
        if (m_character != null && !m_character.IsDead()) UpdateAI(Time.fixedDeltaTime);
    }

    // False when this client does not run the brain (not the owner).
    public virtual bool UpdateAI(float dt) => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    // ---- movement ----
    // One step towards the point; true once within dist of it (on the ground plane).
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist) { StopMoving(); return true; }
        MoveTowards(to.normalized, run);
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    public void LookAt(Vector3 point)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to);
    }

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (inverted) to = -to;
        return to.sqrMagnitude < 0.0001f || Vector3.Angle(transform.forward, to) <= minAngle;
    }

    // Wanders around its spawn point, a new spot now and then.
    protected void RandomMovement(float dt)
    {
        m_randomMoveTimer -= dt;
        if (m_randomMoveTimer <= 0f)
        {
            m_randomMoveTimer = m_randomMoveInterval;
            Vector2 o = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(o.x, 0f, o.y);
        }
        m_character.SetWalk(true);
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }

    // ---- enemies ----
    // Players, their creations and tamed beasts on one side, monsters on the other; animals, dvergr
    // and training dummies are nobody's enemies.
    static int Side(Character c)
    {
        if (c.IsTamed()) return 0;
        switch (c.GetFaction())
        {
            case Character.Faction.Players:
            case Character.Faction.PlayerSpawned: return 0;
            case Character.Faction.AnimalsVeg:
            case Character.Faction.Dverger:
            case Character.Faction.TrainingDummy: return 2;
            default: return 1;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        int sa = Side(a), sb = Side(b);
        return (sa == 0 && sb == 1) || (sa == 1 && sb == 0);
    }

    const float NoiseRange = 20f;

    // The nearest living enemy it can see or hear.
    public Character FindEnemy()
    {
        Character best = null;
        float bd = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || c.IsDead() || c.InGhostMode() || !IsEnemy(m_character, c)) continue;
            Vector3 to = c.transform.position - transform.position;
            float d = to.magnitude;
            bool seen = d <= m_viewRange && IsLookingAt(c.transform.position, m_viewAngle * 0.5f, false);
            // Nobody makes more noise than a fight's: a creature is heard only within that.
            if ((seen || d <= Mathf.Min(m_hearRange, NoiseRange)) && d < bd) { bd = d; best = c; }
        }
        return best;
    }

    public void SetTargetInfo(ZDOID targetID)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("haveTarget", !targetID.IsNone());
    }

    public void SetAlerted(bool alert)
    {
        if (m_nview != null && m_nview.IsValid() && IsAlerted() != alert) m_nview.GetZDO().Set("alert", alert);
    }

    public bool IsAlerted() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("alert", false);
    public bool HaveTarget() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("haveTarget", false);

    public virtual void OnDamaged(float damage, Character attacker) => SetAlerted(true);
}

// Hunts the nearest enemy and attacks it in reach; otherwise wanders around its patrol point.
public class MonsterAI : BaseAI
{
    public float m_attackRange = 2f;
    bool m_despawnInDay = true;
    Character m_targetCreature;

    public void SetPatrolPoint() => m_spawnPoint = transform.position;
    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_targetCreature == null || m_targetCreature.IsDead() ||
            Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 1.5f)
            SetTarget(FindEnemy());
        if (m_targetCreature == null) { SetAlerted(false); RandomMovement(dt); return true; }
        SetAlerted(true);
        m_character.SetWalk(false);
        if (MoveTo(dt, m_targetCreature.transform.position, m_attackRange, true))
        {
            LookAt(m_targetCreature.GetCenterPoint());
            if (m_character is Humanoid h) h.StartAttack(m_targetCreature, false);
        }
        return true;
    }

    void SetTarget(Character target)
    {
        m_targetCreature = target;
        SetTargetInfo(target != null ? target.GetZDOID() : ZDOID.None);
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && m_targetCreature == null) SetTarget(attacker);
    }
}

// Grazes around its spawn point and runs from whatever hurt it.
public class AnimalAI : BaseAI
{
    public float m_fleeTime = 8f;
    float m_fleeTimer;
    Vector3 m_fleeFrom;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_fleeTimer > 0f)
        {
            m_fleeTimer -= dt;
            Vector3 away = transform.position - m_fleeFrom;
            away.y = 0f;
            MoveTowards(away.sqrMagnitude > 0.01f ? away.normalized : transform.forward, true);
            if (m_fleeTimer <= 0f) { SetAlerted(false); m_spawnPoint = transform.position; }
            return true;
        }
        RandomMovement(dt);
        return true;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        m_fleeTimer = m_fleeTime;
        m_fleeFrom = attacker != null ? attacker.transform.position : transform.position - transform.forward;
    }
}
