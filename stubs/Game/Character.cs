// Stand-in for the game's Character: any living thing. It keeps health, stamina and eitr, its status
// effects and skills, and takes hits: Damage sends the hit to the owner as "RPC_Damage", which applies
// resistances and lowers health; at zero health OnDeath runs.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each instance joins a static list in Awake and leaves it in OnDestroy, fills unset component
/// fields from its object or children, and registers the damage RPC. A hit is dropped when the
/// character is dead, not owned here, dodge-invincible, or a blocking Humanoid stops it. Otherwise
/// its own modifiers, as changed by status effects, weaken the hit before ApplyDamage, and a
/// survivor may be staggered and get the hit's status effect.
/// </summary>
public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, Monsters }

    private static readonly List<Character> s_characters = new List<Character>();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public CharacterAnimEvent m_animEvent;
    public HitData m_lastHit;
    public Vector3 m_rootMotion, m_moveDir, m_currentVel;
    public float m_lastGroundTouch, m_jumpTimer;
    public Faction m_faction = Faction.Monsters;
    public bool m_boss, m_flying, m_swimming, m_crouching, m_pvp, m_staggering, m_knockedBack, m_onGround = true;
    public int m_level = 1;
    public float m_health = 100f, m_maxStamina = 100f, m_maxEitr = 100f, m_height = 2f, m_radius = 0.5f;
    public HitData.DamageModifiers m_damageModifiers;

    protected float m_currentHealth = -1f, m_stamina, m_eitr, m_staggerDamage, m_noiseRange;
    protected bool m_dead;
    protected SEMan m_seman;
    protected Skills m_skills;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this);
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        if (m_zanim == null) m_zanim = GetComponent<ZSyncAnimation>();
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>();
        if (m_animEvent == null) m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        if (m_currentHealth < 0f) m_currentHealth = m_health;
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    /// <summary>Ticks the status effects; a stagger lasts until this next fixed frame.</summary>
    public void CustomFixedUpdate(float dt)
    {
        m_staggering = false;
        if (m_seman != null) m_seman.Update(dt);
    }

    // ---- getters ----
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Collider GetCollider() => GetComponent<Collider>();
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Faction GetFaction() => m_faction;
    /// <summary>
    /// Health is kept in a field on this instance; in the game it is read from the ZDO, so other
    /// peers see it.
    /// </summary>
    public float GetHealth() => m_currentHealth < 0f ? m_health : m_currentHealth;
    public virtual float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public float GetHeight() => m_height;
    public float GetRadius() => m_radius;
    public int GetLevel() => m_level;
    public Skills GetSkills() => m_skills;
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : m_currentVel;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : default(ZDOID);

    public float GetSkillLevel(Skills.SkillType skill) =>
        (m_skills != null ? m_skills.GetSkillLevel(skill) : 0f) + (m_seman != null ? m_seman.ModifySkillLevel(skill) : 0f);

    public float GetSkillFactor(Skills.SkillType skill) => Mathf.Clamp(GetSkillLevel(skill) / 100f, 0f, 1f);

    /// <summary>Half strength at skill 0, full strength at skill 100.</summary>
    public float GetRandomSkillFactor(Skills.SkillType skill) => Mathf.Lerp(0.5f, 1f, GetSkillFactor(skill));

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    // ---- state ----
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
    public bool IsBoss() => m_boss;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;
    public bool IsFlying() => m_flying;
    public bool IsAttached() => false;
    public virtual bool IsDodgeInvincible() => false;
    public bool IsPVPEnabled() => m_pvp;
    public bool IsStaggering() => m_staggering;
    public bool IsKnockedBack() => m_knockedBack;
    public virtual bool IsBlocking() => false;
    public bool IsCrouching() => m_crouching;
    public virtual bool InAttack() => false;
    public virtual bool InPlaceMode() => false;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    // ---- resources ----
    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_currentHealth <= 0f && !m_dead) { m_dead = true; OnDeath(); }
    }

    /// <summary>
    /// Here showText is ignored and the heal is applied locally; in the game Heal goes to the owner
    /// by RPC and can show floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_dead) return;
        m_currentHealth = Mathf.Min(GetHealth() + hp, GetMaxHealth());
    }

    public void UseStamina(float stamina) { m_stamina = Mathf.Max(0f, m_stamina - stamina); }
    public void AddStamina(float stamina) { m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + stamina); }
    public void AddEitr(float eitr) { m_eitr = Mathf.Min(GetMaxEitr(), m_eitr + eitr); }
    public virtual float GetMaxStamina() => m_maxStamina;
    public virtual float GetMaxEitr() => m_maxEitr;
    public virtual void UseEitr(float eitr) { m_eitr = Mathf.Max(0f, m_eitr - eitr); }

    /// <summary>True when there is eitr enough for the use.</summary>
    public bool TryUseEitr(float eitrUse = 0f) => m_eitr >= eitrUse;

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    // ---- movement ----
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetVelocity(Vector3 vel) { m_currentVel = vel; if (m_body != null) m_body.linearVelocity = vel; }
    public void ResetGroundContact() { m_onGround = false; }
    public void UpdateBodyFriction() { }
    public void AddRootMotion(Vector3 vel) { m_rootMotion += vel; }
    public virtual float GetAttackSpeedFactorMovement() => 1f;

    public void AddNoise(float range) { RPC_AddNoise(0L, range); }

    /// <summary>Keeps the loudest noise heard.</summary>
    public void RPC_AddNoise(long sender, float range) { m_noiseRange = Mathf.Max(m_noiseRange, range); }

    public void Message(MessageHud.MessageType type, string msg) { if (this == Player.m_localPlayer) MessageHud.instance?.ShowMessage(type, msg); }

    public void Stagger(Vector3 forceDirection) { RPC_Stagger(0L, forceDirection); }
    public void RPC_Stagger(long sender, Vector3 forceDirection) { m_staggering = true; m_staggerDamage = 0f; }

    /// <summary>Adds to the stagger bar; true when it reaches the stagger limit (half the max health).</summary>
    protected bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * 0.5f) return false;
        m_staggerDamage = 0f;
        return true;
    }

    // ---- hits ----
    /// <summary>Sends the hit to the owner of this character; without a network view it is applied here.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) { RPC_Damage(0L, hit); return; }
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (this is Humanoid humanoid && hit.m_blockable && humanoid.IsBlocking() && humanoid.BlockAttack(hit, attacker)) return;
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ApplyDamageMods(ref mods);
        hit.ApplyResistance(mods, out HitData.DamageModifier mod);
        m_seman.OnDamaged(hit, attacker);
        ApplyDamage(hit, true, true, mod);
        if (!m_dead && AddStaggerDamage(hit.GetTotalDamage() * hit.m_staggerMultiplier, hit.m_dir, hit)) Stagger(hit.m_dir);
        if (!m_dead && hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
    }

    /// <summary>Lowers health by the hit's damage; death runs OnDeath.</summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead) return;
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
    }

    public virtual void OnDeath()
    {
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
    }
}
