namespace CyriBex.Equipment
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>Testable wand catalog, charging, and speed policy.</summary>
    public static class WandRules
    {
        /// <summary>The addressable Kindling prefab name.</summary>
        public const string Prefab = "MW_WandKindling";
        /// <summary>
        /// This is also the lower bound of ValidRootFactor. The 1.621 upper bound covers Cinder's
        /// 0.9 times the 1.8 full-charge multiplier, which is 1.62.
        /// </summary>
        public const float DamageRatio = 0.6f;
        public const float EitrRatio = 0.65f;
        public const float CastTimeRatio = 0.7f;
        /// <summary>
        /// This same instance is the first entry of Definitions.
        /// </summary>
        public static readonly ItemDef Definition = Define("Kindling", "StaffFireball", 0xef4a27ffU, "SwordBronze", 0,
            M("FineWood", 6), M("Bronze", 4), M("SurtlingCore", 2), M("Resin", 4));
        /// <summary>Sixth-tier summoning catalog.</summary>
        public static readonly ItemDef[] Definitions = new[]{Definition,
            Define("Rootwhisper", "StaffGreenRoots", 0x255f16ffU, "SwordIron", 0,
                M("ElderBark", 8), M("Iron", 4), M("Guck", 6), M("Root", 2)),
            Define("Rimeshard", "StaffIceShards", 0x42a4f4ffU, "SwordSilver", 0,
                M("FineWood", 8), M("Silver", 6), M("FreezeGland", 4), M("Crystal", 3)),
            Define("Stormreed", "StaffLightning", 0xd1ef18ffU, "SwordBlackmetal", 1,
                M("FineWood", 8), M("BlackMetal", 6), M("LinenThread", 4), M("Needle", 6)),
            Define("Cinder", "StaffRedTroll", 0xaa0a32ffU, "StaffRedTroll", 0,
                M("CharredBone", 6), M("TrophyFrostTroll", 1), M("FlametalNew", 2), M("GemstoneRed", 1))};

        /// <summary>Constructs one recipe material.</summary>
        static EquipmentRecipeRules.Material M(string name, int count) { return new EquipmentRecipeRules.Material(name, count); }

        /// <summary>Builds one summoning wand under the fixed material economy.</summary>
        static ItemDef Define(string name, string donor, uint tint, string station, int offset,
            params EquipmentRecipeRules.Material[] materials)
        {
            // Cinder's donor stays StaffRedTroll, but its spell stats are scaled from
            // StaffFireball.
            var peer = name == "Cinder" ? "StaffFireball" : donor;
            // Cinder keeps 0.9 of its peer's spell damage and about 0.97 of its Eitr. Stormreed
            // keeps about 0.46 of the Eitr. The others use 0.6 and 0.65.
            float spell = name == "Cinder" ? 0.9f : DamageRatio, cost = name == "Cinder" ? 0.9714286f :
                name == "Stormreed" ? 0.45714286f : EitrRatio;
            // Stormreed's Eitr ratio is measured against StaffFireball, not its own donor.
            var target = name == "Stormreed" ? "StaffFireball" : peer;
            // Stat indices 14 to 23 and 28 to 37 are cast straight to ItemStat. Reordering that
            // enum changes which stats scale.
            return new ItemDef("MW_Wand" + name, donor, "wand", name, tint, DamageRatio,
                new EquipmentRecipeRules.Recipe(1, materials), station, offset, Enumerable.Range(14, 10)
                    .Select(i => new PeerRatio((ItemStat)i, peer, spell)).Concat(Enumerable.Range(28, 10).Select(i =>
                    new PeerRatio((ItemStat)i, peer, spell)))
                    .Concat(new[]{new PeerRatio(ItemStat.attackEitr, target, cost)}).ToArray());
        }
        /// <summary>Distinguishes a summoning wand from the nine-times weapon.</summary>
        public static bool IsWand(ItemDrop.ItemData.SharedData shared, ItemDrop.ItemData.SharedData configured)
        { return shared != null && configured != null && object.ReferenceEquals(shared, configured); }

        /// <summary>The shared peer spell damage ratio, with Ash Burst inverted on Cinder.</summary>
        public static float SpellDamageRatio(string id, bool cinder)
        { return id == "AshBurst" ? (cinder ? 1.35f : 0.90f) : cinder ? 0.90f : DamageRatio; }
        /// <summary>Whether one prefab name is the Cinder wand.</summary>
        public static bool IsCinder(string wandPrefab) { return wandPrefab == "MW_WandCinder"; }
        /// <summary>Fixes Ash Burst's area at six on every wand; native zero stays zero.</summary>
        public static float SpellRadius(string id, float native) { return id == "AshBurst" && native > 0f ? 6f : native; }
        /// <summary>Identifies one named wand projectile prefab despite its cache serial.</summary>
        public static bool IsSpellProjectile(string released, string prefab)
        {
            // "Name(Clone)" matches "Name", but "NameX" does not. A null or empty prefab never
            // matches.
            return !string.IsNullOrEmpty(prefab) && released != null && released.StartsWith(prefab, StringComparison.Ordinal)
                && (released.Length == prefab.Length || released[prefab.Length] == '(');
        }
        /// <summary>Executes one boundary effect, reporting exceptions without stopping the set.</summary>
        public static void Each<T>(IEnumerable<T> items, Action<T> action, Action<Exception> report)
        { foreach (var item in items) try { action(item); } catch (Exception error) { report(error); } }
        /// <summary>Applies the native upgrade gating to one owner-to-view cast selection.</summary>
        public static string CastSelection(string learned, string selected)
        { return SpellRules.CanSelect(learned, selected) ? selected : null; }
        /// <summary>The selected spell's wand retention, or the native charge for unknown input.</summary>
        public static float SpellEitr(string id, float native)
        { return string.IsNullOrEmpty(id) ? native : SpellRules.Eitr(SpellRules.Find(id)); }
        /// <summary>Clamps progress to its finite zero-to-one full-cast range.</summary>
        public static float Charge(float seconds)
        { return ItemCatalogRules.Finite(seconds) ? Math.Max(0f, Math.Min(1f, seconds)) : 0f; }
        /// <summary>Advances or holds a single-overwritten draw progress.</summary>
        public static float AdvanceDraw(float seconds, float dt, bool held, bool cancelled)
        {
            // A cancelled release must not bank the hold into another root cast.
            if (cancelled) return 0f;
            // Valid progress advances only while its native cast is held.
            return held && ItemCatalogRules.Finite(dt) && dt > 0f ? Charge(seconds + dt) : Charge(seconds);
        }
        /// <summary>Scales native damage by one to one-point-eight.</summary>
        public static float DamageMultiplier(float charge) { return 1f + 0.8f * Charge(charge); }
        /// <summary>The charged shared root before any targeted spell ratio.</summary>
        public static float RootCharge(float charge, bool cinder)
        { return (cinder ? 0.9f : DamageRatio) * DamageMultiplier(charge); }
        /// <summary>Accepts only a finite retained-spell ratio from sixty percent to 162%.</summary>
        public static bool ValidRootFactor(float factor)
        { return ItemCatalogRules.Finite(factor) && factor >= DamageRatio && factor <= 1.621f; }
        /// <summary>Parses the relayed culture-invariant retained-spell ratio.</summary>
        public static bool TryRootFactor(string text, out float factor)
        { return float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out factor) && ValidRootFactor(factor); }
        /// <summary>Applies a valid retained-spell ratio, preserving native for an invalid one.</summary>
        public static float RootDamage(float native, float factor)
        { return !ValidRootFactor(factor) ? native : native * factor; }
        /// <summary>Scales retained Eitr up to one-and-a-half; 33% Elemental Magic removes up to a third.</summary>
        public static float EitrCost(float baseEitr, float charge, float skill)
        {
            // A negative or non-finite base throws rather than returning a cost.
            if (!ItemCatalogRules.Finite(baseEitr) || baseEitr < 0f) throw new ArgumentException("Invalid wand eitr");
            // Base 10 at full charge and full skill gives 10 × 1.5 × 0.67 = 10.05. At zero charge
            // and zero skill it stays 10.
            return baseEitr * (1f + 0.5f * Charge(charge)) *
                (1f - 0.33f * Charge(skill));
        }
        /// <summary>The finite replicated strength only of a live remote owner's active wand.</summary>
        public static bool ObservedSpeed(bool local, bool hasOwner, bool active, float current, float replicated)
        { return !local && hasOwner && active && ItemCatalogRules.Finite(current) && current >= .01f &&
            ItemCatalogRules.Finite(replicated) && replicated >= .01f; }
        /// <summary>At least one frame of growing Eitr above the cost and reserve is available.</summary>
        public static bool CanRelease(float available, float cost, float rate = 1f)
        { float increment = cost * rate; return ItemCatalogRules.Finite(available) && ItemCatalogRules.Finite(cost) && cost >= 0f &&
            ItemCatalogRules.Finite(rate) && rate >= 0f && ItemCatalogRules.Finite(increment) && (increment == 0f || available >= increment + .1f); }
    }
}
