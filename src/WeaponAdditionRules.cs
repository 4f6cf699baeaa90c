// Pure equipment data and balance rules.
// This file must not reference Unity, BepInEx, Harmony, game singletons, or I/O.

using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
namespace CyriBex.Equipment
{
    // Pure balance data for the Cyribex weapon rows.
    public static class WeaponAdditionRules
    {
        /// <summary>
        /// Every weapon row the rules define, built once when the class initialises. Most rows come
        /// from Weapon, which ties each stat to a named peer prefab through Ratios. That peer need
        /// not be the donor: Thornfell takes THSwordKrom as donor but scales against Battleaxe.
        /// Rows wrapped in Midpoint also carry an upper/lower peer pair for SelectStats.
        /// Rivetspitter and the gauntlet row call the ItemDef constructor directly. The list is
        /// read-only, but Midpoint sets WeaponPeers on its rows before they are stored here.
        /// </summary>
        public static readonly IReadOnlyList<ItemDef> Definitions = Array.AsReadOnly(new[]
        {
            Midpoint(Weapon("MW_KnifeFrostglass", "Frostglass Stiletto", "knife", "KnifeSilver", "KnifeSilver",
                0xA3D3E9FF, null, new[] { "Silver", "Crystal", "FreezeGland" },
                new[] { new EquipmentRecipeRules.Material("Silver", 10), new EquipmentRecipeRules.Material("Crystal", 2),
                new EquipmentRecipeRules.Material("FreezeGland", 3) },
                Ratios("KnifeSilver", (ItemStat.attackStamina, 1.1f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.slash, 1.18f), (ItemStat.pierce, 1.18f), (ItemStat.spirit, .5f), (ItemStat.attackForce, 1f),
                    (ItemStat.slashDamagePerLevel, 1f), (ItemStat.piercePerLevel, 1f), (ItemStat.spiritPerLevel, 1f))),
                "KnifeBlackMetal", "KnifeSilver"),
            Weapon("MW_SwordGale", "Gale Sabre", "sword", "SwordBronze", "SwordBronze", 0xA6C9BCFF, null,
                new[] { "Bronze", "FineWood", "Resin" }, new[] { new EquipmentRecipeRules.Material("Bronze", 8),
                new EquipmentRecipeRules.Material("FineWood", 2), new EquipmentRecipeRules.Material("Resin", 2) },
                Ratios("SwordBronze", (ItemStat.attackStamina, 1.125f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.slash, 1.2857143f), (ItemStat.attackForce, 1f))),
            Weapon("MW_SwordHoarwind", "Hoarwind Longsword", "sword", "SwordSilver", "SwordSilver", 0xBECEE5FF, null,
                new[] { "Silver", "WolfPelt", "Crystal" }, new[] { new EquipmentRecipeRules.Material("Silver", 40),
                new EquipmentRecipeRules.Material("WolfPelt", 2), new EquipmentRecipeRules.Material("Crystal", 3) },
                Ratios("SwordSilver", (ItemStat.attackStamina, 1f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.slash, 1.2f), (ItemStat.spirit, .5f), (ItemStat.attackForce, 1f),
                    (ItemStat.slashDamagePerLevel, 1f), (ItemStat.spiritPerLevel, 1f))),
            Weapon("MW_AxeSplitbark", "Splitbark Hatchet", "axe", "AxeFlint", "AxeFlint", 0xB59B73FF, null,
                new[] { "Flint", "Wood", "LeatherScraps" }, new[] { new EquipmentRecipeRules.Material("Flint", 6),
                new EquipmentRecipeRules.Material("Wood", 4) },
                Ratios("AxeFlint", (ItemStat.attackStamina, 1.1666666f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.slash, 1.5f), (ItemStat.chop, 1.1666666f), (ItemStat.attackForce, 1f))),
            Weapon("MW_AxeMarshreaver", "Marshreaver Axe", "axe", "AxeIron", "AxeIron", 0x8CA590FF, null,
                new[] { "Iron", "ElderBark", "LeatherScraps" }, new[] { new EquipmentRecipeRules.Material("Iron", 20),
                new EquipmentRecipeRules.Material("ElderBark", 4), new EquipmentRecipeRules.Material("LeatherScraps", 2) },
                Ratios("AxeIron", (ItemStat.attackStamina, 1.2f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.slash, 1.3333334f), (ItemStat.chop, 1.1f), (ItemStat.attackForce, 1.1f))),
            Weapon("MW_MaceStoneward", "Stoneward Cudgel", "mace", "MaceBronze", "MaceBronze", 0xAD9D87FF, null,
                new[] { "Bronze", "Stone", "LeatherScraps" }, new[] { new EquipmentRecipeRules.Material("Bronze", 8),
                new EquipmentRecipeRules.Material("Stone", 4), new EquipmentRecipeRules.Material("LeatherScraps", 3) },
                Ratios("MaceBronze", (ItemStat.attackStamina, 1.125f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.blunt, 1.2857143f), (ItemStat.attackForce, 1.0625f))),
            Weapon("MW_MaceCragbreaker", "Cragbreaker Mace", "mace", "MaceSilver", "MaceSilver", 0x9CACC1FF, null,
                new[] { "Silver", "Obsidian", "WolfFang" }, new[] { new EquipmentRecipeRules.Material("Silver", 30),
                new EquipmentRecipeRules.Material("Obsidian", 10), new EquipmentRecipeRules.Material("WolfFang", 5) },
                Ratios("MaceSilver", (ItemStat.attackStamina, 1f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.blunt, 1.6742857f), (ItemStat.frost, .69f), (ItemStat.spirit, .69f),
                    (ItemStat.attackForce, 1f), (ItemStat.frostPerLevel, 1f))),
            Weapon("MW_SpearBriar", "Briar Lance", "spear", "SpearFlint", "SpearFlint", 0x93AD75FF, null,
                new[] { "Flint", "FineWood", "Thistle" }, new[] { new EquipmentRecipeRules.Material("Flint", 10),
                new EquipmentRecipeRules.Material("FineWood", 5), new EquipmentRecipeRules.Material("Thistle", 2) },
                Ratios("SpearFlint", (ItemStat.attackStamina, 1.1666666f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.pierce, 1.375f), (ItemStat.attackForce, 1f))),
            Weapon("MW_SpearWolfsong", "Wolfsong Pike", "spear", "SpearWolfFang", "SpearChitin", 0xCCC9D1FF, "Silver",
                new[] { "WolfFang", "FineWood", "WolfPelt" }, new[] { new EquipmentRecipeRules.Material("WolfFang", 2),
                new EquipmentRecipeRules.Material("FineWood", 10), new EquipmentRecipeRules.Material("WolfPelt", 4) },
                Ratios("SpearWolfFang", (ItemStat.attackStamina, 1.0833334f), (ItemStat.weight, 1f), (ItemStat.maxDurability, .75f),
                    (ItemStat.pierce, .94666666f), (ItemStat.piercePerLevel, 1f), (ItemStat.attackForce, 1f))),
            Midpoint(Weapon("MW_AtgeirRidgeline", "Ridgeline Glaive", "atgeir", "AtgeirBronze", "AtgeirBronze",
                0xBEB388FF, null, new[] { "Bronze", "FineWood", "LeatherScraps" },
                new[] { new EquipmentRecipeRules.Material("Bronze", 8), new EquipmentRecipeRules.Material("FineWood", 10),
                new EquipmentRecipeRules.Material("LeatherScraps", 2) },
                Ratios("AtgeirBronze", (ItemStat.attackStamina, 1.0833334f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.pierce, 1.2222222f), (ItemStat.attackForce, 1f), (ItemStat.piercePerLevel, 1f))),
                "AtgeirIron", "AtgeirBronze"),
            Weapon("MW_AtgeirGravewind", "Gravewind Halberd", "atgeir", "AtgeirIron", "AtgeirIron", 0xABA0B8FF, null,
                new[] { "Iron", "ElderBark", "Chain" }, new[] { new EquipmentRecipeRules.Material("Iron", 30),
                new EquipmentRecipeRules.Material("ElderBark", 10), new EquipmentRecipeRules.Material("Chain", 2) },
                Ratios("AtgeirIron", (ItemStat.attackStamina, 1.1428572f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.pierce, 1.3076923f), (ItemStat.attackForce, 1f))),
            Weapon("MW_BattleaxeGloamfang", "Gloamfang Battleaxe", "battleaxe", "Battleaxe", "Battleaxe", 0x798D82FF, null,
                new[] { "Iron", "ElderBark", "Chain" }, new[] { new EquipmentRecipeRules.Material("Iron", 35),
                new EquipmentRecipeRules.Material("ElderBark", 30), new EquipmentRecipeRules.Material("Chain", 4) },
                Ratios("Battleaxe", (ItemStat.attackStamina, 1.125f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.slash, 1.2857143f), (ItemStat.chop, 1.25f), (ItemStat.attackForce, 1f))),
            Weapon("MW_SledgeBoulderfall", "Boulderfall Maul", "sledge", "SledgeIron", "SledgeStagbreaker", 0xCEAE95FF,
                null, new[] { "Iron", "YggdrasilWood", "Stone" }, new[] { new EquipmentRecipeRules.Material("Iron", 30),
                new EquipmentRecipeRules.Material("YggdrasilWood", 10), new EquipmentRecipeRules.Material("Stone", 4) },
                Ratios("SledgeIron", (ItemStat.attackStamina, 1f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.blunt, .95454544f), (ItemStat.bluntPerLevel, 1f), (ItemStat.attackForce, .875f))),
            Midpoint(Weapon("MW_BowThornsong", "Thornsong Shortbow", "bow", "Bow", "Bow", 0xAA8453FF, null,
                new[] { "Wood", "LeatherScraps", "Resin" }, new[] { new EquipmentRecipeRules.Material("Wood", 10),
                new EquipmentRecipeRules.Material("LeatherScraps", 8) },
                Ratios("Bow", (ItemStat.attackStamina, 1f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.pierce, 1.2272727f), (ItemStat.piercePerLevel, 1f)).Concat(new[]
                {
                    PeerRatio.Fixed(ItemStat.attackForce, 2.5f)
                }).ToArray()), "BowFineWood", "Bow"),
            Midpoint(Weapon("MW_BowDuskreed", "Duskreed Longbow", "bow", "BowHuntsman", "BowHuntsman", 0x887A69FF, null,
                null, new[] { new EquipmentRecipeRules.Material("FineWood", 10), new EquipmentRecipeRules.Material("Iron", 20),
                new EquipmentRecipeRules.Material("Feathers", 10), new EquipmentRecipeRules.Material("DeerHide", 2) },
                Ratios("BowHuntsman", (ItemStat.attackStamina, 1f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.pierce, 1.1190476f), (ItemStat.piercePerLevel, 1.8333334f), (ItemStat.attackForce, 1.5f))),
                "BowDraugrFang", "BowHuntsman"),
            Rivetspitter(),
            Midpoint(Weapon("MW_CrossbowNeedlefall", "Needlefall Arbalest", "crossbow", "CrossbowArbalest",
                "CrossbowArbalest", 0x928866FF, null, null, new[] { new EquipmentRecipeRules.Material("Wood", 10),
                new EquipmentRecipeRules.Material("Iron", 8), new EquipmentRecipeRules.Material("Root", 4) },
                Ratios("CrossbowArbalest", (ItemStat.attackStamina, 1f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.pierce, 1.05f), (ItemStat.chop, 1.0714285f), (ItemStat.attackForce, 1f),
                    (ItemStat.piercePerLevel, 1f), (ItemStat.chopPerLevel, 1f))), "CrossbowRipper", "CrossbowArbalest"),
            Midpoint(Weapon("MW_PickaxeDeepvein", "Deepvein Pick", "pickaxe", "PickaxeIron", "PickaxeIron", 0x7E97A3FF,
                null, new[] { "Iron", "ElderBark", "Stone" }, new[] { new EquipmentRecipeRules.Material("Iron", 20),
                new EquipmentRecipeRules.Material("ElderBark", 3) },
                Ratios("PickaxeIron", (ItemStat.attackStamina, 1.2f), (ItemStat.weight, 1f), (ItemStat.maxDurability, 1f),
                    (ItemStat.pierce, 1.2424242f), (ItemStat.pickaxe, 1.2424242f), (ItemStat.attackForce, 1f),
                    (ItemStat.piercePerLevel, 1f), (ItemStat.pickaxePerLevel, 1f))), "PickaxeBlackMetal", "PickaxeIron"),
            Weapon("MW_GreatswordThornfell", "Thornfell Claymore", "greatsword", "THSwordKrom", "THSwordWood",
                0xA3B2B5FF, "Iron", new[] { "Iron", "ElderBark", "TrollHide" },
                new[] { new EquipmentRecipeRules.Material("Iron", 30), new EquipmentRecipeRules.Material("ElderBark", 20),
                new EquipmentRecipeRules.Material("TrollHide", 5) },
                Ratios("Battleaxe", (ItemStat.slash, 1.0785714f), (ItemStat.slashDamagePerLevel, .5833333f),
                    (ItemStat.attackForce, .78571427f), (ItemStat.attackStamina, .875f), (ItemStat.weight, 1.6f),
                    (ItemStat.maxDurability, 1f))),
            Midpoint(Weapon("MW_GreatswordLongbarrow", "Longbarrow Greatsword", "greatsword", "THSwordSlayer",
                "THSwordSlayer", 0x9B9A94FF, "FlametalNew", new[] { "BlackMetal", "LoxPelt", "Needle" },
                new[] { new EquipmentRecipeRules.Material("BlackMetal", 30), new EquipmentRecipeRules.Material("LoxPelt", 5),
                new EquipmentRecipeRules.Material("Needle", 3) },
                Ratios("THSwordSlayer", (ItemStat.attackStamina, 1f), (ItemStat.weight, 1f), (ItemStat.maxDurability, .8333333f),
                    (ItemStat.slash, .9411765f), (ItemStat.attackForce, 1f), (ItemStat.slashDamagePerLevel, 1f))),
                "THSwordKrom", "THSwordKrom"),
            new ItemDef("MW_FistRimeclaw", "FistBjornClaw", "unarmed", "Rimeclaw Gauntlets", 0xBFDFE6FF, 1.05f,
                new EquipmentRecipeRules.Recipe(1, new EquipmentRecipeRules.Material("Silver", 2),
                    new EquipmentRecipeRules.Material("WolfPelt", 2), new EquipmentRecipeRules.Material("LeatherScraps", 4)),
                "FistBjornClaw", 0, new PeerRatio(ItemStat.slash, "FistBjornClaw", .96f),
                new PeerRatio(ItemStat.attackForce, "FistBjornClaw", .95f), new PeerRatio(ItemStat.maxDurability, "FistBjornClaw", .95f),
                new PeerRatio(ItemStat.weight, "FistBjornClaw", 1f), new PeerRatio(ItemStat.slashPerLevel, "FistBjornClaw", .95f),
                new PeerRatio(ItemStat.durabilityPerLevel, "FistBjornClaw", .95f))
            {
                // These are the same three properties Weapon sets, written out because this row
                // bypasses Weapon. PrimaryMaterials is wrapped read-only just as Weapon wraps it.
                // Every stat here is measured against FistBjornClaw, with no midpoint peers, so
                // SelectStats always returns these Stats.
                NativeUpgrades = true,
                DonorMainMaterial = "BjornHide", PrimaryMaterials = Array.AsReadOnly(new[]
                    { "Silver", "WolfPelt", "LeatherScraps" })
            },
        });

        /// <summary>
        /// Builds the crossbow row against CrossbowArbalest as donor, station peer and stat peer,
        /// with a cheaper recipe than the Needlefall arbalest. It is not passed through Midpoint,
        /// so it has no WeaponPeers and SelectStats returns its Stats unchanged.
        /// </summary>
        private static ItemDef Rivetspitter()
        {
            // Range(14, 10) yields stats 14 to 23 and Range(28, 10) yields 28 to 37, so twenty
            // stats get a 0.95 ratio. Four more follow. attackForce is passed with neverLower set,
            // and attackStamina and weight use the constructor's default ratio. maxDurability gets
            // two thirds of the arbalest's value.
            PeerRatio[] stats = Enumerable.Range(14, 10).Concat(Enumerable.Range(28, 10)).Select(i => new PeerRatio(
                (ItemStat)i, "CrossbowArbalest", .95f)).Concat(new[]
                {
                    new PeerRatio(ItemStat.attackForce, "CrossbowArbalest", .95238096f, neverLower: true),
                    new PeerRatio(ItemStat.attackStamina, "CrossbowArbalest"),
                    new PeerRatio(ItemStat.weight, "CrossbowArbalest"),
                    new PeerRatio(ItemStat.maxDurability, "CrossbowArbalest", .6666667f)
                }).ToArray();
            // The ItemDef constructor takes donor before family and title, unlike Weapon's
            // parameter order. It gets the same 1.05f, recipe count and 0 that Weapon passes, and
            // NativeUpgrades is set the same way.
            return new ItemDef("MW_CrossbowRivetspitter", "CrossbowArbalest", "crossbow", "Rivetspitter Crossbow", 0x803F54FF, 1.05f,
                new EquipmentRecipeRules.Recipe(1, new EquipmentRecipeRules.Material("Wood", 6),
                    new EquipmentRecipeRules.Material("Iron", 4), new EquipmentRecipeRules.Material("Root", 2)), "CrossbowArbalest",
                0, stats)
            { NativeUpgrades = true };
        }

        /// <summary>
        /// A peer qualifies only when its enabled quality is above 1, the donor has positive
        /// damage, and the peer's damage is within half the donor's damage either way. For example,
        /// with donor damage 40 the allowed gap is 20, so a peer at 55 passes and one at 65 fails.
        /// A donor at 0 rejects every peer.
        /// </summary>
        internal static bool EligiblePeer(int enabledQuality, float damage, float donorDamage) =>
            enabledQuality > 1 && donorDamage > 0f && Math.Abs(damage - donorDamage) <= donorDamage * .5f;

        /// <summary>
        /// Chooses which stat list a row uses at runtime. The midpoint list is chosen only when the
        /// row has WeaponPeers and both peers pass EligiblePeer against the donor's damage.
        /// Otherwise the row's own Stats are returned. read supplies a stat value for a prefab
        /// name, and enabledQuality supplies a prefab's enabled quality.
        /// </summary>
        internal static IReadOnlyList<PeerRatio> SelectStats(ItemDef row, Func<string, ItemStat, float> read,
            Func<string, int> enabledQuality)
        {
            // The tuple pattern matches only rows that Midpoint gave peers to. A null
            // enabledQuality delegate also falls through to the row's own Stats.
            if (row.WeaponPeers is (var upper, var lower, var midpoint)
                && enabledQuality != null)
            {
                // Each peer's quality is looked up once and reused both here and in EligiblePeer.
                int upperQuality = enabledQuality(upper), lowerQuality = enabledQuality(lower);
                // EligiblePeer would reject these cases as well. Returning here skips the damage
                // reads when either peer is not upgradable.
                if (upperQuality <= 1 || lowerQuality <= 1) return row.Stats;
                // Both peers are compared with the donor prefab's damage, not with the new row's
                // scaled values.
                float rowDamage = BaseDamage(row.Donor);
                // Both peers must qualify. If only one is close enough, the row keeps its plain
                // ratios rather than a one-sided midpoint.
                if (EligiblePeer(upperQuality, BaseDamage(upper), rowDamage)
                    && EligiblePeer(lowerQuality, BaseDamage(lower), rowDamage)) return midpoint;
            }
            // This is the fallback for rows without peers, a missing delegate, or ineligible
            // peers.
            return row.Stats;

            // Sums the damage stats 14 to 23 through read, leaving out chop and pickaxe. For
            // example, a prefab with slash 20, pierce 10 and chop 30 counts as 30.
            float BaseDamage(string name) => Enumerable.Range(14, 10).Select(i => (ItemStat)i)
                .Where(stat => stat != ItemStat.chop && stat != ItemStat.pickaxe).Sum(stat => read(name, stat));
        }

        /// <summary>
        /// Shared builder for most rows. It passes the fixed 1.05f and 0 constructor values and
        /// wraps the recipe materials in a Recipe with count 1. It sets NativeUpgrades and keeps a
        /// null primaryMaterials as null rather than an empty list. donor and stationPeer may
        /// differ, as with Wolfsong, whose donor is SpearWolfFang and whose station peer is
        /// SpearChitin.
        /// </summary>
        private static ItemDef Weapon(string prefab, string title, string family, string donor, string stationPeer,
            uint tint, string mainMaterial, string[] primaryMaterials,
            EquipmentRecipeRules.Material[] materials, params PeerRatio[] stats) =>
            new ItemDef(prefab, donor, family, title, tint, 1.05f, new EquipmentRecipeRules.Recipe(1, materials),
                stationPeer, 0, stats)
            {
                NativeUpgrades = true, DonorMainMaterial = mainMaterial,
                PrimaryMaterials = primaryMaterials == null ? null : Array.AsReadOnly(primaryMaterials)
            };

        /// <summary>
        /// Attaches an alternative stat list to the row and returns the same instance, so it can
        /// wrap a Weapon call inside the initializer. Damage stats come from the donor, with the
        /// upper peer and the mixed set passed along, and per-level stats follow the same pattern.
        /// weight and maxDurability come from the lower peer. The original Stats are left intact as
        /// SelectStats' fallback.
        /// </summary>
        private static ItemDef Midpoint(ItemDef row, string upper, string lower)
        {
            // Only damage stats the row already lists are mixed. For Frostglass that is slash,
            // pierce and spirit, while attackStamina and attackForce stay out.
            ItemStat[] mix = row.Stats.Select(s => s.Stat).Where(s => (int)s >= 14 && (int)s <= 23).ToArray();
            // Each mixed stat is paired with the per-level stat (28 to 37) on the same native field.
            // For example, slash maps to slashDamagePerLevel, so the per-level set follows the mixed set exactly.
            ItemStat[] levels = mix.Select(s => Enumerable.Range(28, 10).Select(i => (ItemStat)i)
                .First(l => ItemCatalogRules.NativeField(l) == ItemCatalogRules.NativeField(s))).ToArray();
            // Per-level entries (28 and up) from the original ratios are dropped and rebuilt from
            // levels, so each appears once. Every kept stat loses its tuned ratio and gets 1f.
            // Non-damage stats such as attackStamina get a null mix set.
            var stats = row.Stats.Where(s => (int)s.Stat < 28).Select(s => s.Stat == ItemStat.weight
                || s.Stat == ItemStat.maxDurability
                ? new PeerRatio(s.Stat, lower)
                : new PeerRatio(s.Stat, row.Donor, 1f, upper, mix.Contains(s.Stat) ? mix : null)).Concat(
                levels.Select(s => new PeerRatio(s, row.Donor, 1f, upper, levels)));
            // The tuple order (upper, lower, midpoint) is what SelectStats deconstructs.
            row.WeaponPeers = (upper, lower, Array.AsReadOnly(stats.ToArray()));
            return row;
        }

        /// <summary>
        /// Pairs every (stat, ratio) with the same peer prefab and keeps the given order. For
        /// example, Ratios("AxeFlint", (slash, 1.5f)) yields one PeerRatio of slash against
        /// AxeFlint at 1.5.
        /// </summary>
        private static PeerRatio[] Ratios(string peer, params (ItemStat Stat, float Ratio)[] stats) =>
            stats.Select(s => new PeerRatio(s.Stat, peer, s.Ratio)).ToArray();
    }
}
