/*
 * Tests the equipment attack rules. Weapon presets change item attacks when a setting changes and
 * are undone by Vanilla, and attacks.json overrides are read at game start. Malformed JSON is
 * refused whole, while single bad entries are dropped and counted. The sword, axe and bow
 * secondary attacks each run their move once and then cool down. Two pure rules are also checked:
 * which preset family an item belongs to, and what a live item copy takes from its prefab's
 * overrides. File tests restart the game through the fixture and restart again in a finally block
 * with the file deleted, so other tests see the default example.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Core;
using CyriBex.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment.Tests
{
    /// <summary>Attack presets, attacks.json overrides, secondary attacks and their moves.</summary>
    [Collection("game")]
    public class AttackTests
    {
        private readonly GameFixture _game;
        public AttackTests(GameFixture game) { _game = game; }

        /// <summary>
        /// The attacks file lives under the game directory the fixture runs from.
        /// </summary>
        private string AttacksFile => Path.Combine(_game.Dir, "BepInEx", "config", "CyriBex", "equipment", "attacks.json");

        /// <summary>Starts the game again with this attacks.json (none: the example is written again).</summary>
        private void RestartWithAttacksFile(string text)
        {
            // Deleting the file before the restart lets the game write the example again; the file
            // is read at start, hence the restart.
            if (text == null) File.Delete(AttacksFile);
            else File.WriteAllText(AttacksFile, text);
            _game.Restart();
        }

        [Fact]
        public void HardcoreBowPresetScalesDrawStaminaAndVanillaRestoresIt()
        {
            Attack bow = TestGame.Item("Bow").m_shared.m_attack;
            // Vanilla values are captured first; the crossbow's stamina is taken to show that the
            // bow preset leaves crossbows alone.
            float drain = bow.m_drawStaminaDrain, draw = bow.m_drawDurationMin, crossbow = TestGame.Item("CrossbowArbalest").m_shared.m_attack.m_attackStamina;
            AttackPreset hardcore = AttackPresetRules.Get(PresetFamily.Bow, "Hardcore");
            try
            {
                TestGame.Set("bow_preset", "Hardcore");
                // The item is read again after the change rather than reusing the earlier
                // reference.
                bow = TestGame.Item("Bow").m_shared.m_attack;
                // Expected values are the vanilla value times the preset's factor for that field,
                // compared to 3 decimals.
                Assert.Equal(drain * hardcore.Factor(AttackField.DrawStamina), bow.m_drawStaminaDrain, 3);
                Assert.Equal(draw * hardcore.Factor(AttackField.DrawMin), bow.m_drawDurationMin, 3);
                Assert.Equal(crossbow, TestGame.Item("CrossbowArbalest").m_shared.m_attack.m_attackStamina);
            }
            finally { TestGame.Set("bow_preset", "Vanilla"); }
            // Exact equality: switching back to Vanilla restores the original numbers, not just
            // close ones.
            Assert.Equal(drain, TestGame.Item("Bow").m_shared.m_attack.m_drawStaminaDrain);
            Assert.Equal(draw, TestGame.Item("Bow").m_shared.m_attack.m_drawDurationMin);
        }

        [Fact]
        public void AttacksFileScalesItsItemsDamageAndLogsBadEntries()
        {
            float sword = TestGame.Item("SwordIron").GetDamage().m_slash, other = TestGame.Item("SwordBronze").GetDamage().m_slash;
            try
            {
                // SwordIron doubles its damage and asks for primary speed 3; NoSuchSword is no
                // known prefab. The speed entry and the unknown name each produce a warning, while
                // the damage still applies.
                RestartWithAttacksFile("{\"version\":1,\"items\":{\"SwordIron\":{\"damage\":2,\"primary\":{\"speed\":3}},\"NoSuchSword\":{\"damage\":3}}}");
                Assert.Equal(sword * 2f, TestGame.Item("SwordIron").GetDamage().m_slash);
                Assert.Equal(other, TestGame.Item("SwordBronze").GetDamage().m_slash);
                Assert.Contains(GameStart.Warnings, w => w.Contains("SwordIron.primary.speed"));
                Assert.Contains(GameStart.Warnings, w => w.Contains("1 unknown prefab names"));
            }
            finally { RestartWithAttacksFile(null); }
            Assert.Equal(sword, TestGame.Item("SwordIron").GetDamage().m_slash);
        }

        [Fact]
        public void UnreadableAttacksFileIsReportedAndIgnored()
        {
            float sword = TestGame.Item("SwordIron").GetDamage().m_slash;
            try
            {
                // The JSON lacks its closing brace, so nothing in it applies.
                RestartWithAttacksFile("{\"items\":{\"SwordIron\":{\"damage\":2}}");
                Assert.Contains(GameStart.Warnings, w => w.Contains("are not usable"));
                Assert.Equal(sword, TestGame.Item("SwordIron").GetDamage().m_slash);
                // The unusable file is left on disk untouched, not replaced by the example.
                Assert.Equal("{\"items\":{\"SwordIron\":{\"damage\":2}}", File.ReadAllText(AttacksFile));
            }
            finally { RestartWithAttacksFile(null); }
        }

        [Fact]
        public void SwordAxeAndBowSecondariesRunTheirMovesOnCreaturesInReachAndCoolDown()
        {
            Player p = _game.Player;
            var spawned = new List<Character>();
            var items = new List<ItemDrop.ItemData>();
            Character Spawn(float x, float z)
            {
                var creature = Object.Instantiate(GamePrefabs.Get("Troll_Summoned"), new Vector3(x, 0f, z), Quaternion.identity).GetComponent<Character>();
                spawned.Add(creature);
                return creature;
            }
            ItemDrop.ItemData Equip(string name, int amount = 1)
            {
                var item = TestGame.Add(p, name, amount);
                items.Add(item);
                Assert.True(p.EquipItem(item));
                return item;
            }
            void Secondary()
            {
                // Held for one frame of exactly one fixed step, so the input is read once.
                p.m_secondaryAttack = p.m_attackHold = true;
                // A frame exactly one fixed step long.
                GameStart.RunFrames(1, Time.fixedDeltaTime);
                p.m_secondaryAttack = p.m_attackHold = false;
                // Three more frames with the input released let the move play out.
                GameStart.RunFrames(3);
            }
            try
            {
                // Sword: Skyward Thrust strikes and launches the creature in front; a second use at once is refused.
                var launched = Spawn(0f, 2f);
                Equip("SwordIron");
                Secondary();
                // The launched creature is hurt, thrown upward, and the sword family is cooling
                // down.
                Assert.True(launched.GetHealth() < launched.GetMaxHealth());
                Assert.True(launched.GetVelocity().y > 0f, "the sword's target is not launched");
                Assert.True(SecondaryAttacks.IsCooling(p, WeaponFamily.Sword));
                float health = launched.GetHealth(), stamina = p.GetStamina();
                // A second use during the cooldown costs no stamina and deals no damage.
                Secondary();
                Assert.Equal(health, launched.GetHealth());
                Assert.Equal(stamina, p.GetStamina());
                Object.Destroy(launched.gameObject);

                // Axe: Cleaving Arc hits each creature in its 240° arc within 4 m once, none outside it.
                var axe = Equip("AxeIron");
                // Expected hit: 85% of the axe's slash damage scaled by the player's axe skill
                // factor, the same for each creature struck.
                float expected = 0.85f * axe.GetDamage().m_slash * p.GetRandomSkillFactor(Skills.SkillType.Axes);
                // Measured from the world origin and +z: front is about 2.1 m away at 45° and side
                // about 2.06 m away at about 104°, both within 4 m and ±120°. behind is at 180°,
                // and far is 6 m away.
                Character front = Spawn(1.5f, 1.5f), side = Spawn(-2f, -0.5f), behind = Spawn(0f, -2.5f), far = Spawn(0f, 6f);
                Secondary();
                Assert.Equal(expected, front.GetMaxHealth() - front.GetHealth(), 3);
                Assert.Equal(expected, side.GetMaxHealth() - side.GetHealth(), 3);
                Assert.Equal(behind.GetMaxHealth(), behind.GetHealth());
                Assert.Equal(far.GetMaxHealth(), far.GetHealth());
                // Used again at once, the arc is refused by the cooldown, so front's loss is still
                // one hit.
                Secondary();
                Assert.Equal(expected, front.GetMaxHealth() - front.GetHealth(), 3);
                foreach (var creature in new[] { front, side, behind, far }) Object.Destroy(creature.gameObject);

                // Bow: the volley looses 3 of 5 arrows, charged once, and hits the creature ahead.
                var target = Spawn(0f, 4f);
                Equip("Bow");
                var arrows = Equip("ArrowWood", 5);
                stamina = p.GetStamina();
                Secondary();
                // Three of the five arrows were loosed, leaving 2, and three projectiles are in
                // flight.
                Assert.Equal(2, arrows.m_stack);
                Assert.Equal(3, Object.FindObjectsOfType<Projectile>().Length);
                Assert.True(p.GetStamina() < stamina);
                Assert.True(SecondaryAttacks.IsCooling(p, WeaponFamily.Bow));
                stamina = p.GetStamina();
                // A second volley during the cooldown takes no arrows and no stamina.
                Secondary();
                Assert.Equal(2, arrows.m_stack);
                Assert.Equal(stamina, p.GetStamina());
                // Forty frames give the arrows time to cover the 4 m to the target.
                GameStart.RunFrames(40);
                Assert.True(target.GetHealth() < target.GetMaxHealth(), "no arrow of the volley hit");
            }
            finally
            {
                // Cleanup runs even after a failed assertion; creatures already destroyed in the
                // body are skipped by the null check.
                foreach (var item in items) { p.UnequipItem(item); p.GetInventory().RemoveItem(item); }
                foreach (var creature in spawned) if (creature != null) Object.Destroy(creature.gameObject);
                foreach (var projectile in Object.FindObjectsOfType<Projectile>()) Object.Destroy(projectile.gameObject);
                // Stamina is refilled so later tests start full.
                p.AddStamina(p.GetMaxStamina());
                // Past every family's cooldown.
                GameStart.RunFrames(30, 1f / 3f);
            }
        }
        /// <summary>
        /// Each malformed file is paired with a fragment of its error. The cases are: a top-level
        /// array, a version other than the number 1, a key given twice, text after the object, a
        /// trailing comma, a leading zero, an unknown escape, seven levels of nesting (one object
        /// and six arrays), and a missing closing brace.
        /// </summary>
        [Theory]
        [InlineData("[1]", "not a JSON object")]
        [InlineData("{\"version\":2}", "unsupported version")]
        [InlineData("{\"version\":\"1\"}", "unsupported version")]
        [InlineData("{\"items\":{\"A\":{}},\"items\":{}}", "repeated key")]
        [InlineData("{\"items\":{}} x", "trailing text")]
        [InlineData("{\"items\":{},}", "expected a key")]
        [InlineData("{\"a\":01}", "bad value")]
        [InlineData("{\"a\":\"\\q\"}", "bad escape")]
        [InlineData("{\"a\":[[[[[[1]]]]]]}", "nested deeper than 6")]
        [InlineData("{\"items\":{\"A\":{\"damage\":2}}", "unexpected end")]
        public void UnreadableAttackFilesAreRefusedWhole(string json, string error)
        {
            Assert.False(AttackOverrideRules.TryParse(json, out AttackFile file));
            Assert.Contains(error, file.Error);
            // Packing a refused file yields an empty string and reports the same error that
            // parsing gave.
            Assert.Equal("", AttackOverrideRules.Packed(json.Length, () => json, out string refusal));
            Assert.Equal(file.Error, refusal);
        }

        [Fact]
        public void AnOversizedAttackFileIsRefusedUnread()
        {
            // The size is checked before reading: the reader would throw if called, so the test
            // passes only if the file is never read.
            Assert.Equal("", AttackOverrideRules.Packed(AttackOverrideRules.MaxInput + 1, () => throw new IOException("read"), out string error));
            Assert.Contains("larger than", error);
        }

        [Fact]
        public void BadAttackEntriesAreIgnoredAndCountedTheRestIsClampedAndSyncsUnchanged()
        {
            // Damage 9 is clamped to 5 and range 0.1 to 0.5 rather than dropped. Strings where
            // numbers belong, a secondary that is no object, a name differing only in case, a name
            // with a space, a bare number as an entry and the unknown note key are counted in
            // Ignored instead.
            const string json = "{\"version\":1,\"note\":\"x\",\"items\":{"
                + "\"SwordIron\":{\"damage\":9,\"primary\":{\"range\":0.1,\"speed\":2,\"stamina\":\"2\"},\"secondary\":3},"
                + "\"swordiron\":{\"damage\":2},\"Sword Bronze\":{\"damage\":2},\"MaceIron\":7,\"Bow\":{\"damage\":\"2\"},"
                + "\"AxeIron\":{\"secondary\":{\"force\":1.5}}}}";
            Assert.True(AttackOverrideRules.TryParse(json, out AttackFile file));
            // The keys keep file order, and entries left with nothing valid, such as Bow, do not
            // appear.
            Assert.Equal(new[] { "SwordIron", "AxeIron" }, file.Rules.Keys);
            Assert.Equal(5f, file.Rules["SwordIron"].Damage);
            Assert.Equal(0.5f, file.Rules["SwordIron"].Primary.Get(AttackField.Range));
            Assert.Null(file.Rules["SwordIron"].Primary.Get(AttackField.Stamina));
            Assert.True(file.Rules["SwordIron"].Secondary.IsEmpty);
            Assert.Equal(1.5f, file.Rules["AxeIron"].Secondary.Get(AttackField.Force));
            Assert.Equal(8, file.Ignored);
            Assert.Equal("8 entries were ignored (first: note)", AttackOverrideRules.Summary(file));

            // Packed writes out only the accepted rules, so parsing it again ignores nothing and
            // yields the same rules, which is what is synced.
            string packed = AttackOverrideRules.Packed(json.Length, () => json, out string error, out string note);
            Assert.Null(error);
            Assert.Equal(AttackOverrideRules.Summary(file), note);
            Assert.True(AttackOverrideRules.TryParse(packed, out AttackFile synced));
            Assert.Equal(0, synced.Ignored);
            Assert.Equal(AttackOverrideRules.Serialize(file.Rules, false), AttackOverrideRules.Serialize(synced.Rules, false));
        }

        [Fact]
        public void ItemsPastTheLimitAreIgnoredNotTruncatedSilently()
        {
            // MaxItems + 2 items named from I0 upward; the first MaxItems are kept.
            string json = "{\"items\":{" + string.Join(",", Enumerable.Range(0, AttackOverrideRules.MaxItems + 2).Select(i => "\"I" + i + "\":{\"damage\":2}")) + "}}";
            Assert.True(AttackOverrideRules.TryParse(json, out AttackFile file));
            Assert.Equal(AttackOverrideRules.MaxItems, file.Rules.Count);
            Assert.Equal(2, file.Ignored);
            Assert.Equal("I" + AttackOverrideRules.MaxItems, file.FirstIgnored);
        }

        [Fact]
        public void PresetFieldsApplyUnderTheirAttackNamesAndAFileValueReplacesThePresetsClamped()
        {
            // File values for the bow: draw stamina 2 and range 1.5.
            var block = new AttackBlock();
            block.Set(AttackField.DrawStamina, 2f);
            block.Set(AttackField.Range, 1.5f);
            var set = new Dictionary<AttackField, float>();
            AttackPreset hardcore = AttackPresetRules.Get(PresetFamily.Bow, "Hardcore");
            // Apply reports each field with its final factor. The file's draw stamina 2 replaces
            // the preset's, the file's range is added, and velocity, accuracy and draw minimum
            // come from Hardcore.
            AttackPresetRules.Apply(hardcore, block, (field, factor) => set[field] = factor);
            Assert.Equal(new Dictionary<AttackField, float>
            {
                [AttackField.Range] = 1.5f, [AttackField.Velocity] = 0.9f, [AttackField.Accuracy] = 1.25f,
                [AttackField.DrawMin] = 1.15f, [AttackField.DrawStamina] = 2f,
            }, set);
            set.Clear();
            // With no file block, the preset's own factors apply alone.
            AttackPresetRules.Apply(AttackPresetRules.Get(PresetFamily.Crossbow, "Balanced"), null, (field, factor) => set[field] = factor);
            Assert.Equal(0.85f, set[AttackField.Stamina]);
            Assert.Equal(0.85f, set[AttackField.Reload]);
            // A file value of 4 for velocity is clamped to 3.
            Assert.Equal(3f, AttackOverrideRules.FieldFactor(AttackField.Velocity, null, 4f));
            // An unknown preset name falls back to the family's Vanilla row, which changes nothing.
            Assert.True(AttackPresetRules.Get(PresetFamily.Bomb, "Brutal").Fields.IsEmpty);
        }

        [Theory]
        [InlineData(WeaponFamily.Bow, true, false, false, null, "GrapplingHook", PresetFamily.None)]
        [InlineData(WeaponFamily.Bow, false, false, false, null, "Bow", PresetFamily.None)]
        [InlineData(WeaponFamily.Bow, true, true, false, null, "ArrowWood", PresetFamily.None)]
        [InlineData(WeaponFamily.Staff, true, false, true, "ElementalMagic", "StaffClusterbomb", PresetFamily.None)]
        [InlineData(WeaponFamily.Crossbow, true, false, true, "Crossbows", "BombOoze", PresetFamily.Bomb)]
        [InlineData(WeaponFamily.Bow, true, false, false, "Bows", "Bow", PresetFamily.Bow)]
        [InlineData(WeaponFamily.Crossbow, true, false, false, "Crossbows", "CrossbowArbalest", PresetFamily.Crossbow)]
        public void PresetFamilyOfAnItem(WeaponFamily family, bool craftable, bool ammo, bool bomb, string skill, string prefab, PresetFamily expected)
        {
            // A grappling hook, a non-craftable bow and ammo get no preset family; a staff that
            // counts as a bomb does not either. A bomb thrown with the crossbow skill falls under
            // Bomb.
            Assert.Equal(expected, AttackPresetRules.Category(family, craftable, ammo, bomb, skill, prefab));
        }

        [Theory]
        [InlineData(false, false, true, false, false, LiveAttackPlan.None)]
        [InlineData(true, false, false, false, false, LiveAttackPlan.OverridePrimary)]
        [InlineData(true, false, true, true, false, LiveAttackPlan.None)]
        [InlineData(true, true, true, false, false, LiveAttackPlan.OverridePrimary | LiveAttackPlan.CopySecondary)]
        [InlineData(true, false, true, false, false, LiveAttackPlan.OverridePrimary | LiveAttackPlan.OverrideSecondary)]
        [InlineData(true, false, true, false, true, LiveAttackPlan.OverridePrimary)]
        public void LiveCopiesTakeTheirPrefabsOverrides(bool work, bool givenSecondary, bool secondaryRule, bool ammo, bool skip, LiveAttackPlan expected)
        {
            bool asked = false;
            // The callback records whether the preset question was asked.
            LiveAttackPlan plan = AttackLiveRules.Plan(work, false, ammo, true, false, () => asked = true, givenSecondary, secondaryRule, skip);
            Assert.Equal(expected, plan);
            // The preset question is asked only of a copy that qualifies.
            Assert.Equal(expected != LiveAttackPlan.None, asked);
        }
    }
}
