/*
 * Checks the four special arrows end to end in the running game: their item data and recipes, what
 * bramble, thunder and ember arrows do on hit with the special-arrows setting on and off, and the
 * argument checks of ArrowRules.JumpDamage. Each effect test runs its body inside Scene, which
 * sets the setting and moves the player to Field. In a finally block, Scene destroys every object
 * recorded in _spawned, turns the setting back on and restores the player's place and facing.
 * Creature and the ember test's ground add to _spawned, so they must be called from inside a
 * scene. Shoot gives the player a bow and five arrows for one shot and takes both away again.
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
    /// <summary>The special arrows, shot from a bow by the local player at creatures of the stand-in world.</summary>
    [Collection("game")]
    public class ArrowTests
    {
        /// <summary>
        /// Origin of every scene: the player stands here, and Creature offsets are taken from it,
        /// so x is sideways and z is ahead along world forward.
        /// </summary>
        private static readonly Vector3 Field = new Vector3(300f, 0f, 300f);
        private readonly GameFixture _game;
        private readonly List<Object> _spawned = new List<Object>();
        public ArrowTests(GameFixture game) { _game = game; }

        private Player P => _game.Player;

        /// <summary>
        /// Spawns a Fader half a metre above the field height at the given offset. The object is
        /// recorded so the enclosing Scene destroys it, which means it is only cleaned up when
        /// called inside Scene.
        /// </summary>
        private Character Creature(float x, float z)
        {
            var go = Object.Instantiate(TestGame.Prefab("Fader"), Field + new Vector3(x, 0.5f, z), Quaternion.identity);
            _spawned.Add(go);
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// Health taken from the creature so far; exactly 0 for one that was never hit, which the
        /// "beyond" and "outside" checks rely on.
        /// </summary>
        private static float Lost(Character c) => c.GetMaxHealth() - c.GetHealth();

        /// <summary>Runs the scene with the special arrows on or off, from the field's origin, and clears it after.</summary>
        private void Scene(bool on, Action scene)
        {
            var setting = (Setting<bool>)Settings.Find("equipment.special_arrows");
            Vector3 at = P.transform.position;
            Quaternion facing = P.transform.rotation;
            // The switch must succeed, or the scene would test the wrong mode; the finally block
            // always switches back to true, whichever value was set here.
            Assert.True(setting.TrySetLocal(on, out _));
            P.transform.position = Field;
            // The cleanup runs even when an assertion inside the scene fails, so later tests start
            // with the setting on, no leftover creatures and the player where it was.
            try { scene(); }
            finally
            {
                foreach (Object o in _spawned) Object.Destroy(o);
                Assert.True(setting.TrySetLocal(true, out _));
                P.transform.position = at; P.transform.rotation = facing;
            }
        }

        /// <summary>Draws the bow fully with the arrow loaded and looses it along dir, then lets it fly for a second.</summary>
        private void Shoot(string arrow, Vector3 dir)
        {
            var inv = P.GetInventory();
            // Added fresh for each shot and removed in the finally block below, so repeated calls
            // never leave extra bows or arrows in the inventory.
            var bow = inv.AddItem(ObjectDB.instance.GetItemPrefab("Bow"), 1);
            var ammo = inv.AddItem(ObjectDB.instance.GetItemPrefab(arrow), 5);
            try
            {
                // The facing is set before the attack starts so the arrow leaves along dir;
                // Vector3.forward sends it along +z, toward the creatures placed at z = 10.
                P.transform.rotation = Quaternion.LookRotation(dir);
                P.EquipItem(bow); P.EquipItem(ammo);
                // Restored to 0 in the finally block, so the player's draw time does not leak into
                // other tests.
                P.m_attackDrawTime = 10f;
                Assert.True(P.StartAttack(null, false));
                GameStart.RunFrames(60);
            }
            finally
            {
                P.m_attackDrawTime = 0f;
                P.UnequipItem(bow); P.UnequipItem(ammo);
                inv.RemoveItem(bow); inv.RemoveItem(ammo);
            }
        }

        [Fact]
        public void TheFourArrowsAreCraftedTwentyAtATimeFromTwentyNativeArrows()
        {
            // Each special arrow is paired with the native arrow that goes into its recipe.
            foreach (var (arrow, native) in new[] { ("MW_ArrowThunder", "ArrowFrost"), ("MW_ArrowBramble", "ArrowPoison"),
                ("MW_ArrowWhistling", "ArrowFlint"), ("MW_ArrowEmber", "ArrowFire") })
            {
                var shared = TestGame.Item(arrow).m_shared;
                Assert.Equal(ItemDrop.ItemData.ItemType.Ammo, shared.m_itemType);
                Assert.Equal("arrow", shared.m_ammoType);
                Assert.Equal(ArrowRules.StackSize, shared.m_maxStackSize);
                Recipe recipe = Assert.Single(GameStart.Recipes(), r => r.m_item.gameObject.name == arrow);
                Assert.Contains(recipe.m_resources, r => r.m_resItem.gameObject.name == native && r.m_amount == 20);
                Recipe nativeRecipe = ObjectDB.instance.GetRecipe(TestGame.Item(native));
                // The special arrow is crafted at the same station as the native arrow it is made
                // from.
                Assert.Same(nativeRecipe.m_craftingStation, recipe.m_craftingStation);
                ItemDrop.ItemData made = TestGame.Craft(P, arrow);
                Assert.Equal((arrow, 20), (made.m_dropPrefab.name, made.m_stack));
                // The crafted stack is removed before the next pair, so each craft starts from the
                // same inventory.
                TestGame.Remove(P, made);
            }
            // The ember arrow's recipe is the fire arrow's own materials plus the 20 fire arrows.
            Recipe ember = GameStart.Recipes().Single(r => r.m_item.gameObject.name == "MW_ArrowEmber");
            // Names are sorted ordinally so the check does not depend on the order the recipe
            // lists its resources in.
            Assert.Equal(new[] { "ArrowFire", "Feathers", "Resin", "Wood" }, ember.m_resources.Select(r => r.m_resItem.gameObject.name).OrderBy(n => n, StringComparer.Ordinal));
            // The thunder arrow's lightning damage equals the frost arrow's frost damage.
            Assert.Equal(TestGame.Item("ArrowFrost").m_shared.m_damages.m_frost,
                TestGame.Item("MW_ArrowThunder").m_shared.m_damages.m_lightning);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ABrambleArrowRootsItsTargetAndSlowsOnlyThoseWithinThreeMetres(bool on) => Scene(on, () =>
        {
            // Offsets from Field: the target is straight ahead at 10 m, near stands 2 m to its
            // side and far 5 m to its side. Only near is within the 3 m slow radius.
            Character target = Creature(0f, 10f), near = Creature(2f, 10f), far = Creature(5f, 10f);
            Shoot("MW_ArrowBramble", Vector3.forward);
            Assert.True(Lost(target) > 0f, "the arrow missed");
            // Only the struck target is rooted, and only with the setting on; the target is never
            // slowed as well.
            Assert.Equal(on, target.GetSEMan().HaveStatusEffect("SE_MW_BrambleRoot".GetStableHashCode()));
            Assert.False(target.GetSEMan().HaveStatusEffect("SE_MW_BrambleSlow".GetStableHashCode()));
            Assert.Equal(on, near.GetSEMan().HaveStatusEffect("SE_MW_BrambleSlow".GetStableHashCode()));
            // The far creature carries no status effect at all, whether the setting is on or off.
            Assert.Empty(far.GetSEMan().GetStatusEffects());
            // The bramble recipe is enabled exactly when the setting is on.
            Assert.Equal(on, GameStart.Recipes().Single(r => r.m_item.gameObject.name == "MW_ArrowBramble").m_enabled);
        });

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AThunderArrowChainsToTwoMoreCreaturesWithinSixMetresAt60And36Percent(bool on) => Scene(on, () =>
        {
            float lightning = TestGame.Item("MW_ArrowThunder").m_shared.m_damages.m_lightning;
            // Offsets from Field: first is 3 m from the target; second at (3, 14) is 4 m from
            // first and 5 m from the target; beyond at (3, 21) is 7 m from second and over 11 m
            // from the others. Only beyond is out of the 6 m jump range.
            Character target = Creature(0f, 10f), first = Creature(3f, 10f), second = Creature(3f, 14f), beyond = Creature(3f, 21f);
            Shoot("MW_ArrowThunder", Vector3.forward);
            Assert.True(Lost(target) > 0f, "the arrow missed");
            // The jumps deal 60% and then 36% (0.6 × 0.6) of the arrow's lightning damage,
            // compared to 3 decimals. With the setting off, the chain does no damage.
            Assert.Equal(on ? 0.6f * lightning : 0f, Lost(first), 3);
            Assert.Equal(on ? 0.36f * lightning : 0f, Lost(second), 3);
            Assert.Equal(0f, Lost(beyond));
        });

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnEmberArrowThatMissesLeavesAFireThatBurnsACreatureInItOnceASecondForFourSeconds(bool on) => Scene(on, () =>
        {
            // A 20 × 1 × 20 box centred 0.5 m below field height and 5 m ahead, so its top lies at
            // field height; it gives the ember arrow ground to land on.
            var ground = new GameObject("ground");
            _spawned.Add(ground);
            ground.transform.position = Field + new Vector3(0f, -0.5f, 5f);
            ground.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
            // standing is 1.5 m to the side and 4 m ahead, inside the fire; outside is 4 m to the
            // other side.
            Character standing = Creature(1.5f, 4f), outside = Creature(-4f, 4f);
            float fire = ArrowRules.EmberPatchFire(TestGame.Item("MW_ArrowEmber").m_shared.m_damages.m_fire);
            // Aimed one metre down for every four ahead, so the arrow comes down on the ground
            // short of the creatures instead of hitting one.
            Shoot("MW_ArrowEmber", new Vector3(0f, -1f, 4f).normalized);
            float first = Lost(standing);
            // After Shoot's own 60 frames, the creature has taken exactly one tick of the patch
            // damage.
            Assert.Equal(on ? fire : 0f, first, 3);
            GameStart.RunFrames(60);
            // After 60 more frames, two ticks; after 300 frames beyond that, four. The patch has
            // stopped by then, since a fifth tick would make the total larger.
            Assert.Equal(on ? 2f * fire : 0f, Lost(standing), 3);
            GameStart.RunFrames(300);
            Assert.Equal(on ? 4f * fire : 0f, Lost(standing), 3);
            Assert.Equal(0f, Lost(outside));
        });

        /// <summary>
        /// Refused cases: jump 3 is past the two jumps, jump -1 is negative, and the damage is NaN
        /// or negative.
        /// </summary>
        [Theory]
        [InlineData(3, 10f)]
        [InlineData(-1, 10f)]
        [InlineData(1, float.NaN)]
        [InlineData(1, -5f)]
        public void AChainJumpBeyondTheTwoOrFromBadDamageIsRefused(int jump, float damage) =>
            Assert.Throws<ArgumentOutOfRangeException>(() => ArrowRules.JumpDamage(damage, jump));
    }
}
