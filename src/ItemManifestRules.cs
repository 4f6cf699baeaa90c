/*
 * Builds immutable equipment recipe tables that map item prefabs to an output count and materials,
 * with a stack limit per material. Each table is written into a deterministic binary definition,
 * and the Base64 SHA-256 hash of those bytes is its fingerprint. The public constructor and
 * WithItems build the current table and attach a freshly built v1 table as a predecessor, so
 * Resolve can return either one by version and fingerprint. FromDefinition parses a definition
 * back, checking version, revision, strict ordinal key order and consistent stack limits, and
 * hashes the same bytes again. Bundle scales a row's materials to a requested item count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CyriBex.Equipment;
/// The one composite Equipment table. Earlier table versions are parsed only as immutable
/// predecessors for replay of already-committed saves and logs; new publication always
/// describes and advertises the current version.
public sealed class ItemManifestRules
{
    /// <summary>
    /// Written into every new definition, and the default upper bound for AcceptsVersion and
    /// FromDefinition.
    /// </summary>
    public const int TableVersion = 3;
    /// <summary>
    /// Enforced when building, where the constructor rejects larger tables, and when parsing, where
    /// FromDefinition stops before a row past this count.
    /// </summary>
    public const int MaxEntries = 256;

    /// <summary>
    /// Serialized bytes that Fingerprint hashes; the Definition getter hands out a clone, so
    /// callers cannot change them.
    /// </summary>
    private readonly byte[] _definition;
    private readonly string _donorRevision;
    /// <summary>
    /// Predecessor tables that Resolve searches in order; empty for parsed tables and for Row
    /// results.
    /// </summary>
    private readonly IReadOnlyList<ItemManifestRules> _previous;
    /// <summary>
    /// Stack limit per material prefab, kept only for materials some row uses and written after
    /// each material in the definition.
    /// </summary>
    private readonly Dictionary<string, int> _maxima;

    /// <summary>
    /// With the default bound of 3, versions 1, 2 and 3 pass; 0 and 4 fail.
    /// </summary>
    public static bool AcceptsVersion(int version, int currentVersion = TableVersion) =>
        version >= 1 && version <= currentVersion;
    public int Version { get; }
    public string Fingerprint { get; }
    public byte[] Definition => (byte[])_definition.Clone();
    public IReadOnlyDictionary<string, EquipmentRecipeRules.Recipe> Items { get; }

    /// <summary>
    /// Predecessors are the caller's tables followed by a newly built v1 table, so v1 is always
    /// last; a null array counts as empty.
    /// </summary>
    public ItemManifestRules(
        EquipmentRecipeRules.Recipe arrowFire,
        string donorRevision,
        IReadOnlyDictionary<string, int> vanillaMaxima,
        params ItemManifestRules[] previous)
        : this(TableVersion, CurrentItems(arrowFire), donorRevision, vanillaMaxima,
            (previous ?? Array.Empty<ItemManifestRules>()).Concat(new[] { BuildV1(arrowFire,
                donorRevision, vanillaMaxima) }).ToArray()) { }
    /// Adds each optional item on top of the table accepted so far. An item that fails validation
    /// is reported and skipped without rejecting the parent table.
    public static ItemManifestRules WithItems(
        EquipmentRecipeRules.Recipe arrowFire,
        string revision,
        IReadOnlyDictionary<string, int> maxima,
        IEnumerable<KeyValuePair<string, EquipmentRecipeRules.Recipe>> additions,
        Action<string, Exception> rejected = null)
    {
        var current = CurrentItems(arrowFire);
        var v1 = BuildV1(arrowFire, revision, maxima);
        // Baseline built outside the try, so a failing base table throws, while failing additions
        // leave this result in place.
        var accepted = new ItemManifestRules(TableVersion, current, revision, maxima, v1);
        foreach (var addition in additions) try
        {
            // Works on a copy so a rejected addition leaves the accepted set untouched.
            var candidate = new Dictionary<string, EquipmentRecipeRules.Recipe>(current, StringComparer.Ordinal);
            // Add throws on a duplicate or null key, both ArgumentExceptions, so these are
            // reported through rejected like other validation failures.
            candidate.Add(addition.Key, addition.Value);
            var next = new ItemManifestRules(TableVersion, candidate, revision, maxima, v1);
            // Updated only after the full table validated; e.g. A accepted, B with an over-long
            // key rejected, then C gives base plus A and C.
            current = candidate;
            accepted = next;
        }
        catch (ArgumentException ex) { rejected?.Invoke(addition.Key, ex); }
        return accepted;
    }
    private static Dictionary<string, EquipmentRecipeRules.Recipe> CurrentItems(
        EquipmentRecipeRules.Recipe arrowFire)
    {
        if (arrowFire == null) throw new ArgumentException("Qualified ArrowFire recipe required");
        var items = new Dictionary<string, EquipmentRecipeRules.Recipe>(StringComparer.Ordinal);
        // Add throws on a repeated key, so an overlap between gem, rune, trinket and arrow prefabs
        // makes the whole build fail.
        foreach (var gem in SocketRules.Gems) items.Add(gem.Prefab, new EquipmentRecipeRules.Recipe(1,
            new EquipmentRecipeRules.Material("Crystal", 1)));
        items.Add("MW_RuneDust", new EquipmentRecipeRules.Recipe(
            1, new EquipmentRecipeRules.Material("Coal", 1)));
        foreach (RuneType type in Enum.GetValues(typeof(RuneType)))
        {
            var r = RuneRules.GetRecipe(type);
            // Four tiers per rune type, each with the same two-material recipe.
            for (var tier = 1; tier <= 4; tier++) items.Add(
                RuneRules.PrefabOf(type, tier),
                new EquipmentRecipeRules.Recipe(
                    RuneRules.GetCarveOutputCount(1),
                    new EquipmentRecipeRules.Material(r.PrimaryRes, r.PrimaryAmount),
                    new EquipmentRecipeRules.Material(r.SecondaryRes, r.SecondaryAmount)));
        }
        foreach (var kv in EquipmentRecipeRules.Trinkets) items.Add(kv.Key, kv.Value);
        items.Add("MW_ArrowEmber", EquipmentRecipeRules.Ember(arrowFire));
        foreach (var kv in EquipmentRecipeRules.Arrows) items.Add(kv.Key, kv.Value);
        return items;
    }

    /// Builds the predecessor table whose v1 curated starter rows remain fingerprint-addressable.
    public static ItemManifestRules BuildV1(
        EquipmentRecipeRules.Recipe arrowFire, string revision,
        IReadOnlyDictionary<string, int> maxima) =>
        new(1, ItemManifestV1Rules.Items(arrowFire), revision, maxima);
    private ItemManifestRules(int version, Dictionary<string, EquipmentRecipeRules.Recipe> items,
        string donorRevision, IReadOnlyDictionary<string, int> vanillaMaxima,
        params ItemManifestRules[] previous)
    {
        // The revision must be 1 to 128 characters, the same range FromDefinition checks.
        if (string.IsNullOrEmpty(donorRevision) || donorRevision.Length > 128
            || vanillaMaxima == null || items.Count > MaxEntries)
            throw new ArgumentException("Qualified donor and bounded material table required");
        Version = version;
        _donorRevision = donorRevision;
        // Copies the caller's array so later changes to it cannot alter what Resolve searches.
        _previous = Array.AsReadOnly((previous ?? Array.Empty<ItemManifestRules>()).Clone()
            as ItemManifestRules[]);
        // Keys must be 1 to 128 characters and start with "MW_" by ordinal comparison, which
        // FromDefinition enforces too.
        if (items.Any(p => string.IsNullOrEmpty(p.Key) || p.Key.Length > 128
            || !p.Key.StartsWith("MW_", StringComparison.Ordinal) || p.Value == null))
            throw new ArgumentException("Invalid manifest item");
        Items = new ReadOnlyDictionary<string, EquipmentRecipeRules.Recipe>(items);
        _maxima = new Dictionary<string, int>(StringComparer.Ordinal);
        // Each material of each row needs a limit of 1 to 65535 in vanillaMaxima; extra entries
        // are ignored, and a material shared by rows gets the same value again.
        foreach (var m in items.Values.SelectMany(r => r.Materials))
        {
            if (!vanillaMaxima.TryGetValue(m.Prefab, out var v) || v < 1 || v > ushort.MaxValue)
                throw new ArgumentException("Missing or invalid vanilla stack limit: " + m.Prefab);
            _maxima[m.Prefab] = v;
        }
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8))
        {
            // BinaryWriter writes strings as UTF-8 with a length prefix, which
            // BinaryReader.ReadString reads back in FromDefinition.
            w.Write(Version); w.Write(donorRevision);
            // Order by ordinal identity so the byte layout is deterministic for this table version.
            // Version is part of that layout.
            foreach (var kv in items.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // Row layout is key, output, material count, then prefab, count and stack limit
                // per material; FromDefinition reads fields in exactly this order.
                w.Write(kv.Key); w.Write(kv.Value.Output); w.Write(kv.Value.Materials.Count);
                foreach (var m in kv.Value.Materials)
                { w.Write(m.Prefab); w.Write(m.Count); w.Write(_maxima[m.Prefab]); }
            }
            // Flush before ToArray so no bytes are left buffered in the writer.
            w.Flush(); _definition = ms.ToArray();
            // Same 64 KiB cap that FromDefinition checks before parsing.
            if (_definition.Length > 64 * 1024) throw new ArgumentException("Material table definition too large");
            // Any change to version, revision, a row or a stack limit changes these bytes and so
            // the fingerprint.
            using var sha = SHA256.Create(); Fingerprint = Convert.ToBase64String(sha.ComputeHash(_definition));
        }
    }
    /// <summary>
    /// Parse-side constructor: takes rows and limits already checked by FromDefinition and keeps
    /// the original bytes, so the fingerprint matches the writer's.
    /// </summary>
    private ItemManifestRules(Dictionary<string, EquipmentRecipeRules.Recipe> items,
        Dictionary<string, int> maxima, byte[] definition, string revision)
    {
        // The version is the first field written, so it sits at offset 0.
        Version = BitConverter.ToInt32(definition, 0); _donorRevision = revision;
        Items = new ReadOnlyDictionary<string, EquipmentRecipeRules.Recipe>(items);
        _maxima = maxima; _definition = (byte[])definition.Clone(); _previous = Array.Empty<ItemManifestRules>();
        using var sha = SHA256.Create(); Fingerprint = Convert.ToBase64String(sha.ComputeHash(_definition));
    }
    /// <summary>
    /// The version bound is the larger of this table's version and TableVersion.
    /// </summary>
    internal ItemManifestRules Resolve(int version, string fingerprint)
    {
        if (!AcceptsVersion(version, Math.Max(Version, TableVersion)))
            throw new InvalidDataException("Unknown Equipment table version");
        // Both version and fingerprint must match; e.g. Resolve(1, currentFingerprint) on a
        // version 3 table skips itself and throws unless a predecessor matches.
        if (version == Version && fingerprint == Fingerprint) return this;
        foreach (var manifest in _previous)
            if (manifest != null && manifest.Version == version && manifest.Fingerprint == fingerprint)
                return manifest;
        throw new InvalidDataException("Unknown Equipment material table");
    }
    public static ItemManifestRules FromDefinition(byte[] definition,
        int currentVersion = TableVersion)
    {
        // Length is checked before any reading.
        if (definition == null || definition.Length > 64 * 1024) throw new InvalidDataException("Invalid table definition length");
        var items = new Dictionary<string, EquipmentRecipeRules.Recipe>(StringComparer.Ordinal);
        var maxima = new Dictionary<string, int>(StringComparer.Ordinal); string rev;
        // Strict UTF-8 decoding throws on invalid byte sequences instead of substituting
        // characters; a truncated definition ends in EndOfStreamException.
        using (var ms = new MemoryStream(definition, false)) using (var r = new BinaryReader(
            ms, new UTF8Encoding(false, true)))
        {
            if (!AcceptsVersion(r.ReadInt32(), currentVersion))
                throw new InvalidDataException("Unknown Equipment table version");
            rev = r.ReadString(); if (rev.Length == 0 || rev.Length > 128)
                throw new InvalidDataException("Invalid table revision");
            string previous = null;
            // Rows continue until every byte is consumed.
            while (ms.Position < ms.Length)
            {
                // Checked before reading, so a row past MaxEntries is rejected.
                if (items.Count == MaxEntries) throw new InvalidDataException("Excessive table entries");
                var prefab = r.ReadString();
                // Strictly increasing ordinal keys exclude duplicates and force the writer's
                // canonical order; an empty key fails the prefix test.
                if (prefab.Length > 128 || !prefab.StartsWith("MW_", StringComparison.Ordinal)
                    || (previous != null && StringComparer.Ordinal.Compare(previous, prefab) >= 0))
                    throw new InvalidDataException("Invalid table identity order");
                previous = prefab;
                var output = r.ReadInt32(); var mats = r.ReadInt32();
                if (mats < 1 || mats > 16) throw new InvalidDataException("Invalid table recipe");
                var m = new EquipmentRecipeRules.Material[mats];
                for (var i = 0; i < mats; i++)
                {
                    var prefabName = r.ReadString(); var count = r.ReadInt32(); var max = r.ReadInt32();
                    // A material must carry the same limit wherever it appears; e.g. Stone with 50
                    // in one row and 100 in another is rejected.
                    if (max < 1 || max > ushort.MaxValue || maxima.TryGetValue(prefabName, out var sameMaterial) && sameMaterial != max)
                        throw new InvalidDataException("Invalid table stack limit");
                    m[i] = new EquipmentRecipeRules.Material(prefabName, count);
                    maxima[prefabName] = max;
                }
                items.Add(prefab, new EquipmentRecipeRules.Recipe(output, m));
            }
        }
        // At least one row is required.
        if (items.Count == 0) throw new InvalidDataException("Empty material table");
        return new ItemManifestRules(items, maxima, definition, rev);
    }
    /// <summary>
    /// Single-row table with the same version and revision; only that row's material limits are
    /// kept, it has no predecessors and its fingerprint differs. An unknown prefab throws
    /// KeyNotFoundException.
    /// </summary>
    public ItemManifestRules Row(string prefab) => new(Version, new Dictionary<string,
        EquipmentRecipeRules.Recipe>(StringComparer.Ordinal) { [prefab] = Items[prefab] }, _donorRevision,
        _maxima);
    /// <summary>
    /// Throws KeyNotFoundException for a material used by no row.
    /// </summary>
    public int Maximum(string material) => _maxima[material];
    public IReadOnlyList<EquipmentRecipeRules.Material> Bundle(string prefab, int count)
    {
        // A null prefab is replaced with an empty string so it fails as an unknown item rather
        // than as a null key.
        if (count < 1 || !Items.TryGetValue(prefab ?? "", out var row)) throw new ArgumentException("Unknown Equipment item or invalid count");
        // Rounds up per output batch: for a row with output 20 and Wood 8, count 30 gives (240 +
        // 19) / 20 = 12 Wood. Long math avoids overflow, and checked throws if the result exceeds
        // int.
        return Array.AsReadOnly(row.Materials.Select(m => new EquipmentRecipeRules.Material(m.Prefab,
            checked((int)(((long)m.Count * count + row.Output - 1) / row.Output)))).ToArray());
    }
}

/// <summary>Small immutable table used by v1 so new catalogue rows cannot rewrite old rows.</summary>
internal static class ItemManifestV1Rules
{
    /// <summary>
    /// Builds a fresh dictionary on each call; only arrowFire varies, so the v1 fingerprint depends
    /// on it plus revision and maxima.
    /// </summary>
    internal static Dictionary<string, EquipmentRecipeRules.Recipe> Items(
        EquipmentRecipeRules.Recipe arrowFire)
    {
        if (arrowFire == null) throw new ArgumentException("Qualified ArrowFire recipe required");
        var items = new Dictionary<string, EquipmentRecipeRules.Recipe>(StringComparer.Ordinal)
        {
            ["MW_RingHearth"] = R("Bronze", 2, "Resin", 5, "Raspberry", 5),
            ["MW_RingEmber"] = R("Bronze", 2, "SurtlingCore", 1, "Coal", 5),
            ["MW_SeafarerBand"] = R("Bronze", 2, "Chitin", 3, "SerpentScale", 2),
            ["MW_WolfsbaneRing"] = R("Silver", 2, "WolfFang", 3, "Crystal", 1),
            ["MW_MinerCharm"] = R("Iron", 2, "Copper", 4, "Stone", 10),
            ["MW_ForagerCharm"] = R("FineWood", 4, "Blueberries", 10, "Thistle", 5),
            ["MW_TravelerKnot"] = R("LeatherScraps", 6, "DeerHide", 2, "Feathers", 4),
            ["MW_WardstonePendant"] = R("Iron", 3, "TrophyDraugr", 1, "Bronze", 1)
        };
        // Twelve gem rows, each making one from one Crystal.
        foreach (var gem in new[] { "Garnet", "Amber", "Citrine", "Peridot", "Jade",
            "Aquamarine", "Sapphire", "Amethyst", "Onyx", "Moonstone", "RoseQuartz", "Opal" })
            items.Add("MW_Gem_" + gem, new EquipmentRecipeRules.Recipe(1, new EquipmentRecipeRules.Material("Crystal", 1)));
        items.Add("MW_RuneDust", new EquipmentRecipeRules.Recipe(1, new EquipmentRecipeRules.Material("Coal", 1)));
        // Three rune kinds for four tiers gives twelve rows, each with output 3.
        foreach (var tier in new[] { "I", "II", "III", "IV" })
        {
            items.Add("MW_Rune_Swiftness_" + tier, R2(3, "Stone", 6, "Resin", 2));
            items.Add("MW_Rune_Warding_" + tier, R2(3, "Stone", 8, "Coal", 4));
            items.Add("MW_Rune_Mending_" + tier, R2(3, "Stone", 6, "Honey", 2));
        }
        // arrowFire is stored as given here, while the current table stores Ember(arrowFire).
        items.Add("MW_ArrowEmber", arrowFire);
        // Three arrow rows, each making 20 from Wood 8, Feathers 2 and one paired material.
        foreach (var pair in new[] { new[] { "Thunder", "Obsidian" }, new[] { "Bramble", "Thistle" },
            new[] { "Whistling", "BoneFragments" } })
            items.Add("MW_Arrow" + pair[0], new EquipmentRecipeRules.Recipe(20,
                new EquipmentRecipeRules.Material("Wood", 8), new EquipmentRecipeRules.Material("Feathers", 2),
                new EquipmentRecipeRules.Material(pair[1], 1)));
        return items;
    }
    /// <summary>
    /// Recipe with output 1 and three materials.
    /// </summary>
    private static EquipmentRecipeRules.Recipe R(string a, int ac, string b, int bc, string c, int cc) =>
        new(1, new EquipmentRecipeRules.Material(a, ac), new EquipmentRecipeRules.Material(b, bc),
            new EquipmentRecipeRules.Material(c, cc));
    /// <summary>
    /// Recipe with the given output and two materials.
    /// </summary>
    private static EquipmentRecipeRules.Recipe R2(int output, string a, int ac, string b, int bc) =>
        new(output, new EquipmentRecipeRules.Material(a, ac), new EquipmentRecipeRules.Material(b, bc));
}
