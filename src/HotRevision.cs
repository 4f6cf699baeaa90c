/*
 * Keeps revision counters per Inventory and per Humanoid, which Harmony patches bump when an
 * inventory changes, equipment is set up or a player equips saved items. It also forwards a global
 * data revision. Readers compare counts to spot changes, and the counters sit in weak tables so
 * they do not keep those objects alive.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Equipment;

internal static class HotRevision
{
    private static Harmony? _harmony;
    private static ConditionalWeakTable<Inventory, Count> _inventories = new();
    private static ConditionalWeakTable<Humanoid, Count> _equipment = new();

    internal static bool Armed { get; private set; }
    internal static int Data => DataRevision.Value;

    internal static void Init()
    {
        _harmony = new Harmony("miteren.cyribex.equipment.hotrevision");
        TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment hot revision");
        Armed = true;
        // Teardown swaps in empty tables, so every count reads 0 again, and touches the data
        // revision so its value changes.
        Ledger.Add("equipment hot revision", () =>
        {
            Armed = false;
            DataRevision.Touch();
            _inventories = new();
            _equipment = new();
            _harmony = null;
        });
    }

    internal static void TouchData() => DataRevision.Touch();

    /// <summary>
    /// Null or never-touched objects read 0 and the first touch makes 1, so 0 means no change has
    /// been seen since setup.
    /// </summary>
    internal static int InventoryOf(Inventory inventory) =>
        inventory is not null && _inventories.TryGetValue(inventory, out Count count) ? count.Value : 0;

    internal static int EquipmentOf(Humanoid human) =>
        human != null && _equipment.TryGetValue(human, out Count count) ? count.Value : 0;

    internal static void TouchEquipment(Humanoid human)
    {
        if (human == null) return;
        _equipment.GetOrCreateValue(human).Value++;
    }

    private static void TouchInventory(Inventory inventory)
    {
        if (inventory is null) return;
        _inventories.GetOrCreateValue(inventory).Value++;
    }

    private sealed class Count { public int Value; }

    [HarmonyPatch]
    private static class Patches
    {
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
        [HarmonyPrefix]
        private static void InventoryChanged(Inventory __instance) => TouchInventory(__instance);

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupEquipment))]
        [HarmonyPrefix]
        private static void EquipmentChanged(Humanoid __instance) => TouchEquipment(__instance);

        /// <summary>
        /// This is a postfix, so the count rises after the saved items have been equipped.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.EquipInventoryItems))]
        [HarmonyPostfix]
        private static void LoadedEquipment(Player __instance) => TouchEquipment(__instance);
    }
}
