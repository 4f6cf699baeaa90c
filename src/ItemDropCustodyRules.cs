/*
 * Splits one item drop into several fragment drops as an immutable two-phase transaction. Prepare
 * projects the original into fragments in the Preparing phase. TryPublish returns a new Published
 * transaction once owned staged parts match every fragment. TrySaveView decides what a save may
 * keep, and CanPickup lets a whole fragment be taken only after publication. Valid is the check,
 * shared by all three, that parts match their fragments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Equipment
{
    /// <summary>Pure incomplete-pair rollback: staged is never a grant, published alone may complete.</summary>
    public static class ItemDropCustodyRules
    {
        public enum Phase { Preparing, Published }

        public sealed class Transaction
        {
            public string Source { get; }
            public string BundleId { get; }
            public ItemPersistenceRules.Snapshot Original { get; }
            public IReadOnlyList<ItemPersistenceRules.Fragment> Fragments { get; }
            public Phase State { get; }
            internal Transaction(string source, ItemPersistenceRules.Snapshot original, IReadOnlyList<ItemPersistenceRules.Fragment> fragments, Phase phase)
            { Source = source; BundleId = ItemDropRules.BundleId(source); Original = original; Fragments = fragments; State = phase; }
        }

        public sealed class Part
        {
            public string ObjectId { get; } public string Source { get; }
            public int Index { get; } public string OuterPrefab { get; }
            public ItemPersistenceRules.Fragment Fragment { get; } public bool Owned { get; }
            public Part(string objectId, string source, int index, string outerPrefab, ItemPersistenceRules.Fragment fragment, bool owned)
            { ObjectId = objectId; Source = source; Index = index; OuterPrefab = outerPrefab; Fragment = fragment; Owned = owned; }
        }

        public sealed class SaveView
        {
            public ItemPersistenceRules.Snapshot Original { get; }
            public IReadOnlyList<Part> Materials { get; }
            internal SaveView(ItemPersistenceRules.Snapshot original, IEnumerable<Part> parts)
            { Original = original; Materials = new System.Collections.ObjectModel.ReadOnlyCollection<Part>(parts.ToArray()); }
        }

        public static Transaction Prepare(ItemManifestRules manifest, ItemPersistenceRules.Snapshot original, string source,
            bool looseDrop, bool server, bool owner, int index, ItemDropFenceRules.Fences fences)
        {
            // Returns null unless every fence is enforced, this is the server, ItemDropRules
            // allows the write, and the manifest knows the original's prefab.
            if (!ItemDropFenceRules.CanExpand(fences) || !server || !ItemDropRules.CanWrite(looseDrop, owner, index) || manifest == null ||
                original == null || !manifest.Items.ContainsKey(original.Prefab)) return null;
            var fragments = ItemPersistenceRules.Project(manifest, original, ItemDropRules.BundleId(source));
            return new Transaction(source, original, fragments, Phase.Preparing);
        }

        /// <summary>
        /// Parts may be a subset of the fragments, but each must have its own object id and its own
        /// in-range index, come from this source, and match that fragment's prefab, count and
        /// envelope. Example: with three fragments, parts at indexes 0 and 2 pass, while two parts
        /// at index 1 fail.
        /// </summary>
        private static bool Valid(Transaction transaction, IReadOnlyList<Part> parts, bool requireOwners)
        {
            // Deserialization-sized lists are data, not trusted limits. Reject before any allocation.
            if (transaction == null || parts == null || parts.Count > transaction.Fragments.Count) return false;
            var indexes = new HashSet<int>(); var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var part in parts)
            {
                if (part == null || string.IsNullOrEmpty(part.ObjectId) || part.ObjectId.Length > 128 ||
                    !ids.Add(part.ObjectId) || !indexes.Add(part.Index) ||
                    part.Index < 0 || part.Index >= transaction.Fragments.Count ||
                    part.Source != transaction.Source || (requireOwners && !part.Owned) || part.Fragment == null) return false;
                var expected = transaction.Fragments[part.Index];
                if (part.OuterPrefab != expected.Prefab || part.Fragment.Prefab != expected.Prefab ||
                    part.Fragment.Count != expected.Count || part.Fragment.Envelope != expected.Envelope) return false;
            }
            return true;
        }

        public static bool TryPublish(Transaction transaction, IReadOnlyList<Part> staged, bool server, bool sourceOwned,
            ItemDropFenceRules.Fences fences, out Transaction published)
        {
            published = null;
            // Publication needs the complete set: Valid allows a subset, so the part count must
            // also equal the fragment count.
            if (transaction == null || transaction.State != Phase.Preparing || !server || !sourceOwned ||
                !ItemDropFenceRules.CanExpand(fences) || !Valid(transaction, staged, true) || staged.Count != transaction.Fragments.Count) return false;
            // The earlier transaction is left unchanged; a new one carries the Published phase.
            published = new Transaction(transaction.Source, transaction.Original, transaction.Fragments, Phase.Published);
            return true;
        }

        public static bool TrySaveView(Transaction transaction, IReadOnlyList<Part> surviving, bool snapshotsFenced, out SaveView view)
        {
            view = null;
            // Surviving parts need not be owned here. A Published transaction with no surviving
            // parts still gives a view, with a null original and no materials.
            if (transaction == null || !snapshotsFenced || !Valid(transaction, surviving, false)) return false;
            // Preparing: only the exact parent can remain. Published: only exact materials can represent it.
            // Any overload, missing copy, substitute, or malformed custody state is not inert saveable data.
            view = transaction.State == Phase.Preparing
                ? new SaveView(transaction.Original, new Part[0])
                : new SaveView(null, surviving);
            return true;
        }

        /// <summary>
        /// Only an owned, matching part of a published transaction may be picked up, and only
        /// whole: requested must equal its count and fit within capacity. Example: count 5,
        /// requested 5, capacity 4 fails.
        /// </summary>
        public static bool CanPickup(Transaction transaction, Part part, int requested, int capacity, bool owner)
        { return transaction != null && transaction.State == Phase.Published && owner && part != null && part.Owned &&
            Valid(transaction, new[] { part }, true) && requested == part.Fragment.Count && capacity >= requested; }
    }
}
