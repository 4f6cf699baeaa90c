/*
 * Holds the fixed description of one spell and builds the scroll item that teaches it.
 */
using System;

namespace CyriBex.Equipment
{
    public sealed class SpellDef
    {
        public string Id { get; }
        public string Name { get; }
        public string Projectile { get; }
        public float CostFactor { get; }
        public float Cooldown { get; }
        public string DamageType { get; }
        public int MinimumSkill { get; }
        public int Tier { get; }
        public ItemDef Item { get; }

        internal SpellDef(string id, string name, string projectile, float cost, float cooldown, string damage,
            int skill, int tier, string material, uint tint)
        {
            Id = id; Name = name; Projectile = projectile; CostFactor = cost; Cooldown = cooldown; DamageType = damage;
            MinimumSkill = skill; Tier = tier;
            // Scroll prefab ids are MW_Scroll plus the spell id. Tier 1 scrolls need 2 of the tier
            // material and other tiers need 1, alongside leather scraps and feathers. A craft
            // recipe is enabled only when SpellRules.Shipped accepts the id.
            Item = new ItemDef("MW_Scroll" + id, "LinenThread", "scroll", name + " Scroll", tint, 1f,
                new EquipmentRecipeRules.Recipe(1,
                    new EquipmentRecipeRules.Material("LeatherScraps", 1),
                    new EquipmentRecipeRules.Material("Feathers", 1),
                    new EquipmentRecipeRules.Material(material, tier == 1 ? 2 : 1)),
                tier == 1 ? "SwordBronze" : "StaffFireball", 0, Array.Empty<PeerRatio>())
            { HasCraftRecipe = SpellRules.Shipped(id) };
        }
    }
}
