/*
 * Holds the colours and sizes every panel shares, and maps a TextRole to a font size and colour so
 * that labels are styled by role rather than by number.
 */
using TMPro;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>The shared look of every Core and UI part.</summary>
    public static class Theme
    {
        public static readonly Color Tip = new Color(0.09f, 0.08f, 0.07f, 0.94f);
        public static readonly Color PanelSolid = new Color(0.16f, 0.14f, 0.12f, 1f);
        public static readonly Color Heading = new Color(1f, 0.85f, 0.55f, 1f);
        public static readonly Color Text = new Color(0.93f, 0.90f, 0.85f, 1f);
        public static readonly Color TextDim = new Color(0.72f, 0.68f, 0.62f, 1f);
        public static readonly Color Faint = new Color(0.52f, 0.49f, 0.45f, 1f);
        public static readonly Color Good = new Color(0.50f, 0.84f, 0.43f, 1f);
        internal static readonly Color Bad = new Color(0.91f, 0.39f, 0.34f, 1f);
        public static readonly Color Accent = new Color(0.96f, 0.67f, 0.26f, 1f);
        /// <summary>
        /// Same colour as Accent, at 0.45 alpha.
        /// </summary>
        public static readonly Color AccentSoft = new Color(0.96f, 0.67f, 0.26f, 0.45f);
        public const float Radius = 8f, RadiusSmall = 4f, Spacing = 4f, ControlHeight = 28f, FontSize = 16f;

        /// <summary>
        /// Section is 19, Readout 14 and Meta 13; Body and any unlisted role fall back to FontSize,
        /// which is 16.
        /// </summary>
        public static float TextSize(TextRole role) =>
            role == TextRole.Section ? 19f : role == TextRole.Readout ? 14f : role == TextRole.Meta ? 13f : FontSize;

        public static void StyleText(TMP_Text text, TextRole role)
        {
            text.fontSize = TextSize(role);
            // Readout keeps the plain Text colour, so it differs from Body only in size; Section
            // takes Heading and Meta takes TextDim.
            text.color = role == TextRole.Section ? Heading : role == TextRole.Meta ? TextDim : Text;
        }
    }

    public enum TextRole { Body, Meta, Readout, Section }
}
