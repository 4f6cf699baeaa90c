/*
 * Checks inscriptions end to end on the shared player: tiered crafting rolls them,
 * TestGame.Inscribe writes fills of the form id:Tier:roll onto an item (or clears them when none
 * are given), and equipping the item changes carry weight, armor, burning, skill gain, stagger,
 * cart mass, build cost, sowing, crop growth, picking, fishing bites, stealth, noise and map
 * reveal. Most tests measure a baseline, then the inscribed value, then the value with "bonuses"
 * switched off, and their finally blocks switch it back and destroy what they spawned. The last
 * tests call the totals, cap, fill-parsing, paid-record and discount rules directly, without a
 * game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment.Tests
{
    [Collection("game")]
    public class InscriptionTests
    {
        private readonly GameFixture _game;
        public InscriptionTests(GameFixture game) { _game = game; }

        private Player P => _game.Player;

        [Fact]
        public void AnItemGivenATierRollsInscriptionsOfThatTierAndItsTooltipListsThem()
        {
            var sword = TestGame.Craft(P, "SwordIron", Tier.Legendary);
            try
            {
                // Fills must all be known, all of the item's tier and with distinct ids, and each
                // definition's shown name must appear in the tooltip.
                Assert.True(Inscriptions.TryGet(sword, out InscriptionState state));
                Assert.Equal(InscriptionRules.CountFor(Tier.Legendary), state.Count);
                Assert.All(state.Fills, fill => Assert.True(fill.Known && fill.Tier == Tier.Legendary, fill.Raw));
                Assert.Equal(state.Count, state.Fills.Select(f => f.Id).Distinct().Count());
                string tip = sword.GetTooltip();
                foreach (var fill in state.Fills)
                {
                    Assert.True(InscriptionRules.TryGet(fill.Id, out InscriptionDef def));
                    Assert.Contains(def.ShownName, tip);
                }
            }
            finally { TestGame.Remove(P, sword); }
        }

        [Fact]
        public void ACarryWeightInscriptionRaisesMaxCarryWeightByItsAmountAndNotWithBonusesOff()
        {
            float before = P.GetMaxCarryWeight();
            var cape = TestGame.Add(P, "CapeDeerHide");
            try
            {
                // An Uncommon I5 fill at full roll adds 25 carry weight once the cape is worn.
                TestGame.Inscribe(cape, "I5:Uncommon:1");
                P.EquipItem(cape);
                Assert.Equal(before + 25f, P.GetMaxCarryWeight(), 3);
                // Switching bonuses off takes effect on the very next read, with no frame run.
                TestGame.Set("bonuses", false);
                Assert.Equal(before, P.GetMaxCarryWeight(), 3);
            }
            finally { TestGame.Set("bonuses", true); TestGame.Remove(P, cape); }
            // Removing the cape restores the starting capacity.
            Assert.Equal(before, P.GetMaxCarryWeight(), 3);
        }

        [Fact]
        public void ArmorInscriptionsRaiseBodyArmorUpToTheCapOf30()
        {
            var pieces = new[] { TestGame.Add(P, "HelmetLeather"), TestGame.Add(P, "ArmorMageChest"), TestGame.Add(P, "ArmorMageLegs"), TestGame.Add(P, "CapeTrollHide") };
            try
            {
                foreach (var piece in pieces) P.EquipItem(piece);
                float bare = P.GetBodyArmor();
                // An Ascendant I1 fill adds 12 armor; three would add 36, so the total stops at
                // the cap of 30, and a fourth adds nothing.
                TestGame.Inscribe(pieces[0], "I1:Ascendant:1");
                Assert.Equal(bare + 12f, P.GetBodyArmor(), 3);
                TestGame.Inscribe(pieces[1], "I1:Ascendant:1");
                TestGame.Inscribe(pieces[2], "I1:Ascendant:1");
                Assert.Equal(bare + 30f, P.GetBodyArmor(), 3);
                TestGame.Inscribe(pieces[3], "I1:Ascendant:1");
                Assert.Equal(bare + 30f, P.GetBodyArmor(), 3);
                TestGame.Set("bonuses", false);
                Assert.Equal(bare, P.GetBodyArmor(), 3);
            }
            finally { TestGame.Set("bonuses", true); TestGame.Remove(P, pieces); }
        }

        private float BurnSeconds()
        {
            var seman = P.GetSEMan();
            // Burning is added and looked up by its stable name hash.
            seman.AddStatusEffect("Burning".GetStableHashCode(), true);
            Assert.True(seman.HaveStatusEffect("Burning".GetStableHashCode()));
            float seconds = 0f;
            // Steps 0.1 s frames until burning ends, so the result is accurate to a tenth of a
            // second; the 30 s limit ends the loop if burning never stops.
            while (seman.HaveStatusEffect("Burning".GetStableHashCode()) && seconds < 30f)
            {
                GameStart.RunFrames(1, 0.1f);
                seconds += 0.1f;
            }
            return seconds;
        }

        [Fact]
        public void ABurnTimeInscriptionEndsBurningSooner()
        {
            float plain = BurnSeconds();
            var cape = TestGame.Add(P, "CapeLox");
            try
            {
                TestGame.Inscribe(cape, "I10:Uncommon:1");
                P.EquipItem(cape);
                float shorter = BurnSeconds();
                // A quarter shorter, with 0.3 s of leeway for the 0.1 s steps.
                Assert.InRange(shorter, plain * 0.75f - 0.3f, plain * 0.75f + 0.3f);
                TestGame.Set("bonuses", false);
                Assert.Equal(plain, BurnSeconds(), 1);
            }
            finally { TestGame.Set("bonuses", true); TestGame.Remove(P, cape); P.Heal(1000f, false); }
        }

        [Fact]
        public void ALearnedSwordSwingRaisesItsSkillATenthMore()
        {
            var sword = TestGame.Add(P, "SwordIron");
            // A target one metre ahead gives the swing something to hit, which is what gains the
            // skill.
            var target = Object.Instantiate(TestGame.Prefab("FrozenKing"), P.transform.position + Vector3.forward, Quaternion.identity);
            try
            {
                TestGame.Inscribe(sword, "I112:Uncommon:1");
                P.EquipItem(sword);
                float before = P.GetSkills().GetSkillLevel(Skills.SkillType.Swords);
                Assert.True(P.StartAttack(null, false));
                GameStart.RunFrames(4);
                // The assertion expects the plain gain to be 1, so a tenth more gives 1.1.
                Assert.Equal(before + 1.1f, P.GetSkills().GetSkillLevel(Skills.SkillType.Swords), 3);
            }
            finally { TestGame.Remove(P, sword); Object.Destroy(target); P.AddStamina(100f); }
        }

        [Fact]
        public void ASteadfastCapePlaysTheStaggerOfAHardHitFaster()
        {
            var cape = TestGame.Add(P, "CapeDeerHide");
            try
            {
                TestGame.Inscribe(cape, "I21:Rare:1");
                P.EquipItem(cape);
                P.Heal(1000f, false);
                // A blunt hit of 60% of max health staggers the player.
                P.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = P.GetMaxHealth() * 0.6f } });
                Assert.True(P.IsStaggering());
                // Stagger at 0.85 of its duration means an animator speed of 1 / 0.85, about
                // 1.176; the finally block sets the speed back to 1.
                Assert.Equal(1f / 0.85f, P.m_animator.speed, 3);
            }
            finally { P.m_zanim.SetSpeed(1f); TestGame.Remove(P, cape); P.Heal(1000f, false); }
        }

        [Fact]
        public void AYokeCapeLightensALoadedCartThePlayerPulls()
        {
            var cape = TestGame.Add(P, "CapeDeerHide");
            var cart = new GameObject("Cart");
            var body = cart.AddComponent<Rigidbody>();
            cart.AddComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 50);
            var wagon = cart.AddComponent<Vagon>();
            // Attaching the cart to the player makes it count as one the player pulls.
            wagon.m_attachedObject = P.gameObject;
            try
            {
                float content = wagon.m_container.GetInventory().GetTotalWeight();
                GameStart.RunFrames(1);
                // Without the cape, the body mass is 20 plus the weight of the load.
                Assert.Equal(20f + content, body.mass, 3);
                TestGame.Inscribe(cape, "I33:Uncommon:1");
                P.EquipItem(cape);
                GameStart.RunFrames(1);
                // Yoke 0.1: the load weighs 10% less and the whole cart 5% less.
                Assert.Equal((20f + content * 0.9f) * 0.95f, body.mass, 3);
            }
            finally { Object.Destroy(cart); TestGame.Remove(P, cape); }
        }

        /// <summary>Holds Attack with the rod in hand until its float is out, and hands the float back.</summary>
        private FishingFloat CastRod()
        {
            // Holds Attack for up to ten frames until a float exists; Single throws unless exactly
            // one is out.
            P.m_attackHold = true;
            for (int i = 0; i < 10 && Object.FindObjectsOfType<FishingFloat>().Length == 0; i++) GameStart.RunFrames(1);
            P.m_attackHold = false;
            return Object.FindObjectsOfType<FishingFloat>().Single();
        }

        /// <summary>
        /// Counts by the item's shared display name, which is how the inventory stacks it.
        /// </summary>
        private int Count(string prefab) => P.GetInventory().CountItems(TestGame.Item(prefab).m_shared.m_name);

        [Fact]
        public void ADiscountOnTheHammerMakesAPieceCostLessAndItsRefundNoMoreThanWasPaid()
        {
            // The inactive holder keeps the piece template and the hammer built beneath it
            // inactive, so they serve only as prefabs.
            var holder = new GameObject("test_prefabs");
            holder.SetActive(false);
            var template = new GameObject("piece_test_wall");
            template.transform.SetParent(holder.transform);
            template.AddComponent<ZNetView>();
            Piece piece = template.AddComponent<Piece>();
            // Wood is non-recoverable and is the line the discount cuts, 10 to 8; Stone stays at
            // 4.
            piece.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10, m_recover = false },
                new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>(), m_amount = 4 },
            };
            var tool = new GameObject("Hammer");
            tool.transform.SetParent(holder.transform);
            var table = tool.AddComponent<PieceTable>();
            table.m_pieces.Add(template);
            var drop = tool.AddComponent<ItemDrop>();
            // The hammer is built from scratch: a tool with the hammer's name, a stack of 1 and a
            // piece table holding only the test wall.
            drop.m_itemData.m_shared.m_name = "$item_hammer";
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            drop.m_itemData.m_shared.m_maxStackSize = 1;
            drop.m_itemData.m_shared.m_buildPieces = table;
            var wall = new GameObject("test_wall");
            wall.AddComponent<BoxCollider>();
            var inv = P.GetInventory();
            ItemDrop.ItemData hammer = null;
            GameObject placed = null;
            try
            {
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 10);
                hammer = inv.AddItem(tool, 1);
                TestGame.Inscribe(hammer, "I60:Uncommon:1");
                P.EquipItem(hammer);
                Vector3 eye = P.GetEyePoint();
                // A collider three metres along the aim gives the placement a surface to land on.
                wall.transform.position = eye + P.GetAimDir(eye) * 3f;
                ZInput.instance.m_buttonsDown.Add("Attack");
                // Holds Attack for up to ten 0.25 s frames, stopping once any wood has been spent.
                for (int i = 0; i < 10 && Count("Wood") == 30; i++) GameStart.RunFrames(1, 0.25f);
                ZInput.instance.m_buttonsDown.Remove("Attack");
                Assert.Equal(30 - 8, Count("Wood"));
                Assert.Equal(10 - 4, Count("Stone"));
                // The discount is charged per build; the template's requirement still reads 10.
                Assert.Equal(10, piece.m_resources[0].m_amount);
                placed = Object.FindObjectsOfType<Piece>().Single(p => p.name.StartsWith("piece_test_wall(")).gameObject;
                // The placed piece's ZDO records what was paid, keyed by shared item names.
                Assert.True(PlacementRules.TryDecodePaid(placed.GetComponent<ZNetView>().GetZDO().GetString(PlacementRules.PaidRecordName, ""), out var paid));
                Assert.Equal(new[] { ("$item_wood", 8), ("$item_stone", 4) }, paid.Select(l => (l.Id, l.Amount)));
                // Non-stone drops count as 99, so any wood refund would break the sum; only the 4
                // paid stone come back.
                placed.GetComponent<Piece>().DropResources();
                var refund = Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith("Stone(") || d.name.StartsWith("Wood(")).ToList();
                Assert.Equal(4, refund.Sum(d => d.m_itemData.m_shared.m_name == "$item_stone" ? d.m_itemData.m_stack : 99));
                refund.ForEach(d => Object.Destroy(d.gameObject));
                // With bonuses off the next wall costs the full 10 wood, 22 down to 12.
                TestGame.Set("bonuses", false);
                ZInput.instance.m_buttonsDown.Add("Attack");
                for (int i = 0; i < 10 && Count("Wood") == 22; i++) GameStart.RunFrames(1, 0.25f);
                ZInput.instance.m_buttonsDown.Remove("Attack");
                Assert.Equal(22 - 10, Count("Wood"));
            }
            finally
            {
                // Releases Attack first, so a failing assertion can't leave the button held for
                // later tests.
                ZInput.instance.m_buttonsDown.Remove("Attack");
                TestGame.Set("bonuses", true);
                TestGame.Remove(P, hammer);
                // Removes every placed clone along with the leftover wood and stone.
                foreach (var extra in Object.FindObjectsOfType<Piece>().Where(p => p.name.StartsWith("piece_test_wall("))) Object.Destroy(extra.gameObject);
                inv.RemoveItem("$item_wood", Count("Wood"));
                inv.RemoveItem("$item_stone", Count("Stone"));
                Object.Destroy(wall);
                Object.Destroy(holder);
            }
        }

        [Fact]
        public void AMirrorPlanHammerPaysAPairOfWallsOnceAndIsRefusedWhenTheBagHoldsOnlyOne()
        {
            var hammer = TestGame.Add(P, "Hammer");
            PieceTable table = hammer.m_shared.m_buildPieces;
            // A wide wall face ahead, so the twin 2 m to the left has a surface too.
            var face = new GameObject("test_face");
            face.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 1f);
            Vector3 eye = P.GetEyePoint();
            face.transform.position = eye + P.GetAimDir(eye) * 3f;
            // Holds Attack once and counts (and clears) the walls it built.
            int Build()
            {
                // Snapshots the existing walls so only new ones are counted and destroyed.
                var before = Object.FindObjectsOfType<WearNTear>().ToList();
                TestGame.PlaceAhead(P, () => Object.FindObjectsOfType<WearNTear>().Length > before.Count);
                var built = Object.FindObjectsOfType<WearNTear>().Except(before).ToList();
                built.ForEach(w => Object.Destroy(w.gameObject));
                return built.Count;
            }
            try
            {
                P.EquipItem(hammer);
                // Selects the stock wood wall in the hammer's piece table.
                table.m_selectedPiece = table.m_pieces.IndexOf(TestGame.Prefab("woodwall"));
                TestGame.Add(P, "Wood", 10);
                // Mirror Plan: the wall and its twin for twice the wall's 2 wood, paid once.
                TestGame.Inscribe(hammer, "I56:Uncommon:1");
                // The pair costs 4 wood, paid in one go.
                Assert.Equal(2, Build());
                Assert.Equal(10 - 4, Count("Wood"));
                // No fills clears the inscription, so one wall for 2 wood, 6 down to 4.
                TestGame.Inscribe(hammer);
                Assert.Equal(1, Build());
                Assert.Equal(6 - 2, Count("Wood"));
                // Leaves 2 wood: enough for one wall but not the pair.
                P.GetInventory().RemoveItem("$item_wood", 2);
                TestGame.Inscribe(hammer, "I56:Uncommon:1");
                // The pair is refused outright: nothing is built and no wood is taken.
                Assert.Equal(0, Build());
                Assert.Equal(2, Count("Wood"));
            }
            finally
            {
                // Puts the table's selection back to its first piece for later users of the
                // hammer.
                table.m_selectedPiece = 0;
                TestGame.Remove(P, hammer);
                P.GetInventory().RemoveItem("$item_wood", Count("Wood"));
                Object.Destroy(face);
            }
        }

        [Fact]
        public void ATieredCultivatorRollsFarmingInscriptionsItsCropGrowsFasterAndIsMarkedRipeAndForagingYieldsMore()
        {
            var belt = TestGame.Add(P, "BeltStrength");
            // Snapshot of existing drops, so the finally block destroys only new ones.
            var before = Object.FindObjectsOfType<ItemDrop>().ToList();
            ItemDrop.ItemData cultivator = null;
            try
            {
                cultivator = TestGame.Craft(P, "Cultivator", Tier.Rare);
                Assert.True(Inscriptions.TryGet(cultivator, out InscriptionState state) && state.Count > 0);
                Assert.All(state.Fills, fill => Assert.True(InscriptionRules.TryGet(fill.Id, out var def) && def.Kind == InscriptionKind.Cultivator, fill.Raw));
                P.EquipItem(cultivator);
                // Sows 30 carrot saplings (cleared again) and counts the carrots they took.
                int Sow()
                {
                    TestGame.Add(P, "Carrot", 30);
                    // Each placement waits for a plant and destroys it, so every sowing starts on
                    // empty ground.
                    for (int i = 0; i < 30; i++)
                    {
                        TestGame.PlaceAhead(P, () => Object.FindObjectsOfType<Plant>().Length > 0);
                        foreach (var sown in Object.FindObjectsOfType<Plant>()) Object.Destroy(sown.gameObject);
                    }
                    int used = 30 - Count("Carrot");
                    P.GetInventory().RemoveItem("$item_carrot", Count("Carrot"));
                    return used;
                }
                TestGame.Inscribe(cultivator);
                // With no fills each of the 30 sowings takes a carrot.
                Assert.Equal(30, Sow());
                // Seedsaver at Rare: each sowing keeps its seed at 12.5%.
                TestGame.Inscribe(cultivator, "I64:Rare:1");
                // Seeding the random generator keeps the kept-seed count the same from run to run;
                // about 30 × 0.875 = 26 are expected, with at least one seed kept.
                UnityEngine.Random.InitState(3);
                Assert.InRange(Sow(), 20, 29);
                // Green Thumb (crops grow 10% faster) and Ripe Marker.
                TestGame.Inscribe(cultivator, "I63:Uncommon:1", "I74:Uncommon:1");
                TestGame.Add(P, "Carrot");
                TestGame.PlaceAhead(P, () => Object.FindObjectsOfType<Plant>().Length > 0);
                Assert.Single(Object.FindObjectsOfType<Plant>());
                // The seedling takes 100 s to grow, 100 / 1.1 s when planted with Green Thumb.
                GameStart.RunFrames(88 * 4, 0.25f);
                Assert.Single(Object.FindObjectsOfType<Plant>());
                GameStart.RunFrames(5 * 4, 0.25f);
                Assert.Empty(Object.FindObjectsOfType<Plant>());
                Pickable ripe = Object.FindObjectsOfType<Pickable>().Single();
                // The ripe marker is a RectTransform named "RipeCrop" within 2 m of the crop.
                Assert.Contains(Object.FindObjectsOfType<RectTransform>(), r => r.name == "RipeCrop" && Vector3.Distance(r.position, ripe.transform.position) < 2f);
                // Counterweight on a worn belt: one more carrot from a pick at 20% (Ascendant); the ripe crop and 60 more picked.
                TestGame.Inscribe(belt, "I27:Ascendant:1");
                P.EquipItem(belt);
                Assert.True(ripe.Interact(P, false, false));
                // The ripe crop and 60 more picks make 61; the count must exceed 61 and can at
                // most double.
                Assert.InRange(TestGame.Pick(P, 60), 61 + 1, 61 * 2);
            }
            finally
            {
                TestGame.Remove(P, cultivator, belt);
                P.AddStamina(P.GetMaxStamina());
                P.GetInventory().RemoveItem("$item_carrot", Count("Carrot"));
                foreach (var drop in Object.FindObjectsOfType<ItemDrop>().Except(before)) Object.Destroy(drop.gameObject);
                foreach (var pick in Object.FindObjectsOfType<Pickable>()) Object.Destroy(pick.gameObject);
                foreach (var plant in Object.FindObjectsOfType<Plant>()) Object.Destroy(plant.gameObject);
            }
        }

        [Fact]
        public void ATieredRodRollsFishingInscriptionsAndAShorterBiteWaitHasEveryFishBiteAtItsFirstLook()
        {
            var rod = TestGame.Craft(P, "FishingRod", Tier.Legendary);
            var bait = TestGame.Add(P, "FishingBait", 5);
            var fish = new List<Fish>();
            try
            {
                Assert.True(Inscriptions.TryGet(rod, out InscriptionState state));
                Assert.Equal(InscriptionRules.CountFor(Tier.Legendary), state.Count);
                Assert.All(state.Fills, fill => Assert.True(InscriptionRules.TryGet(fill.Id, out var def) && def.Kind == InscriptionKind.FishingRod, fill.Raw));
                // Lure at Ascendant cuts the bite wait by 40%: a fish's 0.7 hook chance becomes 0.7 / 0.6, a sure bite.
                TestGame.Inscribe(rod, "I81:Ascendant:1");
                P.EquipItem(rod);
                FishingFloat floater = CastRod();
                // Waits up to 120 frames for the float to land in water.
                for (int i = 0; i < 120 && !floater.IsInWater(); i++) GameStart.RunFrames(1);
                Assert.True(floater.IsInWater());
                // Thirty fish laid out six to a row at 1 m spacing around the float.
                for (int i = 0; i < 30; i++)
                    fish.Add(Object.Instantiate(TestGame.Prefab("Fish1"), floater.transform.position + new Vector3(i % 6, 0f, i / 6), Quaternion.identity).GetComponent<Fish>());
                GameStart.RunFrames(1);
                // One frame later every fish has taken this float, a bite on its first look.
                Assert.All(fish, f => Assert.Same(floater, f.m_fishingFloat));
            }
            finally
            {
                // Stops holding Attack, so the rod doesn't cast again after the test.
                P.m_attackHold = false;
                TestGame.Remove(P, rod, bait);
                foreach (var f in fish) Object.Destroy(f.gameObject);
                foreach (var floater in Object.FindObjectsOfType<FishingFloat>()) Object.Destroy(floater.gameObject);
            }
        }

        [Fact]
        public void AWornStealthInscriptionLowersTheDetectionRangeAndACrouchedCastIsHeardLessAndQuietCastSplashesLess()
        {
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // The stealth factor and noise range are private, so they are read and written by
            // reflection.
            var stealth = typeof(Player).GetField("m_stealthFactor", flags);
            var noise = typeof(Character).GetField("m_noiseRange", flags);
            // Thirty 0.1 s frames crouched let the stealth factor settle before it is read.
            float Crouched() { P.m_crouching = true; GameStart.RunFrames(30, 0.1f); return (float)stealth.GetValue(P); }
            var cape = TestGame.Add(P, "CapeDeerHide");
            var rod = TestGame.Add(P, "FishingRod");
            var bait = TestGame.Add(P, "FishingBait", 5);
            // Casts the rod crouched: how far the player was heard and the float's splash (the float is cleared).
            (float Heard, float Splash) Cast()
            {
                // Zeroing the noise range first means the reading after the cast comes from that
                // cast alone.
                noise.SetValue(P, 0f);
                FishingFloat floater = CastRod();
                // The float's m_hitNoise is read after Destroy, from the field on the
                // still-referenced object.
                Object.Destroy(floater.gameObject);
                GameStart.RunFrames(20, 0.1f);
                return ((float)noise.GetValue(P), floater.m_hitNoise);
            }
            try
            {
                float plain = Crouched();
                P.EquipItem(rod);
                var loud = Cast();
                // Both baselines must be positive for the ratios below to mean anything.
                Assert.True(loud.Heard > 0f && loud.Splash > 0f);
                // Shade: detection range -10%; Softstep: sneak noise -10%.
                TestGame.Inscribe(cape, "I6:Uncommon:1", "I4:Uncommon:1");
                P.EquipItem(cape);
                Assert.Equal(plain * 0.9f, Crouched(), 3);
                var soft = Cast();
                Assert.Equal(loud.Heard * 0.9f, soft.Heard, 3);
                // The cape lowers the noise the player makes but not the float's splash.
                Assert.Equal(loud.Splash, soft.Splash);
                // Quiet Cast: splash noise -20%.
                TestGame.Inscribe(rod, "I93:Uncommon:1");
                // Quiet Cast on the rod cuts the splash to 0.8.
                Assert.Equal(loud.Splash * 0.8f, Cast().Splash, 3);
            }
            finally
            {
                P.m_crouching = P.m_attackHold = false;
                TestGame.Remove(P, cape, rod, bait);
                foreach (var floater in Object.FindObjectsOfType<FishingFloat>()) Object.Destroy(floater.gameObject);
            }
        }

        [Fact]
        public void APathfinderHelmetRevealsMoreMapCellsOnAWalk()
        {
            // The minimap's set of explored cells is private and is read by reflection.
            var explored = (HashSet<Vector2i>)typeof(Minimap).GetField("m_explored", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Minimap.instance);
            Vector3 home = P.transform.position;
            var helmet = TestGame.Add(P, "HelmetLeather");
            // Walks 100 m in 1 m steps, a frame each, along a line no other walk took, and counts the cells revealed.
            int Walk(float z)
            {
                int before = explored.Count;
                // Walks at z of 5000 and 10000 lie far apart, so the second walk finds no cells
                // the first one revealed.
                for (int x = 0; x <= 100; x++) { P.transform.position = new Vector3(x, home.y, z); GameStart.RunFrames(1); }
                return explored.Count - before;
            }
            try
            {
                int plain = Walk(5000f);
                Assert.True(plain > 0);
                // Pathfinder: map reveal radius +25%.
                TestGame.Inscribe(helmet, "I30:Uncommon:1");
                P.EquipItem(helmet);
                // A 25% larger radius must reveal more cells than the plain walk, though no more
                // than twice as many.
                Assert.InRange(Walk(10000f), plain + 1, plain * 2);
            }
            finally
            {
                // Returns the player to where the test started.
                P.transform.position = home;
                TestGame.Remove(P, helmet);
            }
        }

        [Fact]
        public void WornInscriptionsSumAcrossItemsAndTheCapHoldsTheSum()
        {
            var a = new InscriptionTotals { MaxCarryWeight = 100f, MoveSpeedPercent = 0.2f, ArmorAdd = 20f, RotationStepDegrees = 15f, RipeMarker = true };
            var b = new InscriptionTotals { MaxCarryWeight = 100f, MoveSpeedPercent = 0.2f, ArmorAdd = 20f, RotationStepDegrees = 45f };
            var sum = new InscriptionTotals();
            InscriptionCapRules.Add(ref sum, a);
            InscriptionCapRules.Add(ref sum, b);
            // Add sums the carry weights to 200 and ORs the flags, so one ripe marker is enough.
            Assert.Equal(200f, sum.MaxCarryWeight);
            Assert.True(sum.RipeMarker);
            // Clamp brings carry weight and move speed down to their caps and armor from 40 down
            // to 30; the rotation step ends at 45, not the 60 a plain sum would give.
            InscriptionCapRules.Clamp(ref sum);
            Assert.Equal(InscriptionCapRules.Caps.MaxCarryWeight, sum.MaxCarryWeight);
            Assert.Equal(InscriptionCapRules.Caps.MoveSpeedPercent, sum.MoveSpeedPercent);
            Assert.Equal(30f, sum.ArmorAdd);
            Assert.Equal(45f, sum.RotationStepDegrees);
        }

        [Theory]
        [InlineData(0f, 12f, 12f, 0f)]
        [InlineData(20f, 15f, 10f, 0f)]
        [InlineData(40f, 5f, 0f, -10f)]
        [InlineData(float.NaN, -5f, 0f, 0f)]
        public void ArmorBeyondTheCapIsTrimmedFromBodyPiecesAndOutsideArmorFillsWhatIsLeft(float body, float outside, float after, float trim)
        {
            // Traces with the cap of 30: body 0 leaves room for all 12 outside; body 20 leaves 10
            // of the 15; body 40 is 10 over, trimmed by −10 with nothing left for outside; a NaN
            // body and negative outside give 0 and 0.
            Assert.Equal(after, InscriptionCapRules.ArmorAfterCap(body, outside));
            Assert.Equal(trim, InscriptionCapRules.BodyTrim(body, outside));
        }

        [Fact]
        public void ASlotScalesWithItsTierAboveTheDefsLowestAndWithItsRollAndUnknownIdsAddNothing()
        {
            var state = new InscriptionState { Count = 3, Fills = new[] { "I5:Rare:0.5", "I5", "nope:Rare:1" }.Select(InscriptionRules.ParseFill).ToArray() };
            // I5 (+25 at Uncommon): Rare at half roll gives 25 * 1.25 * 0.5; the bare fill acts at the item's Legendary.
            Assert.Equal(25f * 1.25f * 0.5f + 25f * 1.5f, InscriptionRules.Totals(state, InscriptionKind.Cape, Tier.Legendary).MaxCarryWeight, 3);
            // Fills with unknown ids parse but are not Known and add nothing.
            Assert.False(state.Fills[2].Known);
            // Totals count only fills of the given kind, so the cape fill adds nothing to a
            // weapon.
            Assert.Equal(0f, InscriptionRules.Totals(state, InscriptionKind.Weapon, Tier.Legendary).MaxCarryWeight);
            var data = new Dictionary<string, string>();
            InscriptionRules.Write(data, state);
            Assert.True(InscriptionRules.TryRead(data, out var back));
            // Writing and reading back keeps every fill; the bare "I5" comes back in full as
            // Common at roll 1, and the unknown fill is kept as written.
            Assert.Equal(new[] { "I5:Rare:0.5", "I5:Common:1", "nope:Rare:1" }, back.Fills.Select(f => f.Raw));
        }

        [Fact]
        public void ThePaidRecordRoundTripsAndEachLinePaysBackOnce()
        {
            var lines = new[]
            {
                new PlacementRules.PaidLine("$item_wood", "Wood", 8), new PlacementRules.PaidLine("$item_wood", "Wood", 3),
                new PlacementRules.PaidLine("", "Stone", 2), new PlacementRules.PaidLine("$item_resin", "Resin", -1),
            };
            string text = PlacementRules.EncodePaid(lines);
            // A "v1" header, then one id, prefab and amount line per entry, tab separated; the −1
            // Resin line is left out and the empty id stays an empty field.
            Assert.Equal("v1\n$item_wood\tWood\t8\n$item_wood\tWood\t3\n\tStone\t2", text);
            // Decoding skips the malformed "broken" line and the negative amount, leaving 3 lines.
            Assert.True(PlacementRules.TryDecodePaid(text + "\nbroken\n$item_x\tX\t-4", out var read));
            Assert.Equal(3, read.Length);
            var used = new bool[read.Length];
            // The used flags let each line pay back once: 8, then 3, then −1 once both wood lines
            // are spent.
            Assert.Equal(8, PlacementRules.PaidAmount(read, used, "$item_wood", "Wood"));
            Assert.Equal(3, PlacementRules.PaidAmount(read, used, "$item_wood", "Wood"));
            Assert.Equal(-1, PlacementRules.PaidAmount(read, used, "$item_wood", "Wood"));
            // Stone's line has no id, yet it is still matched by the Stone prefab name.
            Assert.Equal(2, PlacementRules.PaidAmount(read, used, "$item_stone", "Stone"));
            // −1 means nothing recorded, so the refund is the full 10; otherwise the recorded 3.
            Assert.Equal(10, PlacementRules.RefundCost(10, -1));
            Assert.Equal(3, PlacementRules.RefundCost(10, 3));
            // Any header other than v1 is rejected, and a bare header decodes to no lines.
            Assert.False(PlacementRules.TryDecodePaid("v2\n$item_wood\tWood\t8", out _));
            Assert.True(PlacementRules.TryDecodePaid("v1", out var none) && none.Length == 0);
        }

        [Theory]
        [InlineData(10, 0.25f, false, 8)]
        [InlineData(3, 0.1f, false, 2)]
        [InlineData(10, 0.25f, true, 10)]
        [InlineData(1, 0.5f, false, 1)]
        [InlineData(10, float.NaN, false, 10)]
        [InlineData(10, 1f, false, 10)]
        public void ADiscountTakesAtLeastOneItemOffAndLeavesAtLeastOne(int amount, float discount, bool recover, int cost)
        {
            // 10 × 0.25 = 2.5 off gives 8; 3 × 0.1 rounds to at least 1 off, giving 2; a
            // recoverable line keeps 10; 1 must stay at 1; a NaN discount or a discount of 1
            // leaves 10.
            Assert.Equal(cost, PlacementRules.DiscountedCost(amount, discount, recover));
        }
    }
}
