using System;
using System.Collections.Generic;
using System.Linq;
using LeastCount.Core;
using UnityEngine;

namespace LeastCount.View;

/// <summary>What the tutorial points at, found afresh each time it is asked: tagged controls,
/// their children, or cards on the table.</summary>
public sealed class Target
{
    /// <summary>
    /// Called anew on every Rects, so the target follows controls and cards as they appear, move or
    /// go. Nothing is cached.
    /// </summary>
    private readonly Func<IEnumerable<RectTransform>> find;

    private Target(Func<IEnumerable<RectTransform>> find) { this.find = find; }

    /// <summary>The control tagged <paramref name="id"/> in <see cref="UiAnchors"/>.</summary>
    public static Target Anchor(string id) => new(() => new[] { UiAnchors.Get(id) });

    /// <summary>
    /// The ids are looked up only when Rects is enumerated. Any null a lookup gives is dropped
    /// there.
    /// </summary>
    public static Target Anchors(string[] ids) => new(() => ids.Select(UiAnchors.Get));

    /// <summary>The children of the control tagged <paramref name="id"/>.</summary>
    public static Target Children(string id) => new(() =>
        UiAnchors.Get(id) is RectTransform r ? r.Cast<Transform>().Select(t => t as RectTransform) : Enumerable.Empty<RectTransform>());

    /// <summary>The views of the cards <paramref name="cards"/> returns.</summary>
    public static Target Cards(TableView table, Func<IEnumerable<Card>> cards) =>
        new(() => (cards() ?? Enumerable.Empty<Card>()).Select(table.CardRect));

    /// <summary>The views of the player's hand.</summary>
    public static Target Hand(TableView table, Func<Game> game) => Cards(table, () => game()?.Hand);

    /// <summary>The target's rects that exist and are showing now.</summary>
    public IEnumerable<RectTransform> Rects() => find().Where(r => r != null && r.gameObject.activeInHierarchy);
}
