using System;
using System.Collections.Generic;
using System.Linq;

namespace LeastCount.Core
{
    // An event in flight. Damage triggers may edit Amount before it resolves.
    public sealed class GameEvent
    {
        public EventType Type;
        public Card Card;                 // card drawn / discarded
        public List<Card> Cards;          // a multi-discard
        public Player Player;             // the player this event concerns (drawer, caller…)
        public string Source;             // who/what dealt the damage
        public int Amount;                // damage: editable in the modify phase
        public int Count;                 // cards involved
        public bool IsShow;
        public bool PlayerWon;
        public int DrawsThisTurn;
        public string DebuffId, DebuffName;
    }

    public sealed class BotHit
    {
        public int BotId;
        public int Amount;
        public bool Propagation;
    }

    // What a trigger does. Returned rather than applied, which is what keeps event sequencing
    // deterministic.
    public sealed class TriggerEffect
    {
        public string Trigger;           // set by the pipeline
        public int Heal;
        public int DamageSelf;
        public int DamageBots;
        public BotHit DamageSpecificBot;
        public bool ShowDamage;
        public string AtShow;
        public int GainMoney, LoseMoney;
        public int DrawCards;
        public int RandomBotDraws;
        public int AddNaturalJoker;
        public bool FeatureRank;
        public int ModifyDamage;         // modify phase only
        public bool Prevent;             // modify phase only
        public List<GameEvent> Cascade;  // follow-up events, emitted one level deeper
        public string Log;
    }

    public sealed class Trigger
    {
        public string Id;
        public TriggerPhase Phase;
        public EventType Event;
        public Func<GameEvent, Game, bool> Condition;
        public Func<GameEvent, Game, TriggerEffect> Execute;
        public OncePer OncePer;
    }

    public sealed class EventPipeline
    {
        const int MaxDepth = 5;     // deeper cascades are an authoring bug

        readonly List<Trigger> triggers = new();
        readonly HashSet<string> firedThisTurn = new();
        readonly HashSet<string> firedThisRound = new();

        public void RegisterMany(IEnumerable<Trigger> ts) => triggers.AddRange(ts);

        public List<TriggerEffect> Emit(GameEvent e, Game game, int depth = 0)
        {
            var results = new List<TriggerEffect>();
            // The top-level call is depth 0, so cascades run five levels deep. Anything deeper
            // returns nothing and is dropped rather than recursing without end.
            if (depth > MaxDepth) return results;

            // A snapshot, so the two phase loops walk one fixed list even if a trigger registers
            // more while it runs.
            var matching = triggers.Where(t => t.Event == e.Type).ToList();

            // Modify runs first and always before react, so a "before" effect is guaranteed to be
            // seen and edited before any "after" effect reads the same amount.
            foreach (var t in matching.Where(t => t.Phase == TriggerPhase.Modify))
            {
                // Once-per triggers are keyed by Id, so two triggers sharing an Id share one flag.
                if (Skip(t)) continue;
                if (t.Condition != null && !t.Condition(e, game)) continue;
                var r = t.Execute(e, game);
                results.Add(r);
                // Marked only after its condition passed and it ran. A trigger whose condition
                // failed can still fire later this turn or round.
                Mark(t);
                game.PulseTrigger(t.Id);
                // Clamped at zero: Amount 3 with ModifyDamage -5 becomes 0, not -2. Later modify
                // triggers, in registration order, see the edited amount.
                if (r.ModifyDamage != 0) e.Amount = Math.Max(0, e.Amount + r.ModifyDamage);
                // Prevent ends the event here. The remaining modify triggers, every react trigger
                // and all cascades, including those of effects already returned, are skipped.
                if (r.Prevent) return results;
            }
            foreach (var t in matching.Where(t => t.Phase == TriggerPhase.React))
            {
                if (Skip(t)) continue;
                if (t.Condition != null && !t.Condition(e, game)) continue;
                var r = t.Execute(e, game);
                r.Trigger = t.Id;
                results.Add(r);
                Mark(t);
            }

            // Iterates a copy because nested results are appended to results. Their own cascades
            // were already emitted inside the recursion, so walking the live list would emit them
            // twice.
            foreach (var tr in results.ToList())
            {
                if (tr.Cascade == null) continue;
                foreach (var c in tr.Cascade)
                    results.AddRange(Emit(c, game, depth + 1));
            }
            return results;
        }

        public void ResetTurnFlags() => firedThisTurn.Clear();
        /// <summary>
        /// A new round also clears the turn flags, so turn-limited triggers start fresh too.
        /// </summary>
        public void ResetRoundFlags() { firedThisRound.Clear(); firedThisTurn.Clear(); }

        /// <summary>
        /// Triggers with any other OncePer value are never skipped or marked.
        /// </summary>
        bool Skip(Trigger t) => (t.OncePer == OncePer.Turn && firedThisTurn.Contains(t.Id))
                             || (t.OncePer == OncePer.Round && firedThisRound.Contains(t.Id));
        void Mark(Trigger t)
        {
            if (t.OncePer == OncePer.Turn) firedThisTurn.Add(t.Id);
            if (t.OncePer == OncePer.Round) firedThisRound.Add(t.Id);
        }
    }
}
