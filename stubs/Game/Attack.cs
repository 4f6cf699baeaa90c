// Stand-in for the game's Attack: one swing or shot of a weapon. It starts, triggers on the next
// fixed frame (there is no animation to wait for), deals its hits or fires its projectiles, and ends.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Projectile, Area, None }

    public string m_attackAnimation = "", m_drawAnimationState = "";
    public AttackType m_attackType;
    public int m_attackChainLevels, m_attackRandomAnimations, m_projectiles = 1, m_projectileBursts = 1;
    public float m_attackStamina, m_attackEitr, m_attackHealth, m_attackHealthPercentage, m_attackHealthReturnHit, m_attackEitrAdd,
        m_attackHeight = 1f, m_attackOffset, m_attackRange = 1.5f, m_attackHitNoise, m_damageMultiplier = 1f, m_damageMultiplierPerMissingHP,
        m_damageMultiplierByTotalHealthMissing, m_lastChainDamageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f,
        m_staminaReturnPerMissingHP, m_drawDurationMin, m_drawStaminaDrain, m_drawEitrDrain, m_reloadTime, m_reloadEitrDrain,
        m_projectileVel = 10f, m_projectileVelMin = 2f, m_projectileAccuracy, m_projectileAccuracyMin;
    public bool m_bowDraw, m_perBurstResourceUsage, m_loopingAttack, m_consumeItem, m_destroyPreviousProjectile, m_requiresReload,
        m_cantUseInDungeon, m_isHomeItem, m_attackKillsSelf;
    public GameObject m_attackProjectile, m_spawnOnTrigger;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public EffectList m_hitEffect = new EffectList(), m_triggerEffect = new EffectList();

    private ItemDrop.ItemData m_ammoItem;
    private float m_attackDrawPercentage;
    private bool m_triggered, m_done;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;
    /// <summary>
    /// Returns the field unchanged, whereas the game lowers attack stamina with the weapon skill
    /// and status effects.
    /// </summary>
    public float GetAttackStamina() => m_attackStamina;
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;
    public Transform GetAttackOrigin() => m_character.transform;
    public bool IsDone() => m_done;

    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = GetAttackOrigin();
        attackDir = m_character.transform.forward;
    }

    /// <summary>Pays stamina and eitr, plays the animation trigger and waits for the trigger frame.</summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character; m_weapon = weapon; m_attackDrawPercentage = attackDrawPercentage;
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina)) return false;
        float eitr = GetAttackEitr(character, weapon);
        if (eitr > 0f && !character.TryUseEitr(eitr)) return false;
        if (m_attackType == AttackType.Projectile && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && FindAmmo(character, weapon) == null)
            return false;
        if (m_requiresReload && character is Player player)
        {
            if (!player.IsWeaponLoaded()) return false;
            player.m_weaponLoaded = false;
        }
        character.UseStamina(stamina);
        if (eitr > 0f) character.UseEitr(eitr);
        if (zanim != null && !string.IsNullOrEmpty(m_attackAnimation)) zanim.SetTrigger(m_attackAnimation);
        weapon.m_lastAttackTime = Time.time;
        m_triggered = m_done = false;
        return true;
    }

    /// <summary>Runs the attack at once, as when it has no animation of its own.</summary>
    public void StartWithoutAnimation(Humanoid character, Rigidbody body, VisEquipment visEquipment, ItemDrop.ItemData weapon, float attackDrawPercentage)
    {
        m_character = character; m_weapon = weapon; m_attackDrawPercentage = attackDrawPercentage;
        m_triggered = true;
        OnAttackTrigger();
        m_done = true;
    }

    public bool StartDraw(Humanoid character, ItemDrop.ItemData weapon) =>
        string.IsNullOrEmpty(weapon.m_shared.m_ammoType) || FindAmmo(character, weapon) != null;

    /// <summary>The equipped ammo when it fits the weapon, else the first fitting item in the inventory.</summary>
    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        string type = weapon.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(type)) return null;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        Inventory inventory = character.GetInventory();
        if (ammo != null && ammo.m_shared.m_ammoType == type && inventory.ContainsItem(ammo)) return ammo;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            if (item.m_shared.m_ammoType == type && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable))
                return item;
        return null;
    }

    /// <summary>Called by the owner every fixed frame: the first one triggers, the next one ends the attack.</summary>
    internal void Update(float dt)
    {
        if (m_done) return;
        if (m_triggered) { m_done = true; return; }
        m_triggered = true;
        OnAttackTrigger();
    }

    public void Stop() { m_done = true; }

    public void OnAttackTrigger()
    {
        if (m_spawnOnTrigger != null)
            Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation).GetComponent<IProjectile>()
                ?.Setup(m_character, m_character.transform.forward, -1f, null, m_weapon, null);
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered();
        else if (m_attackType == AttackType.Area) DoAreaAttack();
        else if (m_attackType == AttackType.Horizontal) DoMeleeAttack();
        if (m_attackKillsSelf) m_character.SetHealth(0f);
    }

    private void ProjectileAttackTriggered()
    {
        if (!UseAmmo(out m_ammoItem)) return;
        for (int i = 0; i < Mathf.Max(1, m_projectileBursts); i++) FireProjectileBurst();
    }

    /// <summary>Takes one unit of ammo when the weapon needs it.</summary>
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ammoItem = FindAmmo(m_character, m_weapon);
        if (ammoItem == null) return false;
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        return true;
    }

    private void FireProjectileBurst()
    {
        GameObject prefab = m_ammoItem != null && m_ammoItem.m_shared.m_attack.m_attackProjectile != null
            ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (prefab == null) return;
        Transform origin = GetAttackOrigin();
        Vector3 position = origin.position + Vector3.up * m_attackHeight + m_character.transform.forward * m_attackOffset;
        Vector3 dir = m_character is Player player ? player.GetAimDir(position) : m_character.transform.forward;
        float speed = Mathf.Lerp(m_projectileVelMin, m_projectileVel, m_attackDrawPercentage);
        HitData hit = CreateHit();
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            GameObject go = Object.Instantiate(prefab, position, Quaternion.LookRotation(dir));
            IProjectile projectile = go.GetComponent<IProjectile>();
            if (projectile != null) projectile.Setup(m_character, dir * speed, m_attackHitNoise, hit.Clone(), m_weapon, m_ammoItem);
        }
    }

    // Never inlined: the plug-in patches both, and the patched copy of OnAttackTrigger may be compiled before they are patched.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DoMeleeAttack() { HitAround(true); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DoAreaAttack() { HitAround(false); }

    /// <summary>Hits every enemy within range of the attacker; a melee swing only those in front.</summary>
    private void HitAround(bool front)
    {
        Vector3 center = m_character.GetCenterPoint();
        bool any = false;
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (target == m_character || target.IsDead() || !BaseAI.IsEnemy(m_character, target)) continue;
            Vector3 to = target.GetCenterPoint() - center;
            if (to.magnitude > m_attackRange + target.GetRadius()) continue;
            if (front && Vector3.Dot(to, m_character.transform.forward) < 0f) continue;
            HitData hit = CreateHit();
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = to.sqrMagnitude > 0f ? to.normalized : m_character.transform.forward;
            target.Damage(hit);
            any = true;
        }
        if (!any) return;
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }

    private HitData CreateHit()
    {
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        HitData hit = new HitData
        {
            m_damage = m_weapon.GetDamage(), m_pushForce = shared.m_attackForce * m_forceMultiplier, m_backstabBonus = shared.m_backstabBonus,
            m_staggerMultiplier = m_staggerMultiplier, m_skill = shared.m_skillType, m_skillLevel = m_character.GetSkillLevel(shared.m_skillType),
            m_itemLevel = (short)m_weapon.m_quality, m_itemWorldLevel = (byte)m_weapon.m_worldLevel, m_toolTier = (short)shared.m_toolTier,
            m_blockable = shared.m_blockable, m_dodgeable = shared.m_dodgeable, m_ranged = m_attackType == AttackType.Projectile,
            m_healthReturn = m_attackHealthReturnHit, m_eitrAdd = m_attackEitrAdd,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            m_statusEffectHash = shared.m_attackStatusEffect != null ? shared.m_attackStatusEffect.NameHash() : 0
        };
        hit.SetAttacker(m_character);
        ModifyDamage(hit);
        m_character.GetSEMan().ModifyAttack(shared.m_skillType, ref hit);
        return hit;
    }

    public void ModifyDamage(HitData hitData) { hitData.m_damage.Modify(m_damageMultiplier * GetLevelDamageFactor()); }

    /// <summary>
    /// Always 1 in this stub, so a creature's level never raises its damage; in the game this
    /// factor grows with the attacker's level.
    /// </summary>
    public float GetLevelDamageFactor() => 1f;
}
