/*
 * Stores world-dropped items whose prefab is listed in the equipment manifest as one projected
 * material stack on their ZDO, and turns that stack back into the item when it loads. Harmony
 * prefixes on ItemDrop.SaveToZDO and LoadFromZDO send loose drops (index below zero) through Write
 * and Read. Write keys each drop by a source string kept on the ZDO, stages the projected item
 * bytes, and only then sets the source, the item data and the prefab hash. World loads, chunk
 * loads, save preparation and object creation run MigrateOne over ZDOs, and during a due upgrade
 * sweep the shared Sweep and the _sweeping manager mark the sectors of still-unprojected ZDOs
 * dirty.
 */
using System;
using System.IO;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    public static class ItemDropPersistence
    {
        /// <summary>
        /// Project hands this fence set to ItemDropFenceRules.CanProject for every projection
        /// check.
        /// </summary>
        internal const ItemDropFenceRules.Fences MultiFragmentFences = ItemDropFenceRules.Fences.None;

        public static void Init()
        {
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.drops"), typeof(Patches), "equipment drop persistence");
            // Registers a reset that clears the projection state and the sweep, and drops any
            // leftover _sweeping manager reference.
            Ledger.Add("equipment world projection", () => { ItemWorldProjection.Reset(); Upgrade.Reset(); _sweeping = null; });
        }

        /// <summary>
        /// True only when the item has a drop prefab and the manifest exists and lists that
        /// prefab's name; a null item or prefab gives false.
        /// </summary>
        private static bool Known(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null) return false;
            ItemManifestRules manifest = ItemInventoryPersistence.Manifest();
            return manifest != null && manifest.Items.ContainsKey(item.m_dropPrefab.name);
        }

        /// <summary>
        /// A ZDO counts as a loose drop when its prefab hash resolves to an ObjectDB item prefab
        /// with an ItemDrop component; without ObjectDB this is false.
        /// </summary>
        private static bool LooseDrop(ZDO zdo) { return ObjectDB.instance?.GetItemPrefab(zdo.GetPrefab())?.GetComponent<ItemDrop>() != null; }
        /// <summary>
        /// These exception kinds count as bad stored data. Project and Read turn only these into a
        /// false or null result; any other exception propagates to the caller.
        /// </summary>
        private static bool Malformed(Exception exception) {
            return exception is ArgumentException || exception is IOException || exception is OverflowException || exception is FormatException;
        }

        /// <summary>
        /// Snapshots the item, runs the fence check, then projects it. The fragment is meaningful
        /// only when this returns true.
        /// </summary>
        private static bool Project(ItemDrop.ItemData item, string source, out ItemPersistenceRules.Fragment fragment)
        {
            fragment = null;
            if (!Known(item)) return false;
            try
            {
                ItemManifestRules manifest = ItemInventoryPersistence.Manifest();
                ItemPersistenceRules.Snapshot original = ItemInventoryPersistence.Snapshot(item);
                if (!ItemDropFenceRules.CanProject(manifest, original, MultiFragmentFences)) return false;
                // Passes owner true and index -1 so that the CanWrite gate inside TryProject
                // passes; ownership was already checked by the callers.
                return ItemDropRules.TryProject(manifest, original, source, true, -1, out fragment);
            }
            catch (Exception error) when (Malformed(error)) { return false; }
        }

        private static bool Write(ItemDrop.ItemData item, ZDO zdo)
        {
            // Requires a manifest item, a loose-drop ZDO and ZDO ownership; a drop held by another
            // peer is left untouched.
            if (!Known(item) || !ItemDropRules.CanWrite(LooseDrop(zdo), zdo.IsOwner(), -1)) return false;
            string source = zdo.GetString("cyribex.equipment.drop.v1", "");
            // Reusing the stored source keeps the same bundle id across saves. A new 32-hex-digit
            // GUID is made only on the first write.
            if (source.Length == 0) source = Guid.NewGuid().ToString("N");
            ItemPersistenceRules.Fragment fragment;
            if (!Project(item, source, out fragment)) return false;
            byte[] projected;
            // Rebuilds an item from the fragment's material and serialises it as version byte 110
            // followed by the item, which is the layout Read expects. A failure is reported and
            // nothing on the ZDO changes.
            if (!ItemDropRules.TryStage(() =>
            {
                ItemDrop.ItemData staged = InventoryItemRecords.Item(ItemInventoryPersistence.Material(fragment));
                ZPackage package = new ZPackage();
                package.Write((byte)110);
                staged.Save(package);
                return package.GetArray();
            }, out projected, ReportUnprojected)) return false;
            // The three sets run only after staging succeeds, so the ZDO keeps either its old
            // state or the complete projection. The prefab switches to the fragment's prefab.
            zdo.Set("cyribex.equipment.drop.v1", source);
            zdo.Set(ZDOVars.s_itemData, projected);
            zdo.SetPrefab(fragment.Prefab.GetStableHashCode());
            return true;
        }

        private static void ReportUnprojected(Exception error)
        {
            // Warns once under a fixed key; an exception thrown by the logging itself is swallowed
            // so reporting never throws into callers.
            try { MwLog.WarnOnce("Equipment.world.migration", "Equipment world migration skipped an item; it is saved unchanged (" + error.GetType().Name + ": " + error.Message + ")"); }
            catch (Exception) { }
        }

        /// <summary>
        /// Copies the listed ItemData fields one by one, from the stored prefab and shared data to
        /// the custom data.
        /// </summary>
        private static void Copy(ItemDrop.ItemData from, ItemDrop.ItemData to)
        {
            to.m_dropPrefab = from.m_dropPrefab;
            to.m_shared = from.m_shared;
            to.m_stack = from.m_stack;
            to.m_durability = from.m_durability;
            to.m_gridPos = from.m_gridPos;
            to.m_quality = from.m_quality;
            to.m_variant = from.m_variant;
            to.m_worldLevel = from.m_worldLevel;
            to.m_crafterID = from.m_crafterID;
            to.m_crafterName = from.m_crafterName;
            to.m_equipped = from.m_equipped;
            to.m_pickedUp = from.m_pickedUp;
            to.m_cheated = from.m_cheated;
            to.m_customData = from.m_customData;
        }

        /// <summary>
        /// The result is the prefix's run-original flag: an unknown item lets the vanilla load run,
        /// while a known item takes the loaded data and skips vanilla.
        /// </summary>
        internal static bool LoadUnprojected(ItemDrop.ItemData loaded, ItemDrop.ItemData item, bool known)
        {
            if (!known) return true;
            Copy(loaded, item);
            return false;
        }

        internal static ItemDrop.ItemData Read(ZDO zdo)
        {
            byte[] bytes = zdo.GetByteArray(ZDOVars.s_itemData);
            // Missing data, 2 bytes or fewer, or more than 524288 bytes all give null without
            // parsing.
            if (bytes == null || bytes.Length <= 2 || bytes.Length > 524288) return null;
            try
            {
                ZPackage package = new ZPackage(bytes);
                Version.Item version = (Version.Item)package.ReadByte();
                // Versions above 110 are rejected.
                if ((int)version > 110) return null;
                (int prefab, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(package, version);
                // Rejects data with trailing bytes left after the item, so only an exact
                // serialised item loads.
                if (package.GetPos() != package.Size()) return null;
                // A stored prefab of 0 falls back to the ZDO's own prefab hash.
                GameObject prototype = ObjectDB.instance.GetItemPrefab(prefab == 0 ? zdo.GetPrefab() : prefab);
                if (prototype == null || prototype.GetComponent<ItemDrop>() == null) return null;
                item.m_dropPrefab = prototype;
                // Shared data comes from the ObjectDB prototype rather than from the bytes.
                item.m_shared = prototype.GetComponent<ItemDrop>().m_itemData.m_shared;
                return item;
            }
            catch (Exception error) when (Malformed(error)) { return null; }
        }

        private static void MigrateOne(ZDO zdo)
        {
            // Restore runs before any check, so it happens even when migration is skipped below.
            ItemWorldProjection.Restore(zdo);
            ItemManifestRules manifest = ItemInventoryPersistence.Manifest();
            if (manifest == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            GameObject prototype = ObjectDB.instance.GetItemPrefab(zdo.GetPrefab());
            if (prototype == null || !manifest.Items.ContainsKey(prototype.name)) return;
            // Skips ZDOs owned by another peer; unowned ones still migrate.
            if (zdo.HasOwner() && !zdo.IsOwner()) return;
            ItemDrop.ItemData item = Read(zdo);
            ItemPersistenceRules.Fragment fragment;
            // Read may return null, in which case Project fails through Known and nothing is
            // written.
            if (!Project(item, "migration", out fragment)) return;
            bool temporary = !zdo.HasOwner();
            // Write requires ownership, so an unowned ZDO gets the server's session id for the
            // write. The finally block clears the owner again even if Write throws.
            if (temporary) zdo.SetOwner(ZDOMan.GetSessionID());
            try { Write(item, zdo); }
            finally { if (temporary) zdo.SetOwner(0); }
        }

        private static void Migrate(ZDOMan manager)
        {
            bool sweep = false;
            try
            {
                // A sweep runs only when a manager exists and Upgrade reports it is due.
                sweep = manager != null && Upgrade.Due(ItemWorldProjection.Ready());
                _sweeping = sweep ? manager : null;
                // Each catches and reports each failing ZDO and continues, so Done still runs when
                // single items fail. Only an exception outside the loop keeps the sweep pending.
                ItemDropRules.Each(manager != null ? manager.m_objectsByID?.Values : null, sweep ? SweepStep : MigrateStep, ReportUnprojected);
                if (sweep) Upgrade.Done();
            }
            catch (Exception error) { ReportUnprojected(error); }
            finally { _sweeping = null; }
        }
        private static readonly WorldSnapshotRules.Sweep Upgrade = new WorldSnapshotRules.Sweep();
        private static ZDOMan _sweeping;
        private static readonly Action<ZDO> MigrateStep = MigrateOne;
        private static readonly Action<ZDO> SweepStep = MigrateAndMark;
        /// <summary>
        /// The finally block runs even when migration throws, so any ZDO still unprojected gets its
        /// sector marked dirty through the manager that Migrate set in _sweeping.
        /// </summary>
        private static void MigrateAndMark(ZDO zdo)
        {
            try { MigrateOne(zdo); }
            finally { if (zdo != null && ItemWorldProjection.Unprojected(zdo)) _sweeping.SetDirtySector(zdo); }
        }
        /// <summary>
        /// Upgrade learns of the load before Migrate asks whether a sweep is due.
        /// </summary>
        private static void Loaded(ZDOMan manager) { Upgrade.WorldLoaded(); Migrate(manager); }
        /// <summary>
        /// Errors from a single object are reported rather than thrown out of
        /// ZNetScene.CreateObject.
        /// </summary>
        private static void MigrateCreated(ZDO zdo) { try { MigrateOne(zdo); } catch (Exception error) { ReportUnprojected(error); } }

        private static class Patches
        {
            /// <summary>
            /// Runs early in ItemDrop.Awake. Manifest items whose prefab name starts with MW_ are
            /// pointed at the SharedData of the ObjectDB prefab.
            /// </summary>
            [HarmonyPatch(typeof(ItemDrop), "Awake"), HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
            private static void SharedPrefab(ItemDrop __instance)
            {
                string name = Utils.GetPrefabName(__instance.gameObject);
                ItemManifestRules manifest = ItemInventoryPersistence.Manifest();
                if (!name.StartsWith("MW_", StringComparison.Ordinal) || manifest?.Items.ContainsKey(name) != true) return;
                ItemDrop.ItemData.SharedData prototype = ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (prototype != null) __instance.m_itemData.m_shared = prototype;
            }

            /// <summary>
            /// When the reported prefab is an item whose default clone projects, the name becomes
            /// the fragment's prefab, using source "creation".
            /// </summary>
            [HarmonyPatch(typeof(ZNetView), "GetPrefabName"), HarmonyPostfix]
            private static void NewOuter(ZNetView __instance, ref string __result)
            {
                GameObject prototype = ObjectDB.instance?.GetItemPrefab(__result);
                ItemDrop.ItemData item = prototype?.GetComponent<ItemDrop>()?.m_itemData.Clone();
                if (item == null) return;
                item.m_dropPrefab = prototype;
                ItemPersistenceRules.Fragment fragment;
                if (Project(item, "creation", out fragment)) __result = fragment.Prefab;
            }

            [HarmonyPatch(typeof(ZNetView), "Awake"), HarmonyPostfix]
            private static void NewData(ZNetView __instance)
            {
                ZDO zdo = __instance.GetZDO();
                // Only the owner writes, and only before any item data exists, so data that is
                // already stored is not overwritten.
                if (zdo == null || !zdo.IsOwner() || zdo.GetByteArray(ZDOVars.s_itemData) != null) return;
                ItemDrop drop = __instance.GetComponent<ItemDrop>();
                if (drop == null) return;
                GameObject prototype = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(__instance.gameObject));
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prototype;
                Write(item, zdo);
            }

            [HarmonyPatch(typeof(ItemDrop), "SaveToZDO"), HarmonyPrefix]
            private static bool Saving(ItemDrop.ItemData itemData, ZDO zdo, int index, bool __runOriginal = true)
            {
                // An earlier prefix already skipped the original, and this one keeps it skipped.
                if (!__runOriginal) return false;
                // Inventory slots (index 0 or above) and non-drop ZDOs use vanilla saving.
                if (index >= 0 || !LooseDrop(zdo)) return true;
                string source = zdo.GetString("cyribex.equipment.drop.v1", "");
                bool known = Known(itemData);
                // Items with no manifest entry, no envelope key and no source are plain drops and
                // save normally.
                if (!known && !itemData.m_customData.ContainsKey("cyribex.equipment.envelope.v1") && source.Length == 0) return true;
                // A non-owner neither writes nor lets vanilla write.
                if (!zdo.IsOwner()) return false;
                if (!known)
                {
                    // An unknown item that still carries a source and an MW_ prefab has its prefab
                    // set back to its own drop prefab and its source cleared, then saves normally.
                    if (ItemDropRules.RevertsToOriginalOuter(source, itemData.m_dropPrefab?.name))
                    {
                        zdo.SetPrefab(itemData.m_dropPrefab.name.GetStableHashCode());
                        zdo.Set("cyribex.equipment.drop.v1", string.Empty);
                    }
                    return true;
                }
                // If projection fails, the item is stored unprojected under version 110 with its
                // own prefab and an empty source, so a later load does not try to restore it.
                if (Write(itemData, zdo)) return false;
                ZPackage clone = new ZPackage();
                clone.Write((byte)110);
                itemData.Save(clone);
                zdo.Set(ZDOVars.s_itemData, clone.GetArray());
                zdo.SetPrefab(itemData.m_dropPrefab.name.GetStableHashCode());
                zdo.Set("cyribex.equipment.drop.v1", string.Empty);
                return false;
            }

            [HarmonyPatch(typeof(ItemDrop), "LoadFromZDO"), HarmonyPrefix]
            private static bool Loading(ItemDrop.ItemData itemData, ZDO zdo, int index, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (index >= 0 || !LooseDrop(zdo)) return true;
                ItemDrop.ItemData loaded = Read(zdo);
                GameObject prototype = ObjectDB.instance.GetItemPrefab(zdo.GetPrefab());
                string source = zdo.GetString("cyribex.equipment.drop.v1", "");
                // Unreadable data that has a source still gets the ZDO prototype's prefab and
                // shared data before vanilla loading runs.
                if (loaded == null)
                {
                    if (source.Length != 0 && prototype != null)
                    {
                        itemData.m_dropPrefab = prototype;
                        itemData.m_shared = prototype.GetComponent<ItemDrop>().m_itemData.m_shared;
                    }
                    return true;
                }
                string envelope;
                string envelopeValue = loaded.m_customData.TryGetValue("cyribex.equipment.envelope.v1", out envelope) ? envelope : null;
                if (envelopeValue == null && source.Length == 0) return LoadUnprojected(loaded, itemData, Known(loaded));
                // With no envelope the fragment is null, so both restore paths fail and the stored
                // item is copied as it is.
                ItemPersistenceRules.Fragment fragment = envelopeValue == null ? null : new ItemPersistenceRules.Fragment(loaded.m_dropPrefab.name, loaded.m_stack, envelopeValue);
                ItemPersistenceRules.Snapshot restored;
                if (ItemDropRules.TryRestoreStored(ItemInventoryPersistence.Manifest(), prototype?.name, source, fragment, out restored))
                {
                    OverflowRules.Record original = ItemInventoryPersistence.Original(restored);
                    // Replaces the stored material stack with the original item recorded for the
                    // restored snapshot, when one exists.
                    if (original != null) loaded = InventoryItemRecords.Item(original);
                }
                Copy(loaded, itemData);
                return false;
            }

            [HarmonyPatch(typeof(ZDOMan), "LoadChunks"), HarmonyPostfix]
            private static void LoadedChunks(ZDOMan __instance) { Loaded(__instance); }
            [HarmonyPatch(typeof(ZDOMan), "Load"), HarmonyPostfix]
            private static void LoadedWorld(ZDOMan __instance) { Loaded(__instance); }
            [HarmonyPatch(typeof(ZDOMan), "PrepareSave"), HarmonyPrefix]
            private static void SavingWorld(ZDOMan __instance) { Migrate(__instance); }
            /// <summary>
            /// Planning runs last, after PersistentEventSystem has prepared its save.
            /// </summary>
            [HarmonyPatch(typeof(PersistentEventSystem), "PrepareSave"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void SnapshotReady() { ItemWorldProjection.PlanSnapshot(ZDOMan.instance); }
            /// <summary>
            /// The plan is applied last among the SaveChunks prefixes, just before chunks are
            /// written.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), "SaveChunks"), HarmonyPrefix, HarmonyPriority(Priority.Last)]
            private static void WritingChunks(ZDOMan __instance) { ItemWorldProjection.ApplyPlan(__instance); }
            [HarmonyPatch(typeof(ZNetScene), "CreateObject"), HarmonyPrefix]
            private static void BeforeCreate(ZDO zdo) { MigrateCreated(zdo); }
        }
    }
}
