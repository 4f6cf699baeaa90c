/*
 * Tests spells end to end in the shared game. Reading scrolls writes the learned and active spell
 * names into the player's custom data, and the bound key cycles the active spell. A fully drawn
 * wand attack casts the spell only when eitr, skill and cooldown allow, and a widget on the hotbar
 * shows the remaining cooldown. WithWand saves and restores the spell keys, skill level, status
 * effect, eitr, health and stray projectiles around each test. Cast fakes a full draw by raising
 * the draw time for a single StartAttack. The last two tests call WandRules and SpellCastRules
 * directly, without the game.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CyriBex.Core;
using CyriBex.Host;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment.Tests
{
    /// <summary>Scrolls teach spells, the next-spell key picks one, a charged wand casts it, and the HUD counts its cooldown.</summary>
    [Collection("game")]
    public class SpellTests
    {
        private readonly GameFixture _game;
        public SpellTests(GameFixture game) { _game = game; }
        private Player P => _game.Player;

        /// <summary>
        /// Returns null for a missing key, which WithWand uses to tell an absent key from an empty
        /// string.
        /// </summary>
        private string Data(string key) => P.m_customData.TryGetValue(key, out string value) ? value : null;
        private static List<string> Messages => MessageHud.instance.m_messages;
        /// <summary>
        /// Writing this dictionary sets a skill level directly, without training.
        /// </summary>
        private Dictionary<Skills.SkillType, float> Levels => TestGame.SkillLevels(P);

        /// <summary>Reads each scroll from the inventory, as a click on it does.</summary>
        private void Read(params string[] scrolls)
        {
            foreach (string scroll in scrolls)
                P.UseItem(P.GetInventory(), TestGame.Add(P, scroll), true);
        }

        /// <summary>Runs a test with no spells known, a wand in hand, full eitr and the given skills; puts everything back after.</summary>
        private void WithWand(float elemental, System.Action<ItemDrop.ItemData> test)
        {
            // Snapshots both spell keys (null when absent), then removes them so the test starts
            // with no spells known.
            var data = new[] { SpellRules.LearnedKey, SpellRules.ActiveKey }.ToDictionary(k => k, Data);
            float skill = P.GetSkills().GetSkillLevel(Skills.SkillType.ElementalMagic);
            foreach (string key in data.Keys) P.m_customData.Remove(key);
            Levels[Skills.SkillType.ElementalMagic] = elemental;
            var wand = TestGame.Add(P, "MW_WandKindling");
            try
            {
                Assert.True(P.EquipItem(wand));
                P.AddEitr(P.GetMaxEitr());
                test(wand);
            }
            finally
            {
                P.UnequipItem(wand);
                P.GetInventory().RemoveItem(wand);
                // Keys that were absent before are removed again; the others get their saved
                // values back.
                foreach (var pair in data) { if (pair.Value == null) P.m_customData.Remove(pair.Key); else P.m_customData[pair.Key] = pair.Value; }
                Levels[Skills.SkillType.ElementalMagic] = skill;
                // Removes the veil so a later test's damage is not absorbed by it.
                P.GetSEMan().RemoveStatusEffect("MW_WardingVeil".GetStableHashCode(), true);
                P.AddEitr(P.GetMaxEitr());
                P.SetHealth(P.GetMaxHealth());
                foreach (Projectile shot in Object.FindObjectsOfType<Projectile>()) Object.Destroy(shot.gameObject);
            }
        }

        /// <summary>Holds the attack until fully charged and releases it; true when the cast started.</summary>
        private bool Cast()
        {
            // A draw time of 10 makes StartAttack treat the charge as full. It is reset before the
            // frames run, and the six frames let the release and any projectile happen.
            P.m_attackDrawTime = 10f;
            bool started = P.StartAttack(null, false);
            P.m_attackDrawTime = 0f;
            GameStart.RunFrames(6);
            return started;
        }

        [Fact]
        public void ReadingTwoScrollsTeachesBothAndTheNextSpellKeyCyclesThroughThem()
        {
            var key = (ConfigEntry<string>)TestGame.Config["Settings", "next_spell_key"];
            string bound = key.Value;
            WithWand(0f, wand =>
            {
                Read("MW_ScrollEmberBolt", "MW_ScrollWardingVeil");
                // Spells are learned in reading order, and the first one read becomes active.
                Assert.Equal("EmberBolt,WardingVeil", Data(SpellRules.LearnedKey));
                Assert.Equal("EmberBolt", Data(SpellRules.ActiveKey));
                Assert.DoesNotContain(P.GetInventory().GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("MW_Scroll"));
                // A scroll already known is refused and stays in the bag.
                Read("MW_ScrollEmberBolt");
                Assert.Contains("Ember Bolt already known", Messages.Last());
                // The refused scroll is removed by hand, since no read consumed it.
                var again = P.GetInventory().GetAllItems().Single(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MW_ScrollEmberBolt");
                P.GetInventory().RemoveItem(again);
                try
                {
                    key.Value = "N";
                    // Each press moves to the next entry, and the cycle passes through an empty
                    // selection before it wraps back to EmberBolt.
                    foreach (string next in new[] { "WardingVeil", "", "EmberBolt" })
                    {
                        // The key is held for one frame and released for one, so each pass counts
                        // as a new key-down.
                        ZInput.instance.m_keysDown.Add(KeyCode.N);
                        GameStart.RunFrames(1);
                        ZInput.instance.m_keysDown.Remove(KeyCode.N);
                        GameStart.RunFrames(1);
                        Assert.Equal(next, Data(SpellRules.ActiveKey));
                    }
                }
                finally { key.Value = bound; }
            });
        }

        [Fact]
        public void AChargedEmberBoltPaysItsScaledEitrOnceAndFiresTheSpellAtScaledDamageButNotWithoutEitr()
        {
            WithWand(0f, wand =>
            {
                Read("MW_ScrollEmberBolt");
                float eitr = P.GetEitr();
                // The expected cost is for a full charge of 1 at Elemental Magic 0, matching the
                // skill WithWand set.
                float cost = WandRules.EitrCost(SpellRules.Eitr(SpellRules.Find("EmberBolt")), 1f, 0f);
                Attack own = wand.m_shared.m_attack;
                Assert.True(Cast());
                // Eitr falls by exactly one cost, so the spell is paid for only once.
                Assert.Equal(eitr - cost, P.GetEitr(), 3);
                Projectile bolt = Assert.Single(Object.FindObjectsOfType<Projectile>());
                Assert.Equal("staff_fireball_projectile", Utils.GetPrefabName(bolt.gameObject));
                Assert.Equal(WandRules.DamageMultiplier(1f) * wand.GetDamage().m_fire, bolt.m_damage.m_fire, 3);
                // The wand's own attack is back as it was once the cast is over.
                Assert.Null(P.m_currentAttack);
                Assert.Same(own, wand.m_shared.m_attack);

                Object.Destroy(bolt.gameObject);
                // Leaves half the cost: with a cost of 20, eitr becomes 10. The cast is then
                // refused, with no eitr paid and no projectile.
                P.UseEitr(P.GetEitr() - cost / 2f);
                eitr = P.GetEitr();
                Assert.False(Cast());
                Assert.Equal(eitr, P.GetEitr());
                Assert.Empty(Object.FindObjectsOfType<Projectile>());
            });
        }

        [Fact]
        public void WardingVeilNeedsItsSkillShieldsTheCasterAndCoolsDownWhileTheHudCountsTheSeconds()
        {
            WithWand(0f, wand =>
            {
                Read("MW_ScrollWardingVeil");
                Assert.Equal("WardingVeil", Data(SpellRules.ActiveKey));
                SpellDef veil = SpellRules.Find("WardingVeil");
                float eitr = P.GetEitr();
                // At skill 0 the veil is refused, and the message names the required level.
                Assert.False(Cast());
                Assert.Equal("Warding Veil requires Elemental Magic " + veil.MinimumSkill, Messages.Last());

                // Raising the skill to exactly the minimum is enough to cast.
                Levels[Skills.SkillType.ElementalMagic] = veil.MinimumSkill;
                Assert.True(Cast());
                Assert.True(P.GetSEMan().HaveStatusEffect("MW_WardingVeil".GetStableHashCode()));
                float health = P.GetHealth();
                // The 10 blunt damage leaves health unchanged while the veil is on.
                P.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10f } });
                Assert.Equal(health, P.GetHealth());
                Assert.True(P.GetEitr() < eitr);
                P.AddEitr(P.GetMaxEitr());
                eitr = P.GetEitr();

                var widget = Hud.instance.m_rootObject.GetComponentInChildren<HotkeyBar>(true).transform.Find("CyriBex.MoveCooldown");
                Assert.True(widget.gameObject.activeSelf);
                // Right after the cast the widget shows the whole cooldown, cut to whole seconds.
                Assert.Equal(((int)veil.Cooldown).ToString(), widget.GetComponentInChildren<TMP_Text>(true).text);

                // After these frames a second cast is refused at no cost, and both the message and
                // the widget read 10 seconds left.
                GameStart.RunFrames(60 * 5);
                Assert.False(Cast());
                Assert.Equal(eitr, P.GetEitr());
                Assert.Equal("Warding Veil ready in 10 s", Messages.Last());
                Assert.Equal("10", widget.GetComponentInChildren<TMP_Text>(true).text);
                // With no spell selected the wand casts no Veil while it cools down.
                P.GetSEMan().RemoveStatusEffect("MW_WardingVeil".GetStableHashCode(), true);
                // An empty active key means no spell is selected, so an attack now must not apply
                // the veil.
                P.m_customData[SpellRules.ActiveKey] = "";
                Cast();
                Assert.False(P.GetSEMan().HaveStatusEffect("MW_WardingVeil".GetStableHashCode()));
                P.m_customData[SpellRules.ActiveKey] = "WardingVeil";

                // After these further frames the cooldown is over: the widget hides and the cast
                // is accepted.
                GameStart.RunFrames(60 * 11);
                Assert.False(widget.gameObject.activeSelf);
                Assert.True(Cast());
            });
        }

        [Fact]
        public void ABriarSnareCastRootsWhereItLandsAndTheRootsCarryTheCastersCharge()
        {
            WithWand(BriarSkill, wand =>
            {
                var ground = new GameObject("ground");
                // A wide box collider half a unit below the player gives the snare ground to land
                // on; the finally block destroys it.
                ground.transform.position = P.transform.position + new Vector3(0f, -0.5f, 0f);
                ground.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
                var alive = Character.GetAllCharacters().ToList();
                Quaternion facing = P.transform.rotation;
                try
                {
                    Read("MW_ScrollBriarSnare");
                    // The player faces down and forward, so the cast meets the ground ahead.
                    P.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -1f, 2f));
                    Assert.True(Cast());
                    GameStart.RunFrames(60);
                    // Every character that did not exist before the cast is taken as a root.
                    var roots = Character.GetAllCharacters().Except(alive).ToList();
                    Assert.NotEmpty(roots);
                    Assert.All(roots, root =>
                    {
                        Assert.Equal("staff_greenroots_tentaroot", Utils.GetPrefabName(root.gameObject));
                        // Each root's ZDO must hold the charge RootCharge gives for a full draw.
                        Assert.Equal(WandRules.RootCharge(1f, false), root.m_nview.GetZDO().GetFloat("cyribex.wand.rootdamage".GetStableHashCode()), 3);
                    });
                    foreach (Character root in roots) Object.Destroy(root.gameObject);
                }
                finally { Object.Destroy(ground); P.transform.rotation = facing; }
            });
        }

        /// <summary>
        /// The snare test runs with the skill at exactly the snare's minimum.
        /// </summary>
        private static float BriarSkill => SpellRules.Find("BriarSnare").MinimumSkill;

        /// <summary>
        /// With a rate of 1, 10.2 eitr against a cost of 10 leaves 0.2 and is released, while 10.05
        /// leaves 0.05 and is not. Zero eitr with zero cost is released; a NaN or negative cost
        /// never is.
        /// </summary>
        [Theory]
        [InlineData(10.2f, 10f, 1f, true)]
        [InlineData(10.05f, 10f, 1f, false)]
        [InlineData(0f, 0f, 1f, true)]
        [InlineData(100f, float.NaN, 1f, false)]
        [InlineData(100f, -1f, 1f, false)]
        public void ACastIsReleasedOnlyWithItsCostAndATenthOfEitrToSpare(float eitr, float cost, float rate, bool released) =>
            Assert.Equal(released, WandRules.CanRelease(eitr, cost, rate));

        [Fact]
        public void ARefusalNamesTheFirstUnmetConditionInTheOrderTheCastChecksThem()
        {
            // Each SpellCastRules instance keeps its own cooldown clock; the last argument of each
            // call is the current time.
            var clock = new SpellCastRules();
            // Skill 100 would meet the requirement, so this refusal comes from the two spell names
            // differing.
            Assert.Equal("Spell unavailable", clock.Refusal("EmberBolt", "Stormlash", 100f, 0f));
            Assert.Equal("Stormlash requires Elemental Magic 20", clock.Refusal("Stormlash", "Stormlash", 10f, 0f));
            Assert.True(clock.CanCast("Stormlash", "Stormlash", 20f, 0f));
            clock.Released("Stormlash", 0f);
            Assert.False(clock.CanCast("Stormlash", "Stormlash", 20f, 1.5f));
            // Released at time 0, the spell has 0.5 s left at 1.5, which the message shows rounded
            // up to 1 s; at 2 it can be cast again.
            Assert.Equal("Stormlash ready in 1 s", clock.Refusal("Stormlash", "Stormlash", 20f, 1.5f));
            Assert.True(clock.CanCast("Stormlash", "Stormlash", 20f, 2f));
        }
    }
}
