/*
 * Lets the local player keep weapon, shield, tool, torch and utility equip or unequip actions
 * going while running, when the client toggle is on. Init creates the toggle, applies the Player
 * patches and registers a ledger callback that nulls the toggle. Both patches rely on Keep: one
 * lifts the minor-action slowdown during equipping, and the other swaps CheckRun's queue clear for
 * ClearForRun.
 */
using HarmonyLib;
using CyriBex.Core;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace CyriBex.Equipment
{
  internal static class RunningEquip
  {
    private static Setting<bool> _on;

    public static void Init(SettingsPage page)
    {
      _on = page.Toggle("running_equip", "Equip while running", true,
          SettingPolicy.Client);

      TranspileGuard.PatchAll(
          new Harmony("miteren.cyribex.equipment.runningequip"),
          typeof(Patches), "equipment running equip");

      Ledger.Add("equipment running equip state", () => _on = null);
    }

    private static bool Keep(Player p, Player.MinorActionData action)
    {
      // Actions from other players, or with no item, are never kept, so they are cleared and
      // slowed as before. A null toggle counts as off.
      if (p != Player.m_localPlayer || action.m_item == null) return false;
      return RunningEquipRules.KeepAction(_on != null && _on.Value,
          action.m_type == Player.MinorActionData.ActionType.Equip ||
              action.m_type == Player.MinorActionData.ActionType.Unequip,
          action.m_item.m_shared.m_itemType.ToString());
    }

    private static void ClearForRun(Player player)
    {
      // Kept actions stay queued in their order, and all other actions are dropped.
      player.m_actionQueue.RemoveAll(action => !Keep(player, action));
    }

    private static class Patches
    {
      [HarmonyPatch(typeof(Player), "InMinorActionSlowdown")]
      [HarmonyPostfix]
      private static void Slowdown(Player __instance, ref bool __result)
      {
        // The slowdown is lifted only while the equipping animation plays and the head of the
        // queue is a kept action.
        if (__instance.m_actionAnimation == "equipping" &&
            __instance.m_actionQueue.Count > 0 &&
            Keep(__instance, __instance.m_actionQueue[0]))
          __result = false;
      }

      [HarmonyPatch(typeof(Player), "CheckRun")]
      [HarmonyTranspiler]
      private static IEnumerable<CodeInstruction> Sprint(
          IEnumerable<CodeInstruction> instructions)
      {
        return TranspileGuard.Required(typeof(RunningEquip), instructions,
            RewriteSprint);
      }

      private static List<CodeInstruction>
          RewriteSprint(List<CodeInstruction> instructions)
      {
        var clear = AccessTools.Method(typeof(Humanoid), "ClearActionQueue");
        TranspileGuard.RequireSites(instructions,
            instruction => instruction.Calls(clear), 1, "Running equip");

        foreach (var instruction in instructions)
        {
          if (!instruction.Calls(clear)) continue;
          // ClearActionQueue takes the Humanoid as its instance argument. The static
          // ClearForRun(Player) takes the same stack value, so Call replaces the virtual call.
          // Editing the instruction in place keeps its labels.
          instruction.opcode = OpCodes.Call;
          instruction.operand = AccessTools.Method(typeof(RunningEquip),
              "ClearForRun");
        }

        return instructions;
      }
    }
  }

  public static class RunningEquipRules
  {
    public static bool KeepAction(bool enabled, bool equipmentAction,
        string itemType)
    {
      // The item type arrives as its enum name. For example, "Shield" with both flags true is
      // kept, while "Helmet" is not.
      return enabled && equipmentAction &&
          (itemType == "OneHandedWeapon" || itemType == "TwoHandedWeapon" ||
              itemType == "TwoHandedWeaponLeft" || itemType == "Bow" ||
              itemType == "Shield" || itemType == "Tool" || itemType == "Torch" ||
              itemType == "Utility");
    }
  }
}
