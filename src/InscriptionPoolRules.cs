using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace CyriBex.Equipment
{
    /// <summary>
    /// Which inscription defs may roll for a station's custom pool. A def qualifies by its own kind or by sitting in the
    /// master shared pool for that station, so the same small class of inscription can read on several stations without
    /// being redefined there.
    /// </summary>
    public static class InscriptionPoolRules
    {
        /// <summary>
        /// An id may sit under several kinds: I45 and I49 are listed for Armor, Shield and Tool.
        /// Kinds with no entry here reach only defs of their own kind.
        /// </summary>
        static readonly Dictionary<InscriptionKind, string[]> Shared = new Dictionary<InscriptionKind, string[]>
        {
            [InscriptionKind.Armor] = new[]
            {
                "I2", "I17", "I18", "I19", "I20", "I21", "I39", "I3", "I25", "I45", "I49", "I53",
                "I54", "I118", "I9", "I47", "I50"
            },
            [InscriptionKind.Shield] = new[] { "I9", "I45", "I49", "I50", "I51" },
            [InscriptionKind.Tool] = new[] { "I3", "I25", "I45", "I49", "I53", "I54" },
            [InscriptionKind.Bow] = new[]
            {
                "I103", "I104", "I105", "I106", "I107", "I108", "I109", "I111", "I112", "I115",
                "I116", "I117", "I46"
            },
        };

        /// <summary>
        /// Must stay below Shared. Static initializers run in textual order, so otherwise Index
        /// would read a null dictionary.
        /// </summary>
        static readonly Dictionary<InscriptionKind, HashSet<string>> SharedIds = Index();

        static Dictionary<InscriptionKind, HashSet<string>> Index()
        {
            var index = new Dictionary<InscriptionKind, HashSet<string>>();
            foreach (KeyValuePair<InscriptionKind, string[]> pair in Shared)
            {
                // Lookups ignore case, and an id listed twice collapses into one entry.
                index[pair.Key] = new HashSet<string>(pair.Value, StringComparer.OrdinalIgnoreCase);
            }

            return index;
        }

        /// <summary>True when a station of this kind may roll this def, through its own kind or the shared pool.</summary>
        public static bool InPool(InscriptionDef def, InscriptionKind kind)
        {
            // I82 never qualifies, not even for its own kind. This match is exact and
            // case-sensitive, unlike the shared lookup.
            if (def == null || def.Id == "I82")
            {
                return false;
            }

            if (def.Kind == kind)
            {
                return true;
            }

            // A kind with no shared entry yields false here.
            return SharedIds.TryGetValue(kind, out HashSet<string> ids) && ids.Contains(def.Id);
        }

        /// <summary>The defs a kind reaches through the shared pool, for the inspect labels.</summary>
        public static string[] SharedWith(InscriptionKind kind) =>
            Shared.TryGetValue(kind, out string[] ids) ? (string[])ids.Clone() : new string[0];
    }
}
