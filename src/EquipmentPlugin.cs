/*
 * BepInEx entry point for the equipment module. Awake hands Init to ModuleLife, and OnDisable and
 * OnDestroy report leaving and ending to it. Init registers teardown entries, installs
 * availability tracking and keeps scroll holders out of HUD text. It then starts each feature in a
 * fixed order through TranspileGuard.Start, passing the shared settings page to those that take
 * one, and adds MonoBehaviour runners to the plugin object. Update drains failures collected by
 * TranspileGuard every frame, passes them to ItemCatalog and logs each message once.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Equipment
{
    /// <summary>
    /// BepInEx loads the core plugin first and refuses to load without it. The inventory and
    /// creatures plugins are loaded first only when present.
    /// </summary>
    [BepInPlugin("miteren.cyribex.equipment", "Cyribex: Equipment", "1.0.1")]
    [BepInDependency("miteren.cyribex.core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("miteren.cyribex.inventory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("miteren.cyribex.creatures", BepInDependency.DependencyFlags.SoftDependency)]
    public class EquipmentPlugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Must stay equal to the GUID string in the BepInPlugin attribute above.
        /// </summary>
        public const string Guid = "miteren.cyribex.equipment";
        public const string DisplayName = "Cyribex: Equipment";

        /// <summary>
        /// Each start is keyed by the same module type that is later passed to TranspileGuard.Off.
        /// </summary>
        static void Start(Type module, Action start) { TranspileGuard.Start(module, start); }

        /// <summary>
        /// The runner is added to the plugin's own GameObject and tracked in the Ledger under the
        /// given label. It is skipped entirely when its module is off.
        /// </summary>
        void Run<T>(Type module, string label) where T : MonoBehaviour
        {
            if (TranspileGuard.Off(module)) return;
            Start(module, () => LedgerTrack.Object(gameObject.AddComponent<T>(), label));
        }

        void Update()
        {
            // Failure messages are logged under a key that includes the message, so each distinct
            // message warns once.
            TranspileGuard.DrainFailures(ItemCatalog.WithdrawUnavailableRecipes,
                delegate(string message) { MwLog.WarnOnce("equipment.teardown:" + message, message); });
        }

        void Awake() { ModuleLife.Start("equipment", Init); }

        void OnDisable() { ModuleLife.Leaving("equipment"); }
        void OnDestroy() { ModuleLife.End("equipment"); }

        void Init()
        {
            // Registered before any module starts, so the failure list is part of teardown.
            Ledger.Add("equipment failed modules", TranspileGuard.ForgetFailures);
            TranspileGuard.InstallAvailability();
            // Scroll effect holders must not enter HUD text.
            var scrollExclusion = HudCarried.ExcludeFromMead(name => name.StartsWith("MW_Scroll", StringComparison.Ordinal));
            // The exclusion handle is disposed during Ledger teardown.
            Ledger.Add("equipment scroll exclusion", scrollExclusion.Dispose);
            // Explicit start order: shared/network prefab behavior precedes
            // systems that build on it.
            Start(typeof(StationGuard), StationGuard.Init);
            Start(typeof(ItemInventoryPersistence), ItemInventoryPersistence.Init);
            Start(typeof(ItemDropPersistence), ItemDropPersistence.Init);
            Start(typeof(ItemContainerPersistence), ItemContainerPersistence.Init);
            // One settings page is shared by every later module that takes one; the persistence
            // modules above start without it.
            var page = CyriBex.Core.Settings.Page(Config, "equipment", "Equipment");
            TranspileGuard.ShowsOn(page);
            Start(typeof(WandPrototype), WandPrototype.Init);
            Start(typeof(FocusEquipment), FocusEquipment.Init);
            Start(typeof(EquipmentIcons), EquipmentIcons.Init);
            Start(typeof(CreatureItems), CreatureItems.Init);
            Start(typeof(AugurItems), AugurItems.Init);
            Start(typeof(SupportSpells), SupportSpells.Init);
            Start(typeof(PackItems), PackItems.Init);
            Start(typeof(ItemCatalog), () => ItemCatalog.Init(page));
            Start(typeof(ChestLoot), () => ChestLoot.Init(page));
            Start(typeof(WaterGear), () => WaterGear.Init(page));
            Start(typeof(FistShields), () => FistShields.Init(page));
            Start(typeof(DualWield), () => DualWield.Init(page));
            Start(typeof(RunningEquip), () => RunningEquip.Init(page));
            Start(typeof(FoodRefresh), FoodRefresh.Init);
            Start(typeof(WarmTorch), () => WarmTorch.Init(page));
            Start(typeof(SecondaryAttacks), () => SecondaryAttacks.Init(page));
            Start(typeof(AttackOverrides), () => AttackOverrides.Init(page));
            Start(typeof(Summons), () => Summons.Init(page));
            Start(typeof(PresetCompendium), PresetCompendium.Register);
            Start(typeof(Spellbook), () => Spellbook.Init(page));
            Start(typeof(CooldownHud), CooldownHud.Init);
            Start(typeof(Quickstep), () => Quickstep.Init(page));
            Start(typeof(HotRevision), HotRevision.Init);
            // Rarity is the only module that also receives the raw Config.
            Start(typeof(Rarity), () => Rarity.Init(page, Config));
            Start(typeof(RarityDrops), () => RarityDrops.Init(page));
            Start(typeof(Sockets), () => Sockets.Init(page));
            Start(typeof(Inscriptions), () => Inscriptions.Init(page));
            Start(typeof(EnchantCompendium), EnchantCompendium.Register);
            Start(typeof(InscriptionHooksPlayer), InscriptionHooksPlayer.Init);
            Start(typeof(InscriptionHooksTools), InscriptionHooksTools.Init);
            Start(typeof(RepairStamps), RepairStamps.Init);
            Start(typeof(RuneItems), RuneItems.Init);
            Start(typeof(EmberArrow), () => EmberArrow.Init(page));
            Start(typeof(PackModels), PackModels.Init);
            Start(typeof(Trinkets), () => Trinkets.Init(page));
            Start(typeof(ArrowImpacts), ArrowImpacts.Init);
            Start(typeof(Enchant), Enchant.Init);
            Start(typeof(EquippedEffects), EquippedEffects.Init);
            Start(typeof(RarityFrames), () => RarityFrames.Init(page));
            Start(typeof(CompareTooltip), () => CompareTooltip.Init(page));
            Start(typeof(LootGlow), () => LootGlow.Init(page));
            // Runners are added only after every Start above has been issued, and each is skipped
            // if its module is off.
            Run<AttackOverrides.Runner>(typeof(AttackOverrides), "equipment attack overrides runner");
            Run<CompareTooltip.Runner>(typeof(CompareTooltip), "equipment tooltip runner");
            // On headless hosts the loot glow runner is never added.
            if (!LootGlow.Headless)
                Run<LootGlow.Runner>(typeof(LootGlow), "equipment loot glow runner");
            // Removes setting keys by name, and the rarity_weight_* entry is a wildcard over all
            // keys with that prefix.
            CyriBex.Core.Settings.DropRetired(Config, "loot_pillars", "loot_labels", "cooldown_hud", "loot_glow_cap",
                "rarity_weight_*", "runes_enabled", "inscriptions");
            MwLog.Debug("equipment ready");
        }
    }
}
