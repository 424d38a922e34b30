/*
 * Rejects a move that matches a trusted avoid pattern from the trap catalog. A move that
 * checkmates the enemy Mother is never rejected, and neither is any move inside nested enemy
 * lookahead. ShouldRejectMoveUnlessMate is the yes-or-no form of TryGetRejectingPattern, which
 * also reports the pattern id.
 */
using System;
using TelreVia.Logic;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>
    /// Hard filter mirato: blocca solo mosse che matchano un pattern trusted-avoid.
    /// Escape-hatch identico a <see cref="SuicideMoveGuard.ShouldRejectMoveAsSuicideUnlessMate"/>.
    /// </summary>
    public static class TrapAvoidanceGuard
    {
        public static bool ShouldRejectMoveUnlessMate(
            ILogicSector shipSector,
            ILogicSector destination,
            System.Collections.Generic.IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap)
        {
            return TryGetRejectingPattern(shipSector, destination, gridMap, out _);
        }

        public static bool TryGetRejectingPattern(
            ILogicSector shipSector,
            ILogicSector destination,
            System.Collections.Generic.IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            out string patternId)
        {
            patternId = null;
            if (shipSector == null || destination == null)
                return false;
            TrapPatternCatalog.EnsureLoaded();
            var avoid = TrapPatternCatalog.TrustedAvoid;
            if (avoid == null || avoid.Count == 0)
                return false;
            if (!TelreVia.Ship.Logic.Lookahead.EnemyThreatLookahead.IsAtRootEnemyLookaheadDepth)
                return false;
            // The checkmate simulation runs before any pattern is tested, so its cost is paid on
            // every root-depth call while the avoid list is not empty.
            if (SuicideMoveGuard.WouldMoveDeliverCheckmateToEnemyMother(shipSector, destination, gridMap))
                return false;

            ShipType actor = shipSector.ShipInSector;
            UnityEngine.Vector2Int from = shipSector.AxialCoords;
            UnityEngine.Vector2Int to = destination.AxialCoords;
            for (int i = 0; i < avoid.Count; i++)
            {
                string kind = avoid[i].MatcherKind;
                // An empty matcher kind, or relMove in any letter case, is handled; patterns of
                // any other kind are skipped.
                if (!string.IsNullOrEmpty(kind)
                    && !string.Equals(kind, "relMove", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!avoid[i].MatchesRelMove(actor, from, to))
                    continue;
                // The avoid list is sorted by descending priority, so the returned id belongs to
                // the highest-priority matching pattern.
                patternId = avoid[i].Id;
                return true;
            }

            return false;
        }
    }
}
