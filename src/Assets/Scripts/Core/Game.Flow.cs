/*
 * Runs a single-player card game's state as one object, and holds the queue that orders what
 * happens during the player's turn. Work is scheduled with Later or Trigger, gathered by RunBlock,
 * and drained by Pump. Pump stops whenever a choice is pending or a beat is held, and
 * ResolveOption and ResumeBeat restart it through Entry. Once the queue is empty and no choice is
 * pending, discarded cards lose their modifiers. Relic hooks, logging helpers and derived numbers
 * such as ante, thresholds and hand sums all read the shared GameState S and the current
 * RoundState R.
 */
namespace LeastCount.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The whole game in one place - every rule, every prompt, every bot. Everything else asks this object
    /// what state the table is in and says what happened. No rendering, no input, no Unity.
    /// </summary>
    public sealed partial class Game
    {
        /// <summary>Steps held back while another is running their own. Nested work lands ahead of what was already queued.</summary>
        private List<Action>? stepBlock;

        /// <summary>
        /// The main queue of deferred work. Pump takes steps from the front, and RunBlock pushes
        /// newly scheduled work onto the front, so responses run before older work.
        /// </summary>
        private readonly LinkedList<Action> steps = new();
        /// <summary>
        /// Guards against Pump running inside itself. Stacking also reads it to decide whether a
        /// trigger must wait its turn.
        /// </summary>
        private bool pumping;

        /// <summary>
        /// The Presenter's flag, mirrored here so a step knows if there is a Screen to hold a beat for at all.
        /// </summary>
        public bool Paced;

        public const int FinalRound = 18;

        public const int BotShowThreshold = 5;

        /// <summary>
        /// Feeds ShowThreshold through BaseLimitNow, except while an Absinthe round drink is
        /// active, when the base is 10 instead.
        /// </summary>
        public const int BaseShowThreshold = 5;

        public bool HoldShowForDrink;

        public Func<Game, DrinkDef?>? AutoShowDrink;

        /// <summary>
        /// Index of the next joker in roundPile. Jokers before it have already come out, as
        /// JokersLeftInPile and JokersStillInPile show.
        /// </summary>
        private int pileIndex;

        public const int AutoDrawSleep = 1;
        public const int ExchangeSleep = 1;

        private bool playerTurnBegun;
        /// <summary>
        /// The player's turn count within the round. It is the clock for IsBound, SleepTurnsLeft,
        /// PendulumProgress and the turn numbers that NoteDrawn records.
        /// </summary>
        private int playerTurnsThisRound;
        /// <summary>
        /// Under the Smoggy curse, CanUseJoker allows only one joker per turn while this is below
        /// 1.
        /// </summary>
        private int jokersUsedThisTurn;
        private int discardsThisRound;
        private int encore;

        private bool buyInReady;

        public bool IsTutorial;

        public System.Nullable<Rank> FeaturedRank { get; private set; }

        public Func<int, IList<(Rank Rank, Suit Suit)>>? StackedDealFor;

        /// <summary>The tutorial's after-Round stock.</summary>
        public Action<Game>? StockLounge;

        public const double AntePerRound = 1d;
        private int pulseCount;
        private int grimoireRaise;
        public bool SplitBotReplaces;
        private (Player, int, BotStepResult)? pendingBotStep;
        private int wellspringThisRound;
        private bool lampLit;
        public const int BaseRelicSlots = 5;
        // Rarity odds in percent, [Common, Uncommon], the rest Rare: plain values.
        private static readonly int[] UsualOdds = { 60, 30 };
        /// <summary>
        /// Same layout as UsualOdds: 30 Common, 45 Uncommon, and the remaining 25 Rare.
        /// </summary>
        private static readonly int[] RarerOdds = { 30, 45 };
        private const double CainHealChance = 0.5;
        public const int JokerReplaceFee = 2;
        public const int MinDeckRanks = 10;
        public const int MinDeckCards = 80;
        public const int MaxNaturalJokers = 16;
        public const int HouseOfferCount = 3;
        private static readonly Rank[] AllRanks = { Rank.A, Rank.Two, Rank.Three, Rank.Four, Rank.Five, Rank.Six, Rank.Seven, Rank.Eight, Rank.Nine, Rank.Ten, Rank.J, Rank.Q, Rank.K };
        private static readonly Suit[] AllSuits = { Suit.Hearts, Suit.Diamonds, Suit.Clubs, Suit.Spades };
        private int quietHour;
        private JokerDef? lastJokerDef;
        private Action? deferredPick;
        private int clingsThisRound;
        private int clingsThisTurn;
        private bool ivyMaskTurn;
        private bool goldVeinTurn;
        private bool proxyTurn;
        private bool matchedThisTurn;
        private bool shaleTurn;
        private bool indulgenceTurn;
        private int chandelierThisTurn;
        private int hotTowelHealed;
        private int raisesThisTurn;
        private int quickSaved;
        private int counterSaved;
        private int risenThisRound;
        private bool collectionTurn;
        private int wagerBank;
        private bool insured;
        private int oathThisRound;
        private int cuppingHeal;
        private int mixedGrill;
        private int conjunction;
        private int sacredLeft;
        private int deusManifests;
        private int loveKnots;
        private int finalBowUsed;
        private int moltingUsed;
        private int glutAtTurnStart;
        private int currentRaise;
        private static readonly int[] NoRanks;
        public const int LeechedShift = 5;
        // Suit tie-break order: the Suit enum's own.
        private static readonly Suit[] EndSuitOrder = AllSuits;
        public bool AutoCling;

        /// <summary>Records one player action, with where in the run it happened and the state it left behind.</summary>
        internal void Act(string what)
        {
            // Inside a live round the place reads like "R3 T5". Outside one it shows the round and
            // the phase name.
            var where = S.Phase == Phase.Round && R != null ? $"R{S.Round} T{R.TurnNumber}" : $"R{S.Round} {S.Phase}";
            var state = S.Phase == Phase.Round && R != null
                ? $"Hand {string.Join(" ", Hand.Select(c => c.ToString()))} = {PlayerHandSum()} · HP {S.PlayerHp}/{S.PlayerMaxHp} · ${S.Money}"
                : $"HP {S.PlayerHp}/{S.PlayerMaxHp} · ${S.Money}";
            // Entries are numbered from 1 and padded to four digits, with the place left-aligned
            // in ten characters. The first entry starts "0001".
            Actions.Add($"{Actions.Count + 1:0000} {where,-10} {what}   [{state}]");
            // RecAct gets the raw action together with the formatted line that was just added.
            RecAct(what, Actions[Actions.Count - 1]);
        }

        /// <summary>
        /// Null cards are dropped. A null or empty input gives "none" instead of an empty string.
        /// </summary>
        internal static string CardList(IEnumerable<Card?>? cards)
        {
            var list = cards?.Where(c => c != null).Select(c => c!).ToList();
            if (list != null && list.Count != 0)
                return string.Join(" ", list.Select(Named));
            return "none";
        }

        /// <summary>
        /// A plain card whose Id ends in "_3" shows as its text plus ".3". An Id with no
        /// underscore, or with a non-numeric tail, shows as its text plus "#" and the whole Id.
        /// Non-plain cards use their own text.
        /// </summary>
        private static string Named(Card c)
        {
            if (!c.IsPlain)
                return c.ToString();
            var cut = c.Id.LastIndexOf('_');
            if (cut < 0 || !int.TryParse(c.Id.Substring(cut + 1), out var copy))
                return $"{c}#{c.Id}";
            return $"{c}.{copy}";
        }

        /// <summary>
        /// Wraps the single card in an array, so a null card prints "none".
        /// </summary>
        internal static string CardList(Card? c) => CardList(new[] { c });

        /// <summary>
        /// Gives an empty string when there is no shop. Otherwise it lists each table under its
        /// bot's name with wares and prices, tags loot tables, and then lists the house offers.
        /// </summary>
        private string LoungeStock()
        {
            if (Shop == null)
                return "";
            var tables = Shop.Tables.Select(t => S.Players[t.BotId].Name + ": "
                + string.Join(", ", t.Wares.Select(w => $"{w.Name} (${w.ListPrice})"))
                + (t.Loot ? " [loot]" : ""));
            var house = Shop.HouseOffers.Select(o => o.Drink != null ? o.Drink.Name : DeckChangeName(o.Kind) + " " + Card.RankLabel(o.Rank));
            return string.Join("; ", tables) + "; House: " + string.Join(", ", house);
        }

        /// <summary>
        /// DrawRelics increments this even when the draw produced no card.
        /// </summary>
        public int CardsDrawnThisRound { get; private set; }

        public const int GateCapPerRound = 5;
        public const int LateShowTurn = 4;
        private int discardedThisTurn;
        private int alarmsUsed;
        private int lockpicksUsed;
        private bool grimoireUsed;
        private Joker? grimoireQueued;
        private int jokerRing;
        private bool moonShot;
        private bool showPrepared;
        private bool silverPay;
        private int marbleUses;
        private int kingsAtShow;
        // What Copycat may copy: every shop relic but another Copycat.
        private static readonly HashSet<string> Copyable = new HashSet<string>(Content.ShopRelics.Select(r => r.Id).Where(id => id != "relic_copycat"));
        public Func<Game, bool>? AutoSilverTongue;
        private int telIndex;
        private bool ticking;

        private void DrawRelics(Card? c)
        {
            var drawn = ++CardsDrawnThisRound;   // a deferred trigger reads this Draw's count, not the last one's
            if (c == null)
                return;

            // Deep Pockets stacks the same way every count does - one coin per copy, every other Card.
            var pockets = RelicCount("relic_deep_pockets");
            Trigger(() =>
            {
                // Pays on even draw counts only. With two copies, draws 2, 4, 6 and so on each pay
                // 2 coins.
                if (pockets > 0 && drawn % 2 == 0)
                {
                    EarnMoney(pockets);
                    Pulse("relic_deep_pockets");
                }
            });
            var shark = RelicCount("relic_card_shark");
            Trigger(() =>
            {
                // Fires for plain cards whose rank's enum value is 11 or more.
                if (shark > 0 && c.IsPlain && (int)c.Rank >= 11)
                {
                    for (var i = 0; i < shark; i++)
                    {
                        // Each copy picks its own random bot, so one bot can be hit more than
                        // once.
                        var foe = Rng.Pick(Bots.ToList());
                        var dealt = DealDamageToBot(foe, 2, false, false);
                        AddLog($"Card Shark: {c} deals {dealt} to {foe.Name}", true);
                    }
                    Pulse("relic_card_shark");
                }
            });
            Trigger(() =>
            {
                // The Gold Digger gilds the fifth Card drawn this Round.
                if (drawn == 5 && c.IsPlain && RelicCount("relic_prospector") > 0)
                {
                    c.Gilded = true;
                    AddLog($"Gold Digger: your 5th Draw, {c}, is Gilded", true);
                    Pulse("relic_prospector");
                }
            });
            var und = RelicCount("relic_undertow");
            Trigger(() =>
            {
                // Each copy is four its own - two of them is eight, stacking what one gives rather than matching it.
                if (und > 0 && c.IsPlain)
                {
                    c.ValueShift -= 4 * und;
                    Pulse("relic_undertow");
                }
            });
        }

        /// <summary>
        /// Makes one extra draw per copy of the relic, and stops early if a draw returns no card.
        /// </summary>
        private void CupDraws()
        {
            var n = RelicCount("relic_bottomless_cup");
            for (var i = 0; i < n; i++)
            {
                var c = DrawFor(You, "player_action");
                if (c == null)
                    break;
                AddLog($"Bottomless Cup: Drew {c} too");
                Pulse("relic_bottomless_cup");
            }
        }

        private void BattleScars(int lost)
        {
            var n = RelicCount("relic_battle_scars");
            // Only a single loss of 10 or more counts. Each copy adds 2 to max HP without healing,
            // so 3 copies on a 12 HP hit add 6.
            if (n == 0 || lost < 10)
                return;
            S.PlayerMaxHp += 2 * n;
            AddLog($"Battle Scars: Max HP +{2 * n}", true);
            Pulse("relic_battle_scars");
        }

        private void BloodletterTurn()
        {
            // RelicCount is evaluated again on each pass, so the loop follows the current count.
            for (var i = 0; i < RelicCount("relic_bloodletters_bowl"); i++)
            {
                // The damage is capped so it leaves at least 1 HP. At 2 HP this takes 1, and at 1
                // HP it takes nothing.
                DamagePlayer(Math.Min(2, Math.Max(0, S.PlayerHp - 1)));
                Pulse("relic_bloodletters_bowl");
                // The middle-card penalty is applied on every pass, even when no HP was lost.
                WithMiddleCard("Cut Glass", null, DrawChoice.None, true, mid =>
                {
                    mid.ValueShift -= 2;
                    AddLog($"Cut Glass: −2 HP, your {mid} is worth 2 less", true);
                });
            }
        }

        private void Exsanguinate()
        {
            var before = S.PlayerHp;
            // Half the current HP, rounded down, capped so it leaves 1. At 9 HP this asks for 4,
            // and at 1 HP it asks for 0.
            DamagePlayer(Math.Min(S.PlayerHp / 2, Math.Max(0, S.PlayerHp - 1)));
            // Measured as the actual HP difference, so the bots take whatever DamagePlayer really
            // removed.
            var taken = before - S.PlayerHp;
            if (taken > 0)
                DealDamageToBots(taken);
            AddLog($"  Bar Fight: you lose {taken} HP, every Enemy takes {taken}", true);
        }

        private void Later(Action? a)
        {
            if (a == null)
                return;
            // Inside a RunBlock, work collects in that block's list. Otherwise it goes to the back
            // of the main queue.
            if (stepBlock != null)
                stepBlock.Add(a);
            else
                steps.AddLast(a);
        }

        /// <summary>
        /// Runs one step's Actions with any Step it schedules held apart from the rest of the queue, then puts
        /// them ahead of what was there in the same order - which is the order the plays are animated in, and
        /// has to be, or nothing read like a response to it.
        /// </summary>
        private void RunBlock(Action a)
        {
            // Saves the enclosing block, so blocks can nest and each one collects only its own
            // scheduled work.
            var outer = stepBlock;
            var inner = new List<Action>();
            stepBlock = inner;
            try
            {
                a();
            }
            finally
            {
                // Restored in finally, so an exception in a step cannot leave later scheduling
                // stuck in a dead list.
                stepBlock = outer;
            }
            if (outer != null)
            {
                // A nested block hands its work to the parent in order, and the outermost block
                // decides where all of it lands.
                outer.AddRange(inner);
                return;
            }
            // Pushing in reverse keeps the order. Collected [a, b] becomes a, b, followed by
            // whatever was queued before.
            for (var i = inner.Count - 1; i >= 0; i--)
                steps.AddFirst(inner[i]);
        }

        /// <summary>A round that is over has nothing left to do, and what stays queued from one that ended out of turn leaks into the next Deal like a ghost.</summary>
        private bool FlowLive => S.Phase == Phase.Round && R != null && !R.RoundOver;

        // Run while the player's own turn has things happening - a card answering their own play is part of that play.
        private bool Stacking => (pumping || stepBlock != null) && FlowLive && IsPlayerTurn;

        /// <summary>
        /// Runs at once unless the player's turn is already stepping. In that case it is queued, so
        /// it resolves as a response after the step that caused it.
        /// </summary>
        private void Trigger(Action? a)
        {
            if (a == null)
                return;
            if (Stacking)
                Later(a);
            else
                a();
        }

        private void Pump()
        {
            // A nested call returns at once, and the outer loop keeps draining.
            if (pumping)
                return;
            pumping = true;
            try
            {
                // A pending choice or a held beat pauses the drain. ResolveOption or ResumeBeat
                // continues it through Entry.
                while (steps.Count > 0 && Pending == null && !AwaitingBeat)
                {
                    // Once the round is over or gone, the leftover steps are dropped rather than
                    // run.
                    if (!FlowLive)
                    {
                        steps.Clear();
                        break;
                    }
                    var op = steps.First!.Value;
                    steps.RemoveFirst();
                    // Keeps beatSteps from growing with beats that have already run.
                    beatSteps.Remove(op);
                    var flashMark = flashes.Count;
                    var pulseMark = pulseCount;
                    RunBlock(op);
                    GapAfter(flashMark, pulseMark);
                }
            }
            finally
            {
                pumping = false;
            }
            // Modifier cleanup waits until every queued step has finished and no choice is open.
            if (steps.Count == 0 && Pending == null)
                CleanDiscards();
        }

        public bool AwaitingBeat { get; private set; }

        /// <summary>How long the gap about to open should be.</summary>
        public float BeatSeconds { get; private set; }

        /// <summary>
        /// Schedules a <see cref="AwaitingBeat"/> hold as a step of its own. With no Presenter to pace (<see cref="Paced"/>
        /// is false) the step ends having done nothing, and the queue runs straight through.
        /// </summary>
        private void Beat(float seconds)
        {
            Action a = () =>
            {
                // Pacing and turn are checked when the step runs, not when it is scheduled.
                if (!Paced || !IsPlayerTurn)
                    return;
                AwaitingBeat = true;
                BeatSeconds = seconds;
            };
            // Registering the beat lets GapAfter see that a deliberate pause is next and skip
            // adding its own.
            beatSteps.Add(a);
            Later(a);
        }

        /// <summary>
        /// The hold after a step, only when that step flashed or pulsed something and no beat of its own is next.
        /// </summary>
        private void GapAfter(int flashMark, int pulseMark)
        {
            // && binds tighter than ||, so the middle condition means "nothing new flashed and
            // nothing new pulsed".
            if (!Paced || !IsPlayerTurn || flashes.Count <= flashMark && pulseCount <= pulseMark || AwaitingBeat || Pending != null)
                return;
            if (steps.Count == 0 || beatSteps.Contains(steps.First!.Value))
                return;
            AwaitingBeat = true;
            // The automatic gap is always half a second. Deliberate beats carry their own length.
            BeatSeconds = 0.5f;
        }

        /// <summary>Releases the held beat and carries on. A no-op with nothing held.</summary>
        public void ResumeBeat()
        {
            if (!AwaitingBeat)
                return;
            AwaitingBeat = false;
            // An empty entry just restarts Pump on whatever is still queued.
            Entry(() => { });
        }

        private void Flash(string? word)
        {
            if (!string.IsNullOrEmpty(word))
                flashes.Add(word!);
        }

        /// <summary>Hands back and empties the flash popups the Game has queued, each once.</summary>
        public List<string> TakeFlashes()
        {
            // The list is copied before clearing, so the caller keeps its own list and each flash
            // goes out once.
            var taken = new List<string>(flashes);
            flashes.Clear();
            return taken;
        }

        /// <summary>Something changed under a Card the player can see without it moving, so its shown state is out of date and says so.</summary>
        private void PulseCard(Card? c)
        {
            if (c != null)
                Pulse("card:" + c.Id);
        }

        internal void CleanDiscards()
        {
            if (R == null)
                return;
            // Curses and special cards keep their state. Every other discarded card goes back to
            // plain, with all of its modifiers reset.
            foreach (var c in R.DiscardPile.Where(c => !c.IsCurse && !c.IsSpecial))
            {
                c.ValueShift = 0;
                c.RankShift = 0;
                c.Negative = false;
                c.Wild = false;
                c.Volatile = false;
                c.VolatileFresh = false;
                c.Contagious = false;
                c.ContagiousCopies = 0;
                c.Gilded = false;
                c.Split = 0;
                c.Haunted = false;
                c.Clinging = false;
                c.Clung = 0;
                c.Replace = false;
                c.Avalanche = false;
                c.Riders = null;
                c.Fed = 0;
                c.Devourer = false;
                c.Exchangeable = false;
            }
        }

        /// <summary>An outside entry - something the player's own click caused - owns the stepping itself instead of leaving it to whatever is already running.</summary>
        private void Entry(Action a)
        {
            // Works like one Pump iteration for an outside call: the block, the gap check, and
            // then draining the queue.
            var flashMark = flashes.Count;
            var pulseMark = pulseCount;
            RunBlock(a);
            GapAfter(flashMark, pulseMark);
            Pump();
        }

        /// <summary>Queued work still to be caught up on - the presentation's hold until it clears.</summary>
        public bool StepsWaiting => steps.Count > 0;

        /// <summary>What is left is superseded, so it just goes, queued or held beneath the work it would have been in the middle of.</summary>
        private void ClearSteps()
        {
            // Also drops the open block and the beat registry, so nothing half-collected survives.
            steps.Clear();
            stepBlock = null;
            beatSteps.Clear();
        }

        private PickChoice AskOptions(string title, string note, IList<string> options, Action<int> pick, Joker? joker = null, int aiPick = -1)
        {
            // Sets the choice as Pending and returns it so callers can adjust it. OnOption runs
            // later through ResolveOption.
            var pc = new PickChoice { Joker = joker, Title = title, Note = note, Options = options.ToList(), OnOption = pick, NotJoker = true, DrawFrom = DrawChoice.None, AiOption = aiPick };
            Pending = pc;
            return pc;
        }

        /// <summary>The player's end of <see cref="AskOptions"/> - a branch number back.</summary>
        public bool ResolveOption(int index)
        {
            // The attempt is logged even when the index is then rejected.
            Act($"Option: {index}");
            // If validation fails, Pending is left in place and the same question stays open.
            if (Pending is not PickChoice pc || pc.Options == null || index < 0 || index >= pc.Options.Count)
                return false;
            // Pending is cleared before the branch runs, so the branch can open a new choice of
            // its own.
            Pending = null;
            Entry(() => pc.OnOption(index));
            return true;
        }

        private PickChoice RulePick(string title, string note, List<Card> cards, string zone, int count, PickZoneKind kind,
            Action<List<Card>> resolve, string confirm = "Confirm", string? skip = null, int min = -1)
        {
            // The second argument of Resolve is ignored, and only the first zone's picks reach the
            // callback.
            var pc = new PickChoice { Title = title, Note = note, Cards = cards, ZoneA = zone, CountA = count, KindA = kind, MinA = min,
                ConfirmText = confirm, SkipText = skip, NotJoker = true, DrawFrom = DrawChoice.None,
                Resolve = (a, _) => resolve(a) };
            Pending = pc;
            return pc;
        }

        public DrinkDef? RoundDrink { get; private set; }
        public DrinkDef? ShowDrink { get; private set; }
        public bool AwaitingShowDrink { get; private set; }
        public GameState S { get; }
        public SeededRng Rng { get; }
        public RoundState? R { get; private set; }
        public PendingChoice? Pending { get; private set; }
        public RoundSummary? Summary { get; private set; }
        public ShopState? Shop { get; private set; }
        public int PlayerDrawsThisTurn { get; private set; }
        public int PlayerDrawsLastTurn { get; private set; }
        public bool TurnActed { get; private set; }
        public bool ExchangedThisRound { get; private set; }
        public bool ExchangedGateThisRound { get; private set; }
        public int ExiledThisRound { get; private set; }

        public readonly List<string> Actions = new();
        private readonly HashSet<Action> beatSteps = new();
        private readonly List<string> flashes = new();
        public readonly List<LogLine> Log = new();
        private EventPipeline pipeline = new EventPipeline();
        private readonly List<Joker> roundPile = new();
        private readonly Dictionary<string, int> sleeping = new();
        private readonly HashSet<int> hazed = new();
        private readonly Dictionary<string, int> drawnOnTurn = new();
        public int JokerTempoBase = 2;
        private readonly List<string> pulses = new();
        public readonly List<Card> SetAside = new List<Card>();
        private readonly Dictionary<string, int> setAsideBy = new Dictionary<string, int>();
        private readonly List<(string Who, int Damage, bool Bot, string Detail)> showHits = new List<(string Who, int Damage, bool Bot, string Detail)>();
        private readonly HashSet<int> stunned = new HashSet<int>();
        private readonly List<Card> phased = new List<Card>();
        private readonly Dictionary<string, int> rampageUses = new Dictionary<string, int>();
        private readonly Dictionary<string, int> fragileUses = new Dictionary<string, int>();
        private int glutSeen = -1;
        private int plainSeen = -1;
        private readonly List<int> purses = new List<int>();
        private readonly List<Card> tapped = new List<Card>();
        private readonly Dictionary<string, bool> clingChoice = new Dictionary<string, bool>();
        private readonly HashSet<Card> sacred = new HashSet<Card>();
        private readonly Dictionary<int, int> interdicted = new Dictionary<int, int>();
        private readonly Dictionary<string, int> limitUses = new Dictionary<string, int>();
        private readonly List<RelicDef> confirmedThisRound = new List<RelicDef>();
        public readonly List<Trap> Traps = new List<Trap>();
        private List<Card> currentRisen = new List<Card>();
        public string RunId = Guid.NewGuid().ToString("N");
        public readonly List<string> Tel = new List<string>();
        private Phase telPhase = (Phase)(-1);
        private int telRound = -1;

        public Game(GameState state, SeededRng rng)
        {
            S = state;
            Rng = rng;
            // Builds the event pipeline once at construction.
            RebuildPipeline();
        }

        public static Game NewRun(int? seed = null)
        {
            var g = new Game(GameState.CreateNew(), new SeededRng(seed));
            g.AddLog($"New run · seed {g.Rng.Seed}", true);
            g.EnsureNextCurse();
            return g;
        }

        /// <summary>
        /// Index 0 is the player. IsPlayerTurn compares CurrentPlayerIndex against the same index.
        /// </summary>
        public Player You => S.Players[0];

        public List<Card> Hand => You.Hand;

        public bool IsPlayerTurn => S.Phase == Phase.Round && R != null && !R.RoundOver && R.CurrentPlayerIndex == 0;

        public bool IsBotTurn => S.Phase == Phase.Round && R != null && !R.RoundOver && R.Current.IsBot;

        public int JokersLeftInPile => roundPile.Count - pileIndex;

        private int PlaceAtShow(RoundResult res)
        {
            // If the player has no score entry, the default tuple makes the score 0.
            var mine = res.Scores.FirstOrDefault(x => x.Item1 == 0).Item2;
            // Beaten by lower scores, and by equal scores that belong to winners. Player 6 against
            // 4, a winning 6 and 9 places 3rd.
            var ahead = res.Scores.Count(x => x.Item1 != 0 && (x.Item2 < mine || x.Item2 == mine && res.Winners.Contains(x.Item1)));
            return 1 + ahead;
        }

        private static string Ordinal(int n) => n == 3 ? "3rd" : n == 2 ? "2nd" : n == 1 ? "1st" : $"{n}th";

        /// <summary>
        /// Round 7 with base 2 gives 2 + 6/3 = 4. Each Withered curse adds 2 more.
        /// </summary>
        public int JokerInterval => JokerTempoBase + (Math.Max(1, S.Round) - 1) / 3 + 2 * CurseCount(CurseKind.Withered);

        public bool HasCurse(CurseKind k) => S.Debuffs.Any(d => d.Def.Kind == k);
        public int CurseCount(CurseKind k) => S.Debuffs.Count(d => d.Def.Kind == k);

        /// <summary>
        /// Under the Bound curse, only cards recorded on the previous player turn of this round are
        /// held.
        /// </summary>
        public bool IsBound(Card? c) => c != null && HasCurse(CurseKind.Bound) && drawnOnTurn.TryGetValue(c.Id, out var t) && t == playerTurnsThisRound - 1;

        public bool IsDiscardable(Card? c) => c != null && !c.IsSpecial && !IsBound(c) && !c.Anchored;

        private bool HoldingEnthralled => Hand.Any(c => c.Enthralled);

        public bool CanUseJoker(Card? c) => c != null && c.IsSpecial && !IsSleeping(c) && !AwaitingBeat
            && (!HasCurse(CurseKind.Smoggy) || jokersUsedThisTurn < 1);

        public bool TurnStartPending => IsPlayerTurn && !playerTurnBegun;

        /// <summary>
        /// The top of the draw pile is its last element.
        /// </summary>
        public Card? MarbleTop =>
            HasRelic("relic_marble_eye") && R != null && R.DrawPile.Count > 0
                ? R.DrawPile[R.DrawPile.Count - 1]
                : null;

        /// <summary>
        /// Needs at least two cards, so the move changes something. It allows one use per relic
        /// copy.
        /// </summary>
        public bool CanMarbleEye => HasRelic("relic_marble_eye") && IsPlayerTurn && Pending == null && !TurnActed
            && marbleUses < RelicCount("relic_marble_eye") && R!.DrawPile.Count > 1;

        public bool MarbleEyeBottom()
        {
            Act("Peephole: top Card to the bottom");
            if (!CanMarbleEye)
                return false;
            var c = R!.DrawPile[R.DrawPile.Count - 1];
            R.DrawPile.RemoveAt(R.DrawPile.Count - 1);
            // Moves the top card, the last element, to index 0, which is the bottom.
            R.DrawPile.Insert(0, c);
            marbleUses++;
            AddLog($"Peephole: sent {c} to the bottom", true);
            Pulse("relic_marble_eye");
            return true;
        }

        public bool CanTakeDiscard => R?.TopDiscard != null && !R.TopDiscard.IsCurse;

        private void NoteDrawn(Card? c)
        {
            if (c != null && !c.IsSpecial)
                drawnOnTurn[c.Id] = playerTurnsThisRound;
        }

        public bool JokerArrivedThisTurn { get; private set; }

        public int PlayerTurnsThisRound => playerTurnsThisRound;

        /// <summary>
        /// Cycles through 1 to 4. Turns 1, 4 and 5 give 1, 4 and 1, and it reads 0 before any turn.
        /// </summary>
        public int PendulumProgress => playerTurnsThisRound > 0 ? (playerTurnsThisRound - 1) % 4 + 1 : 0;

        public List<Joker> JokersStillInPile => roundPile.Skip(pileIndex).ToList();

        public List<Card> DeckList() => BuildDeck();

        /// <summary>
        /// Never shows less than 1, even once jokerRing has reached the interval.
        /// </summary>
        public int TurnsUntilJoker => Math.Max(1, JokerInterval - jokerRing);

        public bool IsSleeping(Card? c) => SleepTurnsLeft(c) > 0;

        public int SleepTurnsLeft(Card? c)
        {
            if (c == null || !sleeping.TryGetValue(c.Id, out var until))
                return 0;
            // The stored value is the turn count at which the card wakes. Stored 5 at turn 3
            // leaves 2.
            return Math.Max(0, until - playerTurnsThisRound);
        }

        public bool HasRelic(string id) => S.Relics.Any(r => r.Id == id);

        public bool CannotMatch => S.Relics.Any(r => r.Mods.CannotMatch);

        public bool IsOver => S.Phase == Phase.GameOver || S.Phase == Phase.Victory;

        private bool Drinking(DrinkKind k) => RoundDrink != null && RoundDrink.Kind == k && S.Phase == Phase.Round;

        private int BaseLimitNow => Drinking(DrinkKind.Absinthe) ? 10 : BaseShowThreshold;

        /// <summary>
        /// Floored at 1, so however many curses reduce it, a show stays possible.
        /// </summary>
        public int ShowThreshold => Math.Max(1, BaseLimitNow
            + ActiveRelics.Sum(r => r.Mods.ShowThresholdBonus)
            - S.Debuffs.Sum(d => d.Def.ShowThresholdReduction));

        /// <summary>
        /// Starts at 7 cards and is floored at 1.
        /// </summary>
        public int PlayerHandSize => Math.Max(1, 7 + S.HandSizeBonus
            + S.Debuffs.Sum(d => d.Def.ExtraCardsDealt)
            + ActiveRelics.Sum(r => r.Mods.HandSizeBonus));

        public int Ante
        {
            get
            {
                // The cast binds before the shift, so each Gold Tooth doubles the rounded ante.
                // Round 4 with two teeth gives 4 << 2 = 16.
                var ante = (int)Math.Ceiling(AntePerRound * Math.Max(1, S.Round)) << RelicCount("relic_gold_tooth");
                for (var i = 0; i < oathThisRound; i++)
                    ante *= 3;
                // Each oath this round has already tripled it. Risen cards then subtract 2 per
                // oath stack, and the result is floored at 0.
                return Math.Max(0, ante - 2 * S.OathStacks * risenThisRound);
            }
        }

        public int DamageReduction
        {
            get
            {
                var total = 0;
                // Runs each damage-taken modify trigger on a blank event and adds up the absolute
                // sizes, so a trigger's sign does not matter.
                foreach (var t in S.Relics.SelectMany(r => r.Triggers))
                {
                    if (t.Event == EventType.DamageTaken && t.Phase == TriggerPhase.Modify)
                        total += Math.Abs(t.Execute(new GameEvent { Type = EventType.DamageTaken }, this).ModifyDamage);
                }
                return total;
            }
        }

        public int IncomeModifier => ActiveRelics.Sum(r => r.Mods.IncomeBonus) - S.Debuffs.Sum(d => d.Def.IncomeReduction);

        public int EffectiveValue(Card? c)
        {
            if (c == null)
                return 0;
            // Pettiness adds one point per curse to each plain card only.
            var value = PerPaleGorgedValue(c, false);
            if (c.IsPlain)
                value += PettinessPerCard;
            return value;
        }

        private int PettinessPerCard => CurseCount(CurseKind.Pettiness);

        /// <summary>
        /// Each Limpet copy adds the total Clung count across the hand.
        /// </summary>
        private int TotalReduction => ActiveRelics.Sum(r => r.Mods.TotalReduction)
            + RelicCount("relic_limpet") * Hand.Sum(c => c.Clung);

        public int PlayerHandSum() => Math.Max(0, Reduced(Hand.Sum(c => EffectiveValue(c))));

        /// <summary>
        /// The reduction can bring a positive total down to 0 but never below it. 12 less 5 is 7, 3
        /// less 5 is 0, and -4 stays -4.
        /// </summary>
        private int Reduced(int total) => total - Math.Min(TotalReduction, Math.Max(0, total));

        /// <summary>
        /// The same as EffectiveValue, but it passes true to PerPaleGorgedValue. PlayerCallSum
        /// totals it the way PlayerHandSum totals values.
        /// </summary>
        public int EffectiveLow(Card? c) => c != null ? PerPaleGorgedValue(c, true) + (c.IsPlain ? PettinessPerCard : 0) : 0;

        public int PlayerCallSum() => Math.Max(0, Reduced(Hand.Sum(c => EffectiveLow(c))));
    }
}
