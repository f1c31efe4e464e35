using System.Collections.Generic;
using LeastCount.Core;
using UnityEngine;

namespace LeastCount.View;

/// <summary>
/// Controls by string id, so the tutorial can point at them and press them: a control is
/// tagged when built, and the helpers name the ids of the per-index ones.
/// </summary>
public static class UiAnchors
{
    /// <summary>
    /// Holds the component itself, so a destroyed control stays a key until its id is tagged again.
    /// Get sees it as null through Unity's overloaded equality for destroyed objects.
    /// </summary>
    static readonly Dictionary<string, Component> tagged = new();

    /// <summary>Remembers <paramref name="c"/> under <paramref name="id"/>, replacing any earlier one.</summary>
    public static void Tag(Component c, string id) => tagged[id] = c;

    /// <summary>The control tagged <paramref name="id"/>; null when there is none, it is destroyed,
    /// or it is not active in the hierarchy.</summary>
    public static RectTransform Get(string id) =>
        tagged.TryGetValue(id, out var c) && c != null && c.gameObject.activeInHierarchy ? c.transform as RectTransform : null;

    /// <summary>
    /// All ids share one dictionary, so no two helpers may produce the same string. "lounge.3" is
    /// the table, while "lounge.3.name" and "lounge.3.ware.0" hang under it.
    /// </summary>
    public static string Seat(int seat) => "seat." + seat;
    public static string LedgerRow(int row) => "ledger." + row;
    public static string Drink(int slot) => "drink." + slot;
    public static string Relic(int slot) => "relic." + slot;
    public static string ResultRow(int playerId) => "results." + playerId;
    public static string LoungeTable(int botId) => "lounge." + botId;
    public static string LoungeName(int botId) => "lounge." + botId + ".name";
    public static string LoungeHp(int botId) => "lounge." + botId + ".hp";
    public static string Ware(int botId, int wareIndex) => "lounge." + botId + ".ware." + wareIndex;
    public static string Buy(int botId, int wareIndex) => "lounge." + botId + ".buy." + wareIndex;
    public static string Offer(int index) => "house." + index;
    public static string OfferBuy(int index) => "house." + index + ".buy";
    public static string Pour(string drinkId) => "pour." + drinkId;
    public static string Cleanse(int index) => "cleanse." + index;
    /// <summary>
    /// Rank and Suit go in by their enum names, so renaming a member changes the id.
    /// </summary>
    public static string ViewerCard(Rank r, Suit s) => "viewer." + r + "." + s;
}
