// Stand-in for Valheim's HitData, IDestructible, Skills, Attack and Projectile (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        /// <summary>
        /// Lists only some skills, so these values differ from the real SkillType numbers, which
        /// also include Polearms, Blocking and others; the ints written in Serialize follow this
        /// enum.
        /// </summary>
        None, Swords, Knives, Clubs, Spears, Axes, Bows, Unarmed, Pickaxes, Fishing
    }
}

// One blow: how much of each kind of damage, where, from whom. Travels to the target's owner as a package.
public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // What hurts a creature; chop and pickaxe only count against trees and rocks.
        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        internal float[] All() => new[] { m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit };

        internal static DamageTypes From(float[] v) => new DamageTypes
        {
            m_damage = v[0], m_blunt = v[1], m_slash = v[2], m_pierce = v[3], m_chop = v[4], m_pickaxe = v[5],
            m_fire = v[6], m_frost = v[7], m_lightning = v[8], m_poison = v[9], m_spirit = v[10]
        };
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public HitData Clone() => (HitData)MemberwiseClone();

    public void Serialize(ZPackage pkg)
    {
        foreach (float f in m_damage.All()) pkg.Write(f);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_pushForce);
        pkg.Write(m_toolTier);
        pkg.Write((int)m_skill);
        pkg.Write((int)m_hitType);
        pkg.Write(m_attacker);
    }

    public void Deserialize(ZPackage pkg)
    {
        var d = new float[11];
        for (int i = 0; i < d.Length; i++) d[i] = pkg.ReadSingle();
        m_damage = DamageTypes.From(d);
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_pushForce = pkg.ReadSingle();
        m_toolTier = pkg.ReadInt();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_hitType = (HitType)pkg.ReadInt();
        m_attacker = pkg.ReadZDOID();
    }
}

// A weapon's swing: a projectile when it shoots one, else a melee hit on everything in reach in
// front; a tool that digs spawns its terrain prefab where it strikes the ground.
[System.Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 30f;
    public float m_attackRange = 1.8f;
    public float m_attackAngle = 90f;
    public float m_attackHeight = 1f;

    /// <summary>
    /// Strikes at once. The real Attack.Start takes more parameters and returns whether the attack
    /// began, and its hit lands later on an animation event.
    /// </summary>
    public void Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        Transform t = character.transform;
        var hit = new HitData
        {
            m_damage = weapon.GetDamage(), m_toolTier = weapon.m_shared.m_toolTier, m_skill = weapon.m_shared.m_skillType,
            m_dir = t.forward, m_pushForce = 10f,
            m_hitType = character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        hit.SetAttacker(character);
        Vector3 origin = t.position + Vector3.up * m_attackHeight;
        if (m_attackProjectile != null)
        {
            GameObject go = Object.Instantiate(m_attackProjectile, origin + t.forward * 0.5f, t.rotation);
            Projectile p = go.GetComponent<Projectile>();
            if (p != null) p.Setup(character, t.forward * m_projectileVel, -1f, hit, weapon, null);
            return;
        }
        var struck = new HashSet<IDestructible>();
        // A player's swing strikes any creature; a creature's swing strikes only its enemies.
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c != character && !c.IsDead() && (character.IsPlayer() ? !c.IsPlayer() : BaseAI.IsEnemy(character, c))
                && InReach(t, c.GetCenterPoint(), c.GetComponent<CapsuleCollider>() is CapsuleCollider cap ? cap.radius : 0f)) Strike(c, c.GetCenterPoint(), hit, struck);
        foreach (Collider col in Physics.OverlapSphere(origin + t.forward * (m_attackRange * 0.5f), m_attackRange))
        {
            IDestructible d = col.GetComponentInParent<IDestructible>();
            if (d != null && !(d is Character) && InReach(t, col.bounds.center)) Strike(d, col.bounds.center, hit, struck);
        }
        if (struck.Count > 0 || weapon.m_shared.m_spawnOnHitTerrain == null || Physics.GroundHeight == null) return;
        Vector3 ground = t.position + t.forward * m_attackRange;
        ground.y = Physics.GroundHeight(ground.x, ground.z);
        SpawnOnHitTerrain(ground, weapon.m_shared.m_spawnOnHitTerrain, character);
    }

    // Within the weapon's range of the target's body (its centre less its radius), and in front.
    bool InReach(Transform t, Vector3 point, float body = 0f)
    {
        Vector3 to = point - t.position;
        if (to.magnitude > m_attackRange + 0.5f + body) return false;
        to.y = 0f;
        return to.sqrMagnitude < 0.01f || Vector3.Angle(t.forward, to) <= m_attackAngle * 0.5f;
    }

    static void Strike(IDestructible target, Vector3 point, HitData hit, HashSet<IDestructible> struck)
    {
        if (!struck.Add(target)) return;
        HitData h = hit.Clone();
        h.m_point = point;
        target.Damage(h);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character)
    {
        if (prefab != null) Object.Instantiate(prefab, hitPoint, Quaternion.identity);
    }
}

// Flies with its velocity under gravity and hits the first character on its path other than its shooter.
public class Projectile : MonoBehaviour
{
    public float m_gravity = 5f;
    public float m_ttl = 4f;
    public float m_rayRadius = 0.4f;

    Character m_owner;
    Vector3 m_vel;
    HitData m_hit;
    bool m_done;

    /// <summary>
    /// The hitNoise, item and ammo arguments are ignored here.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hit = hitData;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    void FixedUpdate()
    {
        if (m_done) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position, to = from + m_vel * dt;
        transform.position = to;
        // Only characters and the ground stop the projectile here, while the real Projectile also
        // hits walls, trees and other colliders.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_owner || c.IsDead() || DistanceToSegment(c.GetCenterPoint(), from, to) > m_rayRadius + 0.5f) continue;
            if (m_hit != null && m_hit.GetTotalDamage() > 0f)
            {
                HitData h = m_hit.Clone();
                h.m_point = c.GetCenterPoint();
                h.m_dir = m_vel.normalized;
                c.Damage(h);
            }
            End();
            return;
        }
        if (m_ttl <= 0f || (Physics.GroundHeight != null && to.y < Physics.GroundHeight(to.x, to.z))) End();
    }

    static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return Vector3.Distance(p, a + ab * t);
    }

    void End()
    {
        m_done = true;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
