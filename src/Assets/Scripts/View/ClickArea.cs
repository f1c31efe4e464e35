using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LeastCount.View;

/// <summary>Turns a graphic into a click target: a left click calls <see cref="OnClick"/>, a right
/// click <see cref="OnRightClick"/>.</summary>
public sealed class ClickArea : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    public Action OnClick, OnRightClick;
    private Graphic graphic;
    private Color tint = Color.clear;   // shown while hovered; clear for none

    /// <summary>An invisible clickable rect under <paramref name="parent"/> that shows a faint
    /// <paramref name="color"/> while hovered.</summary>
    public static ClickArea Create(Transform parent, Vector2 size, Vector2 pos, Color color, Action onClick)
    {
        var img = UI.MakeImage("ClickArea", parent, size, pos, Color.clear, 12, true);
        var area = img.gameObject.AddComponent<ClickArea>();
        // Only the colour's hue is kept. Alpha is forced to 0.12 so the hover tint stays faint,
        // and being above zero it also switches hover tinting on.
        area.tint = new Color(color.r, color.g, color.b, 0.12f);
        area.OnClick = onClick;
        return area;
    }

    /// <summary>
    /// May be null if the object carries no Graphic; the hover handlers check for that.
    /// </summary>
    private void Awake() => graphic = GetComponent<Graphic>();

    public void OnPointerClick(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left) OnClick?.Invoke();
        else if (e.button == PointerEventData.InputButton.Right) OnRightClick?.Invoke();
    }

    /// <summary>
    /// Areas with a zero-alpha tint never touch their graphic's colour. Exit puts back clear, which
    /// matches the clear image Create makes.
    /// </summary>
    public void OnPointerEnter(PointerEventData e) { if (tint.a > 0 && graphic != null) graphic.color = tint; }
    public void OnPointerExit(PointerEventData e) { if (tint.a > 0 && graphic != null) graphic.color = Color.clear; }
}
