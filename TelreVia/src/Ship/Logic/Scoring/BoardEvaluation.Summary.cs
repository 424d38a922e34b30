/*
 * Holds eight integer evaluation terms for a board position and their precomputed sum, all fixed
 * at construction and read-only afterwards.
 */
namespace TelreVia.Ship.Logic.Scoring
{
    /// <summary>
    /// Per-term split of a board evaluation; <see cref="Total"/> is the sum of all terms.
    /// </summary>
    public readonly struct BoardEvalBreakdown
    {
        /// <summary>
        /// Each argument maps to the property of the same name; a default instance has every term
        /// and Total at zero, which still matches their sum.
        /// </summary>
        public BoardEvalBreakdown(
            int material,
            int tactical,
            int motherSafety,
            int mobilitySpace,
            int droneStructure,
            int formation,
            int hazard,
            int terminal)
        {
            Material = material;
            Tactical = tactical;
            MotherSafety = motherSafety;
            MobilitySpace = mobilitySpace;
            DroneStructure = droneStructure;
            Formation = formation;
            Hazard = hazard;
            Terminal = terminal;
            // Total is computed once here so it stays consistent with the get-only terms; for
            // example, material 100, tactical -20, hazard -5 and the rest zero give 75.
            Total = material + tactical + motherSafety + mobilitySpace + droneStructure + formation + hazard + terminal;
        }

        public int Material { get; }
        public int Tactical { get; }
        public int MotherSafety { get; }
        public int MobilitySpace { get; }
        public int DroneStructure { get; }
        public int Formation { get; }
        public int Hazard { get; }
        public int Terminal { get; }
        public int Total { get; }
    }
}
