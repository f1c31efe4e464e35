using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View;

/// <summary>
/// A centred, dimmed prompt of coloured option buttons.
/// <see cref="Show"/> builds it; <see cref="Close"/> dismisses.
/// </summary>
public static class ChoicePrompt
{
    static GameObject open;
    static Action<int> answer;

    /// <summary>Whether a prompt is currently shown.</summary>
    public static bool IsOpen => open != null;

    /// <summary>Builds a prompt of coloured option buttons under <paramref name="parent"/> and
    /// reports the pick through <paramref name="onPick"/>.</summary>
    /// <param name="perRow">Buttons to a line.</param>
    /// <param name="buttonWidth">Button width in px; account for long labels.</param>
    /// <param name="contentHeight">Room reserved between the subtitle and the buttons.</param>
    /// <param name="content">Optional setup for that reserved room: handed the rect.</param>
    public static void Show(Transform parent, string title, string subtitle,
        IList<(string label, Color colour)> options, Action<int> onPick, int perRow = 4,
        float buttonWidth = 220, float contentHeight = 0, Action<RectTransform> content = null)
    {
        // Only one prompt exists at a time. A prompt still open is destroyed, and its callback is
        // dropped without an answer.
        Close();
        answer = onPick;
        open = UI.MakeImage("ChoiceDim", parent, new Vector2(8000, 8000), Vector2.zero,
            new Color(0, 0, 0, 0.55f)).gameObject;

        int count = options.Count;
        // Lines round up: 5 options at 4 per row give 2 lines, the first holding 4.
        int shown = Mathf.Min(perRow, count), lines = (count + perRow - 1) / perRow;
        // Width fits the widest line, with 16 px gaps and 80 px margin, but never below 640. Four
        // 220 px buttons give 880 + 48 + 80 = 1008.
        float w = Mathf.Max(640, shown * buttonWidth + (shown - 1) * 16 + 80);
        float h = 190 + lines * 72 + contentHeight;

        Image face = UI.MakeImage("Choice", open.transform, new Vector2(w, h), Vector2.zero,
            new Color(0.08f, 0.07f, 0.09f, 0.98f), 20, false);
        UI.Dress(face, new Color(Palette.Gold.r, Palette.Gold.g, Palette.Gold.b, 0.85f), true, 20);
        WindowFx.Attach(open, face.rectTransform, 0.9f);

        UI.MakeText("Title", face.transform, title, 40, Palette.Gold, new Vector2(w - 40, 50),
            new Vector2(0, h / 2 - 50));
        var sub = MixedText.Make("Sub", face.transform, 22, new Color(1, 1, 1, 0.75f),
            w - 60, Vector2.zero);
        sub.Set(subtitle);
        ((RectTransform)sub.transform).anchoredPosition = new Vector2(0, h / 2 - 104 + sub.Height / 2);

        if (content != null)
            content(UI.MakeRect("Content", face.transform, new Vector2(w - 60, contentHeight),
                new Vector2(0, h / 2 - 130 - contentHeight / 2)));

        float top = h / 2 - 160 - contentHeight - 28;
        for (int i = 0; i < count; i++)
        {
            int line = i / perRow, col = i % perRow;
            // A short last line is centred on its own count. With 5 options at 4 per row, the
            // fifth button sits alone at x = 0.
            int cols = Mathf.Min(perRow, count - line * perRow);
            float x = (col - (cols - 1) / 2f) * (buttonWidth + 16);
            // Copy the index, because the lambda would otherwise capture the single loop variable
            // and every button would report count.
            int pick = i;
            ButtonView.Create(face.transform, options[i].label, new Vector2(buttonWidth, 56),
                new Vector2(x, top - line * 72), options[i].colour, () => Answer(pick), 22);
        }
    }

    /// <summary>Records the pick and dismisses the prompt.</summary>
    public static void Answer(int index)
    {
        // Take the callback before Close clears it, and invoke it only after closing, so a handler
        // that opens another prompt doesn't have it torn down.
        var done = answer;
        Close();
        done?.Invoke(index);
    }

    /// <summary>Dismisses the prompt.</summary>
    public static void Close()
    {
        if (open != null) UnityEngine.Object.Destroy(open);
        // Destroy is deferred to the end of the frame, so clearing the field makes IsOpen false at
        // once.
        open = null;
        answer = null;
    }
}
