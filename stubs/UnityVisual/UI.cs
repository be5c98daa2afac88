// Stand-in for the Unity UI module: canvases, graphics, selectables, scroll views and layout fitting that keep their settings and draw nothing.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed partial class Canvas
    {
        // The canvas nearest the root among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas canvas = t.GetComponent<Canvas>();
                    if (canvas != null) root = canvas;
                }
                return root;
            }
        }

        // Layout is applied when it is set, so there is nothing pending to bring up to date.
        public static void ForceUpdateCanvases() { }
    }

    public sealed partial class CanvasGroup
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic
    {
        private static Material defaultMaterial;
        private Material m_Material;

        public RectTransform rectTransform => transform as RectTransform;

        // The nearest canvas among this object and its parents.
        public Canvas canvas => GetComponentInParent<Canvas>();

        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;

        // Without a material of its own, a graphic uses the shared default UI material.
        public virtual Material material
        {
            get
            {
                if (m_Material != null) return m_Material;
                // This stub builds the default on the Sprites/Default shader. Unity's default UI
                // material uses the UI/Default shader.
                if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Default UI Material" };
                return defaultMaterial;
            }
            set => m_Material = value;
        }
    }

    public partial class Image
    {
        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public partial class RawImage
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
    }

    public partial class Selectable
    {
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
        };
    }

    public partial class Scrollbar
    {
        public Direction direction { get; set; } = Direction.LeftToRight;
        public RectTransform handleRect { get; set; }
    }

    public partial class ScrollRect
    {
        private float m_VerticalNormalizedPosition = 1f;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; } = ScrollbarVisibility.Permanent;

        // 1 shows the top of the content, 0 its bottom; setting it moves a top-pivoted content by its overflow.
        public float verticalNormalizedPosition
        {
            get => m_VerticalNormalizedPosition;
            set
            {
                m_VerticalNormalizedPosition = Mathf.Clamp01(value);
                if (content == null) return;
                RectTransform view = viewport != null ? viewport : transform as RectTransform;
                float overflow = Mathf.Max(0f, content.rect.height - (view != null ? view.rect.height : 0f));
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - m_VerticalNormalizedPosition) * overflow);
            }
        }

        /// <summary>
        /// Empty here, because this stub keeps no scroll velocity. In Unity it sets the scroll
        /// view's velocity to zero.
        /// </summary>
        public void StopMovement() { }

        /// <summary>
        /// This stub ignores the event. Unity's scroll view moves its content by the scroll delta
        /// times scrollSensitivity.
        /// </summary>
        public virtual void OnScroll(PointerEventData data) { }
    }

    public partial class ContentSizeFitter
    {
        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        // Sizes the rectangle to the preferred size of the text on the same object, on the axes that ask for it.
        internal void SetLayout()
        {
            var rect = transform as RectTransform;
            var text = GetComponent<TMPro.TMP_Text>();
            if (rect == null || text == null) return;
            // Only PreferredSize is handled, and only from TMP text. Unity also applies MinSize
            // and reads sizes from any layout element on the object.
            if (horizontalFit == FitMode.PreferredSize)
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x);
            if (verticalFit == FitMode.PreferredSize)
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, text.GetPreferredValues(text.text, rect.rect.width, float.PositiveInfinity).y);
        }
    }

    public partial class LayoutElement
    {
        public bool ignoreLayout { get; set; }
    }

    public static partial class LayoutRebuilder
    {
        // Applies the size fitters under the root, deepest first.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            ContentSizeFitter[] fitters = layoutRoot.GetComponentsInChildren<ContentSizeFitter>();
            for (int i = fitters.Length - 1; i >= 0; i--)
                if (fitters[i].isActiveAndEnabled) fitters[i].SetLayout();
        }
    }
}
