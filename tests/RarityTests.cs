/*
 * Exercises rarity across the game. Live tests craft, cook, kill bosses and wild creatures, open a
 * world chest and the inventory window, and bind items to players. They check which items gain a
 * tier, how the tier scales damage and durability, and how it shows in the slot. A config test
 * checks that old craft defaults are migrated only once. Live tests change config through
 * TestGame.Set and boss keys through Bosses, keep the returned undo actions and run them in
 * finally. The closing theories feed RarityRules fixed draws to pin tier caps, chance sums, loot
 * bumps, the effective multiplier, stored-value clamping and the end-game list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CyriBex.Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment.Tests
{
    [Collection("game")]
    public class RarityTests
    {
        /// <summary>
        /// Bosses sets all seven global keys and returns an action that removes them again.
        /// </summary>
        private static readonly string[] BossKeys =
            { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        private readonly GameFixture _game;
        public RarityTests(GameFixture game) { _game = game; }

        internal static Action Bosses()
        {
            foreach (string key in BossKeys) ZoneSystem.instance.SetGlobalKey(key);
            // The undo removes the keys straight from m_globalKeys, so callers can run it in
            // finally next to their config undos.
            return () => { foreach (string key in BossKeys) ZoneSystem.instance.m_globalKeys.Remove(key); };
        }

        /// <summary>
        /// Reads the item's stored rarity and returns the multiplier it should show. That is the
        /// tier's Stat bonus passed through Effective with the roll that roll selects.
        /// </summary>
        private static float Expected(ItemDrop.ItemData item, Func<RarityData, float> roll)
        {
            Assert.True(RarityRules.TryRead(item.m_customData, out RarityData r));
            return RarityRules.Effective(RarityRules.Defs[(int)r.Tier].Stat, roll(r));
        }

        [Fact]
        public void CraftedWeaponsRollATierThatScalesTheirDamageAndNoneAtZeroChance()
        {
            Player player = _game.Player;
            // PerBoss starts as a no-op, so finally can call it even when the test fails before
            // that setting is changed.
            Action chance = TestGame.Set("rarity_craft_chance", 100f), bosses = Bosses(), perBoss = () => { };
            try
            {
                // From this seed all three roll above Common, so each carries its tier's inscriptions.
                UnityEngine.Random.InitState(7);
                // Each crafted item needs a rarity, the tier's inscription count and the stored
                // damage key. Slash and chop must equal base times the multiplier to three
                // decimals, and max durability must equal base times its multiplier to two. The
                // item is then removed.
                foreach (string name in new[] { "SwordIron", "AxeFlint", "Hammer" })
                {
                    ItemDrop.ItemData item = TestGame.Craft(player, name);
                    Assert.True(Rarity.TryGet(item, out RarityData rarity), name);
                    Assert.True(Inscriptions.TryGet(item, out InscriptionState inscribed), name);
                    Assert.Equal(InscriptionRules.CountFor(rarity.Tier), inscribed.Count);
                    Assert.True(item.m_customData.ContainsKey(RarityRules.DamageKey));
                    float mult = Expected(item, r => r.Damage);
                    HitData.DamageTypes dealt = item.GetDamage(item.m_quality, 0f), base_ = item.m_shared.m_damages;
                    Assert.Equal(base_.m_slash * mult, dealt.m_slash, 3);
                    Assert.Equal(base_.m_chop * mult, dealt.m_chop, 3);
                    Assert.Equal(item.m_shared.m_maxDurability * RarityRules.Effective(RarityRules.Defs[(int)rarity.Tier].Durability, rarity.Durability), item.GetMaxDurability(), 2);
                    player.GetInventory().RemoveItem(item);
                }
                ItemDrop.ItemData mace = TestGame.Craft(player, "MaceBronze");
                // Rare is set by hand with a durability roll of 1. Upgrading keeps it and leaves
                // current durability at the new maximum.
                Rarity.Set(mace, new RarityData { Tier = Tier.Rare, Durability = 1f });
                mace = TestGame.Craft(player, "MaceBronze", upgrade: mace);
                Assert.Equal((2, 150f * 1.25f), (mace.m_quality, mace.m_durability)); // quality 2's 150, times Rare's full durability share
                player.GetInventory().RemoveItem(mace);
                TestGame.Set("rarity_craft_chance", 0f);
                // With both the base chance and the per-boss share at zero, a craft yields no
                // rarity even with every boss key set.
                perBoss = TestGame.Set("rarity_craft_per_boss", 0f); // each boss adds its share on top of the base chance
                ItemDrop.ItemData plain = TestGame.Craft(player, "SwordIron");
                Assert.False(Rarity.TryGet(plain, out _));
                player.GetInventory().RemoveItem(plain);
            }
            finally { chance(); perBoss(); bosses(); }
        }

        [Fact]
        public void CookingAtAStationTiersTheGearItHandsOverButNeverAMeal()
        {
            Action chance = TestGame.Set("rarity_craft_chance", 100f), bosses = Bosses();
            GameObject go = Object.Instantiate(TestGame.Prefab("piece_cookingstation_iron"), new Vector3(50f, 0f, 0f), Quaternion.identity);
            var station = go.GetComponent<CookingStation>();
            // Both conversions are inserted at the front, so they are tried before the station's
            // own recipes. Cooked goes in last and so takes index 0. Finally removes both.
            var forged = new CookingStation.ItemConversion { m_from = TestGame.Prefab("Iron").GetComponent<ItemDrop>(), m_to = TestGame.Prefab("SwordIron").GetComponent<ItemDrop>(), m_cookTime = 1f };
            var cooked = new CookingStation.ItemConversion { m_from = TestGame.Prefab("SerpentMeat").GetComponent<ItemDrop>(), m_to = TestGame.Prefab("SerpentMeatCooked").GetComponent<ItemDrop>(), m_cookTime = 1f };
            station.m_conversion.Insert(0, forged);
            station.m_conversion.Insert(0, cooked);
            var made = new List<ItemDrop>();
            try
            {
                foreach (string raw in new[] { "Iron", "SerpentMeat" })
                {
                    // A snapshot of the existing drops lets the items this cook hands over be
                    // found by set difference.
                    var before = Object.FindObjectsOfType<ItemDrop>().ToList();
                    // The raw item is added, frames run so the one-second cook can finish, and
                    // then the finished item is taken off.
                    station.RPC_AddItem(_game.Player.GetPlayerID(), raw);
                    GameStart.RunFrames(6, 1f);
                    station.RPC_RemoveDoneItem(0L, go.transform.position);
                    made.AddRange(Object.FindObjectsOfType<ItemDrop>().Except(before));
                }
                ItemDrop sword = made.Single(d => d.m_itemData.m_dropPrefab.name == "SwordIron");
                ItemDrop meal = made.Single(d => d.m_itemData.m_dropPrefab.name != "SwordIron");
                // The forged sword gains a rarity and has durability equal to its new maximum. The
                // cooked meat gets no rarity.
                Assert.True(Rarity.TryGet(sword.m_itemData, out _));
                Assert.Equal(sword.m_itemData.GetMaxDurability(), sword.m_itemData.m_durability);
                Assert.False(Rarity.TryGet(meal.m_itemData, out _));
            }
            finally
            {
                chance(); bosses();
                station.m_conversion.Remove(forged);
                station.m_conversion.Remove(cooked);
                foreach (ItemDrop drop in made) Object.Destroy(drop.gameObject);
                Object.Destroy(go);
            }
        }

        [Fact]
        public void AnItemBoundToAnotherPlayerCannotBeEquipped()
        {
            Player player = _game.Player;
            ItemDrop.ItemData item = player.GetInventory().AddItem(TestGame.Prefab("SwordIron"), 1);
            try
            {
                // An owner id one above the player's binds the item to someone else, so equipping
                // fails and the item stays unequipped. Rebinding it to the player lets it equip,
                // and it is unequipped before removal.
                RarityRules.WriteOwner(item.m_customData, player.GetPlayerID() + 1, "Other");
                Assert.False(player.EquipItem(item, false));
                Assert.False(item.m_equipped);
                RarityRules.WriteOwner(item.m_customData, player.GetPlayerID(), player.GetPlayerName());
                Assert.True(player.EquipItem(item, false));
                player.UnequipItem(item, false);
            }
            finally { player.GetInventory().RemoveItem(item); }
        }

        private static Character Spawn(string prefab, Vector3 at) => Object.Instantiate(TestGame.Prefab(prefab), at, Quaternion.identity).GetComponent<Character>();

        private static List<ItemDrop> Kill(Character creature, Player by)
        {
            // Deals two slash hits, half and then all of max health, each with by as the attacker
            // so the kill is credited to that player. It asserts death and returns only the drops
            // that appeared.
            var before = Object.FindObjectsOfType<ItemDrop>().ToList();
            foreach (float share in new[] { 0.5f, 1f })
            {
                var hit = new HitData();
                hit.m_damage.m_slash = creature.GetMaxHealth() * share;
                hit.SetAttacker(by);
                creature.ApplyDamage(hit, false, false);
            }
            Assert.True(creature.IsDead());
            return Object.FindObjectsOfType<ItemDrop>().Except(before).ToList();
        }

        [Theory]
        [InlineData("", Tier.Mythic, false)]
        [InlineData("Fader", Tier.Ascendant, true)]
        public void AKilledBossDropsItsTierCreditedToTheTopDamageDealer(string endGame, Tier tier, bool bound)
        {
            Player player = _game.Player;
            // Boss and end-game drop chances are certain and creature loot is off, so only the
            // boss path can tier a drop. The end-game list is the one variable.
            var undo = new[] { TestGame.Set("rarity_boss_drop_chance", 100f), TestGame.Set("rarity_endgame_drop_chance", 100f), TestGame.Set("rarity_endgame_bosses", endGame), TestGame.Set("rarity_creature_chance", 0f) };
            Character boss = Spawn("Fader", new Vector3(60f, 0f, 0f));
            List<ItemDrop> drops = null;
            try
            {
                drops = Kill(boss, player);
                // Exactly one drop has a rarity and an empty GemKey. With an empty list Fader
                // gives Mythic, unbound. With Fader on the list it gives Ascendant, bound to the
                // killer's id.
                ItemDrop gear = Assert.Single(drops, d => Rarity.TryGet(d.m_itemData, out _) && Enchant.GemKey(d.m_itemData) == "");
                Assert.True(Rarity.TryGetTier(gear.m_itemData, out Tier dropped));
                Assert.Equal(tier, dropped);
                Assert.Equal(bound, RarityRules.TryReadOwner(gear.m_itemData.m_customData, out long owner, out _));
                if (bound) Assert.Equal(player.GetPlayerID(), owner);
            }
            finally
            {
                foreach (Action a in undo) a();
                foreach (ItemDrop d in drops ?? new List<ItemDrop>()) Object.Destroy(d.gameObject);
                Object.Destroy(boss.gameObject);
            }
        }

        /// <summary>A wild creature of the open world, as the game's spawners place one.</summary>
        internal static Character Wild(Vector3 at)
        {
            var go = new GameObject("Boar");
            go.transform.position = at;
            // The object is built inactive, so health, faction, AI and the drop component are all
            // in place before Unity runs Awake on SetActive(true).
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var creature = go.AddComponent<Character>();
            creature.m_health = 100f;
            creature.m_faction = Character.Faction.Monsters;
            go.AddComponent<MonsterAI>().m_character = creature;
            go.AddComponent<CharacterDrop>();
            go.SetActive(true);
            return creature;
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 0)]
        public void OnlyAWildCreatureNotSpawnedByAProjectileDropsCreatureLoot(bool byProjectile, int loot)
        {
            // Creature loot is certain and elite drops are off, so each tiered drop without a gem
            // key counts as creature loot.
            var undo = new[] { TestGame.Set("rarity_creature_chance", 100f), TestGame.Set("rarity_elite_drop_chance", 0f) };
            var at = new Vector3(70f, 0f, 0f);
            Character wild = Wild(at), creature = wild;
            GameObject shot = Object.Instantiate(TestGame.Prefab("arrow_projectile"), at, Quaternion.identity);
            List<ItemDrop> drops = null;
            try
            {
                if (byProjectile)
                {
                    // The wild creature becomes the arrow's spawn-on-hit, and triggering it spawns
                    // a new character, found by comparing all characters before and after. That
                    // spawned copy must drop no tiered loot, while a wild one drops exactly one.
                    shot.GetComponent<Projectile>().m_spawnOnHit = wild.gameObject;
                    var before = Character.GetAllCharacters().ToList();
                    shot.GetComponent<Projectile>().SpawnOnHit(null, null, Vector3.up);
                    creature = Character.GetAllCharacters().Except(before).Single();
                }
                drops = Kill(creature, _game.Player);
                Assert.Equal(loot, drops.Count(d => Rarity.TryGet(d.m_itemData, out _) && Enchant.GemKey(d.m_itemData) == ""));
            }
            finally
            {
                foreach (Action a in undo) a();
                foreach (ItemDrop d in drops ?? new List<ItemDrop>()) Object.Destroy(d.gameObject);
                Object.Destroy(creature.gameObject);
                Object.Destroy(wild.gameObject);
                Object.Destroy(shot);
            }
        }

        [Fact]
        public void ARareSlotGetsARingInRaresColourAndACommonOneNone()
        {
            Player player = _game.Player;
            ItemDrop.ItemData rare = TestGame.Add(player, "SwordIron"), common = TestGame.Add(player, "AxeFlint");
            try
            {
                // The Rare and Common tiers are set by hand, so no roll is involved.
                Rarity.Set(rare, new RarityData { Tier = Tier.Rare });
                Rarity.Set(common, new RarityData { Tier = Tier.Common });
                // The player opens the inventory window.
                InventoryGui.instance.Show(null);
                GameStart.RunFrames(1);
                // Slot finds the player-grid element at the item's grid position. Ring returns the
                // Ring image under its CyriBex.Rarity child only while that child is active, and
                // null otherwise.
                InventoryElement Slot(ItemDrop.ItemData item) => InventoryGui.instance.m_playerGrid.m_elements.Single(e => e.m_pos.x == item.m_gridPos.x && e.m_pos.y == item.m_gridPos.y);
                Image Ring(ItemDrop.ItemData item)
                {
                    Transform root = Slot(item).transform.Find("CyriBex.Rarity");
                    return root != null && root.gameObject.activeSelf ? root.Find("Ring").GetComponent<Image>() : null;
                }
                // The expected colour is parsed from Rare's hex in RarityStyle. The Common slot
                // must have no active ring.
                Assert.True(ColorUtility.TryParseHtmlString(RarityStyle.Hex(Tier.Rare), out Color colour));
                Assert.Equal(colour, Ring(rare).color);
                Assert.Null(Ring(common));
                // Core's tooltip on the cell shows the item in it.
                Assert.True(CyriBex.Core.ItemTips.TryGet(Slot(rare).GetComponent<UITooltip>(), out ItemDrop.ItemData shown) && shown == rare);
            }
            finally
            {
                // The window is hidden and both items are removed even if an assert failed.
                InventoryGui.instance.Hide();
                TestGame.Remove(player, rare, common);
            }
        }

        private static Container WorldChest(Vector3 at)
        {
            var go = new GameObject("TreasureChest_meadows");
            go.transform.position = at;
            // The chest is built inactive, so its drop table of exactly two Wood is in place
            // before activation.
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var chest = go.AddComponent<Container>();
            chest.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = TestGame.Prefab("Wood"), m_stackMin = 2, m_stackMax = 2, m_weight = 1f });
            go.SetActive(true);
            return chest;
        }

        [Fact]
        public void AWorldChestGainsARecipeItemAndRollsItsRarityOnFirstOpenOnly()
        {
            Player player = _game.Player;
            // Chest items and craft rarity are certain and gem chance is zero, so any added item
            // is an MW_ item that can roll a tier.
            var undo = new[] { TestGame.Set("chest_item_chance", 100f), TestGame.Set("rarity_craft_chance", 100f), TestGame.Set("gem_chest_chance", 0f) };
            Container chest = null;
            try
            {
                chest = WorldChest(new Vector3(80f, 0f, 0f));
                List<ItemDrop.ItemData> items = chest.GetInventory().GetAllItems();
                // On creation the chest holds an MW_ item, but nothing has a rarity yet. Opening
                // it rolls a tier for exactly one item.
                Assert.Contains(items, i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("MW_", StringComparison.Ordinal));
                Assert.DoesNotContain(items, i => Rarity.TryGet(i, out _));
                Assert.True(chest.Interact(player, false, false));
                Assert.Single(items, i => Rarity.TryGet(i, out _));
                InventoryGui.instance.Hide();
                // Once emptied and reopened, the chest stays empty, so the fill and the roll
                // happen on the first open only. The window is hidden after each open.
                chest.GetInventory().RemoveAll();
                Assert.True(chest.Interact(player, false, false));
                Assert.Empty(chest.GetInventory().GetAllItems());
                InventoryGui.instance.Hide();
            }
            finally
            {
                foreach (Action a in undo) a();
                if (chest != null) Object.Destroy(chest.gameObject);
            }
        }

        [Fact]
        public void AConfigFileHoldingTheOldCraftDefaultsIsMigratedOnce()
        {
            // Marking the migration undone and saving the old defaults, 1 and 0.5, must make them
            // read 3 and 1.5 after a restart. Setting 1 again and restarting then keeps 1, because
            // the migration ran. The last lines put the migrated value back in the file.
            TestGame.Config.TryGetEntry("Migrations", "rarity_craft_defaults_raised", out ConfigEntry<bool> done);
            done.Value = false;
            TestGame.Set("rarity_craft_chance", 1f);
            TestGame.Set("rarity_craft_per_boss", 0.5f);
            TestGame.Config.Save();
            _game.Restart();
            Assert.True(TestGame.Config.TryGetEntry("Settings", "rarity_craft_chance", out ConfigEntry<float> chance));
            TestGame.Config.TryGetEntry("Settings", "rarity_craft_per_boss", out ConfigEntry<float> per);
            Assert.Equal((3f, 1.5f), (chance.Value, per.Value));
            chance.Value = 1f;
            TestGame.Config.Save();
            _game.Restart();
            TestGame.Config.TryGetEntry("Settings", "rarity_craft_chance", out chance);
            Assert.Equal(1f, chance.Value);
            chance.Value = 3f;
            TestGame.Config.Save();
        }

        // ---- the rules the jobs rest on ----

        private static Func<float> Draws(params float[] values)
        {
            // Each call returns the next value in order. Reading past the end throws, so a rule
            // that draws more often than expected fails the test.
            int i = 0;
            return () => values[i++];
        }

        [Theory]
        [InlineData(0, 0.999f, Tier.Common)]            // no bosses: the cap is Common
        [InlineData(0b11, 0.999f, Tier.Uncommon)]       // two bosses open Uncommon
        [InlineData(0b1101111, 0.999f, Tier.Rare)]      // a broken run earns nothing past its break
        [InlineData(0b1111111, 0.999f, Tier.Mythic)]    // all seven: Mythic, never Ascendant
        [InlineData(0b1111111, 0.1f, Tier.Common)]      // halving weights: the low draw is Common
        public void CraftRollsPickUnderTheEarnedCap(int bosses, float pick, Tier tier)
        {
            // The first draw, 0, passes the certain chance check. The second picks the tier. The
            // last four become Damage, Armor, Block and Durability, in that order. For example,
            // 0b1101111 has four low bits before a clear one, so it caps at Rare like an unbroken
            // run of four.
            RarityData? rolled = RarityRules.RollCraft(bosses, 100f, 0f, Draws(0f, pick, 0.1f, 0.2f, 0.3f, 0.4f));
            Assert.Equal(tier, rolled.Value.Tier);
            Assert.Equal((0.1f, 0.2f, 0.3f, 0.4f), (rolled.Value.Damage, rolled.Value.Armor, rolled.Value.Block, rolled.Value.Durability));
        }

        [Theory]
        [InlineData(0, 3f, 1.5f, 0.029f, true)]
        [InlineData(0, 3f, 1.5f, 0.03f, false)]
        [InlineData(0b11, 3f, 1.5f, 0.059f, true)]      // 3 + 2 × 1.5 percent
        [InlineData(0b1111111, 0f, 50f, 0.9999f, true)] // capped at 100%
        public void CraftChanceAddsAShareForEachBossAndClampsAtCertainty(int bosses, float basePct, float perBoss, float draw, bool passes)
        {
            // The chance is the base plus the per-boss share for each boss, clamped at 100
            // percent, and passes when the draw falls below it. At 3 percent, 0.029 passes but
            // 0.03 does not. Seven bosses at 50 each make 350, clamped to 100, so 0.9999 passes.
            Assert.Equal(passes, RarityRules.RollCraft(bosses, basePct, perBoss, Draws(draw, 0f, 0f, 0f, 0f, 0f)).HasValue);
        }

        [Theory]
        [InlineData(Tier.Rare, 0, false, 0f, Tier.Common)]          // loot is trimmed to its cap
        [InlineData(Tier.Common, 0b1111111, true, 0f, Tier.Uncommon)] // luck bumps one step
        [InlineData(Tier.Rare, 0b1111111, true, 0f, Tier.Rare)]       // but never past Rare
        [InlineData(Tier.Uncommon, 0b1111, false, 0.2f, Tier.Rare)]   // a find chance bumps on a low roll
        [InlineData(Tier.Uncommon, 0b1111, false, 0.6f, Tier.Uncommon)] // a find chance above 0.5 is void
        public void LootBumpsAreCappedAtTheLootCap(Tier tier, int bosses, bool lucky, float find, Tier expected)
        {
            // With the last argument fixed at 0.1, a find value of 0.2 bumps Uncommon to Rare,
            // while 0.6 leaves it. Luck raises Common one step but leaves Rare at Rare.
            Assert.Equal(expected, RarityRules.BumpLootTier(tier, bosses, lucky, find, 0.1f));
        }

        [Theory]
        [InlineData(1.10f, -1f, 1.05f)]
        [InlineData(1.10f, 1f, 1.10f)]
        [InlineData(1.10f, 7f, 1.10f)]
        public void EffectiveMultiplierGivesHalfToAllOfTheTierBonus(float tier, float roll, float expected)
        {
            // A roll of -1 gives half of the 0.10 bonus, so 1.05. A roll of 1 gives the full
            // bonus. A roll of 7 gives no more than 1, so rolls above 1 count as 1.
            Assert.Equal(expected, RarityRules.Effective(tier, roll), 4);
        }

        [Fact]
        public void StoredRarityReadsBackClampedAndLegacyEpicReadsRare()
        {
            var data = new Dictionary<string, string>();
            // Reading back clamps the rolls: Damage 1.7 becomes 1, Armor -1 becomes 0, Block is
            // cut to three decimals, 0.123, and Durability stays 0.5. "Epic" reads as Rare, and an
            // unknown name makes TryRead fail. Clear removes every entry, leaving the dictionary
            // empty.
            RarityRules.Write(data, new RarityData { Tier = Tier.Legendary, Damage = 1.7f, Armor = -1f, Block = 0.12345f, Durability = 0.5f });
            Assert.True(RarityRules.TryRead(data, out RarityData r));
            Assert.Equal((Tier.Legendary, 1f, 0f, 0.123f, 0.5f), (r.Tier, r.Damage, r.Armor, r.Block, r.Durability));
            data[RarityRules.TierKey] = "Epic";
            Assert.Equal(Tier.Rare, RarityRules.TierOf(data));
            data[RarityRules.TierKey] = "Shiny";
            Assert.False(RarityRules.TryRead(data, out _));
            RarityRules.Clear(data);
            Assert.Empty(data);
        }

        [Theory]
        [InlineData("Fader", "Fader,FrozenKing", true)]
        [InlineData("FrozenKing_p3", "FrozenKing", true)]
        [InlineData("FrozenKing", "FrozenKing", false)]
        [InlineData("Fader", "", false)]
        public void EndGameListMatchesOnlyTheFinalFrozenKingPhase(string prefab, string list, bool endGame)
        {
            // Only listed prefabs count as end-game. FrozenKing counts only in its _p3 form, and
            // an empty list matches nothing.
            Assert.Equal(endGame, RarityRules.RollsEndGame(prefab, list));
        }
    }
}
