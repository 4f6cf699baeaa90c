/*
 * Builds one item prefab per gem in SocketRules.Gems by cloning the donor item, rewriting its
 * shared data and storing the gem id in its custom data. Each clone is then added to the ObjectDB
 * item list and to the ZNetScene prefab tables. Refresh runs from Init and after ObjectDB.Awake
 * and CopyOtherDB, and ZNetScene.Awake adds the clones already built to the new scene. Every
 * database, scene and item list touched is recorded so Teardown can take the clones back out and
 * destroy the holder they live under.
 */
using System.Collections.Generic;
using HarmonyLib;
using JetBrains.Annotations;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment;

[PublicAPI]
public static class GemItems
{
    private const string Donor = "Flint";
    private static Harmony? _harmony;
    /// <summary>
    /// Clones made so far. Dead entries are pruned, and later Refresh calls add these same objects
    /// to a new database instead of cloning again.
    /// </summary>
    private static readonly List<GameObject> Built = [];
    private static readonly HashSet<ObjectDB> Databases = [];
    private static readonly HashSet<ZNetScene> Scenes = [];
    private static readonly List<System.WeakReference<List<GameObject>>> ItemLists = [];
    private static GameObject? _holder;

    public static void Init()
    {
        _harmony = new Harmony("miteren.cyribex.equipment.gemitems");
        TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment gem items");
        Ledger.AddRuntime("equipment gem items state", Teardown);

        // Refresh runs last so an ObjectDB that already exists gets the items at once. Databases
        // created later are handled by the Awake and CopyOtherDB postfixes.
        Refresh();
    }

    public static string PrefabOf(GemDef? gem) => gem != null ? gem.Prefab : "";

    public static void Refresh()
    {
        if (TranspileGuard.Off(typeof(GemItems))) return;
        ObjectDB db = ObjectDB.instance;
        if (db == null || db.m_items is not { Count: > 0 }) return;
        Databases.Add(db);
        ItemCatalogRules.TrackList(ItemLists, db.m_items);
        Built.RemoveAll(go => go == null);
        foreach (GameObject go in Built) SafeRegister.Add(db.m_items, go);
        // Registers are updated before the per-gem name check, so a clone re-added just above
        // already counts as present there.
        UpdateRegisters(db);

        GameObject? donor = db.GetItemPrefab(Donor);
        if (donor == null)
        {
            if (ItemCatalog.CanWarnDonors) MwLog.WarnOnce("Equipment.gem.donor", "gem items: no donor " + Donor);
            return;
        }

        foreach (GemDef gem in SocketRules.Gems)
        {
            SafeRegister.Run("GemItems.item." + gem.Prefab, () =>
            {
                // A name the database already knows is skipped, which covers re-added clones and
                // keeps repeated Refresh calls from cloning twice.
                if (db.GetItemPrefab(gem.Prefab) != null) return;
                GameObject go = CloneInactive(donor);
                go.name = gem.Prefab;
                ItemDrop? item = go.GetComponent<ItemDrop>();
                // A donor without ItemDrop cannot become an item, so the clone is destroyed and
                // this gem gets no prefab.
                if (item == null) { Object.Destroy(go); return; }
                item.m_itemData = item.m_itemData.Clone();
                ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                shared.m_name = gem.Name;
                Sprite? icon = AssetSprites.Get("gem-" + gem.Id);
                if (icon != null) shared.m_icons = [icon];
                // With the fallback text, a gem named Ruby reads "A cut ruby for gear sockets."
                shared.m_description = Lang.T("equipment.gem_text", "A cut {0} for gear sockets.",
                    gem.Name.ToLowerInvariant());
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_maxStackSize = 20;
                shared.m_weight = 0.1f;
                // Custom data is created if it is missing, before SocketRules.WriteGemId stores
                // the gem id in it.
                item.m_itemData.m_customData ??= [];
                SocketRules.WriteGemId(item.m_itemData.m_customData, gem.Id);
                SafeRegister.Add(db.m_items, go);
                Built.Add(go);
                RegisterScene(go);
            });
        }
        UpdateRegisters(db);
    }

    /// <summary>
    /// Adds the prefab under the stable hash of its name without replacing anything already under
    /// that hash, adds it to the prefab list only once, and remembers the scene for Teardown.
    /// </summary>
    private static void RegisterScene(GameObject go)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null || go == null) return;
        Scenes.Add(scene);
        int hash = go.name.GetStableHashCode();
        if (!scene.m_namedPrefabs.ContainsKey(hash)) scene.m_namedPrefabs.Add(hash, go);
        if (scene.m_prefabs != null && !scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
    }

    private static void UpdateRegisters(ObjectDB db) => SafeRegister.UpdateRegisters(db, "GemItems");

    private static void Teardown()
    {
        // The steps run in this order: drop owned clones from the tracked item lists, rebuild each
        // recorded database's registers without them, unregister them from each recorded scene,
        // destroy the holder together with its child clones, then reset all static state.
        LedgerRules.Steps("GemItems", SafeRegister.Warning, () => ItemCatalogRules.RemoveOwned(ItemLists, Built), () =>
        {
            foreach (ObjectDB db in Databases) SafeRegister.UpdateRegisters(db, "GemItems");
        }, () =>
        {
            foreach (ZNetScene scene in Scenes)
            {
                if (scene == null) continue;
                foreach (GameObject go in Built)
                {
                    if (go == null) continue;
                    int hash = go.name.GetStableHashCode();
                    // The hash entry is removed only while it still points at this clone, so
                    // another prefab registered under the same hash stays in place.
                    if (scene.m_namedPrefabs != null && scene.m_namedPrefabs.TryGetValue(hash, out GameObject? current) &&
                        ReferenceEquals(current, go)) scene.m_namedPrefabs.Remove(hash);
                    scene.m_prefabs?.Remove(go);
                }
            }
        }, () => { if (_holder != null) Object.Destroy(_holder); }, () =>
        {
            Built.Clear();
            Databases.Clear();
            Scenes.Clear();
            ItemLists.Clear();
            _holder = null;
            _harmony = null;
        });
    }

    /// <summary>
    /// The holder is created once, inactive and kept across scene loads. Clones instantiated under
    /// it stay inactive in the hierarchy, so their components do not wake while they serve as
    /// prefabs. SetActive(true) still makes objects spawned from them start active.
    /// </summary>
    private static GameObject CloneInactive(GameObject src)
    {
        if (_holder == null)
        {
            _holder = new GameObject("CyriBex.ItemPrefabs");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
        }
        GameObject go = Object.Instantiate(src, _holder.transform);
        go.SetActive(true);
        return go;
    }

    [HarmonyPatch]
    private static class Patches
    {
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        [HarmonyPostfix]
        private static void Awake() => SafeRegister.Run("GemItems.Awake", Refresh);

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        [HarmonyPostfix]
        private static void CopyOtherDB() => SafeRegister.Run("GemItems.CopyOtherDB", Refresh);

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        [HarmonyPostfix]
        private static void Scene()
        {
            // A new scene has none of the built clones, so each one is registered again.
            foreach (GameObject go in Built)
                SafeRegister.Run("GemItems.Scene.item", () => RegisterScene(go));
        }
    }
}
