// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events), TextMeshPro
// (TMPro) and the input system's mouse (UnityEngine.InputSystem). Nothing is drawn: rectangles are
// worked out from anchors, pivot, position and size, with the root canvas covering the screen.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);

        // The rectangle in screen pixels, origin bottom left; a root, or one under a plain Transform, is the screen.
        internal Rect ScreenRect()
        {
            // Unlike Unity, this rectangle never reads Canvas.scaleFactor, the CanvasScaler
            // settings, localScale or rotation. In Unity these size and place the rectangle.
            if (!(parent is RectTransform outer)) return new Rect(0, 0, Screen.width, Screen.height);
            Rect area = outer.ScreenRect();
            Vector2 low = new Vector2(area.x + area.width * anchorMin.x, area.y + area.height * anchorMin.y);
            Vector2 high = new Vector2(area.x + area.width * anchorMax.x, area.y + area.height * anchorMax.y);
            Vector2 size = high - low + sizeDelta;
            Vector2 at = new Vector2(low.x + (high.x - low.x) * pivot.x, low.y + (high.y - low.y) * pivot.y) + anchoredPosition;
            return new Rect(at.x - size.x * pivot.x, at.y - size.y * pivot.y, size.x, size.y);
        }
        public Rect rect { get { Rect r = ScreenRect(); return new Rect(-r.width * pivot.x, -r.height * pivot.y, r.width, r.height); } }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => rect.ScreenRect().Contains(screenPoint);
        /// <summary>
        /// The camera argument is ignored, so the point is always tested as if on an overlay
        /// canvas. Unity projects through the camera for camera-space and world-space canvases.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera camera) => RectangleContainsScreenPoint(rect, screenPoint);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public float scaleFactor = 1;
    }
    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// The event system becomes current in Awake and is never cleared. Unity tracks current
        /// through OnEnable and OnDisable, so here a disabled or destroyed event system stays
        /// current.
        /// </summary>
        void Awake() => current = this;
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
    public sealed class PointerEventData
    {
        public Vector2 position;
        public PointerEventData(EventSystem eventSystem) { }
    }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class MaskableGraphic : Graphic { }
    public sealed class Image : MaskableGraphic { }
    public sealed class RawImage : MaskableGraphic { }
    public sealed class GraphicRaycaster : UIBehaviour { }

    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor;
    }
    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode;
    }
    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors;
        public Navigation navigation;
    }
    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();
    }
    public sealed class InputField : Selectable { }
}

namespace UnityEngine.InputSystem
{
    public sealed class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
    public sealed class Mouse
    {
        /// <summary>
        /// This mouse is never null, and its position changes only when its value field is
        /// assigned. The Input System's Mouse.current is null when there is no mouse, and it
        /// follows the device.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public sealed class TMP_FontAsset : Object { }
    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; } = new TMP_FontAsset { name = "Default font" };
    }
    public enum TextAlignmentOptions { TopLeft, Center }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36;
        public bool richText = true;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
    }
    public sealed class TextMeshProUGUI : TMP_Text { }

    public sealed class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public sealed class OnChangeEvent : UnityEvent<string> { }
        string value = "";
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public int characterLimit;
        public LineType lineType;
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public bool isFocused { get; private set; }
        public string text
        {
            get => value;
            set
            {
                string limited = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value ?? "";
                if (limited == this.value) return;
                this.value = limited;
                if (textComponent) textComponent.text = limited;
                onValueChanged.Invoke(limited);
            }
        }
        /// <summary>
        /// Focus is taken at once. TextMeshPro defers activation to its next update, so there
        /// isFocused is still false right after this call.
        /// </summary>
        public void ActivateInputField() { isFocused = true; if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
        public void DeactivateInputField()
        {
            isFocused = false;
            if (EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null);
        }
    }
}
