/*
 * These tests check that dropped gear of a given tier gets a glow (halo, pillar, light and name
 * label) chosen by tier and distance. The glow goes away once the drop is picked up, nothing is
 * attached on a headless host, and the pure slot-filling rules in LootGlowRules hold. LootGlow is
 * not public, so the tests reach its private static Glows dictionary by reflection. That
 * dictionary is keyed by ItemDrop, and each value's Root, Light and Label fields are read. The
 * first test switches the shared fixture to a rendering device and restarts it, then puts back the
 * Null device and restarts again so later tests see a headless host.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CyriBex.Host;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Candidate = CyriBex.Equipment.LootGlowRules.Candidate;

namespace CyriBex.Equipment.Tests
{
    [Collection("game")]
    public class LootGlowTests
    {
        /// <summary>
        /// Looked up by full name because the type is not public; if it is renamed this is null and
        /// every reflective call below throws.
        /// </summary>
        private static readonly System.Type Glow = typeof(EquipmentPlugin).Assembly.GetType("CyriBex.Equipment.LootGlow");
        private readonly GameFixture _game;
        public LootGlowTests(GameFixture game) { _game = game; }

        /// <summary>A tiered item lying in the world at the given distance east of the player.</summary>
        private ItemDrop Drop(string prefab, Tier tier, float metres)
        {
            // The drop is spawned along world x, so its distance to the player is exactly the
            // given metres.
            GameObject go = Object.Instantiate(ObjectDB.instance.GetItemPrefab(prefab), _game.Player.transform.position + Vector3.right * metres, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            Rarity.Set(drop.m_itemData, new RarityData { Tier = tier, Damage = 0.5f, Armor = 0.5f, Block = 0.5f, Durability = 0.5f });
            return drop;
        }

        /// <summary>The glow LootGlow keeps for a drop: its root, light and label, or nulls.</summary>
        private static (GameObject Root, GameObject Light, TMP_Text Label) GlowOf(ItemDrop drop)
        {
            // Cast to the non-generic IDictionary so the test need not name the private value
            // type; checking Contains first gives null rather than a missing-key exception for
            // drops without a glow.
            var glows = (IDictionary)Glow.GetField("Glows", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            object glow = glows.Contains(drop) ? glows[drop] : null;
            // Reads a field by name from the glow's runtime type, so a drop without a glow yields
            // null for all three parts.
            object Field(string name) => glow?.GetType().GetField(name).GetValue(glow);
            return ((GameObject)Field("Root"), (GameObject)Field("Light"), (TMP_Text)Field("Label"));
        }

        /// <summary>
        /// Transform.Find with a plain name only looks at direct children of the root.
        /// </summary>
        private static bool Has(GameObject root, string child) => root != null && root.transform.Find(child) != null;

        [Fact]
        public void DroppedTieredGearGlowsByTierAndLosesItsGlowWhenPickedUp()
        {
            var drops = new List<ItemDrop>();
            // A non-Null device makes the host count as rendering, and the restart that follows
            // makes the plugin attach LootGlow under that setting.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            try
            {
                _game.Restart();
                // The drops are at 2, 3, 4 and 70 m; 70 m is past the 60 m label range, so the far
                // legendary keeps an inactive label.
                ItemDrop common = Drop("SwordBronze", Tier.Common, 2f), rare = Drop("AxeIron", Tier.Rare, 3f),
                    legendary = Drop("MaceIron", Tier.Legendary, 4f), far = Drop("MaceIron", Tier.Legendary, 70f);
                drops.AddRange(new[] { common, rare, legendary, far });
                // Drops are scanned twice a second.
                GameStart.RunFrames(40);

                // Common tier gets only a halo: no pillar, no light and no label.
                var c = GlowOf(common);
                Assert.True(Has(c.Root, "Halo"));
                Assert.False(Has(c.Root, "Pillar"));
                Assert.Null(c.Light);
                Assert.Null(c.Label);
                foreach (ItemDrop drop in new[] { rare, legendary })
                {
                    var g = GlowOf(drop);
                    Assert.True(Has(g.Root, "Halo") && Has(g.Root, "Pillar"));
                    Assert.True(g.Light.activeSelf);
                }
                // Only legendary gets a label; rare stops at halo, pillar and light.
                Assert.Null(GlowOf(rare).Label);
                Assert.True(GlowOf(legendary).Label.gameObject.activeSelf);
                Assert.Equal(legendary.m_itemData.m_shared.m_name, GlowOf(legendary).Label.text);
                Assert.False(GlowOf(far).Label.gameObject.activeSelf);

                // Picked up: the drop leaves the world, and the next scan takes its glow away.
                GameObject root = GlowOf(legendary).Root;
                _game.Player.GetInventory().AddItem(legendary.m_itemData);
                // Destroy takes effect at the end of the frame, so the frames that follow let the
                // next scan see the drop gone.
                Object.Destroy(legendary.gameObject);
                GameStart.RunFrames(40);
                Assert.Null(GlowOf(legendary).Root);
                // The C# reference still exists, so Assert.Null would fail; Unity's overloaded ==
                // reports a destroyed object as null.
                Assert.True(root == null);
                Assert.NotNull(GlowOf(rare).Root);
                // Takes the item back out so the shared player's inventory is unchanged for other
                // tests.
                _game.Player.GetInventory().RemoveItem(legendary.m_itemData);
            }
            finally
            {
                // Unity's null check skips the legendary drop, which is already destroyed.
                foreach (ItemDrop drop in drops)
                    if (drop != null) Object.Destroy(drop.gameObject);
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
                _game.Restart();
            }
        }

        [Fact]
        public void OnAHeadlessHostNothingIsAttached()
        {
            ItemDrop drop = Drop("MaceIron", Tier.Legendary, 3f);
            try
            {
                GameStart.RunFrames(40);
                // This relies on the device type being Null, which the first test restores in its
                // finally block.
                Assert.Null(GameStart.Manager.GetComponent(Glow.GetNestedType("Runner", BindingFlags.NonPublic)));
                Assert.Null(GlowOf(drop).Root);
                Assert.Null(GameObject.Find("CyriBex.LootGlow"));
            }
            finally { Object.Destroy(drop.gameObject); }
        }

        /// <summary>
        /// Distances are stored squared, so the rules compare squares and never take a root.
        /// </summary>
        private static Candidate C(int index, float metres, Tier tier) => new Candidate { Index = index, DistanceSq = metres * metres, Tier = tier };

        /// <summary>
        /// Feeds candidates in order, with count shared by ref so each rule call can insert into
        /// the slots and grow it. The kept indices are then returned in slot order.
        /// </summary>
        private static int[] Select(Candidate[] slots, IEnumerable<Candidate> candidates, bool light)
        {
            int count = 0;
            foreach (Candidate candidate in candidates)
                if (light) LootGlowRules.ConsiderLight(slots, ref count, candidate);
                else LootGlowRules.Consider(slots, ref count, candidate);
            return slots.Take(count).Select(c => c.Index).ToArray();
        }

        [Fact]
        public void GlowsAndLabelsKeepTheNearestUpToTheirCaps()
        {
            // 70 drops, farthest first: the 64 nearest are kept, nearest first.
            var drops = Enumerable.Range(0, 70).Select(i => C(i, 70 - i, Tier.Common)).ToList();
            // Index i sits at 70 − i m, so the 64 nearest are indices 69 down to 6, with index 69
            // at 1 m first.
            Assert.Equal(Enumerable.Range(6, 64).Reverse(), Select(new Candidate[LootGlowRules.GlowCap], drops, false));
            // Equal distances queue behind those already kept; NaN and negative distances are skipped.
            var labels = new[] { C(0, 5f, Tier.Legendary), C(1, 5f, Tier.Legendary), new Candidate { Index = 2, DistanceSq = float.NaN },
                new Candidate { Index = 3, DistanceSq = -1f }, C(4, 1f, Tier.Legendary) };
            // Index 4 at 1 m goes first, and 0 then 1 keep their arrival order at 5 m.
            Assert.Equal(new[] { 4, 0, 1 }, Select(new Candidate[LootGlowRules.LabelCap], labels, false));
            Assert.True(LootGlowRules.IsLabelVisible(60f));
            Assert.False(LootGlowRules.IsLabelVisible(60.5f));
            // The label is fully visible up to 60 m inclusive, and LabelAlpha(47.5) gives 0.5.
            Assert.Equal(0.5f, LootGlowRules.LabelAlpha(47.5f), 4);
        }

        [Fact]
        public void LightsGoToTheHighestTiersThenTheNearestWithin20Metres()
        {
            var drops = new[]
            {
                C(0, 2f, Tier.Rare), C(1, 15f, Tier.Ascendant), C(2, 1f, Tier.Uncommon), C(3, 5f, Tier.Legendary),
                C(4, 3f, Tier.Rare), C(5, 21f, Tier.Mythic), C(6, 10f, Tier.Mythic), C(7, 1f, Tier.Rare),
            };
            // Index 5 is dropped at 21 m despite being Mythic, and Uncommon index 2 loses to every
            // higher tier. This gives Ascendant 1, Mythic 6, Legendary 3, then Rare 7 at 1 m ahead
            // of Rares at 2 and 3 m.
            Assert.Equal(new[] { 1, 6, 3, 7 }, Select(new Candidate[LootGlowRules.LightCap], drops, true));
        }
    }
}
