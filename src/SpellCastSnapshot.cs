/*
 * Turns a held item into a spell caster for one cast and undoes it afterwards. The constructor
 * keeps the item's shared data and a clone of the live Attack, and makes a shallow copy of the
 * shared data to edit. ApplyFor builds a projectile attack from a donor item and writes it, with
 * the donor's damage and effects, into that copy. It then copies the attack's fields into the live
 * Attack and points the item at the copy; Restore puts both back.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Equipment
{
    internal sealed class SpellCastSnapshot
    {
        /// <summary>
        /// Public instance fields only; CopyAttack writes them onto an existing Attack, so callers
        /// holding that object see the change.
        /// </summary>
        private static readonly FieldInfo[] attackFields = typeof(Attack).GetFields(BindingFlags.Instance | BindingFlags.Public);
        private readonly ItemDrop.ItemData weapon;
        private readonly ItemDrop.ItemData.SharedData original;
        private readonly ItemDrop.ItemData.SharedData replacement;
        private readonly Attack attack;
        private readonly Attack originalAttack;

        internal SpellCastSnapshot(ItemDrop.ItemData item, Attack cast)
        {
            weapon = item;
            original = item.m_shared;
            attack = cast;
            originalAttack = cast.Clone();
            // MemberwiseClone is shallow, so reference fields stay shared with the original until
            // they are reassigned in ApplyFor.
            replacement = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(original, null);
        }

        internal static ItemDrop.ItemData.SharedData Donor(SpellDef spell)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab(SpellRules.Donor(spell.Id))?.GetComponent<ItemDrop>();
            var shared = prefab?.m_itemData.m_shared;
            // Only donors whose attack fires projectiles qualify; anything else, or a missing
            // ObjectDB or prefab, yields null.
            return shared?.m_attack?.m_attackType == Attack.AttackType.Projectile ? shared : null;
        }

        private static void CopyAttack(Attack from, Attack to)
        {
            foreach (var field in attackFields) field.SetValue(to, field.GetValue(from));
        }

        internal void Apply(SpellDef spell, ItemDrop.ItemData.SharedData donor, GameObject projectile, StatusEffect supportEffect = null) =>
            ApplyFor(weapon.m_dropPrefab == null ? null : weapon.m_dropPrefab.name, spell, donor, projectile, supportEffect);

        internal void ApplyFor(string wandPrefab, SpellDef spell, ItemDrop.ItemData.SharedData donor, GameObject projectile,
            StatusEffect supportEffect)
        {
            // Works on a clone so the donor prefab's attack is left as is; the clone becomes a
            // single, non-looping, reload-free draw attack with eitr cost 22.75 times CostFactor,
            // e.g. a factor of 2 gives 45.5.
            var next = donor.m_attack.Clone();
            next.m_attackProjectile = projectile;
            next.m_bowDraw = true;
            next.m_drawDurationMin = 1f;
            next.m_drawStaminaDrain = next.m_drawEitrDrain = 0f;
            next.m_drawAnimationState = "";
            next.m_perBurstResourceUsage = false;
            next.m_projectileBursts = 1;
            next.m_loopingAttack = false;
            next.m_requiresReload = false;
            next.m_reloadEitrDrain = 0f;
            next.m_attackEitr = 22.75f * spell.CostFactor;
            replacement.m_attack = next;
            replacement.m_skillType = donor.m_skillType;
            var ratio = WandRules.SpellDamageRatio(spell.Id, WandRules.IsCinder(wandPrefab));
            replacement.m_damages = donor.m_damages;
            replacement.m_damages.Modify(ratio);
            replacement.m_damagesPerLevel = donor.m_damagesPerLevel;
            replacement.m_damagesPerLevel.Modify(ratio);
            replacement.m_attackStatusEffect = SupportSpells.IsSupport(spell.Id) ? supportEffect : donor.m_attackStatusEffect;
            // Support spells deliver only their status effect: guaranteed chance, no damage or
            // force, not blockable or dodgeable, one projectile with zero speed, spread and range.
            // Because replacement already references next, these edits reach it too.
            if (SupportSpells.IsSupport(spell.Id))
            {
                replacement.m_attackStatusEffectChance = 1f;
                replacement.m_damages = replacement.m_damagesPerLevel = new HitData.DamageTypes();
                replacement.m_attackForce = 0f;
                replacement.m_blockable = replacement.m_dodgeable = false;
                next.m_projectiles = 1;
                next.m_attackStamina = next.m_attackHealth = next.m_attackHealthPercentage = 0f;
                next.m_projectileVel = next.m_projectileVelMin = 0f;
                next.m_projectileAccuracy = next.m_projectileAccuracyMin = 0f;
                next.m_attackRange = next.m_attackOffset = 0f;
            }
            replacement.m_spawnOnHit = donor.m_spawnOnHit;
            replacement.m_spawnOnHitTerrain = donor.m_spawnOnHitTerrain;
            replacement.m_startEffect = donor.m_startEffect;
            replacement.m_triggerEffect = donor.m_triggerEffect;
            // Copying comes after the support overrides so the live Attack receives them.
            CopyAttack(next, attack);
            weapon.m_shared = replacement;
        }

        internal static void ConfigureProjectile(Projectile projectile, string spell)
        {
            projectile.m_aoe = WandRules.SpellRadius(spell, projectile.m_aoe);
        }

        internal void Restore()
        {
            // The original is put back only if the item still holds this snapshot's copy, so
            // shared data swapped in by other code is kept.
            if (weapon.m_shared == replacement) weapon.m_shared = original;
            CopyAttack(originalAttack, attack);
        }
    }
}
