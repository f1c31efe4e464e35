using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View;

/// <summary>Relic portraits.</summary>
public static class RelicArt
{
    /// <summary>The portrait of relic <paramref name="relicId"/>, or null.</summary>
    public static Sprite For(string relicId) => null;   // no relic art exists yet: callers fall back to words

    /// <summary>The relic's portrait as an image under <paramref name="parent"/>, or null when it has none.</summary>
    public static Image Add(Transform parent, string relicId, Vector2 size, Vector2 pos = default)
    {
        // `For` always returns null, so this always returns null and callers draw their own
        // fallback.
        var art = For(relicId);
        if (art == null) return null;
        var img = UI.MakeImage("Art", parent, size, pos, Color.white);
        img.sprite = art;
        // Aspect is preserved so non-square art is fitted inside `size` rather than stretched.
        img.preserveAspect = true;
        return img;
    }
}
