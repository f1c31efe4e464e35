/*
 * Builds the catalog of flipped jokers and relics as in-memory definitions, and each call to
 * Jokers or Relics creates a new list of new objects. J fills a JokerDef with Effect Flipped and
 * Value 0 and fills in the raise range, so most joker entries differ only in id, display text,
 * rarity and the few optional numbers passed after the description. Rl builds relics with just
 * four fields set. Two relics are built by hand instead: one to attach a hand-size modifier, and
 * one to attach a Discard trigger with a condition and a heal effect. The two methods share no
 * state and need no call order.
 */
using System;
using System.Collections.Generic;

namespace LeastCount.Core
{
    // Joker raise ranges follow the app convention: Raise 2 -> "1-2" =
    // RaiseMin/RaiseMax; a single raise value fills both.
    public static class FlippedJokersAndRelics
    {
        /// <summary>
        /// Optional arguments line up with the joker's rules text. raiseMin and raiseMax give the
        /// Raise range, required marks a Raise the joker demands, limit and sleep stay null unless
        /// given, and consume defaults to false. Callers mix positional and named arguments, so
        /// after the description a bare first number is raiseMin, a second number is raiseMax, and
        /// a following bool is required.
        /// </summary>
        static JokerDef J(string id, string name, Rarity r, string desc,
                          int raiseMin = 0, int raiseMax = 0, bool required = false,
                          int? limit = null, bool consume = false,
                          int? sleep = null)
        {
            // Every joker built here gets Effect Flipped and Value 0, so in code only Id, Name,
            // Description, Rarity and the optional fields tell one joker from another. RaiseMax
            // treats 0 as "not given". J(..., 2) yields RaiseMin 2 and RaiseMax 2, J(..., 1, 3)
            // keeps 1 and 3, and no raise arguments yields 0 and 0. Because 0 means unset, a range
            // with a minimum above 0 and a maximum of 0 cannot be expressed, and nothing here
            // checks that raiseMax is at least raiseMin.
            return new JokerDef
            {
                Id = id,
                Name = name,
                Description = desc,
                Rarity = r,
                Effect = JokerEffect.Flipped,
                Value = 0,
                RaiseMin = raiseMin,
                RaiseMax = raiseMax == 0 ? raiseMin : raiseMax,
                RaiseRequired = required,
                Limit = limit,
                Consume = consume,
                Sleep = sleep
            };
        }

        /// <summary>
        /// Returns the joker pool in the order the entries are added. The blank lines between
        /// groups are only layout, and the list keeps no group marker. Each call builds every
        /// JokerDef again, so a caller that edits an entry or the list doesn't change what a later
        /// call returns.
        /// </summary>
        public static List<JokerDef> Jokers()
        {
            // c is the only list built here, and it is handed back as it is at the end, not
            // copied.
            List<JokerDef> c = new List<JokerDef>();

            // The lone 2 after the text is raiseMin. With raiseMax left at 0, J copies it, giving
            // the fixed range 2 to 2 that "Raise 2" names. RaiseRequired stays false, so the Raise
            // is optional.
            c.Add(J("sj_side_pot", "Side Pot", Rarity.Common,
                "Gain $2. Raise 2: Gain $10 instead", 2));
            // This is the same single-value form with 1, so RaiseMin and RaiseMax both become 1.
            c.Add(J("sj_pare", "Lemon Twist", Rarity.Common,
                "A Card you choose gains Shifted -2. Raise 1: It's worth 0 instead",
                1));
            // The single value 2 becomes a 2-to-2 range. The "2 highest Cards" in the text is not
            // a J argument and lives only in Description.
            c.Add(J("sj_muck", "Muck", Rarity.Uncommon,
                "Discard your Middle Card. Raise 2: Discard your 2 highest Cards instead",
                2));
            // Raise and limit combine here. 2 goes in positionally as raiseMin, and limit is
            // named, so it skips raiseMax and required, which keep 0 and false. The result is
            // RaiseMin 2, RaiseMax 2, Limit 2.
            c.Add(J("sj_wager", "Wager", Rarity.Uncommon,
                "Limit 2. If you win this Round, gain $6 for each use. Raise 2: $20 for each use instead",
                2, limit: 2));
            // No numbers follow the text, so this joker gets RaiseMin and RaiseMax 0,
            // RaiseRequired false, and null Limit and Sleep. The open-ended drawing its text
            // describes is not carried by any field set here.
            c.Add(J("sj_all_in", "All In", Rarity.Rare,
                "Draw Cards one at a time, as many as you like; each Enemy takes 8 damage for each Card Drawn"));
            // From here to the end of this group, the entries pass only the text, so they all
            // carry the same zeroed raise fields and null Limit as All In.
            c.Add(J("sj_turnover", "Table Turn", Rarity.Common,
                "A Card you choose gains Replace"));
            c.Add(J("sj_trade_up", "Trade-Up", Rarity.Uncommon,
                "Your Cards worth 10 gain Replace"));
            c.Add(J("sj_swindle", "Swindle", Rarity.Uncommon,
                "The 2 lowest Cards of the Enemy with the fewest Cards gain Replace"));
            c.Add(J("sj_curtain_call", "Curtain Call", Rarity.Uncommon,
                "Each Enemy takes 3 damage for each Card Replaced this Round"));
            c.Add(J("sj_rockslide", "Spilled Drink", Rarity.Common,
                "Your Middle Card gains Avalanche"));
            c.Add(J("sj_stepping_stones", "Bar Crawl", Rarity.Uncommon,
                "Your 2nd-highest Card gains Avalanche"));

            c.Add(J("sj_blood_debt", "Loan Shark", Rarity.Rare,
                "Discard 4 Cards you choose. 2 Fleeting, Clinging 3s join your Hand; they always Cling"));
            // limit is named with no raise value before it, so Limit is 1 while RaiseMin and
            // RaiseMax stay 0.
            c.Add(J("sj_bone_picker", "Sponger", Rarity.Common,
                "Limit 1. Your lowest Card gains Clinging and \"Clung: Each Enemy takes 4 damage\"",
                limit: 1));
            c.Add(J("sj_misers_purse", "Coin Purse", Rarity.Common,
                "Gain $2. This Round, whenever a Card Clings, gain $2 (at most $6)"));
            c.Add(J("sj_cupping_glass", "Tumbler", Rarity.Common,
                "Limit 2. This Round, whenever a Card Clings, Heal 2. Raise 1: Heal 4 instead",
                1, limit: 2));
            c.Add(J("sj_leech_frenzy", "Happy Hour", Rarity.Common,
                "Each of your Clinging Cards Clings now. Then, if you still hold a Clinging Card, Glut 8: Discard 2 Cards you choose"));
            // raiseMin 1 copies into RaiseMax 1. The damage numbers stay in the text.
            c.Add(J("sj_dragons_bargain", "Fine Print", Rarity.Uncommon,
                "Each Enemy takes 4 damage. Raise 1: The Risen Card gains Clinging and \"Clung: Each Enemy takes 4 damage for each time this Clung\"",
                1));
            c.Add(J("sj_counting_house", "Back Office", Rarity.Uncommon,
                "Gain $3 for each time a Card has Clung this Round. Glut 8: $5 each instead"));
            c.Add(J("sj_tapped_vein", "Tapped Keg", Rarity.Uncommon,
                "Choose a Clinging Card: It gains Shifted -6 for each time it has Clung, and again each time it Clings"));

            // Glut thresholds in the text, such as Glut 7 here, have no J parameter. Entries whose
            // only numbers are Glut steps therefore pass nothing after the description and keep
            // the zeroed raise fields.
            c.Add(J("sj_dragons_clutch", "Usual Crowd", Rarity.Rare,
                "Up to 3 Cards you choose are worth 0 this Round and gain Clinging. Glut 7: Up to 4 instead"));
            c.Add(J("sj_breadcrumbs", "Breadcrumbs", Rarity.Common,
                "Discard your Middle Card. Glut 7: The Enemy with the fewest Cards also Draws 1"));
            c.Add(J("sj_tasting_spoon", "Tasting Spoon", Rarity.Common,
                "Scry 3. Glut 7: Then Manifest a Card"));
            c.Add(J("sj_suet_ball", "Bar Snacks", Rarity.Common,
                "Glut 7: A Fleeting, Gilded Natural Joker joins your Hand"));
            c.Add(J("sj_carving_knife", "Carving Knife", Rarity.Common,
                "The Enemy with the most HP takes 6 damage. Glut 7: Each other Enemy takes 5 damage too"));
            c.Add(J("sj_loving_cup", "Loving Cup", Rarity.Common,
                "Your Middle Card becomes Contagious. Glut 7: Your highest Card becomes Contagious instead"));
            c.Add(J("sj_vomitorium", "Rough Night", Rarity.Uncommon,
                "Lose 4 HP and Discard your highest Card. Glut 8: Discard your 3 highest Cards instead",
                required: false));
            c.Add(J("sj_mixed_grill", "Mixed Grill", Rarity.Uncommon,
                "This Turn you may Discard any 2 Cards together. Glut 7: Any 3 Cards instead. Each extra use: 1 more Card"));
            c.Add(J("sj_tiered_cake", "Tiered Cake", Rarity.Uncommon,
                "Your 10s gain Avalanche. Glut 7: Your 9s and 10s gain Avalanche instead"));
            c.Add(J("sj_sacred_vessels", "Crystal Decanters", Rarity.Uncommon,
                "This Turn, you may exchange 1 Card worth 10 as if it were the Gate Rank. Glut 8: Up to 2 instead"));
            // raiseMin 1 gives a 1-to-1 range. The Glut 9 step inside the Raise clause is text
            // only.
            c.Add(J("sj_wafer_thin_mint", "Wafer-Thin Mint", Rarity.Rare,
                "Each Enemy takes 5 damage. Raise 1: Then, Glut 9: Discard your 3 highest Cards instead",
                1));

            c.Add(J("sj_open_tab", "Open Tab", Rarity.Common,
                "Gain $2. Raise 1: The Risen Card gains Clinging and \"Clung: Gain $4\"", 1));
            // The single raise value 1 gives RaiseMin and RaiseMax 1. The cap of 8 in the text has
            // no field.
            c.Add(J("sj_sweetener", "Sweetener", Rarity.Common,
                "Each Enemy takes 2 damage. Raise 1: 1 damage for each Card you've Drawn this Round instead, the Risen Card included (at most 8)",
                1));
            c.Add(J("sj_insurance", "Insurance", Rarity.Common,
                "Heal 4. Raise 1: Also, if you lose this Round, you pay no Ante", 1));
            // raiseMin 2 is copied into RaiseMax, giving the 2-to-2 range for "Raise 2".
            c.Add(J("sj_ringer", "Ringer", Rarity.Uncommon,
                "A Card you choose becomes Disguised as the top Discard's Rank. Raise 2: So does the first Risen Card",
                2));
            // required: true is named after raiseMin 2, so the def has RaiseMin 2, RaiseMax 2 and
            // RaiseRequired true. This fits text that opens with the Raise instead of offering it
            // as an option.
            c.Add(J("sj_chip_leader", "Chip Leader", Rarity.Uncommon,
                "Raise 2. Then, Glut 8: Each Enemy Draws 4", 2, required: true));
            // raiseMin 5 is copied into RaiseMax, so the range is exactly 5 to 5. The cap of 50 in
            // the text has no field.
            c.Add(J("sj_bad_beat", "Bad Beat", Rarity.Uncommon,
                "The Enemy with the most HP takes 8 damage. Raise 5: It takes damage equal to your Total instead (at most 50)",
                5));
            // Both bounds are given, raiseMin 1 and raiseMax 3. Since 3 is not 0, J keeps it, so
            // the def spans 1 to 3 for "Raise up to 3", and RaiseRequired stays false.
            c.Add(J("sj_high_roller", "High Roller", Rarity.Rare,
                "Discard a Card you choose. Raise up to 3: Discard one more Card than you Raised instead", 1, 3));
            c.Add(J("sj_sandbag", "Sandbag", Rarity.Common,
                "A Card you choose worth 5 or less gains Replace and Avalanche"));
            c.Add(J("sj_deus_ex_machina", "Jukebox", Rarity.Rare,
                "Your highest Card gains Replace. This Turn, Manifest a Card before each of your next 3 Draws from the Draw pile"));
            c.Add(J("sj_snowball", "Another Round", Rarity.Common,
                "The lowest Card of your longest straight gains Avalanche. Glut 7: Its 2 lowest Cards instead"));

            // A single raise value of 1 makes the range 1 to 1.
            c.Add(J("sj_base_camp", "Corner Booth", Rarity.Common,
                "Your Middle Card gains Avalanche. Raise 1: The next Card worth more than it gains Avalanche too",
                1));
            c.Add(J("sj_crevasse", "Wet Floor", Rarity.Common,
                "Your Cards of the top Discard's Rank gain Avalanche"));
            c.Add(J("sj_whiteout", "Lights Out", Rarity.Rare,
                "Your highest Card becomes Contagious, and your 2nd- and 3rd-highest Cards gain Avalanche"));
            // The third positional argument, true, lands on required, giving RaiseMin 1, RaiseMax
            // 4 and RaiseRequired true.
            c.Add(J("sj_catena_aurea", "Pearl Necklace", Rarity.Uncommon,
                "Raise up to 4: As many Cards you choose as you Raised gain Avalanche", 1, 4, true));
            // This is a range of 2 to 5 with RaiseRequired true. The lower bound is 2, not 1, in
            // line with "Raise 2 to 5", and the Glut 10 step stays in the text.
            c.Add(J("sj_solve_et_coagula", "Shaken Not Stirred", Rarity.Rare,
                "Raise 2 to 5: Discard each Card of 1 Rank you choose. Glut 10: 2 Ranks you choose instead",
                2, 5, true));
            // raiseMin 1 copies into RaiseMax 1, and Limit stays null.
            c.Add(J("sj_trousseau", "Garter", Rarity.Uncommon,
                "Trap: The first Enemy whose Hand drops to 3 Cards takes 5 damage. Raise 1: Also Exile a Card of yours under the Trap; that Enemy gets it",
                1));
            // required is named without raiseMax, so raiseMax stays 0 and J copies 2 into it. The
            // result is a required Raise of exactly 2.
            c.Add(J("sj_matchmaker", "Matchmaker", Rarity.Common,
                "Raise 2: First Manifest 2 Cards in the order you choose", 2, required: true));

            c.Add(J("sj_succession", "Relief Bartender", Rarity.Common,
                "Your highest Card gains Replace. Glut 8: Your 2 highest Cards gain Replace instead"));
            c.Add(J("sj_exchange_of_rings", "Coat Check", Rarity.Uncommon,
                "Exchange a Card with Replace as if it were the Gate Rank"));
            c.Add(J("sj_conjunction", "Double Date", Rarity.Uncommon,
                "This Turn, up to 2 Cards with Replace may join your Discard, whatever their Rank"));
            c.Add(J("sj_magnum_opus", "Magnum", Rarity.Rare,
                "Each Card of your longest straight gains Avalanche. Glut 11: Each of your Cards instead"));
            c.Add(J("sj_quintessence", "House Special", Rarity.Uncommon,
                "A Card you choose gains Avalanche"));
            c.Add(J("sj_sympathy", "Same Again", Rarity.Common,
                "Trap: The first time an Enemy Discards a Card 1 Rank below a Card you hold, that Card of yours is Dragged"));
            c.Add(J("sj_annulment", "Cancelled Tab", Rarity.Common,
                "A Clinging Card you choose is worth 0 this Round. Glut 7: Each of them instead"));
            c.Add(J("sj_ashen_thumb", "Ash Tray", Rarity.Common,
                "Your lowest Card becomes Negative and gains Shifted -3. Glut 7: Your 2 lowest Cards instead"));
            c.Add(J("sj_interdict", "Barred", Rarity.Common,
                "Choose an Enemy: This Round, whenever it Draws a Card, it takes 2 damage"));
            c.Add(J("sj_cantor", "Lounge Singer", Rarity.Common,
                "Choose a Card worth 8 or less: It gains Avalanche, and you Manifest a Card 1 Rank above it"));

            // Limit 3 is set with no raise arguments. The two added cards in the text come from no
            // J argument.
            c.Add(J("sj_cilice", "Tight Collar", Rarity.Common,
                "Limit 3. 2 Fleeting 0s join your Hand", limit: 3));
            c.Add(J("sj_indulgence", "Indulgence", Rarity.Common,
                "Lose 2 HP for each of your Clinging Cards: They Cling now, without Drawing"));
            c.Add(J("sj_gargoyle", "Doorman", Rarity.Common,
                "Trap: The first Enemy to Match this Round takes 1 damage for each Card you hold when it springs"));
            c.Add(J("sj_lepers_bell", "Service Bell", Rarity.Uncommon,
                "A Card you choose gains Replace and becomes Contagious"));
            c.Add(J("sj_tabard", "Dinner Jacket", Rarity.Uncommon,
                "Your Middle Card gains Avalanche, and a Card you choose becomes Disguised as a Rank you choose"));
            c.Add(J("sj_chrism", "Inside Tip", Rarity.Uncommon,
                "Scry 3 on your Joker pile"));
            // raiseMin 3 and Limit 1 together give RaiseMin 3, RaiseMax 3, Limit 1.
            c.Add(J("sj_confirmation", "Reservation", Rarity.Uncommon,
                "Limit 1. A Common relic you own counts twice this Round (not a rule relic). Raise 3: For the rest of the run instead",
                3, limit: 1));
            // Only limit is given. Although the text speaks of Risen Cards, this joker's own
            // RaiseMin and RaiseMax are 0.
            c.Add(J("sj_oath_of_fealty", "Members Only", Rarity.Uncommon,
                "Limit 1. Your Ante is tripled this Round. For the rest of the run, each Risen Card lowers that Round's Ante by 2 (never below 0)",
                limit: 1));

            // Limit 1 is set with no raise. The Glut 8 step in the text has no field.
            c.Add(J("sj_pardoner", "Back Door", Rarity.Rare,
                "Limit 1. Exchange a Card you choose for the next Joker in your pile. Glut 8: 2 Cards instead",
                limit: 1));
            c.Add(J("sj_marker", "Marker", Rarity.Common,
                "Gain $3. Your lowest Card gains Clinging"));
            c.Add(J("sj_remora", "Plus-One", Rarity.Uncommon,
                "Your Middle Card gains Clinging and \"Clung: Then Discard your highest Card. This loses Clinging\""));
            c.Add(J("sj_bloodhound", "Maître d'", Rarity.Rare,
                "A Card you choose gains Clinging and \"Clung: Manifest a Card first\""));
            c.Add(J("sj_nibble", "Amuse-Bouche", Rarity.Common,
                "Your highest Card Devours your lowest Card, then gains Shifted -2"));
            c.Add(J("sj_hermit_crab", "Coat Tails", Rarity.Uncommon,
                "Manifest a Card of your Middle Card's Rank or higher and Draw it. Your highest Card gains Clinging and \"Clung: Worth 0 this Round\""));

            // This entry passes only text, so Heal 4 and Heal 8 are not stored as values.
            c.Add(J("sj_salve", "Cold Compress", Rarity.Common,
                "Heal 4. Glut 7: Heal 8 instead"));
            c.Add(J("sj_bone_broth", "Bone Broth", Rarity.Uncommon,
                "Heal 3 for each Card you've Drawn this Turn and your previous Turn"));
            // sleep: 4 sets Sleep, and this is the only entry in the list that passes it. Every
            // other joker keeps Sleep null, and here the raise fields stay 0 and 0 with Limit
            // null.
            c.Add(J("sj_elixir", "Hangover Cure", Rarity.Rare,
                "Heal half the HP you're missing, rounded up. It sleeps 4 Turns when it arrives", sleep: 4));
            c.Add(J("sj_leech_therapy", "Smelling Salts", Rarity.Uncommon,
                "Your lowest Card gains Clinging and \"Clung: At the End of your Turn, Heal 1 for each time this Clung\""));

            // The caller receives this list itself and owns it. Nothing in this class keeps a
            // reference.
            return c;
        }

        /// <summary>
        /// This is the relic counterpart of J. It sets Id, Name, Description and Rarity and nothing
        /// else, so every other RelicDef member keeps whatever default the type gives it. Relics
        /// that need Mods or Triggers are built directly instead.
        /// </summary>
        static RelicDef Rl(string id, string name, Rarity r, string desc)
        {
            return new RelicDef { Id = id, Name = name, Description = desc, Rarity = r };
        }

        /// <summary>
        /// Returns the relic pool in insertion order, built anew on each call like Jokers. Most
        /// entries come from Rl. Two exceptions below attach data Rl cannot set: Extra Chair's Mods
        /// and House Doctor's Trigger.
        /// </summary>
        public static List<RelicDef> Relics()
        {
            List<RelicDef> c = new List<RelicDef>();

            // Each Rl entry carries its effect only as Description text. No number from the text,
            // such as the -2 here, is passed in as a value.
            c.Add(Rl("relic_croupier", "Croupier", Rarity.Common,
                "Risen Cards gain Shifted -2"));
            c.Add(Rl("relic_dealers_button", "Dealer's Button", Rarity.Common,
                "Whenever you Raise, Heal 2 for each Risen Card"));
            c.Add(Rl("relic_table_talk", "Table Talk", Rarity.Uncommon,
                "Whenever you Raise, the Enemy with the fewest Cards Draws as many Cards as you did"));
            // Chip Stack and Whale both speak of Drawing fewer Cards. As Rl entries, they differ
            // only in Id, Name, Description and Rarity.
            c.Add(Rl("relic_chip_stack", "Chip Stack", Rarity.Uncommon,
                "Your first Raise each Turn Draws 1 fewer Card"));
            c.Add(Rl("relic_rake", "Rake", Rarity.Uncommon,
                "Whenever you Raise, each Enemy takes 3 damage for each Risen Card"));
            c.Add(Rl("relic_whale", "Whale", Rarity.Rare,
                "Each Raise Draws 1 fewer Card"));
            c.Add(Rl("relic_fresh_start", "Fresh Start", Rarity.Common,
                "At the Start of each Round, your highest Card gains Replace"));
            c.Add(Rl("relic_silver_lining", "Silver Platter", Rarity.Common,
                "Stand-ins gain Shifted -2"));
            c.Add(Rl("relic_fence", "Fence", Rarity.Common,
                "Whenever you Replace a Card other than a Face Card, gain $5"));
            c.Add(Rl("relic_restless_night", "Late Night", Rarity.Uncommon,
                "Whenever you Match, your highest Card gains Replace"));
            c.Add(Rl("relic_second_chance", "Second Chance", Rarity.Uncommon,
                "A Stand-in worth 7 or more gains Replace"));
            c.Add(Rl("relic_rockfall", "Broken Bottles", Rarity.Common,
                "Whenever you Discard 3 or more Cards in 1 Turn, each Enemy takes 8 damage"));
            c.Add(Rl("relic_boulder", "Toppled Tray", Rarity.Common,
                "Whenever a Face Card is Dragged, each Enemy takes 4 damage"));
            // Wobbly Table, Free Flow and Suit and Tie each describe a different Drag rule, but
            // none of them sets any field beyond the four Rl fills.
            c.Add(Rl("relic_loose_rock", "Wobbly Table", Rarity.Uncommon,
                "Your Avalanches Drag your 2 next-highest Cards instead of 1"));
            c.Add(Rl("relic_glacier", "Free Flow", Rarity.Uncommon,
                "Your Avalanches Drag each Card of the next-highest Rank, not just one"));
            c.Add(Rl("relic_peak", "Top Shelf", Rarity.Uncommon,
                "Whenever a King is Dragged, Discard another Card you choose"));
            c.Add(Rl("relic_climbing_ivy", "Climbing Ivy", Rarity.Common,
                "Whenever a Card Clings, your next-lowest Card below the Leeched Card gains Avalanche"));
            // The "never below 0" floor in this text is stated in Description only and is not
            // enforced by anything in this method.
            c.Add(Rl("relic_limpet", "Wallflower", Rarity.Common,
                "Your Total counts 1 less for each time your Cards have Clung this Round (never below 0)"));
            c.Add(Rl("relic_liver_fluke", "Long Tab", Rarity.Common,
                "For Glut, each Clinging Card also counts the number of times it has Clung"));
            c.Add(Rl("relic_saints_finger", "Swizzle Stick", Rarity.Common,
                "When you Discard a Card that Clung 2 or more times, Manifest a Card before you Draw"));
            c.Add(Rl("relic_misers_scales", "Short Measure", Rarity.Common,
                "Leeched Cards gain Shifted -7 instead of -5"));
            c.Add(Rl("relic_bloated_leech", "Overdue Tab", Rarity.Common,
                "When you Discard a Clinging Card, each Enemy takes 4 damage for each time it Clung"));
            c.Add(Rl("relic_deathwatch_beetle", "Pocket Watch", Rarity.Uncommon,
                "Whenever a Card Clings, fill 1 sector of your Joker ring"));
            c.Add(Rl("relic_hookworm", "Freeloader", Rarity.Uncommon,
                "The first time each Turn a Card Clings, the Enemy with the fewest Cards Draws 1"));
            c.Add(Rl("relic_shed_shell", "Coat Rack", Rarity.Common,
                "Discarding a Clung 1 Card counts as a Match"));
            c.Add(Rl("relic_ivy_mask", "Domino Mask", Rarity.Uncommon,
                "When a Card Clings, the Leeched Card may become Disguised as the Rank of a Card you choose (once each Turn)"));
            c.Add(Rl("relic_dragons_gullet", "Bottoms Up", Rarity.Uncommon,
                "A Leeched Card worth 5 is Discarded immediately"));
            c.Add(Rl("relic_molting_dragon", "Smoking Jacket", Rarity.Rare,
                "At the End of your Turn, Glut 7: 1 of your Clinging Cards makes you Discard your highest Card instead of Drawing (it still counts as Clung)"));
            c.Add(Rl("relic_salt_cellar", "Salt Cellar", Rarity.Common,
                "Whenever you Match, the Enemy with the most HP takes 3 damage. Glut 5: The Card you Matched onto joins its Hand instead"));
            c.Add(Rl("relic_larder_key", "Larder Key", Rarity.Common,
                "Whenever you exchange, Heal 3. Glut 7: The Joker arrives awake instead"));
            c.Add(Rl("relic_notch", "67", Rarity.Common,
                "Whenever your Hand goes from exactly 6 Cards to 7, or 7 to 6, each Enemy takes 4 damage and you Heal 4"));
            c.Add(Rl("relic_unbuckled", "Unbuckled", Rarity.Common,
                "At the End of your Turn, if you began it at Glut 7 and now hold 6 or fewer Cards, gain $4"));
            c.Add(Rl("relic_sweetmeat_tray", "Sweetmeat Tray", Rarity.Common,
                "Whenever you Replace a Card, Heal 2. Glut 7: Another Card of its Rank leaves with it instead (1 Stand-in for both)"));
            c.Add(Rl("relic_buffet", "Buffet", Rarity.Uncommon,
                "Glut 5: When you Draw in your Trade, look at the top 2 Cards: Keep 1; the other goes to the bottom"));
            c.Add(Rl("relic_second_stomach", "Second Stomach", Rarity.Uncommon,
                "Whenever you Raise, gain $3. Glut 6: Gain $3 for each Risen Card instead (at most $9 a Raise)"));
            c.Add(Rl("relic_garnish", "Garnish", Rarity.Uncommon,
                "Whenever you Discard 3 of a kind or more, 1 other Card you choose goes too. Glut 5: A pair is enough"));
            c.Add(Rl("relic_lazy_susan", "Lazy Susan", Rarity.Uncommon,
                "At the Start of your Turn, Glut 4: You may swap a Card you choose with 1 of the top 3 Discards"));

            // This relic is built with an initializer instead of Rl because it needs Mods.
            // HandSizeBonus 1 is the only number from a relic's text that the relic list stores as
            // data. The Glut 9 joker in its text is set by no field here.
            c.Add(new RelicDef
            {
                Id = "relic_extra_cover",
                Name = "Extra Chair",
                Rarity = Rarity.Uncommon,
                Description = "You're dealt 1 more Card each Round. At the Start of the Round, Glut 9: A Fleeting Natural Joker joins your Hand",
                Mods = new RelicMods { HandSizeBonus = 1 }
            });
            // The relics from here up to House Doctor go back to Rl, with text only.
            c.Add(Rl("relic_cloche", "Cloche", Rarity.Uncommon,
                "At the End of your Turn, Glut 8: Your highest Card becomes a Ghost"));
            c.Add(Rl("relic_burst_seams", "Burst Seams", Rarity.Uncommon,
                "Whenever your Hand grows from 7 Cards to Glut 8 after the deal, your 2 highest Cards are Exiled"));
            c.Add(Rl("relic_food_fight", "Food Fight", Rarity.Rare,
                "The first time each Turn you Discard your 3rd Card, Glut 7: Each Enemy Draws 3"));
            c.Add(Rl("relic_cockaigne", "All You Can Eat", Rarity.Uncommon,
                "Leeched Cards become Negative"));
            c.Add(Rl("relic_let_it_ride", "Let It Ride", Rarity.Uncommon,
                "Whenever you Raise, each Risen Card worth 9 or more gains Replace"));
            c.Add(Rl("relic_runner_runner", "Runner-Runner", Rarity.Common,
                "Risen Cards gain Avalanche"));
            c.Add(Rl("relic_buy_in", "Buy-In", Rarity.Common,
                "Once you've exchanged this Turn, your next Raise this Turn Draws 1 fewer Card"));
            c.Add(Rl("relic_cold_deck", "Cold Deck", Rarity.Uncommon,
                "Whenever you Raise, Manifest a Card before the Risen Cards are Drawn"));
            c.Add(Rl("relic_parlay", "Parlay", Rarity.Uncommon,
                "Whenever you Raise 2 or more, your 2nd-highest Card gains Avalanche"));
            c.Add(Rl("relic_wardrobe", "Dressing Room", Rarity.Common,
                "Whenever you exchange, your highest Card without Replace gains Replace"));
            c.Add(Rl("relic_golden_mask", "Masquerade", Rarity.Common,
                "A Stand-in worth 3 or less becomes Gilded"));
            c.Add(Rl("relic_quick_change", "Quick Change", Rarity.Uncommon,
                "Whenever a Card is Dragged, your highest Card without Replace gains Replace"));
            c.Add(Rl("relic_understudy", "Understudy", Rarity.Uncommon,
                "When a Card is Replaced, its Stand-in takes the Replaced Card's other keywords"));
            c.Add(Rl("relic_casting_call", "Shift Change", Rarity.Uncommon,
                "When a Card is Replaced, look at the top 3 Cards of the Draw pile: Keep 1 as the Stand-in; the rest go to the bottom"));
            c.Add(Rl("relic_final_bow", "Last Set", Rarity.Rare,
                "Glut 5: The first Card you Replace at the End of each of your Turns has no Stand-in"));
            c.Add(Rl("relic_cornice", "Stacked Glasses", Rarity.Uncommon,
                "Glut 7: At the Start of your Turn, your lowest Card worth 7 or more gains Avalanche"));
            c.Add(Rl("relic_gold_vein", "Gold Rush", Rarity.Uncommon,
                "Whenever a Card is Dragged, your lowest Card that isn't Gilded becomes Gilded (once each Turn)"));
            c.Add(Rl("relic_quicksilver", "Quick Pour", Rarity.Common,
                "Each Card you Replace at the End of your Turn makes your next Raise this Round Draw 1 fewer (at most 2 saved)"));
            c.Add(Rl("relic_counterpoise", "Bar Counter", Rarity.Common,
                "Whenever a Card is Dragged, your next Raise this Round Draws 1 fewer (at most 2 saved)"));
            c.Add(Rl("relic_alembic", "Cocktail Shaker", Rarity.Uncommon,
                "Glut 9: After each Raise, Discard your highest Card"));
            c.Add(Rl("relic_divorce_settlement", "Separate Checks", Rarity.Uncommon,
                "When you Discard a Clinging Card, 1 Card you choose gains Replace, plus 1 for each time it Clung (at most 3)"));
            c.Add(Rl("relic_proxy", "Body Double", Rarity.Uncommon,
                "Glut 5: When you Replace a Card, the Enemy with the fewest Cards Draws the Stand-in instead of you (once each Turn)"));
            c.Add(Rl("relic_jacobs_ladder", "Champagne Tower", Rarity.Uncommon,
                "Your Clinging Cards have Avalanche. The Dragged Card also gains Avalanche for each time it Clung"));
            c.Add(Rl("relic_entail", "Leftovers", Rarity.Uncommon,
                "Glut 7: Your Dragged Cards join the Hand of the Enemy with the most HP instead of the Discard pile (losing Avalanche)"));
            c.Add(Rl("relic_marshalling", "Conga Line", Rarity.Common,
                "Cards you Match with have Avalanche"));
            c.Add(Rl("relic_shale", "Ice Cubes", Rarity.Uncommon,
                "Each Turn, the highest Card of your first Multi-Discard gains Avalanche"));
            c.Add(Rl("relic_coat_of_arms", "Suit and Tie", Rarity.Uncommon,
                "Your Avalanches Drag your highest Card of the Discarded Card's Suit instead"));
            c.Add(Rl("relic_athanor", "Cigar Humidor", Rarity.Rare,
                "Whenever a Card Clings, Glut 5: Each Enemy takes 1 damage for each Card you hold beyond 5"));
            c.Add(Rl("relic_hieros_gamos", "Private Booth", Rarity.Rare,
                "At the End of your Turn, if you hold 2 or more Clinging Cards, Scry that many plus 1 before choosing which Cling"));
            c.Add(Rl("relic_love_knot", "Love Knot", Rarity.Common,
                "Whenever you Match, 1 of your Clinging Cards Clings at the End of this Turn without Drawing (it still counts as Clung)"));
            c.Add(Rl("relic_quartering", "Party of Four", Rarity.Uncommon,
                "Glut 5: Whenever you Discard a pair or more, the Enemy with the fewest Cards Draws 1"));
            c.Add(Rl("relic_collection_plate", "Tip Tray", Rarity.Common,
                "The first Risen Card each Turn becomes Gilded"));
            c.Add(Rl("relic_per_pale", "Moonlight", Rarity.Uncommon,
                "Your Clinging Cards are Negative. Whenever one Clings, it gains Split 3"));
            c.Add(Rl("relic_palimpsest", "Torn Receipt", Rarity.Common,
                "When you Discard or Replace a single Card worth less than its printed Value, your next Draw gains Shifted by the difference"));
            c.Add(Rl("relic_lychgate", "Velvet Rope", Rarity.Common,
                "A Stand-in or Leeched Card of the Gate Rank, or a Natural Joker, is exchanged at once. The Joker arrives awake"));
            c.Add(Rl("relic_conclave", "Back Room", Rarity.Rare,
                "Whenever you Raise, for each 2 Risen Cards, the next Joker in your pile joins your Hand awake"));
            c.Add(Rl("relic_steeple", "Chandelier", Rarity.Rare,
                "The first 2 Cards Dragged each Turn have Avalanche too"));

            c.Add(Rl("relic_passing_bell", "Last Call", Rarity.Rare,
                "When you Discard a Clinging Card, after your Draw or Take, Discard a Card you choose for each time it Clung (at most 3; not Anchored or Haunted)"));
            c.Add(Rl("relic_bindweed", "Lingering Guest", Rarity.Common,
                "At the Start of each Round, your highest Card gains Clinging and \"Clung: Gains Shifted -3\""));
            c.Add(Rl("relic_pawn_ticket", "Pawn Ticket", Rarity.Common,
                "Whenever you exchange, the Joker arrives awake and your lowest Card gains Clinging"));
            // This relic's Round-start card, Devour rule and Wild change all live in Description,
            // since Rl takes no further arguments.
            c.Add(Rl("relic_tapeworm", "Endless Appetite", Rarity.Uncommon,
                "At the Start of each Round, a Fleeting 0 joins your Hand. At the End of your Turn, it Devours a Card of Rank equal to its Value or 1 more. Once it's your highest Card, it stops and gains Wild"));
            c.Add(Rl("relic_pearl_diver", "Pearl Diver", Rarity.Rare,
                "Whenever you Match, each Enemy Draws 1 for each Clung Card you hold"));

            c.Add(Rl("relic_maw", "Hungry Patron", Rarity.Uncommon,
                "Whenever a Card Clings, it Devours the Leeched Card"));
            c.Add(Rl("relic_hunger_pangs", "Late Supper", Rarity.Rare,
                "At the End of your Turn, your highest Card Devours your lowest Card"));
            c.Add(Rl("relic_gorged", "Gorged", Rarity.Uncommon,
                "Your Cards are worth 2 less for each Card they've Devoured"));
            c.Add(Rl("relic_belly_up", "Belly Up", Rarity.Common,
                "Discarding a Card with Fed 2 or more counts as a Match"));
            c.Add(Rl("relic_charnel_house", "Carving Station", Rarity.Uncommon,
                "Whenever you Devour, each Enemy takes 4 damage"));
            c.Add(Rl("relic_doggy_bag", "Doggy Bag", Rarity.Uncommon,
                "A Fed Card can be exchanged as if it were the Gate Rank. The Joker arrives awake"));
            c.Add(Rl("relic_stomach_lining", "Stomach Lining", Rarity.Common,
                "Your Fed Cards count double their Fed toward Glut"));

            // Healing by the Round number is text only. Rl receives no amount.
            c.Add(Rl("relic_night_nurse", "Night Porter", Rarity.Uncommon,
                "At the Start of each Round, Heal as much as the Round number"));
            c.Add(Rl("relic_hair_of_the_dog", "Hair of the Dog", Rarity.Common,
                "Whenever you pour a Drink, Heal 6"));
            c.Add(Rl("relic_wellspring", "Overflowing Glass", Rarity.Uncommon,
                "Healing past your Max HP raises your Max HP instead (at most 5 a Round)"));
            c.Add(Rl("relic_sanctuary_lamp", "Candlelit Table", Rarity.Rare,
                "Whenever you Heal, each Enemy takes half that much damage (rounded up)"));

            // Discarding a face card as the human player heals 2.
            RelicDef physician = new RelicDef
            {
                Id = "relic_royal_physician",
                Name = "House Doctor",
                Description = "Whenever you Discard a Face Card, Heal 2",
                Rarity = Rarity.Common
            };
            // Triggers is added to rather than assigned, so the entry goes into the list the
            // RelicDef already holds. The trigger reacts to Discard events. The condition checks
            // for null before each member access, in order, so an event without a player or card
            // fails the test instead of throwing. Bots are excluded, cards with IsPlain false are
            // skipped, and the rank test uses enum order, passing Rank.J and any rank declared
            // after it. Execute ignores g and returns a new TriggerEffect each time, with Heal 2
            // and a log line.
            physician.Triggers.Add(new Trigger
            {
                Id = "relic_royal_physician_trigger",
                Phase = TriggerPhase.React,
                Event = EventType.Discard,
                Condition = (e, g) => e.Player != null && !e.Player.IsBot && e.Card != null
                                      && e.Card.IsPlain && e.Card.Rank >= Rank.J,
                Execute = (e, g) => new TriggerEffect { Heal = 2, Log = "House Doctor: Heal 2" }
            });
            // physician is the same object the trigger was attached to. Because the list holds a
            // reference, adding it before or after attaching the trigger gives the same result.
            c.Add(physician);
            // The remaining relics return to Rl, with text only and no Mods or Triggers.
            c.Add(Rl("relic_poultice", "Ice Pack", Rarity.Common,
                "Whenever a Card is Dragged, Heal 2"));
            c.Add(Rl("relic_bone_marrow", "Bone Marrow", Rarity.Uncommon,
                "Whenever you Devour, Heal 4"));
            c.Add(Rl("relic_alms_bowl", "Donation Box", Rarity.Common,
                "Whenever you Heal during a Round, gain $1"));
            c.Add(Rl("relic_field_medic", "Kind Stranger", Rarity.Uncommon,
                "Whenever you Heal 3 or more at once, your highest Card without Replace gains Replace"));
            c.Add(Rl("relic_hot_spring", "Hot Towel", Rarity.Uncommon,
                "For each 4 HP you Heal in a Turn, your Middle Card gains Avalanche"));

            // Like Jokers, this hands back the list itself, which is built fresh on each call.
            return c;
        }
    }
}
