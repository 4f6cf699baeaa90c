/*
 * Checks the equipment catalog twice over: as it stands in a started game, and as pure rules. The
 * in-game checks read prefabs, recipes and cooking conversions straight out of ObjectDB and
 * ZNetScene once the shared fixture has built them. One test tears the game down and restarts it
 * with a Harmony prefix on ObjectDB.Awake that removes a donor, then tears down and restarts again
 * so later tests see the full catalog. The rule tests call PeerRatio, requirement merging,
 * dependency ordering and registration directly on hand-built rows and a fixed table of peer
 * values, with no game state involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.Host;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Material = CyriBex.Equipment.EquipmentRecipeRules.Material;
using RecipeRule = CyriBex.Equipment.EquipmentRecipeRules.Recipe;
using Shared = ItemDrop.ItemData.SharedData;

namespace CyriBex.Equipment.Tests
{
    /// <summary>
    /// Sharing the "game" collection makes xUnit run these tests one at a time with the other game
    /// classes and hand them the same GameFixture, since they all change one ObjectDB, player and
    /// settings store.
    /// </summary>
    [Collection("game")]
    public class CatalogTests
    {
        /// <summary>
        /// The started game shared with the other classes; its player is the one the crafting
        /// checks craft with.
        /// </summary>
        private readonly GameFixture _game;
        public CatalogTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Null-propagating lookup: a missing prefab or ItemDrop yields null instead of throwing,
        /// and the next assertion then fails on it.
        /// </summary>
        private static Shared Item(string name) => ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
        /// <summary>
        /// Matches by the recipe object's name ("Recipe_" + prefab), not by its output, so disabled
        /// catalog recipes are found too; null entries are skipped and a missing recipe gives null.
        /// </summary>
        private static Recipe RecipeOf(string prefab) => ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.name == "Recipe_" + prefab);
        /// <summary>
        /// Renders requirements in list order as "item:amount/perLevel", with a trailing U for
        /// upgrader resources, so one string comparison checks content and order together, e.g.
        /// "Wood:2/1".
        /// </summary>
        private static string Resources(Recipe recipe) =>
            string.Join(",", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount + "/" + r.m_amountPerLevel + (r.m_upgraderResource ? "U" : "")));

        [Fact]
        public void TheStartBuildsEveryCatalogRowWithStatsIconAndRecipe()
        {
            // Every catalog row must come out of the build as a registered, named, iconed item,
            // and crafted rows must also have a recipe that is on.
            foreach (ItemDef row in ItemCatalogRules.Definitions)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(row.Prefab);
                Assert.True(prefab != null, row.Prefab + " is not in the item database");
                // The same object must sit in both ObjectDB and ZNetScene, so item lookups and
                // network spawning resolve to one prefab.
                Assert.Same(prefab, ZNetScene.instance.GetPrefab(row.Prefab));
                Shared shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal(row.Title, shared.m_name);
                Assert.True(shared.m_icons.Length > 0 && shared.m_icons[0] != null, row.Prefab + " has no icon");
                // Rows without a craft recipe are only checked for prefab, name and icon.
                if (row.HasCraftRecipe)
                    Assert.True(RecipeOf(row.Prefab)?.m_enabled == true, row.Prefab + " has no enabled recipe");
            }
            // Socket gems come from SocketRules rather than the catalog rows, yet they must be in
            // the item database as well.
            Assert.All(SocketRules.Gems, gem => Assert.True(ObjectDB.instance.GetItemPrefab(gem.Prefab) != null, gem.Prefab));

            // A knife: stats from its donor-peer times the row's ratios, the donor's requirements with the row's
            // amounts, one station level above the peer's.
            Shared knife = Item("MW_KnifeHearthflint"), flint = Item("KnifeFlint");
            Assert.Equal(flint.m_itemType, knife.m_itemType);
            // Ratio 1.7 applies to both slash and pierce: the donor knife's slash of 10 (asserted
            // below) becomes 17.
            Assert.Equal(flint.m_damages.m_slash * 1.7f, knife.m_damages.m_slash, 3);
            Assert.Equal(flint.m_damages.m_pierce * 1.7f, knife.m_damages.m_pierce, 3);
            Assert.Equal(flint.m_attack.m_attackStamina * 1.25f, knife.m_attack.m_attackStamina, 3);
            // The donor recipe is found by its output item, while the catalog one is found by
            // name.
            Recipe knifeRecipe = RecipeOf("MW_KnifeHearthflint"), flintRecipe = ObjectDB.instance.GetRecipe(TestGame.Item("KnifeFlint"));
            Assert.Same(flintRecipe.m_craftingStation, knifeRecipe.m_craftingStation);
            // The clone needs the same crafting station as the peer, one level higher.
            Assert.Equal(flintRecipe.m_minStationLevel + 1, knifeRecipe.m_minStationLevel);
            // Donor requirement order with the row's own amounts and per-level values.
            Assert.Equal("Wood:2/1,Flint:4/2,LeatherScraps:2/1", Resources(knifeRecipe));
            // The donor is untouched: its own name, damage and data.
            Assert.NotSame(flint, knife);
            Assert.NotEqual("Hearthflint Dirk", flint.m_name);
            // The donor still has 10 slash, which shows the ratios went onto a separate copy of
            // the shared data.
            Assert.Equal(10f, flint.m_damages.m_slash);

            // A food cloned from one dish takes its nutrition from another (its peer) and is cooked at the peer's station.
            Shared cake = Item("MW_FoodHoneyCapcake"), jam = Item("QueensJam");
            // A quarter of the jam's food and stamina, with its burn time unchanged.
            Assert.Equal(jam.m_food * 0.25f, cake.m_food, 3);
            Assert.Equal(jam.m_foodStamina * 0.25f, cake.m_foodStamina, 3);
            Assert.Equal(jam.m_foodBurnTime, cake.m_foodBurnTime, 3);
            // MushroomOmelette must still read 28 food after the catalog build.
            Assert.Equal(28f, Item("MushroomOmelette").m_food);
            Recipe cakeRecipe = RecipeOf("MW_FoodHoneyCapcake");
            Assert.Equal("piece_cauldron", cakeRecipe.m_craftingStation.name);
            // Each craft yields 4 cakes, and every per-level amount is 0.
            Assert.Equal(4, cakeRecipe.m_amount);
            Assert.Equal("Honey:8/0,Mushroom:6/0,Dandelion:1/0", Resources(cakeRecipe));

            // Both cooking stations need the raw-to-seared tendril conversion; m_from and m_to are
            // null-checked so an empty conversion entry can't throw inside the predicate.
            foreach (string station in new[] { "piece_cookingstation", "piece_cookingstation_iron" })
                Assert.Contains(ZNetScene.instance.GetPrefab(station).GetComponent<CookingStation>().m_conversion,
                    c => c.m_from?.name == "MW_TendrilRaw" && c.m_to?.name == "MW_TendrilSeared");
        }

        [Fact]
        public void SwitchingCatalogRecipesOffAndOnDisablesAndEnablesThem()
        {
            // The cast throws if the key holds a setting of another type.
            var setting = (Setting<bool>)Settings.Find("equipment.catalog_recipes");
            try
            {
                // TrySetLocal returns true only when the value is accepted; the frame that follows
                // gives the change time to reach the recipes before they are read.
                Assert.True(setting.TrySetLocal(false, out _));
                GameStart.RunFrames(1);
                Assert.All(ItemCatalogRules.Definitions.Where(r => r.HasCraftRecipe), r => Assert.False(RecipeOf(r.Prefab).m_enabled, r.Prefab));
                // Craft returns null when nothing could be crafted.
                Assert.Null(TestGame.Craft(_game.Player, "MW_KnifeHearthflint"));
                Assert.True(setting.TrySetLocal(true, out _));
                GameStart.RunFrames(1);
                Assert.All(ItemCatalogRules.Definitions.Where(r => r.HasCraftRecipe), r => Assert.True(RecipeOf(r.Prefab).m_enabled, r.Prefab));
                // An enabled recipe crafts at its own station of its level only.
                Assert.Null(TestGame.Craft(_game.Player, "MW_KnifeHearthflint", station: "forge"));
                // One station level below the recipe's minimum must fail as well.
                Assert.Null(TestGame.Craft(_game.Player, "MW_KnifeHearthflint", level: RecipeOf("MW_KnifeHearthflint").m_minStationLevel - 1));
                // Default station and level succeed; the crafted knife is then removed so the
                // player's inventory is left as it was found.
                ItemDrop.ItemData knife = TestGame.Craft(_game.Player, "MW_KnifeHearthflint");
                Assert.NotNull(knife);
                TestGame.Remove(_game.Player, knife);
            }
            finally { setting.TrySetLocal(true, out _); }
        }

        /// <summary>Another plug-in takes ShieldSerpentscale out of the item database before the catalog builds.</summary>
        [Fact]
        public void ARowWhoseDonorIsAbsentIsSkippedWithAWarning()
        {
            // A Harmony instance with its own id, so UnpatchAll(other.Id) later removes only this
            // test's patch.
            var other = new Harmony("tests.absent-donor");
            try
            {
                // The game has to be down before patching, so the prefix runs on the next
                // ObjectDB.Awake.
                GameStart.Teardown();
                // The prefix runs before Awake and removes the donor from m_items before the
                // catalog reads it.
                other.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), prefix: new HarmonyMethod(typeof(CatalogTests), nameof(DropSerpentShield)));
                _game.Start();
                Assert.Null(ObjectDB.instance.GetItemPrefab("MW_ShieldAbyssal"));
                // The warning names both the skipped row and the missing donor.
                Assert.Contains(GameStart.Warnings, w => w.Contains("MW_ShieldAbyssal donor: ShieldSerpentscale"));
                // Every warning mentions MW_ShieldAbyssal, so no other row was reported.
                Assert.All(GameStart.Warnings, w => Assert.Contains("MW_ShieldAbyssal", w));
                Assert.All(ItemCatalogRules.Definitions.Where(r => r.Prefab != "MW_ShieldAbyssal"),
                    r => Assert.True(ObjectDB.instance.GetItemPrefab(r.Prefab) != null, r.Prefab));
            }
            finally
            {
                GameStart.Teardown();
                // Unpatching comes before the restart, so the rebuilt game has the serpent shield
                // and a full catalog again for later tests.
                other.UnpatchAll(other.Id);
                _game.Start();
            }
        }

        /// <summary>
        /// Harmony passes the patched ObjectDB through the parameter named __instance; null entries
        /// are skipped by the predicate.
        /// </summary>
        private static void DropSerpentShield(ObjectDB __instance) => __instance.m_items.RemoveAll(i => i != null && i.name == "ShieldSerpentscale");

        /// <summary>
        /// Peer values keyed by (peer name, stat). The lookups used below read any missing pair as
        /// 0, e.g. B's food or anyone's poison.
        /// </summary>
        private static readonly Dictionary<(string, ItemStat), float> Live = new Dictionary<(string, ItemStat), float>
        {
            [("A", ItemStat.slash)] = 10f, [("B", ItemStat.slash)] = 30f, [("A", ItemStat.fire)] = 30f, [("B", ItemStat.fire)] = 10f,
            [("A", ItemStat.blockPower)] = 40f, [("B", ItemStat.blockPower)] = 20f,
            [("A", ItemStat.timedBlockBonus)] = 1.5f, [("B", ItemStat.timedBlockBonus)] = 0f,
            [("A", ItemStat.food)] = 10f, [("A", ItemStat.foodStamina)] = 20f, [("A", ItemStat.foodEitr)] = 5f,
        };

        /// <summary>
        /// Traces with A and B from Live: 10 × 1.5 = 15; slash average (10 + 30) / 2 = 20; block
        /// power max(40, 20) = 40; fire averages 20 but neverLower keeps 30; B's bonus of 0 leaves
        /// A's 1.5; without acceptsMaximum a ratio of 2 stays at 10; 10 × 1.25 = 12.5 rounds to 13;
        /// food total 10 + 20 + 5 = 35, halved to 17.5.
        /// </summary>
        [Theory]
        [InlineData(ItemStat.slash, null, 1.5f, false, false, true, false, 15f)]      // peer value times ratio
        [InlineData(ItemStat.slash, "B", 1f, false, false, true, false, 20f)]         // upper peer: the average
        [InlineData(ItemStat.blockPower, "B", 1f, false, false, true, false, 40f)]    // block power keeps the larger
        [InlineData(ItemStat.fire, "B", 1f, false, false, true, true, 30f)]           // neverLower keeps the larger
        [InlineData(ItemStat.timedBlockBonus, "B", 1f, false, false, true, false, 1.5f)] // an upper bonus of 0 is ignored
        [InlineData(ItemStat.slash, null, 2f, false, false, false, false, 10f)]       // held at the peer's own value
        [InlineData(ItemStat.slash, null, 1.25f, true, false, true, false, 13f)]      // rounded away from zero
        [InlineData(ItemStat.food, null, 0.5f, false, true, true, false, 17.5f)]      // food total of all three
        public void APeerRatioReadsItsPeersLiveValues(ItemStat stat, string upper, float ratio, bool round, bool foodTotal,
            bool acceptsMaximum, bool neverLower, float expected)
        {
            // Positional arguments: stat, peer, ratio, upper peer, damage mix (none here), round,
            // foodTotal, acceptsMaximum, a ninth that is true in every case, and neverLower.
            var peer = new PeerRatio(stat, "A", ratio, upper, null, round, foodTotal, acceptsMaximum, true, neverLower);
            Assert.Equal(expected, peer.Read((name, s) => Live.TryGetValue((name, s), out float v) ? v : 0f), 4);
        }

        [Fact]
        public void ADamageMixRescalesByAllAuthoredDamageAndAnEmptyMixThrows()
        {
            float Read(string name, ItemStat s) => Live.TryGetValue((name, s), out float v) ? v : 0f;
            // slash averages 20; authored slash+fire average 40 over the slash mix of 20: times 2.
            Assert.Equal(40f, new PeerRatio(ItemStat.slash, "A", 1f, "B", new[] { ItemStat.slash }).Read(Read), 4);
            // Neither peer authors poison, so both read 0 and the poison-only mix is empty; Read
            // must throw ArgumentException rather than return a value.
            Assert.Throws<ArgumentException>(() => new PeerRatio(ItemStat.slash, "A", 1f, "B", new[] { ItemStat.poison }).Read(Read));
        }

        [Fact]
        public void RequirementsMergeTheRecipeIntoTheDonorsList()
        {
            // Flint 4 and Wood 2 are the row's own materials.
            var recipe = new RecipeRule(1, new Material("Flint", 4), new Material("Wood", 2));
            var donor = new[]
            {
                new CatalogRequirement { Prefab = "Wood", Amount = 5, PerLevel = 1, Recover = true },
                new CatalogRequirement { Prefab = "LeatherScraps", Amount = 3, PerLevel = 2, Recover = true },
                new CatalogRequirement { Prefab = "Iron", Amount = 3, Upgrader = true },
            };
            string Text(IEnumerable<CatalogRequirement> list) => string.Join(",", list.Select(r => r.Prefab + ":" + r.Amount + "/" + r.PerLevel + (r.Upgrader ? "U" : "")));
            // Wood is in both lists, so it takes the recipe's 2 and keeps the donor's per-level 1.
            // LeatherScraps is only in the donor list, so its amount drops to 0 and its per-level
            // 2 stays. The upgrader Iron is kept as it is. Flint is new and is appended as 4/0.
            Assert.Equal("Wood:2/1,LeatherScraps:0/2,Iron:3/0U,Flint:4/0", Text(ItemCatalogRules.Requirements(recipe, donor)));
            var row = new ItemDef("MW_A", "KnifeFlint", "knife", "A", 0xffffffffu, 1f, recipe, "KnifeFlint", 0);
            var station = new[] { new CatalogRequirement { Prefab = "Silver", Amount = 1, PerLevel = 1, Upgrader = true } };
            // For the native list, the donor's upgrader Iron is gone and the station's upgrader
            // Silver is appended after the recipe's Flint.
            Assert.Equal("Wood:2/1,LeatherScraps:0/2,Flint:4/0,Silver:1/1U", Text(ItemCatalogRules.NativeRequirements(row, donor, station)));
        }

        /// <summary>
        /// A knife row whose slash is read from the given peer, KnifeFlint by default.
        /// </summary>
        private static ItemDef Row(string prefab, string donor, string peer = "KnifeFlint") =>
            new ItemDef(prefab, donor, "knife", prefab, 0xffffffffu, 1f, new RecipeRule(1, new Material("Wood", 1)), "KnifeFlint", 0,
                new PeerRatio(ItemStat.slash, peer));

        [Fact]
        public void RowsAreOrderedAfterTheRowsTheyNameAndCyclesAreReported()
        {
            // C and D name each other (C's peer is D, D's donor is C), a cycle; E's donor is C;
            // B's donor is A, listed after it.
            var rows = new[]
            {
                Row("MW_E", "MW_C"), Row("MW_B", "MW_A"), Row("MW_C", "KnifeFlint", "MW_D"), Row("MW_D", "MW_C"), Row("MW_A", "KnifeFlint"),
            };
            var blocked = new List<string>();
            // Only rows with resolvable dependencies are returned, A before B despite input order;
            // blocked rows reach the callback in input order.
            Assert.Equal(new[] { "MW_A", "MW_B" }, ItemCatalogRules.DependencyOrder(rows, r => blocked.Add(r.Prefab)).Select(r => r.Prefab));
            Assert.Equal(new[] { "MW_C", "MW_D", "MW_E" }, blocked);
            // C is part of the cycle itself, while E only waits on C.
            Assert.Equal("Cyclic catalog peers", ItemCatalogRules.BlockedReason(rows[2], rows));
            Assert.Equal("Blocked by MW_C", ItemCatalogRules.BlockedReason(rows[0], rows));
            // Every row is defined before any recipe is added.
            var log = new List<string>();
            // Given E, B, A, with MW_C absent from the set so nothing blocks E, every define must
            // run before any recipe callback, in the order A, B, E.
            ItemCatalogRules.Register(rows.Take(2).Concat(rows.Skip(4)), r => log.Add("define " + r.Prefab), null, (r, on) => log.Add("recipe " + r.Prefab));
            Assert.Equal(new[] { "define MW_A", "define MW_B", "define MW_E", "recipe MW_A", "recipe MW_B", "recipe MW_E" }, log);
        }
    }
}
