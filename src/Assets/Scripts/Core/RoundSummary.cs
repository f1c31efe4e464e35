using System.Collections.Generic;

namespace LeastCount.Core
{
    public sealed class RoundSummary
    {
        public sealed class Line
        {
            public Player Player;
            /// <summary>
            /// A list of pairs rather than a map, so the same reason may appear more than once.
            /// </summary>
            public readonly List<(string Reason, int Dmg)> Hits = new();
            public int Sum;
            public int Damage;          // total this round
            public bool Lowest, CalledShow, Penalty;
            public bool Killed;         // ended the round on 0 Hp
            public int NewMaxHp;
            public int Burn;
            public int Ante;
            public int Paid;
            public bool Spared;
            public int Healed;
        }
        public int RoundNumber;
        public bool PlayerWon;
        public readonly List<Line> Lines = new();
        public readonly Dictionary<int, (int Hp, int Max, int Over)> HpBefore = new();
        public sealed class IncomeLine { public string Label; public int Amount; }
        public readonly List<IncomeLine> IncomeLines = new();
        public int Income;
        public string EndReason;
    }

    // Why a card can or cannot be discarded right now. One place for the rule, so the table's
    // highlight, its tooltip and the Game's guard cannot disagree.
    public sealed class DiscardOptions
    {
        public bool Valid;
        public bool IsJoker;
        public bool Sleeping;
        public bool Match, SoftMatch, Straight, Tempo;
        public string Hint;           // why it is off, for a singleton that is
    }
}
