/*
 * Keeps Valheim containers from losing or overwriting stored items they cannot yet read, using
 * Harmony patches on Container.Load, Container.Save, ZDOMan.ConvertContainers and a set of
 * Inventory mutators. Container.Awake and Load register each inventory against its container in a
 * weak table. Mutators look the container up there and, through PrepareMutation, need local
 * ownership and a readable store before they change it. Load checks stored bytes or base64 legacy
 * text with the parser in ItemContainerRules and snapshots the live grid, which the finalizer
 * restores if loading throws. Save is skipped for legacy text, and for stored bytes that were
 * never loaded or no longer parse.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyriBex.Equipment
{
    public static class ItemContainerPersistence
    {
        /// <summary>
        /// Maps each live inventory to the container that owns it. Keys are held weakly, so a
        /// tracked inventory does not keep itself or its container alive.
        /// </summary>
        private static ConditionalWeakTable<Inventory, Container> Containers = new ConditionalWeakTable<Inventory, Container>();

        public static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.equipment.containers");
            // Registers with Ledger a reset that replaces the table with an empty one, dropping
            // every mapping.
            Ledger.Add("equipment container state", () => Containers = new ConditionalWeakTable<Inventory, Container>());
            var transaction = TranspileGuard.Begin("equipment container persistence", harmony);
            // MutationPatches is applied only when PatchAll for Patches reports success.
            if (transaction.PatchAll(harmony, typeof(Patches))) transaction.PatchAll(harmony, typeof(MutationPatches));
        }

        [HarmonyPatch]
        private static class MutationPatches
        {
            /// <summary>
            /// Selects every method Inventory itself declares under one of these names, so each
            /// overload of each is guarded.
            /// </summary>
            static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(method => method.Name == "AddItem" ||
                    method.Name == "MoveAll" || method.Name == "StackAll" || method.Name == "MoveItemToThis" ||
                    method.Name == "MoveInventoryToGrave" || method.Name == "RemoveItem" || method.Name == "RemoveOneItem" ||
                    method.Name == "RemoveAll" || method.Name == "RemoveUnequipped");
            }

            /// <summary>
            /// Higher than normal priority runs this before normal-priority prefixes, so a refused
            /// mutation stops ahead of them.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.HigherThanNormal)]
            static bool Prefix(Inventory __instance, object[] __args, bool __runOriginal = true)
            {
                // __runOriginal is false when an earlier prefix already skipped the original; this
                // prefix then skips too, without preparing anything.
                if (!__runOriginal) return false;
                // Arguments that are also inventories must bind the same local truth; otherwise an older
                // container Load can publish a stale parent grid after the nested mutation completed.
                if (!PrepareMutation(__instance)) return false;
                // Each inventory passed as an argument is prepared as well. All stops at the first
                // refusal, and any refusal skips the mutation.
                return __args.OfType<Inventory>().All(PrepareMutation);
            }
        }

        private static void Track(Container container)
        {
            // Containers without an inventory are not tracked.
            if (container.m_inventory == null) return;
            // ConditionalWeakTable.Add throws on an existing key, so any earlier mapping for this
            // inventory is removed first and the latest container to Awake or Load wins.
            Containers.Remove(container.m_inventory);
            Containers.Add(container.m_inventory, container);
        }

        /// <summary>
        /// Decides whether a mutation of this inventory may proceed. Untracked inventories,
        /// containers that are loading and containers without a ZDO are let through. Otherwise it
        /// gathers the storage facts for PrepareStoredMutation. It supplies a validator that parses
        /// the stored bytes, and a loader that runs Container.Load and succeeds only when the
        /// legacy string is gone and a revision other than uint.MaxValue is recorded. Example: an
        /// owner with legacy text takes the load path, where the Load prefix rewrites that text as
        /// bytes.
        /// </summary>
        private static bool PrepareMutation(Inventory inventory)
        {
            if (!Containers.TryGetValue(inventory, out var container) || container == null || container.m_loading) return true;
            var zdo = container.m_nview?.GetZDO();
            if (zdo == null) return true;
            // A non-empty string under the items key marks the legacy base64 format.
            var legacy = zdo.GetString(ZDOVars.s_items, "").Length != 0;
            return ItemContainerRules.PrepareStoredMutation(legacy || zdo.GetByteArray(ZDOVars.s_items, null) != null, legacy,
                container.m_nview.IsOwner(), container.m_lastRevision != uint.MaxValue,
                () => ItemContainerRules.ValidateStoredLoad(() => Bytes(zdo), bytes => Read(bytes)),
                () => { container.Load(); return zdo.GetString(ZDOVars.s_items, "").Length == 0 && container.m_lastRevision != uint.MaxValue; });
        }

        /// <summary>
        /// Copy of the live grid, its size, the last revision and the loading flag, taken before
        /// the original Load runs and passed from the Load prefix to its finalizer for rollback.
        /// </summary>
        private sealed class LoadSnapshot
        {
            public List<ItemDrop.ItemData> Items;
            public int Width;
            public int Height;
            public uint Revision;
            public bool Loading;
        }

        private static class Patches
        {
            /// <summary>
            /// Registers every container as soon as it wakes, so mutations can look it up.
            /// </summary>
            [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
            static void Awake(Container __instance) => Track(__instance);

            [HarmonyPatch(typeof(ZDOMan), "ConvertContainers"), HarmonyPrefix]
            static void BeforeLegacy(ZDOMan __instance, out Dictionary<ZDO, string> __state)
            {
                // That migration preserves the legacy encoding by removing the custom key and never
                // reinserting it. Exclude only that raw key before conversion, then restore after it.
                __state = new Dictionary<ZDO, string>();
                // Collects every ZDO that carries a non-empty legacy string before removing any;
                // __state carries the saved values to AfterLegacy.
                foreach (var id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, ZDOVars.s_items))
                {
                    var zdo = __instance.GetZDO(id);
                    if (zdo == null) continue;
                    var value = zdo.GetString(ZDOVars.s_items, "");
                    if (value.Length == 0) continue;
                    __state.Add(zdo, value);
                }
                // Removal happens in a second pass, after the ID enumeration has finished.
                foreach (var zdo in __state.Keys) zdo.RemoveString(ZDOVars.s_items);
            }

            [HarmonyPatch(typeof(ZDOMan), "ConvertContainers"), HarmonyFinalizer]
            static Exception AfterLegacy(Dictionary<ZDO, string> __state, Exception __exception)
            {
                // A finalizer runs even when ConvertContainers throws, so the strings are put back
                // in that case too. __state is null only if the prefix did not complete.
                if (__state != null)
                    foreach (var pair in __state) pair.Key.Set(ZDOVars.s_items, pair.Value);
                // Returning __exception unchanged lets any failure still propagate.
                return __exception;
            }

            /// <summary>
            /// Validates stored data before Container.Load runs and captures a rollback snapshot. A
            /// null __state tells the finalizer there is nothing to restore.
            /// </summary>
            [HarmonyPatch(typeof(Container), "Load"), HarmonyPrefix, HarmonyPriority(Priority.HigherThanNormal)]
            static bool Load(Container __instance, ref bool __result, out LoadSnapshot __state, bool __runOriginal = true)
            {
                __state = null;
                if (!__runOriginal) return false;
                // Re-registers the container so its current inventory maps to it.
                Track(__instance);
                var zdo = __instance.m_nview?.GetZDO();
                // An unchanged revision or an open container leaves the original Load to run
                // alone, with no snapshot taken.
                if (zdo == null || zdo.DataRevision == __instance.m_lastRevision || __instance.m_inUse) return true;
                // A readable legacy root is one storage format. Do not close, implant, or rewrite a second copy.
                var readable = zdo.GetString(ZDOVars.s_items, "").Length != 0
                    ? ItemContainerRules.PrepareLegacyLoad(__instance.m_nview.IsOwner(), () => Bytes(zdo),
                        bytes => Read(bytes), bytes => { zdo.Set(ZDOVars.s_items, bytes); zdo.Set(ZDOVars.s_items, ""); })
                    : ItemContainerRules.ValidateStoredLoad(() => Bytes(zdo), bytes => Read(bytes));
                // Existing stored items must be validated before Container.Load closes its trusted producer
                // switch. An invalid non-empty format retains the previous live grid/revision entirely.
                if (!readable)
                {
                    MwLog.WarnOnce("legacy-container:" + zdo.m_uid, "Container keeps its stored format and live snapshot until a readable owner load");
                    // Skipping the original with __result false leaves the grid and m_lastRevision
                    // untouched, so the revision still differs at the next Load and the check
                    // repeats.
                    __result = false;
                    return false;
                }
                // ToList copies the item list, so later changes to m_inventory cannot alter the
                // snapshot.
                __state = new LoadSnapshot { Items = __instance.m_inventory.m_inventory.ToList(), Width = __instance.m_inventory.m_width,
                    Height = __instance.m_inventory.m_height, Revision = __instance.m_lastRevision, Loading = __instance.m_loading };
                return true;
            }
            [HarmonyPatch(typeof(Container), "Load"), HarmonyFinalizer]
            static Exception Loaded(Container __instance, LoadSnapshot __state, Exception __exception, ref bool __result)
            {
                // No snapshot means the prefix skipped or stood aside, so any exception passes
                // through unchanged.
                if (__state == null) return __exception;
                // Any exception reports the load as failed.
                if (__exception != null) { __result = false; MwLog.WarnOnce("container-load-failed", "Container load failed; its previous live snapshot is retained"); }
                // FinishLoad rolls back only when there is an exception, swallows storage-format
                // errors, rethrows the rest, and restores m_loading in every case, success
                // included.
                return ItemContainerRules.FinishLoad(__exception, () =>
                {
                    __instance.m_inventory.m_inventory.Clear();
                    __instance.m_inventory.m_inventory.AddRange(__state.Items);
                    __instance.m_inventory.m_width = __state.Width;
                    __instance.m_inventory.m_height = __state.Height;
                    // Total weight is recomputed because the item list was replaced directly.
                    __instance.m_inventory.UpdateTotalWeight();
                    __instance.m_lastRevision = __state.Revision;
                }, () => __instance.m_loading = __state.Loading);
            }

            /// <summary>
            /// Keeps Container.Save from overwriting storage that has not been shown to be
            /// readable.
            /// </summary>
            [HarmonyPatch(typeof(Container), "Save"), HarmonyPrefix, HarmonyPriority(Priority.HigherThanNormal)]
            static bool BeforeSave(Container __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                var zdo = __instance.m_nview?.GetZDO();
                if (zdo == null) return true;
                // Save never overwrites a legacy string; only the Load prefix converts it.
                if (zdo.GetString(ZDOVars.s_items, "").Length != 0) return false;
                var hasBytes = false;
                var storedReadable = true;
                // A throw from Bytes counts as stored data that exists but cannot be read.
                try { hasBytes = Bytes(zdo) != null; }
                catch (Exception exception) when (Invalid(exception)) { hasBytes = true; storedReadable = false; }
                if (hasBytes)
                {
                    // Read throws on any malformed record, unknown prefab or trailing data, which
                    // also marks the store unreadable.
                    try { Read(Bytes(zdo)); }
                    catch (Exception exception) when (Invalid(exception)) { storedReadable = false; }
                }
                // Example: bytes stored, loaded once and readable gives false, and the save goes
                // ahead; the same bytes unreadable gives true, and the save is skipped.
                if (ItemContainerRules.KeepStoredBytes(hasBytes, __instance.m_lastRevision != uint.MaxValue, storedReadable))
                {
                    MwLog.WarnOnce("stored-container:" + zdo.m_uid, "Stored container keeps its original format; it must load before its bytes are replaced");
                    return false;
                }
                return true;
            }
        }

        private static bool Invalid(Exception exception) => ItemContainerRules.InvalidStorage(exception);

        /// <summary>
        /// Returns the stored item bytes in either format: the byte array as it is, or the legacy
        /// string decoded from base64. It returns null when neither is present, and rejects the
        /// case where both are present as ambiguous.
        /// </summary>
        private static byte[] Bytes(ZDO zdo)
        {
            var bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            var text = zdo.GetString(ZDOVars.s_items, "");
            if (bytes != null && text.Length != 0) throw new System.IO.InvalidDataException("Ambiguous container storage; originals retained");
            if (bytes != null || text.Length == 0) return bytes;
            // Comfortably above the byte-backed limit yet far below string EOM's int-count ceiling.
            if (text.Length > 16777216) throw new System.IO.InvalidDataException("Legacy container limit exceeded");
            // FromBase64String throws FormatException on bad text, which InvalidStorage counts as
            // storage corruption. The length cap allows at most 12,582,912 decoded bytes, and Read
            // rejects anything past 8,388,608.
            return Convert.FromBase64String(text);
        }

        /// <summary>
        /// Picks the ledger key for a ZDO: the recovery key whenever a byte array is stored under
        /// it, otherwise the base key.
        /// </summary>
        internal static int LedgerHashFor(ZDO zdo)
        {
            var primary = StringExtensionMethods.GetStableHashCode("miteren.cyribex.overflow.v1.recovery:");
            return zdo.GetByteArray(primary, null) == null
                ? StringExtensionMethods.GetStableHashCode("miteren.cyribex.overflow.v1")
                : primary;
        }

        /// <summary>
        /// Parses stored bytes into overflow records. It resolves each entry's prefab through
        /// ObjectDB and rebuilds a cloned ItemData from the stored fields. Each record id joins a
        /// fresh GUID with the entry's position, so ids are unique within a call.
        /// </summary>
        private static List<OverflowRules.Record> Read(byte[] bytes)
        {
            var transaction = Guid.NewGuid().ToString("N");
            // ToList forces the lazy Select, so every lookup failure throws inside this call and
            // reaches the callers' catch blocks.
            return ItemContainerRules.Read(bytes, hash => ObjectDB.instance.GetItemPrefab(hash)?.name).Select((entry, index) =>
            {
                var prefab = ObjectDB.instance.GetItemPrefab(entry.Prefab);
                // An unknown hash resolves to a null name, which the parser already rejects; a
                // name without an ItemDrop prefab is rejected here.
                if (prefab?.GetComponent<ItemDrop>() == null) throw new System.IO.InvalidDataException("Container prefab unavailable; originals retained");
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = entry.Count;
                item.m_durability = entry.Durability;
                item.m_gridPos = new Vector2i(entry.X, entry.Y);
                item.m_quality = entry.Quality;
                item.m_variant = entry.Variant;
                item.m_worldLevel = entry.WorldLevel;
                item.m_crafterID = entry.CrafterId;
                item.m_crafterName = entry.CrafterName;
                item.m_equipped = entry.Equipped;
                item.m_pickedUp = entry.PickedUp;
                item.m_cheated = entry.Cheated;
                item.m_customData = entry.CustomData;
                // When the vanilla catalogue is loaded and lists this prefab, its maximum takes
                // precedence over the prefab's shared stack size.
                var maxStack = VanillaItemCatalog.Maxima != null && VanillaItemCatalog.Maxima.TryGetValue(entry.Prefab, out var vanillaMaximum)
                    ? vanillaMaximum : item.m_shared.m_maxStackSize;
                return InventoryItemRecords.Record(item, "stored:" + transaction + ":" + index, maxStack);
            }).ToList();
        }
    }

    /// <summary>
    /// Binds one ZDO key to read and write delegates. Bytes is read once in the constructor and is
    /// not refreshed by Write.
    /// </summary>
    public sealed class LedgerSlot
    {
        readonly Action<int, byte[]> _write;
        public readonly int Key;
        public readonly byte[] Bytes;
        public LedgerSlot(int key, Func<int, byte[]> read, Action<int, byte[]> write)
        {
            Key = key;
            Bytes = read(key);
            _write = write;
        }
        public void Write(byte[] ledger) => _write(Key, ledger);
    }

    /// <summary>Pure Valheim binary and migration policy; packing and inventory projection stay at the schema boundary.</summary>
    public static class ItemContainerRules
    {
        /// <summary>
        /// Result of Project: the projected inventory together with the ledger decoded from the
        /// stored ledger bytes.
        /// </summary>
        public sealed class Migration { public OverflowRules.Projection Inventory; public OverflowLedgerRules Ledger; }
        /// <summary>
        /// One parsed item record. Its defaults apply whenever a 108+ record leaves those fields
        /// out: a count and quality of one, an empty crafter name and an empty ordinal map.
        /// </summary>
        public sealed class Entry { public string Prefab; public int Count = 1, X, Y, Quality = 1, Variant, WorldLevel; public float Durability; public long CrafterId; public bool Equipped, PickedUp, Cheated; public string CrafterName = ""; public Dictionary<string, string> CustomData = new Dictionary<string, string>(StringComparer.Ordinal); }

        public static bool CanMigrate(bool server, bool firstLoad, bool hasOwner, bool localOwner, bool loaded)
        {
            // Migration needs authority (the server, or the local owner on first load), no foreign
            // owner, and either no earlier load or this being the first. Example: a client that
            // owns the object on first load passes all three; a server facing another client's
            // ownership fails the second.
            return (server || (firstLoad && localOwner)) && (!hasOwner || localOwner) && (!loaded || firstLoad);
        }

        public static bool HasStoredItems(bool hasBytes, bool hasLegacyText) => hasBytes || hasLegacyText;
        /// <summary>
        /// Uses reference equality, since T is a class. Returns true when the container is the
        /// root, or when a non-null override is that root; a null root never matches.
        /// </summary>
        public static bool BelongsToRoot<T>(T container, T rootOverride, T root) where T : class => root != null && (container == root || (rootOverride != null && rootOverride == root));

        /// <summary>
        /// Gate for mutating a container that has stored items; an empty store always passes.
        /// Ownership is checked before either delegate runs, so a non-owner never reads or loads.
        /// </summary>
        public static bool PrepareStoredMutation(bool hasStored, bool retainedLegacy, bool localOwner, bool loadedOnce, Func<bool> validate, Func<bool> load)
        {
            if (!hasStored) return true;
            // New byte storage reports no local owner until authority resolves. Refusal is the fail-safe.
            if (!localOwner) return false;
            // No committed inventory may be replaced without establishing this root's trusted state.
            if (!retainedLegacy && loadedOnce) return validate();
            // Revision zero is indistinguishable from Container.Load's unset decode marker. Its
            // stored value is retained here; the mutation packs the established live snapshot later.
            return load();
        }

        /// <summary>
        /// Converts a legacy store only for the local owner. Read, validate and rewrite run in that
        /// order, so a rewrite happens only after the bytes parse. A storage error in any step
        /// returns false, and other exceptions propagate.
        /// </summary>
        public static bool PrepareLegacyLoad(bool localOwner, Func<byte[]> read, Action<byte[]> validate, Action<byte[]> rewrite)
        {
            if (!localOwner) return false;
            try
            {
                var bytes = read();
                validate(bytes);
                rewrite(bytes);
                return true;
            }
            catch (Exception exception) when (InvalidStorage(exception)) { return false; }
        }

        /// <summary>
        /// Exceptions that count as corrupt or unsupported storage. The is checks match subclasses
        /// too: a truncated stream's EndOfStreamException is an IOException, and an invalid UTF-8
        /// DecoderFallbackException is an ArgumentException.
        /// </summary>
        public static bool InvalidStorage(Exception exception) => exception is ArgumentException ||
            exception is System.IO.IOException || exception is System.IO.InvalidDataException ||
            exception is OverflowException || exception is FormatException || exception is InvalidOperationException;

        public static bool ValidateStoredLoad(Func<byte[]> read, Action<byte[]> validate)
        {
            try
            {
                var bytes = read();
                // Null bytes mean nothing is stored, and that passes; otherwise the bytes must
                // parse.
                if (bytes != null) validate(bytes);
                return true;
            }
            catch (Exception exception) when (InvalidStorage(exception)) { return false; }
        }

        /// <summary>Restore loading unconditionally, name only storage/orchestration corruption, re-raise all others.</summary>
        public static Exception FinishLoad(Exception exception, Action rollback, Action restoreLoading)
        {
            try
            {
                // With no exception nothing is rolled back and null is returned, but
                // restoreLoading still runs.
                if (exception != null) rollback();
                return exception != null && InvalidStorage(exception) ? null : exception;
            }
            finally
            {
                restoreLoading();
            }
        }

        public static bool KeepStoredBytes(bool hasStoredBytes, bool loadedOnce, bool storedReadable)
        {
            // During startup Valheim may ask the root to save before it asks Load to compare/load. Unreadable
            // stored bytes are not yet proven to be ours, so preserve them even though Load ran first.
            return hasStoredBytes && (!loadedOnce || !storedReadable);
        }

        /// <summary>
        /// Parses the Valheim inventory binary into entries without touching game objects,
        /// resolving prefab hashes only through the prefabName callback. Versions 108 to 110 use a
        /// compact layout driven by flags; versions 100 to 107 add fields as the version rises.
        /// Malformed input throws InvalidDataException or a reader exception that InvalidStorage
        /// accepts.
        /// </summary>
        public static List<Entry> Read(byte[] bytes, Func<int, string> prefabName)
        {
            // Null input and anything over 8 MiB (8,388,608 bytes) are rejected before a stream is
            // opened.
            if (bytes == null || bytes.Length > 8388608)
                throw new System.IO.InvalidDataException("Inventory byte limit exceeded");
            // The reader's UTF-8 encoding emits no BOM and throws on invalid byte sequences
            // instead of substituting characters.
            using (var stream = new System.IO.MemoryStream(bytes, false))
            using (var reader = new System.IO.BinaryReader(stream, new System.Text.UTF8Encoding(false, true)))
            {
                int version = reader.ReadInt32();
                if (version < 100 || version > 110) throw new System.IO.InvalidDataException("Unsupported inventory version");
                // From version 108 the count is an unsigned 16-bit value; before that it is a
                // signed 32-bit one, which is why the negative check is needed.
                int count = version >= 108 ? reader.ReadUInt16() : reader.ReadInt32();
                if (count < 0 || count > 4096)
                    throw new System.IO.InvalidDataException("Inventory record limit exceeded");
                var items = new List<Entry>();
                for (int i = 0; i < count; i++)
                {
                    var entry = new Entry();
                    if (version >= 108)
                    {
                        // Durability is stored in hundredths: 12345 reads as 123.45.
                        entry.Durability = reader.ReadInt32() * 0.01f;
                        entry.X = reader.ReadByte();
                        entry.Y = reader.ReadByte();
                        entry.WorldLevel = reader.ReadByte();
                        // Flag bits: 1 is picked up and 2 is equipped. Bits 4, 8, 16 and 32 mark
                        // quality, count, variant and crafter fields that follow, 64 a prefab
                        // hash, and 128 a metadata map. A field that is absent keeps Entry's
                        // default.
                        var flags = reader.ReadByte();
                        entry.PickedUp = (flags & 1) != 0;
                        entry.Equipped = (flags & 2) != 0;
                        if ((flags & 4) != 0) entry.Quality = reader.ReadUInt16();
                        if ((flags & 8) != 0) entry.Count = reader.ReadUInt16();
                        if ((flags & 16) != 0) entry.Variant = reader.ReadInt32();
                        if ((flags & 32) != 0) { entry.CrafterId = reader.ReadInt64(); entry.CrafterName = Text(reader); }
                        // Without bit 64 the prefab stays null, and the entry fails validation
                        // below.
                        entry.Prefab = (flags & 64) != 0 ? prefabName(reader.ReadInt32()) : null;
                        int pairs = (flags & 128) != 0 ? SmallCount(reader) : 0;
                        ReadPairs(reader, entry, pairs);
                        if (version >= 109)
                        {
                            // From version 109 a trailing flag byte follows, where only bit 0 may
                            // be set; it sets Cheated only from version 110.
                            var extra = reader.ReadByte();
                            if ((extra & ~1) != 0) throw new System.IO.InvalidDataException("Unknown item flags");
                            entry.Cheated = version >= 110 && (extra & 1) != 0;
                        }
                    }
                    else
                    {
                        // Layout for versions 100 to 107: each later version appends fields in
                        // this fixed order.
                        entry.Prefab = Text(reader); entry.Count = reader.ReadInt32(); entry.Durability = reader.ReadSingle(); entry.X = reader.ReadInt32(); entry.Y = reader.ReadInt32(); entry.Equipped = reader.ReadBoolean();
                        if (version >= 101) entry.Quality = reader.ReadInt32();
                        if (version >= 102) entry.Variant = reader.ReadInt32();
                        if (version >= 103)
                        {
                            entry.CrafterId = reader.ReadInt64();
                            entry.CrafterName = Text(reader);
                        }
                        if (version >= 104)
                        {
                            ReadPairs(reader, entry, reader.ReadInt32());
                        }
                        if (version >= 105) entry.WorldLevel = reader.ReadInt32();
                        if (version >= 106) entry.PickedUp = reader.ReadBoolean();
                        // Version 107 is byte-for-byte Valheim's shipped format and contains cheated.
                        if (version == 107) entry.Cheated = reader.ReadBoolean();
                    }
                    // Bounds checked after either layout: coordinates 0 to 254, quality 1 to
                    // 65535, world level 0 to 255, a count of at least one, and a finite,
                    // non-negative durability. A 108+ X byte of 255 is therefore rejected.
                    if (string.IsNullOrEmpty(entry.Prefab) || entry.Prefab.Length > 128 ||
                        entry.Count < 1 || entry.X < 0 || entry.X > 254 || entry.Y < 0 || entry.Y > 254 ||
                        entry.Quality < 1 || entry.Quality > 65535 || entry.WorldLevel < 0 || entry.WorldLevel > 255 || float.IsNaN(entry.Durability) || float.IsInfinity(entry.Durability) || entry.Durability < 0)
                        throw new System.IO.InvalidDataException("Invalid inventory item; original retained");
                    items.Add(entry);
                }
                // Leftover bytes after the last record are an error, which catches a count smaller
                // than the real list.
                if (stream.Position != stream.Length) throw new System.IO.InvalidDataException("Trailing inventory data");
                return items;
            }
        }

        /// <summary>
        /// Reads a one- or two-byte count. With the high bit clear, the byte is the value; with it
        /// set, the low seven bits become the high byte of a 15-bit value. Example: 0x81 0x02 gives
        /// 258.
        /// </summary>
        private static int SmallCount(System.IO.BinaryReader reader)
        {
            var high = reader.ReadByte();
            return (high & 128) != 0 ? ((high & 127) << 8) | reader.ReadByte() : high;
        }

        private static string Text(System.IO.BinaryReader reader)
        {
            string value = reader.ReadString();
            // BinaryReader.ReadString reads a 7-bit encoded length prefix; the decoded string's
            // UTF-8 size is checked after reading.
            if (System.Text.Encoding.UTF8.GetByteCount(value) > 349528)
                throw new System.IO.InvalidDataException("Inventory text limit exceeded");
            return value;
        }

        private static void ReadPairs(System.IO.BinaryReader reader, Entry entry, int count)
        {
            // Pair counts outside 0 to 256 are rejected before anything is read.
            if (count < 0 || count > 256) throw new System.IO.InvalidDataException("Inventory metadata limit exceeded");
            for (int i = 0; i < count; i++)
            {
                var key = Text(reader); var value = Text(reader);
                // A repeated key throws instead of overwriting. Keys compare ordinally, so keys
                // that differ only in case are distinct.
                if (entry.CustomData.ContainsKey(key)) throw new System.IO.InvalidDataException("Duplicate inventory metadata");
                entry.CustomData.Add(key, value);
            }
        }

        /// <summary>
        /// Decodes the stored ledger and projects the records into an inventory of the given size.
        /// Graves go through GraveWithoutCustodian, which never sees the ledger; all others go
        /// through PlayerInventoryRules.Save with that ledger. Both results are returned together.
        /// </summary>
        public static Migration Project(IEnumerable<OverflowRules.Record> records,
            byte[] ledgerBytes, bool grave, int width, int height, Func<List<OverflowRules.Record>, List<OverflowRules.Record>> project)
        {
            var ledger = OverflowLedgerRules.Decode(ledgerBytes);
            var inventory = grave
                ? InventoryPersistenceRules.GraveWithoutCustodian(records, width, height, project)
                : PlayerInventoryRules.Save(ledger, 1, records, width, height, project, "inventory:container", true, null, null);
            return new Migration { Inventory = inventory, Ledger = ledger };
        }
    }
}
