/*
 * Adds four crafted arrows to the game. Each is a clone, kept under an inactive holder, of the
 * native arrow its recipe consumes, and each gets its own new recipe. Refresh runs from Init, from
 * the toggle, and from Harmony postfixes after the object database's Awake and CopyOtherDB and the
 * network scene's Awake. It builds each arrow once, then registers it into whichever database and
 * scene are current and remembers them. Teardown, registered with Ledger, removes everything from
 * every remembered database and scene and clears the shared state.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Equipment
{
    /// <summary>
    /// The special arrows (MW_ArrowEmber, MW_ArrowWhistling, MW_ArrowThunder, MW_ArrowBramble;
    /// their effects are ArrowImpacts and EmberGround): their switch, their prefabs and recipes
    /// (EquipmentRecipeRules.Arrows and Ember, cloned from the native arrow each consumes), and
    /// the plug-in's own item icons.
    /// </summary>
    public static class EmberArrow
    {
        private const string Bundle = "cyribex_models";
        private static readonly string[] Names = { "MW_ArrowThunder", "MW_ArrowBramble", "MW_ArrowWhistling", "MW_ArrowEmber" };
        private static readonly string[] Titles = { "Thunder Arrow", "Bramble Arrow", "Whistling Arrow", "Ember Arrow" };
        private static readonly GameObject[] Items = new GameObject[4];
        private static readonly Recipe[] Recipes = new Recipe[4];
        /// <summary>
        /// Every database and scene that Refresh registered into, so that Teardown can remove the
        /// arrows from each of them.
        /// </summary>
        private static readonly HashSet<ObjectDB> Databases = new HashSet<ObjectDB>();
        private static readonly HashSet<ZNetScene> Scenes = new HashSet<ZNetScene>();
        private static GameObject _holder;
        private static Setting<bool> _on;

        /// <summary>Off when the transpile guard has disabled this feature, or the option is unset or off.</summary>
        public static bool Enabled => !TranspileGuard.Off(typeof(EmberArrow)) && _on != null && _on.Value;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("special_arrows", "Special arrows", true);
            _on.Changed += Refresh;
            _holder = new GameObject("CyriBex.SpecialArrows");
            // The holder is made inactive before any clone is placed under it, so the clones,
            // though active themselves, never become active in the scene and survive scene loads
            // with it.
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
            Ledger.Add("equipment special arrows", Teardown);
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.specialarrows"), typeof(Patches), "special arrows");
            Refresh();
        }

        private static EquipmentRecipeRules.Recipe RecipeOf(int i, ObjectDB db)
        {
            // Thunder, bramble and whistling have fixed rules. The ember arrow's rule is built
            // through EquipmentRecipeRules.Ember from the donor item's own recipe, its amount and
            // its materials by prefab name, and is null when that recipe is not found.
            if (i < 3) return EquipmentRecipeRules.Arrows[Names[i]];
            Recipe fire = db.GetRecipe(db.GetItemPrefab(EquipmentRecipeRules.EmberDonor)?.GetComponent<ItemDrop>()?.m_itemData);
            return fire == null ? null : EquipmentRecipeRules.Ember(new EquipmentRecipeRules.Recipe(fire.m_amount,
                fire.m_resources.Select(r => new EquipmentRecipeRules.Material(r.m_resItem.gameObject.name, r.m_amount)).ToArray()));
        }

        /// <summary>
        /// Builds each arrow once from the native arrow its recipe consumes (the last material), with
        /// that arrow's station; the thunder arrow carries the frost arrow's elemental damage as
        /// lightning, which its chain reads. Reruns on database and scene awake and on the toggle.
        /// </summary>
        private static void Refresh()
        {
            ObjectDB db = ObjectDB.instance;
            // Gated by the transpile guard rather than by Enabled: with the toggle off the arrows
            // are still built and registered, and only their recipes are disabled.
            if (TranspileGuard.Off(typeof(EmberArrow)) || db == null || _holder == null) return;
            Databases.Add(db);
            for (int i = 0; i < 4; i++)
            {
                // Each arrow is built once; an arrow that failed for want of a material or a
                // recipe is retried on every later refresh.
                if (Items[i] == null || Recipes[i] == null)
                {
                    EquipmentRecipeRules.Recipe rule = RecipeOf(i, db);
                    GameObject native = rule == null ? null : db.GetItemPrefab(rule.Materials[rule.Materials.Count - 1].Prefab);
                    Recipe nativeRecipe = native == null ? null : db.GetRecipe(native.GetComponent<ItemDrop>().m_itemData);
                    var reqs = rule == null ? null : rule.Materials.Select(m => db.GetItemPrefab(m.Prefab) is GameObject item
                        ? new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = m.Count, m_recover = true } : null).ToArray();
                    // A null rule makes native and nativeRecipe null, so reqs is never read in
                    // that case; a material whose prefab is missing leaves a null requirement and
                    // skips the arrow.
                    if (nativeRecipe == null || reqs.Contains(null)) continue;
                    GameObject prefab = Object.Instantiate(native, _holder.transform);
                    prefab.name = Names[i];
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    // Both the item data and its shared data are copied, so the new name, stack
                    // size, damage and icon leave the native arrow untouched; MemberwiseClone is
                    // reached through reflection because it is protected.
                    drop.m_itemData = native.GetComponent<ItemDrop>().m_itemData.Clone();
                    var s = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
                    drop.m_itemData.m_shared = s; drop.m_itemData.m_dropPrefab = prefab;
                    s.m_name = Titles[i]; s.m_maxStackSize = ArrowRules.StackSize;
                    // Thunder moves frost damage to lightning: a frost value of 52 becomes 52
                    // lightning and 0 frost.
                    if (i == 0) { s.m_damages.m_lightning = s.m_damages.m_frost; s.m_damages.m_frost = 0f; }
                    Sprite icon = LoadIcon(Names[i]);
                    if (icon != null) s.m_icons = new[] { icon };
                    prefab.SetActive(true);
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = "Recipe_" + Names[i]; recipe.m_item = drop; recipe.m_amount = rule.Output;
                    recipe.m_craftingStation = nativeRecipe.m_craftingStation; recipe.m_minStationLevel = nativeRecipe.m_minStationLevel;
                    recipe.m_resources = reqs; Items[i] = prefab; Recipes[i] = recipe;
                }
                // Set on every refresh, so flipping the toggle enables or disables the recipes
                // already built.
                Recipes[i].m_enabled = Enabled;
                if (!db.m_items.Contains(Items[i])) SafeRegister.Add(db.m_items, Items[i]);
                if (!db.m_recipes.Contains(Recipes[i])) SafeRegister.Add(db.m_recipes, Recipes[i]);
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) continue;
                Scenes.Add(scene);
                // Named prefabs are keyed by the stable hash of the name; an entry already under
                // that hash is left as it is.
                if (!scene.m_namedPrefabs.ContainsKey(Names[i].GetStableHashCode())) scene.m_namedPrefabs.Add(Names[i].GetStableHashCode(), Items[i]);
                if (!scene.m_prefabs.Contains(Items[i])) scene.m_prefabs.Add(Items[i]);
            }
            // The database's registers are updated through reflection after the lists change, on
            // every refresh, even when nothing was built.
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
        }

        private static void Teardown()
        {
            foreach (ObjectDB db in Databases.Where(db => db != null))
            {
                db.m_items.RemoveAll(Items.Contains); db.m_recipes.RemoveAll(Recipes.Contains);
                SafeRegister.UpdateRegisters(db, "special arrows");
            }
            foreach (ZNetScene scene in Scenes.Where(scene => scene != null))
                for (int i = 0; i < 4; i++)
                {
                    // The name entry is removed only while it still points at this clone, so
                    // another prefab registered under the same name stays.
                    if (scene.m_namedPrefabs.TryGetValue(Names[i].GetStableHashCode(), out GameObject registered) && registered == Items[i])
                        scene.m_namedPrefabs.Remove(Names[i].GetStableHashCode());
                    scene.m_prefabs.Remove(Items[i]);
                }
            // Recipes are ScriptableObjects and need their own Destroy; destroying the holder also
            // destroys the clones under it.
            foreach (Recipe recipe in Recipes) if (recipe != null) Object.Destroy(recipe);
            if (_holder != null) Object.Destroy(_holder);
            System.Array.Clear(Items, 0, 4); System.Array.Clear(Recipes, 0, 4);
            Databases.Clear(); Scenes.Clear();
            _on.Changed -= Refresh;
            _on = null; _holder = null;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix] private static void Awake() => SafeRegister.Run("EmberArrow.Awake", Refresh);
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix] private static void Copy() => SafeRegister.Run("EmberArrow.Copy", Refresh);
            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix] private static void Scene() => SafeRegister.Run("EmberArrow.Scene", Refresh);
        }

        /// <summary>
        /// The prefab's icon from the plug-in's bundle (loaded by PackModels), e.g. MW_RingHearth
        /// reads Assets/mw_ringhearth_icon.png; null when there is none.
        /// </summary>
        public static Sprite LoadIcon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            // Loaded bundles are searched by name on every call, and the first one named Bundle
            // answers, possibly with null; for example, MW_ArrowThunder reads
            // Assets/mw_arrowthunder_icon.png.
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
                if (bundle != null && bundle.name == Bundle)
                    return bundle.LoadAsset<Sprite>("Assets/" + prefab.ToLowerInvariant() + "_icon.png");
            return null;
        }
    }
}
