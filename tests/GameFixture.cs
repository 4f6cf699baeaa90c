using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using CyriBex.Core;
using CyriBex.Host;
using UnityEngine;
using Xunit;

namespace CyriBex.Equipment.Tests
{
    /// <summary>One game for the tests, started as the program starts it: plug-ins, game, local player, frames.</summary>
    public sealed class GameFixture : IDisposable
    {
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "cyribex-tests-" + Guid.NewGuid().ToString("N"));
        public Player Player { get; private set; }

        public GameFixture() { Start(); }

        public void Start()
        {
            GameStart.LoadPlugins(Dir);
            GameStart.StartGame();
            Player = GameStart.SpawnPlayer();
            GameStart.RunFrames(3);
        }

        /// <summary>Ends the game and starts it again in the same folder, as a second run of the program.</summary>
        public void Restart()
        {
            GameStart.Teardown();
            Start();
        }

        public void Dispose()
        {
            GameStart.Teardown();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>Lookups and settings rows the tests share.</summary>
    public static class TestGame
    {
        public static ConfigFile Config => GameStart.Plugins.OfType<EquipmentPlugin>().Single().Config;

        /// <summary>Sets a settings row the way the settings window does and hands back what puts it back.</summary>
        public static Action Set<T>(string key, T value)
        {
            var row = (Setting<T>)Settings.Find("equipment." + key);
            T old = row.Value;
            Assert.True(row.TrySetLocal(value, out string error), error);
            return () => row.TrySetLocal(old, out _);
        }

        public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);
        public static ItemDrop.ItemData Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;
        public static ItemDrop.ItemData Add(Player player, string prefab, int amount = 1) => player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);

        /// <summary>Writes the fills on the item as the enchant bench stores them.</summary>
        public static void Inscribe(ItemDrop.ItemData item, params string[] fills)
        {
            item.m_customData ??= new Dictionary<string, string>();
            InscriptionRules.Write(item.m_customData, new InscriptionState
            {
                Count = fills.Length, Fills = fills.Select(InscriptionRules.ParseFill).ToArray()
            });
        }

        /// <summary>Picks as many fresh carrot pickables and counts the carrots that lie dropped (and clears them).</summary>
        public static int Pick(Player player, int count)
        {
            for (int i = 0; i < count; i++)
            {
                GameObject pickable = UnityEngine.Object.Instantiate(Prefab("Pickable_Carrot"), player.transform.position + Vector3.forward, Quaternion.identity);
                Assert.True(pickable.GetComponent<Pickable>().Interact(player, false, false));
                UnityEngine.Object.Destroy(pickable);
            }
            var drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => Utils.GetPrefabName(d.gameObject) == "Carrot").ToList();
            drops.ForEach(d => UnityEngine.Object.Destroy(d.gameObject));
            return drops.Sum(d => d.m_itemData.m_stack);
        }

        /// <summary>Holds Attack with the build tool on ground 3 m ahead until the piece is placed (or 10 frames pass).</summary>
        public static void PlaceAhead(Player player, Func<bool> placed)
        {
            Vector3 eye = player.GetEyePoint();
            var ground = new GameObject("test_ground");
            ground.AddComponent<BoxCollider>();
            ground.transform.position = eye + player.GetAimDir(eye) * 3f;
            ZInput.instance.m_buttonsDown.Add("Attack");
            try { for (int i = 0; i < 10 && !placed(); i++) GameStart.RunFrames(1, 0.25f); }
            finally
            {
                ZInput.instance.m_buttonsDown.Remove("Attack");
                UnityEngine.Object.Destroy(ground);
            }
        }

        /// <summary>Seeds whose tier draw, at craft chance 100 with every boss down, gives Common up to Mythic.</summary>
        private static readonly int[] TierSeeds = { 2, 7, 1, 34, 20 };

        /// <summary>Gathers the recipe's resources and crafts the item, or upgrades the given one a quality, at a station beside
        /// the player (the recipe's own unless named) of the level needed unless given; a tier asked for is rolled at
        /// `rarity_craft_chance` 100. The crafted item, or null (resources taken back) when refused.</summary>
        public static ItemDrop.ItemData Craft(Player player, string item, Tier? tier = null, ItemDrop.ItemData upgrade = null, string station = null, int level = 0)
        {
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.gameObject.name == item);
            int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
            var bench = UnityEngine.Object.Instantiate(station == null ? recipe.m_craftingStation.gameObject : Prefab(station), player.transform.position, Quaternion.identity).GetComponent<CraftingStation>();
            CraftingStation was = player.m_currentStation;
            bench.m_level = level > 0 ? level : recipe.m_minStationLevel + quality - 1;
            player.m_currentStation = bench;
            Inventory inv = player.GetInventory();
            foreach (Piece.Requirement req in recipe.m_resources.Where(r => r?.m_resItem != null))
                inv.AddItem(req.m_resItem.gameObject, req.GetAmount(quality));
            var before = inv.GetAllItems().ToList();
            Action chance = tier == null ? () => { } : Set("rarity_craft_chance", 100f);
            Action bosses = tier == null || ZoneSystem.instance.GetGlobalKey("defeated_eikthyr") ? () => { } : RarityTests.Bosses();
            if (tier != null) UnityEngine.Random.InitState(TierSeeds[(int)tier]);
            InventoryGui.instance.m_craftRecipe = recipe;
            InventoryGui.instance.m_craftUpgradeItem = upgrade;
            InventoryGui.instance.DoCrafting(player);
            InventoryGui.instance.m_craftRecipe = null;
            InventoryGui.instance.m_craftUpgradeItem = null;
            chance(); bosses();
            player.m_currentStation = was;
            UnityEngine.Object.Destroy(bench.gameObject);
            ItemDrop.ItemData made = inv.GetAllItems().Except(before).SingleOrDefault();
            if (made == null)
                foreach (Piece.Requirement req in recipe.m_resources.Where(r => r?.m_resItem != null))
                    inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality));
            if (tier != null) Assert.Equal(tier, Rarity.TryGetTier(made, out Tier got) ? got : null);
            return made;
        }

        /// <summary>Unequips (when worn) and removes each item given.</summary>
        public static void Remove(Player player, params ItemDrop.ItemData[] items)
        {
            foreach (var item in items)
            {
                if (item == null) continue;
                if (item.m_equipped) player.UnequipItem(item, false);
                player.GetInventory().RemoveItem(item);
            }
        }

        public static Dictionary<Skills.SkillType, float> SkillLevels(Player player) => (Dictionary<Skills.SkillType, float>)typeof(Skills)
            .GetField("m_levels", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(player.GetSkills());
    }

    [CollectionDefinition("game", DisableParallelization = true)]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
