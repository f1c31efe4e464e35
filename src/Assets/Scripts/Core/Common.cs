/*
 * Shared enumerations, plus one small price struct, that the core game code and content tables
 * refer to by value: card suits and ranks, game phases, shop wares, curses, deck changes, drinks,
 * events and joker effects.
 */
namespace LeastCount.Core
{
    /// <summary>
    /// None is declared after the four real suits; the tutorial card parser maps any letter other
    /// than d, c or h to Spades, so it never yields None.
    /// </summary>
    public enum Suit { Hearts, Diamonds, Clubs, Spades, None }

    /// <summary>
    /// Declaration order fixes the values: Zero is 0, A is 1, Two to Ten are 2 to 10, and J, Q, K
    /// are 11 to 13. Tutorial.ParseCard casts a parsed number such as "7" or "10" straight to Rank,
    /// so reordering would misread those card codes.
    /// </summary>
    public enum Rank
    {
        Zero, A, Two, Three, Four, Five, Six, Seven, Eight, Nine, Ten, J, Q, K,
    }

    public enum Phase { Round, Results, Shop, GameOver, Victory, MainMenu }

    public enum DrawSource { DrawPile, DiscardPile }

    public enum Rarity { Common, Uncommon, Rare, Legendary }
    public enum OncePer { Never, Turn, Round }

    public enum WareKind { Relic, Joker, Drink }

    /// <summary>
    /// A mutable struct with public fields, so each copy changes independently of the one it came
    /// from.
    /// </summary>
    public struct WarePrice { public int Money, Hp; public bool Free; }

    public enum CurseCard { None, DeadWeight, Burn, Enthralled, MinusOne }

    public enum CurseKind
    {
        None, DeadWeight, Burn, Haunt, Enthralled, LoadedDeck, HandMeDown, Snip, Sloth, BorrowedTime, Withered, Smoggy, Bound,
        Pettiness, Brotherhood, Fragile, Overloaded, Volatile,
    }

    public enum Deal { Standard, FlatRate, Blood, Temptation }

    public enum DeckChangeKind { Cull, Flood, Lighten, WildJokers, Paint, Retire }

    public enum DrawChoice { DrawPile, DiscardPile, None }

    public enum DrinkKind
    {
        Gin, SodaWater, BlackCoffee, Absinthe, Nightcap, Grog, Tonic, RumPunch, Whiskey, Champagne, HolyWater, MickeyFinn, JagerBomb,
        Bourbon, Moonshine, BloodyMary, Port,
    }

    public enum DrinkMoment { Round, Show }

    public enum EventType
    {
        BotDamage, DebuffCleared, Discard, Draw, Peek, DuplicateDiscard, RoundStart, RoundEnd, ShowCalled, DamageTaken, Exchange, Match,
    }

    public enum JokerEffect
    {
        None, AllDraw, Flood, Heal, DamageBots, GainMoney, DrawAndMoney, HealPerCard, LowestSumDraws, FewestCardsDraws, Tender, Encore,
        Mulligan, Mimic, Gift, Swap, Whittle, Shrink, Gravity, Bolster, GildingWax, Leveller, Scry, Surveil, Brainstorm, Dredge, Explore,
        Seek, Storm, Kicker, Stun, QuietHour, Ephemerate, Cannonball, Rampage, Seismograph, FiendFire, Prism, BlackHole, Loot, Tremor,
        LuckySix, Sweep, Devour, Feral, Midas, Hedge, Exsanguinate, Inkblot, GoldLeaf, ChainGang, Flipped,
    }

    public enum PickZoneKind { Plain, Discard, DrawTop }

    public enum TriggerPhase { Modify, React }
}
