/*
 * Remembers, per key object, the id, revision and stamp last marked clean in the current
 * generation, so a repeated scan can be skipped while all of them still match.
 */
using System;
using System.Runtime.CompilerServices;

namespace CyriBex.Equipment;

/// <summary>Bounds one-time legacy meadows__ scans to object/content identity without pinning destroyed live references.</summary>
public sealed class MigrationScanCache<TKey, TId> where TKey : class where TId : IEquatable<TId>
{
    private sealed class Verdict { public TId Id; public uint Revision; public object Stamp; public int Generation; }

    /// <summary>
    /// ConditionalWeakTable holds its keys weakly, so a verdict disappears together with its key
    /// object.
    /// </summary>
    private ConditionalWeakTable<TKey, Verdict> _clean = new();
    private int _generation;
    public int Generation => _generation;

    /// <summary>Stamp is intentionally reference-compared: callers choose comparer/capacity for its value.</summary>
    public bool IsClean(TKey key, TId id, uint revision, object stamp)
        => key != null && _clean.TryGetValue(key, out var clean) && clean.Generation == _generation
            && clean.Revision == revision && clean.Id.Equals(id) && ReferenceEquals(clean.Stamp, stamp);

    public void MarkClean(TKey key, TId id, uint revision, object stamp)
    {
        if (key == null) return;
        // Removed first because ConditionalWeakTable.Add throws when the key is already present.
        _clean.Remove(key);
        _clean.Add(key, new() { Id = id, Revision = revision, Stamp = stamp, Generation = _generation });
    }

    /// <summary>
    /// Replacing the table drops every verdict at once; the generation counter wraps rather than
    /// overflowing.
    /// </summary>
    public void Clear() { unchecked { _generation++; } _clean = new(); }
}
