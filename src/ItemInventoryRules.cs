using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Equipment {
public static class ItemInventoryRules {
    /// <summary>
    /// Replaces each catalogued record with its material fragments and copies the rest. With no
    /// manifest, the input list itself is returned rather than copies.
    /// </summary>
    public static List<Core.OverflowRules.Record> Project(ItemManifestRules manifest,
        List<Core.OverflowRules.Record> records,
        Func<Core.OverflowRules.Record, ItemPersistenceRules.Snapshot> original,
        Func<ItemPersistenceRules.Fragment, Core.OverflowRules.Record> material) {
        if (manifest == null) return records;
        var result = new List<Core.OverflowRules.Record>();
        long bytes = 0;
        // The byte total grows before the check, so the record that would cross a limit throws
        // instead of being added. This allows at most 4096 records and 8388608 bytes (8 MiB) of
        // data.
        Action<Core.OverflowRules.Record> add = record => {
            bytes += record.Data.Length;
            if (result.Count == 4096 ||
                bytes > 8388608L)
                throw new InvalidOperationException("Equipment inventory projection exceeds shared ledger limits");
            result.Add(record);
        };
        foreach (var record in records) {
            ItemPersistenceRules.Snapshot current = original(record);
            // Uncatalogued rows, and rows whose rebuild was rejected, keep their count and id.
            if (current == null) { add(record.Copy(record.Count)); continue; }
            string bundle = BundleId(record);
            int index = 0;
            foreach (var fragment in ItemPersistenceRules.Project(manifest, current, bundle)) {
                var copy = material(fragment);
                // Fragment ids run bundle:0, bundle:1 and so on in projection order. Each fragment
                // keeps the original's grid position.
                copy.Id = bundle + ":" + index++;
                copy.X = record.X;
                copy.Y = record.Y;
                copy.Maximum = manifest.Maximum(fragment.Prefab);
                add(copy);
            }
        }
        return result;
    }

    // A container may be writable while its saved bytes are unsafe for a
    // live item transform.  An all-or-nothing decomposition keeps every
    // original record untouched rather than discarding the whole inventory.
    // Purpose: make managed inventory projection all-or-nothing under
    // fail-isolation.
    // Inputs: manifest, records, a field-by-field original rebuild, and a
    //         material-record builder.
    // Output: projected records, or private copies when any decomposition fails.
    public static List<Core.OverflowRules.Record> ProjectSafely(ItemManifestRules manifest,
        List<Core.OverflowRules.Record> records,
        Func<Core.OverflowRules.Record, ItemPersistenceRules.Snapshot> original,
        Func<ItemPersistenceRules.Fragment, Core.OverflowRules.Record> material,
        Action<Exception> failed = null) {
        try {
            return Project(manifest, records,
                record => {
                    try { return original(record); }
                    // A definition that cannot be rebuilt here is one poison
                    // row among many: the rest of the inventory still projects.
                    catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) { return null; }
                }, material);
        } catch (Exception error) {
            // A failing report callback must never replace the protective
            // fallback with a save failure.
            try { if (failed != null) failed(error); } catch (Exception) { }
            // Any failure from the limits, from fragment building or from bundling returns copies
            // of every input record, never a partial projection.
            return records.Select(r => r.Copy(r.Count)).ToList();
        }
    }

    // A stable bundle id hashed over the record's id, count and data.
    private static string BundleId(Core.OverflowRules.Record record) {
        // The id is the first 16 bytes of a SHA-256 digest, written as 32 lowercase hex
        // characters. Equal id, count and data always give the same bundle id.
        using (var buffer = new System.IO.MemoryStream())
        using (var writer = new System.IO.BinaryWriter(buffer))
        using (var sha = System.Security.Cryptography.SHA256.Create()) {
            writer.Write(record.Id);
            writer.Write(record.Count);
            writer.Write(record.Data);
            return BitConverter.ToString(sha.ComputeHash(buffer.ToArray()), 0, 16).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Rebuilds each complete bundle into one record. Records with no readable bundle id are copied
    /// through unchanged.
    /// </summary>
    public static List<Core.OverflowRules.Record> Restore(ItemManifestRules manifest,
        List<Core.OverflowRules.Record> records, Func<Core.OverflowRules.Record, ItemPersistenceRules.Fragment> fragment,
        Func<ItemPersistenceRules.Snapshot, Core.OverflowRules.Record> original) {
        if (manifest == null) return records;
        var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var fragments = new Dictionary<int, ItemPersistenceRules.Fragment>();
        for (int i = 0; i < records.Count; i++) {
            var current = fragment(records[i]);
            string bundle;
            if (current == null || !ItemPersistenceRules.TryReadBundleId(manifest, current.Envelope, out bundle)) continue;
            List<int> indexes;
            // Groups by the bundle id read from the envelope, not by record id.
            if (!groups.TryGetValue(bundle, out indexes)) groups[bundle] = indexes = new List<int>();
            indexes.Add(i);
            fragments[i] = current;
        }
        var replacements = new Dictionary<int, Core.OverflowRules.Record>();
        var consumed = new HashSet<int>();
        foreach (var group in groups) {
            var indexes = group.Value;
            // Restoration is all-or-nothing.  A rejected set leaves the saved
            // fragments untouched.
            ItemPersistenceRules.Snapshot item;
            if (!ItemPersistenceRules.TryRestore(manifest, indexes.Select(i => fragments[i]).ToArray(), out item)) continue;
            var record = original(item);
            if (record == null) continue;   // definition no longer catalogued
            record.Id = "equipment:" + group.Key;
            // The rebuilt item takes the slot of the group's first fragment, and the group's other
            // fragments are dropped.
            replacements[indexes[0]] = record;
            foreach (int index in indexes) consumed.Add(index);
        }
        var result = new List<Core.OverflowRules.Record>();
        // Output follows input order, independent of the order in which groups were visited.
        for (int i = 0; i < records.Count; i++) {
            Core.OverflowRules.Record replacement;
            if (replacements.TryGetValue(i, out replacement)) result.Add(replacement);
            else if (!consumed.Contains(i)) result.Add(records[i].Copy(records[i].Count));
        }
        return result;
    }
}
}
