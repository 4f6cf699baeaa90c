/*
 * Tests the eight trinkets in the shared game: their recipes and crafting, and each worn effect
 * measured with and without the item. Swim and Measure each take one game reading (swim stamina
 * and speed, a pickaxe hit, a Rested length, a blocked amount). Each one undoes what it changed,
 * so a test can compare readings taken bare, while wearing and after taking the item off. Drop
 * unequips each item before removing it from the inventory.
 */
using System;
using System.Linq;
using CyriBex.Core;
using CyriBex.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment.Tests
{
    [Collection("game")]
    public class TrinketTests
    {
        /// <summary>
        /// The order matters: recipes are sorted by their index here, and the station and level
        /// lists in the first test follow it.
        /// </summary>
        private static readonly string[] Names = { "MW_RingHearth", "MW_RingEmber", "MW_SeafarerBand", "MW_WolfsbaneRing",
            "MW_MinerCharm", "MW_ForagerCharm", "MW_TravelerKnot", "MW_WardstonePendant" };

        private readonly GameFixture _game;
        public TrinketTests(GameFixture game) { _game = game; }

        private static void Drop(Player player, params ItemDrop.ItemData[] items)
        {
            foreach (ItemDrop.ItemData item in items)
            {
                player.UnequipItem(item);
                player.GetInventory().RemoveItem(item);
            }
        }

        /// <summary>Stamina used by one frame of swimming on the move, and the swim speed 2 after the status effects.</summary>
        private static (float Stamina, float Speed) Swim(Player player)
        {
            // Swimming and a forward move are set for one frame of 0.02 so the game charges swim
            // stamina; both are cleared before returning.
            player.m_swimming = true;
            player.m_moveDir = Vector3.forward;
            float before = player.GetStamina();
            GameStart.RunFrames(1, 0.02f);
            // Speed starts at 2 and only status-effect modifiers are applied, so with the band
            // worn, 2 becomes 2.3.
            float speed = 2f;
            player.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            player.m_swimming = false;
            player.m_moveDir = Vector3.zero;
            return (before - player.GetStamina(), speed);
        }

        [Fact]
        public void TheEightTrinketsAreCraftedAndTheSeafarerBandSwimsFasterForLessStamina()
        {
            var recipes = GameStart.Recipes().Where(r => Names.Contains(r.m_item.gameObject.name)).ToList();
            // Sorted by their index in Names, the recipe names must equal Names, so each trinket
            // has exactly one recipe.
            Assert.Equal(Names, recipes.Select(r => r.m_item.gameObject.name).OrderBy(n => Array.IndexOf(Names, n)));
            Assert.All(recipes, r => Assert.Equal(3, r.m_resources.Length));
            foreach (string name in Names)
            {
                ItemDrop.ItemData trinket = TestGame.Craft(_game.Player, name);
                Assert.Equal((name, ItemDrop.ItemData.ItemType.Trinket), (trinket.m_dropPrefab.name, trinket.m_shared.m_itemType));
                TestGame.Remove(_game.Player, trinket);
            }
            // Stations and minimum levels follow Names order, e.g. MW_RingHearth is made at the
            // workbench, level 2.
            Assert.Equal(new[] { "piece_workbench", "forge", "forge", "forge", "forge", "piece_workbench", "piece_workbench", "forge" },
                recipes.Select(r => r.m_craftingStation.name));
            Assert.Equal(new[] { 2, 1, 1, 2, 1, 2, 1, 2 }, recipes.Select(r => r.m_minStationLevel));

            Player player = _game.Player;
            ItemDrop.ItemData band = TestGame.Add(player, "MW_SeafarerBand");
            try
            {
                var bare = Swim(player);
                Assert.True(bare.Stamina > 0f);
                Assert.True(player.EquipItem(band));
                var worn = Swim(player);
                // While the band is worn, stamina per frame falls to 0.9 times the bare reading
                // and speed rises to 1.15 times, to four places.
                Assert.Equal(bare.Stamina * 0.9f, worn.Stamina, 4);
                Assert.Equal(bare.Speed * 1.15f, worn.Speed, 4);
                player.UnequipItem(band);
                Assert.Equal(bare.Speed, Swim(player).Speed);
            }
            finally
            {
                Drop(player, band);
                // The stamina spent swimming is refilled for later tests.
                player.AddStamina(100f);
            }
        }

        /// <summary>Each trinket's measure, taken without it, with it worn, and after taking it off.</summary>
        [Theory]
        [InlineData("MW_MinerCharm", 1.2f)]
        [InlineData("MW_RingHearth", 1.1f)]
        [InlineData("MW_WardstonePendant", 1.1f)]
        public void AWornTrinketChangesItsMeasureAndTakingItOffUndoesIt(string trinket, float factor)
        {
            Player player = _game.Player;
            ItemDrop.ItemData item = TestGame.Add(player, trinket);
            try
            {
                // The expected worn reading is the bare one times the factor; a bare pickaxe hit
                // of 10 would read 12 with the miner charm.
                float bare = Measure(player, trinket);
                Assert.True(player.EquipItem(item));
                Assert.Equal(bare * factor, Measure(player, trinket), 3);
                player.UnequipItem(item);
                Assert.Equal(bare, Measure(player, trinket), 3);
            }
            finally
            {
                Drop(player, item);
            }
        }

        private static float Measure(Player player, string trinket)
        {
            // The reading is chosen by trinket name. Every name other than the miner charm and the
            // hearth ring falls to the shield block, which here is the wardstone pendant.
            switch (trinket)
            {
                case "MW_MinerCharm":
                {
                    // A pickaxe swing at a creature in front: the hit's pickaxe damage.
                    GameObject target = Object.Instantiate(GamePrefabs.Get("FrozenKing"), player.transform.position + Vector3.forward, Quaternion.identity);
                    // A FrozenKing stands one unit ahead as the target. Four frames finish the
                    // swing, and the attack must be over before the hit is read.
                    ItemDrop.ItemData pickaxe = TestGame.Add(player, "PickaxeIron");
                    try
                    {
                        player.EquipItem(pickaxe);
                        Assert.True(player.StartAttack(null, false));
                        GameStart.RunFrames(4);
                        Assert.False(player.InAttack());
                        return target.GetComponent<Character>().m_lastHit.m_damage.m_pickaxe;
                    }
                    finally
                    {
                        Drop(player, pickaxe);
                        Object.Destroy(target);
                        // The target and pickaxe are removed and stamina refilled whatever the
                        // outcome.
                        player.AddStamina(100f);
                    }
                }
                case "MW_RingHearth":
                {
                    // Rested, a moment later rested again: the restarted rest's length.
                    int rested = "Rested".GetStableHashCode();
                    player.GetSEMan().AddStatusEffect(rested);
                    GameStart.RunFrames(2);
                    // Adding Rested again with the reset flag returns the effect with its
                    // restarted length, which is the reading; the effect is then removed.
                    float ttl = player.GetSEMan().AddStatusEffect(rested, true).m_ttl;
                    player.GetSEMan().RemoveStatusEffect(rested);
                    return ttl;
                }
                default:
                {
                    // A hit on the shield, raised past its parry window: the damage the block took off.
                    ItemDrop.ItemData shield = TestGame.Add(player, "ShieldWood");
                    try
                    {
                        player.EquipItem(shield);
                        player.m_blocking = true;
                        // Blocking is held for twenty frames before the blockable hit of 15. The
                        // reading is 15 minus what got through, so 5 through means 10 blocked.
                        GameStart.RunFrames(20);
                        player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 15f }, m_blockable = true });
                        return 15f - player.m_lastHit.GetTotalDamage();
                    }
                    finally
                    {
                        player.m_blocking = false;
                        Drop(player, shield);
                        // Health is restored for later tests.
                        player.Heal(100f, false);
                    }
                }
            }
        }

        [Fact]
        public void TheForagerCharmPicksOneMoreOnAQuarterOfPicks()
        {
            Player player = _game.Player;
            ItemDrop.ItemData charm = TestGame.Add(player, "MW_ForagerCharm");
            try
            {
                // Without the charm, 40 picks give exactly 40 items.
                Assert.Equal(40, TestGame.Pick(player, 40));
                Assert.True(player.EquipItem(charm));
                // Seed 27 is used twice. The first pass counts how many of 40 draws fall under the
                // extra chance, and the reseed replays those draws for the picks. The picks must
                // then give 40 plus that count, which matches only if each pick takes one draw in
                // turn.
                UnityEngine.Random.InitState(27);
                int extra = Enumerable.Range(0, 40).Count(_ => UnityEngine.Random.value < TrinketRules.ForagerExtraChance);
                Assert.True(extra > 0);
                UnityEngine.Random.InitState(27);
                Assert.Equal(40 + extra, TestGame.Pick(player, 40));
            }
            finally
            {
                Drop(player, charm);
            }
        }

        [Fact]
        public void TurningTrinketsOffDisablesTheRecipesAndTheEffects()
        {
            var setting = (Setting<bool>)Settings.Find("equipment.trinkets");
            Player player = _game.Player;
            ItemDrop.ItemData band = TestGame.Add(player, "MW_SeafarerBand");
            try
            {
                player.EquipItem(band);
                Assert.True(setting.TrySetLocal(false, out _));
                var recipes = GameStart.Recipes().Where(r => Names.Contains(r.m_item.gameObject.name)).ToList();
                // All eight recipes stay registered but are disabled.
                Assert.Equal(8, recipes.Count);
                Assert.All(recipes, r => Assert.False(r.m_enabled));
                // With the setting off, the worn band gives no speed; turned on again, speed is 2
                // times 1.15.
                Assert.Equal(2f, Swim(player).Speed);
                Assert.True(setting.TrySetLocal(true, out _));
                Assert.All(recipes, r => Assert.True(r.m_enabled));
                Assert.Equal(2.3f, Swim(player).Speed, 4);
            }
            finally
            {
                // The setting is forced back on so later tests find the trinkets enabled.
                setting.TrySetLocal(true, out _);
                Drop(player, band);
                player.AddStamina(100f);
            }
        }
    }
}
