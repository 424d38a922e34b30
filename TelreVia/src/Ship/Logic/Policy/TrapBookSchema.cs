/*
 * Field-for-field shapes of the trapbook JSON, read and written with Unity's JsonUtility, which
 * needs Serializable classes with public fields named like the JSON keys.
 */
using System;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>DTO JSON trapbook — uso edit-time e caricatore runtime.</summary>
    [Serializable]
    public sealed class TrapBookFile
    {
        public string format;
        public int version;
        public string sourceBatch;
        public TrapPatternEntry[] patterns;
    }

    [Serializable]
    public sealed class TrapPatternEntry
    {
        public string id;
        /// <summary>
        /// The runtime loader accepts avoid or apply in any letter case; entries with other modes
        /// stay only in the full entry list.
        /// </summary>
        public string mode;
        public bool trusted;
        public int priority;
        public int windowPly;
        public TrapMatcherDto matcher;
        public int seen;
        public int badOutcomes;
        public int goodOutcomes;
        public string notes;
        public string[] examples;
    }

    [Serializable]
    public sealed class TrapMatcherDto
    {
        public string kind;
        public string actorType;
        /// <summary>
        /// Axial offset of the move, matched in both directions.
        /// </summary>
        public int dq;
        public int dr;
    }
}
