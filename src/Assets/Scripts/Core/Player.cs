/*
 * Holds a seat's identity, hit points and hand; each deal clears and refills Hand.
 */
using System.Collections.Generic;

namespace LeastCount.Core
{
    public sealed class Player
    {
        public int Id;
        public string Name;
        public bool IsBot;
        public int Hp;
        public int MaxHp;
        public readonly List<Card> Hand = new List<Card>();
    }
}
