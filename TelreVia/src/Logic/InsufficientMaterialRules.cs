/*
 * Decides whether neither side can still force a win. Each side's ships are reduced to a
 * FleetProfile. The position counts as insufficient only when both mothers are present and each
 * side has nothing, or a single Warp or Cruiser, besides its mother.
 */
using System.Collections.Generic;
using TelreVia.Ship;

namespace TelreVia.Logic
{
    /// <summary>
    /// Insufficient-material (no-winner) detection on logic sector snapshots.
    /// </summary>
    public static class InsufficientMaterialRules
    {
        public static bool IsInsufficient(
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> redShips,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> blueShips)
        {
            FleetProfile red = BuildProfile(redShips);
            FleetProfile blue = BuildProfile(blueShips);

            // A side without a mothership makes the result false, so this check never reports a
            // draw once a mother is gone.
            if (!red.HasMother || !blue.HasMother)
                return false;

            return IsProfileInsufficient(red) && IsProfileInsufficient(blue);
        }

        // Per side, besides the mothership:
        //   - nobody left                        -> Mother vs Mother
        //   - just one Warp/Cruiser              -> Mother + Warp/Cruiser vs Mother
        // Any other extra unit (Drone, Bomber) is mating material, so the match stays playable.
        private static bool IsProfileInsufficient(FleetProfile p)
        {
            if (p.OtherCount == 0)
                return true;

            // OtherCount also counts Warps and Cruisers. One Warp gives Other 1 and Warp 1, which
            // is insufficient; a Warp plus a Cruiser gives Other 2 and stays playable.
            return p.OtherCount == 1 && (p.WarpCount == 1 || p.CruiserCount == 1);
        }

        private static FleetProfile BuildProfile(IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> ships)
        {
            // A null map yields the default profile with HasMother false, which makes
            // IsInsufficient return false.
            FleetProfile p = default;
            if (ships == null)
                return p;

            foreach (KeyValuePair<UnityEngine.Vector2Int, ILogicSector> kvp in ships)
            {
                ILogicSector sector = kvp.Value;
                if (sector == null || sector.ShipInSector == ShipType.None)
                    continue;

                switch (sector.ShipInSector)
                {
                    case ShipType.Mother:
                        p.HasMother = true;
                        break;
                    case ShipType.Warp:
                        p.WarpCount++;
                        p.OtherCount++;
                        break;
                    case ShipType.Cruiser:
                        p.CruiserCount++;
                        p.OtherCount++;
                        break;
                    // Drones, Bombers and every other non-mother type only raise OtherCount, and a
                    // single such ship is already enough to keep a side sufficient.
                    default:
                        p.OtherCount++;
                        break;
                }
            }

            return p;
        }

        private struct FleetProfile
        {
            /// <summary>
            /// A bool, so several mothers on one side count the same as one.
            /// </summary>
            public bool HasMother;
            public int WarpCount;
            public int CruiserCount;
            public int OtherCount;
        }
    }
}
