/*
 * Rewrites CyriBex items in the server's world save into a carrier form, and turns them back on
 * live objects. Tables caches which prefab hashes are "MW_" items and which are item or armor
 * stands, with each stand's slot count. PlanSnapshot walks the save data and builds one Change per
 * affected object: stand slots are moved into stash keys, and dropped items are swapped for a
 * carrier prefab and its bytes. ApplyPlan later takes that plan exactly once and writes it into
 * the savable extra-data tables. Any problem is noted and logged by the next PlanSnapshot, while
 * Restore reverses either case on a single ZDO.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    static class ItemWorldProjection
    {
        /// <summary>
        /// _scene and _db hold the instances the two lookup tables were built from. _mwItems maps a
        /// stable name hash to an "MW_" item name, and _stands maps a stand prefab hash to its slot
        /// count, with 0 for a single-item stand.
        /// </summary>
        static object _scene, _db; static Dictionary<int, string> _mwItems; static Dictionary<int, int> _stands;
        /// <summary>
        /// _plan is handed from PlanSnapshot to ApplyPlan, and _writerNote from ApplyPlan to the
        /// next FlushWriterNote; both are taken with Interlocked.Exchange so each is consumed once.
        /// </summary>
        static WorldSnapshotRules.Plan<Change> _plan; static string _writerNote;
        /// <summary>
        /// Grows on demand in ItemKey: entry N is the hash of "N_item", so it is never recomputed.
        /// </summary>
        static readonly List<int> ArmorItemKeys = new List<int>();
        internal static void Reset() { _db = null; _scene = null; _mwItems = null; _stands = null; _plan = null; _writerNote = null; }
        /// <summary>
        /// Returns false until both the scene and an ObjectDB with items exist. Rebuilds the tables
        /// only when either instance object changes, otherwise it reuses the cached ones.
        /// </summary>
        static bool Tables()
        {
            var scene = ZNetScene.instance; var db = ObjectDB.instance;
            if (scene == null || db == null || db.m_items == null || db.m_items.Count == 0) return false;
            if (ReferenceEquals(scene, _scene) && ReferenceEquals(db, _db) && _mwItems != null) return true;
            var items = new Dictionary<int, string>();
            // Only prefabs whose name starts with "MW_" (ordinal comparison) count as CyriBex
            // items; a duplicate hash keeps the last name.
            foreach (var prefab in db.m_items) if (prefab != null && prefab.name.StartsWith("MW_", StringComparison.Ordinal)) items[prefab.name.GetStableHashCode()] = prefab.name;
            var stands = new Dictionary<int, int>();
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                var rack = prefab.GetComponent<ArmorStand>();
                // An armor stand with a null or empty slot list still gets 1 slot. The continue
                // makes a prefab that has both components count as an armor stand.
                if (rack != null) { stands[prefab.name.GetStableHashCode()] = Math.Max(1, rack.m_slots?.Count ?? 0); continue; }
                // Item stands are stored with count 0, which Slots turns into the single unindexed
                // slot -1.
                if (prefab.GetComponent<ItemStand>() != null) stands[prefab.name.GetStableHashCode()] = 0;
            }
            _scene = scene; _db = db; _mwItems = items; _stands = stands;
            return true;
        }
        /// <summary>
        /// Slot -1 uses the plain item key. For slot 2, the loop first fills in the hashes for
        /// "0_item", "1_item" and "2_item", then returns the last one.
        /// </summary>
        static int ItemKey(int slot)
        {
            if (slot < 0) return ZDOVars.s_item;
            while (ArmorItemKeys.Count <= slot) ArmorItemKeys.Add((ArmorItemKeys.Count + "_item").GetStableHashCode());
            return ArmorItemKeys[slot];
        }
        /// <summary>
        /// Any exception during the checks is treated as not ready. When this returns true, Tables
        /// has run, so _stands and _mwItems are non-null.
        /// </summary>
        internal static bool Ready()
        {
            try { return ZNet.instance != null && ZNet.instance.IsServer() && ItemInventoryPersistence.Manifest() != null && Tables(); }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Reads _stands and _mwItems without checking them, so Tables must have succeeded first,
        /// for example through Ready. Returns true if the object still holds an "MW_" item in a
        /// form the save rewrite would change.
        /// </summary>
        internal static bool Unprojected(ZDO zdo)
        {
            var prefab = zdo.GetPrefab();
            var count = 0;
            // A non-stand object is judged only by whether its own prefab is an "MW_" item.
            if (!_stands.TryGetValue(prefab, out count)) return WorldSnapshotRules.NeedsRewrite(false, false, _mwItems.ContainsKey(prefab));
            if (count == 0) return Held(zdo, -1);
            for (var slot = 0; slot < count; slot++) if (Held(zdo, slot)) return true;
            return false;
        }
        static bool Held(ZDO zdo, int slot)
        {
            var prefab = zdo.GetInt(ItemKey(slot), 0);
            return WorldSnapshotRules.NeedsRewrite(true, prefab != 0 && _mwItems.ContainsKey(prefab), false);
        }
        /// <summary>
        /// Uses the same slot convention as ItemKey: -1 maps to the plain item-data key, and N maps
        /// to the hash of "N_itemData".
        /// </summary>
        static int DataKey(int slot) { return slot >= 0 ? (slot + "_itemData").GetStableHashCode() : ZDOVars.s_itemData; }
        static string StashName(int slot) { return ItemStandRules.StashName(slot); }
        static int StashDataKey(int slot) { return (StashName(slot) + ".data").GetStableHashCode(); }
        static int StashItemKey(int slot) { return (StashName(slot) + ".item").GetStableHashCode(); }
        /// <summary>
        /// Count 0 yields only -1, and count 3 yields 0, 1 and 2.
        /// </summary>
        static IEnumerable<int> Slots(int count)
        {
            if (count == 0) yield return -1;
            else for (var slot = 0; slot < count; slot++) yield return slot;
        }
        /// <summary>
        /// Always returns a new map, which is empty when the table is null or has no entry for the
        /// id. Edits to it therefore never touch the live table.
        /// </summary>
        static BinarySearchDictionary<int, T> Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id)
        {
            var copy = new BinarySearchDictionary<int, T>();
            if (table != null && table.TryGetValue(id, out var current)) foreach (var pair in current) copy[pair.Key] = pair.Value;
            return copy;
        }
        /// <summary>
        /// Writes a leading byte of 110 before the item's own serialized data, into a fresh
        /// package.
        /// </summary>
        static byte[] ItemBytes(ItemDrop.ItemData item)
        {
            var pkg = new ZPackage(); pkg.Write((byte)110); item.Save(pkg);
            return pkg.GetArray();
        }
        internal static void PlanSnapshot(ZDOMan manager)
        {
            // Clears any unapplied plan first, so a failed pass can never leave an older plan for
            // ApplyPlan.
            _plan = null;
            try
            {
                // Logs a problem from the previous ApplyPlan now, at the start of the next save
                // pass.
                FlushWriterNote();
                var manifest = ItemInventoryPersistence.Manifest();
                var save = manager?.m_saveData;
                if (manifest == null || save?.m_objectsByChunk == null || ZNet.instance == null || !ZNet.instance.IsServer() || !Tables()) return;
                var changes = new List<Change>();
                foreach (var chunk in save.m_objectsByChunk)
                {
                    if (chunk?.Item2 == null) continue;
                    foreach (var zdo in chunk.Item2)
                    {
                        if (zdo == null) continue;
                        var prefab = zdo.GetPrefab();
                        try
                        {
                            Change change = null;
                            // Stands are tested first, so a prefab found in both tables is handled
                            // as a stand. An exception here skips only this object, and each
                            // exception type is warned about once.
                            if (_stands.TryGetValue(prefab, out var count)) change = PlanStand(zdo, count);
                            else if (_mwItems.ContainsKey(prefab)) change = PlanDrop(manifest, zdo);
                            if (change != null) changes.Add(change);
                        }
                        catch (Exception ex) { MwLog.WarnOnce("Equipment.world.projection.one." + ex.GetType().Name, "Equipment world projection skipped one object (" + ex.GetType().Name + ")"); }
                    }
                }
                // No plan is stored when nothing needs changing, so ApplyPlan then returns at
                // once.
                if (changes.Count > 0) _plan = new WorldSnapshotRules.Plan<Change>(save, changes);
            }
            catch (Exception ex) { _plan = null; try { MwLog.WarnOnce("Equipment.world.projection." + ex.GetType().Name, "Equipment world projection skipped; CyriBex items saved unchanged (" + ex.GetType().Name + ")"); } catch (Exception) { } }
        }
        internal static void ApplyPlan(ZDOMan manager)
        {
            // Taking the plan and clearing it in one step means each plan is applied at most once.
            var plan = System.Threading.Interlocked.Exchange(ref _plan, null);
            if (plan == null) return;
            try
            {
                var ints = ZDOExtraData.s_saveInts;
                var bytes = ZDOExtraData.s_saveByteArrays;
                // Without the savable tables nothing is written, and the reason is kept for
                // FlushWriterNote.
                if (ints == null || bytes == null) { _writerNote = "save tables unavailable"; return; }
                // WorldSnapshotRules decides per change whether it runs against the given save
                // data. A stale snapshot or a count of failed objects is recorded but not thrown.
                var outcome = WorldSnapshotRules.Apply(plan, manager?.m_saveData, change => Apply(change, ints, bytes));
                if (outcome.Stale) _writerNote = "the save snapshot changed";
                else if (outcome.Failed > 0) _writerNote = outcome.Failed + " object(s) could not be written";
            }
            catch (Exception ex) { _writerNote = ex.GetType().Name; }
        }
        static void FlushWriterNote()
        {
            var note = System.Threading.Interlocked.Exchange(ref _writerNote, null);
            if (note != null) MwLog.WarnOnce("Equipment.world.projection.writer", "Equipment world projection was skipped in a save; those CyriBex items were saved unchanged (" + note + ")");
        }
        /// <summary>
        /// Builds full replacement maps for the object's id from the existing savable entries plus
        /// the change. A byte entry with a null value deletes that key.
        /// </summary>
        static void Apply(Change change, Dictionary<ZDOID, BinarySearchDictionary<int, int>> ints, Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> bytes)
        {
            var id = change.Clone.m_uid;
            BinarySearchDictionary<int, int> savedInts = null;
            BinarySearchDictionary<int, byte[]> savedBytes = null;
            if (change.Ints != null) { savedInts = Copy(ints, id); foreach (var pair in change.Ints) savedInts[pair.Key] = pair.Value; }
            if (change.Bytes != null) { savedBytes = Copy(bytes, id); foreach (var pair in change.Bytes) { if (pair.Value == null) savedBytes.Remove(pair.Key); else savedBytes[pair.Key] = pair.Value; } }
            // Publish only the finished immutable maps. A failed object therefore leaves the
            // serializer's old savable dictionary untouched, never a hybrid one.
            if (savedInts != null) ints[id] = savedInts;
            if (savedBytes != null) bytes[id] = savedBytes;
            // A Prefab of 0 means the change keeps the object's prefab, which is the case for
            // stands.
            if (change.Prefab != 0) change.Clone.m_prefab = change.Prefab;
        }
        /// <summary>
        /// Returns null, meaning no change, unless the dropped item's prefab is in the manifest and
        /// a carrier fragment can be projected. The carrier's material item replaces the item data,
        /// and the fragment's prefab replaces the object's prefab.
        /// </summary>
        static Change PlanDrop(ItemManifestRules manifest, ZDO zdo)
        {
            var item = ItemDropPersistence.Read(zdo);
            // Only drops whose original prefab appears in the manifest are projected.
            if (item?.m_dropPrefab == null || !manifest.Items.ContainsKey(item.m_dropPrefab.name)) return null;
            var oldBytes = zdo.GetByteArray(ZDOVars.s_itemData);
            var snapshot = ItemInventoryPersistence.Snapshot(item);
            if (!ItemDropRules.TryProjectCarrier(manifest, snapshot, oldBytes, out var fragment)) return null;
            var material = InventoryItemRecords.Item(ItemInventoryPersistence.Material(fragment));
            return new Change { Clone = zdo, Prefab = fragment.Prefab.GetStableHashCode(), Bytes = new List<KeyValuePair<int, byte[]>> { new KeyValuePair<int, byte[]>(ZDOVars.s_itemData, ItemBytes(material)) } };
        }
        /// <summary>
        /// Creates the Change only when the first slot holding an "MW_" item is found, so it
        /// returns null if no slot does.
        /// </summary>
        static Change PlanStand(ZDO zdo, int count)
        {
            Change change = null;
            foreach (var slot in Slots(count))
            {
                var prefab = zdo.GetInt(ItemKey(slot));
                if (prefab == 0 || !_mwItems.ContainsKey(prefab)) continue;
                // A single Change collects the edits for every affected slot of this stand.
                change = change ?? new Change { Clone = zdo, Ints = new List<KeyValuePair<int, int>>(), Bytes = new List<KeyValuePair<int, byte[]>>() };
                change.Ints.Add(new KeyValuePair<int, int>(ItemKey(slot), 0));
                change.Ints.Add(new KeyValuePair<int, int>(StashItemKey(slot), prefab));
                // Missing item data is stashed as an empty array, and RestoreStand treats that as
                // having no data to put back.
                change.Bytes.Add(new KeyValuePair<int, byte[]>(StashDataKey(slot), zdo.GetByteArray(DataKey(slot)) ?? new byte[0]));
                // The null value makes Apply remove the live item-data key from the saved copy.
                change.Bytes.Add(new KeyValuePair<int, byte[]>(DataKey(slot), null));
            }
            return change;
        }
        /// <summary>
        /// Runs only on the server and once the tables are ready. Errors are warned about once per
        /// exception type and leave the object as it was.
        /// </summary>
        internal static void Restore(ZDO zdo)
        {
            try
            {
                if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer() || !Tables()) return;
                var prefab = zdo.GetPrefab();
                if (_stands.TryGetValue(prefab, out var count)) RestoreStand(zdo, count);
                else RestoreDrop(zdo);
            }
            catch (Exception ex) { try { MwLog.WarnOnce("Equipment.world.restore." + ex.GetType().Name, "Equipment world restore skipped one object (" + ex.GetType().Name + ")"); } catch (Exception) { } }
        }
        /// <summary>
        /// Puts each stashed slot back under its item keys, then empties the stash so a second call
        /// finds nothing to restore.
        /// </summary>
        static void RestoreStand(ZDO zdo, int count)
        {
            foreach (var slot in Slots(count))
            {
                var bytes = zdo.GetByteArray(StashDataKey(slot));
                var prefab = zdo.GetInt(StashItemKey(slot));
                // Skips a slot with no stash, or one where ItemStandRules.CanRestore refuses given
                // the slot's current item and whether the stashed prefab is an "MW_" item.
                if (bytes == null || prefab == 0 || !ItemStandRules.CanRestore(zdo.GetInt(ItemKey(slot)), _mwItems.ContainsKey(prefab))) continue;
                // An empty stashed array leaves the item-data key unset.
                zdo.Set(ItemKey(slot), prefab); if (bytes.Length > 0) zdo.Set(DataKey(slot), bytes);
                zdo.Set(StashDataKey(slot), Array.Empty<byte>()); zdo.Set(StashItemKey(slot), 0);
            }
        }
        /// <summary>
        /// Handles only drops whose prefab is an ItemDrop that is not itself a manifest item, and
        /// which carry the equipment envelope in their custom data.
        /// </summary>
        static void RestoreDrop(ZDO zdo)
        {
            var manifest = ItemInventoryPersistence.Manifest();
            if (manifest == null) return;
            var prefab = ObjectDB.instance.GetItemPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null || manifest.Items.ContainsKey(prefab.name)) return;
            if (zdo.GetByteArray(ZDOVars.s_itemData) == null) return;
            var carrier = ItemDropPersistence.Read(zdo);
            // The envelope string and the carrier's prefab name and stack size together form the
            // fragment that TryRestoreCarrier maps back to the original.
            if (carrier == null || !carrier.m_customData.TryGetValue("cyribex.equipment.envelope.v1", out var envelope)) return;
            var persisted = new ItemPersistenceRules.Fragment(carrier.m_dropPrefab.name, carrier.m_stack, envelope);
            if (!ItemDropRules.TryRestoreCarrier(manifest, prefab.name, persisted, out var original)) return;
            var output = ItemInventoryPersistence.Original(original);
            if (output == null) return;
            zdo.Set(ZDOVars.s_itemData, ItemBytes(InventoryItemRecords.Item(output)));
            // The item data is written first and then the prefab is switched back to the original
            // item. The drop key is then set to an empty string.
            zdo.SetPrefab(original.Prefab.GetStableHashCode());
            zdo.Set("cyribex.equipment.drop.v1", string.Empty);
        }
        /// <summary>
        /// Clone is the object whose savable entries and prefab are replaced, and a Prefab of 0
        /// leaves its prefab unchanged. Null Ints or Bytes lists are skipped by Apply.
        /// </summary>
        sealed class Change { internal ZDO Clone; internal int Prefab; internal List<KeyValuePair<int, int>> Ints; internal List<KeyValuePair<int, byte[]>> Bytes; }
    }
}
