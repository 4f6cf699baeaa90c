/*
 * Patches Humanoid.UseItem so that using a consumable whose name matches one of the player's
 * active foods skips the eating trigger and hand visual. The transpiler stores IsRefresh's answer
 * in a new local at method entry, then reroutes the SetTrigger and SetUseHandVisual calls through
 * Animate and HandVisual, which receive that flag and do nothing when it is true.
 */
namespace CyriBex.Equipment;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

// Using a consumable whose food is already active only refreshes it; the
// eating animation and hand visual are skipped.
internal static class FoodRefresh
{
    internal static void Init() => TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.foodrefresh"), typeof(Patches), "food refresh animation");
    /// <summary>
    /// Non-players, null items and non-consumables never count as a refresh.
    /// </summary>
    private static bool IsRefresh(Humanoid owner, ItemDrop.ItemData item) => owner is Player player &&
        item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
        FoodRefreshRules.IsRefresh(item.m_shared.m_name, player.GetFoods().Select(food => food.m_item.m_shared.m_name));
    private static void Animate(ZSyncAnimation animation, string trigger, bool refresh) { if (!refresh) animation.SetTrigger(trigger); }
    private static void HandVisual(Humanoid owner, GameObject prefab, float seconds, bool refresh) { if (!refresh) owner.SetUseHandVisual(prefab, seconds); }
    private static class Patches
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem)), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Use(IEnumerable<CodeInstruction> instructions, ILGenerator generator) =>
            TranspileGuard.Required(typeof(FoodRefresh), instructions,
                code => FoodRefreshRules.Rewrite(code, generator, AccessTools.Method(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetTrigger), new[] { typeof(string) }),
                    AccessTools.Method(typeof(Humanoid), nameof(Humanoid.SetUseHandVisual)),
                    AccessTools.Method(typeof(FoodRefresh), nameof(IsRefresh)),
                    AccessTools.Method(typeof(FoodRefresh), nameof(Animate)),
                    AccessTools.Method(typeof(FoodRefresh), nameof(HandVisual))));
    }
}

public static class FoodRefreshRules
{
    public static bool IsRefresh(string food, IEnumerable<string> active) => food != null && active.Contains(food);
    public static List<CodeInstruction> Rewrite(List<CodeInstruction> code, ILGenerator generator, MethodInfo trigger, MethodInfo visual,
        MethodInfo snapshot, MethodInfo animate, MethodInfo handVisual)
    {
        TranspileGuard.RequireSites(code, i => i.Calls(trigger), 1, "Food refresh trigger");
        TranspileGuard.RequireSites(code, i => i.Calls(visual), 1, "Food refresh hand visual");
        LocalBuilder refresh = generator.DeclareLocal(typeof(bool));
        // Walks backwards so inserting before a call does not shift indices still to be visited;
        // each call keeps its receiver and arguments, gains the flag as a last argument and
        // becomes a plain Call to the static wrapper.
        for (int i = code.Count - 1; i >= 0; i--)
        {
            if (!code[i].Calls(trigger) && !code[i].Calls(visual)) continue;
            CodeInstruction call = code[i]; call.operand = call.Calls(trigger) ? animate : handVisual; call.opcode = OpCodes.Call;
            // Labels move onto the inserted load so branches that targeted the call still load the
            // flag first.
            code.Insert(i, new CodeInstruction(OpCodes.Ldloc, refresh).MoveLabelsFrom(call));
        }
        // The prologue runs before the body, so the check sees the foods active before this use;
        // it passes arguments 0 and 2 as IsRefresh's owner and item and takes over the first
        // instruction's labels.
        code.InsertRange(0, new[] { new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[0]), new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Call, snapshot), new CodeInstruction(OpCodes.Stloc, refresh) });
        return code;
    }
}
