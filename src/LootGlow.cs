/*
 * Decorates item drops on the ground according to their rarity tier, driven by the per-frame
 * Update on Runner. Every half second of unscaled time, Scan finds the active drops, keeps the
 * nearest tiered ones and builds or removes Glow records in Glows to match. It then chooses which
 * of those glows may switch on a light or show a label. Between scans, Place moves each glow and
 * label to its drop. All built objects hang under one persistent root, and tier materials are
 * cached in Tints. Clear tears everything down whenever the feature is off or there is no main
 * camera.
 */
using System.Collections.Generic;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyriBex.Equipment
{
    /// <summary>
    /// Glows on dropped items with a tier: a halo that bobs, a pillar and a point light from Rare and
    /// a name label from Legendary, in the tier's colour. LootGlowRules makes every decision. Nothing
    /// is built on headless hosts.
    /// </summary>
    internal static class LootGlow
    {
        /// <summary>
        /// Seconds of unscaled time between scans, so scanning keeps the same pace when the time
        /// scale is changed or zero.
        /// </summary>
        private const float ScanInterval = 0.5f;

        /// <summary>
        /// Per-drop record. Root carries the halo, pillar and light, while Label sits under the
        /// shared canvas instead, so both must be destroyed on removal.
        /// </summary>
        private sealed class Glow
        {
            public ItemDrop Drop;
            public Tier Tier;
            public GameObject Root;
            public GameObject Light;
            public TMP_Text Label;
        }

        /// <summary>
        /// Live glows keyed by drop. A key whose drop is destroyed goes at the next scan, because
        /// the search no longer returns that drop.
        /// </summary>
        private static readonly Dictionary<ItemDrop, Glow> Glows = new Dictionary<ItemDrop, Glow>();
        /// <summary>
        /// Drops that passed ShouldAttach in the current scan, in the order they were found;
        /// Candidate.Index points into this list.
        /// </summary>
        private static readonly List<ItemDrop> Seen = new List<ItemDrop>();
        /// <summary>
        /// Set form of the kept drops, so checking each existing glow against the keep list is a
        /// hash lookup.
        /// </summary>
        private static readonly HashSet<ItemDrop> Wanted = new HashSet<ItemDrop>();
        /// <summary>
        /// Glows cannot change while a foreach runs over it, so the keys to drop are collected here
        /// and removed afterwards.
        /// </summary>
        private static readonly List<ItemDrop> Gone = new List<ItemDrop>();
        /// <summary>
        /// Fixed-size buffers filled by LootGlowRules alongside a running count. After a scan, only
        /// the first kept, lit or named entries are valid, and anything past the count is ignored.
        /// </summary>
        private static readonly LootGlowRules.Candidate[] Kept = new LootGlowRules.Candidate[LootGlowRules.GlowCap];
        private static readonly LootGlowRules.Candidate[] Lit = new LootGlowRules.Candidate[LootGlowRules.LightCap];
        private static readonly LootGlowRules.Candidate[] Named = new LootGlowRules.Candidate[LootGlowRules.LabelCap];
        // One material per tier, shared by the glows of that tier.
        private static readonly Material[] Tints = new Material[(int)Tier.Ascendant + 1];
        private static Setting<bool> _on;
        /// <summary>
        /// Persistent parent of every glow object and of the label canvas. It is created by the
        /// first Build and destroyed by Clear.
        /// </summary>
        private static GameObject _root;
        private static Canvas _canvas;
        private static float _nextScan;

        /// <summary>No graphics device, or a dedicated server.</summary>
        internal static bool Headless =>
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
            ZNet.instance != null && ZNet.instance.IsDedicated();

        /// <summary>
        /// Reads false before Init and after teardown, since _on is null then.
        /// </summary>
        internal static bool Enabled => !TranspileGuard.Off(typeof(LootGlow)) && _on != null && _on.Value;

        internal static void Init(SettingsPage page)
        {
            // Registered as a local toggle that is on by default; switching it off makes the next
            // Tick clear every glow.
            _on = page.Toggle("loot_glow", "Loot glow", true, SettingPolicy.Local, false);
            // Teardown removes every glow; with _on cleared, Enabled reads false.
            Ledger.Add("equipment loot glow", () =>
            {
                Clear();
                _on = null;
            });
        }

        internal sealed class Runner : MonoBehaviour
        {
            private void Update() => SafeRegister.Run("LootGlow.Tick", Tick);
        }

        /// <summary>Drops are rescanned twice a second of unscaled time; every frame the glows bob and labels fade.</summary>
        private static void Tick()
        {
            Camera camera = Camera.main;
            // Clear returns at once when nothing is built, so calling it every frame while
            // disabled costs little.
            if (!Enabled || camera == null)
            {
                Clear();
                return;
            }
            Vector3 eye = camera.transform.position;
            // After Clear, _nextScan is 0, so the first enabled frame scans straight away.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + ScanInterval;
                Scan(eye);
            }
            // Runs every frame, not only on scans, so glows follow moving drops and labels track
            // the camera's current rotation.
            foreach (Glow glow in Glows.Values) Place(glow, eye, camera.transform.rotation);
        }

        /// <summary>
        /// Keeps the GlowCap nearest tiered drops, then lights the best LightCap of them (tier, then
        /// distance) and labels the nearest LabelCap in label range.
        /// </summary>
        private static void Scan(Vector3 eye)
        {
            Seen.Clear();
            int kept = 0, lit = 0, named = 0;
            // The search includes inactive objects, but the next line filters them out, leaving
            // only drops that are active in the hierarchy.
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (drop == null || !drop.gameObject.activeInHierarchy) continue;
                // Common is only a placeholder when the drop has no tier; ShouldAttach then
                // decides from tiered and Headless whether the drop counts.
                Tier tier = Tier.Common;
                bool tiered = Rarity.Enabled && Rarity.TryGetTier(drop.m_itemData, out tier);
                if (!LootGlowRules.ShouldAttach(tiered, Headless)) continue;
                // Index is taken before the Add, so it equals the drop's position in Seen. For
                // example, the third passing drop gets Index 2, and whatever order Consider leaves
                // Kept in, Seen[Kept[i].Index] gives back that drop.
                LootGlowRules.Consider(Kept, ref kept, new LootGlowRules.Candidate
                    { Index = Seen.Count, DistanceSq = (drop.transform.position - eye).sqrMagnitude, Tier = tier });
                Seen.Add(drop);
            }
            Wanted.Clear();
            for (int i = 0; i < kept; i++) Wanted.Add(Seen[Kept[i].Index]);
            Gone.Clear();
            // A glow is also removed when its Root was destroyed elsewhere, so the loop below can
            // rebuild it.
            foreach (KeyValuePair<ItemDrop, Glow> pair in Glows)
                if (!Wanted.Contains(pair.Key) || pair.Value.Root == null) Gone.Add(pair.Key);
            foreach (ItemDrop drop in Gone) Remove(drop);
            for (int i = 0; i < kept; i++)
            {
                LootGlowRules.Candidate candidate = Kept[i];
                ItemDrop drop = Seen[candidate.Index];
                // A drop whose tier changed is rebuilt.
                if (Glows.TryGetValue(drop, out Glow glow) && glow.Tier != candidate.Tier) Remove(drop);
                if (!Glows.ContainsKey(drop))
                {
                    glow = Build(drop, candidate.Tier);
                    // A null Build means the tint shader is unavailable. The scan stops here, and
                    // lights and labels keep their previous state.
                    if (glow == null) return;
                    Glows.Add(drop, glow);
                }
                // Every kept drop is offered for a light, and for a label when its tier has one
                // and its distance allows it; the buffers keep only the winners.
                LootGlowRules.ConsiderLight(Lit, ref lit, candidate);
                if (LootGlowRules.HasLabel(candidate.Tier) && LootGlowRules.IsLabelVisible(Mathf.Sqrt(candidate.DistanceSq)))
                    LootGlowRules.Consider(Named, ref named, candidate);
            }
            // All lights and labels are switched off before the winners are switched on, so a glow
            // that lost its slot goes dark in this same scan.
            foreach (Glow glow in Glows.Values)
            {
                if (glow.Light != null) glow.Light.SetActive(false);
                if (glow.Label != null) glow.Label.gameObject.SetActive(false);
            }
            for (int i = 0; i < lit; i++) Glows[Seen[Lit[i].Index]].Light.SetActive(true);
            for (int i = 0; i < named; i++) Glows[Seen[Named[i].Index]].Label.gameObject.SetActive(true);
        }

        private static void Place(Glow glow, Vector3 eye, Quaternion facing)
        {
            if (glow.Drop == null || glow.Root == null) return;
            Vector3 at = glow.Drop.transform.position;
            // The bob uses scaled Time.time, so it freezes when the time scale is zero, unlike the
            // unscaled scan timer.
            glow.Root.transform.position = at + Vector3.up * (LootGlowRules.HasBob(glow.Tier) ? LootGlowRules.BobOffset(Time.time) : 0f);
            if (glow.Label == null || !glow.Label.gameObject.activeSelf) return;
            Transform label = glow.Label.transform;
            // The label sits outside Root, so it does not bob, and copying the camera rotation
            // turns its face toward the viewer.
            label.position = at + Vector3.up * LootGlowRules.LabelHeight;
            label.rotation = facing;
            Color color = glow.Label.color;
            // Alpha follows the current distance from the eye, so the label fades smoothly between
            // scans.
            color.a = LootGlowRules.LabelAlpha(Vector3.Distance(at, eye));
            glow.Label.color = color;
        }

        /// <summary>Null when the glow shader is missing; no glow is built then.</summary>
        private static Glow Build(ItemDrop drop, Tier tier)
        {
            // A tier hex that fails to parse gives white glows.
            Color color = ColorUtility.TryParseHtmlString(RarityStyle.Hex(tier), out Color parsed) ? parsed : Color.white;
            Material tint = Tint(tier, color);
            // Checked before any object is created, so a missing shader leaves nothing behind.
            if (tint == null) return null;
            if (_root == null)
            {
                _root = new GameObject("CyriBex.LootGlow");
                // Kept across scene loads; only Clear destroys it.
                Object.DontDestroyOnLoad(_root);
            }
            var glow = new Glow { Drop = drop, Tier = tier, Root = new GameObject("LootGlow " + tier) };
            Transform root = glow.Root.transform;
            root.SetParent(_root.transform, false);
            if (LootGlowRules.HasHalo(tier))
            {
                GameObject halo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                halo.name = "Halo";
                Collider collider = halo.GetComponent<Collider>();
                // Destroy is deferred to the end of the frame, so the collider is disabled at once.
                collider.enabled = false;
                Object.Destroy(collider);
                halo.transform.SetParent(root, false);
                float diameter = LootGlowRules.HaloDiameter(tier);
                // Squashing the sphere to 0.02 in height makes a flat disc that is HaloDiameter
                // wide.
                halo.transform.localScale = new Vector3(diameter, 0.02f, diameter);
                Renderer renderer = halo.GetComponent<Renderer>();
                renderer.sharedMaterial = tint;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            if (LootGlowRules.HasPillar(tier))
            {
                var pillar = new GameObject("Pillar").AddComponent<LineRenderer>();
                pillar.transform.SetParent(root, false);
                pillar.material = tint;
                // Local space makes the beam rise from Root and move with it, bob included.
                pillar.useWorldSpace = false;
                pillar.positionCount = 2;
                pillar.SetPosition(0, Vector3.zero);
                pillar.SetPosition(1, Vector3.up * LootGlowRules.PillarHeight(tier));
                pillar.widthMultiplier = LootGlowRules.PillarWidth(tier);
                Color beam = color * LootGlowRules.PillarBrightness(tier);
                pillar.startColor = beam;
                // The top end keeps the beam colour at alpha 0, so the pillar fades out toward its
                // tip.
                pillar.endColor = new Color(beam.r, beam.g, beam.b, 0f);
            }
            if (LootGlowRules.HasLight(tier))
            {
                glow.Light = new GameObject("Light");
                glow.Light.transform.SetParent(root, false);
                Light light = glow.Light.AddComponent<Light>();
                light.color = color;
                light.range = LootGlowRules.LightRange(tier);
                light.intensity = LootGlowRules.LightIntensity(tier);
                // Built dark; Scan switches on only the lights it picks.
                glow.Light.SetActive(false);
            }
            if (LootGlowRules.HasLabel(tier))
            {
                if (_canvas == null)
                {
                    var canvas = new GameObject("Labels", typeof(RectTransform), typeof(Canvas));
                    canvas.transform.SetParent(_root.transform, false);
                    _canvas = canvas.GetComponent<Canvas>();
                    // One world-space canvas holds every label. It is created lazily under _root,
                    // so Clear removes it too.
                    _canvas.renderMode = RenderMode.WorldSpace;
                }
                var label = new GameObject("Label", typeof(RectTransform));
                var rect = (RectTransform)label.transform;
                rect.SetParent(_canvas.transform, false);
                rect.sizeDelta = new Vector2(400f, 40f);
                // A 400 by 40 rect at scale 0.01 gives a label of 4 by 0.4 world units.
                rect.localScale = Vector3.one * 0.01f;
                glow.Label = label.AddComponent<TextMeshProUGUI>();
                glow.Label.raycastTarget = false;
                glow.Label.fontSize = 24f;
                glow.Label.color = color;
                // A drop with no item data or no shared data gets an empty label.
                string name = drop.m_itemData?.m_shared?.m_name ?? "";
                glow.Label.text = Localization.instance != null ? Localization.instance.Localize(name) : name;
                // Hidden until Scan picks it for a label slot.
                label.SetActive(false);
            }
            return glow;
        }

        private static Material Tint(Tier tier, Color color)
        {
            int i = (int)tier;
            // A tier outside the array shares the Common slot.
            if (i < 0 || i >= Tints.Length) i = (int)Tier.Common;
            // Cached per tier: the colour from the first caller fixes the material for that tier
            // until Clear.
            if (Tints[i] != null) return Tints[i];
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null || !shader.isSupported)
            {
                MwLog.WarnOnce("loot glow shader", "Loot glow unavailable: Sprites/Default shader missing or unsupported");
                return null;
            }
            return Tints[i] = new Material(shader) { color = new Color(color.r, color.g, color.b, LootGlowRules.HaloAlpha(tier)) };
        }

        private static void Remove(ItemDrop drop)
        {
            // The label is destroyed separately because it lives under the canvas, not under Root;
            // the key is removed even when no glow existed.
            if (Glows.TryGetValue(drop, out Glow glow))
            {
                if (glow.Root != null) Object.Destroy(glow.Root);
                if (glow.Label != null) Object.Destroy(glow.Label.gameObject);
            }
            Glows.Remove(drop);
        }

        /// <summary>Destroying the root removes every glow and label under it.</summary>
        private static void Clear()
        {
            if (_root == null && Glows.Count == 0) return;
            // Destroying the root also removes the label canvas, which is why _canvas is reset
            // alongside it.
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _canvas = null;
            Glows.Clear();
            Seen.Clear();
            // Materials are not children of the root, so each cached tint is destroyed on its own.
            for (int i = 0; i < Tints.Length; i++)
            {
                if (Tints[i] != null) Object.Destroy(Tints[i]);
                Tints[i] = null;
            }
            _nextScan = 0f;
        }
    }
}
