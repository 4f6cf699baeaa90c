/*
 * Lets the equip status effect of a humanoid's hidden left-hand item take part in
 * Humanoid.UpdateEquipmentStatusEffects. A transpiler built by FocusPatchRules.IncludeHidden
 * routes the effect set through Desired, which gathers the hidden item's effect, prefab name and
 * owner state for FocusRules.Desired. The other patches call UpdateEquipmentStatusEffects again
 * when hand items are hidden, when a hidden bonus item is unequipped, when a tracked player's
 * inventory changes, or when a player dies. A destroyed player is handed to FocusRules.Destroy
 * with the shared Owners set.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Equipment
{
    public static class FocusEquipment
    {
        /// <summary>
        /// Shared with FocusRules.Desired, Teardown and Destroy; InventoryChanged refreshes only
        /// players found here.
        /// </summary>
        private static readonly HashSet<Humanoid> Owners = new HashSet<Humanoid>();

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.equipment.hiddenfocus");
            TranspileGuard.PatchAll(harmony, typeof(Patches), "hidden focus effects");
            Ledger.Add("hidden focus effects", delegate
            {
                // Detach the patches, then recompute each tracked owner's equipment effects.
                FocusRules.Teardown<Humanoid>(Owners, harmony.UnpatchSelf, owner =>
                {
                    if (owner != null)
                        owner.UpdateEquipmentStatusEffects();
                });
            });
        }

        private static string Prefab(ItemDrop.ItemData item)
        {
            // Null when there is no item or it has no drop prefab.
            return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        }

        private static HashSet<StatusEffect> Desired(HashSet<StatusEffect> effects, Humanoid owner)
        {
            // With no hidden left item, the effect and prefab passed on are null and the inventory
            // check is false.
            var leftHand = owner.m_hiddenLeftItem;

            return FocusRules.Desired(effects, Owners, owner, leftHand?.m_shared.m_equipStatusEffect,
                Prefab(leftHand), owner is Player, leftHand != null && owner.GetInventory().ContainsItem(leftHand),
                !owner.IsDead());
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Equipment(IEnumerable<CodeInstruction> instructions)
            {
                return TranspileGuard.Required(typeof(FocusEquipment), instructions,
                    delegate(List<CodeInstruction> code)
                    {
                        // IncludeHidden gets the parameterless HashSet<StatusEffect> constructor
                        // and Desired, which takes a set and the owner and returns the set to use.
                        return FocusPatchRules.IncludeHidden(code,
                            typeof(HashSet<StatusEffect>).GetConstructor(System.Type.EmptyTypes),
                            AccessTools.Method(typeof(FocusEquipment), nameof(Desired)));
                    });
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
            [HarmonyPostfix]
            private static void Hidden(Humanoid __instance, bool __result)
            {
                // Recompute when a player's hand items were hidden.
                if (__result && __instance is Player)
                    __instance.UpdateEquipmentStatusEffects();
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
            [HarmonyPrefix]
            private static void Unequip(Humanoid __instance, ItemDrop.ItemData item, out bool __state)
            {
                // Remember whether the hidden left-hand item with a bonus is being unequipped.
                __state = item != null && item == __instance.m_hiddenLeftItem
                    && FocusRules.HiddenBonus(Prefab(item), true, true);
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
            [HarmonyPostfix]
            private static void Unequipped(Humanoid __instance, bool __state)
            {
                // Harmony carries __state over from the prefix, so the recompute runs only after
                // the hidden bonus item itself was unequipped.
                if (__state)
                    __instance.UpdateEquipmentStatusEffects();
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
            [HarmonyPrefix]
            private static void UnequipAll(Humanoid __instance)
            {
                // Unequip a hidden left-hand item with a bonus first, so the unequip patches see it.
                var leftHand = __instance.m_hiddenLeftItem;
                if (FocusRules.HiddenBonus(Prefab(leftHand), true, true))
                    __instance.UnequipItem(leftHand, false);
            }

            [HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged))]
            [HarmonyPostfix]
            private static void InventoryChanged(Player __instance)
            {
                // Refresh tracked owners when their inventory changes, except while loading.
                if (Owners.Contains(__instance) && !__instance.m_isLoading)
                    __instance.UpdateEquipmentStatusEffects();
            }

            [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
            [HarmonyPostfix]
            private static void Death(Player __instance)
            {
                // Recomputing after death lets Desired pass false for the alive flag.
                __instance.UpdateEquipmentStatusEffects();
            }

            [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
            [HarmonyPostfix]
            private static void Destroy(Player __instance)
            {
                FocusRules.Destroy(Owners, __instance);
            }
        }
    }
}
