using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>Loot that plug-ins add to a world chest when it is opened.</summary>
    public static class AutomaticChestLoot
    {
        /// <summary>The chest whose automatic loot is being added, or null.</summary>
        internal static ZDO Current { get; private set; }

        /// <summary>Runs add for the chest; a failure is reported and the open goes on.</summary>
        public static void Run(ZDO zdo, Action add)
        {
            var previous = Current;
            Current = zdo;
            try { SafeRegister.Run("chest loot " + (zdo != null ? zdo.m_uid.ToString() : "?"), add); }
            finally { Current = previous; }
        }
    }

    /// <summary>Rules for rewriting the world's save data.</summary>
    public static class WorldSnapshotRules
    {
        /// <summary>One full pass after each world load: due once loaded, until a whole pass is done.</summary>
        public sealed class Sweep
        {
            private bool _loaded, _done;

            public bool Due(bool ready) { return ready && _loaded && !_done; }
            public void Done() { _done = _loaded; }
            public void WorldLoaded() { _loaded = true; _done = false; }
            public void Reset() { _loaded = _done = false; }
        }

        /// <summary>Changes planned against one save snapshot.</summary>
        public sealed class Plan<T>
        {
            public Plan(object save, List<T> changes) { Save = save; Changes = changes ?? new List<T>(); }

            internal object Save { get; }
            internal List<T> Changes { get; }
        }

        public struct Outcome
        {
            /// <summary>The save snapshot changed since the plan: nothing was applied.</summary>
            public bool Stale;
            /// <summary>Changes that threw.</summary>
            public int Failed;
        }

        public static Outcome Apply<T>(Plan<T> plan, object save, Action<T> apply)
        {
            var outcome = new Outcome { Stale = plan == null || save == null || !ReferenceEquals(plan.Save, save) };
            if (outcome.Stale) return outcome;
            foreach (var change in plan.Changes)
            {
                try { apply(change); }
                catch (Exception) { outcome.Failed++; }
            }
            return outcome;
        }

        /// <summary>A stand holding a maker's item, or a maker's item lying loose.</summary>
        public static bool NeedsRewrite(bool isStand, bool heldMw, bool isMwDrop) { return isStand ? heldMw : isMwDrop; }
    }
}
