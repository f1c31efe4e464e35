using System;
using System.Collections.Generic;

namespace LeastCount.Core
{
    /// <summary>
    /// A per-Card modifier. Most Riders are conditional ("Clung:" → only counted
    /// once this Card has Clung this Round).
    /// </summary>
    public sealed class CardRider
    {
        public RiderKind Kind;
        public int Amount;

        public string Text
        {
            get
            {
                switch (Kind)
                {
                    case RiderKind.EndDamage: return "At the End of your Turn, every Enemy takes " + Amount;
                    case RiderKind.ClungMoney: return "Clung: Earn $" + Amount;
                    case RiderKind.ClungDiscardHighest: return "Clung: Then Discard your highest Card. This loses Clinging";
                    case RiderKind.ClungManifest: return "Clung: Manifest a Card first";
                    case RiderKind.ClungDamage: return "Clung: Every Enemy takes " + Amount;
                    case RiderKind.ClungDamageStack: return "Clung: Every Enemy takes " + Amount + " for each time this has Clung this Round";
                    case RiderKind.ClungZero: return "Clung: Worth 0 this Round";
                    case RiderKind.ClungShift: return "Clung: Gains Shifted -" + Amount;
                    case RiderKind.ClungHealStack: return "Clung: Heal " + Amount + " for each time this has Clung this Round, at the End of your Turn";
                    case RiderKind.MustCling: return "Always Clings";
                    // Every kind without its own case above shows this draw-damage text.
                    default: return "While this is in your Hand, every Card you Draw deals " + Amount + " damage to every Enemy";
                }
            }
        }
    }

    /// <summary>
    /// One playing card. Id is stable ("K_spades_0", "joker_1") so Cards keep
    /// their identity when shifted or moved between zones.
    /// </summary>
    public sealed class Card
    {
        public string Id { get; }
        public bool IsNaturalJoker { get; }

        /// <summary>Printed rank — never changes.</summary>
        public Rank BaseRank { get; }
        public int RankShift;
        public int ValueShift;
        public int BaseShift;
        public bool Fleeting;
        public bool Anchored;
        /// <summary>No minimum 0: the Value can go below 0.</summary>
        public bool Negative;
        public bool Wild;
        public bool Volatile;
        public bool VolatileFresh;
        public int Fed;
        public bool Haunted;
        public bool Exchangeable;
        public bool Devourer;
        public bool Enthralled;
        public int Split;
        public bool IsSpecial => Special != null;
        /// <summary>
        /// Shifts count as a keyword only on Plain Cards. Any non-null Riders list counts, even an
        /// empty one.
        /// </summary>
        public bool HasKeyword => Fleeting || Anchored || Negative || Wild || Volatile || Contagious || Gilded || Enthralled || Split > 0 || Haunted || (IsPlain && (ValueShift != 0 || RankShift != 0)) || Clinging || Replace || Avalanche || Riders != null || Fed > 0 || Devourer;
        public bool IsCurse => Curse != CurseCard.None;
        /// <summary>
        /// RankShift is added to the enum's number with no range check, so the result may be a
        /// number with no named Rank. RankValue and RankLabel both work from the number.
        /// </summary>
        public Rank Rank => (Rank)((int)BaseRank + RankShift);
        public Suit Suit { get; }
        public CurseCard Curse { get; private set; }

        public bool Contagious;
        public int ContagiousCopies;

        public bool Gilded;
        public bool Lodestone;
        public bool Clinging;
        /// <summary>
        /// How many times this Card has Clung so far this Round.
        /// </summary>
        public int Clung;
        public bool Replace;
        public bool Avalanche;

        public List<CardRider> Riders;

        private Card(string id, bool isNaturalJoker, Rank rank, Suit suit)
        {
            Id = id;
            IsNaturalJoker = isNaturalJoker;
            BaseRank = rank;
            Suit = suit;
        }

        public static Card Standard(Rank rank, Suit suit, int copy)
        {
            // Standard(Rank.K, Suit.Spades, 0) gives "K_Spades_0", because the Suit is written
            // with its enum name. The copy number keeps the two decks' Cards apart.
            return new Card($"{RankLabel(rank)}_{suit}_{copy}", false, rank, suit);
        }

        /// <summary>A Card with a caller-chosen id.</summary>
        public static Card WithId(Rank rank, Suit suit, string id)
        {
            // Cards keep their identity by Id, so the caller must not give the same id to two
            // Cards.
            return new Card(id, false, rank, suit);
        }

        public static Card NaturalJoker(int number)
        {
            // Rank A and Spades fill the fields. A natural Joker's Value is always 0, and it is
            // never red.
            return new Card($"joker_{number}", true, Rank.A, Suit.Spades);
        }

        /// <summary>
        /// A natural Joker with a given Id.
        /// </summary>
        public static Card NaturalJokerWithId(string id)
        {
            return new Card(id, true, Rank.A, Suit.Spades);
        }

        public static Card ForJoker(string id, Joker joker, int value)
        {
            // The Value is SpecialValue whatever shifts or Split the Card later gets.
            return new Card(id, false, Rank.A, Suit.Spades) { Special = joker, SpecialValue = value };
        }

        public static Card ForCurse(string id, CurseCard kind)
        {
            // Every Curse except Enthralled is Anchored. DeadWeight and Burn are also Fleeting.
            return new Card(id, false, Rank.A, Suit.Spades)
            {
                Curse = kind,
                Anchored = kind != CurseCard.Enthralled,
                Enthralled = kind == CurseCard.Enthralled,
                Fleeting = kind == CurseCard.DeadWeight || kind == CurseCard.Burn,
            };
        }

        /// <summary>A fleeting copy that keeps the source's shifts and keywords.</summary>
        public static Card FleetingCopy(Card src, string id)
        {
            // Only the shifts and the keywords listed here carry over. Riders, Clinging, Anchored,
            // Contagious, Fed and the rest start at their defaults. A Curse or Special source
            // gives a Card that is neither.
            return new Card(id, src.IsNaturalJoker, src.BaseRank, src.Suit)
            {
                RankShift = src.RankShift,
                ValueShift = src.ValueShift,
                BaseShift = src.BaseShift,
                Wild = src.Wild,
                Gilded = src.Gilded,
                Volatile = src.Volatile,
                Negative = src.Negative,
                Split = src.Split,
                Fleeting = true,
            };
        }

        public static Card FleetingCard(Rank rank, Suit suit, string id)
        {
            return new Card(id, false, rank, suit) { Fleeting = true };
        }

        /// <summary>A fleeting Plain 0 with no Suit.</summary>
        public static Card FleetingZero(string id)
        {
            return new Card(id, false, Rank.Zero, Suit.None) { Fleeting = true };
        }

        public void AddRider(RiderKind kind, int amount)
        {
            // Riders stays null until the first rider is added, so readers must check for null, as
            // RiderTotal does.
            if (Riders == null) Riders = new List<CardRider>();
            Riders.Add(new CardRider { Kind = kind, Amount = amount });
        }

        public int RiderTotal(RiderKind kind)
        {
            int total = 0;
            if (Riders != null)
            {
                foreach (var rider in Riders)
                {
                    // Riders of the same kind stack: two ClungMoney riders of 2 give 4. With no
                    // matching rider, or no list, the total is 0.
                    if (rider.Kind == kind) total += rider.Amount;
                }
            }
            return total;
        }

        /// <summary>
        /// Value of a Curse card — it is always what its kind says.
        /// </summary>
        public static int CurseValue(CurseCard k)
        {
            switch (k)
            {
                case CurseCard.MinusOne: return -1;
                case CurseCard.DeadWeight: return 2;
                default: return 0;
            }
        }

        public static string CurseName(CurseCard k)
        {
            switch (k)
            {
                case CurseCard.DeadWeight: return "Dead Weight";
                case CurseCard.Burn: return "Burn";
                case CurseCard.Enthralled: return "Siren";
                case CurseCard.MinusOne: return "−1";
                // Any kind not listed gives an empty name.
                default: return "";
            }
        }

        public Joker Special { get; private set; }
        public int SpecialValue { get; private set; }

        /// <summary>The rank's value plus BaseShift and ValueShift.</summary>
        private int Raw => RankValue(Rank) + BaseShift + ValueShift;

        /// <summary>
        /// Clamps at 0 unless the Card is Negative.
        /// </summary>
        private int Floor(int v)
        {
            // Only Negative lets a value go below 0. Raw -2 gives -2 with it and 0 without it.
            return Negative ? v : Math.Max(0, v);
        }

        /// <summary>
        /// The unfloored value.
        /// </summary>
        public int RawValue => Raw;

        /// <summary>
        /// For a plain Card, the floored value minus Split; otherwise the Value.
        /// </summary>
        public int LowValue => IsPlain ? Floor(Raw - Split) : Value;

        /// <summary>
        /// For a plain Card, the floored value without Split; otherwise the Value.
        /// </summary>
        public int MidValue => IsPlain ? Floor(Raw) : Value;

        /// <summary>
        /// The value the play treats this Card as: a Curse's set value, a
        /// Special's value, 0 for a natural Joker, otherwise the floored value plus Split.
        /// </summary>
        public int Value
        {
            get
            {
                // The Curse, Special and Joker checks all return before shifts or Split are read,
                // so those never change such a Card's Value.
                if (IsCurse) return CurseValue(Curse);
                if (IsSpecial) return SpecialValue;
                if (IsNaturalJoker) return 0;
                // Split widens the range around the floored value. With Raw 3 and Split 2, Value
                // is 5, MidValue 3 and LowValue 1. The floor comes after Split, so a non-Negative
                // Card with Raw 1 and Split 2 has LowValue 0, not -1.
                return Floor(Raw + Split);
            }
        }

        /// <summary>
        /// The number this Card's printed rank reads as, plus BaseShift —
        /// RankShift and ValueShift ignored. Curses, Specials and Jokers keep Value.
        /// </summary>
        public int PrintedValue
        {
            get
            {
                if (IsCurse) return CurseValue(Curse);
                if (IsSpecial) return SpecialValue;
                if (IsNaturalJoker) return 0;
                // This reads BaseRank, so RankShift, ValueShift and Split never reach this value.
                return Floor(RankValue(BaseRank) + BaseShift);
            }
        }

        /// <summary>
        /// A Plain Card — neither a Special, a natural Joker nor a Curse.
        /// </summary>
        public bool IsPlain => !IsSpecial && !IsNaturalJoker && !IsCurse;

        /// <summary>
        /// Red (Hearts/Diamonds) vs Black (Spades/Clubs).
        /// </summary>
        public bool IsRed => IsPlain && (Suit == Suit.Hearts || Suit == Suit.Diamonds);

        public static int RankValue(Rank rank)
        {
            // Any rank whose number is 11 or more counts as 10. A rank pushed below 0 by RankShift
            // reads as that negative number.
            return (int)rank < 11 ? (int)rank : 10;
        }

        /// <summary>A value as shown on a Card: never below 0.</summary>
        public static int DisplayValue(int value) => Math.Max(0, value);

        public static string RankLabel(Rank rank)
        {
            switch (rank)
            {
                case Rank.A: return "A";
                case Rank.J: return "J";
                case Rank.Q: return "Q";
                case Rank.K: return "K";
                default: return ((int)rank).ToString();
            }
        }

        public static string SuitSymbol(Suit suit)
        {
            switch (suit)
            {
                case Suit.Hearts: return "♥";
                case Suit.Diamonds: return "♦";
                case Suit.Clubs: return "♣";
                case Suit.None: return "";
                // Any suit not listed shows the spade symbol. Suit.None shows no symbol, as on
                // FleetingZero.
                default: return "♠";
            }
        }

        public override string ToString()
        {
            if (IsCurse) return CurseName(Curse);
            if (IsSpecial) return Special.Name;
            if (IsNaturalJoker) return "Joker";
            return RankLabel(Rank) + SuitSymbol(Suit);
        }
    }

    /// <summary>
    /// Builds the standard two-deck game: 52 × 2 ranked Cards plus 8 natural Jokers.
    /// </summary>
    public static class Deck
    {
        private static readonly Suit[] Suits = { Suit.Hearts, Suit.Diamonds, Suit.Clubs, Suit.Spades };

        public static List<Card> Create()
        {
            var cards = new List<Card>(112);
            // Two passes of 52 ranked Cards and 4 Jokers give the 112 reserved up front. Joker
            // numbers run from 1 to 8, so their ids do not repeat across passes.
            for (int group = 0; group < 2; group++)
            {
                foreach (Suit suit in Suits)
                {
                    // This steps through every enum number from A to K, so each number in that
                    // range becomes a Card.
                    for (Rank rank = Rank.A; rank <= Rank.K; rank++)
                        cards.Add(Card.Standard(rank, suit, group));
                }
                for (int joker = 0; joker < 4; joker++)
                    cards.Add(Card.NaturalJoker(group * 4 + joker + 1));
            }
            return cards;
        }
    }

    /// <summary>
    /// A Joker definition: what it does, how many uses it has (Uses), how much
    /// (Amount), and its rarity.
    /// </summary>
    public sealed class JokerDef
    {
        public string Id;
        public string Name;
        public string Description;

        public int? Uses;
        public Rarity Rarity;
        public JokerEffect Effect;
        public int Amount;
        public bool IsNatural;
        public int Value;
        public int? Sleep;

        public int RaiseMin;

        public int RaiseMax;
        /// <summary>
        /// Raising is offered only when RaiseMax is above 0. RaiseMin alone does not turn it on.
        /// </summary>
        public bool HasRaise => RaiseMax > 0;

        public bool RaiseRequired;
        public int? Limit;
        public bool Consume;
        public int PriceStep;
        /// <summary>The label of the button that confirms this Joker's Card choice; none set means Confirm.</summary>
        public string ActionVerb;
    }

    public sealed class Joker
    {
        public string Name => Def.Name;
        public string InstanceId;
        public JokerDef Def;
        public int? UsesLeft;
        public bool Temporary;
        public bool RoundOnly;

        public Joker KickerSource;
    }

    public sealed class RelicMods
    {
        public int ShowThresholdBonus;
        public int TotalReduction;
        public int MaxHpBonus;
        public int IncomeBonus;
        public int HandSizeBonus;
        public bool CannotCallShow;
        public bool CannotMatch;
        public bool CannotLoseHp;
        public bool LoseOnRoundLoss;
    }

    public sealed class RelicDef
    {
        public string Id;
        public string Name;
        public string Description;
        public Rarity Rarity;
        public int PriceStep;
        public List<Trigger> Triggers = new List<Trigger>();
        public RelicMods Mods = new RelicMods();
    }

    /// <summary>
    /// Debuff definition.
    /// </summary>
    public sealed class DebuffDef
    {
        public string Id;
        public CurseKind Kind;
        public string Name;
        public string Description;
        public int ShowThresholdReduction;
        public int ExtraCardsDealt;
        public int IncomeReduction;
        public List<Trigger> Triggers = new List<Trigger>();
    }

    /// <summary>
    /// A debuff applied by a bot against the player.
    /// </summary>
    public sealed class ActiveDebuff
    {
        public DebuffDef Def;
        public int SourceBot;
        public int Round;
    }
}
