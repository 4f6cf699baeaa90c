// Stand-in for the game's projectiles: IProjectile (anything an attack fires), Projectile (a flying
// shot that hits what lies in its path) and Aoe (an area that hits or buffs everything inside it at once).
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public Character m_owner;
    public ItemDrop.ItemData m_ammo, m_spawnItem, m_weapon;
    public float m_aoe, m_ttl = 4f, m_gravity;
    public HitData.DamageTypes m_damage;
    public ZNetView m_nview;
    public bool m_didHit, m_dodgeable, m_blockable, m_hitFriendly, m_noDamageFriendly, m_attachToClosestBone, m_attachToRigidBody,
        m_stayAfterHitDynamic, m_stayAfterHitStatic, m_onlyStopOnTerrain;
    public int m_type;
    public Action<Collider, Vector3, bool> m_onHit;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();

    private Vector3 m_vel;
    private HitData m_originalHitData;
    private bool m_stopped;

    public void Awake() { if (m_nview == null) m_nview = GetComponent<ZNetView>(); }

    /// <summary>
    /// The hitNoise argument is ignored in this stub, while the game's Projectile keeps it as the
    /// noise its hit makes.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_weapon = item; m_ammo = ammo;
        if (hitData != null) { m_originalHitData = hitData; m_damage = hitData.m_damage; m_blockable = hitData.m_blockable; m_dodgeable = hitData.m_dodgeable; }
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    /// <summary>Flies along its velocity and hits the first thing other than its owner in its path.</summary>
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { Remove(); return; }
        if (m_stopped) return;
        m_vel += Physics.gravity * (m_gravity * dt);
        Vector3 from = transform.position, step = m_vel * dt;
        if (step.sqrMagnitude > 0f)
        {
            // A plain ray with no thickness is cast here, while the game's Projectile can sweep a
            // sphere of a set radius along its path.
            RaycastHit[] hits = Physics.RaycastAll(from, step.normalized, step.magnitude, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                GameObject go = FindHitObject(hit.collider);
                // Shots pass their owner and each other.
                if ((m_owner != null && go == m_owner.gameObject) || go.GetComponent<Projectile>() != null) continue;
                OnHit(hit.collider, hit.point, false, hit.normal);
                if (m_stopped || this == null) return;
            }
        }
        transform.position = from + step;
    }

    /// <summary>The object that owns the collider: the nearest parent that can take damage, else the collider's own.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        for (Transform t = collider.transform; t != null; t = t.parent)
            if (t.GetComponent<IDestructible>() != null) return t.gameObject;
        return collider.gameObject;
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        GameObject go = collider != null ? FindHitObject(collider) : null;
        IDestructible target = go != null ? go.GetComponent<IDestructible>() : null;
        m_didHit = true;
        if (target != null) target.Damage(CreateHit(hitPoint));
        if (m_aoe > 0f)
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
                if (c != m_owner && !ReferenceEquals(c, target) && Vector3.Distance(c.GetCenterPoint(), hitPoint) <= m_aoe) c.Damage(CreateHit(hitPoint));
        m_onHit?.Invoke(collider, hitPoint, water);
        SpawnOnHit(go, collider, normal);
        if (m_onlyStopOnTerrain && target is Character) return;
        m_stopped = true;
        bool stay = target is Character ? m_stayAfterHitDynamic : m_stayAfterHitStatic;
        if (!stay) Remove();
    }

    private HitData CreateHit(Vector3 point)
    {
        HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
        hit.m_damage = m_damage;
        hit.m_point = point;
        hit.m_dir = m_vel.sqrMagnitude > 0f ? m_vel.normalized : transform.forward;
        hit.m_ranged = true;
        hit.m_blockable = m_blockable; hit.m_dodgeable = m_dodgeable;
        if (m_owner != null) hit.SetAttacker(m_owner);
        return hit;
    }

    /// <summary>Spawns the hit prefab and one of the random ones, each set up as a projectile of the same owner.</summary>
    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        if (m_spawnOnHit != null)
        {
            GameObject spawned = Instantiate(m_spawnOnHit, transform.position, transform.rotation);
            IProjectile projectile = spawned.GetComponent<IProjectile>();
            if (projectile != null) projectile.Setup(m_owner, m_vel, -1f, m_originalHitData, m_weapon, m_ammo);
        }
        if (m_randomSpawnOnHit.Count > 0)
        {
            GameObject prefab = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)];
            if (prefab == null) return;
            GameObject spawned = Instantiate(prefab, transform.position, transform.rotation);
            IProjectile projectile = spawned.GetComponent<IProjectile>();
            if (projectile != null) projectile.Setup(m_owner, m_vel, -1f, m_originalHitData, m_weapon, m_ammo);
        }
    }

    private void Remove()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour, IProjectile
{
    public float m_radius = 4f, m_ttl = 1f;
    public string m_statusEffect = "", m_statusEffectIfBoss = "", m_statusEffectIfPlayer = "";
    public bool m_useAttackSettings = true, m_hitOwner, m_hitSame, m_hitFriendly, m_hitEnemy = true, m_hitCharacters = true, m_ignorePVP;

    private Character m_owner;
    private HitData m_hitData;
    private bool m_done;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        // With attack settings off, this stub keeps no hit data, so the area deals no damage at
        // all. The game's Aoe uses its own damage fields in that case.
        m_hitData = m_useAttackSettings ? hitData : null;
    }

    /// <summary>On its first frame it hits every character inside the radius, then lives out its time.</summary>
    private void FixedUpdate()
    {
        m_ttl -= Time.fixedDeltaTime;
        if (!m_done) { m_done = true; HitAll(); }
        if (m_ttl > 0f) return;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy();
        else Destroy(gameObject);
    }

    private void HitAll()
    {
        if (!m_hitCharacters) return;
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c.IsDead() || Vector3.Distance(c.GetCenterPoint(), transform.position) > m_radius + c.GetRadius() || !ShouldHit(c)) continue;
            string effect = c.IsBoss() && m_statusEffectIfBoss.Length > 0 ? m_statusEffectIfBoss
                : c.IsPlayer() && m_statusEffectIfPlayer.Length > 0 ? m_statusEffectIfPlayer : m_statusEffect;
            if (!string.IsNullOrEmpty(effect)) c.GetSEMan().AddStatusEffect(effect.GetStableHashCode(), true);
            if (m_hitData == null || m_hitData.GetTotalDamage() <= 0f) continue;
            HitData hit = m_hitData.Clone();
            hit.m_point = c.GetCenterPoint();
            c.Damage(hit);
        }
    }

    private bool ShouldHit(Character c)
    {
        if (m_owner == null) return m_hitEnemy;
        if (c == m_owner) return m_hitOwner;
        if (BaseAI.IsEnemy(m_owner, c)) return m_hitEnemy;
        return m_hitFriendly || (m_hitSame && c.GetFaction() == m_owner.GetFaction());
    }
}
