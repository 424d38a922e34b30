using System.Collections.Generic;
using TelreVia.Ship;

namespace TelreVia.Logic
{
    /// <summary>
    /// Pure value object: describes母舰 check state and what the acting player can do to escape.
    /// </summary>
    public sealed class MotherCheckResult
    {
        public MotherCheckState State { get; set; }

        /// <summary>The sector of the mother ship whose safety is at risk.</summary>
        public ILogicSector MotherSector { get; set; }

        /// <summary>Enemy ships that can attack the mother ship at its current sector (for UI highlight).</summary>
        public IReadOnlyList<ILogicSector> LethalThreats { get; set; } = new List<ILogicSector>();

        /// <summary>Sectors the mother ship can move to that break all threats (empty if no escape available).</summary>
        public IReadOnlyList<ILogicSector> MotherEscapeSectors { get; set; } = new List<ILogicSector>();

        /// <summary>Enemy ships the mother can attack to eliminate the threat (only when mother is unique threat).</summary>
        public IReadOnlyList<ILogicSector> MotherCounterattackTargets { get; set; } = new List<ILogicSector>();

        /// <summary>Allied ship moves that escape or eliminate the threat against the mother ship.</summary>
        public IReadOnlyList<CheckDefenseMove> AllyDefenseMoves { get; set; } = new List<CheckDefenseMove>();

        /// <summary>
        /// True only in the Check state with at least one way out. It reads Count on all three
        /// lists, which default to empty, so none of them may be set to null.
        /// </summary>
        public bool HasDefenseOptions => State == MotherCheckState.Check &&
            (MotherEscapeSectors.Count > 0 || MotherCounterattackTargets.Count > 0 || AllyDefenseMoves.Count > 0);
    }
}
