/*
 * Retires the old rune items: prefab lookups by a retired name, or by one of the rune hashes, are
 * redirected to Coal. Each item in a loaded inventory has its retired etch and rune-item data
 * stripped before its inscriptions are re-derived from its rarity tier. RuneRules keeps the names,
 * custom-data keys, station limits and carving recipes of the retired runes, and CarveRecipe holds
 * one recipe.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    public static class RuneItems
    {
        /// <summary>
        /// Hash to prefab name for the dust plus three types times four tiers, 13 entries; the name
        /// is kept for logging.
        /// </summary>
        private static readonly Dictionary<int, string> RetiredHashes = BuildHashes();

        public static void Init()
        {
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.retiredrunes"),
                typeof(Patches), "equipment retired rune migration");
        }

        private static Dictionary<int, string> BuildHashes()
        {
            var result = new Dictionary<int, string> { [RuneRules.RuneDustPrefab.GetStableHashCode()] = RuneRules.RuneDustPrefab };
            foreach (RuneType type in System.Enum.GetValues(typeof(RuneType)))
                for (int tier = 1; tier <= 4; tier++)
                {
                    // For example Warding tier 3 gives "MW_Rune_Warding_III".
                    string prefab = RuneRules.PrefabOf(type, tier); result[prefab.GetStableHashCode()] = prefab;
                }
            return result;
        }

        internal static void Migrate(ItemDrop.ItemData item)
        {
            if (item == null) return;
            if (EnchantRules.RetireEtch(item.m_customData))
                MwLog.Info("Removed retired etch from " + item.m_shared.m_name);
            item.m_customData?.Remove(RuneRules.RuneItemTypeKey);
            item.m_customData?.Remove(RuneRules.RuneItemTierKey);
            // Re-derives inscriptions from the item's tier after the old data is removed.
            if (Rarity.TryGetTier(item, out Tier tier)) Inscriptions.OnRarityAssigned(item, tier);
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(ObjectDB), "GetItemPrefab", typeof(string))]
            [HarmonyPrefix]
            private static void RetiredPrefab(ref string name)
            {
                // The name is rewritten before ObjectDB looks it up, so the caller receives Coal.
                if (!EnchantRules.RetiredItem(name)) return;
                MwLog.Info("Converted retired item " + name + " to Coal"); name = "Coal";
            }

            [HarmonyPatch(typeof(ObjectDB), "GetItemPrefab", typeof(int))]
            [HarmonyPrefix]
            private static void RetiredHash(ref int hash)
            {
                // Same redirect for lookups by hash; the stored name is used in the log.
                if (!RetiredHashes.TryGetValue(hash, out string retired)) return;
                MwLog.Info("Converted retired item " + retired + " to Coal");
                hash = "Coal".GetStableHashCode();
            }

            [HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage))]
            [HarmonyPostfix]
            private static void Loaded(Inventory __instance)
            {
                foreach (ItemDrop.ItemData item in __instance.GetAllItems()) Migrate(item);
                // Marks data as changed after every load, even when no item was altered.
                DataRevision.Touch();
            }
        }
    }

    /// <summary>
    /// One carving recipe: a rune type with primary and secondary resources and their amounts.
    /// </summary>
    public struct CarveRecipe
    {
        public RuneType Type; public string PrimaryRes; public int PrimaryAmount;
        public string SecondaryRes; public int SecondaryAmount;
        public CarveRecipe(RuneType type, string primaryRes, int primaryAmount, string secondaryRes, int secondaryAmount)
        {
            Type = type; PrimaryRes = primaryRes; PrimaryAmount = primaryAmount;
            SecondaryRes = secondaryRes; SecondaryAmount = secondaryAmount;
        }
    }

    /// <summary>The retired rune types, exactly these three.</summary>
    public enum RuneType { Swiftness, Warding, Mending }

    public static class RuneRules
    {
        public const string Prefix = "cyribex.runes.";
        public const string TypeKey = Prefix + "type";
        public const string TierKey = Prefix + "tier";
        public const string DustKey = Prefix + "dust";
        public const string RuneItemPrefix = "cyribex.rune.";
        public const string RuneItemTypeKey = RuneItemPrefix + "type";
        public const string RuneItemTierKey = RuneItemPrefix + "tier";
        public const string RuneDustPrefab = "MW_RuneDust";

        public static string Roman(int tier)
        {
            switch (tier) { case 1: return "I"; case 2: return "II"; case 3: return "III"; case 4: return "IV"; }
            // Tiers outside 1–4 fall back to digits, so 5 gives "5".
            return tier.ToString();
        }
        public static string PrefabOf(RuneType type, int tier) => "MW_Rune_" + type + "_" + Roman(tier);

        /// <summary>
        /// Matches the station name case-insensitively by substring. A forge allows tiers 1–4; a
        /// workbench or craftingstation allows tiers 1–2 at level 1 or above and tier 3 at level 3
        /// or above, never tier 4. Other names and tiers outside 1–4 fail.
        /// </summary>
        public static bool CanEtchTier(string stationName, int stationLevel, int tier)
        {
            if (tier < 1 || tier > 4 || string.IsNullOrEmpty(stationName)) return false;
            string name = stationName.ToLowerInvariant();
            if (name.Contains("forge")) return true;
            if (name.Contains("workbench") || name.Contains("craftingstation"))
            {
                if (tier == 1 || tier == 2) return stationLevel >= 1;
                return tier == 3 && stationLevel >= 3;
            }
            return false;
        }

        public static CarveRecipe GetRecipe(RuneType type)
        {
            switch (type)
            {
                case RuneType.Swiftness: return new CarveRecipe(type, "Stone", 6, "Resin", 2);
                case RuneType.Warding: return new CarveRecipe(type, "Stone", 8, "Coal", 4);
                case RuneType.Mending: return new CarveRecipe(type, "Stone", 6, "Honey", 2);
            }
            // Values outside the enum get the Swiftness recipe.
            return new CarveRecipe(type, "Stone", 6, "Resin", 2);
        }

        /// <summary>
        /// Three per carve times the multiplier, with values below 1 treated as 1: 2 gives 6, 0
        /// gives 3.
        /// </summary>
        public static int GetCarveOutputCount(int multiplier = 1) => 3 * System.Math.Max(1, multiplier);
    }
}
