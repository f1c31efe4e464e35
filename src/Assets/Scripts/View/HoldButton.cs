using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LeastCount.View
{
    /// <summary>
    /// Reports its own left-button presses and releases, on any control rather
    /// than only a button.
    /// </summary>
    public sealed class HoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Invoked with true on a left-button press and false on its release. Other buttons are
        /// ignored, and a null listener makes both events no-ops.
        /// </summary>
        public Action<bool> Held;

        public void OnPointerDown(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
            {
                Held?.Invoke(true);
            }
        }

        public void OnPointerUp(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
            {
                Held?.Invoke(false);
            }
        }
    }
}
