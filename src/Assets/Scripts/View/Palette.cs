/*
 * Holds the game's fixed colours as static values built from 0 to 1 RGB parts, plus a
 * rarity-to-tint mapping in which Legendary reuses Gold and any rarity other than Uncommon, Rare
 * or Legendary falls back to light grey.
 */
using LeastCount.Core;
using UnityEngine;

namespace LeastCount.View;

/// <summary>The game's named colours: the felt, the cards, HP, the buttons and rarity tints.</summary>
public static class Palette
{
    // Colours: plain values (Gold is the #ffd27f of the markup).
    public static readonly Color Gold = new(1f, 0.824f, 0.498f);
    public static readonly Color Red = new(0.8f, 0.25f, 0.22f);
    public static readonly Color Green = new(0.3f, 0.68f, 0.36f);
    public static readonly Color Blue = new(0.3f, 0.5f, 0.85f);
    public static readonly Color Orange = new(0.96f, 0.6f, 0.25f);
    public static readonly Color Purple = new(0.6f, 0.4f, 0.85f);
    public static readonly Color Exchange = new(0.3f, 0.8f, 0.78f);
    public static readonly Color HpGood = new(0.35f, 0.78f, 0.4f);
    public static readonly Color HpLow = new(0.92f, 0.32f, 0.26f);
    /// <summary>
    /// Panel is the only translucent colour here: its alpha of 0.82 lets whatever lies beneath a
    /// panel show faintly through, while every other entry is opaque.
    /// </summary>
    public static readonly Color Panel = new(0.07f, 0.07f, 0.08f, 0.82f);
    public static readonly Color FeltDark = new(0.04f, 0.16f, 0.1f);
    public static readonly Color FeltLight = new(0.12f, 0.38f, 0.24f);
    public static readonly Color CardFace = new(0.97f, 0.95f, 0.9f);
    /// <summary>
    /// CardRed is not the general Red: at (0.78, 0.1, 0.12) it is darker and more saturated than
    /// Red's (0.8, 0.25, 0.22).
    /// </summary>
    public static readonly Color CardRed = new(0.78f, 0.1f, 0.12f);
    public static readonly Color CardBlack = new(0.1f, 0.1f, 0.12f);
    public static readonly Color BackRed = new(0.6f, 0.12f, 0.14f);
    public static readonly Color BackDark = new(0.32f, 0.06f, 0.08f);
    public static readonly Color Joker = new(0.55f, 0.3f, 0.8f);

    /// <summary>The tint of a relic's or joker's rarity.</summary>
    public static Color ForRarity(Rarity r) => r switch
    {
        Rarity.Uncommon => new Color(0.4f, 0.7f, 1f),
        Rarity.Rare => new Color(0.75f, 0.45f, 1f),
        Rarity.Legendary => Gold,
        _ => new Color(0.82f, 0.82f, 0.82f),
    };
}
