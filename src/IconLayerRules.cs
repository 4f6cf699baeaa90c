/*
 * Finds the highest Unity layer from 31 down to 8 that is not reserved, or -1 when none is free.
 * It also rewrites IL so the constants 31, int.MinValue (the bit-31 mask) and int.MaxValue (its
 * inverse) become calls that supply the chosen layer and masks at run time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace CyriBex.Equipment;

public static class IconLayerRules
{
    public static int FreeLayer(Func<int, bool> reserved)
    {
        for (int layer = 31; layer >= 8; layer--) if (!reserved(layer)) return layer;
        return -1;
    }

    public static IEnumerable<CodeInstruction> ReplaceLayer(IEnumerable<CodeInstruction> instructions,
        MethodInfo layer, MethodInfo mask, MethodInfo inverseMask)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            MethodInfo? replacement = instruction.LoadsConstant(31) ? layer :
                instruction.LoadsConstant(int.MinValue) ? mask : instruction.LoadsConstant(int.MaxValue) ? inverseMask : null;
            if (replacement != null)
            {
                // Each replacement method must be static, take no parameters and return int, so
                // the stack is left as the constant left it.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }
}
