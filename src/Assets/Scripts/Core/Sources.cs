/*
 * Constant string tags that name where an action came from, and the set of rider kinds that
 * definitions can use.
 */
namespace LeastCount.Core
{
    public static class Sources
    {
        public const string PlayerAction = "player_action";
        public const string Effect = "effect";
        /// <summary>
        /// Two constants share this line, and their values ("draw", "discard") are not the same as
        /// their field names.
        /// </summary>
        public const string BotDraw = "draw", BotTakeDiscard = "discard";
        public const string Damage = "damage";
        public const string Propagation = "propagation";
    }

    // ---------------------------------------------------------------- definitions

    public enum RiderKind
    {
        EndDamage,
        ClungMoney,
        DrawDamage,
        ClungDiscardHighest,
        ClungManifest,
        ClungDamage,
        ClungDamageStack,
        ClungZero,
        ClungShift,
        MustCling,
        ClungHealStack,
        ForceNoCling,
    }
}
