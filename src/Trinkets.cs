/*
 * Adds eight trinket items cloned from the BeltStrength prefab, each with its own recipe and a
 * TrinketEffect status effect whose Index selects its bonus. Refresh builds the prefabs and
 * recipes once per slot. On every call it also syncs the recipes' enabled flag and registers items
 * and recipes in the current ObjectDB and ZNetScene. It runs from Init, on setting change, and
 * after ObjectDB Awake and CopyOtherDB and ZNetScene Awake. Names, Titles, Levels, Items and
 * Recipes are parallel by index. Patches add the forager extra pick and the wardstone block bonus,
 * and Cleanup removes the registrations step by step.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Equipment
{
    public static class Trinkets
    {
        /// <summary>
        /// An entry's position is its Index everywhere else: 1 is the frost resistance, 2 swimming,
        /// 3 night damage, 4 mining, 5 the forager pick, 6 running and 7 blocking.
        /// </summary>
        internal static readonly string[] Names = { "MW_RingHearth", "MW_RingEmber", "MW_SeafarerBand",
            "MW_WolfsbaneRing", "MW_MinerCharm", "MW_ForagerCharm", "MW_TravelerKnot", "MW_WardstonePendant" };
        private static readonly string[] Titles = { "Hearth Ring", "Ember Ring", "Seafarer Band", "Wolfsbane Ring",
            "Miner Charm", "Forager Charm", "Traveler Knot", "Wardstone Pendant" };
        /// <summary>
        /// Minimum crafting station level for each trinket's recipe.
        /// </summary>
        private static readonly int[] Levels = { 2, 1, 1, 2, 1, 2, 1, 2 };
        private static readonly GameObject[] Items = new GameObject[8]; private static readonly Recipe[] Recipes = new Recipe[8]; private static GameObject _holder;
        /// <summary>
        /// Every database, scene and list touched is remembered so Cleanup can remove entries from
        /// each; the lists are held weakly.
        /// </summary>
        private static readonly HashSet<ObjectDB> Databases = new HashSet<ObjectDB>();
        private static readonly HashSet<ZNetScene> Scenes = new HashSet<ZNetScene>();
        private static readonly List<WeakReference<List<GameObject>>> ItemLists = new List<WeakReference<List<GameObject>>>();
        private static readonly List<WeakReference<List<Recipe>>> RecipeLists = new List<WeakReference<List<Recipe>>>();
        private static Setting<bool> _on;
        private static string Description(int index)
        {
            switch (index)
            {
                case 0: return Lang.T("equipment.hearth_ring_text", "Rested lasts 10% longer.");
                case 1: return Lang.T("equipment.ember_ring_text", "Resists frost.");
                case 2: return Lang.T("equipment.seafarer_band_text", "Swim 15% faster using 10% less stamina.");
                case 3: return Lang.T("equipment.wolfsbane_ring_text", "Deal 10% more damage at night.");
                case 4: return Lang.T("equipment.miner_charm_text", "Deal 20% more mining damage.");
                case 5: return Lang.T("equipment.forager_charm_text", "25% chance to gather one extra item.");
                case 6: return Lang.T("equipment.traveler_knot_text", "Run using 10% less stamina.");
                case 7: return Lang.T("equipment.wardstone_pendant_text", "Block with 10% more power.");
                default: return "";
            }
        }
        public static void Init(SettingsPage page)
        {
            // A server-shared toggle, so every player sees the same trinket state.
            _on = page.Toggle("trinkets", "Trinkets", true, SettingPolicy.ServerShared, false);
            _on.Changed += Refresh;
            _holder = new GameObject("CyriBex.Trinkets");
            // The holder is inactive and survives scene loads, so trinket prefabs parented to it
            // stay inactive in the hierarchy and outlive scenes.
            _holder = LedgerTrack.Object(_holder, "trinket holder");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.trinkets"), typeof(Patches), "trinkets");
            Ledger.AddRuntime("trinket registrations", new Action(Cleanup));
            Refresh();
        }

        /// <summary>
        /// Before Init, _on is null and trinkets count as enabled unless the module is off.
        /// </summary>
        internal static bool Enabled => !TranspileGuard.Off(typeof(Trinkets)) && (_on == null || _on.Value);

        /// <summary>
        /// Checks for the status effect named "MW_Trinket_" plus the index, which is the name
        /// Refresh gives each trinket's equip effect.
        /// </summary>
        internal static bool Worn(Character character, int index) => Enabled && character != null && character.GetSEMan().HaveStatusEffect(("MW_Trinket_" + index).GetStableHashCode());

        private static void Refresh()
        {
            if (TranspileGuard.Off(typeof(Trinkets))) return;
            ObjectDB db = ObjectDB.instance; if (db == null || _holder == null) return;
            // Without the belt template, nothing is built or registered this call.
            GameObject belt = db.GetItemPrefab("BeltStrength"); if (belt == null) return;
            Databases.Add(db); ItemCatalogRules.TrackList(ItemLists, db.m_items); ItemCatalogRules.TrackList(RecipeLists, db.m_recipes);
            for (int i = 0; i < 8; i++)
            {
                // An empty slot is built here. Indexes 0, 5 and 6 borrow the crafting station from
                // the ArrowWood recipe, the rest from ArrowIron, and a slot is skipped until that
                // station exists.
                if (Items[i] == null || Recipes[i] == null) { GameObject proto = db.GetItemPrefab(i == 0 || i == 5 || i == 6 ? "ArrowWood" : "ArrowIron"); Recipe arrowRecipe = proto == null ? null : db.GetRecipe(proto.GetComponent<ItemDrop>().m_itemData); if (arrowRecipe == null || arrowRecipe.m_craftingStation == null) continue;
                var reqs = new List<Piece.Requirement>();
                foreach (EquipmentRecipeRules.Material material in EquipmentRecipeRules.Trinkets[Names[i]].Materials)
                {
                    GameObject item = db.GetItemPrefab(material.Prefab);
                    // One missing material stops the loop, and the count check then skips that
                    // trinket until a later Refresh.
                    if (item == null) break;
                    reqs.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = material.Count, m_recover = true });
                }
                if (reqs.Count != 3) continue;
                GameObject prefab = UnityEngine.Object.Instantiate(belt, _holder.transform);
                prefab.name = Names[i];
                Transform skin = prefab.transform.Find("attach_skin");
                if (skin != null) DropPrefabVisuals.Hide(skin.gameObject);
                ItemDrop c = prefab.GetComponent<ItemDrop>();
                c.m_itemData = belt.GetComponent<ItemDrop>().m_itemData.Clone();
                // The shared data is cloned with MemberwiseClone, so the edits below do not change
                // BeltStrength's shared data.
                ItemDrop.ItemData.SharedData s = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(c.m_itemData.m_shared, null);
                c.m_itemData.m_shared = s; s.m_name = Titles[i];
                s.m_description = Description(i);
                s.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
                s.m_maxStackSize = 1; s.m_maxQuality = 1; s.m_weight = 0.1f;
                s.m_equipStatusEffect = LedgerTrack.Object(ScriptableObject.CreateInstance<TrinketEffect>(), "trinket effect");
                ((TrinketEffect)s.m_equipStatusEffect).Index = i; s.m_equipStatusEffect.name = "MW_Trinket_" + i;
                s.m_equipStatusEffect.m_name = Titles[i]; s.m_equipStatusEffect.m_tooltip = Description(i);
                Sprite icon = EmberArrow.LoadIcon(Names[i]);
                if (icon != null) s.m_icons = new[] { icon };
                s.m_equipStatusEffect.m_icon = icon;
                // Activated here, the prefab still stays inactive in the hierarchy under the
                // inactive holder.
                c.m_itemData.m_dropPrefab = prefab; prefab.SetActive(true);
                Recipe recipe = LedgerTrack.Object(ScriptableObject.CreateInstance<Recipe>(), "trinket recipe");
                recipe.name = "Recipe_" + Names[i]; recipe.m_item = c; recipe.m_amount = 1;
                recipe.m_minStationLevel = Levels[i]; recipe.m_craftingStation = arrowRecipe.m_craftingStation;
                // The enabled flag is resynced on every Refresh, so turning the setting off
                // disables recipes that were already built.
                recipe.m_resources = reqs.ToArray(); Items[i] = prefab; Recipes[i] = recipe; } Recipes[i].m_enabled = Enabled;
                // Contains checks keep repeated Refresh calls from registering duplicates.
                if (!db.m_items.Contains(Items[i])) SafeRegister.Add(db.m_items, Items[i]);
                if (!db.m_recipes.Contains(Recipes[i])) SafeRegister.Add(db.m_recipes, Recipes[i]);
                ZNetScene scene = ZNetScene.instance;
                // Named prefabs are added only when the hash is free, so an existing registration
                // under that name is never replaced.
                if (scene != null) { Scenes.Add(scene); int hash = Names[i].GetStableHashCode();
                    if (!scene.m_namedPrefabs.ContainsKey(hash)) scene.m_namedPrefabs.Add(hash, Items[i]);
                    if (!scene.m_prefabs.Contains(Items[i])) scene.m_prefabs.Add(Items[i]); }
            }
            // Rebuilds the database's lookups after the list changes.
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
        }
        private static class Patches
        {
            /// <summary>
            /// Carries state from the Interact prefix to the pick RPC sent during that Interact.
            /// </summary>
            private static Pickable _pick; private static int _extra;
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix] private static void Awake() => SafeRegister.Run("Trinkets.Awake", Refresh);
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix] private static void Copy() => SafeRegister.Run("Trinkets.Copy", Refresh);
            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix] private static void Scene() => SafeRegister.Run("Trinkets.Scene", Refresh);
            [HarmonyPatch(typeof(Pickable), "Interact"), HarmonyPrefix] private static void Pick(Pickable __instance, Humanoid character)
            {
                // The extra yield is rolled only for an unpicked pickable and only when the
                // forager charm is worn.
                _pick = __instance; _extra = !__instance.m_picked && Worn(character, 5) ? TrinketRules.ForagerExtraYield(UnityEngine.Random.value) : 0;
            }
            [HarmonyPatch(typeof(Pickable), "Interact"), HarmonyFinalizer] private static void PickEnd() { _pick = null; _extra = 0; }
            [HarmonyPatch(typeof(ZNetView), "InvokeRPC", new[] { typeof(string), typeof(object[]) }), HarmonyPrefix]
            private static void PickRpc(ZNetView __instance, string method, object[] parameters)
            { if (_pick != null && __instance == _pick.m_nview && method == "RPC_Pick" && parameters.Length == 1 && parameters[0] is int count) { parameters[0] = count + _extra; _extra = 0; } }
            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new[] { typeof(int), typeof(float) }), HarmonyPostfix]
            private static void Block(ItemDrop.ItemData __instance, ref float __result) { if (Worn(Player.m_localPlayer, 7) && Player.m_localPlayer.IsItemEquiped(__instance)) __result *= 1.1f; }
        }
        private static void Cleanup()
        {
            // Runs as separate steps: remove owned list entries, update registers, unregister from
            // scenes, unhook the setting, then clear the static state.
            LedgerRules.Steps("trinket registrations", SafeRegister.Warning,
                () =>
                {
                    ItemCatalogRules.RemoveOwned(ItemLists, Array.FindAll(Items, item => !ReferenceEquals(item, null)));
                    ItemCatalogRules.RemoveOwned(RecipeLists, Array.FindAll(Recipes, recipe => !ReferenceEquals(recipe, null)));
                },
                () => { foreach (ObjectDB db in Databases) SafeRegister.UpdateRegisters(db, "trinkets"); },
                () => { foreach (ZNetScene scene in Scenes) {
                    if (scene == null) continue;
                        for (int i = 0; i < 8; i++)
                        {
                            if (ReferenceEquals(Items[i], null)) continue;
                            int hash = Names[i].GetStableHashCode();
                            // A named prefab is removed only if it still points at this trinket,
                            // so another registration under that hash survives.
                            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject registered) && registered == Items[i])
                                scene.m_namedPrefabs.Remove(hash);
                            scene.m_prefabs.Remove(Items[i]);
                        }
                    } },
                () => { _on.Changed -= Refresh; _on = null; },
                () => {
                    Array.Clear(Items, 0, 8); Array.Clear(Recipes, 0, 8);
                    Databases.Clear(); Scenes.Clear(); ItemLists.Clear(); RecipeLists.Clear();
                    _holder = null;
                });
        }
    }
    public class TrinketEffect : StatusEffect
    {
        public int Index;
        /// <summary>
        /// Index 2 speeds movement by 1.15 only while swimming, but cuts swim stamina by 0.9
        /// unconditionally.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { if (Trinkets.Enabled && Index == 2 && character.IsSwimming()) speed *= 1.15f; }
        public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { if (Trinkets.Enabled && Index == 2) staminaUse *= 0.9f; }
        public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { if (Trinkets.Enabled && Index == 6) drain *= 0.9f; }
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            if (!Trinkets.Enabled) return;
            // Without an EnvMan, the night check is false.
            if (Index == 3) hitData.m_damage.Modify(TrinketRules.WolfsbaneDamageMultiplier(EnvMan.instance != null && EnvMan.IsNight()));
            if (Index == 4) hitData.m_damage.m_pickaxe *= 1.2f;
        }
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { if (Trinkets.Enabled && Index == 1) modifiers.Apply(new List<HitData.DamageModPair> { new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant } }); }
    }
}
