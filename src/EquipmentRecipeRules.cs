/*
 * Immutable recipe tables for trinkets and special arrows, validated as they are built. Material
 * rejects empty names, names over 128 characters, "MW_"-prefixed names and counts below one.
 * Recipe rejects an output below one, an empty or over-sixteen material list, and null or repeated
 * materials, then stores a read-only copy. Both tables are static initializers, so an invalid
 * entry throws when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyriBex.Equipment
{
    /// <summary>Pure non-rune material constants.</summary>
    public static class EquipmentRecipeRules
    {
        /// <summary>
        /// Used both as each arrow recipe's output and as the number of base arrows it consumes.
        /// </summary>
        public const int ArrowOutput = 20;
        internal const string EmberDonor = "ArrowFire";
        /// <summary>
        /// For example, MW_ArrowThunder costs 8 Wood, 2 Feathers, 1 Obsidian and 20 ArrowFrost, and
        /// yields 20 arrows.
        /// </summary>
        static Recipe Arrow(string extra, string nativeArrow)
        {
            return new Recipe(ArrowOutput, new Material("Wood", 8), new Material("Feathers", 2),
                new Material(extra, 1), new Material(nativeArrow, ArrowOutput));
        }
        /// <summary>
        /// Appends 20 ArrowFire to the given recipe's materials; this throws if that recipe already
        /// lists ArrowFire.
        /// </summary>
        internal static Recipe Ember(Recipe arrowFire)
        {
            return new Recipe(ArrowOutput, arrowFire.Materials.Concat(new Material[] { new Material(EmberDonor, ArrowOutput) }).ToArray());
        }
        /// <summary>
        /// Builds a three-material recipe that yields one item.
        /// </summary>
        static Recipe R(string a, int ac, string b, int bc, string c, int cc)
        {
            return new Recipe(1, new Material(a, ac), new Material(b, bc), new Material(c, cc));
        }
        /// <summary>
        /// Keys are compared ordinally, and the ReadOnlyDictionary wrapper stops callers from
        /// adding or replacing entries.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, Recipe> Trinkets = new ReadOnlyDictionary<string, Recipe>(new Dictionary<string, Recipe>(StringComparer.Ordinal)
        {
            ["MW_RingHearth"] = R("Bronze", 2, "Resin", 5, "Raspberry", 5),
            ["MW_RingEmber"] = R("Bronze", 2, "SurtlingCore", 1, "Coal", 5),
            ["MW_SeafarerBand"] = R("Bronze", 2, "Chitin", 3, "SerpentScale", 2),
            ["MW_WolfsbaneRing"] = R("Silver", 2, "WolfFang", 3, "Crystal", 1),
            ["MW_MinerCharm"] = R("Iron", 2, "Copper", 4, "Stone", 10),
            ["MW_ForagerCharm"] = R("FineWood", 4, "Blueberries", 10, "Thistle", 5),
            ["MW_TravelerKnot"] = R("LeatherScraps", 6, "DeerHide", 2, "Feathers", 4),
            ["MW_WardstonePendant"] = R("Iron", 3, "TrophyDraugr", 1, "Bronze", 1)
        });
        /// <summary>Exactly three rows: Thunder Frost, Bramble Poison, Whistling Flint, each 20 outputs.</summary>
        public static readonly IReadOnlyDictionary<string, Recipe> Arrows = new ReadOnlyDictionary<string, Recipe>(new Dictionary<string, Recipe>(StringComparer.Ordinal)
        {
            ["MW_ArrowThunder"] = Arrow("Obsidian", "ArrowFrost"),
            ["MW_ArrowBramble"] = Arrow("Thistle", "ArrowPoison"),
            ["MW_ArrowWhistling"] = Arrow("BoneFragments", "ArrowFlint")
        });
        public sealed class Material
        {
            public string Prefab { get; private set; }
            public int Count { get; private set; }
            public Material(string prefab, int count)
            {
                // Names beginning with "MW_" are refused, so a material can never be one of these
                // module items.
                if (string.IsNullOrEmpty(prefab) || prefab.Length > 128 || prefab.StartsWith("MW_", StringComparison.Ordinal) || count < 1)
                    throw new ArgumentException("Invalid vanilla material");
                Prefab = prefab;
                Count = count;
            }
        }
        public sealed class Recipe
        {
            public int Output { get; private set; }
            public IReadOnlyList<Material> Materials { get; private set; }
            public Recipe(int output, params Material[] materials)
            {
                // Accepts between 1 and 16 materials.
                if (output < 1 || materials == null || materials.Length < 1 || materials.Length > 16)
                    throw new ArgumentException("Invalid material recipe");
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (Material m in materials)
                {
                    // HashSet.Add returns false on a repeated prefab name; a null entry also
                    // throws with the same message.
                    if (m == null || !names.Add(m.Prefab)) throw new ArgumentException("Duplicate material");
                }
                Output = output;
                // The params array is cloned, so later changes to the caller's array do not reach
                // Materials.
                Materials = Array.AsReadOnly((Material[])materials.Clone());
            }
        }
    }
}
