/*
 * Adds mod items to world containers at two points. When a container fills its default items, a
 * prefix bumps a per-chest fill counter in the ZDO and a postfix adds at most one eligible recipe
 * item chosen from the chest id, that fill and the configured chance. When the local player is
 * granted a container open, one-time rarity-gear and gem rolls are made, each gated by its own ZDO
 * flag. Eligible recipes are those whose materials and station fall in the chest's biome pool,
 * capped by defeated bosses, and they are sorted by name so the pick is repeatable.
 */
using HarmonyLib;
using CyriBex.Core;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.Equipment
{
    /// <summary>
    /// CyriBex gear in world containers: a recipe is eligible only if its materials belong to
    /// the currently reachable biome tier, so discovery and loot share one progression axis.
    /// </summary>
    public static class ChestLoot
    {
        /// <summary>
        /// Null until Init runs and again after the registered reset; both the fill prefix and Add
        /// do nothing while it is null.
        /// </summary>
        private static CyriBex.Core.Setting<float> _chance;

        public static void Init(SettingsPage page)
        {
            // Percent chance slider, default 10, range 0 to 100 in steps of 1.
            _chance = page.Slider("chest_item_chance", "CyriBex items in chests %", 10f, 0f, 100f, 1f, SettingPolicy.Client, false);
            TranspileGuard.PatchAll(
                new Harmony("miteren.cyribex.equipment.chestloot"), typeof(Patches),
                "equipment chest loot");
            // Registers a callback that clears the setting, which turns off recipe loot.
            Ledger.Add("equipment chest loot state", () => _chance = null);
        }

        private static bool IsWorldChest(Container chest, bool requireEmpty)
        {
            var nview = chest?.m_nview;
            if (nview == null || !nview.IsValid() || nview.GetZDO() == null || chest.m_inventory == null)
                return false;

            // Facts about ownership, creators, default drops, special container kinds, privacy and
            // emptiness are gathered here. ChestLootRules.WorldChest makes the decision from them.
            bool underPiece = chest.GetComponentInParent<Piece>() != null;
            return ChestLootRules.WorldChest(nview.IsOwner(), nview.GetZDO().GetLong(ZDOVars.s_creator, 0L),
                    underPiece ? chest.GetComponentInParent<Piece>().GetCreator() : 0L,
                    chest.m_defaultItems?.m_drops != null && chest.m_defaultItems.m_drops.Count > 0,
                    chest.GetComponent<TombStone>() != null || chest.m_wagon != null || chest.m_rootObjectOverride != null,
                    chest.m_privacy == Container.PrivacySetting.Public,
                    !requireEmpty || chest.m_inventory.NrOfItems() == 0);
        }

        /// <summary>
        /// Names of a recipe's non-upgrader materials with a positive amount, used for biome-tier
        /// placement.
        /// </summary>
        internal static IEnumerable<string> RecipeMaterials(Recipe recipe) =>
            recipe.m_resources.Where(r => r?.m_resItem != null && r.m_amount > 0 && !r.m_upgraderResource).Select(r => r.m_resItem.gameObject.name);

        private static List<GameObject> Candidates(int biome, int bosses)
        {
            var eligible = new List<GameObject>();
            var objectDb = ObjectDB.instance;
            var manifest = ItemInventoryPersistence.Manifest();
            // An empty list comes back when recipes or the manifest are missing, or when the biome
            // has no tier.
            if (objectDb?.m_recipes == null || manifest == null || ChestLootRules.BiomeTier(biome) == 0)
                return eligible;
            var definitionsByPrefab = ItemCatalogRules.Definitions.ToDictionary(row => row.Prefab, System.StringComparer.Ordinal);
            // Iterates a snapshot of the recipe list.
            foreach (var recipe in objectDb.m_recipes.ToArray())
            {
                if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData?.m_shared == null || recipe.m_resources == null)
                    continue;
                var gameObject = recipe.m_item.gameObject;
                var item = recipe.m_item.m_itemData;
                if (PackRules.Is(gameObject.name) && !PackAvailability.Enabled)
                    continue;
                // The item must be in the persistence manifest, and ObjectDB must resolve its name
                // to this same prefab.
                if (!manifest.Items.ContainsKey(gameObject.name) || objectDb.GetItemPrefab(gameObject.name) != gameObject)
                    continue;
                // An item with no catalog definition counts as needing a craft recipe, so only
                // definitions without one are dropped. Items that have a definition must also
                // match the runtime prefab.
                bool requiresCraftRecipe = !definitionsByPrefab.TryGetValue(gameObject.name, out var definition) || definition.HasCraftRecipe;
                if (definition != null && RuntimePrefabs.Get(gameObject.name) != gameObject)
                    continue;
                if (!requiresCraftRecipe || !recipe.m_enabled || !ChestLootRules.RandomRecipe(gameObject.name, recipe.m_noCraftOnlyUpgrade, item.m_shared.m_dlc))
                    continue;
                // Quest items, trophies and items already carrying rarity or a rarity owner are
                // left out.
                if (item.m_shared.m_questItem || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy || Rarity.TryGet(item, out _) || RarityRules.TryReadOwner(item.m_customData, out _, out _))
                    continue;
                if (!ChestLootRules.InBiomePool(RecipeMaterials(recipe), recipe.m_craftingStation?.gameObject.name, recipe.m_minStationLevel, biome, bosses))
                    continue;
                // Several recipes can yield the same item, so each prefab is listed once.
                if (!eligible.Contains(gameObject))
                    eligible.Add(gameObject);
            }
            // Recipe order is not a stable sequence: sort by name first, then
            // let (chest, fill) pick.
            eligible.Sort((a, b) => System.StringComparer.Ordinal.Compare(a.name, b.name));
            return eligible;
        }

        /// <summary>
        /// Add at most one recipe item for this fill, picked per chest and fill.
        /// </summary>
        private static void Add(Container chest, int fill)
        {
            // A fill of zero means the prefix judged this not a world chest, or did not run.
            if (fill == 0 || chest.m_nview == null || !chest.m_nview.IsValid() || !chest.m_nview.IsOwner()
                || _chance == null || _chance.Value <= 0f)
                return;
            var zdo = chest.m_nview.GetZDO();
            int rarityBiome = (int)Biome(chest);
            int bosses = LootProgression.Bosses(key => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key));
            // Biomes with a tier are capped by boss progress; others pass through unchanged.
            int biome = ChestLootRules.BiomeTier(rarityBiome) > 0
                ? RarityPoolRules.CapBiome(rarityBiome, bosses, false)
                : rarityBiome;
            var candidates = Candidates(biome, bosses);
            // The pick depends only on the chest's ZDO id, the fill number, the chance and the
            // candidate count. A negative value means no item.
            int pick = ChestLootRules.Pick(zdo.m_uid.UserID, zdo.m_uid.ID, fill, _chance.Value, candidates.Count);
            if (pick < 0)
                return;
            var item = ChestItem(candidates[pick], zdo);
            chest.m_inventory.AddItem(item);
        }

        private static Heightmap.Biome Biome(Container chest) =>
            WorldGenerator.instance == null ? Heightmap.FindBiome(chest.transform.position) : WorldGenerator.instance.GetBiome(chest.transform.position);

        private static ItemDrop.ItemData ChestItem(GameObject prefab, ZDO zdo)
        {
            // A clone of the prefab's item data, reset to a single, unequipped, full-durability
            // quality-1 item with no crafter. It gets its own new custom data dictionary.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_quality = 1;
            item.m_equipped = false;
            item.m_customData = new Dictionary<string, string>();
            item.m_crafterID = 0L;
            item.m_crafterName = "";
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_durability = item.GetMaxDurability();
            // Marked cheated when the chest's ZDO is flagged, unless cheat checks are bypassed.
            item.m_cheated = CheatUtils.IsCheated(zdo) && !PlayerProfile.s_bypassCheatChecks;
            return item;
        }

        /// <summary>
        /// Starts the one-time roll stored under the key on the chest.
        /// </summary>
        private static bool BeginLootRoll(Container chest, int key)
        {
            var zdo = chest.m_nview.GetZDO();
            return ChestLootRules.BeginLootRoll(zdo.GetBool(key, false), () =>
            {
                // ZDO.Set advances DataRevision; keep the container's last
                // revision in step when it was current.
                bool upToDate = chest.m_lastRevision == zdo.DataRevision;
                zdo.Set(key, true);
                if (upToDate) chest.m_lastRevision = zdo.DataRevision;
            });
        }
        private static void AddRarity(Container chest, Player opener)
        {
            // The rarity roll is gated by the chest's own rolled flag, separate from the gem flag.
            if (!Rarity.Enabled || !BeginLootRoll(chest, RarityRolledKey))
                return;
            var zdo = chest.m_nview.GetZDO();
            int bosses = Rarity.CraftBosses(opener);
            var rarity = Rarity.RollChest(bosses);
            if (rarity == null)
                return;
            var biome = Biome(chest);
            var item = RarityDrops.PickLootGear(biome, bosses);
            // No rarity, no gear for the biome and boss count, or a full inventory all add
            // nothing.
            if (item == null || !chest.m_inventory.HaveEmptySlot())
                return;
            var loot = rarity.Value;
            // The rolled tier may be raised based on bosses, the chest's luck, the opener's
            // inscription find and a random value.
            loot.Tier = RarityRules.BumpLootTier(loot.Tier, bosses, RarityDrops.IsLucky(zdo), Inscriptions.PublishedRarityFind(opener, ZNet.GetUID()), Random.value);
            var drop = ChestItem(item, zdo);
            Rarity.Set(drop, loot);
            if (chest.m_inventory.AddItem(drop))
                MwLog.Debug($"chest rarity tier={loot.Tier} item={item.name} biome={biome} chest={zdo.m_uid}");
        }

        private static void AddGem(Container chest)
        {
            // Gated by its own flag, so the gem roll is independent of the rarity roll.
            if (!Sockets.Enabled || !BeginLootRoll(chest, GemRolledKey))
                return;
            var prefab = Sockets.RollChestGem(out var gem, out var tier);
            if (prefab == null || !chest.m_inventory.HaveEmptySlot())
                return;
            var zdo = chest.m_nview.GetZDO();
            var item = ChestItem(prefab, zdo);
            Sockets.SetGem(item, gem, tier);
            if (chest.m_inventory.AddItem(item))
                MwLog.Debug($"chest gem tier={tier} item={prefab.name} chest={zdo.m_uid}");
        }

        /// <summary>
        /// Per-chest counter of default fills; each fill uses a new number, so each refill can pick
        /// anew.
        /// </summary>
        private static readonly int FillKey = StringExtensionMethods.GetStableHashCode("cyribex.equipment.chestFill");
        /// <summary>One rarity roll per chest.</summary>
        private static readonly int RarityRolledKey = StringExtensionMethods.GetStableHashCode("cyribex.equipment.chestRarityRolled");
        /// <summary>One gem roll per chest, success or failure.</summary>
        private static readonly int GemRolledKey = StringExtensionMethods.GetStableHashCode("cyribex.equipment.chestGemRolled");

        private static class Patches
        {
            [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
            [HarmonyPrefix]
            [HarmonyPriority(200)]
            private static void Opening(Container __instance, bool granted, bool __runOriginal)
            {
                var opener = Player.m_localPlayer;
                // Skips when another prefix cancelled the original, the open was refused, there is
                // no local player, or the container is not a world chest.
                if (!__runOriginal || !granted || opener == null || !IsWorldChest(__instance, false))
                {
                    return;
                }
                var zdo = __instance.m_nview.GetZDO();
                AutomaticChestLoot.Run(zdo, () =>
                {
                    AddRarity(__instance, opener);
                    AddGem(__instance);
                });
            }

            [HarmonyPatch(typeof(Container), "AddDefaultItems")]
            [HarmonyPrefix]
            private static void Begin(Container __instance, out int __state)
            {
                __state = 0;
                if (_chance == null || !IsWorldChest(__instance, true))
                    return;
                var zdo = __instance.m_nview.GetZDO();
                // The next fill number is stored on the ZDO before the default items are added.
                __state = ChestLootRules.NextFill(zdo.GetInt(FillKey, 0));
                zdo.Set(FillKey, __state, false);
            }

            [HarmonyPatch(typeof(Container), "AddDefaultItems")]
            [HarmonyPostfix]
            private static void Filled(Container __instance, int __state, bool __runOriginal)
            {
                // Adds nothing if a prefix skipped the default fill.
                if (__runOriginal)
                    Add(__instance, __state);
            }
        }
    }
}
