namespace CyriBex.Equipment
{
    using HarmonyLib;
    using CyriBex.Core;
    using UnityEngine;

    /// <summary>Operator control of a carried lit torch's warmth.</summary>
    public static class WarmTorch
    {
        static Setting<bool> _on;
        static Setting<string> _freezing;
        static Harmony _harmony;
        static Player _scope;
        static bool _freezingSeen;
        static bool _freezingBefore;

        /// <summary>The master toggle, read fresh; false while disabled in guard.</summary>
        public static bool Enabled { get { return !TranspileGuard.Off(typeof(WarmTorch)) && _on != null && _on.Value; } }
        /// <summary>The freezing part's setting, or its accepted default before the page exists.</summary>
        public static string FreezingMode { get { return _freezing == null ? WarmRules.FreezingCold : _freezing.Value; } }

        /// <summary>Exposes both choices, installs scoped mutators, and clears live-world state.</summary>
        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("warm_torch", "Torches keep you warm", true, SettingPolicy.Enforced);
            _freezing = page.Choice("warm_torch_freezing", "In freezing weather", WarmRules.FreezingCold, WarmRules.FreezingChoices);
            _harmony = new Harmony("miteren.cyribex.equipment.warmtorch");
            TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment warm torch");
            // The reset leaves _freezingBefore in place; with _freezingSeen false it is never
            // read.
            Ledger.Add("equipment warm torch state", () => { _scope = null; _freezingSeen = false; _on = null; _freezing = null; });
        }

        /// <summary>Whether a player's own carried lit torch keeps them warm for one query.</summary>
        public static bool Protects(Player player, bool freezing) { return WarmRules.Protects(Enabled, HoldsLitTorch(player), freezing, FreezingMode); }

        /// <summary>Whether either carried slot holds a lit torch.</summary>
        public static bool HoldsLitTorch(Player player)
            { return player != null && (IsLit(player.LeftItem) || IsLit(player.RightItem)); }

        static bool IsLit(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            var shared = item.m_shared;
            return WarmRules.IsLit(shared.m_itemType == ItemDrop.ItemData.ItemType.Torch, shared.m_useDurability, item.m_durability);
        }

        /// <summary>Ambient heat is the native fire-proximity test, not held-light radius.</summary>
        static bool NearFire(Player player) { return player.m_nearFireTimer < 0.25f; }

        static class Patches
        {
            /// <summary>Scopes the postfixes to the local player's environment pass.</summary>
            [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
            [HarmonyPrefix]
            static void Enter(Player __instance)
            {
                // Only the local player's environment pass is scoped. Other characters' passes see
                // the native results.
                _scope = __instance == Player.m_localPlayer ? __instance : null;
                // Cleared on each pass so IsCold cannot use a freezing value recorded in an
                // earlier pass.
                _freezingSeen = false;
            }

            /// <summary>Ends the scope after environment status is updated.</summary>
            [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
            [HarmonyFinalizer]
            static void Leave() { _scope = null; }

            /// <summary>Rewrites only the local freezing probe during an owned torch's freezing protection.</summary>
            [HarmonyPatch(typeof(EnvMan), "IsFreezing"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void IsFreezing(ref bool __result)
            {
                var player = _scope;
                if (player == null) return;
                // The native result is saved before any rewrite, so IsCold judges the real weather
                // and not the rewritten value.
                _freezingBefore = __result;
                _freezingSeen = true;
                if (!__result) return;
                // Freezing stands if the torch does not protect, or if the timer below 0.25
                // reports the player near a fire.
                __result = WarmRules.Freezing(__result, Enabled && WarmRules.Protects(true, WarmTorch.HoldsLitTorch(player), true,
                    FreezingMode), player.m_nearFireTimer < 0.25f);
            }

            /// <summary>Clears cold under a protecting torch; a protected freezing read away from fire turns cold instead.</summary>
            [HarmonyPatch(typeof(EnvMan), "IsCold"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void IsCold(ref bool __result)
            {
                var player = _scope;
                if (player == null) return;
                // If IsFreezing was not probed during this pass, the live static freezing flag is
                // used instead.
                var freezingBefore = _freezingSeen ? _freezingBefore : EnvMan.s_isFreezing;
                // Protection is checked twice, once as cold (freezing false) and once as freezing,
                // because the mode can allow the first and deny the second.
                __result = WarmRules.Cold(__result, freezingBefore,
                    Enabled && WarmRules.Protects(true, WarmTorch.HoldsLitTorch(player), false, FreezingMode),
                    Enabled && WarmRules.Protects(true, WarmTorch.HoldsLitTorch(player), true, FreezingMode), player.m_nearFireTimer < 0.25f);
            }
        }
    }
}
