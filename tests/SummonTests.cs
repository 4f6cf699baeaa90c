/*
 * Tests summon tuning in two ways. A blood-magic staff is cast in the running game and its
 * summoned troll is checked for unsummon limits, damage, shield and loot. The pure SummonRules and
 * SummonShieldRules functions are also fed numbers directly. The game test changes shared player
 * state (skill, position, inventory, eitr, settings) and restores all of it in finally.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment.Tests
{
    /// <summary>A blood-magic staff's summon, cast by the local player, tuned by the summon settings.</summary>
    [Collection("game")]
    public class SummonTests
    {
        private static readonly Vector3 Field = new Vector3(-300f, 0f, 300f);
        private readonly GameFixture _game;
        public SummonTests(GameFixture game) { _game = game; }
        private Player P => _game.Player;

        [Theory]
        [InlineData(100f, 0f, 0f, 1f, 1f, 0f)]
        [InlineData(200f, 50f, 50f, 2f, 1.5f, 0.5f)]
        public void AStaffSummonLivesHitsAndShieldsAsTheSettingsSayAndDropsNoCreatureLoot(float lifetime, float empower, float shield,
            float lives, float damage, float absorbs)
        {
            var rows = new[] { ("summon_lifetime", lifetime), ("summon_empower", empower), ("summon_shield", shield),
                ("rarity_creature_chance", 100f), ("rarity_elite_drop_chance", 0f) };
            // Each Set returns an undo action, and these run in finally to restore the previous
            // values.
            var undo = rows.Select(r => TestGame.Set(r.Item1, r.Item2)).ToList();
            var levels = TestGame.SkillLevels(P);
            float skill = P.GetSkills().GetSkillLevel(Skills.SkillType.BloodMagic);
            // BloodMagic is forced to 100 through the skill-level map, so the cast does not depend
            // on the player's own level; that level is saved just above and put back later.
            levels[Skills.SkillType.BloodMagic] = 100f;
            Vector3 at = P.transform.position;
            P.transform.position = Field;
            var inv = P.GetInventory();
            var staff = inv.AddItem(ObjectDB.instance.GetItemPrefab("StaffRedTroll"), 1);
            var spawned = new List<GameObject>();
            try
            {
                Assert.True(P.EquipItem(staff));
                // This is the list of characters alive before the cast, so the summon is the
                // single new character after it.
                var alive = Character.GetAllCharacters().ToList();
                Assert.True(P.StartAttack(null, false));
                GameStart.RunFrames(5);
                var troll = (Humanoid)Assert.Single(Character.GetAllCharacters().Except(alive));
                spawned.Add(troll.gameObject);
                Assert.Equal("Troll_Summoned", Utils.GetPrefabName(troll.gameObject));

                // Lifetime: the unsummon timer and distance the game reads.
                var tame = troll.GetComponent<Tameable>();
                // The expected values are the stock prefab's times lives, e.g. twice the logout
                // seconds and twice the distance at lifetime 200.
                var stock = TestGame.Prefab("Troll_Summoned").GetComponent<Tameable>();
                Assert.Equal(stock.m_unsummonOnOwnerLogoutSeconds * lives, tame.m_unsummonOnOwnerLogoutSeconds);
                Assert.Equal(stock.m_unsummonDistance * lives, tame.m_unsummonDistance);

                // Damage: the troll's own sword swing at a creature in front of it.
                var target = Object.Instantiate(TestGame.Prefab("Fader"), troll.transform.position + Vector3.forward * 1.5f, Quaternion.identity).GetComponent<Character>();
                spawned.Add(target.gameObject);
                var sword = troll.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("SwordIron"), 1);
                Assert.True(troll.EquipItem(sword));
                Assert.True(troll.StartAttack(null, false));
                GameStart.RunFrames(3);
                // The fader's health loss must equal the damage multiplier times the sword's total
                // damage to two places, e.g. 1.5 times at empower 50.
                Assert.Equal(damage * sword.GetDamage().GetTotalDamage(), target.GetMaxHealth() - target.GetHealth(), 2);

                // Shield: a hit of up to the pool is taken whole by it; the next one lands.
                float max = troll.GetMaxHealth();
                troll.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = max * 0.5f } });
                // With a shield, the half-health hit is absorbed whole and health stays at max;
                // without one, health drops to half.
                Assert.Equal(absorbs > 0f ? max : max * 0.5f, troll.GetHealth(), 2);
                float health = troll.GetHealth();
                troll.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 50f } });
                // The second hit must land in full in both cases.
                Assert.Equal(health - 50f, troll.GetHealth(), 2);

                // A summon is marked as such, so its death drops no creature loot.
                var drops = Object.FindObjectsOfType<ItemDrop>().ToList();
                var kill = new HitData();
                kill.m_damage.m_slash = troll.GetMaxHealth() * 2f;
                kill.SetAttacker(P);
                troll.ApplyDamage(kill, false, false);
                Assert.True(troll.IsDead());
                // Only drops that appeared after the kill count, and they are added to spawned so
                // they get destroyed.
                var loot = Object.FindObjectsOfType<ItemDrop>().Except(drops).ToList();
                spawned.AddRange(loot.Select(d => d.gameObject));
                Assert.DoesNotContain(loot, d => Rarity.TryGet(d.m_itemData, out _));
            }
            finally
            {
                foreach (GameObject go in spawned) if (go != null) Object.Destroy(go);
                P.UnequipItem(staff); inv.RemoveItem(staff);
                // The eitr spent on the cast is refilled for later tests.
                P.AddEitr(P.GetMaxEitr());
                levels[Skills.SkillType.BloodMagic] = skill;
                P.transform.position = at;
                foreach (var restore in undo) restore();
            }
        }

        /// <summary>
        /// 20×2=40 with ceiling 0 stays 40, so 0 sets no cap. 40 against a 30 ceiling gives 30.
        /// 2×1.5=3 is raised to 5. An original of 0 gives the ceiling of 300 when one is set and
        /// stays 0 when none is.
        /// </summary>
        [Theory]
        [InlineData(20f, 2f, 0f, 40f)]
        [InlineData(20f, 2f, 30f, 30f)]
        [InlineData(2f, 1.5f, 0f, 5f)]
        [InlineData(0f, 2f, 300f, 300f)]
        [InlineData(0f, 2f, 0f, 0f)]
        public void ALifetimeIsScaledThenCappedByThePresetCeilingAndNeverBelowFiveSeconds(float original, float factor, float ceiling, float expected) =>
            Assert.Equal(expected, SummonRules.Lifetime(original, factor, ceiling));

        [Theory]
        [InlineData(100f, 16f, 10f, false, 0f)]
        [InlineData(80f, 1f, 30f, true, 20f)]
        public void AShieldTakesAWholeHitWhileItLastsAndEmptiesOnceItsTimeIsUp(float pool, double after, float hit, bool absorbed, float left)
        {
            // The shield opens at time 100, and Absorb is asked at 100 plus after. At 16 after,
            // the time is up: the pool reads 0 and the hit of 10 is not absorbed. At 1 after, the
            // hit of 30 is taken whole from 80, leaving 20.
            SummonShieldState state = SummonShieldRules.Open(50f, 100f, 15, 100d);
            var result = SummonShieldRules.Absorb(pool, state.ExpiryMs, 100d + after, 50f, hit);
            Assert.Equal(absorbed, result.Absorbed);
            Assert.Equal(left, result.Pool);
        }
    }
}
