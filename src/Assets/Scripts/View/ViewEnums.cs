/*
 * View-layer enums for placement sides, spawn piles and tutorial steps.
 */
namespace LeastCount.View
{
    public enum Side { Above, Below, Left, Right, Center }

    public enum SpawnPile { None, Draw, Jokers, Discard }

    public enum TutorialAct { Discard, Joker, Exchange, Show, Pass }
}
