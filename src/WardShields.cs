/*
 * Defines the seven wield-only ward items and the ten-percent cut each one applies to a single
 * damage type. Reduce passes all six tracked damage values through Damage in one call and returns
 * them as a WardDamage, which WardShieldEffect.OnDamaged writes back onto the hit. Ward builds
 * each catalog entry from a donor shield, an optional larger peer, a resistance and three recipe
 * materials. Definitions holds the seven entries in order from the wood tier to the flametal tier.
 */
namespace CyriBex.Equipment
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>One material requirement in a synchronized catalog profile.</summary>
    public sealed class CatalogRequirement
    {
        public string Prefab;
        public int Amount, PerLevel, Extra;
        public bool Upgrader;
        public bool Recover;
    }

    /// <summary>None is no resistance; the lowercased name fills the description.</summary>
    public enum WardResistance { None, Poison, Lightning, Frost, Pierce, Spirit, Fire }

    /// <summary>
    /// Holds the six results of one Reduce call under the same names as its parameters, so a caller
    /// copies each field back onto the matching hit damage field.
    /// </summary>
    public struct WardDamage
    {
        public float Poison, Lightning, Frost, Pierce, Spirit, Fire;
    }

    /// <summary>The wield-only ward tier.</summary>
    public static class WardShieldRules
    {
        /// <summary>A matching resistance takes a tenth off its damage type.</summary>
        public static float Damage(WardResistance passive, WardResistance incoming, float damage)
        { return passive != WardResistance.None && passive == incoming ? damage * .9f : damage; }

        /// <summary>Reduces a marked hit in one call so repeated handlers cannot stack.</summary>
        public static WardDamage Reduce(WardResistance passive, float poison, float lightning,
            float frost, float pierce, float spirit, float fire)
        {
            // Each type is checked against the ward's resistance on its own, so at most one value
            // changes: a Frost ward given frost 20 and fire 10 returns frost 18 and fire 10, and a
            // None ward returns every value unchanged. Reduce keeps no state, so the cut happens
            // once for each call.
            return new WardDamage{Poison = Damage(passive, WardResistance.Poison, poison),
                Lightning = Damage(passive, WardResistance.Lightning, lightning),
                Frost = Damage(passive, WardResistance.Frost, frost),
                Pierce = Damage(passive, WardResistance.Pierce, pierce),
                Spirit = Damage(passive, WardResistance.Spirit, spirit),
                Fire = Damage(passive, WardResistance.Fire, fire)};
        }

        /// <summary>
        /// Hearthwood is the only entry with no upper peer, so its blockPower and
        /// blockPowerPerLevel ratios against the donor are 1.15. The other six use 1 and also pass
        /// the upper name, and the timedBlockBonus ratio is 1 for all seven.
        /// </summary>
        static ItemDef Ward(string name, string title, string donor, string upper,
            WardResistance passive, uint tint, string a, int ac, string b, int bc, string c, int cc)
        {
            return new ItemDef(name, donor, "ward", title, tint, 1.1f,
                new EquipmentRecipeRules.Recipe(1, new EquipmentRecipeRules.Material(a, ac),
                new EquipmentRecipeRules.Material(b, bc), new EquipmentRecipeRules.Material(c, cc)),
                donor, 0, new[]{new PeerRatio(ItemStat.blockPower, donor, upper == null ? 1.15f : 1f, upper),
                new PeerRatio(ItemStat.blockPowerPerLevel, donor, upper == null ? 1.15f : 1f, upper),
                new PeerRatio(ItemStat.timedBlockBonus, donor, 1f, upper)})
            {Resistance = passive, NativeUpgrades = true};
        }

        /// <summary>Seven wards, from wood to flametal.</summary>
        public static readonly IReadOnlyList<ItemDef> Definitions = System.Array.AsReadOnly(new[]{
            Ward("MW_ShieldHearthwood", "Hearthwood Ward", "ShieldWood", null, WardResistance.None,
                0xd7b286ffU, "Wood",10,"LeatherScraps",4,"Resin",4),
            Ward("MW_ShieldBarkwarden", "Barkwarden Heater", "ShieldBronzeBuckler", "ShieldBoneTower",
                WardResistance.Poison, 0x7ab072ffU, "Bronze",6,"FineWood",6,"LeatherScraps",4),
            Ward("MW_ShieldMirewall", "Mirewall Kite", "ShieldIronBuckler", "ShieldIronTower",
                WardResistance.Lightning, 0x7ba29fffU, "Iron",8,"ElderBark",6,"LeatherScraps",4),
            Ward("MW_ShieldRimeguard", "Rimeguard Aegis", "ShieldSilver", "ShieldIronTower",
                WardResistance.Frost, 0x9de4f0ffU, "Silver",10,"WolfPelt",4,"Crystal",3),
            Ward("MW_ShieldStormwall", "Stormwall Bulwark", "ShieldBlackmetal", "ShieldBlackmetalTower",
                WardResistance.Pierce, 0x8893baffU, "BlackMetal",12,"LoxPelt",3,"Needle",3),
            Ward("MW_ShieldMistveil", "Mistveil Ward", "ShieldCarapaceBuckler", "ShieldCarapace",
                WardResistance.Spirit, 0xbba6d5ffU, "Carapace",8,"Eitr",4,"Sap",6),
            Ward("MW_ShieldCinderlock", "Cinderlock Rampart", "ShieldFlametal", "ShieldFlametalTower",
                WardResistance.Fire, 0xe8a183ffU, "FlametalNew",10,"MoltenCore",2,"CharredBone",6)});
    }
}
