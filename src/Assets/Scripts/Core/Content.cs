/*
 * Builds the game's static catalogues of joker, relic and curse definitions and offers lookups by
 * id over them. Static fields initialise in the order written, so the standalone jokers exist
 * before ShopJokers, and ShopJokers is built before ShopRelics and Debuffs. The joker list starts
 * from literal entries, has two ids removed, gains FlippedJokersAndRelics.Jokers() and then gets
 * its price steps; the relic list likewise ends with FlippedJokersAndRelics.Relics(). Relic
 * behaviour is held as Trigger objects whose Condition and Execute lambdas read a GameEvent and
 * the Game and return a TriggerEffect, backed by small shared predicates at the bottom of the
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    /// <summary>
    /// The fields are readonly references, but the lists they point to are ordinary List instances,
    /// so any code that edits ShopJokers, ShopRelics or Debuffs changes them for every caller.
    /// </summary>
    public static class Content
    {
        /// <summary>
        /// Sets no Rarity, so it holds the enum's default value, and sets IsNatural, which no other
        /// definition in this class sets. FindJoker returns this exact instance for its id.
        /// </summary>
        public static readonly JokerDef NaturalJoker =
            new JokerDef { Id = "sj_natural", Name = "Joker", Description = "", Effect = JokerEffect.None, IsNatural = true, Value = 0 };
        /// <summary>
        /// Whittle, Rose and Bolster live outside ShopJokers, and FindJoker checks them by id
        /// before searching the shop list, so their ids always resolve to these instances. Amount
        /// carries the figure in the description: 1 for Whittle, 3 for Rose.
        /// </summary>
        public static readonly JokerDef Whittle = new JokerDef { Id = "sj_whittle", Name = "Whittle", Description = "A Card you choose gains Shifted -1", Effect = JokerEffect.Whittle, Rarity = Rarity.Common, Amount = 1, Value = 0 };
        public static readonly JokerDef Rose = new JokerDef { Id = "sj_rose", Name = "Rose", Description = "Heal 3", Effect = JokerEffect.Heal, Rarity = Rarity.Common, Amount = 3, Value = 0 };
        /// <summary>
        /// The literal shop list also has an "sj_bolster" entry, but WithFlippedJokers removes it,
        /// and FindJoker resolves "sj_bolster" to this field before the shop list is consulted.
        /// </summary>
        public static readonly JokerDef Bolster = new JokerDef { Id = "sj_bolster", Name = "Bolster", Description = "Your highest Card gains Shifted -2", Effect = JokerEffect.Bolster, Rarity = Rarity.Common, Amount = 2, Value = 0 };
        /// <summary>
        /// Shares the id "sj_scry" with a shop entry that WithFlippedJokers removes, and FindJoker
        /// has no branch for this field, so a lookup of "sj_scry" goes to ShopJokers.
        /// </summary>
        public static readonly JokerDef ScryShelved = new JokerDef { Id = "sj_scry", Name = "Scry", Description = "Look at the top 5 of the Draw pile and set the next Draw for you and each Enemy", Effect = JokerEffect.Scry, Rarity = Rarity.Uncommon, Amount = 5, Value = 0 };

        /// <summary>
        /// The literal entries pass through WithFlippedJokers before the field is assigned, so
        /// readers only ever see the finished list. Every J call here passes value 0 and leaves
        /// uses null, and only Bar Fight sets sleep. Amount carries a figure from the description,
        /// such as Cold Shoulder's 3 damage, Broken Glass's cap of 8 or Lucky Six's 6, and is 0
        /// where the effect quotes none.
        /// </summary>
        public static readonly List<JokerDef> ShopJokers = WithFlippedJokers(new()
        {
            J("sj_spite", "Cold Shoulder", "Each Enemy takes 3 damage", Rarity.Common, JokerEffect.DamageBots, 3, 0),
            J("sj_tempt", "Free Refill", "Lowest-sum player Draws 2", Rarity.Common, JokerEffect.LowestSumDraws, 2, 0),
            J("sj_lure", "Wink", "Player(s) with fewest Cards Draw 1", Rarity.Common, JokerEffect.FewestCardsDraws, 1, 0),
            J("sj_cash", "Pocket Money", "Gain $2", Rarity.Common, JokerEffect.GainMoney, 2, 0),
            J("sj_bots_draw_2", "Open Bar", "Each Enemy Draws 2, you Draw 1", Rarity.Common, JokerEffect.Flood, 2, 0),
            J("sj_token", "House Chip", "Draw 1, gain $5", Rarity.Common, JokerEffect.DrawAndMoney, 5, 0),
            J("sj_tender", "Settle Up", "Discard a Card you choose. Lose $ equal to its Value ÷ 4", Rarity.Uncommon, JokerEffect.Tender, 0, 0),
            J("sj_rebound", "Second Wind", "Heal 1 for each Card you hold (at most 4)", Rarity.Common, JokerEffect.HealPerCard, 4, 0),
            J("sj_encore", "Encore", "Your Discard this Turn may be a Multi-Discard of 2 different Ranks. Each extra use: 1 more Rank", Rarity.Rare, JokerEffect.Encore, 0, 0),
            J("sj_mulligan", "Fresh Deck", "Discard your Hand, then Draw that many minus 1", Rarity.Rare, JokerEffect.Mulligan, 1, 0),
            J("sj_mimic", "Impersonator", "A Card you choose turns into the Rank of another Card you choose", Rarity.Uncommon, JokerEffect.Mimic, 0, 0),
            J("sj_gift", "Party Favour", "Give your highest Card to the Enemy with the lowest Total", Rarity.Uncommon, JokerEffect.Gift, 0, 0),
            J("sj_swap", "Switcheroo", "Swap a Card from your Hand for a random Card from a random Enemy", Rarity.Common, JokerEffect.Swap, 0, 0),
            J("sj_shrink", "Watered Down", "Your 3 highest Cards gain Shifted -1", Rarity.Uncommon, JokerEffect.Shrink, 1, 0),
            J("sj_gravity", "Heavy Pour", "Each Enemy's highest Card gains Shifted +2", Rarity.Common, JokerEffect.Gravity, 2, 0),
            J("sj_bolster", "Bolster", "Your highest Card gains Shifted -2", Rarity.Common, JokerEffect.Bolster, 2, 0),
            J("sj_gilding_wax", "Half Price", "A Card you choose is worth half this Round, rounded down", Rarity.Uncommon, JokerEffect.GildingWax, 0, 0),
            J("sj_leveller", "House Rules", "Each player's lowest Card is worth as much as their highest this Round, yours included", Rarity.Rare, JokerEffect.Leveller, 0, 0),
            J("sj_scry", "Scry", "Look at the top 5 of the Draw pile and set the next Draw for you and each Enemy", Rarity.Uncommon, JokerEffect.Scry, 5, 0),
            J("sj_surveil", "Eavesdrop", "Look at the top 3 Discards: Put 1 back; the rest go on top of the Draw pile in random order", Rarity.Common, JokerEffect.Surveil, 3, 0),
            J("sj_brainstorm", "Napkin Notes", "Draw 2, then put 2 Cards from your Hand on top of the Draw pile", Rarity.Uncommon, JokerEffect.Brainstorm, 2, 0),
            J("sj_dredge", "Lost and Found", "Take the lowest of the top 5 Discards; your highest Card goes on the Discard pile", Rarity.Uncommon, JokerEffect.Dredge, 5, 0),
            J("sj_explore", "Keyhole", "Reveal the top Card: 4 or less, swap it for your highest Card; otherwise it goes to the bottom", Rarity.Common, JokerEffect.Explore, 4, 0),
            J("sj_seek", "Sommelier", "Swap your highest Card for a random Card worth 5 or less from the Draw pile", Rarity.Uncommon, JokerEffect.Seek, 5, 0),
            J("sj_storm", "Toast", "Each Enemy takes 2 damage for each Joker you've used this Turn, this one included", Rarity.Uncommon, JokerEffect.Storm, 2, 0),
            J("sj_kicker", "Kicker", "Turns into a copy of the last Joker you used this Round. Once used, it goes back to your pile as Kicker", Rarity.Rare, JokerEffect.Kicker, 0, 0),
            J("sj_stun", "Knockout Drops", "A random Enemy skips their next Turn", Rarity.Common, JokerEffect.Stun, 0, 0),
            J("sj_quiet_hour", "Quiet Hour", "No Enemy can call Show until your next Turn. Each extra use adds a Turn", Rarity.Uncommon, JokerEffect.QuietHour, 0, 0),
            J("sj_ephemerate", "Powder Room", "A Card you choose becomes a Ghost", Rarity.Rare, JokerEffect.Ephemerate, 0, 0),
            J("sj_cannonball", "Bouncer", "A random Enemy takes 10 damage", Rarity.Uncommon, JokerEffect.Cannonball, 10, 0),
            J("sj_rampage", "Bar Brawl", "Each Enemy takes 2 damage, plus 2 for each time you've used it this Round. A Fleeting copy joins your pile", Rarity.Uncommon, JokerEffect.Rampage, 2, 0),
            J("sj_seismograph", "Broken Glass", "Each Enemy takes 1 damage for each 4 Cards in the Discard pile (at most 8)", Rarity.Uncommon, JokerEffect.Seismograph, 8, 0),
            J("sj_fiend_fire", "Flambé", "Draw a Card. Each Enemy takes damage equal to its Value", Rarity.Uncommon, JokerEffect.FiendFire, 0, 0),
            J("sj_prism", "Mixed Company", "Heal 2 for each different Suit you hold", Rarity.Common, JokerEffect.Prism, 2, 0),
            J("sj_black_hole", "Eighty-Six", "Choose a Card: Each Card of its Rank in each Hand is Discarded", Rarity.Rare, JokerEffect.BlackHole, 0, 0),
            J("sj_loot", "Mix and Mingle", "Discard 2 Cards you choose, then Draw 2", Rarity.Common, JokerEffect.Loot, 2, 0),
            J("sj_tremor", "Musical Chairs", "Each player passes a random Card to the next player", Rarity.Common, JokerEffect.Tremor, 0, 0),
            J("sj_sweep", "Bus the Table", "Choose a Card: Each Card of its Suit leaves your Hand, then Draw that many minus 1", Rarity.Uncommon, JokerEffect.Sweep, 1, 0),
            J("sj_devour", "Second Helping", "Put 2 Cards from your Hand in: The left one Devours the right one", Rarity.Rare, JokerEffect.Devour, 0, 0),
            J("sj_feral", "Loose Cannon", "A Card you choose becomes Wild this Round", Rarity.Uncommon, JokerEffect.Feral, 0, 0),
            J("sj_hedge", "Hedge Bet", "A Card you choose gets Split 3", Rarity.Common, JokerEffect.Hedge, 3, 0),
            J("sj_midas", "Gold Plate", "A Card you choose becomes Gilded this Round", Rarity.Common, JokerEffect.Midas, 5, 0),
            J("sj_exsanguinate", "Bar Fight", "Lose half your HP: Each Enemy takes that much damage. It sleeps 5 Turns when it arrives", Rarity.Rare, JokerEffect.Exsanguinate, 0, 0, sleep: 5),
            J("sj_inkblot", "Red Wine Stain", "Your Middle Card becomes Negative and gains Shifted -2", Rarity.Common, JokerEffect.Inkblot, 2, 0),
            J("sj_gold_leaf", "Gold Leaf", "Your Cards worth 3 or less become Gilded", Rarity.Uncommon, JokerEffect.GoldLeaf, 3, 0),
            J("sj_chain_gang", "Dance Partners", "Each Card of your highest pair is worth 1 this Round, and both become Anchored", Rarity.Uncommon, JokerEffect.ChainGang, 1, 0),
            J("sj_lucky_six", "Lucky Six", "Roll a die: On a 6, gain $6 and Heal 6; otherwise gain $1", Rarity.Common, JokerEffect.LuckySix, 6, 0),
        });

        /// <summary>
        /// Mutates the list it is given and returns that same list. Removal runs first, so the
        /// appended flipped jokers are never filtered out by it. Price steps run last, so they also
        /// reach the appended entries.
        /// </summary>
        static List<JokerDef> WithFlippedJokers(List<JokerDef> list)
        {
            // RemoveAll drops every entry with either id, not just the first one, and does nothing
            // if none match.
            list.RemoveAll(j => j.Id == "sj_bolster" || j.Id == "sj_scry");
            list.AddRange(FlippedJokersAndRelics.Jokers());
            // Ids missing from JokerPriceSteps keep whatever PriceStep a new JokerDef starts with.
            // Listed ids are overwritten with -1 or +1. Because JokerPriceSteps is a property,
            // each iteration reads a newly built dictionary.
            foreach (var j in list)
                if (JokerPriceSteps.TryGetValue(j.Id, out var step)) j.PriceStep = step;
            return list;
        }

        /// <summary>
        /// Maps joker ids to a price adjustment of -1 or +1. As an expression-bodied property it
        /// constructs a new dictionary on every read, so editing a returned instance has no lasting
        /// effect. An entry whose id matches no joker in the list is simply never matched.
        /// </summary>
        static Dictionary<string, int> JokerPriceSteps => new Dictionary<string, int>
        {
            ["sj_cash"] = -1,
            ["sj_side_pot"] = 1, ["sj_open_tab"] = 1, ["sj_misers_purse"] = 1, ["sj_insurance"] = 1,
            ["sj_rockslide"] = -1, ["sj_base_camp"] = 1, ["sj_feral"] = -1,
            ["sj_stepping_stones"] = -1, ["sj_lure"] = -1,
            ["sj_tempt"] = 1, ["sj_breadcrumbs"] = 1,
            ["sj_muck"] = -1, ["sj_ashen_thumb"] = 1, ["sj_inkblot"] = -1,
        };

        /// <summary>
        /// Creates one new JokerDef per call, copying every argument straight across. uses and
        /// sleep default to null, so only callers that name them set Uses or Sleep.
        /// </summary>
        static JokerDef J(string id, string name, string desc, Rarity r, JokerEffect e, int amount, int value,
                          int? uses = null, int? sleep = null) =>
            new JokerDef { Id = id, Name = name, Description = desc, Rarity = r, Effect = e, Amount = amount, Value = value, Uses = uses, Sleep = sleep };

        /// <summary>
        /// Resolves an id in a fixed order: the four standalone fields first, then the shop list,
        /// with null when nothing matches. For example, "sj_rose" returns Rose without touching
        /// ShopJokers, while "sj_cash" falls through to the list search.
        /// </summary>
        public static JokerDef FindJoker(string id)
        {
            if (id == NaturalJoker.Id) return NaturalJoker;
            if (id == Whittle.Id) return Whittle;
            if (id == Bolster.Id) return Bolster;
            if (id == Rose.Id) return Rose;
            // FirstOrDefault scans in list order, so if two entries share an id, the earlier one
            // wins; literal entries come before the appended flipped jokers.
            return ShopJokers.FirstOrDefault(j => j.Id == id);
        }
        /// <summary>
        /// Linear scan of ShopRelics: a duplicated id resolves to the earlier entry, and an unknown
        /// id gives null. Reading ShopRelics from this method forces static initialisation first,
        /// so the list is already built here.
        /// </summary>
        public static RelicDef FindRelic(string id) => ShopRelics.FirstOrDefault(r => r.Id == id);

        /// <summary>
        /// Initialised after ShopJokers because static fields initialise in declaration order. The
        /// relic triggers only capture lambdas, so none of their code runs while the list is built.
        /// </summary>
        public static readonly List<RelicDef> ShopRelics = BuildRelics();

        /// <summary>
        /// Flipped relics are appended after every literal entry, so FindRelic prefers a literal
        /// relic over a flipped one with the same id. Many entries carry only a name, description
        /// and rarity, with no Triggers or Mods. Triggers = { ... } is a nested collection
        /// initialiser: it calls Add on the collection RelicDef already holds rather than assigning
        /// a new one, so that property must be non-null after construction.
        /// </summary>
        static List<RelicDef> BuildRelics()
        {
            var list = new List<RelicDef>();
            // Each of the four suit relics goes through HumanDiscardedSuit, so it fires only on
            // the human's plain discards whose suit the Game counts as matching. This one returns
            // only RandomBotDraws and, unlike the other three, sets no Log.
            list.Add(new RelicDef { Id = "relic_clubs", Name = "Night Club", Description = "Whenever you Discard a Club, a random Enemy Draws 1", Rarity = Rarity.Common,
                Triggers = { new Trigger { Id = "relic_clubs_trigger", Phase = TriggerPhase.React, Event = EventType.Discard,
                    Condition = (e, g) => HumanDiscardedSuit(e, g, Suit.Clubs), Execute = (e, g) => new TriggerEffect { RandomBotDraws = 1 } } } });
            list.Add(new RelicDef { Id = "relic_hearts", Name = "Bleeding Heart", Description = "Whenever you Discard a Heart, Heal 2", Rarity = Rarity.Common,
                Triggers = { new Trigger { Id = "relic_hearts_trigger", Phase = TriggerPhase.React, Event = EventType.Discard,
                    Condition = (e, g) => HumanDiscardedSuit(e, g, Suit.Hearts), Execute = (e, g) => new TriggerEffect { Heal = 2, Log = "Bleeding Heart: +2 HP" } } } });
            list.Add(new RelicDef { Id = "relic_diamonds", Name = "Diamond Cufflinks", Description = "Whenever you Discard a Diamond, gain $2", Rarity = Rarity.Common,
                Triggers = { new Trigger { Id = "relic_diamonds_trigger", Phase = TriggerPhase.React, Event = EventType.Discard,
                    Condition = (e, g) => HumanDiscardedSuit(e, g, Suit.Diamonds), Execute = (e, g) => new TriggerEffect { GainMoney = 2, Log = "Diamond Cufflinks: +$2" } } } });
            // RandomBotHit runs inside Execute, so g.Rng picks the target when the trigger fires,
            // not when the relic is built, and each firing may hit a different bot.
            list.Add(new RelicDef { Id = "relic_spades", Name = "Cigar Cutter", Description = "Whenever you Discard a Spade, a random Enemy takes 3 damage", Rarity = Rarity.Common,
                Triggers = { new Trigger { Id = "relic_spades_trigger", Phase = TriggerPhase.React, Event = EventType.Discard,
                    Condition = (e, g) => HumanDiscardedSuit(e, g, Suit.Spades), Execute = (e, g) => new TriggerEffect { DamageSpecificBot = RandomBotHit(g, 3), Log = "Cigar Cutter: 3 damage" } } } });
            // Has no Triggers or Mods, so the every-third-Discard rule in its description has no
            // expression in this definition.
            list.Add(new RelicDef { Id = "relic_tally", Name = "Chalkboard", Description = "Every 3rd Discard in a Round counts as a Match, whatever the Discard", Rarity = Rarity.Uncommon });
            // Listens to DuplicateDiscard rather than Discard. The Condition already requires
            // Count of 2 or more, so Execute only splits two cases: Count 2 heals 3, while Count 3
            // or more heals 3 and adds DamageBots 5. For example, discarding three Sevens gives
            // Count 3 and takes the second branch.
            list.Add(new RelicDef { Id = "relic_pair_bond", Name = "Couples Night", Description = "Whenever you Discard a pair or more, Heal 3. 3 or more of a kind: Each Enemy also takes 5 damage", Rarity = Rarity.Common,
                Triggers = { new Trigger { Id = "relic_pair_bond_trigger", Phase = TriggerPhase.React, Event = EventType.DuplicateDiscard,
                    Condition = (e, g) => IsHuman(e) && e.Count >= 2,
                    Execute = (e, g) => e.Count == 2
                        ? new TriggerEffect { Heal = 3, Log = "Couples Night: +3 HP" }
                        : new TriggerEffect { Heal = 3, DamageBots = 5, Log = "Couples Night: +3 HP and 5 damage to all Enemies" } } } });
            // The Condition reads g.Hand.Count when ShowCalled is raised, so a hand of 2 qualifies
            // and a hand of 3 does not. The effect also sets AtShow to the relic's name alongside
            // the damage.
            list.Add(new RelicDef { Id = "relic_last_word", Name = "Last Word", Description = "Call Show holding 2 or fewer Cards: Each Enemy takes 15 damage", Rarity = Rarity.Uncommon,
                Triggers = { new Trigger { Id = "relic_last_word_trigger", Phase = TriggerPhase.React, Event = EventType.ShowCalled,
                    Condition = (e, g) => IsHuman(e) && g.Hand.Count <= 2,
                    Execute = (e, g) => new TriggerEffect { DamageBots = 15, AtShow = "Last Word", Log = "Last Word: 15 damage to all Enemies" } } } });
            // Like several relics below, this one sets no Triggers or Mods here, so its rule lives
            // only in its description as far as this class goes.
            list.Add(new RelicDef { Id = "relic_pendulum", Name = "Grandfather Clock", Description = "Every 4th Turn of yours, take an extra Turn", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_haze", Name = "Haze", Description = "When you Discard while an Enemy holds 3 or fewer Cards, 1 of your Discarded Cards joins its Hand instead (once for each Enemy each Round)", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_darkstone", Name = "Black Pearl", Description = "Whenever a curse falls on you, gain 10% Max HP", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_marble_eye", Name = "Peephole", Description = "You can see the top Card of the Draw pile. Once each Turn, you may send it to the bottom", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_absolution", Name = "Clean Slate", Description = "Each knockout counts twice toward cleansing curses", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_interest", Name = "Interest", Description = "At the End of each Round, gain $1 for each $5 you hold (at most $5)", Rarity = Rarity.Common });
            // Stat relics express themselves through RelicMods fields instead of triggers; Cushion
            // sets only MaxHpBonus 15.
            list.Add(new RelicDef { Id = "relic_hp", Name = "Cushion", Description = "Max HP +15", Rarity = Rarity.Common, Mods = new RelicMods { MaxHpBonus = 15 } });
            // Sets TotalReduction to 1. The "never below 0" clamp from the description is not part
            // of this definition.
            list.Add(new RelicDef { Id = "relic_show", Name = "Steady Hands", Description = "Your Total counts 1 less (never below 0)", Rarity = Rarity.Common, Mods = new RelicMods { TotalReduction = 1 } });
            list.Add(new RelicDef { Id = "relic_income", Name = "Lucky Coin", Description = "At the End of each Round, gain $2", Rarity = Rarity.Common, Mods = new RelicMods { IncomeBonus = 2 } });
            list.Add(new RelicDef { Id = "relic_heal_win", Name = "First Aid Kit", Description = "Whenever you win a Round, Heal 10", Rarity = Rarity.Uncommon });
            // Math.Max(1, e.Count) floors the count at 1, so a Match event with Count 0 still
            // heals 2. For example, Count 3 gives n = 3, Heal 6 and the log "Clink ×3: +6 HP",
            // while Count 1 uses the shorter log.
            list.Add(new RelicDef { Id = "relic_ricochet", Name = "Clink", Description = "Heal 2 for each Card you Match", Rarity = Rarity.Common,
                Triggers = { new Trigger { Id = "relic_ricochet_trigger", Phase = TriggerPhase.React, Event = EventType.Match,
                    Condition = (e, g) => IsHuman(e),
                    Execute = (e, g) => { int n = Math.Max(1, e.Count); return new TriggerEffect { Heal = 2 * n, Log = n > 1 ? $"Clink ×{n}: +{2*n} HP" : "Clink: +2 HP" }; } } } });
            // Unlike most triggers here, the Condition has no IsHuman check. It depends on the
            // RoundEnd event's PlayerWon flag and on g.ExchangedThisRound being false.
            list.Add(new RelicDef { Id = "relic_clean_hands", Name = "Clean Hands", Description = "Whenever you win a Round without exchanging, gain $20", Rarity = Rarity.Uncommon,
                Triggers = { new Trigger { Id = "relic_clean_hands_trigger", Phase = TriggerPhase.React, Event = EventType.RoundEnd,
                    Condition = (e, g) => e.PlayerWon && !g.ExchangedThisRound,
                    Execute = (e, g) => new TriggerEffect { GainMoney = 20, Log = "Clean Hands: no exchange this Round — +$20!" } } } });
            list.Add(new RelicDef { Id = "relic_counter_punch", Name = "Counter Punch", Description = "Whenever you win a Show you didn't call, each Enemy takes 10 damage", Rarity = Rarity.Uncommon });
            // Combines a boolean block on calling Show with a negative HandSizeBonus of -2 in a
            // single Mods object.
            list.Add(new RelicDef { Id = "relic_blind_spot", Name = "Blind Spot", Description = "You cannot call Show. Hand size −2", Rarity = Rarity.Common, Mods = new RelicMods { CannotCallShow = true, HandSizeBonus = -2 } });
            list.Add(new RelicDef { Id = "relic_court_fusion", Name = "Ballroom", Description = "Your Jacks and Kings are Disguised as Queens", Rarity = Rarity.Rare });
            list.Add(new RelicDef { Id = "relic_soft_shoe", Name = "Soft Shoe", Description = "Discarding a Card, or a group of 1 Rank, exactly 1 Rank below the top Discard may count as a Match", Rarity = Rarity.Uncommon });
            // The two triggers cooperate through Game state. The RoundStart trigger sets no
            // Condition and only requests a featured rank through FeatureRank. The Discard trigger
            // pays out when g.FeaturedRank has a value and g.CountsAs matches the discarded card
            // to it. While no rank is featured, HasValue is false and the payout cannot fire. The
            // log text is built at Execute time from the current featured rank.
            list.Add(new RelicDef { Id = "relic_homage", Name = "Dedication", Description = "Each Round, a random Rank is featured. Whenever you Discard a Card of it, gain $4", Rarity = Rarity.Common,
                Triggers =
                {
                    new Trigger { Id = "relic_homage_pick", Phase = TriggerPhase.React, Event = EventType.RoundStart,
                        Execute = (e, g) => new TriggerEffect { FeatureRank = true } },
                    new Trigger { Id = "relic_homage_payout", Phase = TriggerPhase.React, Event = EventType.Discard,
                        Condition = (e, g) => IsHuman(e) && g.FeaturedRank.HasValue && g.CountsAs(e.Card, g.FeaturedRank.Value),
                        Execute = (e, g) => new TriggerEffect { GainMoney = 4, Log = $"Dedication: {Card.RankLabel(g.FeaturedRank.Value)} Discarded — +$4!" } }
                } });
            list.Add(new RelicDef { Id = "relic_reverse_turn", Name = "Backwards Waltz", Description = "At the Start of your Turn, Draw 2. You now don't Draw in your Trade", Rarity = Rarity.Rare });
            list.Add(new RelicDef { Id = "relic_straights", Name = "Street Smarts", Description = "Multi-Discards must be a straight of 3+ (Ace high or low). Singles are still allowed", Rarity = Rarity.Uncommon });
            // Sets three Mods fields at once: ShowThresholdBonus 20, CannotLoseHp and
            // LoseOnRoundLoss. The description's Max HP of 1 has no field here.
            list.Add(new RelicDef { Id = "relic_glass_cannon", Name = "Glass Cannon", Description = "Max HP becomes 1 and you can't lose HP. Show Limit +20. Lose the run if you lose a Round", Rarity = Rarity.Legendary, Mods = new RelicMods { ShowThresholdBonus = 20, CannotLoseHp = true, LoseOnRoundLoss = true } });
            list.Add(new RelicDef { Id = "relic_alarm_clock", Name = "Wake-Up Call", Description = "The first Joker you get each Round arrives awake", Rarity = Rarity.Uncommon });
            // Fires on Exchange events, for the human only, and returns the same RandomBotDraws of
            // 1 as Night Club, but with a log line.
            list.Add(new RelicDef { Id = "relic_toll", Name = "Cover Charge", Description = "Whenever you exchange, a random Enemy Draws 1", Rarity = Rarity.Common,
                Triggers = { new Trigger { Id = "relic_toll_trigger", Phase = TriggerPhase.React, Event = EventType.Exchange,
                    Condition = (e, g) => IsHuman(e),
                    Execute = (e, g) => new TriggerEffect { RandomBotDraws = 1, Log = "Cover Charge" } } } });
            list.Add(new RelicDef { Id = "relic_pick_of_the_pile", Name = "First Pick", Description = "At the Start of each Round, choose which Joker is on top of your Joker pile", Rarity = Rarity.Common });
            list.Add(new RelicDef { Id = "relic_grimoire", Name = "Recipe Book", Description = "The first Joker you use each Round fires twice (not Kicker or a temporary Joker)", Rarity = Rarity.Rare });
            list.Add(new RelicDef { Id = "relic_lockpick", Name = "Lockpick", Description = "Once each Round, before you exchange, Pick Lock: The Rank of a Card you choose becomes the Gate Rank", Rarity = Rarity.Rare });
            list.Add(new RelicDef { Id = "relic_overclock", Name = "Fast Service", Description = "Each Match fills 1 more sector of your Joker ring", Rarity = Rarity.Common });
            list.Add(new RelicDef { Id = "relic_kings_favour", Name = "King's Favour", Description = "At any Show, your Kings count 0, and each Enemy takes 4 damage for each of them", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_bartenders_eye", Name = "Bartender's Eye", Description = "When Show is called, you see each Total before you choose a Drink", Rarity = Rarity.Common });
            list.Add(new RelicDef { Id = "relic_vulture", Name = "Hustler", Description = "At the Start of each Round, the Enemy with the least HP is dealt 1 extra Card", Rarity = Rarity.Common });
            list.Add(new RelicDef { Id = "relic_heckler", Name = "Heckler", Description = "Whenever an Enemy's Show goes wrong, gain $10", Rarity = Rarity.Common });
            list.Add(new RelicDef { Id = "relic_not_so_fast", Name = "Not So Fast", Description = "When an Enemy calls Show, your Cards of your highest Rank count 0", Rarity = Rarity.Rare });
            list.Add(new RelicDef { Id = "relic_shakedown", Name = "Shakedown", Description = "Enemies pay the Ante too when they lose a Round", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_silver_tongue", Name = "Silver Tongue", Description = "When you'd lose HP at a Show, you may pay $1 for each 3 HP instead", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_close_call", Name = "Close Call", Description = "Lose a Round by 7 or less and you take no Show damage. The Ante still applies", Rarity = Rarity.Common });
            // Reads the rank stored in g.S.FavouriteRank, and the Condition is false while none is
            // stored. The log interpolates e.Card through its string form.
            list.Add(new RelicDef { Id = "relic_favourite", Name = "The Usual", Description = "Choose a Rank when you buy this. Whenever you Discard a Card of that Rank, each Enemy takes 2 damage", Rarity = Rarity.Uncommon,
                Triggers = { new Trigger { Id = "relic_favourite_trigger", Phase = TriggerPhase.React, Event = EventType.Discard,
                    Condition = (e, g) => IsHuman(e) && g.S.FavouriteRank.HasValue && g.CountsAs(e.Card, g.S.FavouriteRank.Value),
                    Execute = (e, g) => new TriggerEffect { DamageBots = 2, Log = $"The Usual: {e.Card} deals 2 to every Enemy" } } } });
            list.Add(new RelicDef { Id = "relic_smudged_ink", Name = "Blurred Vision", Description = "Hearts and Diamonds count as 1 Suit for your Suit relics, and so do Clubs and Spades", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_fifteen_two", Name = "Fifteen Two", Description = "Cards that add up to 15 can be Discarded together as a Multi-Discard", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_flush", Name = "Flush", Description = "3 or more Cards of 1 Suit can be Discarded together as a Multi-Discard", Rarity = Rarity.Uncommon });
            // Passes g.TrumpSuit straight into HumanDiscardedSuit, whose null check makes the
            // trigger fail whenever no trump suit is set.
            list.Add(new RelicDef { Id = "relic_trumps", Name = "Trumps", Description = "Each Round, 1 Suit is trumps. Whenever you Discard a trump Card, each Enemy takes 1 damage", Rarity = Rarity.Uncommon,
                Triggers = { new Trigger { Id = "relic_trumps_trigger", Phase = TriggerPhase.React, Event = EventType.Discard,
                    Condition = (e, g) => HumanDiscardedSuit(e, g, g.TrumpSuit),
                    Execute = (e, g) => new TriggerEffect { DamageBots = 1, Log = $"Trumps: {e.Card} deals 1 to every Enemy" } } } });
            // A Modify-phase trigger on BotDamage that returns ModifyDamage = ceil(Amount × 0.5 ×
            // curse count) instead of a React effect. Damage with Source "propagation" is
            // excluded, and with no debuffs the Condition is false. For example, 5 damage with 3
            // debuffs gives ceil(7.5) = 8.
            list.Add(new RelicDef { Id = "relic_hex_eater", Name = "Black Cat", Description = "Enemies take 50% more damage for each curse you carry", Rarity = Rarity.Rare,
                Triggers = { new Trigger { Id = "relic_hex_eater_trigger", Phase = TriggerPhase.Modify, Event = EventType.BotDamage,
                    Condition = (e, g) => e.Source != "propagation" && g.S.Debuffs.Count > 0,
                    Execute = (e, g) => new TriggerEffect { ModifyDamage = (int)Math.Ceiling(e.Amount * 0.5 * g.S.Debuffs.Count) } } } });
            list.Add(new RelicDef { Id = "relic_piggy_bank", Name = "Piggy Bank", Description = "At the End of each Round, gain $4. The first time you spend money at a later Lounge visit, it breaks", Rarity = Rarity.Common });
            list.Add(new RelicDef { Id = "relic_nest_egg", Name = "Nest Egg", Description = "Win 3 Shows while holding it and it hatches into a random Rare relic", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_hip_flask", Name = "Hip Flask", Description = "Hold 4 Drinks", Rarity = Rarity.Common });
            list.Add(new RelicDef { Id = "relic_short_change", Name = "Short Change", Description = "Rerolling doesn't Heal Enemies", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_barfly", Name = "Barfly", Description = "Choose your Round Drink after you see your Hand", Rarity = Rarity.Common });
            // Mods hold only IncomeBonus 8. The doubled Ante from the description has no field in
            // this definition.
            list.Add(new RelicDef { Id = "relic_gold_tooth", Name = "Gold Tooth", Description = "At the End of each Round, gain $8. Your Ante is doubled", Rarity = Rarity.Common, Mods = new RelicMods { IncomeBonus = 8 } });
            list.Add(new RelicDef { Id = "relic_blood_money", Name = "Blood Money", Description = "Whenever you gain money, each Enemy takes half that much damage (rounded up)", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_copycat", Name = "Copycat", Description = "Copies the relic to its right. Drag your relics to reorder them", Rarity = Rarity.Rare });
            list.Add(new RelicDef { Id = "relic_jokers_wild", Name = "Joker's Wild", Description = "At a Show you win, each Enemy takes 8 damage for each Joker you hold", Rarity = Rarity.Uncommon });
            // Uses the same floor of 1 as Clink, but pays money, so Count 4 gives GainMoney 4 and
            // the log "Tip Jar: +$4".
            list.Add(new RelicDef { Id = "relic_tip_jar", Name = "Tip Jar", Description = "Gain $1 for each Card you Match", Rarity = Rarity.Common,
                Triggers = { new Trigger { Id = "relic_tip_jar_trigger", Phase = TriggerPhase.React, Event = EventType.Match,
                    Condition = (e, g) => IsHuman(e),
                    Execute = (e, g) => { int n = Math.Max(1, e.Count); return new TriggerEffect { GainMoney = n, Log = $"Tip Jar: +${n}" }; } } } });
            // Targets the bot that matched rather than a random one. The Condition requires a
            // non-null player that is a bot, and DamageSpecificBot carries that player's Id with
            // Amount 2.
            list.Add(new RelicDef { Id = "relic_thorns", Name = "Brass Knuckles", Description = "Whenever an Enemy Matches, it takes 2 damage", Rarity = Rarity.Common,
                Triggers = { new Trigger { Id = "relic_thorns_trigger", Phase = TriggerPhase.React, Event = EventType.Match,
                    Condition = (e, g) => e.Player != null && e.Player.IsBot,
                    Execute = (e, g) => new TriggerEffect { DamageSpecificBot = new BotHit { BotId = e.Player.Id, Amount = 2 }, Log = $"Brass Knuckles: {e.Player.Name} takes 2" } } } });
            list.Add(new RelicDef { Id = "relic_pickpocket", Name = "Pickpocket", Description = "Whenever you take the top Discard, gain $2", Rarity = Rarity.Common });
            list.Add(new RelicDef { Id = "relic_quick_hands", Name = "Quick Hands", Description = "Your first Discard each Round doesn't Draw", Rarity = Rarity.Common });
            list.Add(new RelicDef { Id = "relic_card_shark", Name = "Card Shark", Description = "Whenever you Draw a Face Card, a random Enemy takes 2 damage", Rarity = Rarity.Common });
            list.Add(new RelicDef { Id = "relic_deep_pockets", Name = "Deep Pockets", Description = "Gain $1 for each 2 Cards you Draw in a Round", Rarity = Rarity.Common });
            // MaxHpBonus 25 is the only part expressed in Mods. The draw-two rule from the
            // description is not.
            list.Add(new RelicDef { Id = "relic_bottomless_cup", Name = "Bottomless Cup", Description = "Max HP +25. After a Discard, you Draw 2 from the Draw pile instead of 1", Rarity = Rarity.Common, Mods = new RelicMods { MaxHpBonus = 25 } });
            list.Add(new RelicDef { Id = "relic_bloodletters_bowl", Name = "Cut Glass", Description = "At the Start of your Turn, lose 2 HP, then your Middle Card gains Shifted -2", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_battle_scars", Name = "Battle Scars", Description = "Whenever you lose 10 or more HP at once, Max HP +2", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_prospector", Name = "Gold Digger", Description = "The 5th Card you Draw each Round is Gilded", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_undertow", Name = "Dregs", Description = "Each Card you Draw gains Shifted -4 (not when dealt)", Rarity = Rarity.Rare });
            list.Add(new RelicDef { Id = "relic_epidemic", Name = "Rumour Mill", Description = "At the Start of each Round, a random Card you hold becomes Contagious", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_lodestone", Name = "Paperweight", Description = "At the Start of each Round, a Fleeting, Negative copy of a random 4 from your deck joins your Hand. Whenever you Draw a Card, it gains Shifted -1", Rarity = Rarity.Rare });
            list.Add(new RelicDef { Id = "relic_vow_of_patience", Name = "Waiting Game", Description = "Whenever you Discard a single Card when you could have Multi-Discarded, each Enemy takes 7 damage", Rarity = Rarity.Uncommon });
            list.Add(new RelicDef { Id = "relic_shoot_the_moon", Name = "Shoot the Moon", Description = "Call Show at a Total of 0: Enemies take double Show damage", Rarity = Rarity.Uncommon });
            list.AddRange(FlippedJokersAndRelics.Relics());
            return list;
        }

        /// <summary>
        /// The first two curses set no Kind, leaving the enum default, and carry their effect in
        /// the numeric fields IncomeReduction 10 and ShowThresholdReduction 3. Every other entry
        /// sets a CurseKind and no numbers here.
        /// </summary>
        public static readonly List<DebuffDef> Debuffs = new()
        {
            new DebuffDef { Id = "debuff_income", Name = "Poverty", Description = "Gain $10 less each Round", IncomeReduction = 10 },
            new DebuffDef { Id = "debuff_show", Name = "High Stakes", Description = "Your Show Limit is 3 lower", ShowThresholdReduction = 3 },
            new DebuffDef { Id = "curse_dead_weight", Kind = CurseKind.DeadWeight, Name = "Dead Weight", Description = "You're dealt an Anchored, Fleeting 2 at the Start of your Round" },
            new DebuffDef { Id = "curse_burn", Kind = CurseKind.Burn, Name = "Burn", Description = "Every 3rd Turn of yours, 2 Anchored, Fleeting Burn Cards join your Hand. When the Round Ends, lose 2 HP for each Burn you hold" },
            new DebuffDef { Id = "curse_haunt", Kind = CurseKind.Haunt, Name = "Haunt", Description = "Each Round your highest Card is Haunted" },
            new DebuffDef { Id = "curse_enthralled", Kind = CurseKind.Enthralled, Name = "Siren Song", Description = "On every 3rd Turn of yours you're dealt a Siren: An Enthralled Card worth 0" },
            new DebuffDef { Id = "curse_loaded_deck", Kind = CurseKind.LoadedDeck, Name = "Loaded Deck", Description = "Every 3rd Turn of yours, each Enemy is dealt a −1 Card" },
            new DebuffDef { Id = "curse_hand_me_down", Kind = CurseKind.HandMeDown, Name = "Hand-Me-Down", Description = "Every 2nd Turn of yours, a random Enemy passes you their highest Card" },
            new DebuffDef { Id = "curse_snip", Kind = CurseKind.Snip, Name = "Snip", Description = "Every 3rd Turn of yours is skipped" },
            new DebuffDef { Id = "curse_sloth", Kind = CurseKind.Sloth, Name = "Sloth", Description = "You can Discard at most 2 Cards at a time" },
            new DebuffDef { Id = "curse_borrowed_time", Kind = CurseKind.BorrowedTime, Name = "Borrowed Time", Description = "Using a Joker Ends your Turn" },
            new DebuffDef { Id = "curse_withered", Kind = CurseKind.Withered, Name = "Withered", Description = "Jokers are auto-Drawn 2 Turns slower" },
            new DebuffDef { Id = "curse_smoggy", Kind = CurseKind.Smoggy, Name = "Smoggy", Description = "You can use only 1 Joker each Turn" },
            new DebuffDef { Id = "curse_bound", Kind = CurseKind.Bound, Name = "Bound", Description = "Cards you Draw can't be Discarded on your next Turn" },
            new DebuffDef { Id = "curse_brotherhood", Kind = CurseKind.Brotherhood, Name = "Brotherhood", Description = "When an Enemy calls Show, the other Enemies take 75% less damage" },
            new DebuffDef { Id = "curse_pettiness", Kind = CurseKind.Pettiness, Name = "Pettiness", Description = "Your Playing Cards count 1 more" },
            new DebuffDef { Id = "curse_fragile", Kind = CurseKind.Fragile, Name = "Fragile", Description = "Each of your Jokers can be used twice a Round, then it's Exiled until the next Round" },
            new DebuffDef { Id = "curse_overloaded", Kind = CurseKind.Overloaded, Name = "Overloaded", Description = "Each Joker you use puts a random Fleeting Face Card into your Hand" },
            new DebuffDef { Id = "curse_volatile", Kind = CurseKind.Volatile, Name = "Volatile", Description = "At the Start of each of your Turns, a random Card you hold becomes Volatile" },
        };

        /// <summary>
        /// First match in list order; an unknown id returns null.
        /// </summary>
        public static DebuffDef FindDebuff(string id) => Debuffs.FirstOrDefault(d => d.Id == id);

        /// <summary>
        /// Enum ToString gives the member name, so Rarity.Uncommon becomes "Uncommon".
        /// </summary>
        public static string RarityName(Rarity r) => r.ToString();

        /// <summary>
        /// An event with no Player counts as not human, so it never passes this check.
        /// </summary>
        internal static bool IsHuman(GameEvent e) => e.Player != null && !e.Player.IsBot;
        /// <summary>
        /// The &amp;&amp; chain guards each dereference: s.Value is read only after s != null, and
        /// e.Card.Suit only after e.Card != null. Cards that are not plain are rejected before any
        /// suit check. The final comparison goes through g.SuitCounts rather than ==, so the Game
        /// decides which suits count as the same.
        /// </summary>
        internal static bool HumanDiscardedSuit(GameEvent e, Game g, Suit? s) => IsHuman(e) && s != null && e.Card != null && e.Card.IsPlain && g.SuitCounts(e.Card.Suit, s.Value);
        /// <summary>
        /// Returns a BotHit for one bot chosen through g.Rng.Pick. The candidate list is rebuilt on
        /// each call, so it reflects the players present at that moment.
        /// </summary>
        internal static BotHit RandomBotHit(Game g, int amount)
        {
            // Keeps only players with IsBot set, in the order they appear in g.S.Players.
            var bot = g.Rng.Pick(g.S.Players.Where(p => p.IsBot).ToList());
            return new BotHit { BotId = bot.Id, Amount = amount };
        }
    }
}
