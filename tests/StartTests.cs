/*
 * Checks the equipment plug-in's start and teardown in one running game shared through
 * GameFixture. Every module comes up, and teardown leaves no ledger entry and no plug-in patch.
 * The next start drops retired config keys, and a module whose guarded transpiler finds no sites
 * is switched off alone. Private state (TranspileGuard.Owned, Ledger.Entries, Setting.Hidden) is
 * read by reflection. A test that tears down or patches the game starts it again before returning,
 * because the "game" collection shares that one game with the other classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using CyriBex.Core;
using CyriBex.Host;
using HarmonyLib;
using Xunit;

namespace CyriBex.Equipment.Tests
{
    [Collection("game")]
    public class StartTests
    {
        /// <summary>
        /// Each key is appended to the config with value 1 before a restart, and the start must
        /// remove every one of them from the file.
        /// </summary>
        private static readonly string[] Retired =
            { "loot_pillars", "loot_labels", "cooldown_hud", "loot_glow_cap", "rarity_weight_common", "rarity_weight_epic", "runes_enabled", "inscriptions" };

        private readonly GameFixture _game;
        public StartTests(GameFixture game) { _game = game; }

        [Fact]
        public void EveryModuleStartsAndTheCatalogRegistersItsItems()
        {
            var modules = GameStart.Modules();
            // The module count is fixed, so adding or removing a module must change this number.
            Assert.Equal(45, modules.Count);
            AllStarted(modules);
            Assert.Contains(GameStart.Items(), item => item.name == "MW_SwordGale");
            Assert.Contains(GameStart.Recipes(), recipe => recipe.m_item.gameObject.name == "MW_SwordGale");
            Assert.Empty(GameStart.Warnings);
        }

        [Fact]
        public void DestroyingThePluginUndoesItAllAndTheNextStartDropsRetiredKeys()
        {
            // Teardown runs first, so the emptiness checks see exactly what the plug-in's destroy
            // leaves behind. The restart below puts the fixture back for later tests.
            GameStart.Teardown();
            Assert.Empty(LedgerLabels());
            // OurPatches keeps only owner ids with the plug-ins' prefix, so patches made by other
            // Harmony instances never count here.
            Assert.Empty(OurPatches());
            string cfg = Path.Combine(_game.Dir, "BepInEx", "config", EquipmentPlugin.Guid + ".cfg");
            // A blank line, a [Settings] header and each retired key as "key = 1" are written, as
            // a file holding those keys would have them.
            File.AppendAllLines(cfg, new[] { "", "[Settings]", "# retired" }.Concat(Retired.Select(key => key + " = 1")));
            _game.Start();
            string text = File.ReadAllText(cfg);
            Assert.All(Retired, key => Assert.DoesNotContain(key + " =", text));
            // A current key is still written, so the rewrite removed only the retired ones.
            Assert.Contains("running_equip = ", text);
            AllStarted(GameStart.Modules());
            Assert.Empty(GameStart.Warnings);
        }

        /// <summary>
        /// A patch of higher priority takes the sites of RunningEquip's and WandPrototype's guarded transpilers away,
        /// before the start (the module's start fails) or after it (the next patch of the method re-runs its
        /// transpiler and a frame drains the failure).
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AModuleWhoseTranspilerFindsNoSitesIsSwitchedOffCleanly(bool afterStart)
        {
            var strip = new Harmony("tests.strip-sites");
            try
            {
                // Before start, the game is torn down so the restart below meets the stripped
                // code. After start, the plug-in keeps running, and patching the method again
                // re-runs its transpiler on the stripped code.
                if (!afterStart)
                    GameStart.Teardown();
                // Priority.First makes these transpilers run ahead of the plug-in's, so the
                // plug-in's transpilers receive code with no ClearActionQueue or Setup call left
                // in it.
                strip.Patch(AccessTools.Method(typeof(Player), "CheckRun"),
                    transpiler: new HarmonyMethod(typeof(StartTests), nameof(StripClear)) { priority = Priority.First });
                strip.Patch(AccessTools.Method(typeof(Attack), "FireProjectileBurst"),
                    transpiler: new HarmonyMethod(typeof(StartTests), nameof(StripSetup)) { priority = Priority.First });
                if (afterStart)
                    GameStart.RunFrames(2);
                else
                    _game.Start();

                // Exactly these two modules may be off; every other module must stay on.
                var off = GameStart.Modules().Where(m => !m.On).Select(m => m.Module).ToList();
                Assert.Equal(new[] { "RunningEquip", "WandPrototype" }, off.Select(t => t.Name).OrderBy(n => n));
                // The switched-off module's setting is hidden, while a running module's setting
                // stays shown.
                Assert.True(Hidden(Settings.Find("equipment.running_equip")));
                Assert.False(Hidden(Settings.Find("equipment.dual_wield")));
                var labels = LedgerLabels();
                Assert.DoesNotContain(labels, l => l.StartsWith("equipment running equip", StringComparison.Ordinal) || l == "wand casts");
                Assert.Contains("equipment loot glow", labels);
                Assert.DoesNotContain(OurPatches(), p => p.Contains("runningequip") || p.Contains("wand"));
                // Wand recipes stay registered but none is enabled, while another module's sword
                // recipe stays enabled.
                var recipes = GameStart.Recipes();
                Assert.Contains(recipes, r => r.m_item.gameObject.name == "MW_WandKindling");
                Assert.DoesNotContain(recipes, r => r.m_enabled && r.m_item.gameObject.name.StartsWith("MW_Wand", StringComparison.Ordinal));
                Assert.Contains(recipes, r => r.m_enabled && r.m_item.gameObject.name == "MW_SwordGale");
                // Each failure is told (the site report and the patch report may both be), and only once.
                var warnings = GameStart.Warnings.ToList();
                Assert.Contains(warnings, w => w.Contains("Running equip sites changed"));
                Assert.Contains(warnings, w => w.Contains("Native projectile setup sites changed"));
                Assert.All(warnings, w => Assert.Contains(" sites changed", w));
                // Three more frames must add no warning, so each failure is reported once rather
                // than on every frame.
                GameStart.RunFrames(3);
                Assert.Equal(warnings, GameStart.Warnings);
            }
            finally
            {
                // The order matters. Teardown removes the plug-in's patches, then the strip
                // patches go, and the start patches clean code so later tests find every module
                // on.
                GameStart.Teardown();
                strip.UnpatchAll(strip.Id);
                _game.Start();
            }
        }

        /// <summary>
        /// Each ClearActionQueue call is replaced by one Pop. MoveLabelsFrom keeps branch targets
        /// on the replacement, so only the call site disappears.
        /// </summary>
        private static IEnumerable<CodeInstruction> StripClear(IEnumerable<CodeInstruction> instructions) =>
            instructions.Select(i => i.operand is MethodInfo m && m.Name == "ClearActionQueue"
                ? new CodeInstruction(OpCodes.Pop).MoveLabelsFrom(i) : i);

        private static IEnumerable<CodeInstruction> StripSetup(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction i in instructions)
                if (i.operand is MethodInfo m && m.Name == nameof(IProjectile.Setup))
                {
                    // The first Pop takes over the call's labels. Together with the six that
                    // follow, seven values are dropped where the Setup call stood.
                    yield return new CodeInstruction(OpCodes.Pop).MoveLabelsFrom(i);
                    for (int n = 0; n < 6; n++)
                        yield return new CodeInstruction(OpCodes.Pop);
                }
                else
                    yield return i;
        }

        /// <summary>Each module is on and its start ran, leaving its ledger entries (a compendium's tab leaves none).</summary>
        private static void AllStarted(List<(Type Module, bool On)> modules)
        {
            // Owned maps each module type to the undo actions its start registered. A started
            // module has at least one, except types whose name ends in Compendium.
            var owned = (Dictionary<Type, List<Action>>)typeof(TranspileGuard).GetField("Owned", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.All(modules, m => Assert.True(m.On && owned.TryGetValue(m.Module, out var undo)
                && (undo.Count > 0 || m.Module.Name.EndsWith("Compendium", StringComparison.Ordinal)), m.Module.Name + " did not start"));
        }

        private static bool Hidden(Setting row) =>
            (bool)typeof(Setting).GetProperty("Hidden", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(row);

        private static List<string> LedgerLabels() =>
            ((List<KeyValuePair<string, Action>>)typeof(Ledger).GetField("Entries", BindingFlags.Static | BindingFlags.NonPublic)
                .GetValue(null)).Select(e => e.Key).ToList();

        /// <summary>Owner ids of the plug-ins' patches on game methods, one per patched method and owner.</summary>
        private static List<string> OurPatches() => Harmony.GetAllPatchedMethods().ToList()
            .SelectMany(method => Harmony.GetPatchInfo(method).Owners.Select(owner => owner + " on " + method.DeclaringType?.Name + "." + method.Name))
            .Where(p => p.StartsWith("miteren.", StringComparison.Ordinal)).ToList();
    }
}
