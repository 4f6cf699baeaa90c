using System;
using System.Runtime.CompilerServices;

namespace CyriBex.Equipment
{
    /// Per-check state for overrides on live items, so the apply stays
    /// re-checkable: equality against the cached copy would block every push after
    /// the first. Refresh announces a new rule set; Begin opens one check on an
    /// item. TrackApplied marks an item once, so one struct is not counted twice.
    public sealed class LiveAttackChecks<T> where T : class
    {
        /// <summary>
        /// After this, the next Begin on every item returns true once.
        /// </summary>
        public void Refresh() => version++;

        public bool Begin(T item)
        {
            var entry = entries.GetOrCreateValue(item);
            // One check per item per rule set.
            if (entry.Version == version) return false;
            entry.Version = version;
            return true;
        }

        public bool TrackApplied(T item)
        {
            var entry = entries.GetOrCreateValue(item);
            // Never reset, not even by Refresh, so an item is counted once over its lifetime.
            if (entry.Applied) return false;
            entry.Applied = true;
            return true;
        }

        private int version;

        /// <summary>
        /// Starts at -1 so the first Begin at version 0 passes.
        /// </summary>
        private sealed class Entry { public int Version = -1; public bool Applied; }
        /// <summary>
        /// Weak keys, so tracked items can still be collected.
        /// </summary>
        private readonly ConditionalWeakTable<T, Entry> entries = new ConditionalWeakTable<T, Entry>();
    }
}
