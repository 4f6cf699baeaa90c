using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CyriBex.Equipment;

/// <summary>Derived tooltip text cached on its source. Every key carries the payload input, and the epoch
/// invalidates all entries at once.</summary>
public static class TooltipSteps
{
    public static int Epoch { get; private set; }

    /// <summary>Makes every cached entry a miss.</summary>
    public static void Invalidate() { Epoch++; }

    // Exact float payloads rather than a rounded visible number.
    [StructLayout(LayoutKind.Explicit)]
    private struct Bits
    {
        /// <summary>
        /// Overlaying the fields keeps exact bits, so 0 and −0, or two NaN payloads, give different
        /// packs.
        /// </summary>
        [FieldOffset(0)] public float Value;
        [FieldOffset(0)] public uint Raw;
    }

    public static long Pack(float first, float second)
    {
        // The first value fills the high 32 bits. Casting the uint to long zero-extends it, so
        // nothing leaks into the high half from the second value.
        return ((long)new Bits { Value = first }.Raw << 32) | new Bits { Value = second }.Raw;
    }

    public static long DataStamp(Dictionary<string, string> data)
    {
        // Null and empty dictionaries share stamp 0.
        if (data == null || data.Count == 0) return 0;
        // Addition keeps the stamp independent of the pairs' order.
        unchecked
        {
            ulong sum = (ulong)data.Count;
            foreach (var pair in data)
            {
                ulong pairHash = 14695981039346656037UL;
                pairHash = Mix(pairHash, pair.Key);
                // Folding 0xffff between key and value keeps ("ab","c") and ("a","bc") apart.
                pairHash = (pairHash ^ 0xffffUL) * 1099511628211UL;
                pairHash = Mix(pairHash, pair.Value);
                sum += pairHash;
            }
            return (long)sum;
        }
    }
    private static ulong Mix(ulong h, string text)
    {
        // A null string mixes the same as an empty one.
        if (text == null) return h;
        for (int i = 0; i < text.Length; i++) h = (h ^ text[i]) * 1099511628211UL;
        return h;
    }
}

/// <summary>A value cached per key object in a ConditionalWeakTable, so the cache does not keep its keys alive.</summary>
public sealed class ItemValue<TKey, TValue> where TKey : class
{
    public int Builds { get; private set; }

    public bool TryGet(TKey key, long stamp, object first, object second, out TValue value)
    {
        // First and Second are compared by reference, so boxed values or equal but distinct
        // instances always miss.
        if (key != null && _entries.TryGetValue(key, out var entry) && entry.Has && entry.Stamp == stamp &&
            entry.Epoch == TooltipSteps.Epoch && entry.First == first && entry.Second == second)
        {
            value = entry.Value;
            return true;
        }
        value = default;
        return false;
    }

    public TValue Keep(TKey key, long stamp, object first, object second, TValue value)
    {
        Builds++;
        // A null key is never cached, but it still counts as a build.
        if (key != null)
        {
            // Store even a null value with the same invalidation keys, null is a real negative answer.
            var entry = _entries.GetOrCreateValue(key);
            // Has separates a stored default value from an entry that GetOrCreateValue has only
            // just made.
            entry.Has = true;
            entry.Stamp = stamp;
            entry.First = first;
            entry.Second = second;
            entry.Epoch = TooltipSteps.Epoch;
            entry.Value = value;
        }
        return value;
    }

    private sealed class Entry { public bool Has; public long Stamp; public object First, Second; public int Epoch; public TValue Value; }
    private readonly ConditionalWeakTable<TKey, Entry> _entries = new ConditionalWeakTable<TKey, Entry>();
}

/// <summary>One derived string memoised per key object. A hit needs the same stamps and epoch and an ordinally
/// equal input string.</summary>
public sealed class TooltipStep<TKey> where TKey : class
{
    public int Builds { get; private set; }

    public bool TryGet(TKey key, string input, long a, long b, int c, out string output)
    {
        // A null output is never a hit, unlike in ItemValue, so a null result is rebuilt on every
        // call.
        if (key != null && _entries.TryGetValue(key, out var entry) && entry.Output != null && entry.A == a && entry.B == b && entry.C == c &&
            entry.Epoch == TooltipSteps.Epoch && string.Equals(entry.Input, input, StringComparison.Ordinal))
        {
            output = entry.Output;
            return true;
        }
        output = null;
        return false;
    }

    public string Keep(TKey key, string input, long a, long b, int c, string output)
    {
        Builds++;
        if (key != null)
        {
            var entry = _entries.GetOrCreateValue(key);
            entry.Input = input;
            entry.A = a;
            entry.B = b;
            entry.C = c;
            entry.Epoch = TooltipSteps.Epoch;
            entry.Output = output;
        }
        return output;
    }
    private sealed class Entry { public string Input; public long A, B; public int C; public int Epoch; public string Output; }
    private readonly ConditionalWeakTable<TKey, Entry> _entries = new ConditionalWeakTable<TKey, Entry>();
}
