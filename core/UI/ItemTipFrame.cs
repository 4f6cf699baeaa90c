using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// Borrows the game's tooltip background for a redrawn tooltip: its own parts are hidden, the
    /// fill and layout are set, and Restore gives all of it back. Parts added here are named "CyriBex.*".
    /// </summary>
    public static class ItemTipFrame
    {
        private const string Mark = "CyriBex.";
        internal const string CompareName = "CyriBex.Tip.Compare";
        private const float Gap = 8f;

        /// <summary>What Prepare changed on a background, so Restore can undo it.</summary>
        private sealed class Frame : MonoBehaviour
        {
            internal readonly List<GameObject> Hidden = new List<GameObject>();
            internal Image Image;
            internal bool AddedImage, Moved, CardRight = true;
            internal Color Color;
            internal Sprite Sprite;
            internal Image.Type Type;
            internal Behaviour Layout, Fitter;
            internal Vector2 Pivot;
            internal Vector3 Position;
        }

        public static void Prepare(Transform bkg, Color fill)
        {
            Frame frame = bkg.GetComponent<Frame>();
            if (frame == null)
            {
                frame = bkg.gameObject.AddComponent<Frame>();
                foreach (Transform child in bkg)
                    if (!child.name.StartsWith(Mark) && child.gameObject.activeSelf)
                    {
                        frame.Hidden.Add(child.gameObject);
                        child.gameObject.SetActive(false);
                    }
                frame.Image = bkg.GetComponent<Image>();
                if (frame.Image == null) { frame.Image = bkg.gameObject.AddComponent<Image>(); frame.AddedImage = true; }
                else { frame.Color = frame.Image.color; frame.Sprite = frame.Image.sprite; frame.Type = frame.Image.type; }
                frame.Image.sprite = Shapes.Fill(Core.Theme.Radius);
                frame.Image.type = Image.Type.Sliced;
                if (bkg.GetComponent<LayoutGroup>() == null)
                {
                    VerticalLayoutGroup layout = bkg.gameObject.AddComponent<VerticalLayoutGroup>();
                    layout.padding = new RectOffset(14, 14, 12, 12);
                    layout.childControlWidth = layout.childControlHeight = true;
                    layout.childForceExpandWidth = layout.childForceExpandHeight = false;
                    frame.Layout = layout;
                }
                if (bkg.GetComponent<ContentSizeFitter>() == null)
                {
                    ContentSizeFitter fitter = bkg.gameObject.AddComponent<ContentSizeFitter>();
                    fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                    frame.Fitter = fitter;
                }
            }
            frame.Image.color = fill;
        }

        public static bool IsPrepared(Transform bkg) => bkg != null && bkg.GetComponent<Frame>() != null;

        public static void Restore(Transform bkg)
        {
            if (bkg == null) return;
            for (int i = bkg.childCount - 1; i >= 0; i--)
                if (bkg.GetChild(i).name.StartsWith(Mark)) Kit.Drop(bkg.GetChild(i));
            Frame frame = bkg.GetComponent<Frame>();
            if (frame == null) return;
            foreach (GameObject hidden in frame.Hidden) if (hidden != null) hidden.SetActive(true);
            // Removed at once: a Prepare in the same frame must find the background as the game left it.
            if (frame.AddedImage) Object.DestroyImmediate(frame.Image);
            else if (frame.Image != null) { frame.Image.color = frame.Color; frame.Image.sprite = frame.Sprite; frame.Image.type = frame.Type; }
            if (frame.Fitter != null) Object.DestroyImmediate(frame.Fitter);
            if (frame.Layout != null) Object.DestroyImmediate(frame.Layout);
            if (frame.Moved && bkg is RectTransform rect) { rect.pivot = frame.Pivot; rect.localPosition = frame.Position; }
            Object.DestroyImmediate(frame);
        }

        /// <summary>Puts the tooltip beside the hovered element, inside the canvas, with room for its compare card.</summary>
        public static void Place(RectTransform tip, RectTransform anchor)
        {
            if (tip == null || anchor == null || tip.parent == null) return;
            Canvas canvas = tip.GetComponentInParent<Canvas>();
            RectTransform screen = canvas != null ? canvas.transform as RectTransform : null;
            if (screen == null) return;
            Transform space = tip.parent;
            Corners(anchor, space, out Vector2 slotMin, out Vector2 slotMax);
            Corners(screen, space, out Vector2 min, out Vector2 max);
            RectTransform card = tip.Find(CompareName) as RectTransform;
            bool carded = card != null && card.gameObject.activeSelf;
            ItemTipPosition.Placement at = ItemTipPosition.Place(slotMin.x - min.x, slotMin.y - min.y, slotMax.x - min.x, slotMax.y - min.y,
                tip.rect.width, tip.rect.height, carded ? card.rect.width : 0f, carded ? card.rect.height : 0f, Gap, max.x - min.x, max.y - min.y);
            Frame frame = tip.GetComponent<Frame>();
            if (frame != null)
            {
                if (!frame.Moved) { frame.Moved = true; frame.Pivot = tip.pivot; frame.Position = tip.localPosition; }
                frame.CardRight = at.CardRight;
            }
            // The pivot at the top left makes the local position the frame's top-left corner.
            var pivot = new Vector2(0f, 1f);
            if (tip.pivot != pivot) tip.pivot = pivot;
            var position = new Vector3(min.x + at.Left, min.y + at.Top, tip.localPosition.z);
            if (tip.localPosition != position) tip.localPosition = position;
            PlaceCompare(tip);
        }

        /// <summary>Hangs the compare card from the frame's top edge, on the side the last placement chose.</summary>
        public static void PlaceCompare(Transform bkg)
        {
            RectTransform tip = bkg as RectTransform;
            RectTransform card = tip != null ? tip.Find(CompareName) as RectTransform : null;
            if (card == null) return;
            Frame frame = tip.GetComponent<Frame>();
            bool right = frame == null || frame.CardRight;
            Rect rect = tip.rect;
            card.anchorMin = card.anchorMax = new Vector2(right ? 1f : 0f, 1f);
            card.pivot = new Vector2(right ? 0f : 1f, 1f);
            card.localPosition = new Vector3(right ? (1f - tip.pivot.x) * rect.width + Gap : -tip.pivot.x * rect.width - Gap,
                (1f - tip.pivot.y) * rect.height, 0f);
        }

        // The rect's lower-left and upper-right corners in space's local units.
        private static void Corners(RectTransform rect, Transform space, out Vector2 min, out Vector2 max)
        {
            Rect r = rect.rect;
            float x = -rect.pivot.x * r.width, y = -rect.pivot.y * r.height;
            Vector3 a = space.InverseTransformPoint(rect.TransformPoint(new Vector3(x, y, 0f)));
            Vector3 b = space.InverseTransformPoint(rect.TransformPoint(new Vector3(x + r.width, y + r.height, 0f)));
            min = new Vector2(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y));
            max = new Vector2(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }
    }

    /// <summary>Where a tooltip goes beside a slot; screen-like units, origin at the lower left, y up.</summary>
    public static class ItemTipPosition
    {
        public struct Placement
        {
            /// <summary>The tooltip's left and top edges.</summary>
            public float Left, Top, CardGap;
            public bool CardRight;
        }

        /// <summary>
        /// Right of the slot when the tooltip and its card fit there, else left of it, else on the
        /// roomier side; the card goes on the outer side unless only the inner one has room. The top
        /// follows the slot's top, kept on screen.
        /// </summary>
        public static Placement Place(float slotLeft, float slotBottom, float slotRight, float slotTop, float tipWidth, float tipHeight,
            float cardWidth, float cardHeight, float gap, float screenWidth, float screenHeight)
        {
            float card = cardWidth > 0f ? gap + cardWidth : 0f;
            bool right = slotRight + gap + tipWidth + card <= screenWidth
                || (slotLeft - gap - tipWidth - card < 0f && screenWidth - slotRight >= slotLeft);
            float left = Mathf.Clamp(right ? slotRight + gap : slotLeft - gap - tipWidth, 0f, Mathf.Max(0f, screenWidth - tipWidth));
            bool cardRight = right ? left + tipWidth + card <= screenWidth || left - card < 0f : left - card < 0f;
            float top = Mathf.Clamp(slotTop, Mathf.Min(screenHeight, Mathf.Max(tipHeight, cardHeight)), screenHeight);
            return new Placement { Left = left, Top = top, CardGap = gap, CardRight = cardRight };
        }
    }
}
