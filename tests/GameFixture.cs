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
