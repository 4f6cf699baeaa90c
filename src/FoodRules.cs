/*
 * Defines the six crafted foods, each cloned from a donor prefab, with stats set as fractions of a
 * peer food through PeerRatio and a recipe whose output count varies by food.
 */
namespace CyriBex.Equipment;
using System;
using System.Collections.Generic;

public static class FoodRules
{
    /// <summary>
    /// Prefabs are "MW_Food" plus the id. ItemStat.food and foodStamina take 25% of the peer and
    /// foodEitr 50%, except MagecapRoll, which takes 12.5% stamina and 75% eitr and is the only one
    /// accepting the peer maximum. All accept the peer minimum, and burn time and regen use
    /// PeerRatio's default ratio.
    /// </summary>
    private static ItemDef Food(string id, string title, string donor, string peer, uint tint, int output, params EquipmentRecipeRules.Material[] materials) =>
        new("MW_Food" + id, donor, "food", title, tint, 1, new EquipmentRecipeRules.Recipe(output, materials), peer, 0,
            new PeerRatio(ItemStat.food, peer, .25f, acceptsPeerMaximum: id == "MagecapRoll", acceptsPeerMinimum: true),
            new PeerRatio(ItemStat.foodStamina, peer, id == "MagecapRoll" ? .125f : .25f, acceptsPeerMaximum: id == "MagecapRoll", acceptsPeerMinimum: true),
            new PeerRatio(ItemStat.foodEitr, peer, id == "MagecapRoll" ? .75f : .5f, acceptsPeerMaximum: id == "MagecapRoll", acceptsPeerMinimum: true),
            new PeerRatio(ItemStat.foodBurnTime, peer), new PeerRatio(ItemStat.foodRegen, peer));
    /// <summary>
    /// Honeyed Capcake yields four per craft and every other food one; MagecapRoll uses
    /// MushroomOmelette as both donor and peer.
    /// </summary>
    public static readonly IReadOnlyList<ItemDef> Definitions = Array.AsReadOnly(new[]
    {
        Food("HoneyCapcake", "Honeyed Capcake", "MushroomOmelette", "QueensJam", 0xEBC337FF, 4, new EquipmentRecipeRules.Material("Honey", 8), new EquipmentRecipeRules.Material("Mushroom", 6), new EquipmentRecipeRules.Material("Dandelion", 1)),
        Food("GlowcapStew", "Glowcap Stew", "Sausages", "CarrotSoup", 0x69AF5FFF, 1, new EquipmentRecipeRules.Material("Blueberries", 3), new EquipmentRecipeRules.Material("MushroomYellow", 1), new EquipmentRecipeRules.Material("Thistle", 1)),
        Food("MarshPudding", "Marsh Eitr Pudding", "Salad", "TurnipStew", 0x734B91FF, 1, new EquipmentRecipeRules.Material("Turnip", 3), new EquipmentRecipeRules.Material("Ooze", 1), new EquipmentRecipeRules.Material("Guck", 1)),
        Food("RimeWrap", "Rimeberry Wrap", "FishWraps", "Eyescream", 0x69B9F5FF, 1, new EquipmentRecipeRules.Material("Cloudberry", 3), new EquipmentRecipeRules.Material("FreezeGland", 1), new EquipmentRecipeRules.Material("Crystal", 1)),
        Food("DuskPlatter", "Duskbread Platter", "MeatPlatter", "BloodPudding", 0xAF5F41FF, 1, new EquipmentRecipeRules.Material("Barley", 4), new EquipmentRecipeRules.Material("Flax", 2), new EquipmentRecipeRules.Material("Carrot", 2)),
        Food("MagecapRoll", "Misted Magecap Roll", "MushroomOmelette", "MushroomOmelette", 0xCD73E1FF, 1, new EquipmentRecipeRules.Material("MushroomMagecap", 3), new EquipmentRecipeRules.Material("Sap", 3), new EquipmentRecipeRules.Material("Eitr", 1))
    });
}
