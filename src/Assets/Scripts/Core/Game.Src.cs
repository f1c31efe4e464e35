
/*
 * Groups string key constants inside Game as Src, each a short lowercase word.
 */
namespace LeastCount.Core
{
    public sealed partial class Game
    {
        public static class Src
        {
            public const string Raise = "raise", Cling = "cling", StandIn = "standin",
                                Avalanche = "avalanche", Replace = "replace";
        }
    }
}
