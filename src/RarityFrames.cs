/*
 * Draws a coloured ring over inventory slots whose item rarity tier is marked for framing in
 * RarityRules.Defs. Harmony postfixes feed it from two directions: grid redraws map each item to
 * its slot by grid position, and tooltip updates on slots outside any grid read the tier from the
 * tooltip text. Every path ends in Apply, which builds the frame once per slot and then only
 * toggles and recolours it. Init must run first: until it fills _colors, Apply does nothing. The
 * teardown it registers destroys every frame and clears the shared state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CyriBex.Core;
using CyriBex.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Equipment
{
    public static class RarityFrames
    {
        /// <summary>
        /// Ring thickness handed to Shapes.Ring when a frame is built.
        /// </summary>
        const float BorderWidth = 1.75f;

        static Setting<bool> _on;
        static Harmony _harmony;
        /// <summary>
        /// Ring colour per tier index, parsed from each def's Hex; a string that fails to parse
        /// falls back to white.
        /// </summary>
        static Color[] _colors;
        /// <summary>
        /// Postfixes applied as a group by TranspileGuard.PatchAll in Init.
        /// </summary>
        static class Patches
        {
            [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
            [HarmonyPostfix]
            static void Grid(InventoryGrid __instance)
            {
                var elements = __instance.m_elements;
                var inv = __instance.m_inventory;
                if (elements == null || inv == null) return;

                int count = elements.Count;
                // The first and last element objects are part of the cache key, so a grid that
                // rebuilt its elements with the same count still gets a full pass.
                UnityEngine.Object first = count > 0 ? elements[0] : null, last = count > 0 ? elements[count - 1] : null;
                int invRev = HotRevision.InventoryOf(inv), data = HotRevision.Data;
                bool rarityOn = Rarity.Enabled;

                var items = inv.GetAllItems();
                long print = WornInputs.Grid(items);

                GridPass pass;
                // One pass record per grid; a new record has Has false, so its first update always
                // runs in full.
                if (!Passes.TryGetValue(__instance, out pass)) { pass = new GridPass(); Passes.Add(__instance, pass); }
                // Skips the whole pass only when armed and every input recorded last time still
                // matches.
                if (HotRevision.Armed && pass.Has
                    && ReferenceEquals(pass.Inventory, inv)
                    && ReferenceEquals(pass.First, first) && ReferenceEquals(pass.Last, last)
                    && pass.Print == print
                    && PerfHotRules.FrameUnchanged(invRev, data, count, rarityOn,
                        pass.Revision, pass.Data, pass.Count, pass.RarityOn))
                    return;

                // Shared scratch buffer that only grows; resetting every entry to -1 makes empty
                // slots clear their frames.
                if (_tiers.Length < elements.Count) _tiers = new int[elements.Count];
                for (int i = 0; i < elements.Count; i++) _tiers[i] = -1;
                int width = inv.GetWidth();
                foreach (var item in items)
                {
                    // Row-major slot index: width 8 and position (3,2) gives 2*8+3 = 19; positions
                    // outside the element list are ignored.
                    int idx = item.m_gridPos.y * width + item.m_gridPos.x;
                    if (idx >= 0 && idx < elements.Count) _tiers[idx] = TierIndex(item);
                }

                for (int i = 0; i < elements.Count; i++) Apply(elements[i], _tiers[i]);

                // The pass is recorded only when armed, so an unarmed grid never takes the early
                // return.
                if (!HotRevision.Armed) return;
                pass.Has = true; pass.Inventory = inv; pass.Revision = invRev; pass.Data = data;
                pass.Count = count; pass.First = first; pass.Last = last;
                pass.RarityOn = rarityOn; pass.Print = print;
            }

            [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.Set))]
            [HarmonyPostfix]
            static void Tip(UITooltip __instance, string text)
            {
                // Only slots outside a grid are handled here; grid slots are driven by Grid.
                var slot = LooseSlot(__instance);
                if (slot == null) return;
                var tier = RarityStyle.TierFromText(text);
                // A tooltip with no recognised tier hides the frame through -1.
                Apply(slot, tier.HasValue ? (int)tier.Value : -1);
            }
        }

        /// <summary>
        /// ConditionalWeakTable entries do not keep their keys alive; Passes is not readonly
        /// because teardown replaces it.
        /// </summary>
        static readonly ConditionalWeakTable<UnityEngine.Component, SlotFrame> Frames = new ConditionalWeakTable<UnityEngine.Component, SlotFrame>();
        static ConditionalWeakTable<InventoryGrid, GridPass> Passes = new ConditionalWeakTable<InventoryGrid, GridPass>();
        static readonly ConditionalWeakTable<UITooltip, TipSlot> TipSlots = new ConditionalWeakTable<UITooltip, TipSlot>();

        sealed class GridPass
        {
            public Inventory Inventory;
            public int Revision, Data, Count;
            public UnityEngine.Object First, Last;
            public bool RarityOn, Has;
            public long Print;
        }

        /// <summary>
        /// Tier is the tier currently shown (-1 when hidden); Seen is the last requested tier
        /// before filtering, kept so Refresh can re-check it after the setting changes.
        /// </summary>
        sealed class SlotFrame : MonoBehaviour
        {
            public UnityEngine.Component Slot;
            public GameObject Root;
            public Image Ring;
            public int Tier = -1;
            public int Seen = -1;
        }

        /// <summary>
        /// A cached frame that Unity has destroyed compares equal to null, so it is dropped and the
        /// slot is searched again with GetComponent.
        /// </summary>
        static SlotFrame FrameOf(UnityEngine.Component el)
        {
            SlotFrame f;
            if (Frames.TryGetValue(el, out f))
            {
                if (f != null) return f;
                Frames.Remove(el);
            }
            f = el.GetComponent<SlotFrame>();
            if (f != null) Frames.Add(el, f);
            return f;
        }

        /// <summary>
        /// False before Init has set _on, when the guard has switched this class off, or when the
        /// setting is off.
        /// </summary>
        public static bool Enabled
        {
            get { return !TranspileGuard.Off(typeof(RarityFrames)) && _on != null && _on.Value; }
        }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("rarity_frames", "Rarity frames", true);
            _on.Changed += Refresh;
            // Colours are built before patching so no postfix can reach Apply while _colors is
            // still null.
            _colors = new Color[RarityRules.Defs.Length];
            for (int i = 0; i < _colors.Length; i++)
                _colors[i] = ColorUtility.TryParseHtmlString(RarityRules.Defs[i].Hex, out var c) ? c : Color.white;
            _harmony = new Harmony("miteren.cyribex.equipment.rarityframes");
            TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment rarity frames");
            ItemSlots.Refreshed += SlotRefreshed;
            // Replacing Passes drops every cached pass, so no grid can skip its next update
            // against frames that were destroyed here.
            Ledger.Add("equipment rarity frames state", delegate
            {
                ItemSlots.Refreshed -= SlotRefreshed;
                if (_on != null) _on.Changed -= Refresh;
                foreach (var f in Resources.FindObjectsOfTypeAll<SlotFrame>())
                {
                    if (f.Root != null) UnityEngine.Object.Destroy(f.Root);
                    UnityEngine.Object.Destroy(f);
                }
                _on = null;
                _colors = null;
                Passes = new ConditionalWeakTable<InventoryGrid, GridPass>();
            });
        }

        /// <summary>
        /// Re-applies each frame's stored Seen so toggling the setting takes effect without waiting
        /// for a redraw.
        /// </summary>
        static void Refresh()
        {
            if (TranspileGuard.Off(typeof(RarityFrames))) return;
            foreach (var f in Resources.FindObjectsOfTypeAll<SlotFrame>())
                if (f != null && f.Slot != null) Apply(f.Slot, f.Seen);
        }

        static void SlotRefreshed(UnityEngine.Component slot, ItemDrop.ItemData item)
        {
            if (TranspileGuard.Off(typeof(RarityFrames))) return;
            Apply(slot, TierIndex(item));
        }

        /// <summary>
        /// seen stays raw while tier is filtered to -1 when disabled, out of range or unframed. A
        /// frame is built whenever seen itself would frame, even while disabled; it then stays
        /// hidden because a new frame's Tier is already -1, and Refresh can show it later.
        /// </summary>
        static void Apply(UnityEngine.Component el, int seen)
        {
            if (el == null || _colors == null) return;
            int tier = seen;
            if (!Enabled || tier < 0 || tier >= _colors.Length || !RarityRules.Defs[tier].Frame) tier = -1;

            var f = FrameOf(el);
            if (f == null)
            {
                if (seen < 0 || seen >= _colors.Length || !RarityRules.Defs[seen].Frame) return;
                f = Build(el);
                Frames.Add(el, f);
            }
            f.Seen = seen;
            // An unchanged tier skips SetActive and the colour write.
            if (f.Tier == tier) return;
            f.Tier = tier;
            f.Root.SetActive(tier >= 0);
            if (tier < 0) return;

            f.Ring.color = _colors[tier];
        }

        /// <summary>
        /// Adds the SlotFrame component and a stretched root holding the ring; the root starts
        /// inactive and Apply activates it.
        /// </summary>
        static SlotFrame Build(UnityEngine.Component slot)
        {
            var f = slot.gameObject.AddComponent<SlotFrame>();
            f.Slot = slot;
            var go = new GameObject("CyriBex.Rarity", typeof(RectTransform));
            go.transform.SetParent(slot.transform, false);
            var root = (RectTransform)go.transform;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;

            var size = ((RectTransform)slot.transform).rect.size;
            // Corner radius is clamped against the slot's size at build time.
            float r = ShapeMath.ClampRadius(CyriBex.Core.Theme.RadiusSmall, size.x, size.y);

            var ring = Child(go.transform, "Ring");
            ring.sprite = Shapes.Ring(r, BorderWidth);
            ring.type = Image.Type.Sliced;
            // Scales the sliced border so its thickness follows the canvas reference pixels per
            // unit; skipped when no canvas is found yet.
            if (ring.canvas != null) ring.pixelsPerUnitMultiplier = ring.canvas.referencePixelsPerUnit / ring.sprite.pixelsPerUnit;

            var el = slot as InventoryElement;
            var icon = el != null
                ? (el.m_icon != null ? el.m_icon.transform : null)
                : (slot.transform.Find("Icon") ?? slot.transform.Find("icon"));
            var worn = el != null
                ? (el.m_equiped != null ? el.m_equiped.transform : null)
                : (slot.transform.Find("Worn") ?? slot.transform.Find("equiped"));
            // Puts the ring just above the icon. With no icon, childCount - 1 is the new root's
            // own index, so it stays last and draws on top.
            int want = icon != null ? icon.GetSiblingIndex() + 1 : slot.transform.childCount - 1;
            go.transform.SetSiblingIndex(want);
            // Raises the worn marker to the ring's index, which shifts the ring down one, so the
            // marker still draws above the ring.
            if (worn != null && worn.GetSiblingIndex() < go.transform.GetSiblingIndex()) worn.SetSiblingIndex(go.transform.GetSiblingIndex());

            go.SetActive(false);
            f.Root = go;
            f.Ring = ring;
            return f;
        }

        static Image Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var img = go.GetComponent<Image>();
            // Keeps the ring from catching pointer events meant for the slot.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Cached per tooltip. The lookup reruns when the tooltip's parent changes, or when a
        /// cached loose element has been destroyed.
        /// </summary>
        static InventoryElement LooseSlot(UITooltip tip)
        {
            var parent = tip.transform.parent;
            TipSlot c;
            if (!TipSlots.TryGetValue(tip, out c)) { c = new TipSlot(); TipSlots.Add(tip, c); }
            else if (c.Parent == parent && (c.Element != null || !c.Loose)) return c.Loose ? c.Element : null;
            c.Parent = parent;
            c.Element = tip.GetComponentInParent<InventoryElement>();
            // Loose means an InventoryElement with no InventoryGrid above it.
            c.Loose = c.Element != null && c.Element.GetComponentInParent<InventoryGrid>() == null;
            return c.Loose ? c.Element : null;
        }

        sealed class TipSlot
        {
            public Transform Parent;
            public InventoryElement Element;
            public bool Loose;
        }

        static int[] _tiers = new int[0];

        static int TierIndex(ItemDrop.ItemData item)
        {
            // A null item passes null custom data to SlotTier.
            return RarityRules.SlotTier(item != null ? item.m_customData : null, Rarity.Enabled);
        }
    }
}
