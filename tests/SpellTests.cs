using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using CyriBex.Core;
using CyriBex.Host;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment.Tests
{
    /// <summary>Issue 17: scrolls teach spells, the next-spell key picks one, a charged wand casts it, and the HUD counts its cooldown.</summary>
    [Collection("game")]
    public class SpellTests
    {
        private readonly GameFixture _game;
        public SpellTests(GameFixture game) { _game = game; }
        private Player P => _game.Player;

        private string Data(string key) => P.m_customData.TryGetValue(key, out string value) ? value : null;
        private static List<string> Messages => MessageHud.instance.m_messages;
        private Dictionary<Skills.SkillType, float> Levels => (Dictionary<Skills.SkillType, float>)typeof(Skills)
            .GetField("m_levels", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(P.GetSkills());

        /// <summary>Reads each scroll from the inventory, as a click on it does.</summary>
        private void Read(params string[] scrolls)
        {
            foreach (string scroll in scrolls)
                P.UseItem(P.GetInventory(), P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(scroll), 1), true);
        }

        /// <summary>Runs a test with no spells known, a wand in hand, full eitr and the given skills; puts everything back after.</summary>
        private void WithWand(float elemental, System.Action<ItemDrop.ItemData> test)
        {
            var data = new[] { SpellRules.LearnedKey, SpellRules.ActiveKey }.ToDictionary(k => k, Data);
            float skill = P.GetSkills().GetSkillLevel(Skills.SkillType.ElementalMagic);
            foreach (string key in data.Keys) P.m_customData.Remove(key);
            Levels[Skills.SkillType.ElementalMagic] = elemental;
            var wand = P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MW_WandKindling"), 1);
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
                foreach (var pair in data) { if (pair.Value == null) P.m_customData.Remove(pair.Key); else P.m_customData[pair.Key] = pair.Value; }
                Levels[Skills.SkillType.ElementalMagic] = skill;
                P.GetSEMan().RemoveStatusEffect("MW_WardingVeil".GetStableHashCode(), true);
                P.AddEitr(P.GetMaxEitr());
                P.SetHealth(P.GetMaxHealth());
                foreach (Projectile shot in Object.FindObjectsOfType<Projectile>()) Object.Destroy(shot.gameObject);
            }
        }

        /// <summary>Holds the attack until fully charged and releases it; true when the cast started.</summary>
        private bool Cast()
        {
            P.m_attackDrawTime = 10f;
            bool started = P.StartAttack(null, false);
            P.m_attackDrawTime = 0f;
            GameStart.RunFrames(6);
            return started;
        }

        [Fact]
        public void ReadingTwoScrollsTeachesBothAndTheNextSpellKeyCyclesThroughThem()
        {
            var key = (ConfigEntry<string>)GameStart.Plugins.OfType<EquipmentPlugin>().Single().Config["Settings", "next_spell_key"];
            string bound = key.Value;
            WithWand(0f, wand =>
            {
                Read("MW_ScrollEmberBolt", "MW_ScrollWardingVeil");
                Assert.Equal("EmberBolt,WardingVeil", Data(SpellRules.LearnedKey));
                Assert.Equal("EmberBolt", Data(SpellRules.ActiveKey));
                Assert.DoesNotContain(P.GetInventory().GetAllItems(), i => i.m_dropPrefab.name.StartsWith("MW_Scroll"));
                // A scroll already known is refused and stays in the bag.
                Read("MW_ScrollEmberBolt");
                Assert.Contains("Ember Bolt already known", Messages.Last());
                var again = P.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "MW_ScrollEmberBolt");
                P.GetInventory().RemoveItem(again);
                try
                {
                    key.Value = "N";
                    foreach (string next in new[] { "WardingVeil", "", "EmberBolt" })
                    {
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
                float cost = WandRules.EitrCost(SpellRules.Eitr(SpellRules.Find("EmberBolt")), 1f, 0f);
                Assert.True(Cast());
                Assert.Equal(eitr - cost, P.GetEitr(), 3);
                Projectile bolt = Assert.Single(Object.FindObjectsOfType<Projectile>());
                Assert.Equal("staff_fireball_projectile", Utils.GetPrefabName(bolt.gameObject));
                Assert.Equal(WandRules.DamageMultiplier(1f) * wand.GetDamage().m_fire, bolt.m_damage.m_fire, 3);
                // The wand's own attack is back as it was once the cast is over.
                Assert.Null(P.m_currentAttack);
                Assert.Equal(1f, wand.m_shared.m_attack.m_damageMultiplier);

                Object.Destroy(bolt.gameObject);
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
                Assert.False(Cast());
                Assert.Equal("Warding Veil requires Elemental Magic " + veil.MinimumSkill, Messages.Last());

                Levels[Skills.SkillType.ElementalMagic] = veil.MinimumSkill;
                Assert.True(Cast());
                Assert.True(P.GetSEMan().HaveStatusEffect("MW_WardingVeil".GetStableHashCode()));
                float health = P.GetHealth();
                P.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10f } });
                Assert.Equal(health, P.GetHealth());
                Assert.True(P.GetEitr() < eitr);
                P.AddEitr(P.GetMaxEitr());
                eitr = P.GetEitr();

                var widget = Hud.instance.m_rootObject.GetComponentInChildren<HotkeyBar>(true).transform.Find("CyriBex.MoveCooldown");
                Assert.True(widget.gameObject.activeSelf);
                Assert.Equal(((int)veil.Cooldown).ToString(), widget.GetComponentInChildren<TMP_Text>(true).text);

                GameStart.RunFrames(60 * 5);
                Assert.False(Cast());
                Assert.Equal(eitr, P.GetEitr());
                Assert.Equal("Warding Veil ready in 10 s", Messages.Last());
                Assert.Equal("10", widget.GetComponentInChildren<TMP_Text>(true).text);

                GameStart.RunFrames(60 * 11);
                Assert.False(widget.gameObject.activeSelf);
                Assert.True(Cast());
            });
        }
    }
}
