using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>The parts item tooltips are built from: a column, its header, rows, and the compare card.</summary>
    public static class TipParts
    {
        /// <summary>One column named name under parent, replacing an earlier one; sized by its content unless stretched.</summary>
        public static RectTransform Stack(Transform parent, string name, bool stretch, int spacing, Color? fill)
        {
            Kit.Drop(parent.Find(name));
            RectTransform stack = Kit.Column(parent, name, spacing);
            if (fill.HasValue) Kit.Plate(stack.gameObject, Theme.Radius, fill.Value);
            LayoutElement layout = stack.gameObject.AddComponent<LayoutElement>();
            if (stretch) layout.flexibleWidth = 1f;
            return stack;
        }

        /// <summary>The rect's minimum, preferred and flexible width.</summary>
        public static void Size(RectTransform rect, float min, float preferred, float flexible)
        {
            LayoutElement layout = rect.GetComponent<LayoutElement>();
            if (layout == null) layout = rect.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = min;
            layout.preferredWidth = preferred;
            layout.flexibleWidth = flexible;
        }

        /// <summary>Icon (with the shown quality above 0) beside the name, type line, weight and the item's socket dots.</summary>
        public static void Header(RectTransform stack, Sprite icon, string name, string typeLine, string weight, int quality,
            float iconSize, ItemDrop.ItemData item)
        {
            RectTransform row = Kit.Row(stack, "Header", Theme.Spacing * 2);
            Image image = Kit.Picture(row, "Icon", icon, Color.white);
            image.type = Image.Type.Simple;
            image.enabled = icon != null;
            LayoutElement size = image.gameObject.AddComponent<LayoutElement>();
            size.minWidth = size.preferredWidth = size.minHeight = iconSize;
            if (quality > 0)
            {
                // The shown quality sits on the icon's lower right, as on an inventory slot.
                TextMeshProUGUI badge = Kit.Label(image.transform, "Quality", quality.ToString(CultureInfo.InvariantCulture));
                badge.fontSize = Theme.TextSize(TextRole.Meta);
                badge.color = Theme.Heading;
                badge.alignment = TextAlignmentOptions.BottomRight;
                Kit.Stretch(badge.rectTransform, Vector2.zero, Vector2.zero);
            }
            RectTransform text = Kit.Column(row, "Text", 0f);
            text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Label(text, "Name", name, Theme.TextSize(TextRole.Section), Theme.Heading, false, true, true);
            if (!string.IsNullOrEmpty(typeLine)) Label(text, "Type", typeLine, Theme.TextSize(TextRole.Meta), Theme.TextDim, false);
            if (!string.IsNullOrEmpty(weight)) Label(text, "Weight", weight, Theme.TextSize(TextRole.Meta), Theme.Faint, false);
            SocketDotRow dots = ItemSlots.DotsOf(item);
            if (dots.Count > 0) SocketDots.Fill(Kit.Row(text, "Sockets", 3f), dots);
        }

        public static void Gap(RectTransform parent, int px)
        {
            Kit.Child(parent, "Gap").AddComponent<LayoutElement>().minHeight = px;
        }

        /// <summary>A text row; caps spells it in spaced capitals, bold makes it bold, wrap wraps it.</summary>
        public static TMP_Text Label(RectTransform parent, string name, string text, float size, Color color, bool caps,
            bool bold = false, bool wrap = false, TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
        {
            text = text ?? "";
            if (caps) text = text.ToUpperInvariant();
            TextMeshProUGUI label = Kit.Label(parent, name, bold ? "<b>" + text + "</b>" : text);
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            if (caps) label.characterSpacing = 6f;
            if (wrap) Kit.WrapText(label);
            return label;
        }

        public static void Lore(RectTransform parent, string text)
        {
            Gap(parent, 4);
            Label(parent, "Lore", "<i>" + text + "</i>", Theme.TextSize(TextRole.Readout), Theme.TextDim, false, false, true);
            Gap(parent, 8);
        }

        /// <summary>Label, value in the tone's colour (or hue for a neutral row) and a bonus after it.</summary>
        public static void Stat(RectTransform parent, string label, string value, string bonus, StatMath.Tone tone, Color? hue)
        {
            RectTransform row = Pair(parent, "Stat", label, value, TextRole.Readout, Theme.TextDim,
                tone == StatMath.Tone.Neutral && hue.HasValue ? hue.Value : StatMath.ColorOf(tone), true);
            if (!string.IsNullOrEmpty(bonus)) Label(row, "Bonus", bonus, Theme.TextSize(TextRole.Meta), Theme.Good, false);
        }

        /// <summary>Action hints, each pair {key, verb}, in one row.</summary>
        public static void Hints(RectTransform parent, string[][] pairs)
        {
            var parts = new List<string>();
            if (pairs != null)
                foreach (string[] pair in pairs)
                    if (pair != null && pair.Length > 1 && !string.IsNullOrEmpty(pair[0])) parts.Add("<b>" + pair[0] + "</b> " + pair[1]);
            if (parts.Count == 0) return;
            Gap(parent, 8);
            Label(parent, "Hints", string.Join("    ", parts), Theme.TextSize(TextRole.Meta), Theme.Faint, false, false, true);
        }

        /// <summary>
        /// The card beside a tooltip frame, child name of bkg (an earlier one is replaced): a heading,
        /// the counterpart's icon, title and detail. It carries a LayoutElement of the width and no
        /// size fitter, so the caller decides how it joins the layout.
        /// </summary>
        public static RectTransform CompareCard(Transform bkg, string name, string heading, Sprite icon, string title, string detail,
            float width, ItemDrop.ItemData item)
        {
            Kit.Drop(bkg.Find(name));
            RectTransform card = Kit.Column(bkg, name, 2f);
            card.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(12, 12, 10, 10);
            Kit.Plate(card.gameObject, Theme.Radius, Theme.Tip);
            LayoutElement layout = card.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = width;
            if (!string.IsNullOrEmpty(heading)) Label(card, "Heading", heading, Theme.TextSize(TextRole.Meta), Theme.Accent, true);
            Header(card, icon, title, detail, null, 0, 32f, item);
            Gap(card, 6);
            return card;
        }

        public static RectTransform DeltaBlock(RectTransform card) => Kit.Column(card, "Deltas", 0f);

        public static void DeltaRow(RectTransform block, string label, string text, StatMath.Tone tone) =>
            Pair(block, "Delta", label, text, TextRole.Readout, Theme.TextDim, StatMath.ColorOf(tone), true);

        /// <summary>A row of the counterpart's own value.</summary>
        public static void Baseline(RectTransform card, string label, string value) =>
            Pair(card, "Baseline", label, value, TextRole.Meta, Theme.Faint, Theme.TextDim, false);

        /// <summary>A row of a label taking the spare width and its value.</summary>
        private static RectTransform Pair(RectTransform parent, string name, string label, string value, TextRole role, Color labelColor,
            Color valueColor, bool bold)
        {
            RectTransform row = Kit.Row(parent, name, Theme.Spacing);
            Label(row, "Label", label, Theme.TextSize(role), labelColor, false).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Label(row, "Value", value, Theme.TextSize(role), valueColor, false, bold);
            return row;
        }
    }

    public static class StatMath
    {
        public enum Tone { Neutral, Gain, Loss }

        internal static Color ColorOf(Tone tone) => tone == Tone.Gain ? Theme.Good : tone == Tone.Loss ? Theme.Bad : Theme.Text;
    }

    public static class SlotMath
    {
        /// <summary>The quality a slot shows: 0 (none) for items with a single quality, else quality within 1..max.</summary>
        public static int ShownQuality(int quality, int maxQuality) => maxQuality > 1 ? Mathf.Clamp(quality, 1, maxQuality) : 0;
    }
}
