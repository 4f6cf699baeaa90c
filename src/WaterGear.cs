/*
 * Lets a player keep and equip gear while swimming when the synced toggle is on. The transpiler
 * rewrites each IsSwimming call in Humanoid.UpdateEquipment and Humanoid.EquipItem into a call to
 * SwimmingBlocksGear. Those methods then branch on WaterGearRules.BlocksEquipment instead of on
 * swimming alone.
 */
namespace CyriBex.Equipment
{
    using System.Collections.Generic;
    using System.Reflection;
    using System.Reflection.Emit;
    using HarmonyLib;
    using CyriBex.Core;

    /// <summary>Pure dispatch: swimming blocks gear except for a player while enabled.</summary>
    public static class WaterGearRules
    {
        /// <summary>
        /// Not swimming never blocks. Swimming blocks every non-player, and it blocks a player only
        /// while the toggle is off.
        /// </summary>
        public static bool BlocksEquipment(bool enabled, bool player, bool swimming) { return swimming && !(enabled && player); }
    }

    internal static class WaterGear
    {
        static Setting<bool> _on;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("water_gear", "Gear in water", true, SettingPolicy.Synced);
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.watergear"), typeof(Patches), "equipment water gear");
            // Once reset, _on is null and reads as off, so swimming players are blocked again.
            Ledger.Add("equipment water gear state", () => _on = null);
        }

        /// <summary>Replaces only the call's result: an enabled player is the sole exemption.</summary>
        private static bool SwimmingBlocksGear(Character character) { return WaterGearRules.BlocksEquipment(_on != null && _on.Value, character.IsPlayer(), character.IsSwimming()); }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyTargetMethods]
            static IEnumerable<MethodBase> Targets() { yield return AccessTools.Method(typeof(Humanoid), "UpdateEquipment"); yield return AccessTools.Method(typeof(Humanoid), "EquipItem"); }

            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Equipment(IEnumerable<CodeInstruction> instructions) { return TranspileGuard.Required(typeof(WaterGear), instructions, RewriteEquipment); }

            static List<CodeInstruction> RewriteEquipment(List<CodeInstruction> instructions)
            {
                var swimming = AccessTools.Method(typeof(Character), "IsSwimming");
                TranspileGuard.RequireSites(instructions, i => i.Calls(swimming), 1, "Water gear");
                // Swapping the operand to the static method keeps the stack unchanged, because the
                // Character already pushed for IsSwimming becomes its argument. The opcode becomes
                // Call because the target is static.
                foreach (var instruction in instructions)
                    if (instruction.Calls(swimming)) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(WaterGear), "SwimmingBlocksGear"); }
                return instructions;
            }
        }
    }
}
