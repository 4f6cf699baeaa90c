using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>Saved inventory rows and how they are placed in a grid, with an overflow for what does not fit.</summary>
    public static class OverflowRules
    {
        /// <summary>One saved inventory row: an item record (its bytes), its count and its cell.</summary>
        public sealed class Record
        {
            public Record(string id, int count, byte[] data) { Id = id; Count = count; Data = data ?? Array.Empty<byte>(); }

            public string Id { get; set; }
            public int Count { get; }
            public byte[] Data { get; }
            public int X { get; set; }
            public int Y { get; set; }
            public int Maximum { get; set; }

            public Record Copy(int count) { return new Record(Id, count, Data) { X = X, Y = Y, Maximum = Maximum }; }
        }

        /// <summary>Rows placed in the grid, and rows kept in the overflow.</summary>
        public sealed class Projection
        {
            public List<Record> Inventory { get; } = new List<Record>();
            public List<Record> Overflow { get; } = new List<Record>();
        }

        /// <summary>
        /// Keeps each row in its cell while the cell is free; a row of the same item joins the
        /// row in its cell up to the maximum when both may merge; the rest take the first free
        /// cells, row by row, and what finds none goes to the overflow.
        /// </summary>
        internal static Projection Place(IEnumerable<Record> records, int width, int height, Func<Record, bool> canMerge)
        {
            var projection = new Projection();
            var cells = new Dictionary<(int, int), Record>();
            var homeless = new List<Record>();
            foreach (var record in records)
            {
                var cell = (record.X, record.Y);
                bool inside = record.X >= 0 && record.Y >= 0 && record.X < width && record.Y < height;
                Record held = null;
                if (inside && !cells.TryGetValue(cell, out held)) { cells[cell] = record; continue; }
                if (held != null && canMerge != null && SameItem(held, record) && canMerge(held) && canMerge(record)
                    && held.Count + record.Count <= Math.Max(held.Maximum, 1))
                {
                    cells[cell] = held.Copy(held.Count + record.Count);
                    continue;
                }
                homeless.Add(record);
            }
            foreach (var record in homeless)
            {
                var free = Enumerable.Range(0, width * height).Select(i => (i % width, i / width)).Where(c => !cells.ContainsKey(c)).Take(1).ToList();
                if (free.Count == 0) { projection.Overflow.Add(record); continue; }
                var copy = record.Copy(record.Count);
                (copy.X, copy.Y) = free[0];
                cells[free[0]] = copy;
            }
            projection.Inventory.AddRange(cells.Values);
            return projection;
        }

        private static bool SameItem(Record a, Record b)
        {
            var (prefabA, itemA) = InventoryItemRecords.Read(a);
            var (prefabB, itemB) = InventoryItemRecords.Read(b);
            return prefabA != 0 && prefabA == prefabB && itemA.m_quality == itemB.m_quality
                && InventoryStackRules.SameCustomData(itemA.m_customData, itemB.m_customData);
        }
    }

    /// <summary>A container's overflow ledger: rows kept outside its grid.</summary>
    public sealed class OverflowLedgerRules
    {
        private const int Version = 1;

        public List<OverflowRules.Record> Records { get; } = new List<OverflowRules.Record>();

        /// <summary>
        /// Reads int version, int count, then per row string id, int count, int x, int y,
        /// int maximum and the record bytes. Null or empty bytes are an empty ledger.
        /// </summary>
        public static OverflowLedgerRules Decode(byte[] bytes)
        {
            var ledger = new OverflowLedgerRules();
            if (bytes == null || bytes.Length == 0) return ledger;
            var pkg = new ZPackage(bytes);
            if (pkg.ReadInt() != Version) throw new InvalidDataException("Unknown overflow ledger version");
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                string id = pkg.ReadString();
                int count = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt(), maximum = pkg.ReadInt();
                ledger.Records.Add(new OverflowRules.Record(id, count, pkg.ReadByteArray()) { X = x, Y = y, Maximum = maximum });
            }
            if (pkg.GetPos() != pkg.Size()) throw new InvalidDataException("Trailing bytes in overflow ledger");
            return ledger;
        }
    }

    /// <summary>Live items to rows and back. A row's bytes are the item's record (version byte, then ItemData.Save).</summary>
    public static class InventoryItemRecords
    {
        private const byte ItemVersion = 110;

        public static OverflowRules.Record Record(ItemDrop.ItemData item, string id, int maxStack)
        {
            var pkg = new ZPackage();
            pkg.Write(ItemVersion);
            item.Save(pkg);
            return new OverflowRules.Record(id, item.m_stack, pkg.GetArray()) { X = item.m_gridPos.x, Y = item.m_gridPos.y, Maximum = maxStack };
        }

        /// <summary>A new live item of the row: its count and cell are the row's.</summary>
        public static ItemDrop.ItemData Item(OverflowRules.Record record)
        {
            (int prefab, ItemDrop.ItemData item) = Read(record);
            var prototype = prefab != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = prototype != null ? prototype.GetComponent<ItemDrop>() : null;
            if (drop == null) throw new InvalidDataException("Item prefab unavailable for " + record.Id);
            item.m_dropPrefab = prototype;
            item.m_shared = drop.m_itemData.m_shared;
            item.m_customData ??= new Dictionary<string, string>();
            item.m_stack = record.Count;
            item.m_gridPos = new Vector2i(record.X, record.Y);
            return item;
        }

        /// <summary>The row's item record as saved, with the prefab hash it names.</summary>
        internal static (int prefabHash, ItemDrop.ItemData item) Read(OverflowRules.Record record)
        {
            var pkg = new ZPackage(record.Data);
            return ItemDrop.ItemData.Load(pkg, (Version.Item)pkg.ReadByte());
        }
    }

    public static class InventoryStackRules
    {
        /// <summary>Items stack only when their custom data are the same; none and empty are the same.</summary>
        public static bool SameCustomData(IDictionary<string, string> a, IDictionary<string, string> b)
        {
            int count = a?.Count ?? 0;
            return count == (b?.Count ?? 0) && (count == 0 || a.All(pair => b.TryGetValue(pair.Key, out var value) && value == pair.Value));
        }
    }

    /// <summary>Items restored from saved data.</summary>
    public static class InventoryPersistence
    {
        public static event Action<ItemDrop.ItemData> ItemRestored;

        internal static void Restored(ItemDrop.ItemData item)
        {
            var handlers = ItemRestored;
            if (handlers == null) return;
            foreach (Action<ItemDrop.ItemData> handler in handlers.GetInvocationList())
                SafeRegister.Run("item restored", () => handler(item));
        }
    }

    /// <summary>
    /// The player's inventory save and load. Plug-ins hook them: ProjectItems replaces rows as
    /// they are saved, RestoreItems rebuilds them as they are loaded.
    /// </summary>
    public static class PlayerInventoryPersistence
    {
        public static Func<List<OverflowRules.Record>, List<OverflowRules.Record>> ProjectItems { get; set; }
        public static Func<List<OverflowRules.Record>, List<OverflowRules.Record>> RestoreItems { get; set; }
        public static Func<ItemDrop.ItemData, bool> CanMergeItemData { get; set; }
        public static Func<OverflowRules.Record, bool> CanMergeItems { get; set; }

        /// <summary>The live items while their projection is being saved.</summary>
        private static readonly Dictionary<Inventory, List<ItemDrop.ItemData>> _saving = new Dictionary<Inventory, List<ItemDrop.ItemData>>();

        /// <summary>Before the save: the inventory holds the projected items until Saved.</summary>
        internal static void Saving(Inventory inventory)
        {
            var project = ProjectItems;
            if (project == null || _saving.ContainsKey(inventory)) return;
            var live = inventory.m_inventory;
            var records = Records(live);
            var projected = project(records);
            if (projected == null || ReferenceEquals(projected, records)) return;
            _saving[inventory] = live;
            inventory.m_inventory = projected.Select(InventoryItemRecords.Item).ToList();
        }

        /// <summary>After the save, also when it threw: the live items come back.</summary>
        internal static void Saved(Inventory inventory)
        {
            if (_saving.Remove(inventory, out var live)) inventory.m_inventory = live;
        }

        /// <summary>After the load: rows are restored, placed in the grid, and announced.</summary>
        internal static void Loaded(Inventory inventory)
        {
            var records = Records(inventory.m_inventory);
            var restored = RestoreItems?.Invoke(records) ?? records;
            var placed = OverflowRules.Place(restored, inventory.m_width, inventory.m_height, CanMergeItems);
            if (placed.Overflow.Count > 0)
                MwLog.WarnOnce("inventory.overflow", placed.Overflow.Count + " loaded item(s) found no free cell; they are kept in their saved cells");
            var items = placed.Inventory.Concat(placed.Overflow).Select(InventoryItemRecords.Item).ToList();
            inventory.m_inventory.Clear();
            inventory.m_inventory.AddRange(items);
            foreach (var item in items) InventoryPersistence.Restored(item);
            inventory.Changed();
        }

        private static List<OverflowRules.Record> Records(List<ItemDrop.ItemData> items)
        {
            return items.Select((item, i) => InventoryItemRecords.Record(item, "inventory:" + i,
                item.m_shared != null ? item.m_shared.m_maxStackSize : 1)).ToList();
        }
    }

    public static class PlayerInventoryRules
    {
        /// <summary>
        /// The rows to save for a grid: the projected rows keep their cells, the ledger's rows
        /// (ids under scope) fill free cells, and what still does not fit stays in the overflow.
        /// </summary>
        public static OverflowRules.Projection Save(OverflowLedgerRules ledger, int version, IEnumerable<OverflowRules.Record> records,
            int width, int height, Func<List<OverflowRules.Record>, List<OverflowRules.Record>> project, string scope, bool merge,
            Func<OverflowRules.Record, bool> canMerge, Action<string> warn)
        {
            if (version != 1) throw new InvalidDataException("Unknown inventory save version " + version);
            var rows = records.ToList();
            var projected = project?.Invoke(rows) ?? rows;
            var pending = (ledger?.Records ?? new List<OverflowRules.Record>()).Select((row, i) =>
            {
                var copy = row.Copy(row.Count);
                copy.Id = scope + ":" + i;
                copy.X = copy.Y = -1;
                return copy;
            });
            var projection = OverflowRules.Place(projected.Concat(pending), width, height, merge ? canMerge ?? (row => true) : null);
            if (projection.Overflow.Count > 0) warn?.Invoke(scope + ": " + projection.Overflow.Count + " row(s) kept in the overflow");
            return projection;
        }
    }

    public static class InventoryPersistenceRules
    {
        /// <summary>A grave nobody keeps: nothing merges, and whatever does not fit stays in the overflow.</summary>
        public static OverflowRules.Projection GraveWithoutCustodian(IEnumerable<OverflowRules.Record> records, int width, int height,
            Func<List<OverflowRules.Record>, List<OverflowRules.Record>> project)
        {
            var rows = records.ToList();
            return OverflowRules.Place(project?.Invoke(rows) ?? rows, width, height, null);
        }
    }
}
