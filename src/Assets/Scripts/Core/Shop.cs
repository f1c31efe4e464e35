/*
 * Tags ware ids for the shop through three private string sets: a role set for engines, one for
 * payoffs, and a separate heal set. The role and the heal flag are independent. For example,
 * sj_rebound heals but has role None, while sj_salve is both an Engine and a heal. RoleOf checks
 * Engines before Payoffs, so an id placed in both sets would always report Engine. BothRoles finds
 * exactly those overlaps. AllTagged walks all three sets in turn for audits, so an id that sits in
 * a role set and in Heals comes out twice.
 */
using System.Collections.Generic;

namespace LeastCount.Core
{
    /// <summary>
    /// None is the enum's default value and also what RoleOf returns for any id missing from both
    /// role sets.
    /// </summary>
    public enum ItemRole { None, Engine, Payoff }

    /// <summary>
    /// The Shop's role for a ware, by id. Only the wares listed below can
    /// show the badge — everything else stays plain.
    /// </summary>
    public static class ShopTags
    {
        /// <summary>
        /// Matching uses the default string comparer, so it is exact and case-sensitive. Card-joker
        /// ids and relic ids share this one set and are told apart only by their prefix.
        /// </summary>
        private static readonly HashSet<string> Engines = new HashSet<string>
        {
            "sj_encore", "sj_mimic", "sj_kicker", "sj_devour", "sj_feral",
            "sj_midas", "sj_gold_leaf", "sj_side_pot", "sj_pare", "sj_muck", "sj_wager",
            "sj_turnover", "sj_trade_up", "sj_rockslide", "sj_stepping_stones", "sj_blood_debt",
            "sj_bone_picker", "sj_misers_purse",
            "sj_dragons_bargain", "sj_dragons_clutch", "sj_breadcrumbs", "sj_tasting_spoon",
            "sj_loving_cup", "sj_vomitorium", "sj_mixed_grill", "sj_tiered_cake", "sj_sacred_vessels",
            "sj_open_tab", "sj_sweetener", "sj_insurance", "sj_ringer",
            "sj_bad_beat", "sj_high_roller", "sj_sandbag", "sj_deus_ex_machina", "sj_snowball",
            "sj_base_camp", "sj_crevasse", "sj_whiteout",
            "sj_catena_aurea", "sj_solve_et_coagula", "sj_trousseau", "sj_matchmaker",
            "sj_succession", "sj_exchange_of_rings", "sj_magnum_opus", "sj_quintessence", "sj_sympathy",
            "sj_ashen_thumb", "sj_cantor", "sj_cilice", "sj_lepers_bell", "sj_tabard",
            "sj_chrism", "sj_confirmation", "sj_oath_of_fealty",
            "sj_marker", "sj_remora", "sj_bloodhound", "sj_nibble", "sj_hermit_crab",
            "sj_salve", "sj_bone_broth", "sj_leech_therapy",
            "relic_court_fusion", "relic_soft_shoe", "relic_lockpick", "relic_overclock", "relic_fifteen_two",
            "relic_flush", "relic_bottomless_cup", "relic_prospector",
            "relic_epidemic", "relic_chip_stack", "relic_whale", "relic_fresh_start", "relic_restless_night",
            "relic_second_chance", "relic_liver_fluke", "relic_pearl_diver", "relic_larder_key",
            "relic_buffet", "relic_second_stomach", "relic_lazy_susan", "relic_extra_cover",
            "relic_let_it_ride", "relic_wardrobe", "relic_quick_change", "relic_understudy",
            "relic_shale", "relic_cornice", "relic_quicksilver", "relic_counterpoise",
            "relic_divorce_settlement", "relic_jacobs_ladder", "relic_marshalling",
            "relic_coat_of_arms", "relic_lychgate", "relic_steeple", "relic_bindweed", "relic_pawn_ticket",
            "relic_tapeworm", "relic_maw", "relic_hunger_pangs", "relic_hip_flask",
            "relic_night_nurse", "relic_field_medic", "relic_hot_spring"
        };

        /// <summary>
        /// Consulted only when Engines has no entry, so a payoff tag never overrides an engine tag.
        /// </summary>
        private static readonly HashSet<string> Payoffs = new HashSet<string>
        {
            "sj_storm", "sj_curtain_call", "sj_cupping_glass", "sj_leech_frenzy", "sj_counting_house",
            "sj_tapped_vein", "sj_suet_ball", "sj_carving_knife", "sj_wafer_thin_mint", "sj_chip_leader",
            "sj_conjunction", "sj_annulment", "sj_interdict", "sj_indulgence", "sj_gargoyle", "sj_pardoner",
            "relic_pair_bond", "relic_ricochet", "relic_toll", "relic_blood_money", "relic_jokers_wild",
            "relic_tip_jar", "relic_deep_pockets", "relic_undertow",
            "relic_lodestone", "relic_vow_of_patience", "relic_croupier", "relic_dealers_button",
            "relic_table_talk", "relic_rake", "relic_silver_lining", "relic_fence",
            "relic_rockfall", "relic_boulder", "relic_loose_rock", "relic_glacier", "relic_peak", "relic_climbing_ivy", "relic_limpet", "relic_saints_finger",
            "relic_misers_scales", "relic_bloated_leech",
            "relic_deathwatch_beetle", "relic_hookworm", "relic_shed_shell",
            "relic_ivy_mask", "relic_dragons_gullet", "relic_molting_dragon",
            "relic_salt_cellar", "relic_unbuckled", "relic_sweetmeat_tray",
            "relic_garnish", "relic_cloche", "relic_burst_seams", "relic_food_fight", "relic_cockaigne",
            "relic_runner_runner", "relic_buy_in", "relic_cold_deck", "relic_parlay",
            "relic_golden_mask", "relic_casting_call", "relic_final_bow", "relic_gold_vein", "relic_alembic", "relic_proxy", "relic_entail", "relic_athanor", "relic_hieros_gamos", "relic_love_knot",
            "relic_quartering", "relic_collection_plate", "relic_per_pale",
            "relic_palimpsest", "relic_conclave", "relic_passing_bell",
            "relic_gorged", "relic_belly_up", "relic_charnel_house",
            "relic_doggy_bag", "relic_stomach_lining", "relic_hair_of_the_dog", "relic_wellspring", "relic_sanctuary_lamp",
            "relic_royal_physician", "relic_poultice", "relic_bone_marrow", "relic_alms_bowl"
        };

        /// <summary>Wares that heal.</summary>
        private static readonly HashSet<string> Heals = new HashSet<string>
        {
            "sj_rebound", "sj_prism", "sj_lucky_six", "sj_cupping_glass", "sj_insurance",
            "sj_salve", "sj_bone_broth", "sj_elixir", "sj_leech_therapy",
            "relic_hearts", "relic_pair_bond", "relic_ricochet", "relic_heal_win", "relic_dealers_button",
            "relic_larder_key", "relic_notch",
            "relic_sweetmeat_tray", "relic_hp", "relic_bottomless_cup", "relic_darkstone", "relic_battle_scars",
            "relic_night_nurse", "relic_hair_of_the_dog", "relic_wellspring", "relic_sanctuary_lamp",
            "relic_royal_physician", "relic_poultice", "relic_bone_marrow", "relic_alms_bowl",
            "relic_field_medic", "relic_hot_spring"
        };

        /// <summary>
        /// A null or unknown id is absent from both sets and falls through to None rather than
        /// throwing.
        /// </summary>
        public static ItemRole RoleOf(string id)
        {
            if (Engines.Contains(id)) return ItemRole.Engine;
            if (Payoffs.Contains(id)) return ItemRole.Payoff;
            return ItemRole.None;
        }

        /// <summary>
        /// Looks only at Heals, with no reference to the role sets, so a heal can carry any role.
        /// </summary>
        public static bool IsHeal(string id) => Heals.Contains(id);

        /// <summary>
        /// Every id in the engine, payoff and heal sets, for catalogue audits.
        /// Exposed because the sets are private.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> AllTagged()
        {
            // Yields lazily in the fixed order engines, payoffs, heals. Duplicates are not
            // removed; sj_insurance, for example, appears once from Engines and again from Heals.
            foreach (var id in Engines) yield return id;
            foreach (var id in Payoffs) yield return id;
            foreach (var id in Heals) yield return id;
        }

        /// <summary>
        /// Wares listed both as an engine and as a payoff.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> BothRoles()
        {
            // Iterates Engines and keeps ids that Payoffs also holds, so results follow Engines'
            // enumeration order. For any id yielded here, RoleOf returns Engine, and the Payoff
            // tag cannot be reached through RoleOf.
            foreach (var id in Engines) if (Payoffs.Contains(id)) yield return id;
        }
    }
}
