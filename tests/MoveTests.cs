/*
 * These tests pin the rules behind the secondary moves: cleave arc and per-swing hits, area rings,
 * the volley fan, hit tags, heavy targets, launch timing, bleed arithmetic and piercing limits.
 * Most call pure rule functions with literal numbers and need no game state. The last two drive
 * the shared fixture's player, equipping real items and restoring inventory, settings and
 * cooldowns in finally blocks so the shared game is left as found.
 */
using CyriBex.Core;
using CyriBex.Host;
using Xunit;

namespace CyriBex.Equipment.Tests
{
    /// <summary>The rules the secondary moves rest on.</summary>
    [Collection("game")]
    public class MoveTests
    {
        private readonly GameFixture _game;
        public MoveTests(GameFixture game) { _game = game; }

        /// <summary>
        /// A forward cosine of −0.5 is 120° to either side, giving the 240° arc; −0.51 falls
        /// outside. Distance runs from 0 to 4 m inclusive, and a negative distance is rejected.
        /// </summary>
        [Theory]
        [InlineData(3f, 0f, -0.5f, true)]
        [InlineData(3f, 0f, -0.51f, false)]
        [InlineData(4f, 0f, 1f, true)]
        [InlineData(4.01f, 0f, 1f, false)]
        [InlineData(-0.1f, 0f, 1f, false)]
        public void CleavingArcReaches240DegreesWithin4m(float distance, float height, float forwardCosine, bool inArc)
        {
            Assert.Equal(inArc, CleavingArcRules.InArc(distance, height, forwardCosine));
        }

        [Fact]
        public void OneSwingHitsEachTargetOnceAndATargetOutsideTheArcLater()
        {
            // A target is recorded only when hit, so target 2 missed at 5 m can still be hit at 3
            // m in the same swing.
            var swing = new CleavingArcHits();
            Assert.True(swing.TryHit(1, 2f, 0f, 1f));
            Assert.False(swing.TryHit(1, 2f, 0f, 1f));
            Assert.False(swing.TryHit(2, 5f, 0f, 1f));
            Assert.True(swing.TryHit(2, 3f, 0f, 1f));
        }

        /// <summary>
        /// The outer radius is inclusive while the inner one is exclusive (distance 3 against inner
        /// 3 misses), and an inner of −1 leaves no hole. Height −2.6 is outside the band. A frontal
        /// pulse rejects targets behind (forward dot −0.1), while a non-frontal pulse accepts them.
        /// </summary>
        [Theory]
        [InlineData(3f, 0f, 1f, 3f, -1f, false, true)]
        [InlineData(3f, 0f, 1f, 5f, 3f, false, false)]
        [InlineData(4f, 0f, 1f, 5f, 3f, false, true)]
        [InlineData(2f, -2.6f, 1f, 5f, -1f, false, false)]
        [InlineData(2f, 0f, -0.1f, 5f, -1f, true, false)]
        [InlineData(2f, 0f, -0.1f, 5f, -1f, false, true)]
        public void AreaPulsesHitTheirRingWithinTheHeightBand(float distance, float height, float forwardDot, float outer, float inner, bool frontal, bool hit)
        {
            Assert.Equal(hit, MoveRules.InArea(distance, height, forwardDot, outer, inner, frontal));
        }

        /// <summary>
        /// The count is clamped to 0–3 and the fan is symmetric with 5 between arrows: 3 arrows at
        /// −5, 0, 5 and 2 at −2.5, 2.5.
        /// </summary>
        [Theory]
        [InlineData(5, 3, -5f)]
        [InlineData(2, 2, -2.5f)]
        [InlineData(-1, 0, 0f)]
        public void AVolleyLoosesUpTo3ArrowsFannedAroundTheAim(int arrows, int count, float firstAngle)
        {
            Assert.Equal(count, MoveRules.VolleyCount(arrows));
            if (count > 0)
            {
                Assert.Equal(firstAngle, MoveRules.VolleyAngle(0, count));
                Assert.Equal(-firstAngle, MoveRules.VolleyAngle(count - 1, count));
            }
        }

        [Theory]
        [InlineData(WeaponFamily.Sword, WeaponFamily.Sword)]
        [InlineData(WeaponFamily.Crossbow, WeaponFamily.Crossbow)]
        [InlineData(WeaponFamily.Fist, WeaponFamily.Fist)]
        [InlineData(WeaponFamily.Axe, WeaponFamily.None)]
        public void OnlyMovesWithAnAfterEffectTagTheirHits(WeaponFamily family, WeaponFamily decoded)
        {
            // A tag decodes back only for families with an after-effect, and Axe decodes to None;
            // a value 0.5 off a tag decodes to None.
            Assert.Equal(decoded, MoveRules.TaggedFamily(MoveRules.HitTag(family)));
            Assert.Equal(WeaponFamily.None, MoveRules.TaggedFamily(MoveRules.HitTag(family) + 0.5f));
        }

        /// <summary>
        /// A target is heavy when it is a player or a boss, has a mass of at least 50, or has a
        /// height of at least 3; 49.9 and 2.9 are both below the limits.
        /// </summary>
        [Theory]
        [InlineData(false, false, 49.9f, 2.9f, false)]
        [InlineData(false, false, 50f, 2f, true)]
        [InlineData(false, false, 1f, 3f, true)]
        [InlineData(false, true, 1f, 2f, true)]
        [InlineData(true, false, 1f, 2f, true)]
        public void HeavyTargetsAreStaggeredNotLaunched(bool player, bool boss, float mass, float height, bool heavy)
        {
            Assert.Equal(heavy, SkywardRules.Heavy(player, boss, mass, height));
        }

        [Fact]
        public void ALaunchedTargetFliesAtMost1600msAndTheFollowUpEnds450msAfterLanding()
        {
            Assert.True(SkywardRules.Airborne(50, true, true));
            Assert.False(SkywardRules.Airborne(150, true, true));
            Assert.True(SkywardRules.Airborne(150, false, true));
            Assert.False(SkywardRules.Airborne(1600, false, false));
            // The follow-up window is 450 ms from the second argument: 1449 − 1000 = 449 still
            // counts and 1450 does not.
            Assert.True(SkywardRules.CanFollowUp(1449, 1000, true, true, false));
            Assert.False(SkywardRules.CanFollowUp(1450, 1000, true, true, false));
            Assert.False(SkywardRules.CanFollowUp(500, 1000, true, false, false));
            Assert.False(SkywardRules.CanFollowUp(500, 1000, true, true, true));
        }

        [Fact]
        public void ABleedDeals40PercentOver5TicksAndANewBleedFoldsInTheRest()
        {
            // Forty percent of 100 over 5 ticks is 8 per tick.
            Assert.Equal(8f, MoveRules.BleedTick(100f), 4);
            Assert.Equal(1, MoveRules.BleedTicksDue(2.5, 1));
            Assert.Equal(0, MoveRules.BleedTicksDue(7.0, 0));
            // Merging 3 remaining ticks of 8 with a new hit of 10 gives 13.2.
            Assert.Equal(13.2f, MoveRules.MergeBleed(8f, 3, 10f), 4);
            Assert.True(MoveRules.BleedFinished(1.0, 5));
        }

        [Fact]
        public void PiercingStopsAtTheFamilysLimitAndNeverHitsATargetTwice()
        {
            // A crossbow bolt stops after two distinct targets; a repeat hit on target 1 is
            // refused and does not use up the limit.
            var bolt = new PierceHits(WeaponFamily.Crossbow);
            Assert.True(bolt.TryHit(1));
            Assert.False(bolt.TryHit(1));
            Assert.True(bolt.TryHit(2));
            Assert.False(bolt.TryHit(3));
            Assert.Equal(0.64f, MoveRules.PierceFactor(WeaponFamily.Spear, 2), 4);
        }

        [Theory]
        [InlineData(WeaponFamily.Sword, true, true)]
        [InlineData(WeaponFamily.Pickaxe, true, false)]
        [InlineData(WeaponFamily.Pickaxe, false, true)]
        [InlineData(WeaponFamily.Fist, false, false)]
        [InlineData(WeaponFamily.Fist, true, true)]
        public void WhichFamiliesCoolDownFromTheStart(WeaponFamily family, bool moves, bool atStart)
        {
            Assert.Equal(atStart, SecondaryRules.CooldownAtStart(family, moves));
        }

        /// <summary>
        /// Mace cooldown is 6 s at scale 1, so scale 0 turns it off and scale 1.5 gives 9.
        /// </summary>
        [Fact]
        public void ACooldownScaleOfZeroTurnsFamilyCooldownsOff()
        {
            Player p = _game.Player;
            var scale = (Setting<float>)Settings.Find("equipment.secondary_cooldown");
            ItemDrop.ItemData mace = TestGame.Add(p, "MaceIron");
            try
            {
                Assert.True(p.EquipItem(mace));
                // Both flags are held for exactly one fixed step, long enough to start one
                // secondary attack.
                p.m_secondaryAttack = p.m_attackHold = true;
                GameStart.RunFrames(1, UnityEngine.Time.fixedDeltaTime);
                p.m_secondaryAttack = p.m_attackHold = false;
                Assert.Equal(6f, SecondaryAttacks.GetRemainingCooldown(p, WeaponFamily.Mace), 1);
                Assert.True(scale.TrySetLocal(0f, out _));
                Assert.False(SecondaryAttacks.IsCooling(p, WeaponFamily.Mace));
                Assert.Equal(0f, SecondaryAttacks.GetTotalCooldown(WeaponFamily.Mace));
                Assert.True(scale.TrySetLocal(1.5f, out _));
                Assert.Equal(9f, SecondaryAttacks.GetTotalCooldown(WeaponFamily.Mace), 3);
            }
            finally
            {
                scale.TrySetLocal(1f, out _);
                // Twenty-one steps of 1/3 s make 7 s, outlasting the 6 s mace cooldown so later
                // tests start cool.
                GameStart.RunFrames(21, 1f / 3f);
                TestGame.Remove(p, mace);
            }
        }

        /// <summary>
        /// Bare hands count as Unarmed only while nothing is equipped; once a sword is held they
        /// are None and the sword reports Sword.
        /// </summary>
        [Fact]
        public void BareHandsAreUnarmedOnlyWhileNoWeaponIsHeld()
        {
            Player p = _game.Player;
            ItemDrop.ItemData hands = p.m_unarmedWeapon.m_itemData;
            Assert.Equal(WeaponFamily.Unarmed, SecondaryAttacks.GetFamily(hands));
            var sword = TestGame.Add(p, "SwordIron");
            try
            {
                Assert.True(p.EquipItem(sword));
                Assert.Equal(WeaponFamily.None, SecondaryAttacks.GetFamily(hands));
                Assert.Equal(WeaponFamily.Sword, SecondaryAttacks.GetFamily(sword));
            }
            finally { p.UnequipItem(sword); p.GetInventory().RemoveItem(sword); }
        }
    }
}
