using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>
    /// The game patches that feed the item tips and slots: a tooltip starting to show (compact
    /// cards) and an inventory grid redrawn (which item each slot's tooltip shows, socket dots).
    /// The core plug-in installs them at start and removes them at its end.
    /// </summary>
    public static class ItemHooks
    {
        private static Harmony _harmony;

        public static void Install()
        {
            if (_harmony != null) return;
            _harmony = new Harmony("miteren.cyribex.core.items");
            _harmony.PatchAll(typeof(Patches));
            Canvas.willRenderCanvases += ItemTips.Tick;
        }

        public static void Uninstall()
        {
            if (_harmony == null) return;
            Canvas.willRenderCanvases -= ItemTips.Tick;
            _harmony.UnpatchSelf();
            _harmony = null;
            ItemTips.Forget();
        }

        private static class Patches
        {
            // Runs before the modules' own hover postfixes, so they see the card already drawn.
            [HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
            [HarmonyPostfix, HarmonyPriority(Priority.High)]
            private static void Hover(UITooltip __instance)
            {
                try { ItemTips.Hovered(__instance); }
                catch (System.Exception e) { MwLog.WarnOnce("core.tips.hover", "item tooltip: " + e.Message); }
            }

            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyPostfix]
            private static void Grid(InventoryGrid __instance)
            {
                try { ItemSlots.GridDrawn(__instance); }
                catch (System.Exception e) { MwLog.WarnOnce("core.slots.grid", "inventory grid: " + e.Message); }
            }
        }
    }
}
