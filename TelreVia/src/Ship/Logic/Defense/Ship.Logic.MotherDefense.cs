/*
 * Scores candidate ship moves and answers yes/no questions about defending this side's mother and
 * attacking the enemy mother. Every member is a static helper over a grid map keyed by axial
 * coordinates, usually paired with a separate map of enemy positions. Most checks follow one
 * pattern: find the relevant mother by scanning the grid, build a hypothetical grid with the
 * moving ship on its destination, ask the movement rules what it could attack from there, then ask
 * attack scoring whether that attack kills or is worthwhile. Score methods return integer bonuses
 * or penalties taken from the agent parameters. Pick methods tell callers whether a defensive move
 * exists and which reachable sector to take.
 */
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Scoring;
using UnityEngine;

namespace TelreVia.Ship.Logic.Defense
{
    /// <summary>
    /// Mother-defense scoring when the shared lookahead flags the mother as threatened.
    /// </summary>
    internal static class MotherDefenseEvaluator
    {
        /// <summary>
        /// Bomber danger tiers: <see cref="AlreadyInRange"/> commits to killing the bomber this turn;
        /// <see cref="ReachableNotYetInRange"/> only earns a modest pre-arrival approach nudge.
        /// </summary>
        internal enum BomberThreatLevel
        {
            /// <summary>
            /// No attack on the mother was found, either from the bomber's current sector or after
            /// any single reachable move.
            /// </summary>
            None,
            /// <summary>
            /// The mother is not in the bomber's current attack list, but it enters that list after
            /// at least one of the bomber's reachable moves, simulated on a rebuilt grid.
            /// </summary>
            ReachableNotYetInRange,
            /// <summary>
            /// The mother's coordinates already appear in the bomber's attackable list from its
            /// current sector, with no move needed.
            /// </summary>
            AlreadyInRange
        }
        /// <summary>
        /// Prefers moves that keep ships close to their friendly mother.
        /// </summary>
        internal static int EvaluateMotherEscortScore(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            // The escort score is measured against the first mother of the ship's own faction
            // found on the grid.
            ILogicSector ownMother = FindOwnMotherSector(shipSector.ShipFaction, gridMap);
            if (ownMother == null)
            {
                // Without an own mother on the grid, every move scores zero and no threat
                // lookahead runs.
                return 0;
            }

            // Both values are hex distances to the own mother. Comparing them tells whether the
            // move approaches the mother, keeps the same distance or leaves it.
            int destinationDistance = GridCoordinates.HexDistance(destinationSector.AxialCoords, ownMother.AxialCoords);
            int currentDistance = GridCoordinates.HexDistance(shipSector.AxialCoords, ownMother.AxialCoords);

            // Two separate alarms. The lookahead reports that an enemy could attack the mother
            // next turn, or an enemy merely stands within the intercept radius. Both stay false
            // when there is no enemy map, so the simulation below is never reached with null enemy
            // positions.
            bool motherThreatened = enemyPositions != null
                && EnemyThreatLookahead.IsAttackableByEnemyNextTurnOnGrid(ownMother, gridMap, enemyPositions);
            bool enemyNearMother = enemyPositions != null
                && HasEnemyWithinMotherInterceptRange(ownMother.AxialCoords, enemyPositions, parameters);

            // Top tier: if the move puts the ship where it can certainly kill an enemy that
            // threatens the mother, the full intercept bonus is returned and no other rule is
            // applied.
            if ((motherThreatened || enemyNearMother)
                && WouldInterceptMotherThreatWithWinningAttack(
                    shipSector,
                    destinationSector,
                    ownMother,
                    gridMap,
                    enemyPositions))
            {
                return parameters.MotherEscortInterceptKillBonus;
            }

            // Second tier uses only the proximity alarm. If the destination is strictly closer to
            // the nearest enemy within intercept range, half the intercept bonus is returned. A
            // bonus of 40 gives 20, and 41 also gives 20 through integer division.
            if (enemyNearMother
                && TryGetClosestEnemyNearMother(
                    ownMother.AxialCoords,
                    enemyPositions,
                    parameters.MotherInterceptMaxDistance,
                    out ILogicSector interceptTarget,
                    out _)
                && WouldMoveTowardInterceptTarget(shipSector, destinationSector, interceptTarget))
            {
                return parameters.MotherEscortInterceptKillBonus / 2;
            }

            // Threat rule for ships already within the intercept radius. Ending adjacent, or
            // strictly closer, earns the stay bonus; moving farther returns the negated abandon
            // penalty; a sideways move at equal distance above 1 scores zero. Example: a ship 2
            // hexes away moving to 1 gets the stay bonus, and moving to 3 gets the penalty.
            bool shipNearMother = currentDistance <= parameters.MotherInterceptMaxDistance;
            if ((motherThreatened || enemyNearMother) && shipNearMother)
            {
                if (destinationDistance <= 1 || destinationDistance < currentDistance)
                {
                    return parameters.MotherEscortUnderAttackStayBonus;
                }

                if (destinationDistance > currentDistance)
                {
                    return -parameters.MotherEscortUnderAttackAbandonPenalty;
                }

                return 0;
            }

            // Counts allied ships next to the mother. The two quiet-time rules below depend on
            // this count.
            int adjacentAllies =
                AttackRules.CountAdjacentAlliedShips(ownMother, gridMap);

            // Even without a flagged threat, leaving the mother's side is penalized when the ship
            // is adjacent and only one allied ship is adjacent to the mother. The penalty applies
            // to any destination two or more hexes away.
            if (currentDistance == 1 && adjacentAllies == 1 && destinationDistance > 1)
            {
                return -parameters.MotherEscortUnderAttackAbandonPenalty;
            }

            // An unescorted mother pulls nearby ships in. With no adjacent allies, a ship within
            // intercept range that ends adjacent, or strictly closer, gets the stay bonus.
            if (adjacentAllies == 0
                && currentDistance <= parameters.MotherInterceptMaxDistance
                && (destinationDistance <= 1 || destinationDistance < currentDistance))
            {
                return parameters.MotherEscortUnderAttackStayBonus;
            }

            // Fallback proximity reward. When an enemy is near, the weight doubles and the keep
            // radius narrows from the escort distance to the intercept distance.
            int proximityWeight = enemyNearMother
                ? parameters.MotherEscortProximityWeight * 2
                : parameters.MotherEscortProximityWeight;
            int maxKeepDistance = enemyNearMother
                ? parameters.MotherInterceptMaxDistance
                : parameters.MotherEscortMaxDistance;
            // Each hex inside the keep radius is worth one unit of weight, and Mathf.Max keeps
            // distant destinations at zero instead of negative. Example: keep distance 5, weight
            // 3, destination 2 hexes away gives (5-2)*3 = 9. A destination 6 hexes away gives 0.
            int proximityReward = Mathf.Max(0, maxKeepDistance - destinationDistance);
            return proximityReward * proximityWeight;
        }

        /// <summary>
        /// Returns true as soon as any enemy key lies within range of center, inclusive. An empty
        /// map gives false. Only the keys are read, so null sector values do not matter here.
        /// </summary>
        internal static bool EnemyWithinRange(
            Vector2Int center,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            int range)
        {
            foreach (Vector2Int enemyCoords in enemyPositions.Keys)
            {
                if (GridCoordinates.HexDistance(center, enemyCoords) <= range)
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool HasEnemyWithinMotherInterceptRange(
            Vector2Int motherCoords,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            // A null parameters object or a null enemy map counts as no nearby enemy instead of
            // throwing.
            return parameters != null
                && enemyPositions != null
                && EnemyWithinRange(motherCoords, enemyPositions, parameters.MotherInterceptMaxDistance);
        }

        internal static bool TryGetClosestEnemyNearMother(
            Vector2Int motherCoords,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            int maxRange,
            out ILogicSector closestEnemy,
            out int closestDistance)
        {
            // Defaults reported when nothing qualifies: a null enemy and int.MaxValue as the
            // distance.
            closestEnemy = null;
            closestDistance = int.MaxValue;
            if (enemyPositions == null)
            {
                return false;
            }

            foreach (KeyValuePair<Vector2Int, ILogicSector> pair in enemyPositions)
            {
                int dist = GridCoordinates.HexDistance(motherCoords, pair.Key);
                // Linear scan for the enemy nearest the mother within maxRange, inclusive. Because
                // the comparison is strict, the first enemy enumerated wins a tie.
                if (dist <= maxRange && dist < closestDistance)
                {
                    closestDistance = dist;
                    closestEnemy = pair.Value;
                }
            }

            // Success is decided by whether an enemy sector was stored, not by the distance.
            return closestEnemy != null;
        }

        internal static bool WouldMoveTowardInterceptTarget(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            ILogicSector interceptTarget)
        {
            // Any null argument counts as not approaching.
            if (shipSector == null || destinationSector == null || interceptTarget == null)
            {
                return false;
            }

            int currentDistanceToTarget = GridCoordinates.HexDistance(
                shipSector.AxialCoords,
                interceptTarget.AxialCoords);
            int destinationDistanceToTarget = GridCoordinates.HexDistance(
                destinationSector.AxialCoords,
                interceptTarget.AxialCoords);
            // Only a strictly shorter hex distance counts. A move that keeps the same distance to
            // the target returns false.
            return destinationDistanceToTarget < currentDistanceToTarget;
        }

        /// <summary>
        /// Unlike the range-based search, this keeps only enemies whose own attack list already
        /// includes the mother, with no distance cap. It then picks the one nearest the mother, and
        /// the first enumerated wins a tie.
        /// </summary>
        internal static bool TryGetClosestEnemyThreateningMother(
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            out ILogicSector closestEnemy,
            out int closestDistance)
        {
            closestEnemy = null;
            closestDistance = int.MaxValue;
            if (motherSector == null || enemyPositions == null || gridMap == null)
            {
                return false;
            }

            foreach (KeyValuePair<Vector2Int, ILogicSector> pair in enemyPositions)
            {
                ILogicSector enemySector = pair.Value;
                // Null entries and empty sectors in the enemy map are skipped.
                if (enemySector == null || enemySector.ShipInSector == ShipType.None)
                {
                    continue;
                }

                if (!IsSectorThreateningTarget(enemySector, motherSector, gridMap))
                {
                    continue;
                }

                // Distance is taken from the map key rather than from the sector's own
                // coordinates.
                int dist = GridCoordinates.HexDistance(motherSector.AxialCoords, pair.Key);
                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    closestEnemy = enemySector;
                }
            }

            return closestEnemy != null;
        }

        /// <summary>
        /// Simulates this ship standing on the destination and asks whether it can attack, from
        /// there, an enemy that threatens the mother and would certainly die. An enemy threatens
        /// the mother if the mother is in its attack list or it can destroy the mother directly.
        /// Both tests run on the post-move grid.
        /// </summary>
        internal static bool WouldInterceptMotherThreatWithWinningAttack(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
        {
            // The hypothetical ship and the post-move grid are built together. All later range,
            // threat and kill checks use that grid, so they see the ship at its new position.
            HeadlessLogicSector hypotheticalSelf = SimulationGridBuilder.CreateHypotheticalDefender(
                shipSector,
                destinationSector);
            Dictionary<Vector2Int, ILogicSector> gridAfterMove =
                SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                    shipSector,
                    destinationSector,
                    gridMap,
                    hypotheticalSelf);

            (_, List<ILogicSector> attackableFromNew) = MovementRules.GetReachableAndAttackableSectors(
                hypotheticalSelf,
                gridAfterMove);

            // Uses the mother object found in the post-move grid when it is still a mother there.
            // Otherwise the passed-in sector is used.
            ILogicSector motherOnGrid = motherSector;
            if (gridAfterMove.TryGetValue(motherSector.AxialCoords, out ILogicSector motherOnGridCandidate)
                && motherOnGridCandidate != null
                && motherOnGridCandidate.ShipInSector == ShipType.Mother)
            {
                motherOnGrid = motherOnGridCandidate;
            }

            for (int i = 0; i < attackableFromNew.Count; i++)
            {
                ILogicSector candidate = attackableFromNew[i];
                // Only attackable sectors whose coordinates are keys of the enemy map count as
                // enemies. Other attackable sectors are ignored.
                if (candidate == null || !enemyPositions.ContainsKey(candidate.AxialCoords))
                {
                    continue;
                }

                bool isThreat = IsSectorThreateningTarget(candidate, motherOnGrid, gridAfterMove)
                    || AttackRules.CanDestroyMotherDirectly(candidate, motherOnGrid, gridAfterMove);
                if (!isThreat)
                {
                    continue;
                }

                // Returns on the first threatening enemy that would surely die. Later candidates
                // are not examined.
                if (AttackScoring.IsCertainKillTarget(hypotheticalSelf, candidate, gridAfterMove))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when a non-mother ship standing next to its threatened mother can move to a sector
        /// from which it kills an enemy that threatens the mother.
        /// Used to skip the defensive lethal-threat bypass for such intercept moves.
        /// </summary>
        internal static bool ShouldBypassLethalThreatForMotherIntercept(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
        {
            // Missing inputs and mother ships never qualify for this bypass.
            if (shipSector == null
                || destinationSector == null
                || gridMap == null
                || enemyPositions == null
                || shipSector.ShipInSector == ShipType.Mother)
            {
                return false;
            }

            // Three conditions must all hold: the ship's own mother exists, the lookahead flags it
            // as attackable next turn, and the ship stands exactly one hex from it.
            ILogicSector ownMother = FindOwnMotherSector(shipSector.ShipFaction, gridMap);
            if (ownMother == null
                || !EnemyThreatLookahead.IsAttackableByEnemyNextTurnOnGrid(ownMother, gridMap, enemyPositions)
                || GridCoordinates.HexDistance(shipSector.AxialCoords, ownMother.AxialCoords) != 1)
            {
                return false;
            }

            // The final decision uses the same kill-an-enemy-threat simulation as the top tier of
            // the escort score.
            return WouldInterceptMotherThreatWithWinningAttack(
                shipSector,
                destinationSector,
                ownMother,
                gridMap,
                enemyPositions);
        }

        /// <summary>
        /// True when an enemy drone is close to its faction's promotion zone and a move reduces that threat:
        /// either walking toward it, or, for strong threats, ending next to it.
        /// </summary>
        internal static bool ShouldBypassLethalThreatForEnemyDronePromotionIntercept(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            // Mothers never take the drone-intercept bypass, and missing maps give false.
            if (shipSector == null
                || destinationSector == null
                || gridMap == null
                || enemyPositions == null
                || shipSector.ShipInSector == ShipType.Mother)
            {
                return false;
            }

            // A null parameters argument falls back to the shared defaults, so callers may leave
            // it out.
            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            // Checks every enemy drone that has a positive promotion-threat bonus. Returns true
            // for the first drone the move helps against.
            foreach (ILogicSector enemySector in enemyPositions.Values)
            {
                if (enemySector == null || enemySector.ShipInSector != ShipType.Drone)
                {
                    continue;
                }

                int bonus = GetEnemyDronePromotionThreatBonus(enemySector, gridMap, parameters);
                if (bonus <= 0)
                {
                    continue;
                }

                int currentDistance = GridCoordinates.HexDistance(shipSector.AxialCoords, enemySector.AxialCoords);
                int destinationDistance = GridCoordinates.HexDistance(
                    destinationSector.AxialCoords,
                    enemySector.AxialCoords);

                // Any strict approach qualifies, however weak the threat.
                if (destinationDistance < currentDistance)
                {
                    return true;
                }

                // Strong threats may still be intercepted from an adjacent sector.
                if (destinationDistance <= 1 && bonus >= parameters.DronePromotionThreatAttackPriorityBonus)
                {
                    // The bonus reaches the priority level for every drone at promotion distance 0
                    // or 1, and also when the distance part alone is that large. This branch
                    // therefore admits sideways or retreating moves, as long as they end within
                    // one hex of a strong threat.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Asks the movement rules what the enemy could attack from its current sector on the given
        /// grid, then checks the target's coordinates against that list. Being able to reach the
        /// target does not count.
        /// </summary>
        internal static bool IsSectorThreateningTarget(
            ILogicSector enemySector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            (_, List<ILogicSector> attackable) = MovementRules.GetReachableAndAttackableSectors(enemySector, gridMap);
            return SimulationGridBuilder.IsCoordsInAttackableList(targetSector.AxialCoords, attackable);
        }

        /// <summary>
        /// Returns the first mother-type sector of this faction in grid enumeration order, or null.
        /// </summary>
        internal static ILogicSector FindOwnMotherSector(
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            return FindMotherSectorOfFaction(faction, gridMap);
        }

        /// <summary>
        /// Locates the mother sector of the side opposing <paramref name="shipFaction"/>.
        /// </summary>
        internal static ILogicSector FindEnemyMotherSector(
            Faction shipFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // The opposite faction comes from the simulation grid builder. The lookup is otherwise
            // the same as the own-mother search.
            return FindMotherSectorOfFaction(
                SimulationGridBuilder.OppositeFaction(shipFaction),
                gridMap);
        }

        /// <summary>
        /// True when <paramref name="motherSector"/> could attack <paramref name="coords"/> this turn.
        /// </summary>
        internal static bool CanMotherAttackCoords(
            ILogicSector motherSector,
            Vector2Int coords,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // A sector that does not hold a mother returns false, even if a ship there could
            // attack the coordinates.
            if (motherSector == null || motherSector.ShipInSector != ShipType.Mother || gridMap == null)
            {
                return false;
            }

            // Only the attackable half of the movement result is used, and a null list counts as
            // no targets.
            List<ILogicSector> motherAttackable = MovementRules.GetReachableAndAttackableSectors(
                motherSector,
                gridMap).Item2;
            if (motherAttackable == null)
            {
                return false;
            }

            for (int i = 0; i < motherAttackable.Count; i++)
            {
                // Matches by coordinates, so any sector object at those coordinates counts.
                if (motherAttackable[i] != null && motherAttackable[i].AxialCoords == coords)
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool MoveReducesDistanceToEnemyMother(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // The faction passed in is the mover's side, and FindEnemyMotherSector flips it. If
            // there is no enemy mother, the result is false.
            ILogicSector enemyMother = FindEnemyMotherSector(faction, gridMap);
            if (enemyMother == null)
            {
                return false;
            }

            int currentDistance = GridCoordinates.HexDistance(shipSector.AxialCoords, enemyMother.AxialCoords);
            int destinationDistance = GridCoordinates.HexDistance(
                destinationSector.AxialCoords,
                enemyMother.AxialCoords);
            // Only a strict decrease in hex distance counts. Equal distance returns false.
            return destinationDistance < currentDistance;
        }

        internal static ILogicSector FindMotherInShipPositions(
            IReadOnlyDictionary<Vector2Int, ILogicSector> positions)
        {
            if (positions == null)
            {
                return null;
            }

            // Faction is not checked. The first mother-type sector in enumeration order is
            // returned, or null if there is none.
            foreach (ILogicSector sector in positions.Values)
            {
                if (sector != null && sector.ShipInSector == ShipType.Mother)
                {
                    return sector;
                }
            }

            return null;
        }

        internal static ILogicSector FindMotherSectorOfFaction(
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // Faction.None is rejected up front, so an unowned sector can never match.
            if (gridMap == null || faction == Faction.None)
            {
                return null;
            }

            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector != null && sector.ShipInSector == ShipType.Mother && sector.ShipFaction == faction)
                {
                    return sector;
                }
            }

            return null;
        }

        internal static bool IsSectorAttackableFrom(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (attackerSector == null || targetSector == null || gridMap == null)
            {
                return false;
            }

            // A membership test against the attacker's attackable list, using the movement rules'
            // own list comparison.
            List<ILogicSector> attackable = MovementRules.GetReachableAndAttackableSectors(
                attackerSector,
                gridMap).Item2;
            return MovementRules.IsInSectorList(targetSector, attackable);
        }

        /// <summary>
        /// Single decisive attack vector against the enemy mother; turns a strong approach
        /// reachability link into an attack so it outscores safe multi-step reroutes.
        /// </summary>
        internal static int EvaluateMotherAttackApproachScore(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            // Scores only moves that create a new, worthwhile attack on the enemy mother without
            // moving away from it. Every early return gives zero, so callers can treat any
            // positive score as a real approach opportunity.
            if (shipSector == null
                || destinationSector == null
                || gridMap == null
                || parameters == null)
            {
                return 0;
            }

            // Mothers never earn an approach bonus toward the other mother.
            if (shipSector.ShipInSector == ShipType.Mother)
            {
                return 0;
            }

            ILogicSector enemyMother = FindEnemyMotherSector(shipSector.ShipFaction, gridMap);
            if (enemyMother == null)
            {
                return 0;
            }

            // If the bomber rule already finds this ship lethal against the enemy mother from
            // where it stands, no approach bonus is given.
            if (AttackRules.IsBomberLethalAgainstMother(shipSector, enemyMother, gridMap))
            {
                return 0;
            }

            // A ship that can already make a worthwhile attack on the mother without moving also
            // gets nothing. The bonus therefore rewards only moves that create the attack.
            if (IsSectorAttackableFrom(shipSector, enemyMother, gridMap)
                && AttackScoring.IsAttackWorthwhile(
                    shipSector,
                    enemyMother,
                    gridMap,
                    formationAttackBonus,
                    parameters,
                    enemyPositions))
            {
                return 0;
            }

            HeadlessLogicSector hypotheticalSelf = SimulationGridBuilder.CreateHypotheticalDefender(
                shipSector,
                destinationSector);
            Dictionary<Vector2Int, ILogicSector> gridAfterMove =
                SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                    shipSector,
                    destinationSector,
                    gridMap,
                    hypotheticalSelf);
            // The enemy mother is looked up again in the post-move grid. If that lookup fails, the
            // move scores zero.
            if (gridAfterMove == null
                || !gridAfterMove.TryGetValue(enemyMother.AxialCoords, out ILogicSector enemyMotherAfterMove)
                || enemyMotherAfterMove == null)
            {
                return 0;
            }

            // From the destination, the moved ship must have the mother in its attack list, and
            // the attack must also pass the worthwhile test.
            if (!IsSectorAttackableFrom(hypotheticalSelf, enemyMotherAfterMove, gridAfterMove))
            {
                return 0;
            }

            if (!AttackScoring.IsAttackWorthwhile(
                    hypotheticalSelf,
                    enemyMotherAfterMove,
                    gridAfterMove,
                    formationAttackBonus,
                    parameters,
                    enemyPositions))
            {
                return 0;
            }

            int currentDistance = GridCoordinates.HexDistance(shipSector.AxialCoords, enemyMother.AxialCoords);
            int destinationDistance = GridCoordinates.HexDistance(
                destinationSector.AxialCoords,
                enemyMother.AxialCoords);
            // Moves that increase distance to the enemy mother are excluded even if they open an
            // attack. Equal distance is allowed.
            if (destinationDistance > currentDistance)
            {
                return 0;
            }

            if (!AttackRules.CanDestroyMotherDirectly(
                    hypotheticalSelf,
                    enemyMotherAfterMove,
                    gridAfterMove,
                    formationAttackBonus))
            {
                // A worthwhile attack that cannot destroy the mother outright earns half the
                // decisive bonus. A bonus of 30 gives 15, and 31 also gives 15.
                return parameters.MotherDecisiveMeleeApproachBonus / 2;
            }

            // The full bonus applies only when the simulated attack, including the formation
            // bonus, can destroy the mother directly.
            return parameters.MotherDecisiveMeleeApproachBonus;
        }

        /// <summary>
        /// Checks the bomber's current attack list first. Then, for each reachable sector, it
        /// rebuilds the grid with the bomber moved there and tests again. The first reachable
        /// sector that brings the mother into range ends the search, so the lookahead covers
        /// exactly one move.
        /// </summary>
        internal static MotherDefenseEvaluator.BomberThreatLevel ClassifyBomberThreatToMother(
            ILogicSector bomberSector,
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (bomberSector == null || motherSector == null || gridMap == null)
            {
                return MotherDefenseEvaluator.BomberThreatLevel.None;
            }

            (List<ILogicSector> reachable, List<ILogicSector> attackable) =
                MovementRules.GetReachableAndAttackableSectors(bomberSector, gridMap);
            if (SimulationGridBuilder.IsCoordsInAttackableList(motherSector.AxialCoords, attackable))
            {
                return MotherDefenseEvaluator.BomberThreatLevel.AlreadyInRange;
            }

            // Each reachable sector costs a fresh grid build and movement query, so the cost grows
            // with the bomber's mobility.
            for (int i = 0; i < reachable.Count; i++)
            {
                ILogicSector reachableCandidate = reachable[i];
                if (reachableCandidate == null)
                {
                    continue;
                }

                HeadlessLogicSector hypotheticalBomber =
                    SimulationGridBuilder.CreateHypotheticalDefender(bomberSector, reachableCandidate);
                Dictionary<Vector2Int, ILogicSector> gridWithBomberMoved =
                    SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                        bomberSector,
                        reachableCandidate,
                        gridMap,
                        hypotheticalBomber);

                (_, List<ILogicSector> attackableAfterMove) =
                    MovementRules.GetReachableAndAttackableSectors(hypotheticalBomber, gridWithBomberMoved);

                if (SimulationGridBuilder.IsCoordsInAttackableList(
                        motherSector.AxialCoords,
                        attackableAfterMove))
                {
                    return MotherDefenseEvaluator.BomberThreatLevel.ReachableNotYetInRange;
                }
            }

            return MotherDefenseEvaluator.BomberThreatLevel.None;
        }

        /// <summary>
        /// Collects every enemy bomber whose level is not None, paired with that level, in
        /// enemy-map enumeration order. Missing inputs give an empty list, never null.
        /// </summary>
        internal static List<(ILogicSector bomberSector, BomberThreatLevel level)> GetEnemyBombersThreateningMother(
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
        {
            List<(ILogicSector bomberSector, BomberThreatLevel level)> threateningBombers =
                new List<(ILogicSector bomberSector, BomberThreatLevel level)>();
            if (motherSector == null || gridMap == null || enemyPositions == null)
            {
                return threateningBombers;
            }

            foreach (ILogicSector enemySector in enemyPositions.Values)
            {
                if (enemySector == null || enemySector.ShipInSector != ShipType.Bomber)
                {
                    continue;
                }

                BomberThreatLevel threatLevel = ClassifyBomberThreatToMother(enemySector, motherSector, gridMap);
                if (threatLevel != BomberThreatLevel.None)
                {
                    threateningBombers.Add((enemySector, threatLevel));
                }
            }

            return threateningBombers;
        }

        /// <summary>
        /// Adds up one contribution for each bomber that threatens this ship's own mother. For a
        /// bomber already in range, a certain kill from the destination earns the priority bonus,
        /// or a non-mother ship closing in earns half of it. For a bomber that is only reachable,
        /// closing in is rewarded, backing off is penalized, and drifting off the mother-bomber
        /// line costs extra.
        /// </summary>
        internal static int EvaluateBomberThreatToMotherScore(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            ILogicSector ownMother = FindOwnMotherSector(shipSector.ShipFaction, gridMap);
            if (ownMother == null)
            {
                return 0;
            }

            int MotherToBomberDistance(ILogicSector bomberSector)
            {
                return GridCoordinates.HexDistance(ownMother.AxialCoords, bomberSector.AxialCoords);
            }

            // Line excess is how much longer the path mother, point, bomber is than the direct
            // mother-bomber distance. Zero means the point lies on a shortest hex path between
            // them. Example: with a mother-bomber distance of 4, a point 1 from the mother and 3
            // from the bomber gives 0. A point 2 from the mother and 3 from the bomber gives 1.
            int LineExcess(Vector2Int point, ILogicSector bomberSector)
            {
                int pathDistance =
                    GridCoordinates.HexDistance(point, ownMother.AxialCoords) +
                    GridCoordinates.HexDistance(point, bomberSector.AxialCoords);
                return pathDistance - MotherToBomberDistance(bomberSector);
            }

            List<(ILogicSector bomberSector, BomberThreatLevel level)> threateningBombers =
                GetEnemyBombersThreateningMother(ownMother, gridMap, enemyPositions);
            if (threateningBombers.Count == 0)
            {
                return 0;
            }

            int totalScore = 0;
            foreach ((ILogicSector bomberSector, BomberThreatLevel threatLevel) in threateningBombers)
            {
                int currentBomberDistance = GridCoordinates.HexDistance(
                    shipSector.AxialCoords,
                    bomberSector.AxialCoords);
                int destinationBomberDistance = GridCoordinates.HexDistance(
                    destinationSector.AxialCoords,
                    bomberSector.AxialCoords);

                // Bombers already in range use the kill-or-close logic and skip the distance and
                // line terms below.
                if (threatLevel == MotherDefenseEvaluator.BomberThreatLevel.AlreadyInRange)
                {
                    HeadlessLogicSector hypotheticalSelf = SimulationGridBuilder.CreateHypotheticalDefender(
                        shipSector,
                        destinationSector);
                    Dictionary<Vector2Int, ILogicSector> gridAfterMove =
                        SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                            shipSector,
                            destinationSector,
                            gridMap,
                            hypotheticalSelf);
                    (_, List<ILogicSector> attackableFromNew) = MovementRules.GetReachableAndAttackableSectors(
                        hypotheticalSelf,
                        gridAfterMove);

                    bool bomberStillAttackable = SimulationGridBuilder.IsCoordsInAttackableList(
                        bomberSector.AxialCoords,
                        attackableFromNew);
                    // The bomber must be in the attack list from the destination, and the attack
                    // must be a certain kill on the post-move grid.
                    bool wouldKillBomber = bomberStillAttackable
                        && AttackScoring.IsCertainKillTarget(
                            hypotheticalSelf,
                            bomberSector,
                            gridAfterMove);

                    if (wouldKillBomber)
                    {
                        totalScore += parameters.BomberThreatToMotherAttackPriorityBonus;
                    }
                    else if (shipSector.ShipInSector != ShipType.Mother
                        && destinationBomberDistance < currentBomberDistance)
                    {
                        // Only non-mother ships get the half bonus for closing in without a kill.
                        // A mother that cannot kill the bomber adds nothing.
                        totalScore += parameters.BomberThreatToMotherAttackPriorityBonus / 2;
                    }

                    continue;
                }

                // For reachable bombers that are not yet in range, the move bonus is added for
                // closing distance and subtracted for widening it. Equal distance adds nothing.
                if (destinationBomberDistance < currentBomberDistance)
                {
                    totalScore += parameters.BomberThreatToMotherMoveBonus;
                }
                else if (destinationBomberDistance > currentBomberDistance)
                {
                    totalScore -= parameters.BomberThreatToMotherMoveBonus;
                }

                // Leaving the mother-bomber line costs one more move bonus, while moving onto it
                // earns nothing. Example: with a bonus of 10, a move one hex closer that raises
                // line excess from 0 to 2 nets 10 - 10 = 0.
                int currentLineExcess = LineExcess(shipSector.AxialCoords, bomberSector);
                int destinationLineExcess = LineExcess(destinationSector.AxialCoords, bomberSector);
                if (destinationLineExcess > currentLineExcess)
                {
                    totalScore -= parameters.BomberThreatToMotherMoveBonus;
                }
            }

            // Contributions from several bombers add together, so two bombers can double a reward
            // or cancel each other out.
            return totalScore;
        }

        /// <summary>
        /// Bonus weight for enemy drones that are close to their faction promotion zone
        /// (measured by promotion distance, not distance to own mother).
        /// </summary>
        internal static int GetEnemyDronePromotionThreatBonus(
            ILogicSector enemyDroneSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            // Only drone sectors qualify. Other ship types or a missing grid give zero.
            if (enemyDroneSector == null
                || enemyDroneSector.ShipInSector != ShipType.Drone
                || gridMap == null)
            {
                return 0;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            // Promotion distance is computed for the drone's own faction. An int.MaxValue result,
            // or a distance beyond the zone limit, gives zero.
            int promotionDistance = PromotionRules.GetPromotionDistance(
                enemyDroneSector.AxialCoords,
                enemyDroneSector.ShipFaction,
                gridMap);
            if (promotionDistance == int.MaxValue
                || promotionDistance > parameters.DronePromotionZoneMaxDistance)
            {
                return 0;
            }

            // A linear ramp: closer drones score more, and a drone at distance 0 or 1 also gets a
            // flat priority bonus. Example: zone limit 4, step bonus 5, priority 50. A drone 1
            // away scores (4-1)*5+50 = 65, one 3 away scores 5, and one exactly 4 away scores 0,
            // so callers ignore it.
            int score = (parameters.DronePromotionZoneMaxDistance - promotionDistance)
                * parameters.EnemyDroneNearPromotionAttackBonus;

            if (promotionDistance <= 1)
            {
                score += parameters.DronePromotionThreatAttackPriorityBonus;
            }

            return score;
        }

        /// <summary>
        /// Scores each enemy drone with a positive promotion-threat bonus. Approaching it gains the
        /// move bonus and retreating loses it. For strong threats that end within one hex, a
        /// certain kill from the destination adds the priority bonus.
        /// </summary>
        internal static int EvaluateDronePromotionThreatScore(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            if (shipSector == null
                || destinationSector == null
                || gridMap == null
                || enemyPositions == null)
            {
                return 0;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            int totalScore = 0;
            // The post-move simulation is built lazily and at most once. It depends only on the
            // ship and destination, not on which drone is being checked.
            bool attackableComputed = false;
            HeadlessLogicSector hypotheticalSelf = null;
            Dictionary<Vector2Int, ILogicSector> gridAfterMove = null;
            List<ILogicSector> attackableFromNew = null;

            foreach (ILogicSector enemySector in enemyPositions.Values)
            {
                if (enemySector == null || enemySector.ShipInSector != ShipType.Drone)
                {
                    continue;
                }

                int threatBonus = GetEnemyDronePromotionThreatBonus(enemySector, gridMap, parameters);
                if (threatBonus <= 0)
                {
                    // Drones outside the promotion zone contribute nothing.
                    continue;
                }

                int currentDistance = GridCoordinates.HexDistance(shipSector.AxialCoords, enemySector.AxialCoords);
                int destinationDistance = GridCoordinates.HexDistance(
                    destinationSector.AxialCoords,
                    enemySector.AxialCoords);

                if (destinationDistance < currentDistance)
                {
                    totalScore += parameters.DronePromotionThreatMoveBonus;
                }
                else if (destinationDistance > currentDistance)
                {
                    totalScore -= parameters.DronePromotionThreatMoveBonus;
                }

                // The strong-threat gate limits the costly attack check to drones whose bonus
                // reaches the priority level. Every drone at promotion distance 0 or 1 passes this
                // gate.
                if (destinationDistance <= 1
                    && threatBonus >= parameters.DronePromotionThreatAttackPriorityBonus)
                {
                    if (!attackableComputed)
                    {
                        hypotheticalSelf = SimulationGridBuilder.CreateHypotheticalDefender(
                            shipSector,
                            destinationSector);
                        gridAfterMove = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                            shipSector,
                            destinationSector,
                            gridMap,
                            hypotheticalSelf);
                        (_, attackableFromNew) = MovementRules.GetReachableAndAttackableSectors(
                            hypotheticalSelf,
                            gridAfterMove);
                        attackableComputed = true;
                    }

                    if (SimulationGridBuilder.IsCoordsInAttackableList(enemySector.AxialCoords, attackableFromNew)
                        && AttackScoring.IsCertainKillTarget(hypotheticalSelf, enemySector, gridAfterMove))
                    {
                        totalScore += parameters.DronePromotionThreatAttackPriorityBonus;
                    }
                }
            }

            return totalScore;
        }

        /// <summary>
        /// Adds defensive value for a destination on the post-move grid: forward advancement is
        /// penalized, and allied shields adjacent to the ship's new position are rewarded.
        /// </summary>
        internal static int EvaluateMotherDefensiveDestinationBonus(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            int advancementGain)
        {
            int score = 0;
            if (advancementGain > 0)
            {
                // Only positive advancement is penalized, and retreating earns nothing here.
                // Example: advancement 2 with weight 3, and an adjacent shield sum of 4 with
                // weight 2, gives -6 + 8 = 2.
                score -= advancementGain * parameters.DestinationAdvancementWeight;
            }

            HeadlessLogicSector hypotheticalSelf =
                SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destinationSector);
            Dictionary<Vector2Int, ILogicSector> gridAfterMove =
                SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                    shipSector,
                    destinationSector,
                    gridMap,
                    hypotheticalSelf);

            score += AttackRules.GetAdjacentAlliedShieldSum(hypotheticalSelf, gridAfterMove)
                * parameters.MotherDefensiveAdjacentShieldWeight;

            return score;
        }

        /// <summary>
        /// Reports whether this non-mother ship can help its threatened mother now. It first looks
        /// for a worthwhile attack on a mother-threatening enemy from the current attack list, and
        /// otherwise for any qualifying defend move.
        /// </summary>
        internal static bool CanDefendThreatenedOwnMother(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> reachableSectors,
            IReadOnlyList<ILogicSector> attackableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            if (shipSector == null
                || gridMap == null
                || enemyPositions == null
                || shipSector.ShipInSector == ShipType.Mother)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            ILogicSector ownMother = FindOwnMotherSector(shipSector.ShipFaction, gridMap);
            if (ownMother == null)
            {
                return false;
            }

            // Either signal is enough to continue: the next-turn lookahead, or the lethal-threat
            // test from the check rules.
            bool motherThreatened = EnemyThreatLookahead.IsAttackableByEnemyNextTurnOnGrid(
                ownMother,
                gridMap,
                enemyPositions);
            bool hasLethalThreat = MotherCheckRules.HasLethalThreatToMother(
                ownMother,
                enemyPositions,
                gridMap);
            if (!motherThreatened && !hasLethalThreat)
            {
                return false;
            }

            // Attack candidates are tested on the current grid, without moving the ship. A null
            // list goes straight to the move search.
            if (attackableSectors != null)
            {
                for (int i = 0; i < attackableSectors.Count; i++)
                {
                    ILogicSector candidate = attackableSectors[i];
                    if (candidate == null || !enemyPositions.ContainsKey(candidate.AxialCoords))
                    {
                        continue;
                    }

                    bool isThreat = IsSectorThreateningTarget(candidate, ownMother, gridMap)
                        || AttackRules.CanDestroyMotherDirectly(candidate, ownMother, gridMap);
                    if (!isThreat)
                    {
                        continue;
                    }

                    // The bar here is a worthwhile attack, not a certain kill as in the intercept
                    // simulation.
                    if (AttackScoring.IsAttackWorthwhile(
                            shipSector,
                            candidate,
                            gridMap,
                            formationAttackBonus,
                            parameters,
                            enemyPositions))
                    {
                        return true;
                    }
                }
            }

            return CanPickDefendMotherMove(
                shipSector,
                reachableSectors,
                gridMap,
                parameters,
                enemyPositions);
        }

        /// <summary>
        /// Stops at the first acceptable move instead of ranking them, which is enough for a yes/no
        /// answer.
        /// </summary>
        internal static bool CanPickDefendMotherMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> reachableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
        {
            return TryPickDefendMotherMoveCore(
                shipSector,
                reachableSectors,
                gridMap,
                parameters,
                enemyPositions,
                pickBest: false,
                out _);
        }

        /// <summary>
        /// Runs the same search but ranks winning-intercept moves and fallback steps, and returns
        /// the chosen sector.
        /// </summary>
        internal static bool TryPickDefendMotherMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> reachableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            out ILogicSector defendMove)
        {
            return TryPickDefendMotherMoveCore(
                shipSector,
                reachableSectors,
                gridMap,
                parameters,
                enemyPositions,
                pickBest: true,
                out defendMove);
        }

        /// <summary>
        /// Three tiers, tried in order. First, an empty, geometrically promising destination from
        /// which the ship wins an intercept. Second, the empty step that gets closest to the
        /// nearest mother-threatening enemy. Third, an empty step closer to the mother that stays
        /// within intercept distance. Without pickBest, the first qualifying destination of the
        /// first or third tier is returned at once.
        /// </summary>
        private static bool TryPickDefendMotherMoveCore(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> reachableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            bool pickBest,
            out ILogicSector defendMove)
        {
            // defendMove is cleared first, so every false return leaves it null.
            defendMove = null;
            if (shipSector == null || reachableSectors == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            ILogicSector ownMother = FindOwnMotherSector(shipSector.ShipFaction, gridMap);
            if (ownMother == null)
            {
                return false;
            }

            // The return value is ignored. closestThreat stays null when no enemy has the mother
            // in its attack list, which turns off the threat-based geometry and the move-toward
            // tier.
            TryGetClosestEnemyThreateningMother(
                ownMother,
                enemyPositions,
                gridMap,
                out ILogicSector closestThreat,
                out _);

            // The ship's current distance to its own mother, shared by the geometric filter and
            // the advancement ranking.
            int currentMotherDistance = GridCoordinates.HexDistance(shipSector.AxialCoords, ownMother.AxialCoords);
            int interceptMaxDistance = parameters.MotherInterceptMaxDistance;

            ILogicSector bestDefend = null;
            int bestScore = int.MinValue;

            for (int i = 0; i < reachableSectors.Count; i++)
            {
                ILogicSector destination = reachableSectors[i];
                // Only empty sectors are candidate destinations, and occupied reachable sectors
                // are skipped.
                if (destination == null || destination.ShipInSector != ShipType.None)
                {
                    continue;
                }

                // The cheap geometric filter runs first, so the grid simulation happens only for
                // promising destinations.
                if (!IsDestinationGeometricallyPromisingForDefense(
                        shipSector,
                        destination,
                        ownMother,
                        closestThreat,
                        currentMotherDistance,
                        interceptMaxDistance)
                    || !WouldInterceptMotherThreatWithWinningAttack(
                        shipSector,
                        destination,
                        ownMother,
                        gridMap,
                        enemyPositions))
                {
                    continue;
                }

                if (!pickBest)
                {
                    defendMove = destination;
                    return true;
                }

                // Advancement is the drop in hex distance to the mother, and it can be negative
                // for intercepts that step away. Example: with the ship 3 hexes from the mother,
                // destinations at 1 and 2 score 2 and 1, so the first wins. Ties keep the earlier
                // sector because the comparison is strict.
                int advancement = currentMotherDistance
                    - GridCoordinates.HexDistance(destination.AxialCoords, ownMother.AxialCoords);
                if (bestDefend == null || advancement > bestScore)
                {
                    bestDefend = destination;
                    bestScore = advancement;
                }
            }

            if (bestDefend != null)
            {
                defendMove = bestDefend;
                return true;
            }

            // Second tier: with a known threat but no winning intercept, the ship moves to the
            // empty reachable sector nearest that enemy. Both modes use this same pick.
            if (closestThreat != null && TryPickMoveTowardTarget(
                    shipSector,
                    reachableSectors,
                    closestThreat,
                    out ILogicSector moveToward))
            {
                defendMove = moveToward;
                return true;
            }

            // Last tier: steps strictly closer to the mother that end within intercept distance.
            // In best mode the smallest resulting distance wins, and the earlier sector is kept on
            // ties.
            ILogicSector closerStep = null;
            int bestFallbackDistance = int.MaxValue;
            for (int i = 0; i < reachableSectors.Count; i++)
            {
                ILogicSector destination = reachableSectors[i];
                if (destination == null || destination.ShipInSector != ShipType.None)
                {
                    continue;
                }

                int distanceToMother = GridCoordinates.HexDistance(destination.AxialCoords, ownMother.AxialCoords);
                if (distanceToMother >= currentMotherDistance || distanceToMother > interceptMaxDistance)
                {
                    continue;
                }

                if (!pickBest)
                {
                    defendMove = destination;
                    return true;
                }

                if (distanceToMother < bestFallbackDistance)
                {
                    bestFallbackDistance = distanceToMother;
                    closerStep = destination;
                }
            }

            if (closerStep != null)
            {
                defendMove = closerStep;
                return true;
            }

            // False means no tier found a usable empty destination.
            return false;
        }

        private static bool IsDestinationGeometricallyPromisingForDefense(
            ILogicSector shipSector,
            ILogicSector destination,
            ILogicSector ownMother,
            ILogicSector closestThreat,
            int currentMotherDistance,
            int interceptMaxDistance)
        {
            // Accepts the destination outright if it ends strictly closer to the mother and within
            // intercept distance.
            int destinationMotherDistance = GridCoordinates.HexDistance(
                destination.AxialCoords,
                ownMother.AxialCoords);
            if (destinationMotherDistance < currentMotherDistance
                && destinationMotherDistance <= interceptMaxDistance)
            {
                return true;
            }

            // Without a known threat, only the mother-distance rule above can accept a
            // destination.
            if (closestThreat == null)
            {
                return false;
            }

            int currentThreatDistance = GridCoordinates.HexDistance(
                shipSector.AxialCoords,
                closestThreat.AxialCoords);
            int destinationThreatDistance = GridCoordinates.HexDistance(
                destination.AxialCoords,
                closestThreat.AxialCoords);
            // Closing on the threat counts at any range. The two-hex rule below also admits
            // sideways or retreating moves that stay close to the threat.
            if (destinationThreatDistance < currentThreatDistance)
            {
                return true;
            }

            // Step to the enemy approach lane before the enemy closes on our mother.
            return destinationThreatDistance <= 2;
        }

        internal static bool TryPickMoveTowardTarget(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> reachableSectors,
            ILogicSector target,
            out ILogicSector moveToward)
        {
            // moveToward is cleared first, so a false return leaves it null.
            moveToward = null;
            if (shipSector == null || reachableSectors == null || target == null)
            {
                return false;
            }

            // Starting from the ship's current distance means only strictly closer empty sectors
            // can be chosen. Among them the closest wins, with the earliest kept on ties.
            int bestDistance = GridCoordinates.HexDistance(shipSector.AxialCoords, target.AxialCoords);
            for (int i = 0; i < reachableSectors.Count; i++)
            {
                ILogicSector candidate = reachableSectors[i];
                if (candidate == null || candidate.ShipInSector != ShipType.None)
                {
                    continue;
                }

                if (!WouldMoveTowardInterceptTarget(shipSector, candidate, target))
                {
                    continue;
                }

                int distance = GridCoordinates.HexDistance(candidate.AxialCoords, target.AxialCoords);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    moveToward = candidate;
                }
            }

            return moveToward != null;
        }

        internal static bool HasMoveEnablingMotherAttack(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> reachableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            // Returns true if any reachable sector has a positive approach score, meaning a move
            // that opens a worthwhile attack on the enemy mother without increasing distance to
            // it.
            if (shipSector == null || reachableSectors == null || gridMap == null)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            for (int i = 0; i < reachableSectors.Count; i++)
            {
                // Each candidate runs the full approach scoring, including its own grid
                // simulation.
                if (EvaluateMotherAttackApproachScore(
                        shipSector,
                        reachableSectors[i],
                        gridMap,
                        parameters,
                        formationAttackBonus,
                        enemyPositions) > 0)
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool IsEnemyBomberThreateningOwnMother(
            Faction shipFaction,
            ILogicSector enemySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // Only bombers qualify, and a missing grid gives false.
            if (enemySector == null || enemySector.ShipInSector != ShipType.Bomber || gridMap == null)
            {
                return false;
            }

            ILogicSector ownMother = FindOwnMotherSector(shipFaction, gridMap);
            if (ownMother == null)
            {
                return false;
            }

            // Only the AlreadyInRange level counts here. A bomber that needs one more move is not
            // treated as threatening.
            return ClassifyBomberThreatToMother(enemySector, ownMother, gridMap)
                == BomberThreatLevel.AlreadyInRange;
        }

        /// <summary>
        /// A drone counts when it is within the zone limit of promotion and also within intercept
        /// distance of this side's mother. The mother's attack lists are not consulted.
        /// </summary>
        internal static bool IsEnemyPromotionDroneThreateningOwnMother(
            Faction shipFaction,
            ILogicSector enemyDroneSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null)
        {
            if (enemyDroneSector == null
                || enemyDroneSector.ShipInSector != ShipType.Drone
                || gridMap == null)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            ILogicSector ownMother = FindOwnMotherSector(shipFaction, gridMap);
            if (ownMother == null)
            {
                return false;
            }

            int promotionDistance = PromotionRules.GetPromotionDistance(
                enemyDroneSector.AxialCoords,
                enemyDroneSector.ShipFaction,
                gridMap);
            // Uses the same promotion-distance gate as the threat bonus, including the
            // int.MaxValue case.
            if (promotionDistance == int.MaxValue
                || promotionDistance > parameters.DronePromotionZoneMaxDistance)
            {
                return false;
            }

            int distanceToMother = GridCoordinates.HexDistance(
                ownMother.AxialCoords,
                enemyDroneSector.AxialCoords);
            return distanceToMother <= parameters.MotherInterceptMaxDistance;
        }

        /// <summary>
        /// Decides whether a mother should spend its attack on this target. A target it can destroy
        /// is always accepted. Otherwise the attack must be worthwhile, and the target must be an
        /// in-range bomber, a near-promotion drone close to the mother, or any enemy that has the
        /// mother in its attack list.
        /// </summary>
        internal static bool ShouldMotherPrioritizeDefensiveAttack(
            ILogicSector motherSector,
            ILogicSector attackTarget,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            if (motherSector == null
                || attackTarget == null
                || gridMap == null
                || motherSector.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            // A target the mother can destroy skips the worthwhile check entirely.
            if (AttackScoring.CanMotherDestroyTarget(
                    motherSector,
                    attackTarget,
                    gridMap,
                    formationAttackBonus))
            {
                return true;
            }

            if (!AttackScoring.IsAttackWorthwhile(
                    motherSector,
                    attackTarget,
                    gridMap,
                    formationAttackBonus,
                    parameters,
                    enemyPositions))
            {
                return false;
            }

            if (attackTarget.ShipInSector == ShipType.Bomber
                && IsEnemyBomberThreateningOwnMother(
                    motherSector.ShipFaction,
                    attackTarget,
                    gridMap))
            {
                return true;
            }

            if (attackTarget.ShipInSector == ShipType.Drone
                && IsEnemyPromotionDroneThreateningOwnMother(
                    motherSector.ShipFaction,
                    attackTarget,
                    gridMap,
                    parameters))
            {
                return true;
            }

            // General fallback for any ship type, including bombers and drones that failed their
            // specific checks.
            return IsSectorThreateningTarget(attackTarget, motherSector, gridMap);
        }

        /// <summary>
        /// Looks for a worthwhile attack on a non-mother ship that the attack rules consider to be
        /// guarding its mother. It then resolves both the close and the remote fight.
        /// </summary>
        internal static bool CanAttackEnemyMotherEscort(
            ILogicSector attackerSector,
            IReadOnlyList<ILogicSector> attackableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            if (attackerSector == null || attackableSectors == null || gridMap == null)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            for (int i = 0; i < attackableSectors.Count; i++)
            {
                ILogicSector candidate = attackableSectors[i];
                // Mothers are excluded, so only their guards are candidates.
                if (candidate == null
                    || candidate.ShipInSector == ShipType.Mother
                    || !AttackRules.IsGuardingOwnMother(candidate, gridMap))
                {
                    continue;
                }

                if (!AttackScoring.IsAttackWorthwhile(
                        attackerSector,
                        candidate,
                        gridMap,
                        formationAttackBonus,
                        parameters,
                        enemyPositions))
                {
                    continue;
                }

                // Both fight resolutions are computed for every guard that passes the worthwhile
                // test.
                EnemyThreatLookahead.ResolveCloseAndRemote(
                    attackerSector,
                    candidate,
                    gridMap,
                    formationAttackBonus,
                    out AttackResolution closeFight,
                    out AttackResolution longFight);

                // Destruction or shield knockback in either fight counts as winning, so a
                // knockback weighs the same as a kill, and the first winning guard returns true.
                bool winning = closeFight.Outcome == AttackOutcomeKind.TargetDestroyed
                    || closeFight.Outcome == AttackOutcomeKind.ShieldKnockback
                    || longFight.Outcome == AttackOutcomeKind.TargetDestroyed
                    || longFight.Outcome == AttackOutcomeKind.ShieldKnockback;

                if (winning)
                {
                    return true;
                }
            }

            // False when no guard passes both the worthwhile test and a winning fight.
            return false;
        }
    }
}
