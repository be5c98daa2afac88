// Stand-in for the Unity engine: RectTransform, a transform laid out by anchors, pivot and size in its parent's rect.
namespace UnityEngine
{
    public sealed partial class RectTransform
    {
        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        private Rect ParentRect => m_Parent is RectTransform p ? p.rect : default;

        // The point in the parent's space that anchoredPosition is measured from.
        private Vector2 AnchorReference
        {
            get
            {
                Rect parentRect = ParentRect;
                Vector2 anchor = anchorMinValue + Vector2.Scale(anchorMaxValue - anchorMinValue, pivotValue);
                return parentRect.position + Vector2.Scale(parentRect.size, anchor);
            }
        }

        public Vector2 anchoredPosition
        {
            get => (Vector2)m_LocalPosition - AnchorReference;
            set
            {
                Vector2 reference = AnchorReference;
                m_LocalPosition = new Vector3(reference.x + value.x, reference.y + value.y, m_LocalPosition.z);
            }
        }

        public Vector2 anchorMin
        {
            get => anchorMinValue;
            set
            {
                Vector2 keep = anchoredPosition;
                anchorMinValue = value;
                anchoredPosition = keep;
            }
        }

        public Vector2 anchorMax
        {
            get => anchorMaxValue;
            set
            {
                Vector2 keep = anchoredPosition;
                anchorMaxValue = value;
                anchoredPosition = keep;
            }
        }

        public Vector2 pivot
        {
            get => pivotValue;
            set
            {
                Vector2 keep = anchoredPosition;
                pivotValue = value;
                anchoredPosition = keep;
            }
        }

        public Vector2 sizeDelta
        {
            get => sizeDeltaValue;
            set => sizeDeltaValue = value;
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMaxValue - anchorMinValue) + sizeDeltaValue;
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        // Edge offsets of the rect from its anchors: lower left and upper right.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDeltaValue, pivotValue);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDeltaValue -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivotValue);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDeltaValue, Vector2.one - pivotValue);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDeltaValue += change;
                anchoredPosition += Vector2.Scale(change, pivotValue);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 delta = sizeDeltaValue;
            delta[i] = size - ParentRect.size[i] * (anchorMaxValue[i] - anchorMinValue[i]);
            sizeDeltaValue = delta;
        }
    }
}
