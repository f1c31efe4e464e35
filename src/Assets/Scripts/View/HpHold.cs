using System.Collections.Generic;
using LeastCount.Core;

namespace LeastCount.View;

/// <summary>
/// Holds back the end-of-round HP change of each player (0 = you, 1-4 = the seats) until the
/// results animation reaches that player's damage line, so bars and labels show the held value.
/// </summary>
public static class HpHold
{
    /// <summary>
    /// Keyed by player index, 0 for you and 1-4 for the seats. `seen` is the last value observed
    /// and `held` the value from before a round-end change.
    /// </summary>
    private static readonly Dictionary<int, (int hp, int max, int overheal)> seen = new(), held = new();

    /// <summary>Notes every player's HP; a change seen once the round is over starts a hold at
    /// the value before it.</summary>
    public static void Track(Game g)
    {
        var s = g.S;
        bool over = s.Phase == Phase.Results || s.Phase == Phase.GameOver || s.Phase == Phase.Victory;
        for (int i = 0; i < s.Players.Count; i++)
        {
            var now = i == 0 ? (s.PlayerHp, s.PlayerMaxHp, s.Overheal) : (s.Players[i].Hp, s.Players[i].MaxHp, 0);
            // Only the first change of a hold is recorded, so later changes during the results
            // keep the value from before all of them. Changes outside the round's end just update
            // `seen`.
            if (over && seen.TryGetValue(i, out var was) && was != now && !held.ContainsKey(i)) held[i] = was;
            seen[i] = now;
        }
    }

    /// <summary>The held values of <paramref name="player"/>, while a hold is on.</summary>
    public static bool TryGet(int player, out int hp, out int max, out int overheal)
    {
        // With no hold, `h` is the default tuple, so the outputs are all zero and the result is
        // false.
        bool on = held.TryGetValue(player, out var h);
        (hp, max, overheal) = h;
        return on;
    }

    /// <summary>
    /// Ends one player's hold; the next `Track` records a fresh change only once the round is over
    /// again.
    /// </summary>
    public static void Release(int player) => held.Remove(player);

    public static void ReleaseAll() => held.Clear();
}
