/*
 * Lets weapons that use the unarmed skill be equipped as one-handed while a session-shared toggle
 * is on. A transpiler on Humanoid.EquipItem finds where the item's shared type is compared with
 * weapon types. It replaces that field read with a call to EquipType, which returns
 * OneHandedWeapon for such items and the native type otherwise. The Ledger entry clears the
 * setting, after which EquipType returns the native type.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    internal static class FistShields
    {
        private static Setting<bool> _on;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("fist_shields", "Shields with fist weapons", true,
                SettingPolicy.SessionShared);
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.fistshields"),
                typeof(Patches), "equipment fist shields");
            Ledger.Add("equipment fist shields state", delegate { _on = null; });
        }

        /// <summary>
        /// A TwoHandedWeapon with the Unarmed skill gives OneHandedWeapon while the toggle is on;
        /// an unarmed-skill Bow, or any item while the setting is null, keeps its native type.
        /// </summary>
        private static ItemDrop.ItemData.ItemType EquipType(ItemDrop.ItemData.SharedData shared)
        {
            var native = shared.m_itemType;
            bool weapon = native == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || native == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || native == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            bool unarmed = shared.m_skillType == Skills.SkillType.Unarmed;
            return FistShieldRules.UseOneHand(_on != null && _on.Value, unarmed, weapon)
                ? ItemDrop.ItemData.ItemType.OneHandedWeapon : native;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class Patches
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Equip(IEnumerable<CodeInstruction> instructions)
            {
                return TranspileGuard.Required(typeof(FistShields), instructions, RewriteEquip);
            }

            private static List<CodeInstruction> RewriteEquip(List<CodeInstruction> instructions)
            {
                var itemType = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_itemType));
                var shared = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared));
                var tests = new List<CodeInstruction>();
                // These are the item-type constants EquipItem is expected to compare against, in
                // order of appearance; any change in that sequence makes the rewrite throw instead
                // of patching the wrong comparison.
                var testedTypes = new[]
                {
                    ItemDrop.ItemData.ItemType.Utility,
                    ItemDrop.ItemData.ItemType.Trinket,
                    ItemDrop.ItemData.ItemType.Tool,
                    ItemDrop.ItemData.ItemType.Torch,
                    ItemDrop.ItemData.ItemType.OneHandedWeapon,
                    ItemDrop.ItemData.ItemType.Shield,
                    ItemDrop.ItemData.ItemType.OneHandedWeapon,
                    ItemDrop.ItemData.ItemType.Torch,
                    ItemDrop.ItemData.ItemType.Shield,
                    ItemDrop.ItemData.ItemType.Torch,
                    ItemDrop.ItemData.ItemType.Shield,
                    ItemDrop.ItemData.ItemType.OneHandedWeapon,
                    ItemDrop.ItemData.ItemType.Torch,
                    ItemDrop.ItemData.ItemType.Bow,
                    ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                    ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
                    ItemDrop.ItemData.ItemType.Chest,
                    ItemDrop.ItemData.ItemType.Legs,
                    ItemDrop.ItemData.ItemType.Ammo,
                    ItemDrop.ItemData.ItemType.AmmoNonEquipable,
                    ItemDrop.ItemData.ItemType.Helmet,
                    ItemDrop.ItemData.ItemType.Shoulder,
                    ItemDrop.ItemData.ItemType.Utility,
                    ItemDrop.ItemData.ItemType.Trinket
                };
                var testIndex = 0;

                // A match is m_shared and then m_itemType loaded by ldfld, followed by one
                // instruction that loads the next expected constant and then a conditional branch.
                for (int i = 1; i + 2 < instructions.Count; i++)
                {
                    if (instructions[i - 1].opcode != OpCodes.Ldfld || !Equals(instructions[i - 1].operand, shared)
                        || instructions[i].opcode != OpCodes.Ldfld || !Equals(instructions[i].operand, itemType)
                        || instructions[i + 2].opcode.FlowControl != FlowControl.Cond_Branch)
                        continue;
                    if (testIndex >= testedTypes.Length
                        || !instructions[i + 1].LoadsConstant((int)testedTypes[testIndex]))
                        throw new InvalidOperationException("Fist shield native comparisons changed");
                    var tested = testedTypes[testIndex++];
                    // Only comparisons against the three weapon types are rewritten; the others
                    // keep reading the raw field.
                    switch (tested)
                    {
                        case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                        case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                        case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                            tests.Add(instructions[i]);
                            break;
                    }
                }
                // Nothing is changed until the whole sequence has matched, so a mismatch throws
                // with the method body untouched.
                if (testIndex != testedTypes.Length)
                    throw new InvalidOperationException("Fist shield native comparisons changed");

                foreach (var instruction in tests)
                {
                    // Swapping ldfld for a call to EquipType keeps the stack the same, since both
                    // take the SharedData and leave an item type; the instruction object keeps its
                    // labels.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(FistShields), nameof(EquipType));
                }
                return instructions;
            }
        }
    }
}
