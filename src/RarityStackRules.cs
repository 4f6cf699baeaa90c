/*
 * Rewrites a method's IL for a Harmony transpiler. When the body calls find exactly once, that
 * call becomes a load of argument 1 followed by a call to replacement, which therefore receives
 * the original call's stack operands plus that argument. With zero matches or more than one, the
 * input list is returned unchanged and replaced is false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CyriBex.Equipment {
    public static class RarityStackRules {
        public static IEnumerable<CodeInstruction> ReplaceSelection(IEnumerable<CodeInstruction> instructions,
            MethodInfo find, MethodInfo replacement) {
            return ReplaceSelection(instructions, find, replacement, out bool replaced);
        }

        public static IEnumerable<CodeInstruction> ReplaceSelection(IEnumerable<CodeInstruction> instructions,
            MethodInfo find, MethodInfo replacement, out bool replaced) {
            List<CodeInstruction> source = instructions.ToList();
            replaced = source.Count(i => i.Calls(find)) == 1;
            if (!replaced) return source;

            // One instruction becomes two, hence the extra slot.
            List<CodeInstruction> result = new List<CodeInstruction>(source.Count + 1);
            foreach (CodeInstruction instruction in source) {
                // The single call is swapped for arg 1 plus the replacement call; an
                // end-of-block marker moves to the call, every other block to the load.
                if (instruction.Calls(find)) {
                    // Labels move to the load so that jumps aimed at the old call now run both new
                    // instructions.
                    CodeInstruction addItem = new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(instruction);
                    CodeInstruction call = new CodeInstruction(OpCodes.Call, replacement);
                    foreach (var block in instruction.blocks) {
                        (block.blockType == ExceptionBlockType.EndExceptionBlock ? call.blocks : addItem.blocks).Add(block);
                    }
                    instruction.blocks.Clear();
                    result.Add(addItem);
                    result.Add(call);
                } else {
                    result.Add(instruction);
                }
            }
            return result;
        }
    }
}
