/*
 * Builds one lazily created, read-only catalog of item definitions whose prefab names start with
 * "MW_", drawn from several rule sets, and provides helpers that register, order, filter and price
 * those definitions. Register sorts rows by prefab and rejects duplicates. It then uses
 * DependencyOrder so each row comes after the catalog rows it names as donor, station peer or stat
 * peer, and defines every placed row before creating any recipe. Requirement helpers merge a
 * recipe's materials into a donor item's requirement list, keeping the donor's per-level, extra
 * and recover settings. Weak-reference helpers track native lists so owned entries can later be
 * removed from them.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine;

namespace CyriBex.Equipment;

/// <summary>
/// Immutable description of one added item, except for the internally set properties, which catalog
/// code fills in after construction.
/// </summary>
public sealed class ItemDef
{
    public string Prefab { get; }
    public string Donor { get; }
    public string Family { get; }
    public string Title { get; }
    public bool NativeUpgrades { get; internal set; }
    public IReadOnlyList<string> PrimaryMaterials { get; internal set; }
    public string DonorMainMaterial { get; internal set; }
    public WardResistance Resistance { get; internal set; }
    public int ElementalMagic { get; internal set; }
    public string CasterSet { get; internal set; }
    public uint Tint { get; }
    public float Scale { get; }
    public IReadOnlyList<PeerRatio> Stats { get; }
    /// <summary>
    /// Two peer names plus their stat ratios; both names count as dependencies in Dependencies and
    /// DependencyOrder.
    /// </summary>
    internal (string, string, IReadOnlyList<PeerRatio>)? WeaponPeers { get; set; }
    public EquipmentRecipeRules.Recipe Recipe { get; }
    public string StationPeer { get; }
    public int StationLevelOffset { get; }
    /// <summary>
    /// Builds a new pair on each read, keyed by the prefab name.
    /// </summary>
    public KeyValuePair<string, EquipmentRecipeRules.Recipe> ManifestEntry => new KeyValuePair<string, EquipmentRecipeRules.Recipe>(Prefab, Recipe);
    public bool HasCraftRecipe { get; internal set; } = true;
    public float EitrRegen { get; internal set; } = 1f;

    public ItemDef(string prefab, string donor, string family, string title, uint tint, float scale,
        EquipmentRecipeRules.Recipe recipe, string stationPeer, int stationLevelOffset, params PeerRatio[] stats)
    {
        // Rejects the whole definition if any rule fails: prefab must start with "MW_" and be at
        // most 128 characters, scale must be finite and positive, the offset must be 0 or 1, and
        // no stat may be null or repeated.
        if (string.IsNullOrEmpty(prefab) || !prefab.StartsWith("MW_", StringComparison.Ordinal) || prefab.Length > 128
            || string.IsNullOrEmpty(donor) || string.IsNullOrEmpty(family) || string.IsNullOrEmpty(title)
            || !ItemCatalogRules.Finite(scale) || scale <= 0f || recipe == null || string.IsNullOrEmpty(stationPeer)
            || stationLevelOffset < 0 || stationLevelOffset > 1 || stats == null
            || stats.Any(s => s == null) || stats.Select(s => s.Stat).Distinct().Count() != stats.Length)
            throw new ArgumentException("Invalid item definition");
        Prefab = prefab; Donor = donor; Family = family; Title = title; Tint = tint; Scale = scale;
        Recipe = recipe; StationPeer = stationPeer; StationLevelOffset = stationLevelOffset;
        // Copies the params array, so later edits to the caller's array do not change Stats.
        Stats = Array.AsReadOnly((PeerRatio[])stats.Clone());
    }
}

public static class ItemCatalogRules
{
    /// <summary>
    /// Built on first read of Definitions; Register sorts rows itself, so the order of
    /// concatenation here does not decide registration order.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ItemDef>> Catalog = new(() => Array.AsReadOnly(WardShieldRules.Definitions
        .Concat(new[]
    {
        new ItemDef("MW_KnifeHearthflint", "KnifeFlint", "knife", "Hearthflint Dirk", 0xf0c8a7ffu, 1.05f,
            new(1, new[] { new EquipmentRecipeRules.Material("Flint", 4), new EquipmentRecipeRules.Material("Wood", 2), new EquipmentRecipeRules.Material("LeatherScraps", 2) }), "KnifeFlint", 1,
            new PeerRatio(ItemStat.slash, "KnifeFlint", 1.7f, null, null, false, false), new PeerRatio(ItemStat.pierce, "KnifeFlint", 1.7f, null, null, false, false),
            new PeerRatio(ItemStat.attackForce, "KnifeFlint", 1f, null, null, false, false), new PeerRatio(ItemStat.attackStamina, "KnifeFlint", 1.25f, null, null, false, false)) { NativeUpgrades = true }
    }).Concat(WeaponAdditionRules.Definitions).Concat(CreatureItemRules.Definitions).Concat(FocusRules.Definitions)
    .Concat(AugurRules.Definitions).Concat(FoodRules.Definitions).Concat(SpellRules.Definitions)
    .Concat(WandRules.Definitions).Concat(PackItemRules.Definitions).ToArray()));

    /// <summary>
    /// Keeps the donor's row order and flags, but takes amounts from the recipe. For example,
    /// recipe Flint 4 and Wood 2 with donor rows Wood and an upgrader Bronze 3 gives Wood 2, Bronze
    /// 3, then Flint 4 with Recover set. A donor non-upgrader row missing from the recipe gets
    /// amount 0. Duplicate recipe prefabs throw in ToDictionary.
    /// </summary>
    public static IReadOnlyList<CatalogRequirement> Requirements(EquipmentRecipeRules.Recipe recipe, IEnumerable<CatalogRequirement> donor)
    {
        var amounts = recipe.Materials.ToDictionary(m => m.Prefab, m => m.Count, StringComparer.Ordinal);
        var result = new List<CatalogRequirement>();
        foreach (var requirement in donor)
        {
            amounts.TryGetValue(requirement.Prefab, out var amount);
            result.Add(new CatalogRequirement
            {
                Prefab = requirement.Prefab, Amount = requirement.Upgrader ? requirement.Amount : amount, PerLevel = requirement.PerLevel,
                Extra = requirement.Extra, Upgrader = requirement.Upgrader, Recover = requirement.Recover
            });
            // Removing the entry stops the loop below from appending the material a second time.
            amounts.Remove(requirement.Prefab);
        }
        foreach (var pair in amounts) result.Add(new CatalogRequirement { Prefab = pair.Key, Amount = pair.Value, Recover = true });
        return result;
    }

    /// <summary>
    /// Pairs the i-th primary material with the i-th donor row, where the donor's main material
    /// comes first and other non-upgrader rows follow in donor order. Each primary material
    /// inherits that row's PerLevel, Extra and Recover.
    /// </summary>
    public static IReadOnlyList<CatalogRequirement> WeaponRequirements(EquipmentRecipeRules.Recipe recipe, IEnumerable<CatalogRequirement> donor,
        IReadOnlyList<string> primaryMaterials, string donorMainMaterial = null)
    {
        var all = donor.ToArray();
        // Throws unless exactly one donor row matches. With no explicit main material,
        // primaryMaterials must be non-empty.
        var main = all.Single(r => r.Prefab == (donorMainMaterial ?? primaryMaterials[0]));
        var others = all.Where(r => !ReferenceEquals(r, main) && !r.Upgrader).ToArray();
        var ordered = new[] { main }.Concat(others).ToArray();
        var result = new List<CatalogRequirement>();
        for (int i = 0; i < primaryMaterials.Count; i++)
        {
            var prefab = primaryMaterials[i];
            var material = recipe.Materials.SingleOrDefault(m => m.Prefab == prefab);
            // Extra primary materials past the donor rows get PerLevel 0, Extra 0 and Recover
            // true.
            var peer = ordered.ElementAtOrDefault(i);
            result.Add(new CatalogRequirement
            {
                Prefab = prefab, Amount = material?.Count ?? 0, PerLevel = peer != null ? peer.PerLevel : 0,
                Extra = peer != null ? peer.Extra : 0, Recover = peer != null ? peer.Recover : true
            });
        }
        // Upgrader rows are appended unchanged after all primary materials.
        foreach (var upgrader in all.Where(r => r.Upgrader))
            result.Add(new CatalogRequirement
            {
                Prefab = upgrader.Prefab, Amount = upgrader.Amount, PerLevel = upgrader.PerLevel, Extra = upgrader.Extra,
                Upgrader = true, Recover = upgrader.Recover
            });
        return result;
    }

    /// <summary>
    /// Uses the weapon pairing when primary materials are set. It then replaces any upgrader rows
    /// taken from the donor with the station's upgrader rows.
    /// </summary>
    public static IReadOnlyList<CatalogRequirement> NativeRequirements(ItemDef row, IEnumerable<CatalogRequirement> donor, IEnumerable<CatalogRequirement> station) =>
        (row.PrimaryMaterials == null ? Requirements(row.Recipe, donor) : WeaponRequirements(row.Recipe, donor, row.PrimaryMaterials, row.DonorMainMaterial))
            .Where(r => !r.Upgrader).Concat(station.Where(r => r.Upgrader)).ToArray();

    public static bool ShouldWarnStackTable(int itemCount, bool maximaReady, int definitionCount) =>
        itemCount > 0 && !maximaReady && definitionCount > 0;

    public static bool CanWarnDonors(bool scenePresent, bool networkPresent, bool stopped) =>
        scenePresent && networkPresent && !stopped;

    public static bool CanRefresh(int itemCount, bool maximaReady) => itemCount > 0 && maximaReady;

    /// <summary>
    /// A wand is hidden only by wandsOff. Spellbooks and scrolls need both switches off. Every
    /// other family is always offered.
    /// </summary>
    public static bool FamilyOffered(string family, bool wandsOff, bool spellbookOff)
    {
        if (family == "wand") return !wandsOff;
        return family != "spellbook" && family != "scroll" || !wandsOff && !spellbookOff;
    }

    public static bool Offered(ItemDef row, bool wandsOff, bool spellbookOff, bool supportOff)
    {
        if (!FamilyOffered(row.Family, wandsOff, spellbookOff)) return false;
        // With support spells turned off, a scroll is offered only when its spell is not a support
        // spell.
        if (supportOff && row.Family == "scroll") return !SpellRules.IsSupport(SpellRules.Scroll(row.Prefab)?.Id);
        return true;
    }

    /// <summary>
    /// True only for an unresolved donor that is itself one of the added definitions.
    /// </summary>
    public static bool AwaitsDonor(string donor, IEnumerable<string> definitions, bool resolved) =>
        !resolved && donor != null && donor.StartsWith("MW_", StringComparison.Ordinal) && definitions.Contains(donor);

    public static IReadOnlyList<ItemDef> Definitions => Catalog.Value;

    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    /// <summary>
    /// Rows that DependencyOrder cannot place are passed to blocked and get neither a definition
    /// nor a recipe. Definitions are all made first, so every recipe runs after all placed prefabs
    /// exist. A null enabled treats every row as enabled.
    /// </summary>
    public static void Register(IEnumerable<ItemDef> rows, Action<ItemDef> define, Func<ItemDef, bool> enabled, Action<ItemDef, bool> recipe, Action<ItemDef> blocked = null)
    {
        var ordered = rows.OrderBy(r => r.Prefab, StringComparer.Ordinal).ToArray();
        if (ordered.Select(r => r.Prefab).Distinct(StringComparer.Ordinal).Count() != ordered.Length) throw new ArgumentException("Duplicate catalog identity");
        var order = DependencyOrder(ordered, blocked);
        foreach (var row in order) define(row);
        foreach (var row in order) recipe(row, enabled == null || enabled(row));
    }
    /// <summary>
    /// Name must not be null. "MW_" names go to the registered lookup and all others to the vanilla
    /// one.
    /// </summary>
    public static T Resolve<T>(string name, Func<string, T> registered, Func<string, T> vanilla) where T : class =>
        name.StartsWith("MW_", StringComparison.Ordinal) ? registered(name) : vanilla(name);

    /// <summary>
    /// Reads all values into an array before the first write, so no write can change a value still
    /// to be read.
    /// </summary>
    public static void ApplyStats(ItemDef row, Func<string, ItemStat, float> read, Action<ItemStat, float> write,
        Func<string, int> enabledWeaponQuality = null)
    {
        foreach (var pair in WeaponAdditionRules.SelectStats(row, read, enabledWeaponQuality).Select(stat => new KeyValuePair<ItemStat, float>(stat.Stat, stat.Read(read))).ToArray())
            write(pair.Key, pair.Value);
    }
    /// <summary>
    /// slashPerLevel maps to m_slash. Stats at or after damage in the enum lose "Damage" and
    /// "PerLevel" from their names. Earlier stats keep their names.
    /// </summary>
    public static string NativeField(ItemStat stat) =>
        "m_" + (stat == ItemStat.slashPerLevel ? "slash" : (int)stat >= (int)ItemStat.damage ? stat.ToString().Replace("Damage", "").Replace("PerLevel", "") : stat.ToString());

    /// <summary>
    /// Upgrader resources are refused with an exception. A material with no peer amount costs 0.
    /// </summary>
    public static int UpgradeAmount(string material, IReadOnlyDictionary<string, int> peerAmounts,
        bool upgraderResource = false) => upgraderResource ? throw new ArgumentException("Unsupported upgrader resource: " + material) : peerAmounts.TryGetValue(material, out var amount) ? amount : 0;
    /// <summary>
    /// Lists every name the row depends on, without nulls or repeats.
    /// </summary>
    private static IEnumerable<string> Dependencies(ItemDef row) => new[] {
        row.Donor, row.StationPeer, row.WeaponPeers?.Item1, row.WeaponPeers?.Item2 }.Concat(row.Stats.SelectMany(stat => new[] { stat.Peer, stat.UpperPeer }))
        .Where(name => name != null).Distinct();

    /// <summary>
    /// Expects a row that DependencyOrder left blocked. First() throws if no catalog dependency is
    /// left unplaced.
    /// </summary>
    public static string BlockedReason(ItemDef row, IEnumerable<ItemDef> rows)
    {
        var byName = rows.ToDictionary(r => r.Prefab, StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // A cycle is reported before naming any single blocker.
        if (Dependencies(row).Any(Visit)) return "Cyclic catalog peers";
        // Names that DependencyOrder can place are ready. The reason names the alphabetically
        // first dependency that is a catalog row but not ready.
        var ready = new HashSet<string>(DependencyOrder(byName.Values).Select(r => r.Prefab), StringComparer.Ordinal);
        return "Blocked by " + Dependencies(row).Where(name => byName.ContainsKey(name) && !ready.Contains(name))
            .OrderBy(name => name, StringComparer.Ordinal).First();
        // Depth-first walk that is true once it reaches the row itself. The visited set stops it
        // from walking a name twice, and names outside the catalog end the walk.
        bool Visit(string name) => name == row.Prefab || visited.Add(name) && byName.TryGetValue(name, out var definition) && Dependencies(definition).Any(Visit);
    }

    /// <summary>
    /// On each pass, takes the alphabetically first pending row that names no other pending row.
    /// For example, with A whose donor is B and B whose donor is a vanilla item, B goes first and
    /// then A. A row that names itself, or rows in a cycle, are never picked and are reported
    /// through blocked.
    /// </summary>
    public static IReadOnlyList<ItemDef> DependencyOrder(IEnumerable<ItemDef> rows,
        Action<ItemDef> blocked = null)
    {
        var pending = rows.OrderBy(r => r.Prefab, StringComparer.Ordinal).ToList();
        var ordered = new List<ItemDef>();
        while (pending.Count > 0)
        {
            var next = pending.FirstOrDefault(row => !pending.Any(other =>
                row.Donor == other.Prefab || row.StationPeer == other.Prefab
                || row.WeaponPeers?.Item1 == other.Prefab || row.WeaponPeers?.Item2 == other.Prefab
                || row.Stats.Any(stat => stat.Peer == other.Prefab || stat.UpperPeer == other.Prefab)));
            if (next == null) break;
            pending.Remove(next);
            ordered.Add(next);
        }
        foreach (var row in pending) blocked?.Invoke(row);
        return ordered;
    }
    /// <summary>Uses weak references so native inventory lists can still be collected.</summary>
    public static void TrackList<T>(List<WeakReference<List<T>>> lists, List<T> list)
    {
        // Drops references to lists that have already been collected, then adds the list only if
        // the same instance is not already tracked.
        lists.RemoveAll(reference => !reference.TryGetTarget(out _));
        if (!lists.Any(reference => reference.TryGetTarget(out var alive) && ReferenceEquals(alive, list))) lists.Add(new WeakReference<List<T>>(list));
    }
    public static void RemoveOwned<T>(IEnumerable<WeakReference<List<T>>> lists, IEnumerable<T> owned)
    {
        // Lists that have already been collected are skipped.
        foreach (var reference in lists) if (reference.TryGetTarget(out var list)) RuntimePrefabRules.RemoveOwned(new[] { list }, owned);
    }

    /// <summary>Keeps recipe station requirements at least level one.</summary>
    public static int StationLevel(int peerLevel, int offset) => checked(Math.Max(1, peerLevel) + offset);

}
