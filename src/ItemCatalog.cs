/*
 * Builds a runtime item prefab for each catalog definition by cloning a donor item, restyling it
 * and filling its stats from live peer items, then creates crafting recipes and adds them to the
 * game's object database. Refresh is the hub: the ObjectDB and ZNetScene postfixes, the settings
 * toggle, pack availability changes and SetRecipeGate all call it. It hands
 * ItemCatalogRules.Register callbacks that build prefabs lazily, decide whether each row is
 * enabled, and apply stats and recipes. Each recipe is created once and cached by prefab name, so
 * later refreshes only set m_enabled and re-add the same object to the database list. Init must
 * run before anything else, and the cleanup it registers unhooks the events and empties every
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    public static class ItemCatalog
    {
        /// <summary>
        /// Recipes built by ApplyRecipe, keyed by prefab name with ordinal comparison. Each is
        /// created once and reused on later refreshes and by later databases.
        /// </summary>
        private static readonly Dictionary<string, Recipe> Recipes =
            new Dictionary<string, Recipe>(StringComparer.Ordinal);
        /// <summary>
        /// Every db.m_recipes list seen by Refresh. At cleanup it goes to
        /// ItemCatalogRules.RemoveOwned with the cached recipes, and weak references let discarded
        /// lists be collected.
        /// </summary>
        private static readonly List<WeakReference<List<Recipe>>> RecipeLists =
            new List<WeakReference<List<Recipe>>>();
        /// <summary>
        /// Databases seen by Refresh. Unity's overloaded null comparison lets Refresh prune
        /// destroyed ones.
        /// </summary>
        private static readonly HashSet<ObjectDB> Databases = new HashSet<ObjectDB>();
        /// <summary>
        /// Prefab names whose icon has already been set up, so ApplyRecipe does icon work once per
        /// prefab.
        /// </summary>
        private static readonly HashSet<string> Icons =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Optional outside gate from SetRecipeGate; null lets every row through.
        /// </summary>
        private static Func<ItemDef, bool> recipeEnabled;
        private static Setting<bool> _recipesOn;

        /// <summary>
        /// Hooks the toggle and pack events, applies the patches, registers cleanup, and then
        /// refreshes at once in case an ObjectDB already exists.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _recipesOn = page.Toggle("catalog_recipes", "New equipment recipes", true);
            _recipesOn.Changed += Refresh;
            PackAvailability.Changed += Refresh;
            var h = new Harmony("miteren.cyribex.equipment.itemcatalog");
            TranspileGuard.PatchAll(h, typeof(Patches), "item catalog");
            // RemoveOwned runs before the caches are cleared because it needs Recipes.Values; the
            // event unhooks undo the subscriptions made above.
            Ledger.Add("item catalog recipes", delegate
            {
                ItemCatalogRules.RemoveOwned(RecipeLists, Recipes.Values);
                Recipes.Clear(); RecipeLists.Clear(); Databases.Clear(); Icons.Clear();
                recipeEnabled = null;
                SpellItems.BeginBuild();
                PackAvailability.Changed -= Refresh;
                _recipesOn.Changed -= Refresh;
                _recipesOn = null;
            });
            Refresh();
        }

        private static class Patches
        {
            /// <summary>
            /// Priority.Last runs these postfixes after other postfixes on the same method. Each
            /// one routes Refresh through SafeRegister.Run with a label naming its hook.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Awake() { SafeRegister.Run("ItemCatalog.Awake", Refresh); }

            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Copy() { SafeRegister.Run("ItemCatalog.Copy", Refresh); }

            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Scene() { SafeRegister.Run("ItemCatalog.Scene", Refresh); }
        }

        /// <summary>
        /// Logs the stack-table warning when ItemCatalogRules asks for it, then returns the
        /// separate refresh gate. Both get the item count and whether VanillaItemCatalog.Maxima
        /// exists.
        /// </summary>
        private static bool CanRefresh(int itemCount)
        {
            if (ItemCatalogRules.ShouldWarnStackTable(
                itemCount, VanillaItemCatalog.Maxima != null, ItemCatalogRules.Definitions.Count))
                MwLog.WarnOnce("Equipment.catalog.stack-table",
                    "Vanilla stack table unavailable (ArrowFire recipe or duplicate item names changed); " +
                    "catalog items are disabled and saved fragments stay as materials");
            return ItemCatalogRules.CanRefresh(itemCount, VanillaItemCatalog.Maxima != null);
        }

        /// <summary>
        /// Factory given to RuntimePrefabs.Define. Returning null refuses the item, and several
        /// checks below do so before any clone is made.
        /// </summary>
        private static GameObject Build(ItemDef row, Transform parent)
        {
            if (TranspileGuard.Off(typeof(ItemCatalog))) return null;
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null || !CanRefresh(db.m_items.Count)) return null;
            var donor = Resolve(db, row.Donor);
            // AwaitsDonor gets every definition's prefab name and whether the donor resolved. When
            // it says to wait, Build returns null without the warning the next branch gives.
            if (ItemCatalogRules.AwaitsDonor(row.Donor,
                    ItemCatalogRules.Definitions.Select(definition => definition.Prefab), donor != null))
                return null;
            if (donor == null || donor.GetComponent<ItemDrop>() == null)
            {
                Warn(row, "donor", row.Donor);
                return null;
            }
            if (!SpellItems.Ready(row)) return null;
            // The clone takes the row's prefab name, and every change below goes to this clone's
            // shared item data.
            var clone = RuntimePrefabs.Clone(donor, parent);
            clone.name = row.Prefab;
            var shared = clone.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = row.Title;
            // Food rows get an empty description.
            if (row.Family == "food") shared.m_description = "";
            WandPrototype.Configure(row, shared, clone);
            FocusItems.Configure(row, clone, shared, db);
            AugurItems.Configure(row, shared);
            AugurTextures.Configure(row, clone, shared);
            SpellItems.Configure(row, clone, shared);
            PackItems.Configure(row, clone, shared);

            if (row.Family == "ward")
            {
                shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
                // The description is set before the passive effect is created because the effect's
                // tooltip copies it. Both happen only when Resistance is nonzero.
                if (row.Resistance != 0)
                    shared.m_description = Lang.T("equipment.ward_resistance",
                        "10% {0} resistance.", row.Resistance.ToString().ToLowerInvariant());

                if (row.Resistance != 0)
                {
                    var passive = LedgerTrack.Object(ScriptableObject.CreateInstance<WardShieldEffect>(), "ward passive");
                    passive.name = row.Prefab + "_Passive";
                    passive.m_name = row.Title;
                    passive.Resistance = row.Resistance;
                    passive.m_tooltip = shared.m_description;
                    shared.m_equipStatusEffect = passive;
                }
                // Every ward row gets a boss mesh, whatever its resistance.
                AddWardBoss(clone);
            }

            // Only these three child nodes are scaled, and only when present; a row with Scale 1.5
            // grows each found node by half.
            foreach (var node in new[] { "attach", "attach_skin", "model" })
            {
                var visual = clone.transform.Find(node);
                if (visual != null) visual.localScale *= row.Scale;
            }

            // Tint is packed as RGBA from high byte to low: 0xFF8040C0 gives r 255, g 128, b 64, a
            // 192.
            var color = new Color32((byte)(row.Tint >> 24), (byte)(row.Tint >> 16), (byte)(row.Tint >> 8), (byte)row.Tint);
            bool robe = row.Family == "robe", focus = row.Family == "focus";
            // Robe and focus rows skip tinting through the empty array.
            foreach (var renderer in robe || focus ? Array.Empty<Renderer>() : clone.GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.sharedMaterials returns a copy of the array, so entries are replaced
                // with new Material copies and the array is assigned back. This leaves the donor's
                // materials unchanged.
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                    if (materials[i] != null && materials[i].HasProperty("_Color"))
                    {
                        materials[i] = LedgerTrack.Object(new Material(materials[i]), "catalog tint");
                        // Color32 converts to Color in the 0..1 range, so the product is per
                        // channel: a white material takes on the tint exactly.
                        materials[i].color *= color;
                    }
                renderer.sharedMaterials = materials;
            }
            return clone;
        }

        /// <summary>
        /// Adds a small copy of the first mesh under the attach node as a child of that mesh. It
        /// sits 0.04 units along local negative z at 0.28 scale and shares the source mesh and
        /// materials.
        /// </summary>
        private static void AddWardBoss(GameObject item)
        {
            var attach = item.transform.Find("attach");
            // A missing attach node logs a warning keyed by item name; a missing qualifying mesh,
            // checked below, returns silently.
            if (attach == null) { MwLog.WarnOnce("Equipment.catalog." + item.name + ".boss", "Catalog " + item.name + " has no attach node; skipping ward boss"); return; }
            MeshFilter source = null;
            foreach (var filter in item.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh != null && filter.GetComponent<MeshRenderer>() != null
                    && filter.transform.IsChildOf(attach)) { source = filter; break; }
            if (source == null) return;
            var boss = new GameObject("WardBoss", typeof(MeshFilter), typeof(MeshRenderer));
            boss.transform.SetParent(source.transform, false);
            boss.transform.localPosition = new Vector3(0f, 0f, -0.04f);
            boss.transform.localScale = Vector3.one * 0.28f;
            boss.GetComponent<MeshFilter>().sharedMesh = source.sharedMesh;
            boss.GetComponent<MeshRenderer>().sharedMaterials =
                source.GetComponent<MeshRenderer>().sharedMaterials;
        }
        /// <summary>
        /// ItemCatalogRules.Resolve receives both lookups, runtime prefabs and the database's item
        /// prefabs, and decides how to use them.
        /// </summary>
        private static GameObject Resolve(ObjectDB db, string name)
        {
            return ItemCatalogRules.Resolve(name, RuntimePrefabs.Get, db.GetItemPrefab);
        }

        /// <summary>
        /// Passes whether ZNetScene and ZNet exist and whether ZNet has stopped; ItemCatalogRules
        /// decides from those whether warnings may be shown.
        /// </summary>
        internal static bool CanWarnDonors
        {
            get
            {
                return ItemCatalogRules.CanWarnDonors(
                    ZNetScene.instance != null, ZNet.instance != null,
                    ZNet.instance != null && ZNet.instance.HaveStopped);
            }
        }

        /// <summary>
        /// The warning key joins prefab and reason, so each prefab and reason pair has its own key.
        /// </summary>
        private static void Warn(ItemDef row, string reason, string detail)
        {
            if (!CanWarnDonors)
                return;
            MwLog.WarnOnce("Equipment.catalog." + row.Prefab + "." + reason,
                "Catalog " + row.Prefab + " " + reason + ": " + detail);
        }

        /// <summary>
        /// Replaces the gate and refreshes at once; passing null removes the gate.
        /// </summary>
        public static void SetRecipeGate(Func<ItemDef, bool> enabled)
        { recipeEnabled = enabled; Refresh(); }

        /// <summary>
        /// Copies derived stats onto the built prefab. ApplyStats gets three callbacks: one reads a
        /// peer's stat and throws if the peer is missing, one writes a stat to this item, and one
        /// gives a peer's max quality, or 0 when the peer has no enabled recipe. Any exception
        /// turns into a "stats" warning and false, and Refresh then passes the row's recipe as
        /// disabled.
        /// </summary>
        private static bool RefreshStats(ObjectDB db, ItemDef row)
        {
            var item = RuntimePrefabs.Get(row.Prefab);
            if (item == null) { Warn(row, "prefab", "not built or refused"); return false; }
            WandPrototype.Recognise(row, item.GetComponent<ItemDrop>()?.m_itemData.m_shared, item);
            try
            {
                ItemCatalogRules.ApplyStats(row, (name, stat) =>
                {
                    var peer = Resolve(db, name)?.GetComponent<ItemDrop>();
                    if (peer == null) throw new ArgumentException("Missing peer " + name);
                    return ReadStat(peer.m_itemData.m_shared, stat); },
                    (stat, value) => WriteStat(item.GetComponent<ItemDrop>().m_itemData.m_shared, stat, value),
                    name => { var peer = Resolve(db, name)?.GetComponent<ItemDrop>();
                        return peer != null && (db.GetRecipe(peer.m_itemData)?.m_enabled ?? false)
                            ? peer.m_itemData.m_shared.m_maxQuality : 0; });
                return true;
            }
            catch (Exception error) { Warn(row, "stats", error.Message); return false; }
        }

        /// <summary>
        /// Relies on ItemStat order. slashPerLevel and every stat from fireDamagePerLevel on go to
        /// m_damagesPerLevel, slash through chop go to m_damages, attackStamina and attackEitr go
        /// to m_attack, and all others go to the shared data itself.
        /// </summary>
        private static object StatOwner(ItemDrop.ItemData.SharedData shared, ItemStat stat)
        {
            return stat == ItemStat.slashPerLevel || stat >= ItemStat.fireDamagePerLevel
                ? (object)shared.m_damagesPerLevel
                : stat >= ItemStat.slash && stat <= ItemStat.chop ? (object)shared.m_damages
                : stat == ItemStat.attackStamina || stat == ItemStat.attackEitr ? (object)shared.m_attack : shared;
        }
        private static float ReadStat(ItemDrop.ItemData.SharedData shared, ItemStat stat)
        {
            var owner = StatOwner(shared, stat);
            // Reads the field named by ItemCatalogRules.NativeField(stat) by reflection on the
            // owner's runtime type, and casts the result to float.
            return (float)AccessTools.Field(owner.GetType(), ItemCatalogRules.NativeField(stat)).GetValue(owner);
        }
        private static void WriteStat(ItemDrop.ItemData.SharedData shared, ItemStat stat, float value)
        {
            var owner = StatOwner(shared, stat);
            AccessTools.Field(owner.GetType(), ItemCatalogRules.NativeField(stat)).SetValue(owner, value);
            // When a damage field holds a struct, StatOwner returned a boxed copy and the
            // reflected write changed only that box. Copying the box back stores the change in the
            // shared data.
            if (stat == ItemStat.slashPerLevel || stat >= ItemStat.fireDamagePerLevel)
                shared.m_damagesPerLevel = (HitData.DamageTypes)owner;
            if (stat >= ItemStat.slash && stat <= ItemStat.chop)
                shared.m_damages = (HitData.DamageTypes)owner;
        }

        public static void Refresh()
        {
            if (TranspileGuard.Off(typeof(ItemCatalog))) return;
            // Destroyed databases are dropped before the current one is added.
            Databases.RemoveWhere(database => database == null);
            var db = ObjectDB.instance;
            // Returns without any change when there is no database or the stack-table gate fails.
            if (db == null || db.m_items == null || !CanRefresh(db.m_items.Count)) return;
            SpellItems.BeginBuild();
            SupportSpells.Refresh();
            Databases.Add(db);
            // Records this database's recipe list so cleanup can reach it.
            ItemCatalogRules.TrackList(RecipeLists, db.m_recipes);
            // Register gets all definitions and four callbacks. The first defines each prefab
            // lazily through Build, with exceptions logged as "build" and treated as a refusal.
            // The second decides whether a row is enabled. The third applies stats and the recipe.
            // The fourth logs why a row is blocked.
            ItemCatalogRules.Register(ItemCatalogRules.Definitions,
                row => RuntimePrefabs.Define(row.Prefab, parent =>
                {
                    try { return Build(row, parent); }
                    catch (Exception error) { Warn(row, "build", error.Message); return null; }
                }),
            row => PackToggleRules.Recipe(
                !PackRules.Is(row.Prefab) || PackAvailability.Enabled,
                _recipesOn == null || _recipesOn.Value)
                && (recipeEnabled == null || recipeEnabled(row))
                && ItemCatalogRules.Offered(row, TranspileGuard.Off(typeof(WandPrototype)),
                    TranspileGuard.Off(typeof(Spellbook)), SupportSpells.Off),
                (row, enabled) =>
                {
                // The non-short-circuit & makes RefreshStats run even for disabled rows, and a
                // stats failure turns the recipe off. The catch logs failures in ApplyRecipe, such
                // as a duplicate key from ToDictionary.
                try { ApplyRecipe(row, enabled & RefreshStats(db, row)); }
                catch (Exception error) { Warn(row, "recipe", error.Message); }
                },
                row => Warn(row, "dependencies", ItemCatalogRules.BlockedReason(
                    row, ItemCatalogRules.Definitions)));
            // Creature items refresh after the catalog has registered its rows.
            CreatureItems.Refresh();
        }

        /// <summary>
        /// Recipes for rows no longer offered are switched off first, so they stay off even when
        /// Refresh returns early.
        /// </summary>
        internal static void WithdrawUnavailableRecipes()
        {
            DisableUnavailableRecipes();
            Refresh();
        }

        /// <summary>
        /// Touches only recipes already cached and never creates one. The plain reference check
        /// skips null entries without Unity's overloaded equality.
        /// </summary>
        internal static void DisableUnavailableRecipes()
        {
            foreach (var definition in ItemCatalogRules.Definitions)
                if (!ItemCatalogRules.Offered(definition,
                        TranspileGuard.Off(typeof(WandPrototype)),
                        TranspileGuard.Off(typeof(Spellbook)), SupportSpells.Off)
                    && Recipes.TryGetValue(definition.Prefab, out var recipe)
                    && !ReferenceEquals(recipe, null))
                    recipe.m_enabled = false;
        }

        /// <summary>
        /// Sets up the icon once per prefab, builds the craft recipe on the first successful call,
        /// and sets its enabled flag on every call. The row is skipped unless the persistence
        /// manifest holds the same recipe object as row.Recipe.
        /// </summary>
        private static void ApplyRecipe(ItemDef row, bool enabled)
        {
            var db = ObjectDB.instance;
            if (db == null) return;
            var manifest = ItemInventoryPersistence.Manifest();
            EquipmentRecipeRules.Recipe manifestRecipe;
            if (manifest == null || !manifest.Items.TryGetValue(row.Prefab, out manifestRecipe) || !ReferenceEquals(manifestRecipe, row.Recipe)) return;
            var item = RuntimePrefabs.Get(row.Prefab);
            if (item == null) return;
            var itemDrop = item.GetComponent<ItemDrop>();
            // HashSet.Add returns true only the first time, so icon setup runs once per prefab
            // even across databases.
            if (Icons.Add(row.Prefab))
            {
                var focus = row.Family == "focus";
                var icon = focus ? FocusItems.Icon(row, db) : ItemIcons.Default(itemDrop);
                // Focus items get a one-sprite icon array, or an empty array when no icon came
                // back.
                if (focus) itemDrop.m_itemData.m_shared.m_icons = icon == null
                    ? Array.Empty<Sprite>() : new[] { icon };
                // Non-focus rows and the one named focus prefab request an equipment icon.
                if (!focus || row.Prefab == "MW_FocusVeilglow") EquipmentIcons.Request(row, itemDrop, icon);
            }
            // Rows without a craft recipe stop after icon setup.
            if (!row.HasCraftRecipe) return;
            Recipe recipe;
            if (!Recipes.TryGetValue(row.Prefab, out recipe))
            {
                // The station peer's recipe supplies the crafting station, the repair station, the
                // station level and per-level costs; without it nothing is built.
                var source = Resolve(db, row.StationPeer)?.GetComponent<ItemDrop>();
                var sourceRecipe = source == null ? null : db.GetRecipe(source.m_itemData);
                if (sourceRecipe == null) { Warn(row, "station recipe", row.StationPeer); return; }
                var resources = new List<Piece.Requirement>();
                // Native upgrades: the donor recipe's full requirements and the station peer's
                // upgrader resources go to NativeRequirements, and every resulting material must
                // exist as an item prefab.
                if (row.NativeUpgrades)
                {
                    var donor = Resolve(db, row.Donor)?.GetComponent<ItemDrop>();
                    var donorRecipe = donor == null ? null : db.GetRecipe(donor.m_itemData);
                    if (donorRecipe == null) { Warn(row, "donor recipe", row.Donor); return; }
                    var donorRequirements = donorRecipe.m_resources.Select(r => new CatalogRequirement {
                        Prefab = r.m_resItem.gameObject.name, Amount = r.m_amount,
                        PerLevel = r.m_amountPerLevel, Extra = r.m_extraAmountOnlyOneIngredient,
                        Upgrader = r.m_upgraderResource, Recover = r.m_recover }).ToArray();
                    var recipeUpgrades = sourceRecipe.m_resources.Where(r => r.m_upgraderResource).Select(r => new CatalogRequirement {
                        Prefab = r.m_resItem.gameObject.name, Amount = r.m_amount,
                        PerLevel = r.m_amountPerLevel, Extra = r.m_extraAmountOnlyOneIngredient,
                        Upgrader = true, Recover = r.m_recover });
                    foreach (var requirement in ItemCatalogRules.NativeRequirements(row, donorRequirements, recipeUpgrades))
                    {
                        var resource = db.GetItemPrefab(requirement.Prefab)?.GetComponent<ItemDrop>();
                        if (resource == null) { Warn(row, "material", requirement.Prefab); return; }
                        resources.Add(new Piece.Requirement { m_resItem = resource,
                            m_amount = requirement.Amount,
                            m_amountPerLevel = requirement.PerLevel,
                            m_extraAmountOnlyOneIngredient = requirement.Extra,
                            m_upgraderResource = requirement.Upgrader,
                            m_recover = requirement.Recover });
                    }
                }
                else
                {
                // ToDictionary throws on a repeated material name in the peer recipe, and
                // Refresh's catch turns that into a "recipe" warning.
                var perLevel = sourceRecipe.m_resources.ToDictionary(
                    r => r.m_resItem.gameObject.name, r => r.m_amountPerLevel, StringComparer.Ordinal);
                foreach (var material in row.Recipe.Materials)
                {
                    var resource = db.GetItemPrefab(material.Prefab)?.GetComponent<ItemDrop>();
                    // Each material must be a known item and have an entry in the vanilla stack
                    // table.
                    if (resource == null || !VanillaItemCatalog.Maxima.ContainsKey(material.Prefab))
                    { Warn(row, "material", material.Prefab); return; }
                    // Non-wand items with more than one quality level need the peer's per-level
                    // cost for each material.
                    if (row.Family != "wand" && itemDrop.m_itemData.m_shared.m_maxQuality > 1 &&
                        !perLevel.ContainsKey(material.Prefab))
                    { Warn(row, "upgrade material", "No peer cost for " + material.Prefab); return; }
                    var sourceResource = sourceRecipe.m_resources.FirstOrDefault(
                        r => r.m_resItem.gameObject.name == material.Prefab);
                    if (row.Family != "wand" && sourceResource != null && sourceResource.m_upgraderResource)
                    { Warn(row, "upgrade material", "Unsupported upgrader resource: " + material.Prefab); return; }
                    resources.Add(new Piece.Requirement { m_resItem = resource, m_amount = material.Count,
                        m_amountPerLevel = row.Family == "wand" ? (material.Count + 1) / 2
                            : ItemCatalogRules.UpgradeAmount(material.Prefab, perLevel,
                                sourceResource != null && sourceResource.m_upgraderResource),
                        m_upgraderResource = false, m_recover = true });
                }
                if (resources.Count != row.Recipe.Materials.Count) return;
                }
                // The recipe object is created only after every material check passes, so a failed
                // attempt caches nothing and the next refresh tries again.
                recipe = LedgerTrack.Object(ScriptableObject.CreateInstance<Recipe>(), "catalog recipe");
                recipe.name = "Recipe_" + row.Prefab;
                recipe.m_item = itemDrop;
                recipe.m_amount = row.Recipe.Output;
                var spell = SpellItems.IsSpell(row);
                // Spell rows look up the station named by SpellRules. When it is missing, the
                // unfinished recipe is destroyed before it is cached.
                var station = spell
                    ? ZNetScene.instance?.GetPrefab(SpellRules.Station(row.Prefab))?.GetComponent<CraftingStation>()
                    : sourceRecipe.m_craftingStation;
                if (spell && station == null) { Warn(row, "station", SpellRules.Station(row.Prefab));
                    UnityEngine.Object.Destroy(recipe); return; }
                recipe.m_craftingStation = station;
                recipe.m_repairStation = spell ? station : sourceRecipe.m_repairStation;
                // Spell recipes take the scroll tier as station level, or 1 when there is no
                // scroll; others offset the peer's level through StationLevel.
                recipe.m_minStationLevel = spell ? SpellRules.Scroll(row.Prefab)?.Tier ?? 1
                    : ItemCatalogRules.StationLevel(sourceRecipe.m_minStationLevel, row.StationLevelOffset);
                recipe.m_resources = resources.ToArray();
                Recipes.Add(row.Prefab, recipe);
            }
            recipe.m_enabled = enabled;
            // The Contains check stops duplicates when the same database refreshes again, and it
            // adds the cached recipe to a new database's list.
            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        }
    }

    /// <summary>
    /// Describes how one stat is derived, either from live values of a peer and an optional upper
    /// peer or as a fixed number.
    /// </summary>
    public sealed class PeerRatio
    {
        private readonly ItemStat[] damageMix;
        private readonly bool round;
        private readonly bool foodTotal;
        /// <summary>
        /// When false, the first two flags clamp the result to at most or at least the peer's own
        /// value; neverLower keeps the larger of peer and average.
        /// </summary>
        private readonly bool acceptsPeerMaximum, acceptsPeerMinimum, neverLower;
        /// <summary>
        /// Set only by the private fixed constructor; when present, Read returns it without calling
        /// live.
        /// </summary>
        private readonly float? fixedValue;

        public ItemStat Stat { get; }
        public string Peer { get; }
        public string UpperPeer { get; }
        public float Ratio { get; }

        public PeerRatio(ItemStat stat, string peer, float ratio = 1f, string upperPeer = null,
            ItemStat[] damageMix = null, bool round = false, bool foodTotal = false,
            bool acceptsPeerMaximum = true, bool acceptsPeerMinimum = true, bool neverLower = false)
        {
            // Rejects undefined stats, an empty peer name, and a ratio that is negative or not
            // finite.
            if (!Enum.IsDefined(typeof(ItemStat), stat) || string.IsNullOrEmpty(peer) ||
                !ItemCatalogRules.Finite(ratio) || ratio < 0f)
                throw new ArgumentException("Invalid peer ratio");
            Stat = stat; Peer = peer; Ratio = ratio; UpperPeer = upperPeer;
            // damageMix is copied, so later changes to the caller's array do not affect reads.
            this.damageMix = damageMix?.ToArray(); this.round = round; this.foodTotal = foodTotal;
            this.acceptsPeerMaximum = acceptsPeerMaximum; this.acceptsPeerMinimum = acceptsPeerMinimum; this.neverLower = neverLower;
        }
        /// <summary>
        /// Fixed entries leave Peer null and apply the same checks to the value.
        /// </summary>
        private PeerRatio(ItemStat stat, float value)
        {
            if (!Enum.IsDefined(typeof(ItemStat), stat) || !ItemCatalogRules.Finite(value) || value < 0f)
                throw new ArgumentException("Invalid fixed stat");
            Stat = stat; fixedValue = value;
        }
        internal static PeerRatio Fixed(ItemStat stat, float value)
        { return new PeerRatio(stat, value); }
        /// <summary>
        /// With an upper peer, value 20 and upper 30 average to 25. Block power keeps the larger of
        /// peer and average. A timed block bonus of 0 on the upper peer leaves the peer value
        /// alone. neverLower keeps the larger for any stat. A result beyond the peer's own value is
        /// held at it unless the row accepts the peer's maximum (or minimum).
        /// </summary>
        public float Read(Func<string, ItemStat, float> live)
        {
            if (fixedValue != null) return fixedValue.Value;
            // foodTotal adds the peer's food, stamina and eitr values. The upper peer, read below,
            // still gives only Stat.
            var value = foodTotal
                ? live(Peer, ItemStat.food) + live(Peer, ItemStat.foodStamina) + live(Peer, ItemStat.foodEitr)
                : live(Peer, Stat);
            if (UpperPeer != null)
            {
                var upper = live(UpperPeer, Stat);
                if (Stat != ItemStat.timedBlockBonus || upper != 0f)
                {
                    var average = value / 2f + upper / 2f;
                    value = Stat == ItemStat.blockPower || Stat == ItemStat.blockPowerPerLevel || neverLower
                        ? Math.Max(value, average) : average;
                }
            }
            if (damageMix != null && UpperPeer != null)
            {
                float authored = 0f, total = 0f;
                // For plain damage stats the loop runs slash through chop, and for per-level stats
                // it runs from fireDamagePerLevel through the nine stats after it, averaging peer
                // and upper peer for each field.
                for (var field = Stat < ItemStat.fireDamagePerLevel ? ItemStat.slash : ItemStat.fireDamagePerLevel;
                    field <= (Stat < ItemStat.fireDamagePerLevel ? ItemStat.chop : ItemStat.fireDamagePerLevel + 9); field++)
                    authored += live(Peer, field) / 2f + live(UpperPeer, field) / 2f;
                foreach (var damage in damageMix) total += live(Peer, damage) / 2f + live(UpperPeer, damage) / 2f;
                if (total <= 0f && authored > 0f) throw new ArgumentException("Empty damage mix");
                // Scales the value by all averaged damage over the mix fields' averaged damage:
                // authored 40 and mix total 10 multiply it by 4. A zero mix with positive authored
                // damage throws, and both zero leave the value unchanged.
                if (total > 0f) value *= authored / total;
            }
            // Ratio applies after averaging and mixing and before clamping. Peer 20, upper 30 and
            // ratio 1.2 give 25 times 1.2, or 30, which becomes 20 when the peer maximum is not
            // accepted.
            value *= Ratio;
            if (!acceptsPeerMaximum) value = Math.Min(value, live(Peer, Stat));
            if (!acceptsPeerMinimum) value = Math.Max(value, live(Peer, Stat));
            // Rounding goes away from zero, so 2.5 becomes 3.
            if (round) value = (float)Math.Round(value, MidpointRounding.AwayFromZero);
            // A value that is not finite after all steps throws, and RefreshStats catches that as
            // a stats failure.
            if (!ItemCatalogRules.Finite(value)) throw new ArgumentException("Invalid live peer value");
            return value;
        }
    }
}
