/*
 * Turns an item snapshot into checksummed Base64 envelopes, one for each stack-sized part of the
 * bundle the manifest derives from it, and checks them when they are read back. Project and
 * ProjectCarrier split the bundle with Parts and Encode the whole snapshot into every fragment, so
 * any single fragment holds the complete original plus its own index and the fragment total.
 * TryReadFragment, TryReadBundleId and TryRestore all go through Decode, which checks length,
 * SHA-256 and field ranges and rebuilds the row table the envelope carries. Parts is then
 * recomputed from that table to check each fragment's prefab and count. Exceptions that Malformed
 * classes as bad data become a false result instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CyriBex.Equipment
{
    /// <summary>
    /// Self-contained versioned envelope for material actually present in a transaction.  Every
    /// shared material ledger entry is independently reconstructable even when a stack split
    /// leaves one original item partly in the backpack and the rest in a container.
    /// </summary>
    public static class ItemPersistenceRules
    {
        /// <summary>
        /// Immutable, validated item state; the constructor is also the last range check in Decode,
        /// so a decoded value outside these limits surfaces as ArgumentException and makes the Try
        /// methods return false.
        /// </summary>
        public sealed class Snapshot
        {
            public string Prefab { get; }
            public int Count { get; }
            public float Durability { get; }
            public int X { get; }
            public int Y { get; }
            public int Quality { get; }
            public int Variant { get; }
            public int WorldLevel { get; }
            public long CrafterId { get; }
            public string CrafterName { get; }
            public bool Equipped { get; }
            public bool PickedUp { get; }
            public bool Cheated { get; }
            public IReadOnlyDictionary<string, string> CustomData { get; }

            public Snapshot(string prefab, int count, float durability = 0f,
                int x = 0, int y = 0, int quality = 1, int variant = 0,
                int worldLevel = 0, long crafterId = 0, string crafterName = "",
                bool equipped = false, bool pickedUp = false, bool cheated = false,
                IReadOnlyDictionary<string, string> customData = null)
            {
                // Variant and CrafterId accept any value; the other numbers are bounded, so for
                // example x = 255 or quality = 0 is rejected.
                if (string.IsNullOrEmpty(prefab) || prefab.Length > 128 || count < 1
                    || float.IsNaN(durability) || float.IsInfinity(durability) || durability < 0f
                    || x < 0 || x > 254 || y < 0 || y > 254 || quality < 1 || quality > 65535
                    || worldLevel < 0 || worldLevel > 255)
                    throw new ArgumentException("Invalid original item snapshot");
                // The pairs are copied into a new ordinal dictionary, so later changes to the
                // caller's dictionary do not alter the snapshot, and Encode can sort the keys
                // ordinally.
                var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
                if (customData != null)
                {
                    foreach (var pair in customData)
                    {
                        // A key carrying the envelope prefix would nest one envelope inside
                        // another, so it is refused, as is a null key.
                        if (pair.Key == null || pair.Key.StartsWith(EnvelopePrefix, StringComparison.Ordinal))
                            throw new ArgumentException("Recursive Equipment envelope");
                        CheckText(pair.Key); CheckText(pair.Value);
                        metadata.Add(pair.Key, pair.Value);
                    }
                }
                // At most 256 pairs, the same limit Decode enforces on customCount.
                if (metadata.Count > MaxCustomPairs) throw new ArgumentException("Excessive item metadata");
                CheckText(crafterName);
                Prefab = prefab; Count = count; Durability = durability; X = x; Y = y; Quality = quality;
                Variant = variant; WorldLevel = worldLevel; CrafterId = crafterId; CrafterName = crafterName;
                Equipped = equipped; PickedUp = pickedUp; Cheated = cheated;
                CustomData = new ReadOnlyDictionary<string, string>(metadata);
            }
        }

        /// <summary>
        /// Pairs one stack's prefab and count with the envelope of the whole bundle; the
        /// constructor checks nothing, and the read methods compare Prefab and Count against the
        /// parts recomputed from the envelope.
        /// </summary>
        public sealed class Fragment
        {
            public string Prefab { get; }
            public int Count { get; }
            public string Envelope { get; }
            public Fragment(string prefab, int count, string envelope)
            { Prefab = prefab; Count = count; Envelope = envelope; }
        }

        public const string EnvelopeKey = "cyribex.equipment.envelope.v1";
        /// <summary>
        /// Shared prefix that the Snapshot constructor and ItemStackRules use to recognise envelope
        /// metadata keys.
        /// </summary>
        public const string EnvelopePrefix = "cyribex.equipment.envelope.";
        /// <summary>
        /// Encode writes version 2; Decode also reads version 1, which carries no embedded row
        /// definition.
        /// </summary>
        public const int SchemaVersion = 2;
        /// <summary>
        /// Limit on the decoded binary envelope, including its 32-byte SHA-256 suffix.
        /// </summary>
        public const int MaxBytes = 256 * 1024;
        public const int MaxFragments = 1024;
        public const int MaxTextBytes = 16 * 1024;
        public const int MaxCustomPairs = 256;
        /// <summary>
        /// Compared against summed Base64 character lengths of envelopes, not decoded bytes.
        /// </summary>
        public const int MaxBundleBytes = 8 * 1024 * 1024;

        // One stack can exceed the current row maximum.  Splitting the exact accepted
        // aggregate gives every actual stack its own independently restorable fragment.
        private static List<EquipmentRecipeRules.Material> Parts(ItemManifestRules manifest, Snapshot original)
        {
            var parts = new List<EquipmentRecipeRules.Material>();
            foreach (var bundleMaterial in manifest.Bundle(original.Prefab, original.Count))
            {
                int remaining = bundleMaterial.Count;
                while (remaining > 0)
                {
                    // Checked before each add, so a split that needs a 1025th part throws instead
                    // of growing further.
                    if (parts.Count == MaxFragments) throw new InvalidDataException("Equipment fragment limit exceeded");
                    // Example: a bundle material with count 250 and a maximum of 100 yields parts
                    // of 100, 100 and 50.
                    int count = Math.Min(remaining, manifest.Maximum(bundleMaterial.Prefab));
                    parts.Add(new EquipmentRecipeRules.Material(bundleMaterial.Prefab, count));
                    remaining -= count;
                }
            }
            return parts;
        }

        /// <summary>Durably retains the whole accepted bundle on every fragment, including the idempotency marker.</summary>
        public static IReadOnlyList<Fragment> Project(ItemManifestRules manifest, Snapshot original, string bundleId)
        {
            // Format "N" means 32 hex digits without hyphens; Decode rejects any other id as well.
            if (!Guid.TryParseExact(bundleId, "N", out _))
                throw new ArgumentException("Bundle identity must be a GUID in N format");
            var parts = Parts(manifest, original);
            var definition = manifest.Row(original.Prefab);
            var result = new List<Fragment>();
            long bundleBytes = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                // Every envelope embeds the entire original snapshot; only index i differs between
                // them, and the total is always the number of parts.
                var envelope = Encode(definition, original, bundleId, i, parts.Count);
                // These are Base64 character counts, matching the sum TryRestore checks before
                // decoding.
                bundleBytes += envelope.Length;
                // A uniform ceiling stretches across the complete ledger instead of a
                // per-row limit.
                if (bundleBytes > MaxBundleBytes)
                    throw new InvalidDataException("Equipment bundle exceeds shared ledger byte limit");
                result.Add(new Fragment(parts[i].Prefab, parts[i].Count, envelope));
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Creates the single pickup carrier while the worker still holds custody of the preserved
        /// stack.  It contains the complete bundle and never overlaps another ledger row.
        /// </summary>
        public static Fragment ProjectCarrier(ItemManifestRules manifest, Snapshot original, string bundleId)
        {
            if (!Guid.TryParseExact(bundleId, "N", out _))
                throw new ArgumentException("Bundle identity must be a GUID in N format");
            var parts = Parts(manifest, original);
            // Encoded as index 0 of total 1; TotalMatches accepts total 1 even when Parts yields
            // several stacks, which lets this one carrier stand for the whole bundle.
            var envelope = Encode(manifest.Row(original.Prefab), original, bundleId, 0, 1);
            // The limit is the Base64 length of MaxBundleBytes: four characters for every three
            // bytes, rounded up.
            if (envelope.Length > ((MaxBundleBytes + 2) / 3) * 4)
                throw new InvalidDataException("Equipment bundle exceeds shared ledger byte limit");
            // Uses the first part's prefab and count, the same pair that TryReadFragment and
            // TryRestore check for index 0.
            return new Fragment(parts[0].Prefab, parts[0].Count, envelope);
        }

        /// <summary>
        /// Example: with 3 parts, total 3 passes (one envelope per part) and total 1 passes (a
        /// carrier), but total 2 fails.
        /// </summary>
        private static bool TotalMatches(int total, int partCount)
        {
            return total == partCount || (total == 1 && partCount > 1);
        }

        public static bool TryReadFragment(ItemManifestRules manifest, Fragment fragment,
            out string bundleId, out int index, out int fragmentCount)
        {
            bundleId = null; index = 0; fragmentCount = 0;
            if (manifest == null || fragment == null) return false;
            try
            {
                // Parts is recomputed from the table that Decode returns for the envelope, not
                // from the caller's manifest.
                var snapshot = Decode(manifest, fragment.Envelope,
                    out var id, out var fragmentIndex, out var total, out var table);
                var parts = Parts(table, snapshot);
                // The order of the checks matters: the index is range-checked against total before
                // parts[fragmentIndex] is read, and for a carrier (total 1) only index 0 passes.
                if (!TotalMatches(total, parts.Count) || fragmentIndex < 0 || fragmentIndex >= total
                    || fragment.Prefab != parts[fragmentIndex].Prefab
                    || fragment.Count != parts[fragmentIndex].Count)
                    return false;
                bundleId = id; index = fragmentIndex; fragmentCount = total;
                return true;
            }
            catch (Exception ex) when (Malformed(ex)) { return false; }
        }

        public static bool TryReadBundleId(ItemManifestRules manifest, string envelope, out string bundleId)
        {
            bundleId = null;
            if (manifest == null) return false;
            try
            {
                // Runs every Decode check but none of the fragment-to-part matching that
                // TryReadFragment adds.
                Decode(manifest, envelope, out var id, out _, out _, out _);
                bundleId = id; return true;
            }
            catch (Exception ex) when (Malformed(ex)) { return false; }
        }

        public static bool TryRestore(ItemManifestRules manifest, IReadOnlyList<Fragment> fragments,
            out Snapshot original)
        {
            original = null;
            if (manifest == null || fragments == null || fragments.Count == 0 || fragments.Count > MaxFragments)
                return false;
            // Sums Base64 lengths before any decoding; null fragments count as zero here and are
            // rejected inside the loop.
            if (fragments.Sum(f => (long)(f?.Envelope?.Length ?? 0)) > MaxBundleBytes)
                return false;
            try
            {
                // The first fragment becomes the anchor: its id, parts and re-encoded form are the
                // reference that every fragment, including itself, is compared against.
                Snapshot anchor = null; string anchorId = null; string anchorEnvelope = null;
                List<EquipmentRecipeRules.Material> parts = null;
                var ownIndexes = new HashSet<int>();
                foreach (var fragment in fragments)
                {
                    if (fragment == null) return false;
                    var snapshot = Decode(manifest, fragment.Envelope,
                        out var id, out var index, out var total, out var table);
                    if (anchor == null)
                    {
                        anchor = snapshot; anchorId = id; parts = Parts(table, anchor);
                        // Re-encoding with index 0 removes the only per-fragment field, so two
                        // fragments compare equal only when their ids, totals, snapshots and
                        // tables encode identically.
                        anchorEnvelope = Encode(table, anchor, anchorId, 0, total);
                    }
                    // Each total must equal fragments.Count, and each index is unique and in
                    // range, so every index from 0 to total-1 appears exactly once, in any order;
                    // a lone carrier with total 1 restores the whole bundle.
                    if (id != anchorId || !TotalMatches(total, parts.Count) || total != fragments.Count || index < 0 || index >= total
                        || !ownIndexes.Add(index)
                        || anchorEnvelope != Encode(table, snapshot, id, 0, total)
                        || fragment.Prefab != parts[index].Prefab || fragment.Count != parts[index].Count)
                        return false;
                }
                // The anchor's snapshot is returned; every other fragment encoded identically to
                // it.
                original = anchor;
                return true;
            }
            catch (Exception ex) when (Malformed(ex)) { return false; }
        }

        /// <summary>
        /// Subclasses count too: EndOfStreamException from a short read, DecoderFallbackException
        /// from invalid UTF-8 and ArgumentOutOfRangeException from an index. Any other exception
        /// propagates out of the Try methods.
        /// </summary>
        private static bool Malformed(Exception ex) =>
            ex is ArgumentException || ex is IOException || ex is InvalidDataException
            || ex is OverflowException || ex is KeyNotFoundException;

        private static string Encode(ItemManifestRules manifest, Snapshot item, string id,
            int index, int total)
        {
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory, Encoding.UTF8))
            {
                // Layout, read back by Decode in the same order: schema, table version,
                // fingerprint, id, index, total, snapshot fields, sorted custom pairs, then the
                // length-prefixed row definition, with a SHA-256 of all of it appended.
                writer.Write(SchemaVersion);
                writer.Write(manifest.Version); WriteText(writer, manifest.Fingerprint);
                WriteText(writer, id); writer.Write(index); writer.Write(total);
                WriteText(writer, item.Prefab); writer.Write(item.Count); writer.Write(item.Durability);
                writer.Write(item.X); writer.Write(item.Y); writer.Write(item.Quality);
                writer.Write(item.Variant); writer.Write(item.WorldLevel); writer.Write(item.CrafterId);
                WriteText(writer, item.CrafterName);
                writer.Write(item.Equipped); writer.Write(item.PickedUp); writer.Write(item.Cheated);
                writer.Write(item.CustomData.Count);
                // Ordinal key order makes equal snapshots encode to identical strings, which
                // TryRestore's comparison relies on.
                foreach (var pair in item.CustomData.OrderBy(p => p.Key, StringComparer.Ordinal))
                { WriteText(writer, pair.Key); WriteText(writer, pair.Value); }
                // Embedding the canonical row definition makes a fragment independent of its
                // issuing peer.
                var definition = manifest.Definition;
                writer.Write(definition.Length); writer.Write(definition);
                writer.Flush();
                // Leaves room for the 32-byte hash, so the decoded size never exceeds MaxBytes,
                // the upper bound that Decode checks.
                if (memory.Length > MaxBytes - 32)
                    throw new InvalidDataException("Equipment envelope byte limit exceeded");
                var payload = memory.ToArray();
                // The digest is written to the same stream, so the final array is the payload
                // followed by 32 hash bytes.
                using (var sha = SHA256.Create()) writer.Write(sha.ComputeHash(payload));
                writer.Flush();
                return Convert.ToBase64String(memory.ToArray());
            }
        }

        private static Snapshot Decode(ItemManifestRules manifest, string envelope,
            out string id, out int index, out int total, out ItemManifestRules table)
        {
            // The cap works out to ((262144 + 2) / 3) * 4 = 349,528 characters, the Base64 length
            // of MaxBytes.
            if (envelope == null || envelope.Length > ((MaxBytes + 2) / 3) * 4)
                throw new InvalidDataException("Invalid envelope length");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(envelope); }
            catch (FormatException) { throw new InvalidDataException("Invalid envelope encoding"); }
            // 40 bytes is the 32-byte digest plus the two leading Int32 headers.
            if (bytes.Length < 40 || bytes.Length > MaxBytes)
                throw new InvalidDataException("Invalid envelope length");
            using (var sha = SHA256.Create())
            {
                // A recomputed SHA-256 of the payload is compared with the trailing 32 bytes
                // before any field is parsed.
                if (!sha.ComputeHash(bytes, 0, bytes.Length - 32).SequenceEqual(bytes.Skip(bytes.Length - 32)))
                    throw new InvalidDataException("Equipment envelope checksum mismatch");
            }
            // The stream excludes the digest, so Position reaching Length at the end means the
            // payload had no extra bytes.
            using (var memory = new MemoryStream(bytes, 0, bytes.Length - 32, false))
            using (var reader = new BinaryReader(memory, new UTF8Encoding(false, true)))
            {
                int schema = reader.ReadInt32();
                int tableVersion = reader.ReadInt32();
                var tableHash = ReadText(reader);
                // The table version must pass AcceptsVersion against the larger of the local
                // manifest version and ItemManifestRules.TableVersion.
                if ((schema != 1 && schema != SchemaVersion) || !ItemManifestRules.AcceptsVersion(tableVersion, Math.Max(manifest.Version, ItemManifestRules.TableVersion)))
                    throw new InvalidDataException("Unknown Equipment schema or material table");
                id = ReadText(reader);
                if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid bundle identity");
                // The index is not range-checked here; TryReadFragment and TryRestore compare it
                // with total.
                index = reader.ReadInt32(); total = reader.ReadInt32();
                // Reject insane metadata/count before allocation/projection.
                if (total < 1 || total > MaxFragments) throw new InvalidDataException("Invalid fragment count");
                var prefab = ReadText(reader); int count = reader.ReadInt32(); float durability = reader.ReadSingle();
                int x = reader.ReadInt32(), y = reader.ReadInt32(), quality = reader.ReadInt32(),
                    variant = reader.ReadInt32(), world = reader.ReadInt32();
                long crafter = reader.ReadInt64(); var crafterName = ReadText(reader);
                // ReadBool accepts only the bytes 0 and 1, so each flag has a single valid
                // encoding.
                bool equipped = ReadBool(reader), lifted = ReadBool(reader), cheated = ReadBool(reader);
                int customCount = reader.ReadInt32();
                if (customCount < 0 || customCount > MaxCustomPairs) throw new InvalidDataException("Invalid custom metadata count");
                var custom = new Dictionary<string, string>(StringComparer.Ordinal);
                // A repeated key makes Add throw ArgumentException, so duplicate custom keys mark
                // the envelope as malformed.
                for (int i = 0; i < customCount; i++) custom.Add(ReadText(reader), ReadText(reader));
                // Schema 1 envelopes carry no definition, so their table comes from the caller's
                // manifest through Resolve.
                if (schema == 1) table = manifest.Resolve(tableVersion, tableHash);
                else
                {
                    // Schema two carries one row definition.  Length is capped
                    // before allocation and the fingerprint must match that definition.
                    int definitionLength = reader.ReadInt32();
                    // The remaining-bytes check also keeps ReadBytes from returning fewer bytes
                    // than were declared.
                    if (definitionLength < 1 || definitionLength > 65536
                        || definitionLength > memory.Length - memory.Position)
                        throw new InvalidDataException("Invalid table definition length");
                    table = ItemManifestRules.FromDefinition(reader.ReadBytes(definitionLength),
                        Math.Max(manifest.Version, ItemManifestRules.TableVersion));
                    if (table.Version != tableVersion || table.Fingerprint != tableHash)
                        throw new InvalidDataException("Material table fingerprint mismatch");
                }
                // The prefab must be known both to the local manifest and to the envelope's own
                // table.
                if (!manifest.Items.ContainsKey(prefab) || !table.Items.ContainsKey(prefab))
                    throw new InvalidDataException("Unknown Equipment original identity");
                if (memory.Position != memory.Length) throw new InvalidDataException("Trailing envelope bytes");
                // The Snapshot constructor reapplies its range checks; for example, a decoded x of
                // 300 throws ArgumentException.
                return new Snapshot(prefab, count, durability, x, y, quality, variant, world,
                    crafter, crafterName, equipped, lifted, cheated, custom);
            }
        }

        private static bool ReadBool(BinaryReader reader)
        {
            var value = reader.ReadByte();
            if (value > 1) throw new InvalidDataException("Invalid boolean");
            return value == 1;
        }
        /// <summary>
        /// The strict encoder makes GetByteCount throw on unpaired surrogates, an ArgumentException
        /// subtype, so such text is refused just like oversized text.
        /// </summary>
        private static void CheckText(string text)
        {
            if (text == null || new UTF8Encoding(false, true).GetByteCount(text) > MaxTextBytes)
                throw new ArgumentException("Invalid item metadata text");
        }
        /// <summary>
        /// Writes an Int32 byte count followed by the UTF-8 bytes, the form ReadText expects.
        /// </summary>
        private static void WriteText(BinaryWriter writer, string text)
        {
            CheckText(text);
            var bytes = Encoding.UTF8.GetBytes(text);
            writer.Write(bytes.Length); writer.Write(bytes);
        }
        private static string ReadText(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // Check the exact remaining UTF-8 bytes before allocation, not a prefix of a string.
            if (length < 0 || length > MaxTextBytes || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Invalid metadata text length");
            // Decoding with throwOnInvalidBytes turns malformed UTF-8 into
            // DecoderFallbackException, which Malformed treats as bad data.
            return new UTF8Encoding(false, true).GetString(reader.ReadBytes(length));
        }
    }
}
