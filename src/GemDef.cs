/*
 * Describes one socketable gem as an immutable record: an id, a display name, a colour string, a
 * prefab name derived from the name, one effect text per slot kind, and a flat set of numeric
 * stats grouped by weapon, armor and shield. The constructor takes the six strings by position and
 * every stat as an optional argument that defaults to 0f, so a definition names only the stats it
 * sets. EffectText picks the text for a GemSlotKind, and SocketDisplayRules reads Hex as the dot
 * colour of a known gem.
 */
using System;

namespace CyriBex.Equipment
{
    /// <summary>
    /// Chooses which of a gem's three text and stat groups applies; EffectText switches on it.
    /// </summary>
    public enum GemSlotKind { Weapon, Armor, Shield }

    /// <summary>
    /// All fields are readonly and assigned only in the constructor, so an instance never changes
    /// after it is built.
    /// </summary>
    public sealed class GemDef
    {
        /// <summary>
        /// Stored as given; nothing here checks it for null or uniqueness.
        /// </summary>
        public readonly string Id;
        public readonly string Name;
        /// <summary>
        /// SocketDisplayRules.ColorAt returns this as-is as the dot colour of a filled, known
        /// socket; its format is never checked here.
        /// </summary>
        public readonly string Hex;
        /// <summary>
        /// Derived from Name in the constructor rather than passed in, so renaming a gem also
        /// changes this value.
        /// </summary>
        public readonly string Prefab;
        public readonly string WeaponText;
        public readonly string ArmorText;
        public readonly string ShieldText;

        /// <summary>
        /// Stat values are stored exactly as passed, with no clamping or validation, and any stat
        /// left out of the constructor call stays 0f. The Weapon, Armor and Shield prefixes only
        /// group them here; which of them take effect is decided by the code that reads them.
        /// </summary>
        public readonly float WeaponDamagePercent;
        public readonly float WeaponFire;
        public readonly float WeaponFrost;
        public readonly float WeaponLightning;
        public readonly float WeaponAllElements;
        public readonly float WeaponAttackSpeedPercent;
        public readonly float WeaponSneakPercent;
        public readonly float WeaponElitePercent;
        public readonly float WeaponLifestealPercent;
        public readonly float WeaponHealOnHitPercent;
        public readonly float WeaponStaminaOnHit;
        public readonly float WeaponPoisonPerSec;
        public readonly float WeaponPoisonSeconds;
        public readonly float ArmorMaxHealth;
        public readonly float ArmorMaxStamina;
        public readonly float ArmorMaxEitr;
        public readonly float ArmorAdd;
        public readonly float ArmorFireResist;
        public readonly float ArmorFrostResist;
        public readonly float ArmorLightningResist;
        public readonly float ArmorPoisonResist;
        public readonly float ArmorAllResist;
        public readonly float ArmorHealthRegen;
        public readonly float ArmorStaminaRegen;
        public readonly float ArmorFoodHealPercent;
        public readonly float ShieldBlockPercent;
        public readonly float ShieldArmorPercent;
        public readonly float ShieldBlockStaminaPercent;
        public readonly float ShieldParryWindowPercent;
        public readonly float ShieldArmorWhileBlockingPercent;
        public readonly float ShieldBurnPerSec;
        public readonly float ShieldBurnSeconds;
        public readonly float ShieldSlowFraction;
        public readonly float ShieldSlowSeconds;
        public readonly float ShieldParryCleanse;
        public readonly float ShieldParryHeal;
        public readonly float ShieldAuraBlockPercent;
        public readonly float ShieldAuraRadius;
        public readonly float ShieldParrySparkDamage;
        public readonly float ShieldParrySparkRadius;
        public readonly float ShieldAllyHealPerSec;
        public readonly float ShieldAllyHealRadius;

        /// <summary>
        /// The six strings are required and positional, and every stat after them defaults to 0f.
        /// Pass stats by parameter name: positional floats must follow this long declared order
        /// exactly, and one misplaced value shifts every later stat.
        /// </summary>
        public GemDef(string id, string name, string hex, string weaponText, string armorText, string shieldText,
            float weaponDamagePercent = 0f, float weaponFire = 0f, float weaponFrost = 0f, float weaponLightning = 0f,
            float weaponAllElements = 0f, float weaponAttackSpeedPercent = 0f, float weaponSneakPercent = 0f,
            float weaponElitePercent = 0f, float weaponLifestealPercent = 0f, float weaponHealOnHitPercent = 0f,
            float weaponStaminaOnHit = 0f, float weaponPoisonPerSec = 0f, float weaponPoisonSeconds = 0f,
            float armorMaxHealth = 0f, float armorMaxStamina = 0f, float armorMaxEitr = 0f, float armorAdd = 0f,
            float armorFireResist = 0f, float armorFrostResist = 0f, float armorLightningResist = 0f,
            float armorPoisonResist = 0f, float armorAllResist = 0f, float armorHealthRegen = 0f,
            float armorStaminaRegen = 0f, float armorFoodHealPercent = 0f, float shieldBlockPercent = 0f,
            float shieldArmorPercent = 0f, float shieldBlockStaminaPercent = 0f, float shieldParryWindowPercent = 0f,
            float shieldArmorWhileBlockingPercent = 0f, float shieldBurnPerSec = 0f, float shieldBurnSeconds = 0f,
            float shieldSlowFraction = 0f, float shieldSlowSeconds = 0f, float shieldParryCleanse = 0f,
            float shieldParryHeal = 0f, float shieldAuraBlockPercent = 0f, float shieldAuraRadius = 0f,
            float shieldParrySparkDamage = 0f, float shieldParrySparkRadius = 0f, float shieldAllyHealPerSec = 0f,
            float shieldAllyHealRadius = 0f)
        {
            Id = id;
            Name = name;
            Hex = hex;
            // Only plain spaces are removed, so a name of "Blue Stone" gives "MW_Gem_BlueStone". A
            // null name throws NullReferenceException here, so every gem needs a name.
            Prefab = "MW_Gem_" + name.Replace(" ", "");
            WeaponText = weaponText;
            ArmorText = armorText;
            ShieldText = shieldText;
            WeaponDamagePercent = weaponDamagePercent;
            WeaponFire = weaponFire;
            WeaponFrost = weaponFrost;
            WeaponLightning = weaponLightning;
            WeaponAllElements = weaponAllElements;
            WeaponAttackSpeedPercent = weaponAttackSpeedPercent;
            WeaponSneakPercent = weaponSneakPercent;
            WeaponElitePercent = weaponElitePercent;
            WeaponLifestealPercent = weaponLifestealPercent;
            WeaponHealOnHitPercent = weaponHealOnHitPercent;
            WeaponStaminaOnHit = weaponStaminaOnHit;
            WeaponPoisonPerSec = weaponPoisonPerSec;
            WeaponPoisonSeconds = weaponPoisonSeconds;
            ArmorMaxHealth = armorMaxHealth;
            ArmorMaxStamina = armorMaxStamina;
            ArmorMaxEitr = armorMaxEitr;
            ArmorAdd = armorAdd;
            ArmorFireResist = armorFireResist;
            ArmorFrostResist = armorFrostResist;
            ArmorLightningResist = armorLightningResist;
            ArmorPoisonResist = armorPoisonResist;
            ArmorAllResist = armorAllResist;
            ArmorHealthRegen = armorHealthRegen;
            ArmorStaminaRegen = armorStaminaRegen;
            ArmorFoodHealPercent = armorFoodHealPercent;
            ShieldBlockPercent = shieldBlockPercent;
            ShieldArmorPercent = shieldArmorPercent;
            ShieldBlockStaminaPercent = shieldBlockStaminaPercent;
            ShieldParryWindowPercent = shieldParryWindowPercent;
            ShieldArmorWhileBlockingPercent = shieldArmorWhileBlockingPercent;
            ShieldBurnPerSec = shieldBurnPerSec;
            ShieldBurnSeconds = shieldBurnSeconds;
            ShieldSlowFraction = shieldSlowFraction;
            ShieldSlowSeconds = shieldSlowSeconds;
            ShieldParryCleanse = shieldParryCleanse;
            ShieldParryHeal = shieldParryHeal;
            ShieldAuraBlockPercent = shieldAuraBlockPercent;
            ShieldAuraRadius = shieldAuraRadius;
            ShieldParrySparkDamage = shieldParrySparkDamage;
            ShieldParrySparkRadius = shieldParrySparkRadius;
            ShieldAllyHealPerSec = shieldAllyHealPerSec;
            ShieldAllyHealRadius = shieldAllyHealRadius;
        }

        /// <summary>
        /// Returns the text stored for the slot kind; nothing here checks whether that text is null
        /// or empty.
        /// </summary>
        public string EffectText(GemSlotKind kind)
        {
            switch (kind)
            {
                case GemSlotKind.Weapon: return WeaponText;
                case GemSlotKind.Armor: return ArmorText;
                case GemSlotKind.Shield: return ShieldText;
                // Reached only for values outside the three named members, such as (GemSlotKind)7.
                // These fall back to the weapon text instead of throwing.
                default: return WeaponText;
            }
        }
    }
}
