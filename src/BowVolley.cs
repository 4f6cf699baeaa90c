/*
 * Fires a bow volley: a cloned attack set up to launch several arrows at once, plus Harmony
 * patches that charge for the volley, fan its arrows sideways and limit its Bows skill gain. Fire
 * sets the static _firing burst only while StartWithoutAnimation runs, and the UseAmmo postfix and
 * Projectile.Setup prefix act only on calls that match that burst. Each fanned arrow gets an Arrow
 * component that shares the burst's VolleySkillBudget. While a local player's projectile runs
 * OnHit, _hitting holds its Arrow, so the RaiseSkill prefix allows only the first positive Bows
 * raise per volley.
 */
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Equipment
{
    /// <summary>
    /// TryUse returns true on its first call and false on every later one, so one instance grants a
    /// single skill raise.
    /// </summary>
    public sealed class VolleySkillBudget
    {
        private bool _used;
        public bool TryUse()
        {
            if (_used) return false;
            _used = true;
            return true;
        }
    }

    internal static class BowVolley
    {
        /// <summary>
        /// Index counts the arrows fanned so far, and Paid is set by the UseAmmo postfix once ammo
        /// and stamina are charged.
        /// </summary>
        private sealed class Burst
        {
            public Attack Attack;
            public Player Owner;
            public ItemDrop.ItemData Weapon;
            public ItemDrop.ItemData Ammo;
            public readonly VolleySkillBudget Skill = new VolleySkillBudget();
            public int Index;
            public float Stamina;
            public bool Paid;
        }

        public sealed class Arrow : MonoBehaviour
        {
            public VolleySkillBudget Skill;
        }

        /// <summary>
        /// Non-null only inside Fire's try block, which also makes a second Fire fail while one is
        /// running.
        /// </summary>
        private static Burst _firing;
        private static Arrow _hitting;

        /// <summary>
        /// Draw and start stamina each go through equipment modifiers and status effects, and the
        /// sum is scaled by SecondaryAttacks.StaminaMultiplier. When m_attackStamina is zero or
        /// less, only the draw part counts.
        /// </summary>
        internal static float StaminaCost(Player p, ItemDrop.ItemData weapon)
        {
            var attack = weapon.m_shared.m_attack;
            float draw = weapon.GetDrawStaminaDrain() *
                (1f + p.GetEquipmentAttackStaminaModifier());
            p.GetSEMan().ModifyAttackStaminaUsage(draw, ref draw, true);
            float skill = p.GetSkillFactor(weapon.m_shared.m_skillType);
            float drawStamina = MoveRules.VolleyDrawStamina(
                draw, attack.m_drawDurationMin, skill);
            if (attack.m_attackStamina <= 0f)
                return drawStamina * SecondaryAttacks.StaminaMultiplier;
            float start = attack.m_attackStamina * (1f + (attack.m_isHomeItem
                ? p.GetEquipmentHomeItemModifier()
                : p.GetEquipmentAttackStaminaModifier()));
            p.GetSEMan().ModifyAttackStaminaUsage(start, ref start, true);
            return Mathf.Max(0f, drawStamina +
                MoveRules.StartStamina(start, skill,
                    p.GetMaxHealth() - p.GetHealth(),
                    attack.m_staminaReturnPerMissingHP)) *
                SecondaryAttacks.StaminaMultiplier;
        }

        /// <summary>
        /// Makes a single, non-looping burst whose projectile count comes from
        /// MoveRules.VolleyCount. Item consumption is off, so the ammo beyond the first is removed
        /// by the Ammo postfix.
        /// </summary>
        internal static void Configure(Attack attack, int arrows)
        {
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_projectiles = MoveRules.VolleyCount(arrows);
            attack.m_projectileBursts = 1;
            attack.m_perBurstResourceUsage = false;
            attack.m_loopingAttack = false;
            attack.m_consumeItem = false;
            attack.m_destroyPreviousProjectile = false;
        }

        internal static bool Fire(Player p, ItemDrop.ItemData weapon)
        {
            if (_firing != null || !weapon.m_shared.m_attack.StartDraw(p, weapon)) return false;
            var ammo = p.GetAmmoItem();
            if (ammo == null || ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo ||
                MoveRules.VolleyCount(ammo.m_stack) == 0) return false;
            var attack = weapon.m_shared.m_attack.Clone();
            Configure(attack, ammo.m_stack);
            var burst = new Burst {
                Attack = attack, Owner = p, Weapon = weapon, Ammo = ammo,
                Stamina = StaminaCost(p, weapon)
            };
            // The stamina check runs before _firing is set, so a refusal here charges nothing.
            if (!MoveRules.StartResourcesReady(burst.Stamina, p.GetStamina(), 0f, 0f, 0f))
                return false;
            _firing = burst;
            // Turns the transform and the body to the look yaw before the attack starts.
            p.transform.rotation = p.GetLookYaw();
            p.m_body.rotation = p.transform.rotation;
            p.UpdateEyeRotation();
            // The finally block clears _firing even if the attack throws. Fire returns Paid, so it
            // reports false when the ammo postfix never ran.
            try {
                attack.StartWithoutAnimation(p, p.m_body, p.m_visEquipment, weapon, 1f);
                if (burst.Paid) p.m_lastCombatTimer = 0f;
                return burst.Paid;
            } finally {
                _firing = null;
            }
        }

        internal static class Patches
        {
            [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
            [HarmonyPostfix]
            private static void Ammo(Attack __instance, ItemDrop.ItemData ammoItem, bool __result)
            {
                // Acts only on a successful UseAmmo of this volley's cloned attack and ammo. That
                // call took one arrow, so with 5 projectiles four more are removed here.
                if (_firing == null || _firing.Attack != __instance || !__result || ammoItem != _firing.Ammo)
                    return;
                if (__instance.m_projectiles > 1)
                    _firing.Owner.GetInventory().RemoveItem(ammoItem, __instance.m_projectiles - 1);
                _firing.Owner.UseStamina(_firing.Stamina);
                SecondaryAttacks.TriggerCooldown(_firing.Owner, WeaponFamily.Bow);
                _firing.Paid = true;
            }

            [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
            [HarmonyPrefix]
            private static void Fan(Projectile __instance, Character owner, ref Vector3 velocity,
                ItemDrop.ItemData item, ItemDrop.ItemData ammo)
            {
                if (_firing == null || owner != _firing.Owner || item != _firing.Weapon || ammo != _firing.Ammo) return;
                // Each arrow's aim direction is turned about world up by VolleyAngle for its
                // index, and the original speed is kept.
                var direction = _firing.Owner.GetAimDir(__instance.transform.position);
                var fanned = Quaternion.AngleAxis(
                    MoveRules.VolleyAngle(_firing.Index++, _firing.Attack.m_projectiles),
                    Vector3.up) * direction;
                velocity = fanned * velocity.magnitude;
                __instance.transform.rotation = Quaternion.LookRotation(fanned);
                __instance.gameObject.AddComponent<Arrow>().Skill = _firing.Skill;
            }

            [HarmonyPatch(typeof(Projectile), "OnHit")]
            [HarmonyPrefix]
            private static void Hit(Projectile __instance, out Arrow __state)
            {
                // Saves the outer _hitting in __state so the finalizer can restore it, even after
                // an exception.
                __state = _hitting;
                _hitting = __instance.m_owner == Player.m_localPlayer
                    ? __instance.GetComponent<Arrow>() : null;
            }

            [HarmonyPatch(typeof(Projectile), "OnHit")]
            [HarmonyFinalizer]
            private static void EndHit(Arrow __state) { _hitting = __state; }

            [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
            [HarmonyPrefix]
            private static bool Skill(Player __instance, Skills.SkillType skill, float value,
                bool __runOriginal = true)
            {
                // A false __runOriginal means an earlier prefix already skipped the original, so
                // this one keeps it skipped.
                if (!__runOriginal) return false;
                // Raises outside a volley hit, for other players or skills, or with non-positive
                // values pass through unchanged.
                if (_hitting == null || __instance != Player.m_localPlayer ||
                    skill != Skills.SkillType.Bows || value <= 0f) return true;
                return _hitting.Skill.TryUse();
            }
        }
    }
}
