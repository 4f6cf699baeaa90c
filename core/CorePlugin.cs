using System;
using BepInEx;
using HarmonyLib;

namespace CyriBex.Core
{
    /// <summary>
    /// The maker's shared library as a plug-in: its log, its patches on the game (player inventory
    /// save and load, routed RPC guard, runtime prefab registration) and its per-frame work.
    /// </summary>
    [BepInPlugin(Guid, "Cyribex: Core", "1.0.0")]
    public class CorePlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.core";
        private Harmony _harmony;

        void Awake()
        {
            MwLog.Source = Logger;
            _harmony = new Harmony(Guid);
            foreach (var patches in new[] { typeof(Patches), typeof(RoutedRpcGuard) })
            {
                try { _harmony.PatchAll(patches); }
                catch (Exception e) { MwLog.Error("core patches " + patches.Name + " failed: " + LedgerRules.Reason(e)); }
            }
            ItemHooks.Install();
        }

        void Update()
        {
            SettingsSync.Tick();
            Settings.Tick();
            Keys.Tick();
            IconBake.Tick();
        }

        void OnDestroy() { ItemHooks.Uninstall(); _harmony?.UnpatchSelf(); MwLog.Forget(); }

        private static class Patches
        {
            [HarmonyPatch(typeof(Inventory), "Save"), HarmonyPrefix]
            private static void Saving(Inventory __instance)
            {
                if (OfPlayer(__instance)) SafeRegister.Run("player inventory save", () => PlayerInventoryPersistence.Saving(__instance));
            }

            /// <summary>Runs after the save even when it threw, so the live items always come back.</summary>
            [HarmonyPatch(typeof(Inventory), "Save"), HarmonyFinalizer]
            private static void Saved(Inventory __instance) { PlayerInventoryPersistence.Saved(__instance); }

            /// <summary>First among the load postfixes, so the others see the restored items.</summary>
            [HarmonyPatch(typeof(Inventory), "Load"), HarmonyPostfix, HarmonyPriority(Priority.First)]
            private static void Loaded(Inventory __instance)
            {
                if (OfPlayer(__instance)) SafeRegister.Run("player inventory load", () => PlayerInventoryPersistence.Loaded(__instance));
            }

            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
            private static void Database() { RuntimePrefabs.Refresh(); }

            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
            private static void CopiedDatabase() { RuntimePrefabs.Refresh(); }

            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
            private static void Scene() { RuntimePrefabs.Refresh(); }

            private static bool OfPlayer(Inventory inventory)
            {
                foreach (var player in Player.GetAllPlayers())
                    if (player != null && player.GetInventory() == inventory) return true;
                return false;
            }
        }
    }
}
