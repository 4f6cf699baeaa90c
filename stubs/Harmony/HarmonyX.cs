// Stand-in for HarmonyX's two calls that Lib.Harmony 2.4.3 lacks: Harmony.PatchAll(Type) and Harmony.UnpatchSelf().
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches declared by one class (HarmonyX's PatchAll(Type)).</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch this instance applied (HarmonyX's UnpatchSelf()).</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
