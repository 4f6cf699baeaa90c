/*
 * Adds the raw-to-seared tendril row to both cooking station prefabs, and to each station instance
 * as it wakes, without removing the rows already there. Station conversion lists are kept as weak
 * references in Lists so that Refresh can revisit them. Rows this content added are recorded in
 * Owned. The ledger entry set up by Init removes them through ItemCatalogRules.RemoveOwned and
 * then resets all three fields. A single conversion object is shared by every list it is added to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Equipment
{
    /// <summary>Adds the creature equipment without replacing the native cooker's outputs.</summary>
    public static class CreatureItems
    {
        static readonly List<WeakReference<List<CookingStation.ItemConversion>>> Lists =
            new List<WeakReference<List<CookingStation.ItemConversion>>>();
        // The conversion rows this content added; removed again and cleared on retirement.
        static readonly HashSet<CookingStation.ItemConversion> Owned = new HashSet<CookingStation.ItemConversion>();
        /// <summary>
        /// Created on first install and reset to null on retirement, so the next install builds a
        /// fresh one.
        /// </summary>
        static CookingStation.ItemConversion conversion;

        public static void Init()
        {
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.creatureitems"), typeof(Patches), "creature item cooking");
            Ledger.Add("creature item cooking", () =>
            {
                // Runs before the clears, while the tracked lists are still known, so the owned
                // rows can be taken out of them.
                ItemCatalogRules.RemoveOwned(Lists, Owned);
                Lists.Clear(); Owned.Clear(); conversion = null;
            });
        }

        public static void Refresh()
        {
            if (TranspileGuard.Off(typeof(CreatureItems))) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            Install(scene.GetPrefab("piece_cookingstation")?.GetComponent<CookingStation>());
            Install(scene.GetPrefab("piece_cookingstation_iron")?.GetComponent<CookingStation>());
            // Revisits every list seen so far, including those of station instances. References
            // whose list has been collected are skipped.
            foreach (WeakReference<List<CookingStation.ItemConversion>> reference in Lists.ToArray())
                if (reference.TryGetTarget(out List<CookingStation.ItemConversion> list)) Install(list);
        }

        static void Install(CookingStation station)
        {
            if (station == null) return;
            // Any station that is not a supported prefab is ignored, whether it is a prefab or an
            // instance.
            if (!CreatureItemRules.CookingStationSupported(Utils.GetPrefabName(station.gameObject))) return;
            // The list is tracked before rows are added, so Refresh and retirement can reach it.
            ItemCatalogRules.TrackList(Lists, station.m_conversion);
            Install(station.m_conversion);
        }

        static void Install(List<CookingStation.ItemConversion> list)
        {
            // Claims tendril rows already in the list by their prefab names, so retirement removes
            // them even when they are not the shared object.
            CreatureItemRules.TrackOwnedConversions(list, Owned,
                c => c.m_from != null ? c.m_from.gameObject.name : null,
                c => c.m_to != null ? c.m_to.gameObject.name : null);
            // The cook time is taken from the iron cooker's native serpent meat row.
            ItemDrop raw = RuntimePrefabs.Get("MW_TendrilRaw")?.GetComponent<ItemDrop>();
            ItemDrop to = RuntimePrefabs.Get("MW_TendrilSeared")?.GetComponent<ItemDrop>();
            CookingStation iron = ZNetScene.instance?.GetPrefab("piece_cookingstation_iron")
                ?.GetComponent<CookingStation>();
            CookingStation.ItemConversion native = iron?.m_conversion.FirstOrDefault(c =>
                c.m_from != null && c.m_to != null && c.m_from.gameObject.name == "SerpentMeat" &&
                c.m_to.gameObject.name == "SerpentMeatCooked");
            // The station argument is a fixed supported name. The check therefore comes down to
            // both prefabs existing, no row already converting from raw, and a positive native
            // cook time.
            if (!CreatureItemRules.CanConvert("piece_cookingstation",
                raw != null && to != null, list.Any(c => c.m_from == raw),
                native != null ? native.m_cookTime : 0f)) return;
            // The cook time is copied only once, when the shared row is created.
            if (conversion == null)
                conversion = new CookingStation.ItemConversion { m_from = raw, m_to = to, m_cookTime = native.m_cookTime };
            Owned.Add(conversion);
            list.Add(conversion);
        }

        static class Patches
        {
            /// <summary>
            /// Every station that wakes passes through Install, which filters out unsupported
            /// stations. The work runs inside SafeRegister.Run under its own name.
            /// </summary>
            [HarmonyPatch(typeof(CookingStation), "Awake"), HarmonyPostfix]
            static void Awake(CookingStation __instance) => SafeRegister.Run("CreatureItems.Cooking",
                () => Install(__instance));
        }
    }
}
