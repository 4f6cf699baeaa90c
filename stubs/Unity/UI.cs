// Stand-in for Unity's UI: UnityEvent, Canvas, CanvasRenderer (UnityEngine) and UnityEngine.UI's graphics, layout
// components and a plain layout pass (LayoutRebuilder): preferred sizes from texts and LayoutElements, groups that
// stack their children, fitters that take the preferred size. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();
        public void AddListener(Action call) => _listeners.Add(call);
        public void Invoke() { foreach (Action a in _listeners.ToArray()) a(); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        /// <summary>
        /// Only the internal Render raises this event, so its listeners run only when something
        /// calls Render; in Unity the engine raises it before the canvases are drawn each frame.
        /// </summary>
        internal static void Render() => willRenderCanvases?.Invoke();

        public RenderMode renderMode { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
    }

    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Canvas canvas => gameObject.GetComponentInParent<Canvas>(true);
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial360 }
        public enum OriginVertical { Bottom }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => _fill; set => _fill = Mathf.Clamp01(value); }
        private float _fill = 1f;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float pixelsPerUnit => (sprite != null ? sprite.pixelsPerUnit : 100f) / (canvas != null ? canvas.referencePixelsPerUnit : 100f);
        /// <summary>
        /// Min and preferred sizes here ignore type and pixelsPerUnitMultiplier: min is always 0,
        /// and preferred is always the sprite rect divided by pixelsPerUnit. Unity instead gives
        /// Sliced and Tiled images their border size divided by the multiplied pixels per unit.
        /// Example: a 200-pixel-wide sprite at 100 pixels per unit on a canvas with reference 100
        /// prefers 200 here, whatever its type.
        /// </summary>
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float preferredWidth => sprite != null ? sprite.rect.width / pixelsPerUnit : 0f;
        public float preferredHeight => sprite != null ? sprite.rect.height / pixelsPerUnit : 0f;
    }

    /// <summary>
    /// Unlike Unity's Text, this one is no ILayoutElement, so LayoutUtility finds no size in it and
    /// a text child prefers 0 unless a LayoutElement gives it one.
    /// </summary>
    public class Text : MaskableGraphic { }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class LayoutElement : MonoBehaviour, ILayoutElement
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        /// <summary>
        /// Stored but never read: Arrange always packs children from the top-left corner inside the
        /// padding. Unity's groups place children within the leftover space according to this
        /// alignment.
        /// </summary>
        public TextAnchor childAlignment { get; set; }
        internal abstract Vector2 Preferred();
        internal abstract void Arrange();

        /// <summary>The children that take part in layout: active, without ignoreLayout.</summary>
        internal IEnumerable<RectTransform> LayoutChildren() =>
            transform.Cast<Transform>().OfType<RectTransform>().Where(c => c.gameObject.activeInHierarchy && !(c.GetComponent<LayoutElement>()?.ignoreLayout ?? false));
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        internal abstract bool Vertical { get; }

        private Vector2 Size(RectTransform c, bool controlW, bool controlH) =>
            new Vector2(controlW ? LayoutUtility.GetPreferredWidth(c) : c.rect.width, controlH ? LayoutUtility.GetPreferredHeight(c) : c.rect.height);

        internal override Vector2 Preferred()
        {
            RectTransform[] children = LayoutChildren().ToArray();
            Vector2[] sizes = children.Select(c => Size(c, childControlWidth, childControlHeight)).ToArray();
            float along = sizes.Sum(s => Vertical ? s.y : s.x) + spacing * Math.Max(0, children.Length - 1);
            float across = sizes.Length == 0 ? 0 : sizes.Max(s => Vertical ? s.x : s.y);
            return Vertical ? new Vector2(across + padding.horizontal, along + padding.vertical) : new Vector2(along + padding.horizontal, across + padding.vertical);
        }

        internal override void Arrange()
        {
            var rt = (RectTransform)transform;
            Rect own = rt.rect;
            RectTransform[] children = LayoutChildren().ToArray();
            float pos = Vertical ? padding.top : padding.left;
            float room = Vertical ? own.height - padding.vertical : own.width - padding.horizontal;
            float acrossRoom = Vertical ? own.width - padding.horizontal : own.height - padding.vertical;
            Vector2[] sizes = children.Select(c => Size(c, childControlWidth, childControlHeight)).ToArray();
            float used = sizes.Sum(s => Vertical ? s.y : s.x) + spacing * Math.Max(0, children.Length - 1);
            bool expandAlong = Vertical ? childForceExpandHeight : childForceExpandWidth;
            bool expandAcross = Vertical ? childForceExpandWidth : childForceExpandHeight;
            float extra = expandAlong && children.Length > 0 && (Vertical ? childControlHeight : childControlWidth) ? Math.Max(0, room - used) / children.Length : 0;
            for (int i = 0; i < children.Length; i++)
            {
                RectTransform c = children[i];
                float a = (Vertical ? sizes[i].y : sizes[i].x) + extra;
                float b = expandAcross && (Vertical ? childControlWidth : childControlHeight) ? acrossRoom : Vertical ? sizes[i].x : sizes[i].y;
                c.anchorMin = c.anchorMax = new Vector2(0, 1);
                if (Vertical ? childControlHeight : childControlWidth) c.sizeDelta = Vertical ? new Vector2(c.sizeDelta.x, a) : new Vector2(a, c.sizeDelta.y);
                if (Vertical ? childControlWidth : childControlHeight) c.sizeDelta = Vertical ? new Vector2(b, c.sizeDelta.y) : new Vector2(c.sizeDelta.x, b);
                Vector2 s = c.rect.size;
                float offsetAcross = Vertical ? padding.left : padding.top;
                c.anchoredPosition = Vertical
                    ? new Vector2(offsetAcross + s.x * c.pivot.x, -(pos + s.y * (1 - c.pivot.y)))
                    : new Vector2(pos + s.x * c.pivot.x, -(offsetAcross + s.y * (1 - c.pivot.y)));
                pos += (Vertical ? s.y : s.x) + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool Vertical => true; }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool Vertical => false; }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutUtility
    {
        private static float Pick(RectTransform rt, Func<ILayoutElement, float> get, float fallback)
        {
            float best = -1f;
            foreach (ILayoutElement e in rt.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.enabled) continue;
                float v = get(e);
                if (v >= 0 && (e is LayoutElement || best < 0)) best = e is LayoutElement ? v : Math.Max(best, v);
            }
            return best >= 0 ? best : fallback;
        }

        public static float GetPreferredWidth(RectTransform rt) => Math.Max(GetMinWidth(rt), Pick(rt, e => e.preferredWidth, GroupSize(rt).x));
        public static float GetPreferredHeight(RectTransform rt) => Math.Max(GetMinHeight(rt), Pick(rt, e => e.preferredHeight, GroupSize(rt).y));
        public static float GetMinWidth(RectTransform rt) => Pick(rt, e => e.minWidth, 0f);
        public static float GetMinHeight(RectTransform rt) => Pick(rt, e => e.minHeight, 0f);

        private static Vector2 GroupSize(RectTransform rt)
        {
            LayoutGroup g = rt.GetComponent<LayoutGroup>();
            return g != null && g.enabled ? g.Preferred() : Vector2.zero;
        }
    }

    /// <summary>A plain layout pass: fitters take their preferred size, groups arrange their children, depth first.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Fit(layoutRoot);
            Arrange(layoutRoot);
        }

        private static void Fit(RectTransform rt)
        {
            foreach (Transform child in rt) if (child is RectTransform c) Fit(c);
            ContentSizeFitter f = rt.GetComponent<ContentSizeFitter>();
            if (f == null || !f.enabled) return;
            if (f.horizontalFit != ContentSizeFitter.FitMode.Unconstrained)
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, f.horizontalFit == ContentSizeFitter.FitMode.MinSize ? LayoutUtility.GetMinWidth(rt) : LayoutUtility.GetPreferredWidth(rt));
            if (f.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, f.verticalFit == ContentSizeFitter.FitMode.MinSize ? LayoutUtility.GetMinHeight(rt) : LayoutUtility.GetPreferredHeight(rt));
        }

        private static void Arrange(RectTransform rt)
        {
            LayoutGroup g = rt.GetComponent<LayoutGroup>();
            if (g != null && g.enabled) g.Arrange();
            foreach (Transform child in rt) if (child is RectTransform c) Arrange(c);
        }
    }
}
