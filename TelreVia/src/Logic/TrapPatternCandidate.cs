/*
 * A mutable data holder with string labels, five integer fields and a list of example strings that
 * starts empty; it has no methods.
 */
using System.Collections.Generic;

namespace TelreVia.Logic
{
    public sealed class TrapPatternCandidate
    {
        public string Id;
        public string Mode;
        public string Key;
        public int Seen;
        public int BadOutcomes;
        public int GoodOutcomes;
        public string ActorType;
        public int Dq;
        public int Dr;
        public string Notes;
        public readonly List<string> Examples = new List<string>();
    }
}
