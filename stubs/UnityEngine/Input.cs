// Stand-in for Unity's EventSystems and Input System (Least Count runs without Unity): pointer interfaces and event data, and a mouse and keyboard the host presses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Pointer interfaces, event data and an event system are defined as in Unity, but nothing is
    /// rendered or raycast, and buttons and keys are pressed only through Press.
    /// </summary>
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system passed in is dropped here, whereas Unity keeps a reference to it on the
        /// event data.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public bool dragging { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        /// <summary>
        /// Always null here, whereas Unity gives the camera that took the press, which is null only
        /// for overlay canvases.
        /// </summary>
        public Camera pressEventCamera => null;
        public GameObject pointerEnter { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class BaseRaycaster : UIBehaviour { }
    public class BaseInputModule : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current => Object.FindAnyObjectByType<EventSystem>();
        /// <summary>Nothing is rendered, so nothing is hit.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
        /// <summary>
        /// Always false here, whereas Unity reports whether the pointer is over a UI object.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl<TValue> where TValue : struct
    {
        internal TValue value;
        public TValue ReadValue() => value;
    }

    public class ButtonControl : InputControl<float>
    {
        bool pressedNow;
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame => pressedNow;
        /// <summary>Pressed from now until the end of the next frame.</summary>
        public void Press() { pressedNow = isPressed = true; value = 1; }
        /// <summary>
        /// In Unity's Input System, isPressed stays true until the device reports a release. Here
        /// the button is released on its own at the first EndFrame after Press.
        /// </summary>
        internal void EndFrame() { if (pressedNow) { pressedNow = isPressed = false; value = 0; } }
    }

    public sealed class KeyControl : ButtonControl { }
    public sealed class Vector2Control : InputControl<Vector2> { }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public abstract class InputDevice
    {
        internal abstract IEnumerable<ButtonControl> Buttons { get; }
        internal void EndFrame() { foreach (var b in Buttons) b.EndFrame(); }
        internal void Clear() { foreach (var b in Buttons) { b.isPressed = false; b.EndFrame(); } }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new();
        internal override IEnumerable<ButtonControl> Buttons => Enumerable.Empty<ButtonControl>();
    }

    /// <summary>The host's mouse: never null; `click`/`rclick` press its buttons for a frame.</summary>
    public sealed class Mouse : Pointer
    {
        public static Mouse current { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();
        public ButtonControl middleButton { get; } = new();
        public Vector2Control scroll { get; } = new();
        internal override IEnumerable<ButtonControl> Buttons => new[] { leftButton, rightButton, middleButton };
    }

    /// <summary>The host's keyboard: never null; `key NAME` presses a key for a frame.</summary>
    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new();
        public KeyControl escapeKey { get; } = new();
        public KeyControl altKey { get; } = new();
        public KeyControl enterKey { get; } = new();
        public KeyControl spaceKey { get; } = new();
        public KeyControl tabKey { get; } = new();
        public KeyControl shiftKey { get; } = new();
        public KeyControl ctrlKey { get; } = new();
        public KeyControl f1Key { get; } = new();
        public KeyControl f12Key { get; } = new();

        internal override IEnumerable<ButtonControl> Buttons => new ButtonControl[] { escapeKey, altKey, enterKey, spaceKey, tabKey, shiftKey, ctrlKey, f1Key, f12Key };

        /// <summary>The key named (escape, alt, enter, space, tab, shift, ctrl, f1, f12), or null.</summary>
        public KeyControl Key(string name) => name?.ToLowerInvariant() switch
        {
            "escape" or "esc" => escapeKey, "alt" => altKey, "enter" or "return" => enterKey, "space" => spaceKey,
            "tab" => tabKey, "shift" => shiftKey, "ctrl" or "control" => ctrlKey, "f1" => f1Key, "f12" => f12Key, _ => null
        };
    }
}
