/*
 * Rewrites an instruction list so its single call to a void method instead calls a replacement
 * that receives the same stack arguments plus a field read from argument 0; any other shape comes
 * back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CyriBex.Equipment
{
    public static class SpawnPatchRules
    {
        public static List<HarmonyLib.CodeInstruction> Rewrite(IEnumerable<HarmonyLib.CodeInstruction> instructions,
            MethodInfo command, FieldInfo origin, MethodInfo replacement, Action<string> warning)
        {
            var source = instructions.ToList();
            // A void target means nothing after the call expects a value; with zero or several
            // calls, the input is returned untouched.
            if (command == null || command.ReturnType != typeof(void) || origin == null || replacement == null ||
                source.Count(i => i.Calls(command)) != 1)
            {
                if (warning != null) warning("CyriBex summon bonuses disabled: unsupported Spawn coroutine IL shape");
                return source;
            }

            var output = new List<HarmonyLib.CodeInstruction>();
            foreach (var instruction in source)
            {
                if (!instruction.Calls(command)) { output.Add(instruction); continue; }
                var self = new HarmonyLib.CodeInstruction(OpCodes.Ldarg_0);
                // Labels and exception blocks move to the first new instruction so jumps aimed at
                // the old call land on the new sequence.
                self.labels.AddRange(instruction.labels);
                self.blocks.AddRange(instruction.blocks);
                output.Add(self);
                output.Add(new HarmonyLib.CodeInstruction(OpCodes.Ldfld, origin));
                output.Add(new HarmonyLib.CodeInstruction(OpCodes.Call, replacement));
            }
            return output;
        }
    }
}
