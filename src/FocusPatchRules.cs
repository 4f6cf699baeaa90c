/*
 * Rewrites IL so that right after the single construction of an effect set, argument 0 is pushed
 * and the desired method is called; that method receives the new set and argument 0, and its
 * return value takes the set's place on the stack.
 */
namespace CyriBex.Equipment;

using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

public static class FocusPatchRules
{
    public static List<CodeInstruction> IncludeHidden(IEnumerable<CodeInstruction> instructions, ConstructorInfo setConstructor, MethodInfo desired)
    {
        List<CodeInstruction> code = instructions.ToList();
        TranspileGuard.RequireSites(code, i => i.opcode == OpCodes.Newobj && Equals(i.operand, setConstructor), 1, "Equipment effect set");
        var result = new List<CodeInstruction>();
        foreach (CodeInstruction instruction in code)
        {
            result.Add(instruction);
            if (instruction.opcode == OpCodes.Newobj && Equals(instruction.operand, setConstructor))
            {
                result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                result.Add(new CodeInstruction(OpCodes.Call, desired));
            }
        }
        return result;
    }
}
