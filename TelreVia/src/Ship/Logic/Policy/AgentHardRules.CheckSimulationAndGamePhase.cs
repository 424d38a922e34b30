/*
 * Forecasts what a strike or a relocation does to the opposing Mother, classifies the game phase,
 * and scores central sectors during the opening. The strike forecasts pick a resolution with
 * EnemyThreatLookahead, build a simulated grid with SimulationGridBuilder, find the Mother again
 * on that grid, and judge its status with MotherCheckRules. The phase test goes in a fixed order:
 * the sticky kill flag, then medium-piece development, then a board-shape heuristic; lone-Mother
 * detection is tried only once the opening is over. The opening bonus and the oscillation test
 * build on these helpers, the second through IsMotherProgressMove.
 */
using System.Collections.Generic;
using System.Linq;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Sector;
using TelreVia.Ship.Logic;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Scoring;
using TelreVia.Planet;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>
    /// Local tactical rules for the enemy agent. Think of these as “hard filters” before
    /// the full planner even looks at the position: certain shortcuts are simply off-limits.
    /// </summary>
    public static partial class AgentHardRules
    {
        /// <summary>
        /// True when a strike on the enemy Mother neither kills nor mates it and leaves the
        /// striking piece (or the whole exchange) exposed.
        /// </summary>
        private static bool IsExposedSterileMotherAttack(
            ILogicSector attacker,
            ILogicSector target,
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus,
            ShipLogicAgentParameters parameters,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
        {
            // Missing inputs return false, so the strike is not flagged as exposed when there is
            // nothing to judge.
            if (attacker == null || target == null || enemyMother == null || gridMap == null)
            {
                return false;
            }

            // A certain kill is never sterile, so it is ruled out before the target type is even
            // checked.
            if (AttackScoring.IsCertainKillTarget(attacker, target, gridMap, formationAttackBonus))
            {
                return false;
            }

            if (target.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            // A suicidal melee against a living Mother counts as exposed at once, with no
            // simulated grid built.
            if (AttackScoring.IsSuicidalMeleeAgainstLivingMother(
                    attacker,
                    target,
                    gridMap,
                    formationAttackBonus,
                    parameters,
                    enemyPositions))
            {
                return true;
            }

            // enemyPositions is passed through here, so the chosen resolution can take the
            // defender's pieces into account; an invalid resolution means the strike can't be
            // judged and is not flagged.
            var (resolution, remoteAttack) = EnemyThreatLookahead.SelectBestAttackResolution(
                attacker,
                target,
                gridMap,
                parameters,
                formationAttackBonus,
                enemyPositions);
            if (!resolution.IsValid)
            {
                return false;
            }

            var gridAfter = SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                attacker,
                target,
                gridMap,
                resolution,
                remoteAttack);
            if (gridAfter == null)
            {
                return false;
            }

            // The Mother is looked up again on the simulated grid because the strike may have
            // moved or removed it; if no Mother remains, the strike was not sterile.
            var mother = MotherDefenseEvaluator.FindEnemyMotherSector(attacker.ShipFaction, gridAfter);
            if (mother == null || mother.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            // Both factions' positions are rebuilt from the simulated grid so the mate test sees
            // the board as it stands after the exchange.
            var ourAfter = SimulationGridBuilder.BuildFactionPositions(gridAfter, attacker.ShipFaction);
            var motherFactionAfter = SimulationGridBuilder.BuildFactionPositions(gridAfter, mother.ShipFaction);
            var statusAfter = MotherCheckRules.Evaluate(mother.ShipFaction, gridAfter, motherFactionAfter, ourAfter);
            if (statusAfter.State == MotherCheckState.Checkmate)
            {
                return false;
            }

            // Finds the sector the striker holds after the exchange: the target sector if it
            // advanced, otherwise its origin.
            var attackerCoordsAfter = ResolveAttackerCoordsAfterAttack(attacker, target, gridAfter);
            if (gridAfter.TryGetValue(attackerCoordsAfter, out var attackerAfter)
                && attackerAfter != null
                && attackerAfter.ShipFaction == attacker.ShipFaction)
            {
                // A surviving striker counts as exposed only when the Mother can hit it back.
                return MotherDefenseEvaluator.CanMotherAttackCoords(
                    mother,
                    attackerCoordsAfter,
                    gridAfter);
            }

            // Reaching here means the striker's sector no longer holds a piece of its faction, so
            // the striker was lost and the strike counts as exposed.
            return true;
        }

        /// <summary>
        /// Assumes the striker advanced when the target sector now holds a piece with the striker's
        /// faction and ship type; any such piece matches, not only the striker itself. For example,
        /// a Cruiser at (0,1) striking (1,1) resolves to (1,1) only if a same-faction Cruiser sits
        /// there on the simulated grid, otherwise to (0,1).
        /// </summary>
        private static Vector2Int ResolveAttackerCoordsAfterAttack(
            ILogicSector attacker,
            ILogicSector target,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfter)
        {
            var attackerCoords = attacker.AxialCoords;
            var targetCoords = target.AxialCoords;
            if (gridAfter != null
                && gridAfter.TryGetValue(targetCoords, out var occupantAfter)
                && occupantAfter != null
                && occupantAfter.ShipFaction == attacker.ShipFaction
                && occupantAfter.ShipInSector == attacker.ShipInSector)
            {
                return targetCoords;
            }

            return attackerCoords;
        }

        /// <summary>
        /// Takes the attacking side to be the faction opposite the Mother's, then delegates to the
        /// overload.
        /// </summary>
        private static int CountEnemyMotherEscapes(
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (enemyMother == null || gridMap == null)
            {
                return 0;
            }

            var attackingFaction = SimulationGridBuilder.OppositeFaction(enemyMother.ShipFaction);
            return CountEnemyMotherEscapes(enemyMother, gridMap, attackingFaction);
        }

        private static int CountEnemyMotherEscapes(
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction attackingFaction)
        {
            // A sector that holds no Mother also gives 0, so a result of 0 does not tell "no
            // escapes" apart from "no Mother".
            if (enemyMother == null || gridMap == null || enemyMother.ShipInSector != ShipType.Mother)
            {
                return 0;
            }

            var motherFaction = enemyMother.ShipFaction;
            // Positions for both sides are built from the same grid so the escape search sees
            // which sectors each side holds.
            var motherPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, motherFaction);
            var ourPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, attackingFaction);
            return MotherCheckRules.GetMotherEscapeMoves(
                enemyMother,
                motherFaction,
                motherPositions,
                ourPositions,
                gridMap).Count;
        }

        /// <summary>
        /// Simulates a plain move and returns the new grid, the Mother found on it and the mover's
        /// positions. The outputs are cleared first, but a false return from the final Mother check
        /// can still leave all three filled, so callers should rely on the return value alone.
        /// </summary>
        private static bool TryBuildGridAfterOwnMove(
            ILogicSector shipSector,
            ILogicSector destination,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            out Dictionary<Vector2Int, ILogicSector> gridAfter,
            out ILogicSector motherAfter,
            out Dictionary<Vector2Int, ILogicSector> ourPositionsAfter)
        {
            gridAfter = null;
            motherAfter = null;
            ourPositionsAfter = null;

            if (shipSector == null || destination == null || gridMap == null)
            {
                return false;
            }

            // The Mother is found before the simulation because its coordinates are needed to
            // locate it again on the new grid.
            var enemyMother = MotherDefenseEvaluator.FindEnemyMotherSector(shipSector.ShipFaction, gridMap);
            if (enemyMother == null)
            {
                return false;
            }

            // The moving ship is modelled as a hypothetical defender at the destination, and the
            // simulated grid is built around it.
            var hypothetical = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destination);
            gridAfter = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                shipSector,
                destination,
                gridMap,
                hypothetical);
            if (gridAfter == null)
            {
                return false;
            }

            ourPositionsAfter = SimulationGridBuilder.BuildFactionPositions(gridAfter, shipSector.ShipFaction);
            // The Mother is looked up at its pre-move coordinates; a move that lands on that
            // sector replaces it and makes the method return false.
            if (!gridAfter.TryGetValue(enemyMother.AxialCoords, out motherAfter)
                || motherAfter == null
                || motherAfter.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the best strike destroys the Mother, removes it from its sector, or leaves it
        /// under a lethal threat.
        /// </summary>
        private static bool WouldAttackGiveCheckToEnemyMother(
            ILogicSector attacker,
            ILogicSector target,
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus)
        {
            // Unlike the exposure check, null is passed for enemyPositions, so the resolution is
            // chosen without the defender's position map.
            var (resolution, remoteAttack) = EnemyThreatLookahead.SelectBestAttackResolution(
                attacker,
                target,
                gridMap,
                parameters,
                formationAttackBonus,
                null);
            if (!resolution.IsValid)
            {
                return false;
            }

            var gridAfter = SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                attacker,
                target,
                gridMap,
                resolution,
                remoteAttack);
            if (gridAfter == null)
            {
                return false;
            }

            var attackerPositions = SimulationGridBuilder.BuildFactionPositions(gridAfter, attacker.ShipFaction);
            var enemyCoords = enemyMother.AxialCoords;
            // Destroying a Mother target is already the strongest outcome, so this returns true
            // before any threat analysis.
            if (resolution.Outcome == AttackOutcomeKind.TargetDestroyed &&
                target.ShipInSector == ShipType.Mother)
            {
                return true;
            }

            // If the Mother's original sector no longer holds a Mother, the strike has displaced
            // or removed it, which is also counted as check.
            if (!gridAfter.TryGetValue(enemyCoords, out var checkedMotherSector)
                || checkedMotherSector.ShipInSector != ShipType.Mother)
            {
                return true;
            }

            // Otherwise the striker's side must hold a lethal threat against the Mother on the
            // simulated grid.
            return MotherCheckRules.HasLethalThreatToMother(
                checkedMotherSector,
                attackerPositions,
                gridAfter);
        }

        /// <summary>Same forecast for a pure relocation.</summary>
        private static bool WouldMoveGiveCheckToEnemyMother(
            ILogicSector shipSector,
            ILogicSector destination,
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // Unlike the strike version, a Mother missing from its sector after the move returns
            // false here rather than true.
            var hypothetical = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destination);
            var gridAfter = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                shipSector,
                destination,
                gridMap,
                hypothetical);
            var attackerPositions = SimulationGridBuilder.BuildFactionPositions(gridAfter, shipSector.ShipFaction);
            if (!gridAfter.TryGetValue(enemyMother.AxialCoords, out var checkedMotherSector)
                || checkedMotherSector.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            return MotherCheckRules.HasLethalThreatToMother(checkedMotherSector, attackerPositions, gridAfter);
        }

        /// <summary>True until the opening is left (sticky flag set by callers) or classic signs break.</summary>
        /// <remarks>
        /// Once every own medium piece is off its start zone, the opening is over.
        /// </remarks>
        public static bool IsOpeningPhase(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            bool nonDroneKilledByEnemyAttack = false)
        {
            // The caller's sticky flag ends the opening for good, whatever the board looks like.
            if (nonDroneKilledByEnemyAttack)
            {
                return false;
            }

            // Developed medium pieces end the opening even when the board-shape heuristic would
            // still report one.
            if (AreAllMediumPiecesDevelopedOutOfStartZone(gridMap))
            {
                return false;
            }

            return IsClassicOpeningHeuristic(gridMap);
        }

        /// <summary>Pure board-shape heuristic, ignoring the sticky flag (tests, helpers).</summary>
        public static bool IsClassicOpeningHeuristic(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (gridMap == null || gridMap.Count == 0)
            {
                return false;
            }

            // The board radius is taken from the largest |y| among the grid keys. For keys with y
            // from -5 to 5: maxRadius 5, startCircleRadius 6, startSectorCount 18, requiredRing 4.
            int maxRadius = gridMap.Keys.Max(coords => Mathf.Abs(coords.y));
            // A grid whose keys all have y = 0 has no rows to measure, so it is never treated as
            // an opening.
            if (maxRadius <= 0)
            {
                return false;
            }

            int startCircleRadius = maxRadius + 1;
            int startSectorCount = 3 * startCircleRadius;

            int totalMoves = 0;
            int maxRingOccupied = 0;
            bool hasNonDroneLine = false;

            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null || sector.ShipInSector == ShipType.None)
                {
                    continue;
                }

                // Only ships whose data can be read add to the move total; the others still count
                // for the ring test below.
                if (sector.GetShipData(out ShipData ship))
                {
                    totalMoves += ship.NumberOfMoves;
                }

                // Line pieces are every ship other than Drone and Mother; only they set the
                // outermost occupied row.
                if (sector.ShipInSector != ShipType.Drone
                    && sector.ShipInSector != ShipType.Mother)
                {
                    hasNonDroneLine = true;
                    maxRingOccupied = Mathf.Max(maxRingOccupied, Mathf.Abs(sector.AxialCoords.y));
                }
            }

            // A board with only Drones and Mothers is not treated as an opening.
            if (!hasNonDroneLine)
            {
                return false;
            }

            // Max(0, ...) keeps the required row at zero when maxRadius is 1.
            int requiredRing = Mathf.Max(0, maxRadius - 1);

            // The board is in the opening while the summed move count stays below three times
            // (maxRadius + 1) and some line piece still sits within one row of the edge by |y|. In
            // the radius-5 example, 17 total moves with a Cruiser at y = -4 gives true; 18 moves
            // gives false.
            return totalMoves < startSectorCount && maxRingOccupied >= requiredRing;
        }

        public static bool IsOpeningMediumPiece(ShipType type)
        {
            // Only Warp and Cruiser count as medium pieces for the opening tests.
            return type == ShipType.Warp || type == ShipType.Cruiser;
        }

        /// <summary>
        /// When every own medium piece is on the board (any sector) and none is still in its start zone.
        /// </summary>
        public static bool AreAllMediumPiecesDevelopedOutOfStartZone(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (gridMap == null || gridMap.Count == 0)
            {
                return false;
            }

            int mediumPieceCount = 0;
            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null)
                {
                    continue;
                }

                if (!IsOpeningMediumPiece(sector.ShipInSector))
                {
                    continue;
                }

                mediumPieceCount++;
                // One medium piece still in a StartZone sector is enough to keep the opening
                // going, so the scan stops there.
                if (sector.SectorTypeZone == SectorType.StartZone)
                {
                    return false;
                }
            }

            // With no medium pieces on the board this returns false, so such a board can only
            // leave the opening by the other tests.
            return mediumPieceCount > 0;
        }

        public static bool CountsAsOpeningEndingCombatKill(ShipType type)
        {
            // Every ship type except None, Drone and Mother qualifies.
            return type != ShipType.None
                   && type != ShipType.Drone
                   && type != ShipType.Mother;
        }

        // --- Opening ring policy (multi-radius) ---

        public static AiGamePhase GetGamePhase(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            bool nonDroneKilledByEnemyAttack = false)
        {
            // The opening is checked first, so a board that meets both the opening and the
            // lone-Mother tests is reported as Opening.
            if (IsOpeningPhase(gridMap, nonDroneKilledByEnemyAttack))
            {
                return AiGamePhase.Opening;
            }

            // Both factions are checked, so either side reaching the lone-Mother condition makes
            // the game Endgame.
            bool redAlone = IsLoneEnemyMotherConversion(gridMap, Faction.Red);
            bool blueAlone = IsLoneEnemyMotherConversion(gridMap, Faction.Blue);
            if (redAlone || blueAlone)
            {
                return AiGamePhase.Endgame;
            }

            return AiGamePhase.Middlegame;
        }

        public static string FormatGamePhaseLabel(AiGamePhase phase)
        {
            // Every value other than Opening and Endgame, including Middlegame, falls through to
            // the default label.
            return phase switch
            {
                AiGamePhase.Opening => "Apertura",
                AiGamePhase.Endgame => "Fine gioco",
                _ => "Medio gioco"
            };
        }

        /// <summary>
        /// Outer ring of the central band rewarded during the opening.
        /// Band size scales with fleet radius (larger boards → wider inner ring).
        /// </summary>
        public static int GetOpeningCenterRingMax(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (gridMap == null || gridMap.Count == 0)
            {
                return OpeningCenterRingMaxDefault;
            }

            // Takes maxRadius - 3, raises it to at least OpeningCenterRingMin, then caps it at
            // OpeningCenterRingMaxDefault; because the cap comes last, the default wins if the two
            // bounds ever cross.
            int maxRadius = gridMap.Keys.Max(coords => Mathf.Abs(coords.y));
            return Mathf.Min(OpeningCenterRingMaxDefault, Mathf.Max(OpeningCenterRingMin, maxRadius - 3));
        }

        public static bool IsOpeningCentralControlSector(
            ILogicSector sector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (sector == null)
            {
                return false;
            }

            // The ring is the hex distance from the origin, not the |y| row used for the board
            // radius.
            int ring = OpeningRadialDistance(sector.AxialCoords);
            int centerRingMax = GetOpeningCenterRingMax(gridMap);
            if (ring < OpeningCenterRingMin || ring > centerRingMax)
            {
                return false;
            }

            // Star and BlackHole sectors are never counted as control sectors, even inside the
            // ring band.
            if (sector.SectorTypeZone == SectorType.Star || sector.SectorTypeZone == SectorType.BlackHole)
            {
                return false;
            }

            return true;
        }

        /// <summary>Central control hex that touches the middle corridor (black hole or star) or a celestial body.</summary>
        public static bool IsOpeningCentralPassageSector(
            ILogicSector sector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (sector == null || gridMap == null)
            {
                return false;
            }

            if (!IsOpeningCentralControlSector(sector, gridMap))
            {
                return false;
            }

            // Checks the neighbour offsets in OpeningHexNeighbors; offsets that fall off the grid
            // or map to null are skipped, and the first corridor or celestial neighbour found
            // returns true.
            foreach (Vector2Int direction in OpeningHexNeighbors)
            {
                Vector2Int neighborCoords = sector.AxialCoords + direction;
                if (!gridMap.TryGetValue(neighborCoords, out ILogicSector neighbor) || neighbor == null)
                {
                    continue;
                }

                if (neighbor.SectorTypeZone == SectorType.BlackHole
                    || neighbor.SectorTypeZone == SectorType.Star)
                {
                    return true;
                }

                if (neighbor.CelestialBodyInSector != CelestialBodyType.None)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scores an opening destination by its ring, adds an extra amount for passage sectors, and
        /// scales the sum by DestinationCenterBonusWeight; sectors outside the central band score
        /// 0.
        /// </summary>
        public static int GetOpeningCentralControlDestinationBonus(
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            if (destinationSector == null || gridMap == null || parameters == null)
            {
                return 0;
            }

            if (!IsOpeningCentralControlSector(destinationSector, gridMap))
            {
                return 0;
            }

            int centerRingMax = GetOpeningCenterRingMax(gridMap);
            int ring = OpeningRadialDistance(destinationSector.AxialCoords);
            if (ring < OpeningCenterRingMin || ring > centerRingMax)
            {
                return 0;
            }

            // Inner ring is the final stop; middle ring is a stepping stone (no outsized reward).
            int ringValue = ring switch
            {
                3 => 3,
                2 => 4,
                _ => 2
            };

            // Integer halving gives passage bonuses of 2 for ring 2, 1 for ring 3 and 1 for other
            // rings. For example, a ring-2 passage sector with weight 5 scores (4 + 2) * 5 = 30.
            int passageBonus = IsOpeningCentralPassageSector(destinationSector, gridMap)
                ? Mathf.Max(0, ringValue / 2)
                : 0;

            return (ringValue + passageBonus) * parameters.DestinationCenterBonusWeight;
        }

        private static int OpeningRadialDistance(Vector2Int axialCoords)
        {
            int q = axialCoords.x;
            int r = axialCoords.y;
            // Hex distance from the origin in axial coordinates, max(|q|, |r|, |q + r|); (2, -3)
            // gives max(2, 3, 1) = 3.
            return Mathf.Max(Mathf.Abs(q), Mathf.Max(Mathf.Abs(r), Mathf.Abs(q + r)));
        }

        // --- Oscillation (no Mother progress) ---

        /// <summary>True when the ship moves back and forth with no progress on the mate against the Mother.</summary>
        public static bool IsOscillatingWithoutMotherProgress(
            ILogicSector shipSector,
            ILogicSector destination,
            MoveOscillationMemory oscillationMemory,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector enemyMother = null)
        {
            if (shipSector == null || destination == null || oscillationMemory == null || gridMap == null)
            {
                return false;
            }

            // Whether the move counts as back-and-forth is decided only by oscillationMemory, from
            // the origin and destination coordinates.
            if (!oscillationMemory.IsOscillating(shipSector.AxialCoords, destination.AxialCoords))
            {
                return false;
            }

            // An oscillating move is still allowed when it makes progress against the Mother, so
            // the rule flags only sterile repetition.
            if (IsMotherProgressMove(shipSector, destination, gridMap, enemyMother))
            {
                return false;
            }

            return true;
        }

        /// <summary>True when the move closes the net on the Mother (radial approach, fewer escapes, or checkmate after the move).</summary>
        public static bool IsMotherProgressMove(
            ILogicSector shipSector,
            ILogicSector destination,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector enemyMother = null)
        {
            if (shipSector == null || destination == null || gridMap == null)
            {
                return false;
            }

            // When no Mother is supplied, it is looked up for the mover's faction on the current
            // grid.
            enemyMother ??= MotherDefenseEvaluator.FindEnemyMotherSector(shipSector.ShipFaction, gridMap);
            if (enemyMother == null || enemyMother.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            // Any drop in hex distance to the Mother counts as progress, for example going from 4
            // to 3; the more costly tests below run only when the move does not get closer.
            int distanceBefore = GridCoordinates.HexDistance(shipSector.AxialCoords, enemyMother.AxialCoords);
            int distanceAfter = GridCoordinates.HexDistance(destination.AxialCoords, enemyMother.AxialCoords);
            if (distanceAfter < distanceBefore)
            {
                return true;
            }

            // A move that removes at least one Mother escape counts as progress, even at an equal
            // or greater distance.
            if (CountEnemyMotherEscapeCutAfterMove(shipSector, destination, enemyMother, gridMap) > 0)
            {
                return true;
            }

            // If the move can't be simulated, or the Mother is gone from its sector on the
            // simulated grid, the move is not counted as progress.
            if (!TryBuildGridAfterOwnMove(
                    shipSector,
                    destination,
                    gridMap,
                    out var gridAfter,
                    out var motherAfter,
                    out var ourPositionsAfter))
            {
                return false;
            }

            var motherFaction = enemyMother.ShipFaction;
            var motherPositionsAfter = SimulationGridBuilder.BuildFactionPositions(gridAfter, motherFaction);
            var statusAfter = MotherCheckRules.Evaluate(
                motherFaction,
                gridAfter,
                motherPositionsAfter,
                ourPositionsAfter);

            // Otherwise only a checkmate on the simulated grid counts; a plain check does not.
            return statusAfter.State == MotherCheckState.Checkmate;
        }
    }
}
