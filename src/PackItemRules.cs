/*
 * Holds the fixed data for pack items: a row per prefab with a number, a name and recipe
 * materials, which is joined with each entry of PackRules.All to build the read-only ItemDef list
 * once, when the class is first used. It also gives the effect name and item weight that PackItems
 * applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Equipment;

public static class PackItemRules
{
    public const string Family = "pack";

    public const string Donor = "BeltStrength";

    /// <summary>
    /// Keys match by ordinal, case-sensitive comparison, and every prefab in PackRules.All needs a
    /// row here, because the indexer lookup in Definitions throws on a missing key and the class
    /// then fails to initialize.
    /// </summary>
    static readonly Dictionary<string, Tuple<uint, string, EquipmentRecipeRules.Material[]>> Rows =
        new Dictionary<string, Tuple<uint, string, EquipmentRecipeRules.Material[]>>(StringComparer.Ordinal)
        {
            ["MW_BackpackHide"] = Tuple.Create<uint, string, EquipmentRecipeRules.Material[]>(3532272895u, "CapeDeerHide",
                new[] { new EquipmentRecipeRules.Material("DeerHide", 6), new EquipmentRecipeRules.Material("LeatherScraps", 8), new EquipmentRecipeRules.Material("Resin", 4) }),
            ["MW_BackpackTroll"] = Tuple.Create<uint, string, EquipmentRecipeRules.Material[]>(1046913279u, "CapeTrollHide",
                new[] { new EquipmentRecipeRules.Material("TrollHide", 8), new EquipmentRecipeRules.Material("LeatherScraps", 10), new EquipmentRecipeRules.Material("Bronze", 2) }),
            ["MW_BackpackLox"] = Tuple.Create<uint, string, EquipmentRecipeRules.Material[]>(3704125695u, "CapeLox",
                new[] { new EquipmentRecipeRules.Material("LoxPelt", 4), new EquipmentRecipeRules.Material("LinenThread", 10), new EquipmentRecipeRules.Material("Silver", 2) }),
        };

    public static readonly IReadOnlyList<ItemDef> Definitions = Array.AsReadOnly(PackRules.All.Select(pack =>
    {
        var look = Rows[pack.Prefab];
        return new ItemDef(pack.Prefab, Donor, Family, pack.Title, look.Item1, 1.0f,
            new EquipmentRecipeRules.Recipe(1, look.Item3), look.Item2, 0, Array.Empty<PeerRatio>());
    }).ToArray());

    /// <summary>
    /// For example, MW_BackpackHide becomes MW_BackpackHide_Carry, which PackItems uses to name the
    /// shared equip effect.
    /// </summary>
    public static string EffectName(string prefab) => prefab + "_Carry";

    /// <summary>
    /// Two plus one per pack row, so a pack with 3 rows weighs 5.
    /// </summary>
    public static float Weight(int rows) => 2f + rows;
}
