/*
 * Rewrites a game hand-equip method's IL so that a call to equipHands(arg0, arg1, arg2) runs just
 * before the native tool-type check. When that call returns true, control jumps to the method's
 * second equipped-completion call and skips the code in between.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CyriBex.Equipment;

public static class HandEquipPatchRules
{
    public static List<CodeInstruction> Route(List<CodeInstruction> code, ILGenerator generator, FieldInfo shared,
        FieldInfo type, int toolType, MethodInfo equipped, MethodInfo equipHands)
    {
        List<int> gate = [];
        List<int> complete = [];
        for (int i = 0; i + 4 < code.Count; i++)
        {
            if (code[i].opcode == OpCodes.Ldarg_1 && code[i + 1].LoadsField(shared) &&
                code[i + 2].LoadsField(type) && code[i + 3].LoadsConstant(toolType) &&
                code[i + 4].opcode.FlowControl == FlowControl.Cond_Branch) gate.Add(i);
            if (code[i].opcode == OpCodes.Ldarg_0 && code[i + 1].opcode == OpCodes.Ldarg_1 &&
                code[i + 2].Calls(equipped)) complete.Add(i);
        }
        // The IL must contain exactly one gate and two completions, with the second completion
        // after the gate; any other shape throws.
        if (gate.Count != 1 || complete.Count != 2 || complete[1] <= gate[0])
            throw new InvalidOperationException("Hand equip native validation or completion changed");

        Label held = generator.DefineLabel();
        code[complete[1]].labels.Add(held);
        // The gate's labels move to the first inserted instruction, so existing jumps into the
        // gate also run the new call.
        code.InsertRange(gate[0], new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[gate[0]]), new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_2),
            new CodeInstruction(OpCodes.Call, equipHands), new CodeInstruction(OpCodes.Brtrue, held)
        });
        return code;
    }
}
