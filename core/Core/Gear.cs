using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    /// <summary>Tools that harvest rather than fight.</summary>
    public enum HarvestToolKind
    {
        None,
        FishingRod,
        Scythe,
    }

    /// <summary>Which items may carry rarity, and which are harvest tools.</summary>
    public static class GearEligibilityRules
    {
        private static readonly HashSet<string> GearTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Shield",
            "Helmet", "Chest", "Legs", "Shoulder", "Utility", "Trinket", "Tool",
        };

        /// <summary>prefab names the item when it is a prefab's own data, without a drop prefab.</summary>
        public static HarvestToolKind HarvestToolOf(ItemDrop.ItemData item, string prefab = null)
        {
            var shared = item?.m_shared;
            if (shared == null || shared.m_itemType.ToString() == "Material") return HarvestToolKind.None;
            if (shared.m_skillType.ToString() == "Fishing") return HarvestToolKind.FishingRod;
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : prefab;
            return name == "Scythe" ? HarvestToolKind.Scythe : HarvestToolKind.None;
        }

        public static string HarvestToolLabel(HarvestToolKind kind)
        {
            switch (kind)
            {
                case HarvestToolKind.FishingRod: return Lang.T("core.harvest.fishing_rod", "Fishing rod");
                case HarvestToolKind.Scythe: return Lang.T("core.harvest.scythe", "Scythe");
                default: return null;
            }
        }

        /// <summary>Unstacked, lasting gear, or any harvest tool.</summary>
        public static bool CanRollRarity(string itemType, int maxStack, bool useDurability, float durabilityDrain, HarvestToolKind harvestTool)
        {
            return maxStack <= 1 && !IsExpendable(itemType, useDurability, durabilityDrain)
                && (harvestTool != HarvestToolKind.None || GearTypes.Contains(itemType ?? ""));
        }

        /// <summary>Used up: consumables, ammunition, and gear whose durability drains while held.</summary>
        public static bool IsExpendable(string itemType, bool useDurability, float durabilityDrain)
        {
            return itemType == "Consumable" || itemType == "Ammo" || itemType == "AmmoNonEquipable"
                || (useDurability && durabilityDrain > 0f);
        }
    }

    /// <summary>World progress by defeated bosses, read through the world's global keys.</summary>
    public static class LootProgression
    {
        // Progression order: bit i is the i-th boss.
        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader",
        };

        public const int BossLimit = 7;

        public static int Bosses(Func<string, bool> globalKey)
        {
            int bosses = 0;
            for (int i = 0; i < BossKeys.Length; i++)
                if (globalKey(BossKeys[i])) bosses |= 1 << i;
            return bosses;
        }

        public static int BossCount(int bosses)
        {
            int count = 0;
            for (int i = 0; i < BossLimit; i++)
                if ((bosses & 1 << i) != 0) count++;
            return count;
        }

        /// <summary>Biome tiers open: the first always, one more for each boss up to the furthest one defeated.</summary>
        public static int UnlockedTier(int bosses)
        {
            int tier = 1;
            for (int i = 0; i < BossLimit; i++)
                if ((bosses & 1 << i) != 0) tier = i + 2;
            return tier;
        }
    }

    /// <summary>
    /// The game's own items (every prefab not named "MW_"): stack maxima and the fire-arrow
    /// recipe, read from the item database. Null while the table cannot be made.
    /// </summary>
    public static class VanillaItemCatalog
    {
        private static ObjectDB _db;
        private static int _items = -1, _recipes = -1;
        private static IReadOnlyDictionary<string, int> _maxima;
        private static int _fireOutput;
        private static KeyValuePair<string, int>[] _fireMaterials = Array.Empty<KeyValuePair<string, int>>();
        private static string _revision;

        public static IReadOnlyDictionary<string, int> Maxima { get { Read(); return _maxima; } }
        public static int FireOutput { get { Read(); return _fireOutput; } }
        public static IEnumerable<KeyValuePair<string, int>> FireMaterials { get { Read(); return _fireMaterials; } }
        public static string Revision { get { Read(); return _revision; } }

        private static void Read()
        {
            var db = ObjectDB.instance;
            int items = db != null && db.m_items != null ? db.m_items.Count : -1;
            int recipes = db != null && db.m_recipes != null ? db.m_recipes.Count : -1;
            if (ReferenceEquals(db, _db) && items == _items && recipes == _recipes) return;
            _db = db; _items = items; _recipes = recipes;
            _maxima = null; _fireOutput = 0; _revision = null;
            _fireMaterials = Array.Empty<KeyValuePair<string, int>>();
            if (items <= 0 || recipes < 0) return;
            var maxima = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var prefab in db.m_items)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || prefab.name.StartsWith("MW_", StringComparison.Ordinal)) continue;
                // Two items under one name make the table ambiguous.
                if (maxima.ContainsKey(prefab.name)) return;
                maxima.Add(prefab.name, drop.m_itemData.m_shared.m_maxStackSize);
            }
            var fire = db.m_recipes.Where(recipe => recipe != null && recipe.m_item != null && recipe.m_item.name == "ArrowFire").ToList();
            if (fire.Count != 1 || fire[0].m_resources == null) return;
            var materials = fire[0].m_resources.Where(req => req != null && req.m_resItem != null)
                .Select(req => new KeyValuePair<string, int>(req.m_resItem.name, req.m_amount)).ToArray();
            _fireOutput = fire[0].m_amount;
            _fireMaterials = materials;
            _maxima = new Dictionary<string, int>(maxima, StringComparer.Ordinal);
            // The identity of the table: a stable hash of its whole content.
            string text = string.Join(";", maxima.Select(p => p.Key + "=" + p.Value)) + "|ArrowFire:" + _fireOutput + ":"
                + string.Join(",", materials.Select(p => p.Key + "=" + p.Value));
            _revision = "vanilla." + maxima.Count + "." + Fnv(text).ToString("x16");
        }

        private static ulong Fnv(string text)
        {
            ulong hash = 14695981039346656037UL;
            foreach (char c in text) { hash ^= c; hash *= 1099511628211UL; }
            return hash;
        }
    }
}
