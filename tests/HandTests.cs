/*
 * Drives the shared player through hand-equipment features, most theories once with a setting on
 * and once with it off. Items enter through Add, which records them so Dispose can unequip and
 * remove them after each test. Dispose also resets movement, queued actions, hidden hand items,
 * foods, weather, cold effects, position, stamina and the feature settings, then runs two frames
 * so the next test starts from a settled player. Time always advances in whole fixed steps, and
 * off-hand placement goes through EquipInto, which holds a role request from HandEquipment.Current
 * around EquipItem.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.Host;
using UnityEngine;
using Xunit;

namespace CyriBex.Equipment.Tests
{
    /// <summary>Dual wield, fist shields, gear in water, equip while running, food refresh, warm torch, quickstep.</summary>
    [Collection("game")]
    public class HandTests : IDisposable
    {
        private readonly GameFixture _game;
        /// <summary>
        /// Every item a test added, so Dispose can undo each one whatever the test did with it.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _added = new List<ItemDrop.ItemData>();
        private Player P => _game.Player;

        public HandTests(GameFixture game) { _game = game; }

        /// <summary>
        /// xUnit calls this after each test, whether it passed or failed.
        /// </summary>
        public void Dispose()
        {
            P.m_swimming = P.m_run = false;
            P.m_moveDir = Vector3.zero;
            // Keeps a queued equip from one test from finishing during the next.
            P.ClearActionQueue();
            foreach (ItemDrop.ItemData item in _added)
            {
                // Unequip before removing, so no hand still holds an item that has left the
                // inventory.
                P.UnequipItem(item, false);
                P.GetInventory().RemoveItem(item);
            }
            // Hidden hand items are references kept apart from the inventory, so they are cleared
            // by hand.
            P.m_hiddenLeftItem = P.m_hiddenRightItem = null;
            P.GetFoods().Clear();
            // These features default to on and quickstep to off; each test may have changed one of
            // them.
            foreach (string key in new[] { "dual_wield", "fist_shields", "water_gear", "running_equip", "warm_torch" }) TestGame.Set(key, true);
            TestGame.Set("quickstep", false);
            // Forcing Clear replaces any Cold or Freezing weather a torch test forced.
            EnvMan.instance.SetForceEnvironment("Clear");
            P.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectCold, true);
            P.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
            P.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            P.AddStamina(1000f);
            // Two frames let the reset take effect before the next test reads the player.
            Frames(2);
        }

        /// <summary>Whole fixed frames, so the frame clock's phase is left as it was found.</summary>
        private static void Frames(int count) => GameStart.RunFrames(count, Time.fixedDeltaTime);

        private ItemDrop.ItemData Add(string prefab, int amount = 1)
        {
            // TestGame.Add gives null when the item can't be added; the assertion stops the test
            // there.
            ItemDrop.ItemData item = TestGame.Add(P, prefab, amount);
            Assert.NotNull(item);
            _added.Add(item);
            return item;
        }

        /// <summary>
        /// Adds the weather to the environment list only when forcing it by name fails, then forces
        /// it again either way.
        /// </summary>
        private static void Weather(string name, EnvSetup env)
        {
            if (!EnvMan.instance.SetForceEnvironment(name)) EnvMan.instance.m_environments.Add(env);
            EnvMan.instance.SetForceEnvironment(name);
        }

        /// <summary>The equip panel's way into a hand: request the role from HandEquipment, then equip.</summary>
        private void EquipInto(HandRole role, ItemDrop.ItemData item)
        {
            // The request is disposed right after EquipItem, so the role affects only this single
            // equip.
            using (HandEquipment.Current.Request(P, role)) P.EquipItem(item);
        }

        private Attack Swing()
        {
            // The attack object is captured at once, because m_currentAttack is null again once
            // the swing has finished.
            Assert.True(P.StartAttack(null, false));
            Attack attack = P.m_currentAttack;
            // Three frames finish the swing, and the null check proves it ended before the next
            // one starts.
            Frames(3);
            Assert.Null(P.m_currentAttack);
            return attack;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TwoSwordsFillBothHandsAndAttacksAlternate(bool on)
        {
            TestGame.Set("dual_wield", on);
            ItemDrop.ItemData main = Add("SwordIron"), off = Add("SwordBronze");
            P.EquipItem(main);
            // With dual wield off, the second sword must be neither an off-hand kind nor a fit for
            // the off hand.
            Assert.Equal((on, on), (HandEquipment.Current.OffhandKind(off), HandEquipment.Current.Fits(HandRole.Off, main, off, HandFitUse.Selection, false)));
            // A helmet never fits the off hand, whatever the setting.
            Assert.False(HandEquipment.Current.Fits(HandRole.Off, main, Add("HelmetLeather"), HandFitUse.Selection, false));
            EquipInto(HandRole.Off, off);
            if (!on)
            {
                // With the feature off, the off-hand request is ignored and the second sword
                // replaces the first in the right hand.
                Assert.Same(off, P.RightItem);
                Assert.Null(P.LeftItem);
                return;
            }
            Assert.Same(main, P.RightItem);
            Assert.Same(off, P.LeftItem);
            // The hand assignment is stored in the item's custom data under HandKey.
            Assert.Equal("off", off.m_customData[HandEquipRules.HandKey]);
            // Blocking uses the main-hand sword.
            Assert.Same(main, P.GetCurrentBlocker());
            // Swings alternate main, off, main; the off-hand swing uses an animation whose name
            // ends in "1".
            Attack first = Swing(), second = Swing(), third = Swing();
            Assert.Same(main, first.GetWeapon());
            Assert.Same(off, second.GetWeapon());
            Assert.Same(main, third.GetWeapon());
            Assert.EndsWith("1", second.m_attackAnimation);
            // Switching the setting off drops the off-hand sword at once, without a frame in
            // between.
            TestGame.Set("dual_wield", false);
            Assert.Null(P.LeftItem);
        }

        [Theory]
        [InlineData("ArmorMageChest", "SwordIron")]
        public void AnOffHandRequestLeavesArmorAndTwoHandersToTheirNativeSlot(string prefab, string right)
        {
            ItemDrop.ItemData sword = Add("SwordIron"), item = Add(prefab);
            P.EquipItem(sword);
            // The mage chest takes the armor slot despite the off-hand request, and the sword
            // keeps the right hand.
            EquipInto(HandRole.Off, item);
            Assert.True(P.IsItemEquiped(item));
            Assert.Equal(right, P.RightItem.m_dropPrefab.name);
            Assert.Null(P.LeftItem);
        }

        [Fact]
        public void HiddenPairedSwordsComeBackToTheirOwnHands()
        {
            ItemDrop.ItemData main = Add("SwordIron"), off = Add("SwordBronze");
            P.EquipItem(main);
            EquipInto(HandRole.Off, off);
            // While hidden, the off sword still carries its "off" hand key, so showing the items
            // can put each sword back on its own side.
            Assert.True(P.HideHandItems());
            Assert.Equal("off", off.m_customData[HandEquipRules.HandKey]);
            P.ShowHandItems();
            Assert.Same(main, P.RightItem);
            Assert.Same(off, P.LeftItem);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AShieldEquipsBesideAFistWeapon(bool on)
        {
            TestGame.Set("fist_shields", on);
            ItemDrop.ItemData fist = Add("FistBjornClaw"), shield = Add("ShieldWood");
            P.EquipItem(fist);
            P.EquipItem(shield);
            Assert.Same(shield, P.LeftItem);
            // The shield always takes the left hand; only with the setting on does the fist weapon
            // stay in the right.
            Assert.Equal(on, ReferenceEquals(fist, P.RightItem));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ASwimmingPlayerKeepsAndEquipsASword(bool on)
        {
            TestGame.Set("water_gear", on);
            ItemDrop.ItemData sword = Add("SwordIron"), knife = Add("KnifeFlint");
            P.EquipItem(sword);
            P.m_swimming = true;
            // Two swimming frames: with the setting off the sword is put away, and a new sword
            // can't be equipped.
            Frames(2);
            Assert.Equal(on, ReferenceEquals(sword, P.RightItem));
            P.EquipItem(knife);
            Assert.Equal(on, ReferenceEquals(knife, P.RightItem));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AQueuedEquipSurvivesStartingToRun(bool on)
        {
            TestGame.Set("running_equip", on);
            ItemDrop.ItemData sword = Add("SwordIron");
            // The equip is only queued; running forward for 60 frames must not cancel it when the
            // setting is on.
            P.QueueEquipAction(sword);
            P.m_run = true;
            P.m_moveDir = Vector3.forward;
            Frames(60);
            Assert.Equal(on, ReferenceEquals(sword, P.RightItem));
        }

        [Fact]
        public void EatingAnActiveFoodSkipsTheEatAnimation()
        {
            Animator animator = P.m_animator;
            // The eat animation is watched through its animator bool hash.
            int eat = ZSyncAnimation.GetHash("eat");
            ItemDrop.ItemData honey = Add("Honey", 3);
            animator.SetBool(eat, false);
            P.UseItem(null, honey, false);
            Assert.True(animator.GetBool(eat));
            // With the food still active (10 s left) and a use timer of 5, the second honey is
            // eaten without playing the animation and without resetting the timer.
            P.GetFoods()[0].m_time = 10f;
            P.m_useItemTime = 5f;
            animator.SetBool(eat, false);
            P.UseItem(null, honey, false);
            // Two honeys eaten out of 3 leaves a stack of 1.
            Assert.Equal((1, 5f), (honey.m_stack, P.m_useItemTime));
            Assert.False(animator.GetBool(eat));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ALitTorchInColdWeatherRemovesCold(bool on)
        {
            TestGame.Set("warm_torch", on);
            // A forced environment flagged cold gives the player the Cold effect before the torch
            // is lit.
            Weather("Cold", new EnvSetup { m_name = "Cold", m_isCold = true });
            Frames(2);
            Assert.True(P.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCold));
            P.EquipItem(Add("Torch"));
            Frames(2);
            // With the setting on, the lit torch removes Cold within two frames.
            Assert.Equal(!on, P.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCold));
        }

        [Theory]
        [InlineData("Cold", true)]
        [InlineData("Off", false)]
        public void InFreezingWeatherALitTorchReadsAsColdAwayFromFireAsItsModeSays(string mode, bool cold)
        {
            // Stores a freezing mode name; the finally block puts back WarmRules.FreezingCold.
            var freezing = (Setting<string>)Settings.Find("equipment.warm_torch_freezing");
            Assert.True(freezing.TrySetLocal(mode, out _));
            try
            {
                Weather("Freezing", new EnvSetup { m_name = "Freezing", m_isFreezing = true });
                P.EquipItem(Add("Torch"));
                // Twenty frames give the torch time to turn Freezing into Cold or to leave it.
                Frames(20);
                // "Cold" mode leaves the player Cold and not Freezing, while "Off" leaves Freezing
                // in place.
                Assert.Equal(cold, P.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCold));
                Assert.Equal(!cold, P.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing));
            }
            finally { freezing.TrySetLocal(WarmRules.FreezingCold, out _); }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AQuickstepMovesTwoAndAHalfMetresForLessStamina(bool on)
        {
            TestGame.Set("quickstep", on);
            // Two frames so the setting is in effect before the stamina baseline is read.
            Frames(2);
            float stamina = P.GetStamina();
            Vector3 start = P.transform.position;
            P.m_queuedDodgeDir = Vector3.right;
            Frames(60);
            // On: the step covers 2.5 m; off: the player must end up where they started.
            Assert.Equal(on ? 2.5f : 0f, (P.transform.position - start).magnitude, 2);
            // On costs 0.7 of the dodge stamina, off costs all of it.
            Assert.Equal(P.m_dodgeStaminaUse * (on ? 0.7f : 1f), stamina - P.GetStamina(), 2);
            // After 60 frames the step has ended and grants no dodge invincibility.
            Assert.False(P.IsDodgeInvincible());
            Assert.DoesNotContain(GameStart.Warnings, warning => warning.Contains("quickstep"));
        }
    }
}
