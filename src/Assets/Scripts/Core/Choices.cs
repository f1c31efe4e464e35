using System;
using System.Collections.Generic;

namespace LeastCount.Core
{
    // Both abilities that make a choice carry it here, whether made by the player or derived for
    // the bot, so the game applies one thing either way.
    public abstract class PendingChoice
    {
        public Joker Joker;
        public DrawChoice DrawFrom;        // Surveyor only
    }
    public sealed class TenderChoice : PendingChoice { public List<Card> Cards; }
    public sealed class MimicChoice : PendingChoice { public List<Card> Cards; }
    public sealed class SwapChoice : PendingChoice { public List<Card> Cards; }
    public sealed class WhittleChoice : PendingChoice { public List<Card> Cards; }

    public sealed class Ware
    {
        public WareKind Kind;
        public RelicDef Relic;
        public JokerDef Joker;
        public DrinkDef Drink;
        /// <summary>
        /// Kind picks which of Relic, Joker or Drink is read, and any kind other than Relic or
        /// Joker falls through to Drink. The field matching Kind must be set or these getters
        /// throw.
        /// </summary>
        public string Id => Kind == WareKind.Relic ? Relic.Id : Kind == WareKind.Joker ? Joker.Id : Drink.Id;
        public string Name => Kind == WareKind.Relic ? Relic.Name : Kind == WareKind.Joker ? Joker.Name : Drink.Name;
        public string Description => Kind == WareKind.Relic ? Relic.Description
            : Kind == WareKind.Joker ? Joker.Description + (Joker.Uses.HasValue ? $" ({Joker.Uses} uses)" : "")
            : Drink.Description;
        /// <summary>
        /// Anything that is neither a Relic nor a Joker is always Common.
        /// </summary>
        public Rarity Rarity => Kind == WareKind.Relic ? Relic.Rarity
            : Kind == WareKind.Joker ? Joker.Rarity : Rarity.Common;
        public int ListPrice;
        public bool Bought;
    }

    public sealed class PatronTable
    {
        public int BotId;
        public readonly List<Ware> Wares = new();
        public Deal Deal;
        public bool Loot;
    }

    // What a House Drink or a Deck Change costs to buy.
    public sealed class HouseOffer
    {
        public DrinkDef Drink;
        public DeckChangeKind Kind;
        public Rank Rank;
        public Suit Suit;
        public string JokerId;
        public int Price;
        public bool Bought;
    }

    public sealed class ShopState
    {
        public readonly List<PatronTable> Tables = new();
        public readonly List<HouseOffer> HouseOffers = new();

        // Going around again costs more each time it is done.
        public int RerollsUsed;
        public bool FreeReroll;
        /// <summary>
        /// Rises by one per reroll: 5 before any, 7 after two. A free reroll costs 0 whatever the
        /// count.
        /// </summary>
        public int RerollCost => FreeReroll ? 0 : 5 + RerollsUsed;
        public bool CanReroll => true;
        /// <summary>
        /// Zero on a free reroll and before the first one has been used. After that it is a third
        /// of the cost, rounded up: RerollsUsed 1 costs 6 and heals 2, RerollsUsed 3 costs 8 and
        /// heals 3.
        /// </summary>
        public int RerollHeal => (FreeReroll || RerollsUsed < 1) ? 0 : (RerollCost + 2) / 3;
    }

    public sealed class BotStepResult
    {
        public Player Bot;
        public bool Show;
        public bool Matched;
        public List<Card> Cards;
        public Card Drawn;
        public bool TookDiscard;
        public bool ReplacePending;
    }

    // A pick between two zones, with an option to add none.
    public sealed class PickChoice : PendingChoice
    {
        // The live selection turned into what it does, wherever the cards are and wherever they
        // go. Human confirm and AI auto-commit both call this.
        internal Action<List<Card>, List<Card>> Resolve;
        public string Title;
        // What the upper zone is called in the status.
        public string SourceText = "Your Hand";
        public string SkipText;
        public string ConfirmText = "Confirm";
        public string ZoneA;
        public List<Card> Cards = new();
        public int CountA;
        public PickZoneKind KindA;
        // Same shape, below.
        public string ZoneB;
        public List<Card> StartA;
        public int CountB;
        public PickZoneKind KindB;
        public bool PlaceAll;            // place every card in order, no skip
        public bool InPile;

        // A negative minimum means the full count.
        public int MinA = -1;
        public int MinB = -1;
        /// <summary>
        /// With the default of -1 the whole CountA must be picked; MinA 0 lets the pick be empty.
        /// </summary>
        public int MinCountA => MinA >= 0 ? MinA : CountA;
        public int MinCountB => MinB >= 0 ? MinB : CountB;
        public bool AiPrefersHigh = true;
        public bool AiSkips;
        public List<Card> Reveal;
        public string Note;
        public string Art;
        public bool NotJoker;
        public List<string> Options;     // a choice that is not a swap
        internal Action<int> OnOption;
        public int AiOption = -1;
    }

    // Springs once this Round, when an Enemy does what it names.
    public sealed class Trap
    {
        public string JokerId;
        public string Name;
        public int Amount;
        public Card Under;
    }
}
