// Stand-in for the game's status effects: SEMan (a character's list of active effects) and the
// StatusEffect, SE_Stats, SE_Rested, SE_Burning, SE_Poison, SE_Wet and SE_Shield classes.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static int s_statusEffectCold = "Cold".GetStableHashCode();
    public static int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static int s_statusEffectPoison = "Poison".GetStableHashCode();

    public Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    /// <summary>Adds a copy of the effect registered in ObjectDB under that name hash.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect prototype = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prototype != null ? AddStatusEffect(prototype, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect clone = Object.Instantiate(statusEffect);
        clone.name = statusEffect.name;
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffectCategory(string category) =>
        !string.IsNullOrEmpty(category) && m_statusEffects.Exists(se => se.m_category == category);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        // The quiet flag is ignored here, and the effect is only dropped from the list. The game's
        // SEMan also stops the effect as it removes it.
        return se != null && m_statusEffects.Remove(se);
    }

    /// <summary>Advances every effect and drops the ones whose time is up.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash(), true);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        // This stub only clamps the value. The game's SEMan first lets every active effect change
        // the stamina use.
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref mods);
    }

    public float ModifySkillLevel(Skills.SkillType skill)
    {
        float add = 0f;
        foreach (StatusEffect se in m_statusEffects)
            if (se is SE_Stats stats && stats.m_skillLevel == skill && skill != Skills.SkillType.None) add += stats.m_skillLevelModifier;
        return add;
    }

    public float GetMaxCarryWeightBonus()
    {
        float add = 0f;
        foreach (StatusEffect se in m_statusEffects) if (se is SE_Stats stats) add += stats.m_addMaxCarryWeight;
        return add;
    }

    /// <summary>
    /// These three are empty in this stub, while the game's SEMan passes each of them to its active
    /// effects.
    /// </summary>
    public void ModifyFallDamage(float baseDamage, ref float damage) { }
    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { }
    public void ModifyWalkVelocity(ref Vector3 vel) { }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }

    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }

    /// <summary>
    /// This is empty here, while the game's SEMan lets its active effects change the armor value.
    /// </summary>
    public void ApplyArmorMods(ref float armor) { }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "", m_category = "";
    public Sprite m_icon;
    public float m_ttl, m_time, m_cooldown;
    public Character m_character;
    private int m_nameHash;

    /// <summary>Hash of the effect object's name, cached; 0 means not computed yet.</summary>
    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public float GetRemaningTime() => m_ttl - m_time;
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() { m_time = 0f; }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public float m_healthUpFront, m_healthOverTime, m_healthOverTimeDuration, m_healthOverTimeInterval = 5f, m_healthOverTimeTickHP;
    public float m_healthPerTick, m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_staminaUpFront, m_staminaOverTime, m_eitrUpFront, m_eitrOverTime, m_addMaxCarryWeight, m_skillLevelModifier;
    public Skills.SkillType m_skillLevel;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    private float m_tickTimer;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthUpFront > 0f) character.Heal(m_healthUpFront);
        if (m_staminaUpFront > 0f) character.AddStamina(m_staminaUpFront);
        if (m_eitrUpFront > 0f) character.AddEitr(m_eitrUpFront);
        float duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl;
        if (m_healthOverTime > 0f && m_healthOverTimeInterval > 0f && duration > 0f)
            m_healthOverTimeTickHP = m_healthOverTime / Mathf.Max(1f, Mathf.Round(duration / m_healthOverTimeInterval));
    }

    /// <summary>Every interval: the heal-over-time tick, then the per-tick health change.</summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTimeInterval <= 0f || m_character == null) return;
        m_tickTimer += dt;
        if (m_tickTimer < m_healthOverTimeInterval) return;
        m_tickTimer -= m_healthOverTimeInterval;
        float duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl;
        if (m_healthOverTimeTickHP > 0f && m_time <= duration + 0.001f) m_character.Heal(m_healthOverTimeTickHP);
        if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick);
        else if (m_healthPerTick < 0f) m_character.SetHealth(m_character.GetHealth() + m_healthPerTick);
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed += baseSpeed * m_speedModifier; }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { if (m_mods != null) modifiers.Apply(m_mods); }
}

public class SE_Rested : SE_Stats
{
    private float m_baseTTL = -1f;

    public override void Setup(Character character) { base.Setup(character); UpdateTTL(); }
    public override void ResetTime() { UpdateTTL(); }

    /// <summary>Starts the rest again at its full length.</summary>
    public void UpdateTTL()
    {
        if (m_baseTTL < 0f) m_baseTTL = m_ttl;
        m_ttl = m_baseTTL;
        m_time = 0f;
    }
}

public class SE_Burning : StatusEffect
{
    /// <summary>
    /// This stub only counts time. The game's burning effect deals fire damage over time.
    /// </summary>
    public override void UpdateStatusEffect(float dt) { base.UpdateStatusEffect(dt); }
}

public class SE_Poison : StatusEffect
{
    /// <summary>
    /// This stub only counts time. The game's poison effect deals poison damage over time.
    /// </summary>
    public override void UpdateStatusEffect(float dt) { base.UpdateStatusEffect(dt); }
}

public class SE_Wet : StatusEffect
{
    public override void UpdateStatusEffect(float dt) { base.UpdateStatusEffect(dt); }
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage, m_absorbDamagePerSkillLevel, m_absorbDamageWorldLevel;
    private float m_left;
    private bool m_spent;

    public override void Setup(Character character)
    {
        base.Setup(character);
        // The pool is m_absorbDamage alone, since the per-skill-level and world-level fields go
        // unused here. The game's shield grows its pool with the caster's skill level.
        m_left = m_absorbDamage;
    }

    /// <summary>Takes the hit's damage out of the pool; the effect ends when the pool is empty.</summary>
    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f || m_left <= 0f) return;
        float absorbed = Mathf.Min(total, m_left);
        m_left -= absorbed;
        hit.ApplyModifier((total - absorbed) / total);
        m_spent = m_left <= 0f;
    }

    public override bool IsDone() => m_spent || base.IsDone();
}
