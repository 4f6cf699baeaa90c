/*
 * Gives players a worn backpack model and replaces the pack icons, using assets from a bundle that
 * is either already loaded as cyribex_models or read from an embedded resource. After each
 * VisEquipment.UpdateVisuals, Refresh asks PackModelRules.Decide whether to keep, rebuild or
 * remove a player's pack visual, and places a new instance under a spine bone using the bind pose
 * and the bone scale. ApplyCarry then moves the game's back-carried item transforms onto sockets
 * in the pack model and hides some items, recording their original state so RestoreCarry can put
 * them back. An exception in Refresh or LateUpdate calls DropPacks, which sets the static failed
 * flag and clears every wearer. Teardown, registered in Init, undoes components, icons, the
 * material and an owned bundle.
 */
namespace CyriBex.Equipment;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

/// World visuals for MW_Backpack prefabs, shipped in the extension's own
/// bundle. Missing assets leave every pack fully intact behind one warning.
public static class PackModels {
    /// <summary>
    /// Items handled here. Each name finds its prefab through PackModelRules.Model and its icon
    /// through the lowercased suffix after "MW_Backpack", so "MW_BackpackTroll" looks up
    /// "Assets/backpack_troll_icon.png".
    /// </summary>
    static readonly string[] Items = { "MW_BackpackHide", "MW_BackpackTroll", "MW_BackpackLox" };
    /// <summary>
    /// Filled only for prefabs that contain at least one MeshRenderer; Refresh treats a missing
    /// entry as having no model.
    /// </summary>
    static readonly Dictionary<string, GameObject> Models = new();
    static readonly Dictionary<string, Sprite> Icons = new();
    /// <summary>
    /// Every Worn component Refresh has added, so DropPacks and Teardown can reach them all; each
    /// component removes itself in OnDestroy.
    /// </summary>
    static readonly List<Worn> Wearers = new();
    /// <summary>
    /// Inventory-derived pack for players without a network ZDO, held weakly so the table does not
    /// keep players alive; not readonly because Teardown swaps in an empty table.
    /// </summary>
    static ConditionalWeakTable<Player, Preview> Previews = new();
    /// <summary>
    /// Icon arrays as they were before SetIcon first replaced them, keyed by the item's shared
    /// data.
    /// </summary>
    static readonly Dictionary<ItemDrop.ItemData.SharedData, Sprite[]> PreviousIcons = new();
    static AssetBundle bundle;
    /// <summary>
    /// True only when Init loaded the bundle from the embedded resource; Teardown unloads only such
    /// a bundle.
    /// </summary>
    static bool ownsBundle;
    /// <summary>
    /// Once set, Refresh only clears packs; Teardown resets it.
    /// </summary>
    static bool failed;
    /// <summary>
    /// Built once by Paint and shared by every pack instance; destroyed in Teardown.
    /// </summary>
    static Material material;

    /// <summary>
    /// Private VisEquipment fields read by reflection. A field that cannot be found is null, and
    /// SlotFilled, SeatItem and ApplyCarry then treat it as empty.
    /// </summary>
    static readonly FieldInfo ChestHash = AccessTools.Field(typeof(VisEquipment), "m_currentChestItemHash");
    static readonly FieldInfo ShoulderHash = AccessTools.Field(typeof(VisEquipment), "m_currentShoulderItemHash");
    static readonly FieldInfo LeftBackHash = AccessTools.Field(typeof(VisEquipment), "m_currentLeftBackItemHash");
    static readonly FieldInfo RightBackHash = AccessTools.Field(typeof(VisEquipment), "m_currentRightBackItemHash");
    static readonly FieldInfo LeftBackInstance = AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");
    static readonly FieldInfo RightBackInstance = AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");

    sealed class Preview {
        internal string Item;
    }

    /// <summary>
    /// Lets PackAnchorState capture and restore a transform's parent, sibling index and local pose.
    /// Reparenting passes false, so the local values stay as stored and the world pose follows the
    /// new parent.
    /// </summary>
    private sealed class Anchor : IPackAnchor<Transform> {
        readonly Transform transform;
        internal Anchor(Transform value) { transform = value; }
        public Transform Parent => transform.parent;
        public int Sibling => transform.GetSiblingIndex();
        public Vector3 Position { get => transform.localPosition; set => transform.localPosition = value; }
        public Quaternion Rotation { get => transform.localRotation; set => transform.localRotation = value; }
        public Vector3 Scale { get => transform.localScale; set => transform.localScale = value; }
        public void Reparent(Transform parent) => transform.SetParent(parent, false);
        public void SetSibling(int index) => transform.SetSiblingIndex(index);
    }

    /// <summary>
    /// Per-player state on the VisEquipment's object: the pack instance and its bone, the native
    /// back transforms' original states, their seated states, items hidden by the pack with their
    /// prior active flags, and cloned meshes it must destroy.
    /// </summary>
    sealed class Worn : UnityEngine.MonoBehaviour {
        internal string Item;
        internal Transform Back;
        internal GameObject Visual;
        internal GameObject LeftBack;
        internal GameObject RightBack;
        /// <summary>
        /// CarryReady, LeftBack and RightBack record which back-item instances the seating was done
        /// for; while both still match, ApplyCarry only re-seats.
        /// </summary>
        internal bool CarryReady;
        internal MeshRenderer[] Renderers;
        /// <summary>
        /// Fit used to place the current Visual; Refresh compares it with the newly computed fit.
        /// </summary>
        internal PackModelRules.Offset Applied;
        internal readonly List<Mesh> OwnedMeshes = new();
        /// <summary>
        /// Built lazily by FitRetainers, one entry per cloned ShieldRetainer mesh.
        /// </summary>
        List<Retainer> retainers = new();

        sealed class Retainer {
            internal MeshFilter Filter;
            internal Mesh Mesh;
            /// <summary>
            /// Vertices and Uv keep the unfitted data, so every refit starts from the original
            /// shape and adjustments do not accumulate.
            /// </summary>
            internal Vector3[] Vertices;
            internal Vector2[] Uv;
        }
        /// <summary>
        /// Original state of each native back transform, captured the first time it is seen and
        /// kept until RestoreCarry.
        /// </summary>
        internal readonly Dictionary<Transform, PackAnchorState<Transform>> NativeBack = new();
        internal readonly Dictionary<GameObject, bool> Hidden = new();
        internal readonly Dictionary<Transform, PackAnchorState<Transform>> Seated = new();

        /// <summary>
        /// True when any mesh renderer in the visual passes PackModelRules.MayCarry with its
        /// active, enabled, visible and shader-supported flags. The renderer list is cached until
        /// Clear resets it.
        /// </summary>
        internal bool Rendering {
            get {
                if (Visual == null) return false;
                foreach (var r in Renderers ??= Visual.GetComponentsInChildren<MeshRenderer>(true)) {
                    var shader = r.sharedMaterial != null && r.sharedMaterial.shader != null;
                    if (PackModelRules.MayCarry(true, r.gameObject.activeInHierarchy, r.enabled, r.isVisible, shader && r.sharedMaterial.shader.isSupported)) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Runs every frame after Update calls and re-seats the back items. Any exception disables
        /// packs for every wearer.
        /// </summary>
        void LateUpdate() {
            try { ApplyCarry(GetComponent<VisEquipment>(), Item); }
            catch (Exception exception) { DropPacks(); Unavailable(exception.Message); }
        }

        /// <summary>
        /// Restores transforms in ascending original sibling index, so each reinsertion at its
        /// index rebuilds the original order. A later lower insert would shift an earlier higher
        /// one. Destroyed transforms are skipped.
        /// </summary>
        internal void RestoreCarry() {
            var pairs = new List<KeyValuePair<Transform, PackAnchorState<Transform>>>(NativeBack);
            pairs.Sort((a, b) => a.Value.Sibling.CompareTo(b.Value.Sibling));
            foreach (var pair in pairs) if (pair.Key != null) pair.Value.Restore(new Anchor(pair.Key));
            NativeBack.Clear();
            Seated.Clear();
            LeftBack = RightBack = null;
            CarryReady = false;
            RestoreHidden();
        }

        internal void RestoreHidden() {
            foreach (var pair in Hidden) if (pair.Key != null) pair.Key.SetActive(pair.Value);
            Hidden.Clear();
        }

        /// <summary>
        /// The first call clones each mesh whose name starts with ShieldRetainer and assigns the
        /// clone, so the shared asset mesh is left untouched. Every call maps each stored vertex
        /// into visual-root space and lets PackCarryRules.RetainerPoint move it using the shield
        /// half-width and depth. The vertex is then mapped back into the filter's space.
        /// </summary>
        internal void FitRetainers(PackCarryRules.Tuning tuning) {
            if (retainers.Count == 0) {
                foreach (var filter in Visual.GetComponentsInChildren<MeshFilter>(true)) {
                    if (!filter.name.StartsWith("ShieldRetainer", StringComparison.Ordinal)) continue;
                    var mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
                    retainers.Add(new Retainer { Filter = filter, Mesh = mesh, Vertices = mesh.vertices, Uv = mesh.uv });
                    filter.sharedMesh = mesh;
                    OwnedMeshes.Add(mesh);
                }
            }
            var visualRoot = Visual.transform;
            foreach (var retainer in retainers) {
                var fit = (Vector3[])retainer.Vertices.Clone();
                for (var i = 0; i < fit.Length; i++) {
                    var point = visualRoot.InverseTransformPoint(retainer.Filter.transform.TransformPoint(fit[i]));
                    // Derived from the UV v coordinate: v = 0.76125 gives (3.045 − 3.045) / 0.91 =
                    // 0, and v = 1 gives 0.955 / 0.91 ≈ 1.05.
                    var top = (retainer.Uv[i].y * 4f - 3.045f) / 0.91f;
                    point = PackCarryRules.RetainerPoint(point, top, tuning.ShieldHalfWidth, tuning.ShieldDepth);
                    fit[i] = retainer.Filter.transform.InverseTransformPoint(visualRoot.TransformPoint(point));
                }
                retainer.Mesh.vertices = fit;
                // Normals and bounds are recomputed so lighting and culling follow the moved
                // vertices.
                retainer.Mesh.RecalculateNormals();
                retainer.Mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Offsets ShoulderLeather vertices along the visual root's z by
        /// PackModelRules.HarnessDepth, and does nothing when neither the chest nor the shoulder
        /// slot is filled. It clones the current shared mesh on each call, and Refresh calls it
        /// once right after instantiating.
        /// </summary>
        internal void FitHarness(bool chest, bool cape) {
            if (!chest && !cape) return;
            var visualRoot = Visual.transform;
            foreach (var filter in Visual.GetComponentsInChildren<MeshFilter>(true)) {
                if (!filter.name.StartsWith("ShoulderLeather", StringComparison.Ordinal)) continue;
                var mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
                var vertices = mesh.vertices;
                var uv = mesh.uv;
                for (var i = 0; i < vertices.Length; i++) {
                    var point = visualRoot.InverseTransformPoint(filter.transform.TransformPoint(vertices[i]));
                    var top = (uv[i].y * 4f - 3.045f) / 0.91f;
                    point.z += PackModelRules.HarnessDepth(top, chest, cape);
                    vertices[i] = filter.transform.InverseTransformPoint(visualRoot.TransformPoint(point));
                }
                mesh.vertices = vertices;
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                filter.sharedMesh = mesh;
                OwnedMeshes.Add(mesh);
            }
        }

        /// <summary>
        /// Disabling the component or its object puts the native back items back, so they are not
        /// left parented to the pack.
        /// </summary>
        void OnDisable() => RestoreCarry();

        /// <summary>
        /// Carry is restored first, while the sockets still exist. SetActive(false) hides the
        /// visual at once because Unity defers Destroy until the end of the frame.
        /// </summary>
        internal void Clear() {
            RestoreCarry();
            if (Visual != null) {
                Visual.SetActive(false);
                UnityEngine.Object.Destroy(Visual);
            }
            foreach (var mesh in OwnedMeshes) UnityEngine.Object.Destroy(mesh);
            OwnedMeshes.Clear();
            retainers.Clear();
            Visual = null;
            Renderers = null;
            Item = null;
            Applied = default;
        }

        void OnDestroy() { Clear(); Wearers.Remove(this); }
    }

    /// <summary>
    /// Registers Teardown before anything else, so a partial setup is still undone. A bundle that
    /// is already loaded is used but not owned. A missing prefab warns and the other items
    /// continue.
    /// </summary>
    public static void Init() {
        Ledger.Add("pack models", Teardown);
        try {
            foreach (var existing in AssetBundle.GetAllLoadedAssetBundles()) {
                if (existing.name == "cyribex_models") { bundle = existing; break; }
            }
            if (bundle == null) {
                const string resource = "CyriBex.Equipment.cyribex_models";
                using var stream = typeof(PackModels).Assembly.GetManifestResourceStream(resource);
                using var buffer = new MemoryStream();
                // A missing resource stream leaves bundle null, which ends setup with a warning.
                if (stream != null) { stream.CopyTo(buffer); bundle = AssetBundle.LoadFromMemory(buffer.ToArray()); }
                ownsBundle = bundle != null;
            }
            if (bundle == null) { Unavailable("bundle missing"); return; }
            foreach (var item in Items) {
                var asset = bundle.LoadAsset<GameObject>("Assets/" + PackModelRules.Model(item) + ".prefab");
                if (asset != null && asset.GetComponentInChildren<MeshRenderer>(true) != null) {
                    Models[item] = asset;
                } else {
                    Unavailable("prefab missing: " + item);
                }
                var icon = bundle.LoadAsset<Sprite>("Assets/backpack_" + item.Substring("MW_Backpack".Length).ToLowerInvariant() + "_icon.png");
                if (icon != null) Icons[item] = icon;
            }
            var harmony = new Harmony("miteren.cyribex.equipment.packmodels");
            LedgerTrack.Patch(harmony, "pack models");
            harmony.PatchAll(typeof(Patches));
            // Item prefabs that already exist get their icon now; the Icon and PendingIcon patches
            // handle prefabs that arrive later.
            foreach (var item in Items) {
                var prefab = RuntimePrefabs.Get(item);
                if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(item);
                if (prefab != null && Icons.TryGetValue(item, out var icon)) SetIcon(prefab.GetComponent<ItemDrop>(), icon);
            }
        } catch (Exception exception) {
            // Makes every later Refresh clear packs instead of building them.
            failed = true;
            Unavailable(exception.Message);
        }
    }

    /// <summary>
    /// Every reason goes through the same MwLog.WarnOnce key.
    /// </summary>
    static void Unavailable(string reason) => MwLog.WarnOnce("equipment.packmodels.unavailable", "Pack models unavailable: " + reason);

    /// <summary>
    /// Only the first replacement for a given shared data is recorded, so repeated calls never
    /// overwrite the saved array with the pack sprite.
    /// </summary>
    static void SetIcon(ItemDrop drop, Sprite icon) {
        if (drop == null) return;
        var shared = drop.m_itemData.m_shared;
        if (!PreviousIcons.ContainsKey(shared)) PreviousIcons[shared] = shared.m_icons;
        shared.m_icons = new[] { icon };
    }

    /// <summary>
    /// Falls back to the preview table only when PackWorn.Current gives null and the player has no
    /// ZDO. Returns null unless PackModelRules.Model knows the item.
    /// </summary>
    public static string CurrentPack(Player player) {
        var item = CyriBex.Core.PackWorn.Current(player);
        if (item == null && player != null && (player.m_nview == null || player.m_nview.GetZDO() == null) &&
            Previews.TryGetValue(player, out var preview)) item = preview.Item;
        return item == null || PackModelRules.Model(item) == null ? null : item;
    }

    /// <summary>
    /// Returns the first skinned body bone named Spine2, then Spine1, then Spine, in that order of
    /// preference. Returns null if the body model or all three bones are missing.
    /// </summary>
    static Transform Back(VisEquipment equipment) {
        var body = equipment.m_bodyModel;
        if (body == null) return null;
        foreach (var name in new[] { "Spine2", "Spine1", "Spine" }) {
            foreach (var bone in body.bones) if (bone != null && bone.name == name) return bone;
        }
        return null;
    }

    /// <summary>
    /// On first success it copies the first HelmetLeather MeshRenderer material that has _MainTex
    /// and puts this model's texture on it. The normal and metallic maps are cleared. The cached
    /// material, including that first texture, is then assigned to every slot of every later model.
    /// Returns false while ObjectDB or the helmet is unavailable.
    /// </summary>
    static bool Paint(GameObject model) {
        if (material == null) {
            var db = ObjectDB.instance;
            if (db == null) return false;
            var leather = db.GetItemPrefab("HelmetLeather");
            if (leather == null) return false;
            Material found = null;
            foreach (var renderer in leather.GetComponentsInChildren<MeshRenderer>(true)) {
                if (renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null &&
                    renderer.sharedMaterial.HasProperty("_MainTex")) { found = renderer.sharedMaterial; break; }
            }
            if (found == null) { Unavailable("native worn material missing"); return false; }
            var texture = model.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.mainTexture;
            material = new Material(found) { name = "CyriBex.Pack", mainTexture = texture, color = Color.white };
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            foreach (var name in new[] { "_BumpMap", "_MetallicGlossMap" }) {
                if (material.HasProperty(name)) material.SetTexture(name, null);
            }
        }
        foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true)) {
            var materials = renderer.sharedMaterials;
            for (var i = 0; i < materials.Length; i++) materials[i] = material;
            renderer.sharedMaterials = materials;
        }
        return true;
    }

    /// <summary>
    /// Skips non-player and armor-stand equipment, treats a dead player as wearing nothing, and
    /// adds a Worn component only when a pack is present. Keep only reapplies carry. Any other
    /// decision clears the visual, and only Attach builds a new one.
    /// </summary>
    static void Refresh(VisEquipment equipment) {
        if (failed) { DropPacks(); return; }
        if (equipment == null || !equipment.m_isPlayer || equipment.m_isArmorStand) return;
        var player = equipment.m_playerComponent;
        if (player == null) player = equipment.GetComponent<Player>();
        if (player == null) return;
        var wearer = equipment.GetComponent<Worn>();
        var item = player.IsDead() ? null : CurrentPack(player);
        if (wearer == null && item == null) return;
        if (wearer == null) {
            wearer = equipment.gameObject.AddComponent<Worn>();
            Wearers.Add(wearer);
        }
        try {
            var anchor = wearer.Back;
            if (anchor == null || !anchor.IsChildOf(equipment.transform)) anchor = Back(equipment);
            // Dictionary lookups reject null keys, so a missing item is looked up as an empty
            // string.
            Models.TryGetValue(item ?? "", out var asset);
            var hasModel = asset != null && anchor != null;
            var chest = SlotFilled(ChestHash, equipment);
            var cape = SlotFilled(ShoulderHash, equipment);
            var target = PackModelRules.Fit(item, BodyIndex(equipment), chest, cape);
            // False when the visual no longer sits under the current spine bone.
            var sameParent = wearer.Visual != null && wearer.Visual.transform.parent == anchor;
            var action = PackModelRules.Decide(item, wearer.Item, wearer.Visual != null, sameParent, hasModel, wearer.Applied.Same(target));
            if (action == PackModelRules.Change.Keep) { ApplyCarry(equipment, item); return; }
            wearer.Clear();
            ApplyCarry(equipment, null);
            if (action != PackModelRules.Change.Attach) return;
            var instance = UnityEngine.Object.Instantiate(asset, anchor, false);
            wearer.Visual = instance;
            // The instance stays inactive while it is painted, posed and fitted, and is activated
            // only afterwards.
            instance.SetActive(false);
            if (!Paint(instance)) { wearer.Clear(); ApplyCarry(equipment, null); return; }
            var body = equipment.m_bodyModel;
            var index = Array.IndexOf(body.bones, anchor);
            // The spine bone needs a matching bind pose; otherwise the pack is cleared with a
            // warning.
            if (index < 0 || body.sharedMesh == null || index >= body.sharedMesh.bindposes.Length) {
                Unavailable("spine bind pose missing");
                wearer.Clear();
                ApplyCarry(equipment, null);
                return;
            }
            // Frame combining the spine's bind-pose rotation with the body's and player's world
            // rotations; PackModelRules.Fit expresses its rotation and position in this frame.
            var binding = body.sharedMesh.bindposes[index].rotation * Quaternion.Inverse(body.transform.rotation)
                          * player.transform.rotation;
            instance.transform.localRotation = binding * target.Rotation;
            var anchorScale = anchor.lossyScale;
            // Per-axis scale from PackModelRules.BoneScale of the player and bone lossy scales;
            // the position is scaled the same way, so offsets follow the size.
            var scale = new Vector3(
                PackModelRules.BoneScale(player.transform.lossyScale.x, anchorScale.x),
                PackModelRules.BoneScale(player.transform.lossyScale.y, anchorScale.y),
                PackModelRules.BoneScale(player.transform.lossyScale.z, anchorScale.z));
            instance.transform.localPosition = Vector3.Scale(binding * target.Position, scale);
            instance.transform.localScale = scale;
            // Puts every part on the body's layer, so it renders and culls like the body.
            foreach (var transform in instance.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = body.gameObject.layer;
            wearer.Item = item;
            wearer.Back = anchor;
            wearer.Applied = target;
            wearer.FitHarness(chest, cape);
            instance.SetActive(true);
            ApplyCarry(equipment, item);
        } catch (Exception exception) {
            DropPacks();
            Unavailable(exception.Message);
        }
    }

    /// <summary>
    /// Iterates a copy because OnDestroy removes wearers from the list.
    /// </summary>
    static void DropPacks() { failed = true; foreach (var wearer in Wearers.ToArray()) if (wearer != null) wearer.Clear(); }

    /// <summary>
    /// A failing GetModelIndex counts as body 0.
    /// </summary>
    static int BodyIndex(VisEquipment equipment) { try { return equipment.GetModelIndex(); } catch (Exception) { return 0; } }

    /// <summary>
    /// A nonzero stored hash means the slot holds an item; a missing field or a failed read counts
    /// as empty.
    /// </summary>
    static bool SlotFilled(FieldInfo field, VisEquipment equipment) {
        if (field == null || equipment == null) return false;
        try { return (int)field.GetValue(equipment) != 0; } catch (Exception) { return false; }
    }

    /// <summary>
    /// The six native back transforms in fixed order; null entries are yielded and callers skip
    /// them.
    /// </summary>
    static IEnumerable<KeyValuePair<PackModelRules.CarrySlot, Transform>> BackSlots(VisEquipment equipment) {
        yield return Pair(PackModelRules.CarrySlot.Shield, equipment.m_backShield);
        yield return Pair(PackModelRules.CarrySlot.TwoHand, equipment.m_backTwohandedMelee);
        yield return Pair(PackModelRules.CarrySlot.Bow, equipment.m_backBow);
        yield return Pair(PackModelRules.CarrySlot.Tool, equipment.m_backTool);
        yield return Pair(PackModelRules.CarrySlot.Atgeir, equipment.m_backAtgeir);
        yield return Pair(PackModelRules.CarrySlot.Melee, equipment.m_backMelee);
    }

    static KeyValuePair<PackModelRules.CarrySlot, Transform> Pair(PackModelRules.CarrySlot slot, Transform transform) => new(slot, transform);

    /// <summary>
    /// The pack is visible only while it has a model, matches the wearer's item, renders and the
    /// player lives; otherwise everything is restored. The fast path re-seats each host at its
    /// recorded seated pose. A full pass restores hidden items, captures original states, and seats
    /// each host on its socket using tuning from SeatItem.
    /// </summary>
    static void ApplyCarry(VisEquipment equipment, string pack) {
        if (equipment == null) return;
        var wearer = equipment.GetComponent<Worn>();
        if (wearer == null) return;
        var visible = PackModelRules.Model(pack) != null && wearer.Item == pack && wearer.Rendering;
        var player = equipment.m_playerComponent;
        if (player != null && player.IsDead()) visible = false;
        if (!visible) { wearer.RestoreCarry(); return; }
        var left = LeftBackInstance?.GetValue(equipment) as GameObject;
        var right = RightBackInstance?.GetValue(equipment) as GameObject;
        if (wearer.CarryReady && left == wearer.LeftBack && right == wearer.RightBack) {
            foreach (var pair in wearer.Seated)
                if (pair.Key != null) pair.Value.Seat(new Anchor(pair.Key), pair.Value.Parent, pair.Value.Position, pair.Value.Rotation, pair.Value.Scale);
            return;
        }
        wearer.RestoreHidden();
        wearer.Seated.Clear();
        var visualRoot = wearer.Visual.transform;
        foreach (var pair in BackSlots(equipment)) {
            if (pair.Value != null && !wearer.NativeBack.ContainsKey(pair.Value))
                wearer.NativeBack.Add(pair.Value, new PackAnchorState<Transform>(new Anchor(pair.Value)));
        }
        foreach (var pair in BackSlots(equipment)) {
            var host = pair.Value;
            if (host == null) continue;
            // Neutral tuning for the slot, used unless SeatItem finds exact tuning for an item.
            var correction = new PackCarryRules.Tuning(pair.Key, pair.Key, Vector3.zero, Quaternion.identity, 0f, 0f);
            SeatItem(equipment, LeftBackInstance, LeftBackHash, host, pair.Key, wearer, ref correction);
            SeatItem(equipment, RightBackInstance, RightBackHash, host, pair.Key, wearer, ref correction);
            if (pair.Key == PackModelRules.CarrySlot.Shield) wearer.FitRetainers(correction);
            var socket = FindSocket(visualRoot, PackCarryRules.Socket(correction.Seat));
            // A missing socket, or one inside the host, would leave nothing to attach to or make a
            // parenting cycle. The exception is caught by Refresh or LateUpdate, which disable all
            // packs.
            if (socket == null || socket.IsChildOf(host))
                throw new InvalidOperationException("Pack socket missing or cyclic: " + pair.Key);
            var state = wearer.NativeBack[host];
            // Keeps the item's world size: parent lossy scale 2 and stored local scale 0.5 give 1,
            // and a socket lossy scale of 0.5 turns that into local 2. Only then is
            // correction.Scale applied.
            var source = state.Parent != null ? Vector3.Scale(state.Parent.lossyScale, state.Scale) : state.Scale;
            var socketScale = socket.lossyScale;
            source = new Vector3(source.x / socketScale.x, source.y / socketScale.y, source.z / socketScale.z);
            state.Seat(new Anchor(host), socket, correction.SeatedPosition, correction.Rotation, source * correction.Scale);
            wearer.Seated[host] = new PackAnchorState<Transform>(new Anchor(host));
        }
        wearer.LeftBack = left;
        wearer.RightBack = right;
        wearer.CarryReady = true;
    }

    /// <summary>
    /// Returns the first transform with exactly this name, the root included, searching inactive
    /// children too.
    /// </summary>
    static Transform FindSocket(Transform root, string name) {
        foreach (var child in root.GetComponentsInChildren<Transform>(true))
            if (child.name == name) return child;
        return null;
    }

    /// <summary>
    /// Acts only when the back instance currently hangs under this host. Exact tuning for the
    /// item's prefab replaces correction; left and right share it by ref, so the right item's exact
    /// tuning wins. The instance's prior active flag is recorded only on the first hide and
    /// restored when it stops being hidden.
    /// </summary>
    static void SeatItem(VisEquipment equipment, FieldInfo instanceField, FieldInfo hashField, Transform anchor,
        PackModelRules.CarrySlot slot, Worn worn, ref PackCarryRules.Tuning correction) {
        var instance = instanceField?.GetValue(equipment) as GameObject;
        if (instance == null || instance.transform.parent != anchor) return;
        var item = ObjectDB.instance == null || hashField == null ? null : ObjectDB.instance.GetItemPrefab((int)hashField.GetValue(equipment));
        var exact = PackCarryRules.TryGet(item != null ? item.name : null, slot, out var occupant);
        if (exact) correction = occupant;
        if (PackCarryRules.Hide(true, exact)) {
            if (!worn.Hidden.ContainsKey(instance)) worn.Hidden.Add(instance, instance.activeSelf);
            instance.SetActive(false);
        } else if (worn.Hidden.TryGetValue(instance, out var wasActive)) {
            instance.SetActive(wasActive);
            worn.Hidden.Remove(instance);
        }
    }

    /// <summary>
    /// Destroys wearer components and the material, restores icons, empties every cache and resets
    /// the flags, so Init can run again. Unload(true) also unloads the objects loaded from an owned
    /// bundle.
    /// </summary>
    static void Teardown() {
        foreach (var wearer in Wearers.ToArray()) {
            if (wearer == null) continue;
            wearer.Clear();
            UnityEngine.Object.Destroy(wearer);
        }
        Wearers.Clear();
        if (material != null) UnityEngine.Object.Destroy(material);
        material = null;
        foreach (var pair in PreviousIcons) {
            // Restores a saved array only when the shared data still holds exactly one icon and
            // ItemIcons.Default for it is one of the loaded icons.
            if (pair.Key.m_icons != null && pair.Key.m_icons.Length == 1 && Icons.ContainsValue(ItemIcons.Default(pair.Key)))
                pair.Key.m_icons = pair.Value;
        }
        PreviousIcons.Clear();
        Models.Clear();
        Icons.Clear();
        Previews = new ConditionalWeakTable<Player, Preview>();
        if (ownsBundle && bundle != null) bundle.Unload(true);
        bundle = null;
        ownsBundle = failed = false;
    }

    static class Patches {
        [HarmonyPatch(typeof(Player), "EquipInventoryItems"), HarmonyPrefix]
        static void PreviewLoadout(Player __instance) {
            var view = __instance.m_nview;
            if (view != null && view.GetZDO() != null) return;
            Previews.Remove(__instance);
            foreach (var item in __instance.GetInventory().GetAllItems()) {
                var model = PackModelRules.PreviewPack(item.m_dropPrefab != null ? item.m_dropPrefab.name : null, item.m_equipped);
                if (model != null) { Previews.Add(__instance, new Preview { Item = model }); return; }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals"), HarmonyPostfix]
        static void Visuals(VisEquipment __instance) => Refresh(__instance);

        [HarmonyPatch(typeof(EquipmentIcons), "Request"), HarmonyPrefix]
        static bool Icon(ItemDef row, ItemDrop drop, bool __runOriginal = true) {
            if (!__runOriginal) return false;
            if (drop == null || !Icons.TryGetValue(row.Prefab, out var icon)) return true;
            SetIcon(drop, icon);
            return false;
        }

        [HarmonyPatch(typeof(IconBake), "Render"), HarmonyPostfix]
        static void PendingIcon(GameObject prefab, ref Sprite __result) {
            if (prefab == null || !Icons.TryGetValue(prefab.name, out var icon)) return;
            SetIcon(prefab.GetComponent<ItemDrop>(), icon);
            __result = icon;
        }
    }
}
