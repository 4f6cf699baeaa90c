/*
 * Rule helpers for drop projection: write gating, per-item iteration that isolates errors, staged
 * building, SHA-256 derived bundle and carrier ids, and projecting and restoring fragments. Direct
 * projection applies only when the manifest bundles an item into exactly one material stack within
 * that material's maximum, and the carrier helpers cover the remaining manifest items. Restores
 * check that the fragment's prefab matches the ZDO's outer prefab and that its bundle id matches
 * the one derived from the drop's source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CyriBex.Equipment
{
    public static class ItemDropRules
    {
        public const string SourceKey = "cyribex.equipment.drop.v1";

        /// <summary>
        /// For example, (true, true, -1) gives true, while index 0 or a non-owner gives false.
        /// </summary>
        public static bool CanWrite(bool looseDrop, bool owner, int index) { return looseDrop && owner && index < 0; }
        public static bool RevertsToOriginalOuter(string source, string prefabName) { return !string.IsNullOrEmpty(source) && prefabName != null && prefabName.StartsWith("MW_", StringComparison.Ordinal); }

        /// <summary>
        /// Returns how many steps threw. A null sequence or step gives 0, and exceptions from
        /// report are swallowed so the loop goes on.
        /// </summary>
        public static int Each<T>(IEnumerable<T> objects, Action<T> step, Action<Exception> report)
        {
            int skipped = 0;
            if (objects == null || step == null) return skipped;
            foreach (T candidate in objects)
            {
                try { step(candidate); }
                catch (Exception error)
                {
                    skipped++;
                    try { if (report != null) report(error); }
                    catch (Exception) { }
                }
            }
            return skipped;
        }

        // The caller commits only a complete value. A malformed item thus
        // projects to nothing instead of installing partial bytes.
        public static bool TryStage<T>(Func<T> build, out T staged, Action<Exception> report)
        {
            // A null result from build counts as failure, and an exception resets staged to
            // default before it is reported.
            staged = default(T);
            try
            {
                staged = build();
                return staged != null;
            }
            catch (Exception error)
            {
                staged = default(T);
                try { if (report != null) report(error); }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// The same source always maps to the same id, which TryRestore relies on. An empty source
        /// or one over 128 characters throws ArgumentException.
        /// </summary>
        public static string BundleId(string source)
        {
            if (string.IsNullOrEmpty(source) || source.Length > 128) throw new ArgumentException("Invalid drop source");
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("equipment:drop:" + source)), 0, 16).Replace("-", "").ToLowerInvariant();
        }

        // A concrete snapshot projects to exactly one bounded physical material stack.
        public static bool TryProject(ItemManifestRules manifest, ItemPersistenceRules.Snapshot original, string source, bool owner, int index, out ItemPersistenceRules.Fragment fragment)
        {
            fragment = null;
            if (!CanWrite(true, owner, index) || manifest == null || original == null || !manifest.Items.ContainsKey(original.Prefab)) return false;
            IReadOnlyList<EquipmentRecipeRules.Material> materials = manifest.Bundle(original.Prefab, original.Count);
            // For example, a single material of count 30 with a maximum of 20 is refused here.
            if (materials.Count != 1 || materials[0].Count > manifest.Maximum(materials[0].Prefab)) return false;
            // Single requires ItemPersistenceRules.Project to return exactly one fragment.
            fragment = ItemPersistenceRules.Project(manifest, original, BundleId(source)).Single();
            return true;
        }

        public static string CarrierId(byte[] seed)
        {
            // Hashes the seed bytes as they are, with no prefix, into the same 32-hex-character
            // form as BundleId.
            if (seed == null) throw new ArgumentException("Carrier seed required");
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(seed), 0, 16).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// For manifest items this is the exact opposite of the bundle test in TryProject: several
        /// materials, or one material over its maximum.
        /// </summary>
        public static bool NeedsCarrier(ItemManifestRules manifest, ItemPersistenceRules.Snapshot original)
        {
            if (manifest == null || original == null || !manifest.Items.ContainsKey(original.Prefab)) return false;
            IReadOnlyList<EquipmentRecipeRules.Material> materials = manifest.Bundle(original.Prefab, original.Count);
            return materials.Count != 1 || materials[0].Count > manifest.Maximum(materials[0].Prefab);
        }

        public static bool TryProjectCarrier(ItemManifestRules manifest, ItemPersistenceRules.Snapshot original, byte[] seed, out ItemPersistenceRules.Fragment carrier)
        {
            carrier = null;
            if (!NeedsCarrier(manifest, original) || seed == null) return false;
            try { carrier = ItemPersistenceRules.ProjectCarrier(manifest, original, CarrierId(seed)); }
            catch (Exception error) when (error is ArgumentException || error is IOException) { return false; }
            return true;
        }

        public static bool TryRestoreCarrier(ItemManifestRules manifest, string outerPrefab, ItemPersistenceRules.Fragment carrier, out ItemPersistenceRules.Snapshot original)
        {
            original = null;
            // The carrier's prefab must equal the outer prefab, and the restored snapshot must
            // still need a carrier.
            return manifest != null && carrier != null && outerPrefab == carrier.Prefab
                && ItemPersistenceRules.TryRestore(manifest, new[] { carrier }, out original) && NeedsCarrier(manifest, original);
        }

        public static bool TryRestoreStored(ItemManifestRules manifest, string outerPrefab, string source, ItemPersistenceRules.Fragment fragment, out ItemPersistenceRules.Snapshot original)
        {
            // Tries the source-bound restore first and the carrier restore second.
            return TryRestore(manifest, outerPrefab, source, fragment, out original) || TryRestoreCarrier(manifest, outerPrefab, fragment, out original);
        }

        public static bool TryRestore(ItemManifestRules manifest, string outerPrefab, string source, ItemPersistenceRules.Fragment fragment, out ItemPersistenceRules.Snapshot original)
        {
            original = null;
            string bundle;
            // The bundle id read from the envelope must equal BundleId(source), which ties the
            // fragment to this drop's stored source before any restore is attempted.
            return !string.IsNullOrEmpty(source) && source.Length <= 128 && fragment != null && outerPrefab == fragment.Prefab
                && ItemPersistenceRules.TryReadBundleId(manifest, fragment.Envelope, out bundle) && bundle == BundleId(source)
                && ItemPersistenceRules.TryRestore(manifest, new[] { fragment }, out original);
        }
    }
}
