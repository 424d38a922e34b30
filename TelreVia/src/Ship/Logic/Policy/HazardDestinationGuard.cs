/*
 * Decides whether a ship may voluntarily land on a sector whose SurvivalTurnLimit flag is set, and
 * either scores or filters such landings. IsForbiddenVoluntaryDestination is the hard rule.
 * SoftSurvivalLandingPenalty is the soft cost for the same kind of move. FilterUnlessOnlyLegal
 * applies the hard rule to a drone's move list. The black-hole and star tests look at both the
 * sector type zone and the celestial body in the sector.
 */
using System.Collections.Generic;
using TelreVia.Logic;
using TelreVia.Planet;
using TelreVia.Sector;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>
    /// Drone: mai volontariamente su settori SURVIVAL_TURN_LIMIT (penalita soft se esce
    /// da un settore al sicuro).
    /// Buco nero: escluso per il drone.
    /// </summary>
    public static class HazardDestinationGuard
    {
        public static bool IsBlackHoleHazardSector(ILogicSector sector)
        {
            if (sector == null)
                return false;
            return sector.SectorTypeZone == SectorType.BlackHole
                || sector.CelestialBodyInSector == CelestialBodyType.BlackHole;
        }

        /// <summary>
        /// Stella: tipo o corpo celeste Star, oppure BonusMovement positivo e limite-turni,
        /// senza tipo buco nero.
        /// </summary>
        public static bool IsStarSector(ILogicSector sector)
        {
            if (sector == null)
                return false;
            if (sector.SectorTypeZone == SectorType.Star
                || sector.CelestialBodyInSector == CelestialBodyType.Star)
                return true;
            // Fallback star test: a survival-limited sector with positive BonusMovement counts as
            // a star unless it also reads as a black hole.
            return sector.SurvivalTurnLimit
                && sector.BonusMovement > 0
                && !IsBlackHoleHazardSector(sector);
        }

        /// <summary>Vietato spostamento volontario verso il settore.</summary>
        public static bool IsForbiddenVoluntaryDestination(
            ILogicSector shipSector,
            ILogicSector destination,
            ShipLogicAgentParameters parameters = null)
        {
            if (shipSector == null || destination == null)
                return false;
            // Only survival-limited destinations can be forbidden; a black-hole sector without
            // that flag passes this check.
            if (!destination.SurvivalTurnLimit)
                return false;
            // A drone is refused a survival-limited black hole outright, even when it already
            // stands on a survival-limited sector.
            if (shipSector.ShipInSector == ShipType.Drone && IsBlackHoleHazardSector(destination))
                return true;
            // A ship already on a survival-limited sector gets no further restriction here.
            // Otherwise the answer comes from CanSafelyEnterSurvivalLimitedSector, which is
            // applied to every ship type, not only drones.
            if (shipSector.SurvivalTurnLimit)
                return false;
            return !ShipLogicAgent.CanSafelyEnterSurvivalLimitedSector(shipSector, destination, parameters);
        }

        /// <summary>Penalita applicata solo se il pezzo parte fuori da SURVIVAL_TURN_LIMIT
        /// e la destinazione ne e soggetta.</summary>
        public static int SoftSurvivalLandingPenalty(
            ILogicSector shipSector,
            ILogicSector destination,
            ShipLogicAgentParameters parameters = null)
        {
            if (shipSector == null || destination == null)
                return 0;
            if (!destination.SurvivalTurnLimit)
                return 0;
            if (shipSector.SurvivalTurnLimit)
                return 0;
            // Unlike the hard rule, the penalty ignores ship type and black holes: any move from
            // an unlimited sector into a limited one costs SurvivalTurnLimitPenalty.
            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;
            return parameters.SurvivalTurnLimitPenalty;
        }

        public static IReadOnlyList<ILogicSector> FilterUnlessOnlyLegal(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            ShipLogicAgentParameters parameters = null)
        {
            if (shipSector == null || validMoves == null || validMoves.Count == 0)
                return validMoves;
            // Move lists of non-drone ships are returned unchanged.
            if (shipSector.ShipInSector != ShipType.Drone)
                return validMoves;

            List<ILogicSector> safe = null;
            for (int i = 0; i < validMoves.Count; i++)
            {
                ILogicSector m = validMoves[i];
                if (m == null)
                    continue;
                if (IsForbiddenVoluntaryDestination(shipSector, m, parameters))
                    continue;
                if (safe == null)
                    safe = new List<ILogicSector>(validMoves.Count);
                safe.Add(m);
            }

            // If every move is forbidden or null, the original list comes back so the drone is
            // never left without a move. Otherwise a new list holds the allowed moves, with nulls
            // dropped.
            return safe != null && safe.Count > 0 ? safe : validMoves;
        }
    }
}
