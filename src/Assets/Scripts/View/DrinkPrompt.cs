using System;
using System.Collections.Generic;
using LeastCount.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View;

/// <summary>
/// The prompt to buy a drink: a named card per drink with its effect and a pour button,
/// plus a button to decline.
/// </summary>
public static class DrinkPrompt
{
    static GameObject open;
    static Action<DrinkDef> answer;

    /// <summary>Whether a prompt is currently shown.</summary>
    public static bool IsOpen => open != null;

    /// <summary>A drink's accent colour by the moment it applies at - the prompt's accents and the pours take it.</summary>
    public static Color ColorFor(DrinkDef d) => d.Moment == DrinkMoment.Round
        ? new Color(0.96f, 0.68f, 0.32f)
        : new Color(0.42f, 0.86f, 0.84f);

    /// <summary>
    /// Builds a prompt of the purchasable drinks, each with its name, effect and a pour, plus a
    /// no; reports the pick through <paramref name="onPick"/> (null for no).
    /// </summary>
    public static void Show(Transform parent, string subtitle, IList<DrinkDef> drinks,
        Action<DrinkDef> onPick)
    {
        // Only one prompt exists at a time. A prompt still showing is dropped without its callback
        // being called.
        Close();
        answer = onPick;
        // Everything else hangs under this backdrop, so destroying it removes the whole prompt.
        open = UI.MakeImage("DrinkDim", parent, new Vector2(8000, 8000), Vector2.zero,
            new Color(0, 0, 0, 0.55f)).gameObject;

        int cards = drinks.Count;
        // Cards are 300 wide with 22 between them plus an 80 margin, never under 680. Three cards
        // give 900 + 44 + 80 = 1024; one card gives 380, so 680.
        float w = Mathf.Max(680, cards * 300 + (cards - 1) * 22 + 80);
        // An empty drink list falls back to gold.
        Color accent = cards > 0 ? ColorFor(drinks[0]) : Palette.Gold;
        Image face = UI.MakeImage("Drink", open.transform, new Vector2(w, 470), Vector2.zero,
            new Color(0.08f, 0.07f, 0.09f, 0.98f), 20, false);
        UI.Dress(face, new Color(accent.r, accent.g, accent.b, 0.85f), true, 20);
        UiAnchors.Tag(face, "prompt.drink");
        WindowFx.Attach(open, face.rectTransform, 0.9f);

        UI.MakeText("Title", face.transform, "Buy a Round", 40, Palette.Gold,
            new Vector2(w - 40, 50), new Vector2(0, 180));
        var sub = MixedText.Make("Sub", face.transform, 21, new Color(1, 1, 1, 0.7f),
            w - 40, Vector2.zero);
        sub.Set(subtitle);
        ((RectTransform)sub.transform).anchoredPosition = new Vector2(0, 136 + sub.Height / 2);

        for (int i = 0; i < cards; i++)
        {
            DrinkDef d = drinks[i];
            Color colour = ColorFor(d);
            // Centres the row, 322 apart (card plus gap). Three cards sit at -322, 0 and 322.
            float x = (i - (cards - 1) / 2f) * 322;
            Image card = UI.MakeImage("Tile", face.transform, new Vector2(300, 210), new Vector2(x, 0),
                new Color(0.12f, 0.11f, 0.13f, 0.95f), 14, false);
            UI.Dress(card, new Color(colour.r, colour.g, colour.b, 0.7f), false, 14);
            UI.MakeText("Name", card.transform, d.Name, 27, colour,
                new Vector2(270, 34), new Vector2(0, 77));
            MixedText.Make("Desc", card.transform, 17, new Color(1, 1, 1, 0.82f),
                270, new Vector2(0, 47)).Set(d.Description);

            DrinkDef pick = d;
            UiAnchors.Tag(ButtonView.Create(card.transform, "Pour", new Vector2(150, 44), new Vector2(0, -71),
                new Color(colour.r * 0.8f, colour.g * 0.8f, colour.b * 0.8f),
                () => Answer(pick), 21), UiAnchors.Pour(d.Id));
            HoverWobble.Add(card, 1f);
        }

        UiAnchors.Tag(ButtonView.Create(face.transform, "No Thanks", new Vector2(220, 52), new Vector2(0, -190),
            new Color(0.35f, 0.36f, 0.4f), () => Answer(null), 21), "prompt.none");
    }

    /// <summary>Records the pick (null for no) and dismisses the prompt.</summary>
    public static void Answer(DrinkDef d)
    {
        // The callback is taken before Close clears it and is run after the prompt is gone. That
        // way the callback can open a fresh prompt without it being destroyed at once.
        var done = answer;
        Close();
        done?.Invoke(d);
    }

    /// <summary>Dismisses the prompt.</summary>
    public static void Close()
    {
        // Destroy only takes effect at the end of the frame. Nulling the field makes IsOpen false
        // immediately.
        if (open != null) UnityEngine.Object.Destroy(open);
        open = null;
        answer = null;
    }
}
