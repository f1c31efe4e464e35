/*
 * Draws a clickable UI button from a tinted gradient image, a coloured frame and a shadowed label,
 * and handles its pointer events. Pointer handlers set the hover and down flags. Refresh turns
 * those flags, plus interactable and colour, into tints. Update steps a scale spring toward a
 * target picked from the same flags every frame. Clicks and hover entry also kick the spring's
 * velocity to make a bounce. Create must be used to build one, because it sets the image, frame
 * and label fields that Refresh and the label property rely on.
 */
using System;
using System.Collections.Generic;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LeastCount.View;

/// <summary>A felt button. Hover scales it up and brightens the rim; press sinks it in.</summary>
public sealed class ButtonView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
{
    private Image bg, frame;
    private Text label;
    /// <summary>
    /// Refresh recolours every entry here to the frame colour.
    /// </summary>
    private readonly List<Image> studs = new();   // coloured like the frame
    private Color color;
    private Action onClick;
    private bool interactable = true;
    private bool hover, down;
    /// <summary>
    /// Value is the current uniform scale; Velocity is pushed by pointer events.
    /// </summary>
    private Spring scale;
    private static readonly Color Cream = new(0.97f, 0.91f, 0.78f);

    public static ButtonView Create(Transform parent, string text, Vector2 size, Vector2 pos,
        Color color, Action onClick, int fontSize = 24)
    {
        var img = UI.MakeImage("Button " + text, parent, size, pos, color, 12, true);
        img.sprite = UI.Gradient(12);
        img.type = Image.Type.Sliced;
        UI.AddShadow(img, new Color(0, 0, 0, 0.5f), new Vector2(0, -4));
        var view = img.gameObject.AddComponent<ButtonView>();
        view.bg = img;
        view.frame = UI.AddFrame(img, color, 3, 9, 2);
        // This second frame is not kept in a field, so Refresh never recolours it.
        UI.AddFrame(img, new Color(0, 0, 0, 0.55f), 0, 12, 1);  // the rim shadow
        view.color = color;
        view.onClick = onClick;
        view.label = UI.MakeText("Label", img.transform, text, fontSize, Color.white, size, Vector2.zero,
            TextAnchor.MiddleCenter, FontStyle.Bold);
        UI.AddShadow(view.label, new Color(0, 0, 0, 0.6f), new Vector2(0, -2));
        // Start at rest at full size, so no scale animation plays on creation.
        view.scale.Value = 1f;
        view.Refresh();
        return view;
    }

    /// <summary>Replace the click action.</summary>
    public void SetAction(Action action)
    {
        onClick = action;
    }

    public string Label { get => label.text; set => label.text = value; }

    public Color Color
    {
        get => color;
        set { color = value; Refresh(); }
    }

    public bool Interactable
    {
        get => interactable;
        set { interactable = value; Refresh(); }
    }

    /// <summary>Setting it flips the object's active flag directly. Becoming visible pops
    /// it in.</summary>
    public bool Visible
    {
        get => gameObject.activeSelf;
        set
        {
            // Skipping the no-change case stops an already-visible button from popping again.
            if (value == gameObject.activeSelf) return;
            gameObject.SetActive(value);
            if (value) UiPop.Play(gameObject, 0, 14f, 0.24f);
        }
    }

    private void Refresh()
    {
        // Guards setters that call Refresh before Create has assigned the images.
        if (bg == null) return;
        if (!interactable)
        {
            bg.color = new Color(0.16f, 0.16f, 0.18f, 0.95f);
            frame.color = new Color(0.4f, 0.4f, 0.43f, 0.6f);
            foreach (var t in studs) t.color = frame.color;
            label.color = new Color(Cream.r, Cream.g, Cream.b, 0.35f);
            return;
        }
        // Hovering raises the body from 0.42 to 0.525 of the base colour; for example, a red
        // channel of 0.8 goes from 0.336 to 0.42.
        float k = hover ? 1.25f : 1f;
        bg.color = new Color(color.r * 0.42f * k, color.g * 0.42f * k, color.b * 0.42f * k, 1f);
        frame.color = hover ? Color.Lerp(color, Color.white, 0.35f) : color;
        foreach (var t in studs) t.color = frame.color;
        label.color = Cream;
    }

    public void OnPointerEnter(PointerEventData e) { hover = true; if (interactable) scale.Velocity += 2; Refresh(); }
    /// <summary>
    /// Clearing down here makes a press that leaves the button stop the sunken scale.
    /// </summary>
    public void OnPointerExit(PointerEventData e) { hover = false; down = false; Refresh(); }
    public void OnPointerDown(PointerEventData e) => down = true;
    public void OnPointerUp(PointerEventData e) => down = false;

    public void OnPointerClick(PointerEventData e)
    {
        // Right and middle clicks, and clicks on a disabled button, do nothing.
        if (!interactable || e.button != PointerEventData.InputButton.Left) return;
        scale.Velocity -= 3; onClick?.Invoke();
    }

    /// <summary>Fire the action as if clicked. For buttons driven from the keyboard.</summary>
    public void Press() => onClick?.Invoke();
    /// <summary>
    /// Resets the flags and the spring so that a re-enabled button starts at normal size with no
    /// leftover hover.
    /// </summary>
    private void OnDisable() { hover = down = false; scale.Value = 1f; scale.Velocity = 0f; transform.localScale = Vector3.one; }

    private void Update()
    {
        // Unscaled time keeps the animation running when the game's time scale is zero.
        float dt = Time.unscaledDeltaTime;
        if (dt <= 0) return;
        // Pressing takes priority over hovering: 0.94 when held, 1.06 when hovered, and 1 when
        // idle or disabled.
        float target = !interactable ? 1f : down ? 0.94f : hover ? 1.06f : 1f;
        scale.Step(target, 500, 22, dt);
        transform.localScale = new Vector3(scale.Value, scale.Value, 1f);
    }
}
