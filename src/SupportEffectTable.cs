/*
 * Keeps support effects by id, remembers rejected ids, and tracks every list an effect was
 * registered into. Clear strips the table's effects from those lists before forgetting everything.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Equipment;

/// <summary>Identity ownership for support effects.</summary>
public sealed class SupportEffectTable<T> where T : class
{
    private readonly Dictionary<string, T> effects = new Dictionary<string, T>();
    private readonly HashSet<string> rejected = new HashSet<string>();
    private readonly List<List<T>> lists = new List<List<T>>();

    public bool TryGet(string id, out T effect)
    {
        return effects.TryGetValue(id, out effect);
    }

    public bool Rejected(string id)
    {
        return rejected.Contains(id);
    }

    public void Reject(string id)
    {
        rejected.Add(id);
    }

    /// <summary>
    /// Dictionary.Add throws on a duplicate id.
    /// </summary>
    public void Add(string id, T effect)
    {
        effects.Add(id, effect);
    }

    /// <summary>
    /// Lists are tracked by reference, and an effect is added to a given list only once.
    /// </summary>
    public void Register(List<T> list, T effect)
    {
        if (!lists.Exists(known => ReferenceEquals(known, list))) lists.Add(list);
        if (!list.Contains(effect)) list.Add(effect);
    }

    /// <summary>
    /// Removes from each tracked list any entry equal to a stored effect; entries the table does
    /// not own stay.
    /// </summary>
    public void Clear()
    {
        foreach (List<T> list in lists) list.RemoveAll(effects.ContainsValue);
        lists.Clear();
        effects.Clear();
        rejected.Clear();
    }
}
