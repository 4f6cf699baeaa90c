/*
 * Bridges live game items and the equipment persistence rules. On save, catalogued equipment is
 * broken into material stacks that carry an envelope, and on load those fragments are put back
 * together as the original item. Init installs the project, restore and merge callbacks on
 * PlayerInventoryPersistence and registers their removal with Ledger. Both paths start from the
 * manifest returned by Manifest, and while that is null ItemInventoryRules hands the records back
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using static CyriBex.Core.OverflowRules;
using UnityEngine;

namespace CyriBex.Equipment {
public static class ItemInventoryPersistence {
    private static ItemManifestRules _manifest;
    private static bool _warned;
    private static bool _failed;

    public static void Init() {
        PlayerInventoryPersistence.ProjectItems = Project;
        PlayerInventoryPersistence.RestoreItems = Restore;
        // An item may stack with others only if ItemStackRules accepts its custom data keys, so
        // enveloped fragments and plain materials can be kept from merging.
        PlayerInventoryPersistence.CanMergeItemData = item => ItemStackRules.CanMerge(item.m_customData?.Keys);
        PlayerInventoryPersistence.CanMergeItems = record => PlayerInventoryPersistence.CanMergeItemData(InventoryItemRecords.Item(record));
        // The undo clears every installed callback and resets the cached manifest and both flags,
        // so a later Init starts from scratch.
        Ledger.Add("equipment inventory persistence", () => {
            PlayerInventoryPersistence.RestoreItems = null;
            PlayerInventoryPersistence.ProjectItems = null;
            PlayerInventoryPersistence.CanMergeItems = null;
            PlayerInventoryPersistence.CanMergeItemData = null;
            _manifest = null; _warned = false; _failed = false;
        });
    }

    /// <summary>
    /// Returns the cached manifest, or null when it cannot be built yet. An empty registry returns
    /// null without caching, so the build is retried on a later call.
    /// </summary>
    internal static ItemManifestRules Manifest() {
        if (_manifest != null || _failed)
            return _manifest;
        // A wiped item registry must defer container reads and saves.
        ObjectDB db = ObjectDB.instance;
        if (db == null || db.m_items == null || db.m_items.Count == 0)
            return null;
        // When Maxima is null nothing is cached either, so each call retries and warns only the
        // first time.
        if (VanillaItemCatalog.Maxima != null) {
            try {
                _manifest = ItemManifestRules.WithItems(new EquipmentRecipeRules.Recipe(
                    VanillaItemCatalog.FireOutput,
                    VanillaItemCatalog.FireMaterials.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new EquipmentRecipeRules.Material(p.Key, p.Value)).ToArray()),
                    VanillaItemCatalog.Revision, VanillaItemCatalog.Maxima,
                    ItemCatalogRules.Definitions.Select(row => row.ManifestEntry),
                    (name, error) => MwLog.WarnOnce("Equipment.catalog.rejected." + name, "Catalog row rejected: " + name + ": " + error.Message));
                return _manifest;
            }
            catch (ArgumentException e) {
                // After an ArgumentException, _failed makes every later call return null without
                // rebuilding. Control then falls through to the general warning below.
                _failed = true;
                MwLog.WarnOnce("Equipment.manifest.failed", "Equipment material table failed: " + e.Message);
            }
        }
        if (!_warned) {
            MwLog.Warn("Equipment material table unavailable; catalog originals cannot be restored and saved fragments stay as materials");
            _warned = true;
        }
        return null;
    }

    /// <summary>
    /// Rows that are not catalogued, or whose material prefabs are missing, return a null snapshot
    /// and are copied unchanged.
    /// </summary>
    internal static List<Record> Project(List<Record> records) {
        ItemManifestRules rules = Manifest();
        return ItemInventoryRules.ProjectSafely(rules, records, record => {
            var item = InventoryItemRecords.Item(record);
            if (!rules.Items.ContainsKey(item.m_dropPrefab.name)) return null;
            ObjectDB db = ObjectDB.instance;
            // Projection is best-effort across rows: an unmirrorable row is
            // skipped instead of failing the whole container, and a
            // definition whose material prefabs are missing cannot be
            // decomposed, so its live instance stays native.
            if (db == null || rules.Bundle(item.m_dropPrefab.name, item.m_stack)
                    .Any(m => db.GetItemPrefab(m.Prefab) == null))
                return null;
            return Snapshot(item);
        }, fragment => Material(fragment), error =>
            MwLog.WarnOnce("Equipment.inventory.projection." + error.GetType().Name,
                "Equipment inventory projection skipped; items saved unchanged (" +
                error.GetType().Name + ": " + error.Message + ")"));
    }

    /// <summary>
    /// Builds one material stack of fragment.Count items whose only custom data is the envelope. A
    /// missing prefab throws outside ProjectSafely's per-row guard, which covers only the snapshot
    /// callback, so the whole container falls back to unchanged copies.
    /// </summary>
    internal static Record Material(ItemPersistenceRules.Fragment fragment) {
        ItemManifestRules manifest = Manifest();
        var prefab = ObjectDB.instance.GetItemPrefab(fragment.Prefab);
        if (prefab == null)
            throw new InvalidOperationException("Equipment material prefab unavailable; save refused");
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = fragment.Count;
        item.m_equipped = false;
        item.m_customData = new Dictionary<string, string> {
            ["cyribex.equipment.envelope.v1"] = fragment.Envelope
        };
        // Project overwrites Maximum again with the manifest value for the same prefab.
        return InventoryItemRecords.Record(item, "fragment", manifest.Maximum(fragment.Prefab));
    }

    private static List<Record> Restore(List<Record> records) {
        ItemManifestRules rules = Manifest();
        return ItemInventoryRules.Restore(rules, records, record => {
            var item = InventoryItemRecords.Item(record);
            string envelope;
            // Only records carrying the envelope key count as fragments. The count comes from the
            // record, not from the item's stack.
            if (!item.m_customData.TryGetValue("cyribex.equipment.envelope.v1", out envelope)) return null;
            return new ItemPersistenceRules.Fragment(item.m_dropPrefab.name, record.Count, envelope);
        }, snapshot => Original(snapshot));
    }

    /// <summary>
    /// Rebuilds an item from a snapshot, copying back each field that Snapshot captures. A null
    /// result for a prefab that no longer exists makes Restore keep that bundle's fragments as they
    /// are.
    /// </summary>
    internal static Record Original(ItemPersistenceRules.Snapshot snapshot) {
        var prefab = ObjectDB.instance.GetItemPrefab(snapshot.Prefab);
        if (prefab == null) return null;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = snapshot.Count;
        item.m_durability = snapshot.Durability;
        item.m_gridPos = new Vector2i(snapshot.X, snapshot.Y);
        item.m_quality = snapshot.Quality;
        item.m_variant = snapshot.Variant;
        // Snapshot stores the world level as a wider value, so it is narrowed back to byte here.
        item.m_worldLevel = (byte)snapshot.WorldLevel;
        item.m_crafterID = snapshot.CrafterId;
        item.m_crafterName = snapshot.CrafterName;
        item.m_equipped = snapshot.Equipped;
        item.m_pickedUp = snapshot.PickedUp;
        item.m_cheated = snapshot.Cheated;
        item.m_customData = snapshot.CustomData.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Migration and socket top-up run on the rebuilt item before it is wrapped, so restored
        // items get the same upgrades as live ones.
        RuneItems.Migrate(item);
        Sockets.TopUp(item);
        return InventoryItemRecords.Record(item, "restored", item.m_shared.m_maxStackSize);
    }

    /// <summary>
    /// Captures the same fields that Original writes back, so a field added to one must also be
    /// added to the other.
    /// </summary>
    internal static ItemPersistenceRules.Snapshot Snapshot(ItemDrop.ItemData item) => new ItemPersistenceRules.Snapshot(
        item.m_dropPrefab.name, item.m_stack, item.m_durability, item.m_gridPos.x, item.m_gridPos.y,
        item.m_quality, item.m_variant, item.m_worldLevel, item.m_crafterID, item.m_crafterName,
        item.m_equipped, item.m_pickedUp, item.m_cheated, item.m_customData);
}
}
