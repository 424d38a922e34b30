// Stand-in for the Unity engine and its UI packages (uGUI, EventSystems, Events, TextMeshPro),
// written from the game's calls. UI rects live in screen pixels: a RectTransform's position is its
// pivot on the screen. Text keeps what is set; its measured size is a simple line estimate.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        /// <summary>
        /// Anchors are ignored here: anchoredPosition is just localPosition, and the offsets, rect
        /// and size come only from sizeDelta and pivot, whereas Unity measures from the anchor
        /// reference point and adds the anchor spread to the size.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta = new Vector2(size, sizeDelta.y);
            else sizeDelta = new Vector2(sizeDelta.x, size);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in screen pixels.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // These corners ignore rotation and scale, unlike Unity's, which go through the full
            // world transform.
            Rect r = rect;
            Vector3 p = position;
            fourCornersArray[0] = new Vector3(p.x + r.x, p.y + r.y, p.z);
            fourCornersArray[1] = new Vector3(p.x + r.x, p.y + r.yMax, p.z);
            fourCornersArray[2] = new Vector3(p.x + r.x + r.width, p.y + r.yMax, p.z);
            fourCornersArray[3] = new Vector3(p.x + r.x + r.width, p.y + r.y, p.z);
        }

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (other is RectTransform rt)
            {
                rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = pivot; rt.sizeDelta = sizeDelta;
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // The camera argument is ignored, while Unity uses it to map the point on canvases
            // that are not screen-space overlay.
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }
    }

}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }

    public interface IEventSystemHandler { }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [SerializeField] private Color _color = Color.white;

        public virtual Color color { get => _color; set => _color = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class RectMask2D : MonoBehaviour { }

    public class GraphicRaycaster : MonoBehaviour { }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    /// <summary>A click on the button runs its onClick listeners while it is interactable.</summary>
    public class Button : Selectable, EventSystems.IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        private readonly ButtonClickedEvent _onClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick => _onClick;

        public void OnPointerClick(EventSystems.PointerEventData eventData)
        {
            // Any pointer button counts here, while Unity's Button reacts only to the left button.
            if (isActiveAndEnabled && interactable) _onClick.Invoke();
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public RectTransform handleRect;
        public Direction direction;
        public float value;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        /// <summary>
        /// A plain field in this stub, so setting it scrolls nothing, unlike Unity, where it moves
        /// the content.
        /// </summary>
        public float verticalNormalizedPosition;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        [SerializeField] private string _text = "";
        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public bool enableAutoSizing;
        public bool richText = true;
        public int maxVisibleLines = 99999;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;

        public virtual string text { get => _text; set => _text = value ?? ""; }

        public float preferredHeight => GetPreferredValues(_text, (transform as RectTransform)?.sizeDelta.x ?? 0f, 0f).y;

        /// <summary>
        /// Empty here, while TextMeshPro rebuilds the text mesh and its layout.
        /// </summary>
        public void ForceMeshUpdate() { }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        /// <summary>An estimate: half an em a character, 1.2 em a line, wrapped at the width given.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float charWidth = fontSize * 0.5f, lineHeight = fontSize * 1.2f;
            int lines = 0;
            float widest = 0f;
            foreach (string line in (text ?? "").Split('\n'))
            {
                float w = line.Length * charWidth;
                widest = Mathf.Max(widest, w);
                lines += width > 0f && textWrappingMode == TextWrappingModes.Normal ? Math.Max(1, (int)Math.Ceiling(w / width)) : 1;
            }
            return new Vector2(width > 0f ? Mathf.Min(widest, width) : widest, lines * lineHeight);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
