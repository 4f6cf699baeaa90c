/*
 * Decides whether a drop may be split into fragments, which needs all six fence flags enforced.
 */
using System;

namespace CyriBex.Equipment
{
    /// <summary>Pure eligibility for authored, economic non-equipment drops.</summary>
    public static class ItemDropFenceRules
    {
        [Flags]
        public enum Fences
        {
            None = 0,
            Snapshot = 1 << 0,
            Replication = 1 << 1,
            Pickup = 1 << 2,
            AutoStack = 1 << 3,
            Destruction = 1 << 4,
            Ownership = 1 << 5,
            All = Snapshot | Replication | Pickup | AutoStack | Destruction | Ownership
        }

        /// <summary>
        /// Bits outside All are ignored; missing any one of the six fails.
        /// </summary>
        public static bool CanExpand(Fences enforced) => (enforced & Fences.All) == Fences.All;

        public static bool CanProject(ItemManifestRules manifest, ItemPersistenceRules.Snapshot original, Fences enforced)
        {
            if (manifest == null || original == null || !manifest.Items.ContainsKey(original.Prefab)) return false;
            var bundle = manifest.Bundle(original.Prefab, original.Count);
            // A single fragment within its prefab maximum is allowed without any fences.
            return (bundle.Count == 1 && bundle[0].Count <= manifest.Maximum(bundle[0].Prefab)) || CanExpand(enforced);
        }
    }
}
