/*
 * Drives the shared game to check backpacks. Equipping one raises carry weight, hangs a pack model
 * on the Spine2 bone and moves the carried shield into a socket on that model. Swapping packs
 * replaces the model. Unequipping or dying puts the shield back at its native parent, sibling
 * index and pose. WithCarriedShield sets up each live scenario under a chosen graphics device. It
 * always undoes the device, the shield and any MW_Backpack items, because every test shares one
 * game. The last two theories call PackModelRules directly with table data and need no running
 * game.
 */
using System.Linq;
using CyriBex.Host;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace CyriBex.Equipment.Tests
{
    [Collection("game")]
    public class PackTests
    {
        /// <summary>
        /// This is the game from the "game" collection. xUnit runs tests of one collection one at a
        /// time over this same player, so each test has to leave the player as it found it.
        /// </summary>
        private readonly GameFixture _game;
        public PackTests(GameFixture game) { _game = game; }

        /// <summary>Packs on the player's spine bone (the model is a clone of the bundle's MW_Pack* prefab).</summary>
        private static Transform[] Packs(Player player) =>
            player.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("MW_Pack", System.StringComparison.Ordinal)).ToArray();

        /// <summary>A shield carried on the back while the game draws (a graphics device), then packs put on, swapped and taken off.</summary>
        private void WithCarriedShield(GraphicsDeviceType device, System.Action<Player, VisEquipment, Transform> body)
        {
            Player player = _game.Player;
            VisEquipment vis = player.GetComponent<VisEquipment>();
            // The device is read before anything changes, so the finally block can restore it even
            // when equipping or the body throws.
            GraphicsDeviceType before = SystemInfo.graphicsDeviceType;
            ItemDrop.ItemData shield = TestGame.Add(player, "ShieldWood");
            try
            {
                SystemInfo.graphicsDeviceType = device;
                // The shield is equipped and then the hand items are hidden, so the shield is
                // carried on the back rather than held. Body receives the back shield's parent at
                // this point, and every test compares later parents against that bone.
                player.EquipItem(shield);
                player.HideHandItems();
                GameStart.RunFrames(2);
                body(player, vis, vis.m_backShield.parent);
            }
            finally
            {
                // ToList copies the items first because the loop removes from the same inventory.
                // Any MW_Backpack the body added is removed as well, whichever assert failed.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
                    if (item == shield || item.m_dropPrefab.name.StartsWith("MW_Backpack", System.StringComparison.Ordinal))
                    {
                        player.UnequipItem(item);
                        player.GetInventory().RemoveItem(item);
                    }
                // Two frames after unequipping let the visuals settle before the device is
                // switched back.
                GameStart.RunFrames(2);
                SystemInfo.graphicsDeviceType = before;
            }
        }

        [Fact]
        public void APackCarriesWeightSitsOnTheSpineSeatsTheCarriedShieldAndGivesEverythingBack()
        {
            WithCarriedShield(GraphicsDeviceType.Vulkan, (player, vis, spine) =>
            {
                // Baseline carry weight, the native local position and the sibling index are
                // captured before any pack is worn. The final asserts require all three back
                // exactly.
                float carry = player.GetMaxCarryWeight();
                Vector3 native = vis.m_backShield.localPosition;
                int sibling = vis.m_backShield.GetSiblingIndex();
                Assert.Equal("Spine2", spine.name);
                Assert.Empty(Packs(player));

                ItemDrop.ItemData troll = TestGame.Add(player, "MW_BackpackTroll");
                Assert.Equal("backpack_troll_icon", troll.m_shared.m_icons.Single().name);
                Assert.Equal(4f, troll.m_shared.m_weight);
                player.EquipItem(troll);
                GameStart.RunFrames(2);
                // The troll pack adds 100 to carry weight. The Lox pack below makes it baseline
                // plus 150, so equipping it replaces the troll pack rather than adding to it.
                Assert.Equal(carry + 100f, player.GetMaxCarryWeight());
                Transform pack = Assert.Single(Packs(player));
                Assert.Equal("MW_PackTroll(Clone)", pack.name);
                Assert.Same(spine, pack.parent);
                // With a pack worn, the shield hangs under a Socket_Shield child of the pack model
                // and the bow under a Socket_Bow, instead of directly on the spine. The shield's
                // own model stays its first child.
                Assert.Equal("Socket_Shield", vis.m_backShield.parent.name);
                Assert.Same(pack, vis.m_backShield.parent.parent);
                Assert.Equal("ShieldWood", vis.m_backShield.GetChild(0).name);
                Assert.Equal("Socket_Bow", vis.m_backBow.parent.name);

                player.EquipItem(TestGame.Add(player, "MW_BackpackLox"));
                GameStart.RunFrames(2);
                Assert.Equal(carry + 150f, player.GetMaxCarryWeight());
                pack = Assert.Single(Packs(player));
                Assert.Equal("MW_PackLox(Clone)", pack.name);
                Assert.Same(pack, vis.m_backShield.parent.parent);

                // Removing the utility item (the Lox pack) has to restore everything: carry weight
                // back to baseline, no pack model left, and both back items on the spine. The
                // shield must also have its original sibling index, position and unit scale.
                player.UnequipItem(player.m_utilityItem);
                GameStart.RunFrames(2);
                Assert.Equal(carry, player.GetMaxCarryWeight());
                Assert.Empty(Packs(player));
                Assert.Same(spine, vis.m_backShield.parent);
                Assert.Same(spine, vis.m_backBow.parent);
                Assert.Equal(sibling, vis.m_backShield.GetSiblingIndex());
                Assert.Equal(native, vis.m_backShield.localPosition);
                Assert.Equal(Vector3.one, vis.m_backShield.localScale);
            });
        }

        /// <summary>Without a renderer that draws (a headless game) the pack shows and carries, but back items stay on the native points.</summary>
        [Fact]
        public void AHeadlessGameKeepsBackItemsOnTheNativePoints()
        {
            WithCarriedShield(GraphicsDeviceType.Null, (player, vis, spine) =>
            {
                // Under the Null device the pack model still attaches, but the shield stays
                // parented to the spine and its model stays active.
                player.EquipItem(TestGame.Add(player, "MW_BackpackHide"));
                GameStart.RunFrames(2);
                Assert.Single(Packs(player));
                Assert.Same(spine, vis.m_backShield.parent);
                Assert.True(vis.m_backShield.GetChild(0).gameObject.activeSelf);
            });
        }

        /// <summary>Death takes the model off; the teardown gives the bundle back, so the second run loads it again.</summary>
        [Fact]
        public void DeathTakesThePackModelOffAndASecondRunLoadsTheBundleAgain()
        {
            // Restarted records whether the test's own Restart ran. The finally block restarts
            // only when an earlier step threw, so the shared game never keeps this run's state.
            bool restarted = false;
            try
            {
                WithCarriedShield(GraphicsDeviceType.Vulkan, (player, vis, spine) =>
                {
                    player.EquipItem(TestGame.Add(player, "MW_BackpackHide"));
                    GameStart.RunFrames(2);
                    // Under Vulkan the pack has taken the shield off the spine. Setting health to
                    // zero kills the player, after which no pack model remains and the shield is
                    // back on the spine.
                    Assert.NotSame(spine, vis.m_backShield.parent);
                    player.SetHealth(0f);
                    GameStart.RunFrames(2);
                    Assert.Empty(Packs(player));
                    Assert.Same(spine, vis.m_backShield.parent);
                });
                _game.Restart();
                restarted = true;
                // After Restart the bundle must load again. The hide pack's icon resolves from it,
                // and loading logs no warnings.
                Assert.Equal("backpack_hide_icon", TestGame.Item("MW_BackpackHide").m_shared.m_icons.Single().name);
                Assert.Empty(GameStart.Warnings);
            }
            finally
            {
                if (!restarted)
                    _game.Restart();
            }
        }

        [Theory]
        [InlineData("MW_BackpackTroll", 1, true, false, -0.110f, -0.030f)]
        [InlineData("MW_BackpackLox", 0, false, true, -0.105f, -0.085f)]
        [InlineData("MW_BackpackHide", 7, false, false, -0.100f, -0.005f)]
        [InlineData("CapeTrollHide", 1, true, true, 0f, 0f)]
        public void TheFitAddsBodyPackChestAndCapeRows(string pack, int body, bool chest, bool cape, float y, float z)
        {
            // Each row gives a pack name plus body, chest and cape inputs. The three MW packs get
            // their own Y and Z offsets. CapeTrollHide gets zero even with every row switched on.
            // Offsets are compared to five decimal places.
            PackModelRules.Offset fit = PackModelRules.Fit(pack, body, chest, cape);
            Assert.Equal(y, fit.Y, 5);
            Assert.Equal(z, fit.Z, 5);
        }

        [Theory]
        [InlineData("MW_BackpackHide", "MW_BackpackHide", true, true, true, true, PackModelRules.Change.Keep)]
        [InlineData("MW_BackpackHide", "MW_BackpackHide", true, true, true, false, PackModelRules.Change.Attach)]
        [InlineData("MW_BackpackLox", "MW_BackpackHide", true, true, true, true, PackModelRules.Change.Attach)]
        [InlineData("MW_BackpackHide", "MW_BackpackHide", true, false, true, true, PackModelRules.Change.Attach)]
        [InlineData(null, "MW_BackpackHide", true, true, true, true, PackModelRules.Change.Remove)]
        [InlineData("MW_BackpackHide", "MW_BackpackHide", true, true, false, true, PackModelRules.Change.Remove)]
        [InlineData(null, null, false, false, true, true, PackModelRules.Change.Keep)]
        public void DecideKeepsAttachesOrRemovesTheModel(string wanted, string current, bool alive, bool sameParent, bool available,
            bool fits, PackModelRules.Change change)
        {
            // Keep when the same model is wanted and present, alive, under the same parent,
            // available and fitting, or when nothing is wanted and nothing is shown, even if dead.
            // A different wanted name, a changed parent or a failed fit gives Attach. No wanted
            // name or an unavailable model gives Remove.
            Assert.Equal(change, PackModelRules.Decide(wanted, current, alive, sameParent, available, fits));
        }
    }
}
