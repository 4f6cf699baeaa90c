/*
 * Builds uGUI pieces from code in the Theme colours. Every builder creates its object through
 * Child under a given parent, then adds TextMeshPro text, layout groups, images or buttons. Rows
 * and columns let their layout groups size the children, and LayoutElements on labels and tabs
 * steer that sizing. Tabs and item slots carry small components, KitTab and KitSlot, that hold
 * their parts or what was last drawn. Later calls use these to recolour a tab or to skip redrawing
 * a slot.
 */
using System;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>The UI kit: labels, rows, tabs and item slots in the shared look.</summary>
    public static class Kit
    {
        /// <summary>
        /// Every label starts single-line, left-aligned on the midline, with rich text on and
        /// without a raycast target, so it never swallows clicks meant for a button under it; a
        /// null text shows as empty.
        /// </summary>
        public static TextMeshProUGUI Label(Transform parent, string name, string text)
        {
            GameObject go = Child(parent, name);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.richText = true;
            label.text = text ?? "";
            label.fontSize = Theme.FontSize;
            label.color = Theme.Text;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            return label;
        }

        public static void WrapText(TMP_Text text) => text.textWrappingMode = TextWrappingModes.Normal;

        public static void Section(Transform parent, string title)
        {
            TextMeshProUGUI label = Label(parent, "Section", title);
            Theme.StyleText(label, TextRole.Section);
            // Section titles wrap, unlike other labels, so a long title breaks across lines
            // instead of running past the column.
            WrapText(label);
        }

        public static void Stat(Transform parent, string label, string value)
        {
            RectTransform row = Row(parent, "Stat", Theme.Spacing * 2);
            TextMeshProUGUI name = Label(row, "Label", label);
            name.color = Theme.TextDim;
            // The name takes all the spare width in the row, which pushes the value to the row's
            // right end.
            name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Label(row, "Value", value);
        }

        /// <summary>A toggle-like button: clicked runs on each click, Open is the shown state.</summary>
        public static KitTab Tab(Transform parent, string label, Action clicked)
        {
            GameObject go = Child(parent, "Tab");
            Image background = Plate(go, Theme.RadiusSmall, Theme.Tip);
            TextMeshProUGUI text = Label(go.transform, "Label", label);
            // The text is inset 10 units on both sides; the width below adds those 20 units back.
            Stretch(text.rectTransform, new Vector2(10f, 0f), new Vector2(-10f, 0f));
            LayoutElement layout = go.AddComponent<LayoutElement>();
            layout.minHeight = Theme.ControlHeight;
            // Width is the label's preferred text width rounded up, plus the insets, so text
            // measuring 63.2 gives a tab 84 wide; minWidth keeps a row from squeezing it.
            layout.minWidth = layout.preferredWidth = Mathf.Ceil(text.GetPreferredValues(text.text).x) + 20f;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = background;
            button.onClick.AddListener(() => clicked?.Invoke());
            KitTab tab = go.AddComponent<KitTab>();
            tab.Background = background;
            tab.Text = text;
            // The setter paints the closed colours, so Background and Text must be assigned before
            // it runs.
            tab.Open = false;
            return tab;
        }

        /// <summary>
        /// Gives a hotbar button the kit's item tooltip for item (null for an unused slot); quality 0
        /// means the item's own. Redrawn only when the item, quality or its revision changed.
        /// </summary>
        public static void ItemTooltip(Button button, ItemDrop.ItemData item, int quality)
        {
            if (button == null) return;
            GameObject go = button.gameObject;
            KitSlot slot = go.GetComponent<KitSlot>();
            if (slot == null) slot = go.AddComponent<KitSlot>();
            // An empty slot stamps 0. An item's stamp comes from ItemTips.Stamp at the item's own
            // quality, so a change the stamp tracks inside the same object still forces a redraw.
            long stamp = item == null ? 0L : ItemTips.Stamp(item, item.m_quality);
            // The item is compared by reference. Drawn makes a fresh KitSlot draw on its first
            // call, even for a null item.
            if (slot.Drawn && ReferenceEquals(slot.Item, item) && slot.Quality == quality && slot.Stamp == stamp) return;
            slot.Drawn = true; slot.Item = item; slot.Quality = quality; slot.Stamp = stamp;
            UITooltip tip = go.GetComponent<UITooltip>();
            if (tip == null) tip = go.AddComponent<UITooltip>();
            Player player = Player.m_localPlayer;
            // An item the inventory does not hold (a reserved one) cannot be acted on from here.
            bool held = item != null && player != null && player.GetInventory() != null && player.GetInventory().ContainsItem(item);
            // Not-held also covers having no local player or no inventory, so those cases pass
            // true as well.
            ItemTips.Register(tip, item, quality, !held);
            tip.Set(item != null ? ItemTips.Localize(item.m_shared.m_name) : "", item != null ? item.GetTooltip() : "");
            ItemSlots.Shown(slot, item);
        }

        internal static RectTransform Column(Transform parent, string name, float spacing)
        {
            GameObject go = Child(parent, name);
            VerticalLayoutGroup group = go.AddComponent<VerticalLayoutGroup>();
            group.spacing = spacing;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            return (RectTransform)go.transform;
        }

        internal static RectTransform Row(Transform parent, string name, float spacing)
        {
            GameObject go = Child(parent, name);
            HorizontalLayoutGroup group = go.AddComponent<HorizontalLayoutGroup>();
            group.spacing = spacing;
            // Children keep their preferred sizes, stacked from the left and centred vertically;
            // only a LayoutElement's flexible width lets one grow.
            group.childAlignment = TextAnchor.MiddleLeft;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;
            return (RectTransform)go.transform;
        }

        /// <summary>A child image filling its parent.</summary>
        internal static Image Picture(Transform parent, string name, Sprite sprite, Color color)
        {
            GameObject go = Child(parent, name);
            Stretch((RectTransform)go.transform, Vector2.zero, Vector2.zero);
            Image image = go.AddComponent<Image>();
            image.sprite = sprite;
            // The image is sliced only when there is a sprite; without one it fills its rect with
            // plain color.
            if (sprite != null) image.type = Image.Type.Sliced;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>A new UI object named name under parent.</summary>
        internal static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A rounded plate of the colour behind go.</summary>
        internal static Image Plate(GameObject go, float radius, Color color)
        {
            Image image = go.AddComponent<Image>();
            image.sprite = Shapes.Fill(radius);
            image.type = Image.Type.Sliced;
            image.color = color;
            return image;
        }

        /// <summary>Anchors the rect to its parent's corners, its edges offset by min (lower left) and max (upper right).</summary>
        internal static void Stretch(RectTransform rect, Vector2 min, Vector2 max)
        {
            // With full-stretch anchors the offsets act as insets: Tab passes (10, 0) and (-10,
            // 0), pulling both sides in by 10.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = min; rect.offsetMax = max;
        }

        /// <summary>Takes a child away at once (so Find no longer sees it) and destroys it.</summary>
        internal static void Drop(Transform child)
        {
            if (child == null) return;
            // Destroy only takes effect at the end of the frame. Deactivating and unparenting
            // first removes the child from childCount and Find at once, so a rebuild in the same
            // frame cannot find it.
            child.gameObject.SetActive(false);
            child.SetParent(null, false);
            UnityEngine.Object.Destroy(child.gameObject);
        }

        internal static void Clear(Transform parent)
        {
            if (parent == null) return;
            // Runs from the last child down, because each Drop unparents a child and shifts the
            // indices after it.
            for (int i = parent.childCount - 1; i >= 0; i--) Drop(parent.GetChild(i));
        }
    }

    /// <summary>Marks a UI-kit item slot and keeps what it last drew.</summary>
    public sealed class KitSlot : MonoBehaviour
    {
        /// <summary>
        /// Holds what the slot last drew; Drawn stays false until the first draw, so a new slot
        /// never matches the cache.
        /// </summary>
        internal ItemDrop.ItemData Item;
        internal int Quality;
        internal long Stamp;
        internal bool Drawn;
    }

    public sealed class KitTab : MonoBehaviour
    {
        internal Image Background;
        internal TMP_Text Text;
        private bool _open;

        public bool Open
        {
            get => _open;
            set
            {
                _open = value;
                // Open shows the accent plate with dark panel-coloured text; closed shows the tip
                // plate with plain text.
                Background.color = value ? Theme.Accent : Theme.Tip;
                Text.color = value ? Theme.PanelSolid : Theme.Text;
            }
        }
    }
}
