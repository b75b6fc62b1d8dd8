// Stand-in for Unity's UI (UnityEngine.RectTransform, UnityEngine.UI, UnityEngine.EventSystems): layout values
// and widgets as value holders; a button's click is its onClick.Invoke().
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        /// <summary>
        /// Anchors, anchored position and size start at zero here, while a new Unity RectTransform
        /// has centred anchors and a 100 by 100 size.
        /// </summary>
        [SerializeField] private Vector2 m_AnchorMin, m_AnchorMax, m_Pivot = new Vector2(0.5f, 0.5f), m_AnchoredPosition, m_SizeDelta;

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform rect)
            {
                m_AnchorMin = rect.m_AnchorMin;
                m_AnchorMax = rect.m_AnchorMax;
                m_Pivot = rect.m_Pivot;
                m_AnchoredPosition = rect.m_AnchoredPosition;
                m_SizeDelta = rect.m_SizeDelta;
            }
        }

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        /// <summary>
        /// rect takes its size from sizeDelta alone, so anchors never stretch it here, unlike
        /// Unity, which adds the parent's size times the anchor spread.
        /// </summary>
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

        /// <summary>Offsets of the corners from the anchors, kept in sizeDelta and anchoredPosition as Unity does.</summary>
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - new Vector2(m_SizeDelta.x * m_Pivot.x, m_SizeDelta.y * m_Pivot.y);
            set
            {
                Vector2 max = offsetMax;
                m_SizeDelta = max - value;
                m_AnchoredPosition = value + new Vector2(m_SizeDelta.x * m_Pivot.x, m_SizeDelta.y * m_Pivot.y);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + new Vector2(m_SizeDelta.x * (1f - m_Pivot.x), m_SizeDelta.y * (1f - m_Pivot.y));
            set
            {
                Vector2 min = offsetMin;
                m_SizeDelta = value - min;
                m_AnchoredPosition = min + new Vector2(m_SizeDelta.x * m_Pivot.x, m_SizeDelta.y * m_Pivot.y);
            }
        }

        /// <summary>The rectangle in local space: the size of an unstretched rect is its sizeDelta.</summary>
        public Rect rect => new Rect(-m_Pivot.x * m_SizeDelta.x, -m_Pivot.y * m_SizeDelta.y, m_SizeDelta.x, m_SizeDelta.y);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();
        public void AddListener(Action call) => _listeners.Add(call);
        public void Invoke() { foreach (Action call in _listeners.ToArray()) call(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> _listeners = new List<Action<T>>();
        public void AddListener(Action<T> call) => _listeners.Add(call);
        public void Invoke(T value) { foreach (Action<T> call in _listeners.ToArray()) call(value); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Button : EventSystems.UIBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>
        /// This is only a stored flag: onClick.Invoke() runs the listeners either way, while
        /// Unity's Button sends no click when it is not interactable.
        /// </summary>
        public bool interactable = true;
    }

    /// <summary>
    /// This class is empty, so nothing is clipped, unlike Unity's RectMask2D, which clips its
    /// children's graphics to its rect.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : EventSystems.UIBehaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : EventSystems.UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform viewport, content;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class GridLayoutGroup : EventSystems.UIBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize, spacing;
        public Constraint constraint;
        public int constraintCount;
        public TextAnchor childAlignment;
        public RectOffset padding = new RectOffset();
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit;
    }
}
