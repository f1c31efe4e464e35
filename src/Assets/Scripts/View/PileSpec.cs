/*
 * Holds settings for one card pile as plain public fields with no logic; Min is the only field
 * with a non-default start, -1.
 */
using System.Collections.Generic;
using LeastCount.Core;
using UnityEngine;

namespace LeastCount.View
{
    public sealed class PileSpec
    {
        public string Name;
        public int Capacity;
        public bool IsDiscard;
        public Card UnderTop;
        public int UnderCount;
        public List<Card> Locked;
        public bool Plain;
        public Color? Tint;
        public List<Card> Start;
        public int Min = -1;
    }
}
