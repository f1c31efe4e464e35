using UnityEngine;
using UnityEngine.EventSystems;

namespace LeastCount.View;

/// <summary>Swells and wobbles a control while hovered; it owns the control's scale, which rests at
/// <see cref="BaseScale"/>.</summary>
public sealed class HoverWobble : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>The resting scale; it may be changed every frame.</summary>
    public float BaseScale = 1f;
    private Spring scale, tilt;
    private bool hover;

    public static HoverWobble Add(Component target, float baseScale)
    {
        var w = target.gameObject.GetComponent<HoverWobble>();
        if (w == null) w = target.gameObject.AddComponent<HoverWobble>();
        // Reuses a component already on the object so two wobbles never fight over one scale, and
        // starts the spring at the resting scale so a new control does not grow in from zero.
        w.BaseScale = w.scale.Value = baseScale;
        return w;
    }

    /// <summary>A one-off pop.</summary>
    public void Kick()
    {
        // Kicks add to whatever velocity the springs already have, so repeated kicks stack.
        scale.Velocity += 4f;
        tilt.Velocity += Random.value < 0.5f ? -120f : 120f;
    }

    public void OnPointerEnter(PointerEventData e) { hover = true; tilt.Velocity += 60f; }
    public void OnPointerExit(PointerEventData e) => hover = false;
    private void OnDisable() => hover = false;

    private void Update()
    {
        // Unscaled time keeps the wobble moving while the game is paused at a time scale of zero.
        float dt = Time.unscaledDeltaTime;
        if (dt <= 0) return;
        scale.Step(BaseScale * (hover ? 1.08f : 1f), 300, 16, dt);
        tilt.Step(0, 260, 9, dt);
        // Only x and y are driven; z stays 1.
        transform.localScale = new Vector3(scale.Value, scale.Value, 1f);
        transform.localEulerAngles = new Vector3(0, 0, tilt.Value);
    }
}
