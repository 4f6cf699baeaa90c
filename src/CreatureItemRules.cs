/*
 * Declares the creature-derived items, each built from a donor prefab: seven trophies, a shield
 * and two tendril foods. Every entry has HasCraftRecipe turned off. It also holds the rules for
 * the one cooking conversion this content adds, raw tendril to seared tendril. CanConvert combines
 * the supported-station check with readiness, duplicate and cook-time checks, and
 * TrackOwnedConversions uses the same prefab pair to claim rows in a station's list.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Equipment
{
    /// <summary>The pure rules behind creature item equipment.</summary>
    public static class CreatureItemRules
    {
        /// <summary>
        /// The trophy's only recipe material is one unit of its donor, and the donor name also
        /// fills the later constructor slot.
        /// </summary>
        static ItemDef Trophy(string prefab, string donor, string title, uint tint)
        {
            return new ItemDef(prefab, donor, "trophy", title, tint, 1f,
                new EquipmentRecipeRules.Recipe(1, new[] { new EquipmentRecipeRules.Material(donor, 1) }),
                donor, 0) { HasCraftRecipe = false };
        }

        /// <summary>
        /// The array is wrapped read-only, so callers cannot replace entries. The shield carries
        /// one PeerRatio for blockPower against ShieldSerpentscale with factor 1.15. The two
        /// tendril foods take their donor as their single material.
        /// </summary>
        public static readonly IReadOnlyList<ItemDef> Definitions = Array.AsReadOnly(new[]
        {
            Trophy("MW_TrophyCoffer", "TrophyGreydwarf", "Coffer Lurker Trophy", 0x966E50FFu),
            Trophy("MW_TrophyOssuary", "TrophySkeleton", "Ossuary Trophy", 0xBEB2AAFFu),
            Trophy("MW_TrophyBolter", "TrophySkeleton", "Ossuary Bolter Trophy", 0x77A0BDFFu),
            Trophy("MW_TrophyHeadsman", "TrophyDraugr", "Crypt Headsman Trophy", 0xAE989EFFu),
            Trophy("MW_TrophyStonecaster", "TrophyGreydwarf", "Stonecaster Trophy", 0x729866FFu),
            Trophy("MW_TrophyRimehide", "TrophyFrostTroll", "Rimehide Jotun Trophy", 0xB9C8FFFFu),
            Trophy("MW_TrophyTendriler", "TrophySerpent", "Abyssal Tendriler Trophy", 0x501EF0FFu),
            new ItemDef("MW_ShieldAbyssal", "ShieldSerpentscale", "shield", "Abyssal Aegis",
                0x72849EFFu, 1.10f,
                new EquipmentRecipeRules.Recipe(1, new[]
                {
                    new EquipmentRecipeRules.Material("SerpentScale", 10),
                    new EquipmentRecipeRules.Material("Chitin", 4),
                    new EquipmentRecipeRules.Material("LeatherScraps", 6)
                }),
                "ShieldSerpentscale", 0,
                stats: new[]
                {
                    new PeerRatio(ItemStat.blockPower, "ShieldSerpentscale",
                        1.15f)
                })
            { HasCraftRecipe = false },
            new ItemDef("MW_TendrilRaw", "SerpentMeat", "food", "Raw Tendril", 0xA28AB7FFu, 1f,
                new EquipmentRecipeRules.Recipe(1, new[] { new EquipmentRecipeRules.Material("SerpentMeat", 1) }),
                "SerpentMeat", 0) { HasCraftRecipe = false },
            new ItemDef("MW_TendrilSeared", "SerpentMeatCooked", "food", "Seared Tendril", 0xB08B73FFu,
                1f, new EquipmentRecipeRules.Recipe(1, new[] { new EquipmentRecipeRules.Material("SerpentMeatCooked", 1) }),
                "SerpentMeatCooked", 0) { HasCraftRecipe = false }
        });

        /// <summary>The cooking stations the tendril conversion is installed on.</summary>
        public static bool CookingStationSupported(string station) =>
            station == "piece_cookingstation" || station == "piece_cookingstation_iron";

        /// <summary>The one tendril conversion this content owns, named by its prefab pair.</summary>
        public static bool IsTendrilConversion(string from, string to)
        {
            // Exact string match on the ordered pair, so the reverse pair is not counted.
            return from == "MW_TendrilRaw" && to == "MW_TendrilSeared";
        }

        /// <summary>
        /// Every tendril conversion found in the list is claimed as owned.
        /// </summary>
        public static void TrackOwnedConversions<T>(IEnumerable<T> conversions, ISet<T> owned,
            Func<T, string> from, Func<T, string> to)
        {
            // Only adds to owned and never removes. A row already in the set is not duplicated.
            foreach (T conversion in conversions)
                if (IsTendrilConversion(from(conversion), to(conversion))) owned.Add(conversion);
        }

        /// <summary>
        /// Example: "piece_cookingstation", items ready, not present and donorTime 25 gives true. A
        /// donorTime of 0, or one that fails ItemCatalogRules.Finite, gives false.
        /// </summary>
        public static bool CanConvert(string station, bool itemsReady, bool alreadyPresent,
            float donorTime)
        {
            return CookingStationSupported(station) && itemsReady && !alreadyPresent &&
                ItemCatalogRules.Finite(donorTime) && donorTime > 0f;
        }
    }
}
