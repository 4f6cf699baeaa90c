/*
 * Tests gem sockets, station enchant actions and repair stamping inside one running game that the
 * "game" collection shares. Each test puts items in the player's inventory and calls a Sockets or
 * StationRpc entry point with string arguments: a slot, a gem key and the item's inventory index.
 * It then checks the returned status text and the change to the item or the world. Setup helpers
 * such as Clean, AtForge and RarityTests.Bosses return undo actions, and the finally blocks run
 * them so the next test finds the player, station and inventory as before. RepairStampTests also
 * saves and reloads the world, and reaches private rules through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment.Tests
{
    /// <summary>
    /// Tests in one xunit collection share the GameFixture and never run in parallel, so every test
    /// must undo what it changes on the shared player.
    /// </summary>
    [Collection("game")]
    public class SocketTests
    {
        private readonly GameFixture _game;
        public SocketTests(GameFixture game) { _game = game; }

        private Inventory Inv => _game.Player.GetInventory();

        /// <summary>
        /// The sword is crafted at the requested tier, so its rarity, and with it the socket count,
        /// comes from that tier.
        /// </summary>
        private ItemDrop.ItemData Sword(Tier tier) => TestGame.Craft(_game.Player, "SwordIron", tier);

        /// <summary>
        /// Builds a gem from its definition: one of the gem's prefab, stamped with the current
        /// world level, with the gem id in its custom data and a rarity at the given tier whose
        /// rolls are all 1. The first assert stops the test at once if the name has no definition.
        /// </summary>
        private ItemDrop.ItemData Gem(string name, Tier tier)
        {
            Assert.True(SocketRules.TryGetGem(name, out GemDef def));
            ItemDrop.ItemData gem = Inv.AddItem(ObjectDB.instance.GetItemPrefab(def.Prefab), 1);
            gem.m_worldLevel = (byte)Game.m_worldLevel;
            SocketRules.WriteGemId(gem.m_customData, def.Id);
            Rarity.Set(gem, new RarityData { Tier = tier, Damage = 1f, Armor = 1f, Block = 1f, Durability = 1f });
            return gem;
        }

        /// <summary>
        /// Station calls name an item by its position in GetAllItems, as a string; an item not in
        /// the inventory gives "-1".
        /// </summary>
        private string Index(ItemDrop.ItemData item) => Inv.GetAllItems().IndexOf(item).ToString();

        /// <summary>A forge beside the player, as its crafting station.</summary>
        private Action AtForge()
        {
            // Spawns a forge at the player's position and sets it as the current station, which
            // the station calls check for.
            GameObject forge = Object.Instantiate(TestGame.Prefab("forge"), _game.Player.transform.position, Quaternion.identity);
            _game.Player.m_currentStation = forge.GetComponent<CraftingStation>();
            // The undo clears the station reference before it destroys the forge, so the player
            // never points at a destroyed station.
            return () => { _game.Player.m_currentStation = null; Object.Destroy(forge); };
        }

        private Action Clean()
        {
            // Snapshots the inventory. The undo removes only items added since then, so an item
            // that was there before and got used up is not brought back. The difference is copied
            // to a list first, so removing items does not change the collection being walked.
            var before = Inv.GetAllItems().ToList();
            return () => { foreach (ItemDrop.ItemData item in Inv.GetAllItems().Except(before).ToList()) Inv.RemoveItem(item); };
        }

        private void UnequipAll() { foreach (ItemDrop.ItemData item in Inv.GetEquippedItems()) _game.Player.UnequipItem(item, false); }

        [Theory]
        [InlineData(Tier.Common, 0)]
        [InlineData(Tier.Rare, 2)]
        public void ATieredSwordGetsSocketsSizedToItsRarity(Tier tier, int sockets)
        {
            Action clean = Clean();
            try
            {
                // TryGet succeeds even for a Common sword; it then reports a state with a Count of
                // 0 rather than no state.
                Assert.True(Sockets.TryGet(Sword(tier), out SocketState state));
                Assert.Equal(sockets, state.Count);
            }
            finally { clean(); }
        }

        [Fact]
        public void SocketingAGemAtAStationRaisesDamageAndUnsocketingGivesItBack()
        {
            // away stays null until the forge exists, so the finally block skips it if the test
            // fails before then.
            Action clean = Clean(), away = null;
            try
            {
                ItemDrop.ItemData sword = Sword(Tier.Rare), gem = Gem("Garnet", Tier.Rare);
                // Without a station the call is refused even though the sword and gem are both
                // present. The arguments are the socket slot, the gem key (id and tier, in the
                // form Enchant.GemKey reports) and the sword's index.
                Assert.Equal("station required", Sockets.StationSocket(_game.Player, "0", "G1:Rare", Index(sword)));
                away = AtForge();
                _game.Player.EquipItem(sword, false);
                // The baseline is read after equipping and before socketing, so the later checks
                // compare against the same equipped state.
                float before = sword.GetDamage().m_slash;
                Assert.Equal("Done", Sockets.StationSocket(_game.Player, "0", "G1:Rare", Index(sword)));
                Assert.False(Inv.ContainsItem(gem));
                Assert.True(Sockets.TryGet(sword, out SocketState state) && !state.Fills[0].Empty);
                float mult = Sockets.Totals(sword).DamageMult;
                Assert.True(mult > 1f);
                // With a baseline slash of 30 and a multiplier of 1.1, the socketed sword must
                // show 33, to three decimals.
                Assert.Equal(before * mult, sword.GetDamage().m_slash, 3);
                Assert.Equal("Done", Sockets.StationUnsocket(_game.Player, "0", Index(sword)));
                // Unsocketing puts exactly one gem with the same key back in the inventory, and
                // damage falls back to the baseline.
                Assert.Single(Inv.GetAllItems(), i => Enchant.GemKey(i) == "G1:Rare");
                Assert.Equal(before, sword.GetDamage().m_slash, 3);
            }
            finally { away?.Invoke(); UnequipAll(); clean(); }
        }

        [Fact]
        public void UpgradeRaisesTheTierAndTakesTheMaterialsOrTakesNothingWithoutThem()
        {
            // Three undo actions are taken here and run in reverse order in the finally block.
            Action clean = Clean(), bosses = RarityTests.Bosses(), away = AtForge();
            try
            {
                ItemDrop.ItemData sword = Sword(Tier.Uncommon);
                string index = Index(sword);
                Assert.Equal("Materials", Sockets.StationEnchant(_game.Player, "Upgrade", index, "0"));
                ActionCost cost = EnchantRules.Cost("Upgrade", Tier.Uncommon);
                Inv.AddItem(TestGame.Prefab(cost.PrimaryRes), cost.PrimaryAmount);
                // Having only the primary material still refuses, and the primary count is
                // unchanged, so a refused upgrade takes nothing.
                Assert.Equal("Materials", Sockets.StationEnchant(_game.Player, "Upgrade", index, "0"));
                Assert.Equal(cost.PrimaryAmount, Enchant.CountByPrefab(Inv, cost.PrimaryRes));
                Inv.AddItem(TestGame.Prefab(cost.SecondaryRes), cost.SecondaryAmount);
                // Once both materials are held in exactly the cost amounts, the upgrade moves
                // Uncommon to Rare and both counts fall to zero.
                Assert.Equal("Upgrade complete", Sockets.StationEnchant(_game.Player, "Upgrade", index, "0"));
                Assert.True(Rarity.TryGetTier(sword, out Tier tier));
                Assert.Equal(Tier.Rare, tier);
                Assert.Equal(0, Enchant.CountByPrefab(Inv, cost.PrimaryRes));
                Assert.Equal(0, Enchant.CountByPrefab(Inv, cost.SecondaryRes));
            }
            finally { away(); bosses(); clean(); }
        }

        [Fact]
        public void FusingThreeEqualGemsMakesOneOfTheNextTier()
        {
            Action clean = Clean(), away = AtForge();
            try
            {
                ItemDrop.ItemData first = Gem("Jade", Tier.Uncommon);
                Gem("Jade", Tier.Uncommon);
                // With two matching gems the fuse is refused. The selected gem's index and slot
                // "0" are passed as for an upgrade.
                Assert.Equal("Requires: Three matching gems", Sockets.StationEnchant(_game.Player, "Fuse gems", Index(first), "0"));
                Gem("Jade", Tier.Uncommon);
                Assert.Equal("Fuse gems complete", Sockets.StationEnchant(_game.Player, "Fuse gems", Index(first), "0"));
                // Single also proves the three Uncommon gems were used up, since their keys start
                // with the same "G5:" prefix.
                ItemDrop.ItemData fused = Assert.Single(Inv.GetAllItems(), i => Enchant.GemKey(i).StartsWith("G5:", StringComparison.Ordinal));
                Assert.Equal("G5:Rare", Enchant.GemKey(fused));
            }
            finally { away(); clean(); }
        }

        [Fact]
        public void ASocketedHealOnHitGemHealsTheAttackerAfterAConfirmedHit()
        {
            Player player = _game.Player;
            Action clean = Clean(), away = AtForge();
            // The target is spawned one unit forward of the player, and the finally block destroys
            // it.
            Character target = RarityTests.Wild(player.transform.position + Vector3.forward);
            float health = player.GetHealth();
            try
            {
                ItemDrop.ItemData sword = Sword(Tier.Rare);
                Gem("Jade", Tier.Rare);
                Assert.Equal("Done", Sockets.StationSocket(player, "0", "G5:Rare", Index(sword)));
                player.EquipItem(sword, false);
                // The player is set to half health, so a heal can be seen.
                player.SetHealth(player.GetMaxHealth() / 2f);
                float hurt = player.GetHealth();
                var hit = new HitData();
                hit.m_damage.m_slash = 10f;
                // The hit is built by hand with the player as attacker, so the heal depends only
                // on the hit being credited to the player.
                hit.SetAttacker(player);
                target.Damage(hit);
                // Frames run before the checks, so the heal is not expected inside the Damage call
                // itself.
                GameStart.RunFrames(2);
                // This first confirms that the hit landed, so a failed heal is not confused with a
                // missed hit.
                Assert.True(target.GetHealth() < target.GetMaxHealth());
                Assert.True(player.GetHealth() > hurt, "no heal");
            }
            finally { player.SetHealth(health); away(); UnequipAll(); clean(); Object.Destroy(target.gameObject); }
        }

        [Fact]
        public void AStationRequestFromASenderThatDoesNotOwnThePlayerIsRefused()
        {
            Action away = AtForge();
            // A fake peer whose uid is one above the local one claims the player's character. It
            // is added to the peer list so the lookup sees it, and the finally block removes it.
            var peer = new ZNetPeer { m_uid = ZNet.GetUID() + 1, m_characterID = _game.Player.GetZDOID() };
            ZNet.instance.m_peers.Add(peer);
            try
            {
                // VerifyFrom is a private static method on StationRpc; it is called with a sender
                // uid and the station's ZDOID.
                var verify = typeof(Enchant).Assembly.GetType("CyriBex.Equipment.StationRpc")
                    .GetMethod("VerifyFrom", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                ZDOID station = _game.Player.GetCurrentCraftingStation().GetComponent<ZNetView>().GetZDO().m_uid;
                Assert.Equal(StationVerification.Approved, verify.Invoke(null, new object[] { ZNet.GetUID(), station }));
                // Claiming the character is not enough: a sender whose uid differs from the
                // owner's is Unverified.
                Assert.Equal(StationVerification.Unverified, verify.Invoke(null, new object[] { peer.m_uid, station }));
            }
            finally { ZNet.instance.m_peers.Remove(peer); away(); }
        }

        /// <summary>
        /// The cases are: matching ids on a connected character; mismatched ids; equal zero ids,
        /// which are still refused; and matching ids on a disconnected character.
        /// </summary>
        [Theory]
        [InlineData(5L, 5L, true, true)]
        [InlineData(5L, 6L, true, false)]
        [InlineData(0L, 0L, true, false)]
        [InlineData(5L, 5L, false, false)]
        public void OnlyTheOwnerOfAConnectedCharacterSpeaksForIt(long sender, long owner, bool connected, bool owns)
        {
            Assert.Equal(owns, StationRpcRules.SenderOwnsPlayer(sender, owner, connected));
        }
    }

    [Collection("game")]
    public class RepairStampTests
    {
        private readonly GameFixture _game;
        public RepairStampTests(GameFixture game) { _game = game; }

        [Fact]
        public void RepairingAPieceWithABracingHammerStampsItsSupportOnThePiece()
        {
            Player player = _game.Player;
            ItemDrop.ItemData hammer = player.GetInventory().AddItem(TestGame.Prefab("Hammer"), 1);
            Vector3 eye = player.GetEyePoint();
            // The wall is placed three units along the player's aim, so the held attack reaches
            // it.
            GameObject wall = Object.Instantiate(TestGame.Prefab("woodwall"), eye + player.GetAimDir(eye) * 3f, Quaternion.identity);
            WearNTear wear = wall.GetComponent<WearNTear>();
            try
            {
                Rarity.Set(hammer, new RarityData { Tier = Tier.Rare, Damage = 1f, Armor = 1f, Block = 1f, Durability = 1f });
                TestGame.Inscribe(hammer, "I12:Rare:1");
                player.EquipItem(hammer, false);
                // Damages the wall below its maximum of m_health, so the repair has work to do.
                wear.ApplyDamage(100f);
                ZInput.instance.m_buttonsDown.Add("Attack");
                // Holds Attack for up to ten steps of 0.25 s, stopping early once the wall is back
                // to full health.
                for (int i = 0; i < 10 && wear.GetHealth() < wear.m_health; i++) GameStart.RunFrames(1, 0.25f);
                ZInput.instance.m_buttonsDown.Remove("Attack");
                Assert.Equal(wear.m_health, wear.GetHealth());
                // Bracing gives +10% support at Uncommon; at Rare with a full roll, 0.1 * 1.25.
                Assert.Equal(0.125f, wall.GetComponent<ZNetView>().GetZDO().GetFloat("cyribex.keystone.support".GetStableHashCode(), 0f), 4);
            }
            finally
            {
                // The button is released again here in case an assert threw while it was held.
                ZInput.instance.m_buttonsDown.Remove("Attack");
                player.UnequipItem(hammer, false);
                player.GetInventory().RemoveItem(hammer);
                Object.Destroy(wall);
            }
        }

        [Fact]
        public void AWallBuiltWithABracingHammerKeepsItsRaisedSupportAfterAReload()
        {
            Player player = _game.Player;
            ItemDrop.ItemData hammer = player.GetInventory().AddItem(TestGame.Prefab("Hammer"), 1);
            // The table is kept so the finally block can reset its selected piece.
            PieceTable table = hammer.m_shared.m_buildPieces;
            // Pieces that already exist are recorded, so only the newly built wall is told apart
            // and destroyed.
            var before = Object.FindObjectsOfType<WearNTear>().ToList();
            byte[] world;
            try
            {
                TestGame.Inscribe(hammer, "I12:Rare:1");
                player.GetInventory().AddItem(TestGame.Prefab("Wood"), 2);
                player.EquipItem(hammer, false);
                table.m_selectedPiece = table.m_pieces.IndexOf(TestGame.Prefab("woodwall"));
                // Places the selected piece ahead and waits until one more WearNTear exists than
                // before.
                TestGame.PlaceAhead(player, () => Object.FindObjectsOfType<WearNTear>().Length > before.Count);
                // The world is saved while the wall still exists. It is then destroyed and the
                // game restarted, so the support read after loading comes from saved data only.
                world = ZNet.instance.SaveWorld();
            }
            finally
            {
                table.m_selectedPiece = 0;
                player.UnequipItem(hammer, false);
                player.GetInventory().RemoveItem(hammer);
                foreach (WearNTear built in Object.FindObjectsOfType<WearNTear>().Except(before)) Object.Destroy(built.gameObject);
            }
            _game.Restart();
            ZNet.instance.LoadWorld(world);
            var loaded = Object.FindObjectsOfType<WearNTear>().ToList();
            try
            {
                // Bracing at Rare with a full roll: +12.5% on the wooden wall's 100.
                Assert.Equal(112.5f, Assert.Single(loaded, w => w.name.StartsWith("woodwall")).GetMaxSupport(), 3);
            }
            finally
            {
                // The loaded pieces are destroyed and the game restarted again, so later tests
                // start from a fresh world.
                loaded.ForEach(w => Object.Destroy(w.gameObject));
                _game.Restart();
            }
        }

        /// <summary>The owner reads the sender's packed hammer; any bad row refuses the whole value.</summary>
        [Theory]
        [InlineData("7,2;I12,2,1", 0.125f)]
        [InlineData("8,2;I12,2,1", 0f)]
        [InlineData("7,1;I12,2,1", 0f)]
        [InlineData("7,2;I12,2,1;I12,2,1", 0f)]
        [InlineData("7,2;I12,2,1;I60,2,1", 0f)]
        [InlineData("7,2;I12,-2,1", 0f)]
        [InlineData("7,2;I12,2,0", 0f)]
        public void APackedHammerReadsOnlyWhenEveryRowIsValidForTheVisibleHammer(string packed, float support)
        {
            // Read is a private static method on RepairStampRules. It is called with the packed
            // text and 7 as the visible hammer's value.
            var read = typeof(Rarity).Assembly.GetType("CyriBex.Equipment.RepairStampRules")
                .GetMethod("Read", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // Only the first case gives 0.125. Each other case changes one field of the header or
            // row, repeats the row, adds another row, or makes a value negative or zero, and
            // yields 0, so one bad row voids the whole value.
            Assert.Equal(support, ((InscriptionTotals)read.Invoke(null, new object[] { packed, 7 })).StructuralSupportPercent, 4);
        }
    }
}
