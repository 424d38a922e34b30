/*
 * Contains tactical rules for the ship agent: finding an attack or move that stops a known
 * opponent threat, and choosing safe drone advances toward promotion. To test a neutralizing
 * candidate, the code checks its position against the threat, ranks it, simulates the grid after
 * it, and then asks whether the opponent actor could still carry out the same threat on that grid.
 * The drone-advance helpers all use TryFindSafeDroneAdvanceMove. The others only change its
 * distance limit or its channel gate, or combine its result with enemy-Mother state to gate
 * selection bonuses. None of the methods write to the grid passed in; every hypothesis is
 * evaluated on grids built by SimulationGridBuilder.
 */
namespace TelreVia.Ship.Logic.Policy
{
    using System;
    using System.Collections.Generic;
    using TelreVia.Grid;
    using TelreVia.Logic;
    using TelreVia.Ship.Logic.Defense;
    using TelreVia.Ship.Logic.Lookahead;
    using TelreVia.Ship.Logic.Scoring;
    using UnityEngine;

    public static partial class AgentHardRules
    {
        /// <summary>
        /// Tries three stages in order and stops at the first candidate whose simulated result
        /// removes the threat. First, attacks on the threat actor's own sector, with no cap on how
        /// many are tried. Next, other attacks near the actor or target, ranked and capped at
        /// NeutralizeActionTopK. Last, moves, ranked and capped the same way. At most one out value
        /// is non-null, and both are null when it returns false.
        /// </summary>
        private static bool TryFindNeutralizingAction(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            MainOpponentThreat threat,
            out ILogicSector neutralizeAttack,
            out ILogicSector neutralizeMove)
        {
            neutralizeAttack = null;
            neutralizeMove = null;
            // A threat that is not valid, or a missing ship or grid, means nothing can be
            // simulated, so neither out value is set.
            if (!threat.IsValid || shipSector == null || gridMap == null)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            // Attacks are tried before moves, so an attack that neutralizes the threat always wins
            // over a move that would also work.
            if (HasAny(validAttacks))
            {
                // Hitting the actor directly is the most direct way to remove it, so these targets
                // are tested fully before any ranked candidates.
                for (int i = 0; i < validAttacks.Count; i++)
                {
                    ILogicSector target = validAttacks[i];
                    if (target == null || target.AxialCoords != threat.ActorCoords)
                    {
                        continue;
                    }

                    if (DoesActionNeutralizeThreat(shipSector, target, true, gridMap, parameters, formationAttackBonus, threat))
                    {
                        neutralizeAttack = target;
                        return true;
                    }
                }

                var rankedAttacks = new List<(ILogicSector Sector, int Rank)>();
                for (int i = 0; i < validAttacks.Count; i++)
                {
                    ILogicSector target = validAttacks[i];
                    // Actor-sector targets were already tested in the loop above and are skipped
                    // here so they are not simulated twice.
                    if (target == null || target.AxialCoords == threat.ActorCoords)
                    {
                        continue;
                    }

                    if (!IsGeometricallyRelevantNeutralizeAction(shipSector, target, true, threat))
                    {
                        continue;
                    }

                    rankedAttacks.Add((target, RankNeutralizeAttackCandidate(target, threat)));
                }

                // Lower rank means a more promising candidate (see RankNeutralizeAttackCandidate).
                // Only the first NeutralizeActionTopK entries after sorting are simulated, because
                // each probe builds a full hypothetical grid.
                rankedAttacks.Sort((a, b) => a.Rank.CompareTo(b.Rank));
                int attackProbeCount = Mathf.Min(NeutralizeActionTopK, rankedAttacks.Count);
                for (int i = 0; i < attackProbeCount; i++)
                {
                    ILogicSector target = rankedAttacks[i].Sector;
                    if (DoesActionNeutralizeThreat(shipSector, target, true, gridMap, parameters, formationAttackBonus, threat))
                    {
                        neutralizeAttack = target;
                        return true;
                    }
                }
            }

            if (HasAny(validMoves))
            {
                var rankedMoves = new List<(ILogicSector Sector, int Rank)>();
                for (int i = 0; i < validMoves.Count; i++)
                {
                    ILogicSector dest = validMoves[i];
                    // Only empty destinations count as moves; occupied sectors are handled as
                    // attacks.
                    if (dest == null || dest.ShipInSector != ShipType.None)
                    {
                        continue;
                    }

                    // Destinations this guard forbids are dropped before ranking, so they never
                    // use up one of the top-K probe slots.
                    if (IsForbiddenVoluntarySurvivalLimitedDestination(shipSector, dest, parameters))
                    {
                        continue;
                    }

                    if (!IsGeometricallyRelevantNeutralizeAction(shipSector, dest, false, threat))
                    {
                        continue;
                    }

                    rankedMoves.Add((dest, RankNeutralizeMoveCandidate(shipSector, dest, threat)));
                }

                rankedMoves.Sort((a, b) => a.Rank.CompareTo(b.Rank));
                int moveProbeCount = Mathf.Min(NeutralizeActionTopK, rankedMoves.Count);
                // The before-move exposure snapshot depends only on the current grid, so it is
                // built once and shared by every probed destination.
                AllyExposureAfterMoveGuard.BeforeCache beforeCache =
                    AllyExposureAfterMoveGuard.BeforeCache.Create(
                        shipSector.ShipFaction, null, gridMap, enemyPositions, parameters);
                for (int i = 0; i < moveProbeCount; i++)
                {
                    ILogicSector dest = rankedMoves[i].Sector;
                    // This guard runs only on the top-K candidates after ranking. A destination it
                    // rejects still uses up one of the K probe slots; the next-ranked move does
                    // not take its place.
                    if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                            shipSector, dest, gridMap, enemyPositions, parameters, beforeCache))
                    {
                        continue;
                    }

                    if (DoesActionNeutralizeThreat(shipSector, dest, false, gridMap, parameters, formationAttackBonus, threat))
                    {
                        neutralizeMove = dest;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A cheap filter on position alone, so most candidates are discarded before any
        /// simulation. Attacks are relevant when they hit the actor or land within one hex of the
        /// actor or target. Moves are relevant when they end within one hex of either, close in on
        /// the actor, or move away from the target. Moves have two special cases: the ship itself
        /// is the target, or the threat is MotherLethalCheck.
        /// </summary>
        private static bool IsGeometricallyRelevantNeutralizeAction(
            ILogicSector shipSector,
            ILogicSector actionSector,
            bool isAttack,
            MainOpponentThreat threat)
        {
            if (shipSector == null || actionSector == null || !threat.IsValid)
            {
                return false;
            }

            Vector2Int coords = actionSector.AxialCoords;

            if (isAttack)
            {
                // Attacking the actor's own sector is always relevant, whatever kind of threat it
                // is.
                if (coords == threat.ActorCoords)
                {
                    return true;
                }

                if (threat.Kind == MainOpponentThreatKind.MotherLethalCheck)
                {
                    return coords == threat.TargetCoords
                        || GridCoordinates.HexDistance(coords, threat.ActorCoords) <= 1
                        || GridCoordinates.HexDistance(coords, threat.TargetCoords) <= 1;
                }

                return GridCoordinates.HexDistance(coords, threat.ActorCoords) <= 1
                    || GridCoordinates.HexDistance(coords, threat.TargetCoords) <= 1;
            }

            // When this ship is the threatened target, any move off the target sector counts,
            // because leaving may by itself void the threat.
            if (shipSector.AxialCoords == threat.TargetCoords)
            {
                return coords != threat.TargetCoords;
            }

            // For a Mother lethal check, only actions at or next to the actor or target count.
            // Getting nearer from further away is not enough here.
            if (threat.Kind == MainOpponentThreatKind.MotherLethalCheck)
            {
                return coords == threat.ActorCoords
                    || coords == threat.TargetCoords
                    || GridCoordinates.HexDistance(coords, threat.ActorCoords) <= 1
                    || GridCoordinates.HexDistance(coords, threat.TargetCoords) <= 1;
            }

            if (GridCoordinates.HexDistance(coords, threat.ActorCoords) <= 1)
            {
                return true;
            }

            if (GridCoordinates.HexDistance(coords, threat.TargetCoords) <= 1)
            {
                return true;
            }

            // Example: the ship is 4 hexes from the actor, and the destination is 3 hexes from it.
            // 3 < 4, so the move counts as closing in.
            int actorDistBefore = GridCoordinates.HexDistance(shipSector.AxialCoords, threat.ActorCoords);
            if (GridCoordinates.HexDistance(coords, threat.ActorCoords) < actorDistBefore)
            {
                return true;
            }

            int targetDistBefore = GridCoordinates.HexDistance(shipSector.AxialCoords, threat.TargetCoords);
            // Otherwise the move counts only if it ends strictly farther from the target than the
            // ship's current sector; staying at the same distance is rejected.
            return GridCoordinates.HexDistance(coords, threat.TargetCoords) > targetDistBefore;
        }

        /// <summary>
        /// Ranks an attack target: 0 if it is within one hex of the actor, 1 if within one hex of
        /// the target, otherwise 2. This ranking only orders the list; it does not filter anything
        /// out.
        /// </summary>
        private static int RankNeutralizeAttackCandidate(ILogicSector target, MainOpponentThreat threat)
        {
            Vector2Int coords = target.AxialCoords;
            if (GridCoordinates.HexDistance(coords, threat.ActorCoords) <= 1)
            {
                return 0;
            }

            if (GridCoordinates.HexDistance(coords, threat.TargetCoords) <= 1)
            {
                return 1;
            }

            return 2;
        }

        /// <summary>
        /// Ranks a move from 0 (best) to 2. If the ship is the target, the rank is 0 when the move
        /// increases its distance from the actor and 1 otherwise. In all other cases, the rank is 0
        /// when the destination ends within one hex of the actor or target, 1 when it only gets
        /// closer to the actor, and 2 otherwise.
        /// </summary>
        private static int RankNeutralizeMoveCandidate(
            ILogicSector shipSector,
            ILogicSector destination,
            MainOpponentThreat threat)
        {
            Vector2Int coords = destination.AxialCoords;
            if (shipSector.AxialCoords == threat.TargetCoords)
            {
                int motherDistBefore = GridCoordinates.HexDistance(shipSector.AxialCoords, threat.ActorCoords);
                // Example: the ship is on the target sector 2 hexes from the actor. A destination
                // 3 hexes away ranks 0; one that stays 2 hexes away or closer ranks 1.
                return GridCoordinates.HexDistance(coords, threat.ActorCoords) > motherDistBefore ? 0 : 1;
            }

            if (GridCoordinates.HexDistance(coords, threat.ActorCoords) <= 1
                || GridCoordinates.HexDistance(coords, threat.TargetCoords) <= 1)
            {
                return 0;
            }

            int actorDistBefore = GridCoordinates.HexDistance(shipSector.AxialCoords, threat.ActorCoords);
            return GridCoordinates.HexDistance(coords, threat.ActorCoords) < actorDistBefore ? 1 : 2;
        }

        /// <summary>
        /// Repeats the position filter, so this method is also safe to call directly on targets
        /// that were not pre-filtered. It simulates the action and reports success only if a grid
        /// was built and the threat is absent on it. A failed simulation (null grid) counts as not
        /// neutralizing.
        /// </summary>
        private static bool DoesActionNeutralizeThreat(
            ILogicSector shipSector,
            ILogicSector actionSector,
            bool isAttack,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            MainOpponentThreat threat)
        {
            if (!IsGeometricallyRelevantNeutralizeAction(shipSector, actionSector, isAttack, threat))
            {
                return false;
            }

            Dictionary<Vector2Int, ILogicSector> gridAfterAction =
                BuildGridAfterCandidateAction(
                    shipSector,
                    actionSector,
                    isAttack,
                    gridMap,
                    parameters,
                    formationAttackBonus);

            return gridAfterAction != null && !IsSpecificThreatStillPresent(threat, gridAfterAction, shipSector.ShipFaction, parameters);
        }

        /// <summary>
        /// Returns the hypothetical grid after this ship's action. An attack uses the lookahead's
        /// best resolution and its remote-attack flag. A move places a hypothetical sector for the
        /// ship at the destination. Returns null when no valid attack resolution exists.
        /// </summary>
        private static Dictionary<Vector2Int, ILogicSector> BuildGridAfterCandidateAction(
            ILogicSector shipSector,
            ILogicSector actionSector,
            bool isAttack,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus)
        {
            if (isAttack)
            {
                (AttackResolution bestResolution, bool remoteAttack) = EnemyThreatLookahead.SelectBestAttackResolution(
                    shipSector,
                    actionSector,
                    gridMap,
                    parameters,
                    formationAttackBonus,
                    null);

                if (!bestResolution.IsValid)
                {
                    return null;
                }

                return SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                    shipSector,
                    actionSector,
                    gridMap,
                    bestResolution,
                    remoteAttack);
            }

            HeadlessLogicSector defender = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, actionSector);
            return SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                shipSector,
                actionSector,
                gridMap,
                defender);
        }

        /// <summary>
        /// Re-checks one specific threat on the grid after our action. Returns false, meaning the
        /// threat is gone, if the actor's sector is now missing, empty, or owned by our faction.
        /// Otherwise it tests whether the actor can still do the particular harm the threat
        /// describes.
        /// </summary>
        private static bool IsSpecificThreatStillPresent(
            MainOpponentThreat threat,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfterOurAction,
            Faction ownFaction,
            ShipLogicAgentParameters parameters)
        {
            if (!gridAfterOurAction.TryGetValue(threat.ActorCoords, out ILogicSector actor) || actor == null)
            {
                return false;
            }

            if (actor.ShipInSector == ShipType.None || actor.ShipFaction == ownFaction)
            {
                return false;
            }

            switch (threat.Kind)
            {
                case MainOpponentThreatKind.MotherKill:
                {
                    // If our Mother cannot be found on the simulated grid, the threat is treated
                    // as still present. The action did not save it, so it must not count as a
                    // neutralization.
                    ILogicSector ownMother = MotherDefenseEvaluator.FindOwnMotherSector(ownFaction, gridAfterOurAction);
                    if (ownMother == null)
                    {
                        return true;
                    }

                    return CanActorDeliverLethalAttack(actor, ownMother, gridAfterOurAction, parameters);
                }

                case MainOpponentThreatKind.HighValueCapture:
                {
                    // The capture threat ends once the threatened sector no longer holds one of
                    // our ships, for example because that ship moved away.
                    if (!gridAfterOurAction.TryGetValue(threat.TargetCoords, out ILogicSector target)
                        || target == null
                        || target.ShipInSector == ShipType.None
                        || target.ShipFaction != ownFaction)
                    {
                        return false;
                    }

                    return CanActorDeliverLethalAttack(actor, target, gridAfterOurAction, parameters);
                }

                // This case also treats a missing own Mother as the threat still being present,
                // for the same reason as MotherKill.
                case MainOpponentThreatKind.MotherLethalCheck:
                {
                    ILogicSector ownMother = MotherDefenseEvaluator.FindOwnMotherSector(ownFaction, gridAfterOurAction);
                    if (ownMother == null)
                    {
                        return true;
                    }

                    return CanActorCreateMotherLethalCheck(actor, ownMother, ownFaction, gridAfterOurAction, parameters);
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true only if the target's sector is in the actor's attack list and the actor's
        /// best attack resolution, computed with no formation bonus, is lethal for the defender at
        /// that sector.
        /// </summary>
        private static bool CanActorDeliverLethalAttack(
            ILogicSector actor,
            ILogicSector target,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            if (actor == null || target == null || gridMap == null)
            {
                return false;
            }

            (_, List<ILogicSector> validAttacks) = MovementRules.GetReachableAndAttackableSectors(actor, gridMap);
            if (validAttacks == null || validAttacks.Count == 0)
            {
                return false;
            }

            bool targetInRange = false;
            // Matching is by coordinates, not by object, because the sectors come from a different
            // grid than the one the target was taken from.
            for (int i = 0; i < validAttacks.Count; i++)
            {
                if (validAttacks[i] != null && validAttacks[i].AxialCoords == target.AxialCoords)
                {
                    targetInRange = true;
                    break;
                }
            }

            if (!targetInRange)
            {
                return false;
            }

            (AttackResolution bestResolution, _) = EnemyThreatLookahead.SelectBestAttackResolution(
                actor,
                target,
                gridMap,
                parameters,
                formationAttackBonus: 0);

            return bestResolution.IsValid
                && SimulationGridBuilder.IsLethalAttackOutcomeForDefender(
                    bestResolution,
                    target.AxialCoords);
        }

        /// <summary>
        /// Asks whether the actor, with one attack or move on this grid, could reach a position
        /// where MotherCheckRules reports a lethal threat to our Mother. Candidate actions are
        /// first narrowed by IsMotherLethalCheckActionCandidate, then each one is simulated.
        /// Attacks are tried first, then moves.
        /// </summary>
        private static bool CanActorCreateMotherLethalCheck(
            ILogicSector actor,
            ILogicSector ownMother,
            Faction ownFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            if (actor == null || ownMother == null || gridMap == null)
            {
                return false;
            }

            Vector2Int motherCoords = ownMother.AxialCoords;
            (List<ILogicSector> validMoves, List<ILogicSector> validAttacks) =
                MovementRules.GetReachableAndAttackableSectors(actor, gridMap);

            if (validAttacks != null)
            {
                for (int i = 0; i < validAttacks.Count; i++)
                {
                    ILogicSector target = validAttacks[i];
                    // Only occupied sectors are treated as attacks here, because empty ones are
                    // handled in the move loop below.
                    if (target == null || target.ShipInSector == ShipType.None)
                    {
                        continue;
                    }

                    if (!IsMotherLethalCheckActionCandidate(actor, target, true, motherCoords))
                    {
                        continue;
                    }

                    (AttackResolution bestResolution, bool remoteAttack) =
                        EnemyThreatLookahead.SelectBestAttackResolution(
                            actor,
                            target,
                            gridMap,
                            parameters,
                            formationAttackBonus: 0);

                    if (!bestResolution.IsValid)
                    {
                        continue;
                    }

                    Dictionary<Vector2Int, ILogicSector> gridAfter =
                        SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                            actor,
                            target,
                            gridMap,
                            bestResolution,
                            remoteAttack);
                    if (gridAfter == null)
                    {
                        continue;
                    }

                    ILogicSector motherAfter = MotherDefenseEvaluator.FindOwnMotherSector(ownFaction, gridAfter);
                    // An attack whose simulated result removes our Mother counts as a lethal check
                    // at once.
                    if (motherAfter == null)
                    {
                        return true;
                    }

                    Dictionary<Vector2Int, ILogicSector> enemyAfter =
                        SimulationGridBuilder.BuildFactionPositions(gridAfter, actor.ShipFaction);
                    if (MotherCheckRules.HasLethalThreatToMother(motherAfter, enemyAfter, gridAfter))
                    {
                        return true;
                    }
                }
            }

            if (validMoves != null)
            {
                for (int i = 0; i < validMoves.Count; i++)
                {
                    ILogicSector dest = validMoves[i];
                    if (dest == null || dest.ShipInSector != ShipType.None)
                    {
                        continue;
                    }

                    if (!IsMotherLethalCheckActionCandidate(actor, dest, false, motherCoords))
                    {
                        continue;
                    }

                    HeadlessLogicSector defender =
                        SimulationGridBuilder.CreateHypotheticalDefender(actor, dest);
                    Dictionary<Vector2Int, ILogicSector> gridAfter =
                        SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                            actor,
                            dest,
                            gridMap,
                            defender);

                    ILogicSector motherAfter = MotherDefenseEvaluator.FindOwnMotherSector(ownFaction, gridAfter);
                    // Unlike the attack loop, a move after which our Mother cannot be found is
                    // skipped rather than counted as a check.
                    if (motherAfter == null)
                    {
                        continue;
                    }

                    Dictionary<Vector2Int, ILogicSector> enemyAfter =
                        SimulationGridBuilder.BuildFactionPositions(gridAfter, actor.ShipFaction);
                    if (MotherCheckRules.HasLethalThreatToMother(motherAfter, enemyAfter, gridAfter))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Narrows the actor's actions to those that could plausibly threaten the Mother. These are
        /// actions on or next to the Mother's sector and actions on the actor's own sector. Moves
        /// that strictly reduce the actor's distance to the Mother also count. Attacks farther away
        /// are rejected.
        /// </summary>
        private static bool IsMotherLethalCheckActionCandidate(
            ILogicSector actor,
            ILogicSector actionSector,
            bool isAttack,
            Vector2Int motherCoords)
        {
            if (actor == null || actionSector == null)
            {
                return false;
            }

            Vector2Int coords = actionSector.AxialCoords;
            if (coords == motherCoords)
            {
                return true;
            }

            if (GridCoordinates.HexDistance(coords, motherCoords) <= 1)
            {
                return true;
            }

            if (coords == actor.AxialCoords)
            {
                return true;
            }

            if (!isAttack)
            {
                int distBefore = GridCoordinates.HexDistance(actor.AxialCoords, motherCoords);
                // Example: the actor is 4 hexes from the Mother, and the destination is 3 hexes
                // away. 3 < 4, so the move is kept; a destination also 4 hexes away is dropped.
                return GridCoordinates.HexDistance(coords, motherCoords) < distBefore;
            }

            return false;
        }

        /// <summary>
        /// Returns the promotion-distance limit for treating a drone as near promotion. When an
        /// enemy Mother is on the grid, the limit is at least 6. Example: a parameter of 3 gives 6,
        /// and a parameter of 8 stays 8.
        /// </summary>
        public static int GetDroneNearPromotionMaxDistance(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction,
            ShipLogicAgentParameters parameters)
        {
            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            int baseMax = parameters.DroneNearPromotionPriorityMaxDistance;
            if (gridMap != null && ownFaction != Faction.None && HasEnemyMother(gridMap, ownFaction))
            {
                return Mathf.Max(baseMax, 6);
            }

            return baseMax;
        }

        /// <summary>
        /// First searches for a safe advance with no distance limit and with the normal channel
        /// gate. Only if that finds nothing does it try again when an enemy Mother exists and no
        /// hunter is pressuring it. The retry drops the channel gate and limits the drone's
        /// distance to GeometricWithoutChannelMaxDistance.
        /// </summary>
        public static bool HasSafeDroneAdvance(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            bool? hunterHasMotherPressure = null)
        {
            if (shipSector == null)
            {
                return false;
            }

            if (TryFindSafeDroneAdvanceMove(
                shipSector,
                validMoves,
                gridMap,
                enemyPositions,
                parameters,
                maxSourceDistance: null,
                out _))
            {
                return true;
            }

            if (!HasEnemyMother(gridMap, shipSector.ShipFaction))
            {
                return false;
            }

            // Callers can pass the pressure value they already computed, which avoids scanning the
            // whole grid again; null means it is computed here.
            bool pressure = hunterHasMotherPressure
                ?? FactionHunterHasConcreteMotherPressure(gridMap, shipSector.ShipFaction);
            // When a hunter is already pressuring the enemy Mother, the relaxed retry is skipped
            // and the result is false.
            if (pressure)
            {
                return false;
            }

            return TryFindSafeDroneAdvanceMove(
                shipSector,
                validMoves,
                gridMap,
                enemyPositions,
                parameters,
                maxSourceDistance: GeometricWithoutChannelMaxDistance,
                out _,
                allowGeometricWithoutChannelGate: true);
        }

        /// <summary>
        /// Returns true if one of our lone-Mother-conversion hunter ship types can attack right now
        /// either the enemy Mother or an enemy ship that is not a drone and stands within one hex
        /// of that Mother. Enemy drones next to the Mother do not count as pressure.
        /// </summary>
        public static bool FactionHunterHasConcreteMotherPressure(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction)
        {
            if (gridMap == null || ownFaction == Faction.None)
            {
                return false;
            }

            ILogicSector enemyMother = FindEnemyMother(gridMap, ownFaction);
            if (enemyMother == null || enemyMother.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            Faction enemyFaction = enemyMother.ShipFaction;
            // Scans every sector in the grid and computes the attack list for each matching
            // hunter, so the cost grows with the number of such ships.
            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null || sector.ShipFaction != ownFaction)
                {
                    continue;
                }

                if (!IsLoneMotherConversionHunter(sector.ShipInSector))
                {
                    continue;
                }

                (_, List<ILogicSector> attacks) = MovementRules.GetReachableAndAttackableSectors(sector, gridMap);
                if (attacks == null)
                {
                    continue;
                }

                for (int i = 0; i < attacks.Count; i++)
                {
                    ILogicSector target = attacks[i];
                    if (target == null || target.ShipFaction != enemyFaction)
                    {
                        continue;
                    }

                    if (target.ShipInSector == ShipType.Mother)
                    {
                        return true;
                    }

                    if (target.ShipInSector != ShipType.None
                        && target.ShipInSector != ShipType.Drone
                        && GridCoordinates.HexDistance(target.AxialCoords, enemyMother.AxialCoords) <= 1)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a selection bonus for drone promotion moves; it applies only while the enemy
        /// Mother is alive. The checks run in a fixed order. Being near promotion or having a safe
        /// advance gives the full bonus. Hunter pressure then gives 0. A known promotion distance
        /// within nearMax gives the partial-channel bonus. Example: with pressure false,
        /// promoDistance 3 and nearMax 4 gives the partial bonus.
        /// </summary>
        public static int GetAssemblingDronePromotionSelectionBoost(
            bool isDroneNearPromotion,
            bool hasSafeDroneAdvance,
            int promoDistance,
            int nearMax,
            bool enemyMotherAlive,
            ShipLogicAgentParameters parameters,
            bool hunterHasMotherPressure = false)
        {
            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            if (!enemyMotherAlive)
            {
                return 0;
            }

            // vs Mother: el bonus debe seguir al avance real (camino libre), no a un solo peón en dist<=1.
            if (isDroneNearPromotion || hasSafeDroneAdvance)
            {
                return parameters.DroneNearPromotionMovePriorityBonus;
            }

            if (hunterHasMotherPressure)
            {
                return 0;
            }

            // int.MaxValue is the sentinel for no known promotion path, so it is excluded before
            // the range check.
            if (promoDistance != int.MaxValue
                && promoDistance >= 0
                && promoDistance <= nearMax)
            {
                return parameters.DroneNearPromotionPartialChannelSelectionBonus;
            }

            return 0;
        }

        /// <summary>
        /// Decides whether a drone may use geometric progress toward promotion. The drone first
        /// needs a promotion channel free of enemies, or a partially open channel while an enemy
        /// Mother exists. After that, it is allowed when there are no enemy ships, when an ally is
        /// adjacent, or when an enemy Mother exists. Against a fleet with no Mother, an unsupported
        /// drone is refused.
        /// </summary>
        public static bool MayApproachDronePromotionPush(
            ILogicSector droneSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (droneSector == null || droneSector.ShipInSector != ShipType.Drone || gridMap == null)
            {
                return false;
            }

            Faction faction = droneSector.ShipFaction;
            if (faction == Faction.None)
            {
                return false;
            }

            bool hasEnemyMother = HasEnemyMother(gridMap, faction);
            bool enemyFreeChannel = DroneTeamScoring.HasEnemyFreePromotionChannel(droneSector, gridMap);
            // Vs Mother, DroneNear puede basarse en canal parcial (1-2 enemigos) para no perder consentimiento
            // embudo/apoyo al acercarse — no al revés: parcial NO apto vs flota sigue siendo estricto.
            if (!enemyFreeChannel
                && !(hasEnemyMother && DroneTeamScoring.HasPartiallyOpenPromotionChannel(droneSector, gridMap)))
            {
                return false;
            }

            int enemies = DroneTeamScoring.CountEnemyShips(gridMap, faction);
            if (enemies <= 0)
            {
                return true;
            }

            if (DroneTeamScoring.HasAdjacentAllySupport(droneSector, gridMap))
            {
                return true;
            }

            return hasEnemyMother;
        }

        /// <summary>
        /// Calls the safe-advance search with a distance limit that is never below the
        /// near-promotion parameter. An override can only widen the limit. Example: override 2 with
        /// parameter 4 gives 4, and override 7 gives 7. The gate that skips the channel check is
        /// turned off explicitly.
        /// </summary>
        private static bool TryFindDronePromotionApproachMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int? maxPromotionDistanceOverride,
            out ILogicSector approachMove)
        {
            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            int nearMax;
            if (maxPromotionDistanceOverride.HasValue)
            {
                nearMax = maxPromotionDistanceOverride.Value;
            }
            else
            {
                nearMax = parameters.DroneNearPromotionPriorityMaxDistance;
            }
            if (nearMax < parameters.DroneNearPromotionPriorityMaxDistance)
            {
                nearMax = parameters.DroneNearPromotionPriorityMaxDistance;
            }

            return TryFindSafeDroneAdvanceMove(
                shipSector,
                validMoves,
                gridMap,
                enemyPositions,
                parameters,
                nearMax,
                out approachMove,
                allowGeometricWithoutChannelGate: false);
        }

        /// <summary>
        /// Looks for a drone move toward promotion that passes the suicide and ally-exposure
        /// guards. A move that promotes immediately always wins, and the first such move in list
        /// order is kept. Otherwise, when geometric progress is allowed, it picks the move that
        /// most reduces promotion distance, breaking ties by the move-destination score. Returns
        /// false with a null out value when no move qualifies.
        /// </summary>
        public static bool TryFindSafeDroneAdvanceMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int? maxSourceDistance,
            out ILogicSector approachMove,
            bool allowGeometricWithoutChannelGate = false)
        {
            approachMove = null;
            if (shipSector == null || shipSector.ShipInSector != ShipType.Drone || validMoves == null || gridMap == null)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            Faction ownFaction = shipSector.ShipFaction;
            if (ownFaction == Faction.None)
            {
                return false;
            }

            int distBefore = PromotionRules.GetPromotionDistance(shipSector.AxialCoords, ownFaction, gridMap);
            // A drone with no reachable promotion (int.MaxValue) has nothing to advance toward.
            if (distBefore == int.MaxValue)
            {
                return false;
            }

            if (maxSourceDistance.HasValue && distBefore > maxSourceDistance.Value)
            {
                return false;
            }

            // Geometric progress needs either a channel that MayApproachDronePromotionPush
            // accepts, or the caller's opt-in while an enemy Mother exists. Without either, only
            // moves that promote immediately can be chosen.
            bool allowGeometricProgress = MayApproachDronePromotionPush(shipSector, gridMap)
                || (allowGeometricWithoutChannelGate && HasEnemyMother(gridMap, ownFaction));

            ILogicSector bestPromotionMove = null;
            ILogicSector bestGeometricProgress = null;
            int bestGeometricDist = int.MaxValue;
            int bestGeometricScore = int.MinValue;

            // The exposure snapshot is built once for the current position and reused for every
            // destination in the loop.
            AllyExposureAfterMoveGuard.BeforeCache beforeCache =
                AllyExposureAfterMoveGuard.BeforeCache.Create(
                    shipSector.ShipFaction, null, gridMap, enemyPositions, parameters);

            for (int i = 0; i < validMoves.Count; i++)
            {
                ILogicSector dest = validMoves[i];
                if (dest == null || dest.ShipInSector != ShipType.None)
                {
                    continue;
                }

                bool wouldPromote = PromotionRules.WouldPromoteDrone(
                    dest,
                    ShipType.Drone,
                    ownFaction,
                    gridMap);

                // A drone that is not already under a survival turn limit never moves voluntarily
                // into a sector with one, unless that move promotes it.
                if (dest.SurvivalTurnLimit && !shipSector.SurvivalTurnLimit && !wouldPromote)
                {
                    continue;
                }

                // The suicide check applies only to promoting destinations. Non-promoting ones are
                // screened by the ally-exposure guard and the move score.
                if (wouldPromote
                    && SuicideMoveGuard.IsSuicidalDronePromotionDestination(
                        shipSector,
                        dest,
                        gridMap,
                        enemyPositions,
                        parameters))
                {
                    continue;
                }

                if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                        shipSector,
                        dest,
                        gridMap,
                        enemyPositions,
                        parameters,
                        beforeCache))
                {
                    continue;
                }

                if (wouldPromote)
                {
                    if (bestPromotionMove == null)
                    {
                        bestPromotionMove = dest;
                    }

                    continue;
                }

                if (!allowGeometricProgress)
                {
                    continue;
                }

                int distAfter = PromotionRules.GetPromotionDistance(dest.AxialCoords, ownFaction, gridMap);
                // Progress has to be strict. Example: with distBefore 4, a destination at 4 or
                // that cannot be reached is skipped, and one at 3 is kept.
                if (distAfter == int.MaxValue || distAfter >= distBefore)
                {
                    continue;
                }

                int moveScore = MoveDestinationScoring.EvaluateMoveDestination(
                    shipSector,
                    dest,
                    parameters,
                    gridMap,
                    enemyPositions);

                // int.MinValue from the scorer is replaced by the distance gained. This keeps a
                // plain improvement comparable in tie-breaks, for example 4 − 2 = 2.
                if (moveScore == int.MinValue)
                {
                    moveScore = distBefore - distAfter;
                }

                // Distance takes priority over score. Example: destinations at 3 with scores 10
                // and 15, and one at 2 with score 5. The distance-2 move is chosen; between the
                // two at 3, the score of 15 would win.
                if (distAfter < bestGeometricDist
                    || (distAfter == bestGeometricDist && moveScore > bestGeometricScore))
                {
                    bestGeometricDist = distAfter;
                    bestGeometricScore = moveScore;
                    bestGeometricProgress = dest;
                }
            }

            approachMove = bestPromotionMove ?? bestGeometricProgress;
            return approachMove != null;
        }

        /// <summary>
        /// Succeeds only when the drone is at promotion distance 0 or 1 and the safe-advance
        /// search, limited to that distance, returns a move that actually promotes. Geometric
        /// progress moves from the search are rejected by the final promotion check.
        /// </summary>
        private static bool TryFindImmediateSafeDronePromotionMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            out ILogicSector promotionMove)
        {
            promotionMove = null;
            if (shipSector == null || shipSector.ShipInSector != ShipType.Drone || validMoves == null || gridMap == null)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            Faction ownFaction = shipSector.ShipFaction;
            if (ownFaction == Faction.None)
            {
                return false;
            }

            int distBefore = PromotionRules.GetPromotionDistance(shipSector.AxialCoords, ownFaction, gridMap);
            if (distBefore == int.MaxValue || distBefore > 1)
            {
                return false;
            }

            if (!TryFindSafeDroneAdvanceMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    maxSourceDistance: distBefore,
                    out ILogicSector approach)
                || approach == null)
            {
                return false;
            }

            if (!PromotionRules.WouldPromoteDrone(approach, ShipType.Drone, ownFaction, gridMap))
            {
                return false;
            }

            promotionMove = approach;
            return true;
        }
        public static bool HasEnemyMother(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction)
        {
            return FindEnemyMother(gridMap, ownFaction) != null;
        }

        /// <summary>
        /// Returns the first Mother of the opposing faction found in the dictionary's enumeration
        /// order, or null if there is none or the inputs are missing. The opposing faction comes
        /// from SimulationGridBuilder.OppositeFaction, not from scanning the grid.
        /// </summary>
        public static ILogicSector FindEnemyMother(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction)
        {
            if (gridMap == null || ownFaction == Faction.None)
            {
                return null;
            }

            Faction enemyFaction = SimulationGridBuilder.OppositeFaction(ownFaction);
            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null || sector.ShipFaction != enemyFaction)
                {
                    continue;
                }

                if (sector.ShipInSector == ShipType.Mother)
                {
                    return sector;
                }
            }

            return null;
        }
    }
}
