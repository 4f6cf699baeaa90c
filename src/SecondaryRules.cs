/*
 * Classifies a weapon into a family from its skill, animation state and handedness, and from that
 * family decides how its secondary strike behaves. That covers whether one is needed, which donor
 * weapon's attack it borrows, its stamina cost and cooldown, and whether and under what name the
 * HUD shows it. All members are static and hold no state. Callers pass in times, flags and
 * predicates, and keep cooldown state themselves as a readyAt time checked with RemainingTime and
 * IsCooling.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Equipment
{
    public static class SecondaryRules
    {
        public const string GenericName = "Secondary Strike";

        /// <summary>
        /// Maps each skill to candidate donor item names in priority order. ChooseDonor takes the
        /// first usable one, so the order here decides which attack is borrowed.
        /// </summary>
        private static readonly Dictionary<string, string[]> Donors = new Dictionary<string, string[]>
        {
            {"Clubs", new[] {"MaceIron", "MaceBronze", "MaceSilver"}},
            {"Axes", new[] {"SwordIron", "SwordBronze", "MaceIron"}},
            {"Swords", new[] {"MaceIron", "MaceBronze"}},
            {"Knives", new[] {"KnifeSilver", "KnifeFlint"}},
            {"Spears", new[] {"SpearBronze", "SpearFlint"}}
        };

        public static IReadOnlyList<string> DonorsFor(string skill)
        {
            string[] donors;
            // A null or unlisted skill yields an empty array, so callers can loop without a null
            // check.
            return skill != null && Donors.TryGetValue(skill, out donors) ? donors : new string[0];
        }

        public static bool NeedsSecondary(bool isWeapon, string primaryAnimation, string secondaryAnimation,
            WeaponFamily family = WeaponFamily.None, bool movesEnabled = false)
        {
            if (family == WeaponFamily.Fist && !movesEnabled) return false;
            // Fist weapons need nothing while moves are off. Otherwise, a weapon with a primary
            // animation needs a secondary when it has none, or, with moves on, when it is an Axe
            // or Fist. For example, an Axe with both animations returns true with moves on and
            // false with moves off.
            return isWeapon && !string.IsNullOrEmpty(primaryAnimation) &&
                (string.IsNullOrEmpty(secondaryAnimation) ||
                    (movesEnabled && (family == WeaponFamily.Axe || family == WeaponFamily.Fist)));
        }

        public static bool IsWeaponType(string itemType)
        {
            return itemType == "OneHandedWeapon" || itemType == "TwoHandedWeapon" ||
                itemType == "TwoHandedWeaponLeft" || itemType == "Torch";
        }

        public static string ChooseDonor(IEnumerable<string> candidates, Func<string, bool> usable)
        {
            // The first match wins and later candidates are never tested. With no usable
            // candidate, or an empty list, the result is null.
            foreach (string candidate in candidates)
                if (usable(candidate)) return candidate;
            return null;
        }

        /// <summary>
        /// A negative multiplier is clamped to 0, so the cost never becomes a gain: 10 stamina at
        /// 1.5 costs 15, and at -2 costs 0.
        /// </summary>
        public static float Stamina(float donorStamina, float multiplier) =>
            donorStamina * Math.Max(0f, multiplier);

        /// <summary>
        /// Pickaxe and Fist are the only families that keep their own attack; they are also exactly
        /// the families UsesWeaponIcon accepts.
        /// </summary>
        public static bool BorrowsDonor(WeaponFamily family) =>
            family != WeaponFamily.Pickaxe && family != WeaponFamily.Fist;

        public static bool CooldownAtStart(WeaponFamily family, bool movesEnabled)
        {
            // Fist starts cooling only with moves on, Pickaxe only with moves off, and every other
            // family always; BlocksStart returns the same answer.
            if (family == WeaponFamily.Fist) return movesEnabled;
            return family != WeaponFamily.Pickaxe || !movesEnabled;
        }

        public static bool UsesWeaponIcon(WeaponFamily family) =>
            family == WeaponFamily.Pickaxe || family == WeaponFamily.Fist;

        public static bool BlocksStart(WeaponFamily family, bool movesEnabled) =>
            CooldownAtStart(family, movesEnabled);

        /// <summary>
        /// Only Pickaxe scales with skill, through FractureLineRules.CooldownSeconds; every other
        /// family ignores the skill value and uses the fixed table.
        /// </summary>
        public static float BaseCooldown(WeaponFamily family, float skill) =>
            family == WeaponFamily.Pickaxe ? FractureLineRules.CooldownSeconds(skill) : BaseCooldown(family);

        public static WeaponFamily Family(string skill, string animationState, bool twoHanded, bool isWeapon = false, bool bareHands = false)
        {
            // Check order matters: bare hands win first, then a few skills, then the animation
            // state, then the remaining skills. So skill Swords with animation Greatsword gives
            // Greatsword even when twoHanded is false.
            if (bareHands) return WeaponFamily.Unarmed;
            if (skill == "Unarmed") return isWeapon ? WeaponFamily.Fist : WeaponFamily.None;
            if (skill == "Pickaxes") return WeaponFamily.Pickaxe;
            if (skill == "ElementalMagic" || skill == "BloodMagic") return WeaponFamily.Staff;
            if (animationState == "Greatsword") return WeaponFamily.Greatsword;
            if (animationState == "TwoHandedAxe") return WeaponFamily.Battleaxe;
            if (animationState == "TwoHandedClub") return WeaponFamily.Sledge;
            if (animationState == "Knives") return WeaponFamily.Knife;
            if (animationState == "Atgeir") return WeaponFamily.Atgeir;
            if (animationState == "Bow") return WeaponFamily.Bow;
            if (animationState == "Crossbow") return WeaponFamily.Crossbow;
            if (animationState == "Staves" || animationState == "MagicItem") return WeaponFamily.Staff;
            if (skill == "Knives") return WeaponFamily.Knife;
            if (skill == "Spears") return WeaponFamily.Spear;
            if (skill == "Polearms") return WeaponFamily.Atgeir;
            if (skill == "Bows") return WeaponFamily.Bow;
            if (skill == "Crossbows") return WeaponFamily.Crossbow;
            // Only these three skills consult twoHanded; for example, Axes gives Battleaxe
            // two-handed and Axe one-handed.
            if (skill == "Swords") return twoHanded ? WeaponFamily.Greatsword : WeaponFamily.Sword;
            if (skill == "Axes") return twoHanded ? WeaponFamily.Battleaxe : WeaponFamily.Axe;
            if (skill == "Clubs") return twoHanded ? WeaponFamily.Sledge : WeaponFamily.Mace;
            return WeaponFamily.None;
        }

        public static float BaseCooldown(WeaponFamily family)
        {
            switch (family)
            {
                case WeaponFamily.Knife: return 3f;
                case WeaponFamily.Sword: return 5f;
                case WeaponFamily.Axe: return 5f;
                case WeaponFamily.Mace: return 6f;
                case WeaponFamily.Spear: return 5f;
                case WeaponFamily.Atgeir: return 6f;
                case WeaponFamily.Greatsword: return 7f;
                case WeaponFamily.Battleaxe: return 7f;
                case WeaponFamily.Sledge: return 8f;
                case WeaponFamily.Bow: return 6f;
                case WeaponFamily.Crossbow: return 6f;
                case WeaponFamily.Staff: return 6f;
                case WeaponFamily.Unarmed: return 4f;
                case WeaponFamily.Fist: return 4f;
                case WeaponFamily.Pickaxe: return 6f;
                default: return 0f;
            }
        }

        public static float CooldownDuration(float baseSeconds, float multiplier)
        {
            // A zero or negative multiplier yields no cooldown instead of a negative one; 5
            // seconds at 0.8 gives 4.
            if (multiplier <= 0f) return 0f;
            return baseSeconds * multiplier;
        }

        public static float RemainingTime(float readyAt, float now) => Math.Max(0f, readyAt - now);

        /// <summary>
        /// The comparison is strict, so at the exact ready moment the strike counts as available.
        /// </summary>
        public static bool IsCooling(float readyAt, float now) => readyAt > now;

        public static bool HudEligible(WeaponFamily family, bool loaded, bool requiresReload,
            bool hasAmmo, bool resourcesReady)
        {
            // Arming goes through MoveRules.CanArm with its third and fourth arguments fixed to
            // false, and ammo and resources must both be ready too.
            return MoveRules.CanArm(family, loaded, false, false, requiresReload)
                && hasAmmo && resourcesReady;
        }

        public static bool HudShows(WeaponFamily family, bool secondaryOn, bool movesOn, bool hasCharge, bool eligible)
        {
            if (!secondaryOn || !eligible) return false;
            // Families that MoveRules.Charges reports also need moves on and a charge; all others
            // show whenever the secondary is on and eligible.
            return !MoveRules.Charges(family) || (movesOn && hasCharge);
        }

        public static string HudName(WeaponFamily family, bool movesOn) =>
            movesOn && MoveRules.HasMove(family) ? AttackName(family) : Lang.T("equipment.secondary_strike", GenericName);

        public static string AttackName(WeaponFamily family)
        {
            // Each family passes its own key and English text to Lang.T; unlisted families fall
            // back to the generic key with GenericName.
            switch (family)
            {
                case WeaponFamily.Knife: return Lang.T("equipment.shadow_lunge", "Shadow Lunge");
                case WeaponFamily.Sword: return Lang.T("equipment.skyward_thrust", "Skyward Thrust");
                case WeaponFamily.Axe: return Lang.T("equipment.cleaving_arc", "Cleaving Arc");
                case WeaponFamily.Mace: return Lang.T("equipment.launch_slam", "Launch Slam");
                case WeaponFamily.Spear: return Lang.T("equipment.skewer_throw", "Skewer Throw");
                case WeaponFamily.Atgeir: return Lang.T("equipment.whirling_sweep", "Whirling Sweep");
                case WeaponFamily.Greatsword: return Lang.T("equipment.sundering_cleave", "Sundering Cleave");
                case WeaponFamily.Battleaxe: return Lang.T("equipment.savage_rend", "Savage Rend");
                case WeaponFamily.Sledge: return Lang.T("equipment.earth_tremor", "Earth Tremor");
                case WeaponFamily.Bow: return Lang.T("equipment.volley", "Volley");
                case WeaponFamily.Crossbow: return Lang.T("equipment.bolt_breach", "Bolt Breach");
                case WeaponFamily.Staff: return Lang.T("equipment.arcane_surge", "Arcane Surge");
                case WeaponFamily.Fist: return Lang.T("equipment.flurry", "Flurry");
                case WeaponFamily.Unarmed: return Lang.T("equipment.iron_kick", "Iron Kick");
                case WeaponFamily.Pickaxe: return Lang.T("equipment.fault_strike", "Fault Strike");
                default: return Lang.T("equipment.secondary_strike", GenericName);
            }
        }
    }
}
