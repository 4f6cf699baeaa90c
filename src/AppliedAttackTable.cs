using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CyriBex.Equipment
{
    /// One attack-struct overlay per source, with no writes to the source. Writes
    /// defer through Foreign while an overlay is applied (attack structs are value
    /// types read by value, so RPC defaults and tweakers write to hide them);
    /// callers resync the overlay at their settled read sites.
    public sealed class AppliedAttackTable<TShared, TAttack>
        where TShared : class
        where TAttack : class
    {
        public int Count { get; private set; }

        /// <summary>
        /// Gives back the stored original only while live is still this table's copy; any other
        /// value, including a foreign write, is returned as it is.
        /// </summary>
        public TAttack Original(TShared shared, TAttack live)
        {
            Entry entry;
            return live != null && _entries.TryGetValue(shared, out entry) && ReferenceEquals(live, entry.Copy)
                ? entry.Original : live;
        }

        /// <summary>
        /// A target reading from itself keeps its live value; any other donor gives its original,
        /// so a donor's overlay is never copied onto the target.
        /// </summary>
        public TAttack Donor(TShared target, TShared donor, TAttack live) =>
            ReferenceEquals(target, donor) ? live : Original(donor, live);

        public bool Owns(TShared shared, TAttack live)
        {
            Entry entry;
            return live != null && _entries.TryGetValue(shared, out entry) && ReferenceEquals(live, entry.Copy);
        }

        public TAttack Apply(TShared shared, TAttack live, Func<TAttack, TAttack> clone) =>
            Apply(shared, live, clone, live);

        /// Applies a transform whose baseline is not a live value. Secondary effects
        /// may overlay the primary clone while preserving unrelated field writes.
        public TAttack Apply(TShared shared, TAttack live, Func<TAttack, TAttack> clone, TAttack baseline) =>
            Apply(shared, live, (attack, transform) => transform(attack), clone, baseline);

        public TAttack Apply<TState>(TShared shared, TAttack live, Func<TAttack, TState, TAttack> clone, TState state, TAttack baseline)
        {
            if (live == null) return null;
            Entry entry;
            if (!_entries.TryGetValue(shared, out entry))
            {
                entry = new Entry();
                _entries.Add(shared, entry);
                // ConditionalWeakTable cannot be enumerated on .NET Framework 4.7.2, so Revert
                // walks these weak keys instead.
                _keys.Add(new WeakReference<TShared>(shared));
            }
            // Already overlaid: a repeated apply is a no-op and Count stays the same.
            if (ReferenceEquals(live, entry.Copy)) return live;
            // Something replaced the copy, so that write is kept as Foreign and the overlay is
            // dropped rather than applied over it.
            if (entry.Copy != null)
            {
                entry.Foreign = live;
                entry.Copy = null;
                Count--;
            }
            // A foreign value gets no new overlay until a different value arrives, so the outside
            // write keeps its effect.
            if (ReferenceEquals(live, entry.Foreign)) return live;
            entry.Foreign = null;
            entry.Original = baseline;
            entry.Copy = clone(entry.Original, state);
            Count++;
            return entry.Copy;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next key.
        /// </summary>
        public void Revert(Func<TShared, TAttack> read, Action<TShared, TAttack> write)
        {
            for (int i = _keys.Count - 1; i >= 0; i--)
            {
                TShared shared;
                if (!_keys[i].TryGetTarget(out shared)) { _keys.RemoveAt(i); continue; }
                Entry entry;
                if (!_entries.TryGetValue(shared, out entry) || entry.Copy == null) continue;
                TAttack live = read(shared);
                // The original is written back only while the struct still holds the copy; a later
                // outside write is kept and recorded as Foreign.
                if (ReferenceEquals(live, entry.Copy)) write(shared, entry.Original);
                else entry.Foreign = live;
                entry.Copy = null;
            }
            // Every entry has lost its copy at this point, including entries whose keys were
            // collected.
            Count = 0;
        }

        private sealed class Entry
        {
            public TAttack Original, Copy, Foreign;
        }

        /// <summary>
        /// Weak keys, so an entry never keeps its source object alive.
        /// </summary>
        private readonly ConditionalWeakTable<TShared, Entry> _entries = new ConditionalWeakTable<TShared, Entry>();
        private readonly List<WeakReference<TShared>> _keys = new List<WeakReference<TShared>>();
    }
}
