using System.Collections.Generic;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>Rounded shapes drawn once into small white sprites, sliced so they stretch to any size.</summary>
    public static class Shapes
    {
        private const float PixelsPerUnit = 100f;
        private static readonly Dictionary<(float, float), Sprite> Made = new Dictionary<(float, float), Sprite>();

        /// <summary>A filled rounded square with corners of radius px.</summary>
        public static Sprite Fill(float radius) => Make(radius, -1f);

        /// <summary>The outline of a rounded square: corners of radius px, border px wide.</summary>
        public static Sprite Ring(float radius, float border) => Make(radius, Mathf.Max(0.5f, border));

        private static Sprite Make(float radius, float border)
        {
            radius = Mathf.Max(1f, radius);
            if (Made.TryGetValue((radius, border), out Sprite made) && made != null) return made;
            int corner = Mathf.CeilToInt(radius), size = corner * 2 + 2;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float cover = border < 0f ? ShapeMath.Cover(x + 0.5f, y + 0.5f, size, radius)
                        : ShapeMath.RingCover(x + 0.5f, y + 0.5f, size, radius, border);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(cover * 255f));
                }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            made = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), PixelsPerUnit, 0,
                SpriteMeshType.FullRect, new Vector4(corner, corner, corner, corner));
            made.name = border < 0f ? "CyriBex.Fill." + radius : "CyriBex.Ring." + radius + "." + border;
            Made[(radius, border)] = made;
            return made;
        }
    }

    public static class ShapeMath
    {
        /// <summary>A corner radius that fits the rect: at most half its shorter side, never below 0.</summary>
        public static float ClampRadius(float radius, float width, float height) =>
            Mathf.Max(0f, Mathf.Min(radius, Mathf.Min(width, height) * 0.5f));

        /// <summary>Signed distance from (x, y) to the edge of a size square with rounded corners; inside is negative.</summary>
        internal static float Distance(float x, float y, float size, float radius)
        {
            float dx = x - Mathf.Clamp(x, radius, size - radius), dy = y - Mathf.Clamp(y, radius, size - radius);
            return Mathf.Sqrt(dx * dx + dy * dy) - radius;
        }

        /// <summary>How much of the pixel centred at (x, y) the filled shape covers, 0 to 1.</summary>
        internal static float Cover(float x, float y, float size, float radius) => Mathf.Clamp01(0.5f - Distance(x, y, size, radius));

        /// <summary>The same for the outline: inside the shape and outside the shape inset by border.</summary>
        internal static float RingCover(float x, float y, float size, float radius, float border) =>
            Mathf.Clamp01(Mathf.Min(0.5f - Distance(x, y, size, radius),
                0.5f + Distance(x - border, y - border, size - 2f * border, Mathf.Max(0f, radius - border))));
    }

    /// <summary>Pieces of HUD widgets.</summary>
    public static class HudParts
    {
        /// <summary>Makes parent a translucent rounded plate with a thin border above anything added below it.</summary>
        public static Image PanelBox(Transform parent, float radius)
        {
            Image plate = parent.gameObject.GetComponent<Image>();
            if (plate == null) plate = parent.gameObject.AddComponent<Image>();
            plate.sprite = Shapes.Fill(radius);
            plate.type = Image.Type.Sliced;
            plate.color = Theme.Tip;
            plate.raycastTarget = false;
            Kit.Picture(parent, "Border", Shapes.Ring(radius, 1.5f), Theme.Faint);
            return plate;
        }

        /// <summary>Hides the widget's graphics while the large map is open.</summary>
        public static void HideOnMap(GameObject go)
        {
            if (go.GetComponent<MapHidden>() == null) go.AddComponent<MapHidden>();
        }

        /// <summary>A centred HUD label filling parent, its left edge x in.</summary>
        public static TMP_Text Label(Transform parent, string name, string text, float size, float x)
        {
            TextMeshProUGUI label = Kit.Label(parent, name, text);
            label.fontSize = size;
            label.alignment = TextAlignmentOptions.Center;
            Kit.Stretch(label.rectTransform, new Vector2(x, 0f), Vector2.zero);
            return label;
        }

        private sealed class MapHidden : MonoBehaviour
        {
            private bool _hidden;

            private void LateUpdate()
            {
                bool hide = Minimap.IsOpen();
                if (hide == _hidden) return;
                _hidden = hide;
                foreach (Graphic graphic in GetComponentsInChildren<Graphic>(true)) graphic.enabled = !hide;
            }
        }
    }

    /// <summary>A rounded box of a fill and a border, sized to its rect.</summary>
    public sealed class RoundedBox : MonoBehaviour
    {
        public Image Fill, Border;
        /// <summary>Corner radius and border width in px; below 0 the theme's.</summary>
        public float RadiusOverride = -1f, BorderOverride = -1f;

        public static RoundedBox Attach(GameObject go)
        {
            RoundedBox box = go.GetComponent<RoundedBox>();
            if (box == null) box = go.AddComponent<RoundedBox>();
            if (box.Fill == null) box.Fill = Kit.Picture(go.transform, "Fill", null, Theme.PanelSolid);
            if (box.Border == null) box.Border = Kit.Picture(go.transform, "Border", null, Theme.Faint);
            box.Refresh();
            return box;
        }

        /// <summary>Draws the shapes again for the current size and overrides.</summary>
        public void Refresh()
        {
            if (Fill == null || Border == null) return;
            Vector2 size = ((RectTransform)transform).rect.size;
            float radius = ShapeMath.ClampRadius(RadiusOverride >= 0f ? RadiusOverride : Theme.Radius, size.x, size.y);
            Fill.sprite = Shapes.Fill(radius);
            Border.sprite = Shapes.Ring(radius, BorderOverride >= 0f ? BorderOverride : 1f);
            Fill.type = Border.type = Image.Type.Sliced;
            Border.raycastTarget = false;
            // Sliced corners keep their px size against the canvas's reference units.
            Canvas canvas = Fill.canvas;
            if (canvas != null)
                Fill.pixelsPerUnitMultiplier = Border.pixelsPerUnitMultiplier = canvas.referencePixelsPerUnit / Fill.sprite.pixelsPerUnit;
        }

        private void OnRectTransformDimensionsChange() => Refresh();
    }
}
