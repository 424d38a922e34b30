/*
 * Decides whether a faction's Mother ship is in check or checkmate, and whether a candidate move
 * or attack would leave that Mother open to a lethal strike. Each candidate is replayed on a
 * copied grid of HeadlessLogicSector objects built by ApplyMoveToSimulationGrid or
 * ApplyAttackToSimulationGrid. Faction ship maps are then rebuilt from that copy, and
 * IsMotherSafeAfterSimulation reruns GetLethalThreatsToMother against it. A threat is lethal only
 * if an enemy has the Mother in its attack set and AttackRules says it can destroy it directly,
 * formation bonus included. Evaluate combines escape moves, Mother counterattacks and ally defence
 * moves into a None, Check or Checkmate result.
 */
using System.Collections.Generic;
using System.Linq;
using TelreVia.Planet;
using TelreVia.Ship;
using TelreVia.Ship.Logic.Lookahead;
using UnityEngine;

namespace TelreVia.Logic
{
    public static class MotherCheckRules
    {
        /// <summary>
        /// The six axial hex offsets used to test adjacency. (1,1) and (-1,-1) are absent because
        /// in axial coordinates those cells lie two steps away.
        /// </summary>
        private static readonly Vector2Int[] AxialNeighbors =
        {
            new(1, 0),
            new(1, -1),
            new(0, -1),
            new(-1, 0),
            new(-1, 1),
            new(0, 1)
        };

        /// <summary>
        /// Builds the check result for defendingFaction from the live grid and the caller's ship
        /// maps. Escape, counterattack and ally-defence searches run only when at least one lethal
        /// threat exists.
        /// </summary>
        public static MotherCheckResult Evaluate(
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips)
        {
            // The Mother is looked up only in allyShips, so a map without the defending Mother
            // yields None, with no MotherSector set.
            var motherSector = FindMotherSector(allyShips, defendingFaction);
            if (motherSector == null || gridMap == null)
                return new MotherCheckResult { State = MotherCheckState.None };

            var lethalThreats = GetLethalThreatsToMother(motherSector, enemyShips, gridMap);
            // With no lethal threats the result is None but still carries the Mother and the empty
            // threat list, so callers can read the Mother's position.
            if (lethalThreats.Count == 0)
                return new MotherCheckResult
                {
                    State = MotherCheckState.None,
                    MotherSector = motherSector,
                    LethalThreats = lethalThreats
                };

            // The three searches are independent. Each one simulates its candidates on fresh grid
            // copies and checks every remaining threat, not just the one being answered.
            var motherEscapeSectors = GetMotherEscapeMoves(motherSector, defendingFaction, allyShips, enemyShips, gridMap);
            var motherCounterattackTargets =
                GetMotherCounterattackTargets(motherSector, defendingFaction, allyShips, enemyShips, gridMap, lethalThreats);
            // GetAllyDefenseMoves computes the lethal threats again itself, because it does not
            // take the list computed above.
            var allyDefenseMoves = GetAllyDefenseMoves(motherSector, defendingFaction, allyShips, enemyShips, gridMap);

            // Checkmate needs all three lists empty. For example, one threat, zero escapes and
            // zero counterattacks, but a single ally that can block, still gives Check.
            bool isCheckmate = motherEscapeSectors.Count == 0
                && motherCounterattackTargets.Count == 0
                && allyDefenseMoves.Count == 0;

            return new MotherCheckResult
            {
                State = isCheckmate ? MotherCheckState.Checkmate : MotherCheckState.Check,
                MotherSector = motherSector,
                LethalThreats = lethalThreats,
                MotherEscapeSectors = motherEscapeSectors,
                MotherCounterattackTargets = motherCounterattackTargets,
                AllyDefenseMoves = allyDefenseMoves
            };
        }

        /// <summary>
        /// Returns each enemy sector that could destroy the Mother in one attack. The list is empty
        /// on null inputs or when motherSector does not hold a Mother.
        /// </summary>
        public static List<ILogicSector> GetLethalThreatsToMother(
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            var threats = new List<ILogicSector>();
            if (motherSector == null || motherSector.ShipInSector != ShipType.Mother || enemyShips == null || gridMap == null)
                return threats;

            foreach (var enemySector in enemyShips.Values)
            {
                // This filters out empty sectors, ships of the Mother's own faction and ships
                // without ship data, before any movement is computed.
                if (!IsValidEnemyThreatCandidate(enemySector, motherSector))
                    continue;

                // Reachability is computed on the given grid. After a simulated move, blockers and
                // cleared squares therefore change which enemies can reach the Mother.
                var (_, enemyAttackable) = MovementRules.GetReachableAndAttackableSectors(enemySector, gridMap);
                if (!MovementRules.IsInSectorList(motherSector, enemyAttackable))
                    continue;

                // Being able to attack the Mother is not enough: with its potential formation
                // bonus the enemy must be able to destroy it directly to count as a threat.
                int enemyFormationBonus = AttackRules.GetPotentialFormationAttackBonus(enemySector, gridMap);
                if (AttackRules.CanDestroyMotherDirectly(enemySector, motherSector, gridMap, enemyFormationBonus))
                    threats.Add(enemySector);
            }

            return threats;
        }

        /// <summary>
        /// Lists the sectors the Mother can move to where no enemy, recomputed on the moved grid,
        /// can destroy it. The allyShips and enemyShips arguments do not feed into the result.
        /// </summary>
        public static List<ILogicSector> GetMotherEscapeMoves(
            ILogicSector motherSector,
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            var escapeMoves = new List<ILogicSector>();
            if (motherSector == null || motherSector.ShipInSector != ShipType.Mother || gridMap == null)
                return escapeMoves;

            // Only the reachable set is used; moving onto an attackable square is not treated as
            // an escape here.
            var (reachable, _) = MovementRules.GetReachableAndAttackableSectors(motherSector, gridMap);
            foreach (var destination in reachable)
            {
                // Staying put is excluded, since it would leave the same threats in place.
                if (destination == null || destination == motherSector)
                    continue;

                // The move lands on a new dictionary of copies; the Mother's old square is cleared
                // there, so enemy paths through it open up in the check below.
                var simulationGrid = ApplyMoveToSimulationGrid(motherSector, destination, gridMap);
                // The Mother is re-read from the simulated grid because the threat check needs the
                // copied sector at its new coordinates.
                if (!TryGetSectorOnGrid(simulationGrid, destination.AxialCoords, out var motherAfterMove))
                    continue;

                // Enemy ships are rebuilt from the simulated grid so that any enemy overwritten by
                // the move no longer counts.
                var enemyShipsAfterMove = BuildFactionShips(simulationGrid, SimulationGridBuilder.OppositeFaction(defendingFaction));
                if (!HasLethalThreatToMother(
                        motherAfterMove,
                        enemyShipsAfterMove,
                        simulationGrid))
                    escapeMoves.Add(destination);
            }

            return escapeMoves;
        }

        /// <summary>
        /// Lists the lethal threats the Mother itself can hit such that, after the hit, no lethal
        /// threat of any kind remains. lethalThreats may be passed in to avoid computing them
        /// again.
        /// </summary>
        public static List<ILogicSector> GetMotherCounterattackTargets(
            ILogicSector motherSector,
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyList<ILogicSector> lethalThreats = null)
        {
            var counterTargets = new List<ILogicSector>();
            if (motherSector == null || motherSector.ShipInSector != ShipType.Mother || gridMap == null)
                return counterTargets;

            // A null list means "compute here". An empty list passed in returns no targets.
            if (lethalThreats == null)
                lethalThreats = GetLethalThreatsToMother(motherSector, enemyShips, gridMap);

            if (lethalThreats.Count == 0)
                return counterTargets;

            // The Mother's attack set is taken from the unmodified grid, once for all threats.
            var (_, motherAttackable) = MovementRules.GetReachableAndAttackableSectors(motherSector, gridMap);
            foreach (var threat in lethalThreats)
            {
                if (threat == null || !MovementRules.IsInSectorList(threat, motherAttackable))
                    continue;

                // Both melee and remote attack are tried with no formation bonus. The attack must
                // remove that threat and also leave the Mother safe from every other enemy.
                if (!CanResolveAllThreatsWithMotherAttack(motherSector, threat, defendingFaction, gridMap, 0))
                    continue;

                counterTargets.Add(threat);
            }

            return counterTargets;
        }

        /// <summary>
        /// Lists ally moves and attacks that leave the Mother free of lethal threats. Each entry is
        /// either an attack on a threat or a move to an empty reachable square.
        /// </summary>
        public static List<CheckDefenseMove> GetAllyDefenseMoves(
            ILogicSector motherSector,
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            var defenseMoves = new List<CheckDefenseMove>();
            if (motherSector == null || allyShips == null || gridMap == null)
                return defenseMoves;

            // Threats are recomputed from enemyShips; with none the list is empty, even if allies
            // could otherwise act.
            var lethalThreats = GetLethalThreatsToMother(motherSector, enemyShips, gridMap);
            if (lethalThreats.Count == 0)
                return defenseMoves;

            foreach (var allySector in allyShips.Values)
            {
                // The Mother and ships without ship data are never defenders; Mother responses
                // come from the escape and counterattack searches.
                if (!IsValidAllyDefender(allySector, motherSector, defendingFaction))
                    continue;

                // One reachability pass per ally serves both the attack checks and the move checks
                // below.
                var (reachable, attackable) = MovementRules.GetReachableAndAttackableSectors(allySector, gridMap);

                foreach (var threat in lethalThreats)
                {
                    if (threat == null)
                        continue;

                    bool threatAttackableByAlly = MovementRules.IsInSectorList(threat, attackable);

                    if (threatAttackableByAlly)
                    {
                        // Mode 0 is a melee attack and mode 1 a remote attack. For example, if
                        // melee destroys the threat but exposes the Mother while remote knocks it
                        // back safely, the remote attempt adds the entry.
                        for (int attackMode = 0; attackMode < 2; attackMode++)
                        {
                            bool remoteAttack = attackMode == 1;
                            var resolution = AttackRules.ResolveAttackSimulation(
                                allySector,
                                threat,
                                gridMap,
                                remoteAttack,
                                0);

                            // An attack only helps if it destroys the threat or knocks it back,
                            // per IsUsefulThreatResolution; any other outcome is skipped before
                            // simulating.
                            if (!IsUsefulThreatResolution(resolution, threat))
                                continue;

                            // The attack is replayed on a copied grid so that attacker advance,
                            // knockback and destruction all shape the follow-up threat check.
                            var simulationGrid = ApplyAttackToSimulationGrid(
                                allySector,
                                threat,
                                gridMap,
                                remoteAttack,
                                0);
                            if (!IsMotherSafeAfterSimulation(motherSector, defendingFaction, simulationGrid))
                                continue;

                            defenseMoves.Add(new CheckDefenseMove(allySector, threat, isAttack: true));
                            // At most one attack entry is recorded per ally and threat, whichever
                            // mode first succeeds.
                            break;
                        }
                    }
                }

                // Moves cover blocking and any other repositioning; the simulated safety check
                // decides whether a move helps.
                foreach (var destination in reachable)
                {
                    // Occupied destinations are skipped, so a move never replaces a ship. Captures
                    // go through the attack branch above.
                    if (destination == null || destination.ShipInSector != ShipType.None)
                        continue;

                    var simulationGrid = ApplyMoveToSimulationGrid(allySector, destination, gridMap);
                    if (!IsMotherSafeAfterSimulation(motherSector, defendingFaction, simulationGrid))
                        continue;

                    defenseMoves.Add(new CheckDefenseMove(allySector, destination, isAttack: false));
                }
            }

            return defenseMoves;
        }

        /// <summary>
        /// True when GetLethalThreatsToMother finds at least one enemy; the same null and
        /// non-Mother guards apply.
        /// </summary>
        public static bool HasLethalThreatToMother(
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap) =>
            GetLethalThreatsToMother(motherSector, enemyShips, gridMap).Count > 0;

        /// <summary>
        /// Returns the first Mother of the given faction met while enumerating the map. It returns
        /// null for a null map, Faction.None or no match.
        /// </summary>
        public static ILogicSector FindMotherSector(IReadOnlyDictionary<Vector2Int, ILogicSector> ships, Ship.Faction faction)
        {
            if (ships == null || faction == Ship.Faction.None)
                return null;

            foreach (var sector in ships.Values)
            {
                if (sector != null
                    && sector.ShipInSector == ShipType.Mother
                    && sector.ShipFaction == faction)
                    return sector;
            }

            return null;
        }

        /// <summary>
        /// Valuta se lo spostamento di un alleato lascia la propria Mother esposta a una minaccia letale.
        /// </summary>
        public static bool WouldAllyMoveExposeMotherToLethalThreat(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            FormationManager.FormationMovementPlan formationPlan = default)
        {
            // Invalid input reports "no exposure" rather than blocking the move.
            if (shipSector == null || destinationSector == null
                || gridMap == null
                || shipSector.ShipInSector == ShipType.None
                || defendingFaction == Ship.Faction.None)
                return false;

            // Without a Mother of the defending faction nothing can be exposed, so the move is
            // allowed.
            var motherSector = FindMotherSector(allyShips, defendingFaction);
            if (motherSector == null)
                return false;

            // If shipSector is the Mother itself, the later safety check finds it at its new
            // square, because it searches the simulated grid by faction.
            var simulationGrid = ApplyMoveToSimulationGrid(shipSector, destinationSector, gridMap);
            // Formation followers are applied after the leader, each one against the grid left by
            // the previous step; a default plan leaves the grid unchanged.
            simulationGrid = ApplyFormationFollowersToSimulationGrid(simulationGrid, formationPlan);

            // Exposure is the negation of safety, so losing the Mother in the simulation also
            // counts as exposure.
            return !IsMotherSafeAfterSimulation(motherSector, defendingFaction, simulationGrid);
        }

        /// <summary>
        /// True when, after the move and its formation followers, a full Evaluate on the simulated
        /// grid reports State None, meaning no lethal threat remains.
        /// </summary>
        public static bool WouldResolveLethalMotherCheckAfterMove(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            FormationManager.FormationMovementPlan formationPlan = default)
        {
            if (shipSector == null || destinationSector == null
                || gridMap == null
                || shipSector.ShipInSector == ShipType.None
                || defendingFaction == Ship.Faction.None)
                return false;

            var simulationGrid = ApplyMoveToSimulationGrid(shipSector, destinationSector, gridMap);
            simulationGrid = ApplyFormationFollowersToSimulationGrid(simulationGrid, formationPlan);
            // Ship maps are rebuilt from the simulated grid inside EvaluateOnSimulationGrid, so
            // the caller's ship maps are not consulted.
            return EvaluateOnSimulationGrid(defendingFaction, simulationGrid).State == MotherCheckState.None;
        }

        /// <summary>
        /// Attack counterpart of WouldResolveLethalMotherCheckAfterMove: the attack is applied with
        /// the given mode and bonus before Evaluate runs.
        /// </summary>
        public static bool WouldResolveLethalMotherCheckAfterAttack(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            bool remoteAttack,
            int formationAttackBonus = 0,
            FormationManager.FormationMovementPlan formationPlan = default)
        {
            if (attackerSector == null || targetSector == null
                || gridMap == null
                || attackerSector.ShipInSector == ShipType.None
                || defendingFaction == Ship.Faction.None)
                return false;

            var simulationGrid = ApplyAttackToSimulationGrid(
                attackerSector,
                targetSector,
                gridMap,
                remoteAttack,
                formationAttackBonus);
            // For a remote attack the formation plan is not applied.
            if (!remoteAttack)
                simulationGrid = ApplyFormationFollowersToSimulationGrid(simulationGrid, formationPlan);

            return EvaluateOnSimulationGrid(defendingFaction, simulationGrid).State == MotherCheckState.None;
        }

        /// <summary>
        /// Runs Evaluate on a simulated grid, splitting its ships into the defending and opposite
        /// factions first.
        /// </summary>
        private static MotherCheckResult EvaluateOnSimulationGrid(
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> simulationGrid)
        {
            var allyShips = BuildFactionShips(simulationGrid, defendingFaction);
            var enemyShips = BuildFactionShips(simulationGrid, SimulationGridBuilder.OppositeFaction(defendingFaction));
            return Evaluate(defendingFaction, simulationGrid, allyShips, enemyShips);
        }

        /// <summary>
        /// True if the attack, with its formation followers for a melee attack, leaves the
        /// defending Mother destroyed or under a lethal threat. Invalid input or a missing Mother
        /// returns false.
        /// </summary>
        public static bool WouldAllyAttackExposeMotherToLethalThreat(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            bool remoteAttack,
            int formationAttackBonus = 0,
            FormationManager.FormationMovementPlan formationPlan = default)
        {
            if (attackerSector == null || targetSector == null
                || gridMap == null
                || attackerSector.ShipInSector == ShipType.None
                || defendingFaction == Ship.Faction.None)
                return false;

            var motherSector = FindMotherSector(allyShips, defendingFaction);
            if (motherSector == null)
                return false;

            var simulationGrid = ApplyAttackToSimulationGrid(
                attackerSector,
                targetSector,
                gridMap,
                remoteAttack,
                formationAttackBonus);
            if (!remoteAttack)
                simulationGrid = ApplyFormationFollowersToSimulationGrid(simulationGrid, formationPlan);

            return !IsMotherSafeAfterSimulation(motherSector, defendingFaction, simulationGrid);
        }

        /// <summary>
        /// True if either melee or remote attack on the target is valid and leaves the Mother safe.
        /// Invalid input or a missing Mother allows the attack.
        /// </summary>
        public static bool CanAllyAttackWithoutExposingMother(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0)
        {
            if (attackerSector == null || targetSector == null
                || gridMap == null
                || attackerSector.ShipInSector == ShipType.None
                || defendingFaction == Ship.Faction.None)
                return true;

            var motherSector = FindMotherSector(allyShips, defendingFaction);
            if (motherSector == null)
                return true;

            // As in the defence search, melee (0) is tried before remote (1). The first mode that
            // is valid and safe returns true at once.
            for (int attackMode = 0; attackMode < 2; attackMode++)
            {
                bool remoteAttack = attackMode == 1;
                var resolution = AttackRules.ResolveAttackSimulation(
                    attackerSector,
                    targetSector,
                    gridMap,
                    remoteAttack,
                    formationAttackBonus);
                // An invalid mode is skipped without simulating. If both modes are invalid, the
                // method falls through to false.
                if (!resolution.IsValid)
                    continue;

                var simulationGrid = ApplyAttackToSimulationGrid(
                    attackerSector,
                    targetSector,
                    gridMap,
                    remoteAttack,
                    formationAttackBonus);
                // No formation plan is applied here; only the attacker's own result is simulated.
                if (IsMotherSafeAfterSimulation(motherSector, defendingFaction, simulationGrid))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Narrows a ship's reachable and attackable lists to options that do not expose the
        /// Mother. The outputs start as copies, so a caller's lists are never changed.
        /// </summary>
        public static void FilterMovesAvoidingMotherLethalExposure(
            ILogicSector shipSector,
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyList<ILogicSector> reachable,
            IReadOnlyList<ILogicSector> attackable,
            out List<ILogicSector> filteredReachable,
            out List<ILogicSector> filteredAttackable,
            int formationAttackBonus = 0)
        {
            // Null input lists become empty outputs; every early return below hands back these
            // unfiltered copies.
            filteredReachable = reachable != null ? new List<ILogicSector>(reachable) : new List<ILogicSector>();
            filteredAttackable = attackable != null ? new List<ILogicSector>(attackable) : new List<ILogicSector>();

            if (shipSector == null || shipSector.ShipInSector == ShipType.None || gridMap == null)
                return;

            var motherSector = FindMotherSector(allyShips, defendingFaction);
            if (motherSector == null)
                return;

            // When the Mother is already under lethal threat, no filtering happens here.
            if (HasLethalThreatToMother(motherSector, enemyShips, gridMap))
                return;

            // Only the Mother and ships on one of its six neighbouring hexes are filtered; every
            // other ship keeps its full lists.
            bool isMother = shipSector.ShipInSector == ShipType.Mother;
            bool isAdjacentDefender = !isMother && IsAdjacentToMother(shipSector, motherSector);
            if (!isMother && !isAdjacentDefender)
                return;

            // Null destinations are dropped. Moves are tested without a formation plan, so
            // followers do not affect this filter.
            filteredReachable = filteredReachable
                .Where(destination => destination != null
                    && !WouldAllyMoveExposeMotherToLethalThreat(
                        shipSector,
                        destination,
                        defendingFaction,
                        allyShips,
                        enemyShips,
                        gridMap))
                .ToList();

            // A target is kept if at least one attack mode against it is safe, using the given
            // formation bonus.
            filteredAttackable = filteredAttackable
                .Where(target => target != null
                    && CanAllyAttackWithoutExposingMother(
                        shipSector,
                        target,
                        defendingFaction,
                        allyShips,
                        enemyShips,
                        gridMap,
                        formationAttackBonus))
                .ToList();
        }

        /// <summary>
        /// Hex adjacency test. With the Mother at (2,3), a ship at (3,2) matches the offset (1,-1)
        /// and is adjacent, while (3,4) would need (1,1), which is not listed, so it is not.
        /// </summary>
        private static bool IsAdjacentToMother(ILogicSector shipSector, ILogicSector motherSector)
        {
            if (shipSector == null || motherSector == null)
                return false;

            var shipCoords = shipSector.AxialCoords;
            var motherCoords = motherSector.AxialCoords;
            foreach (var dir in AxialNeighbors)
            {
                if (shipCoords == motherCoords + dir)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Replays a formation plan on top of a grid where the leader has already moved, returning
        /// a new dictionary whenever a survivor moves.
        /// </summary>
        private static Dictionary<Vector2Int, ILogicSector> ApplyFormationFollowersToSimulationGrid(
            Dictionary<Vector2Int, ILogicSector> simulationGrid,
            FormationManager.FormationMovementPlan formationPlan)
        {
            if (simulationGrid == null || !formationPlan.HasMembers)
                return simulationGrid;

            // Destroyed members are cleared first, so survivors can land on squares they vacated.
            if (formationPlan.DestroyedMembers != null)
            {
                foreach (var destroyedMove in formationPlan.DestroyedMembers)
                    ClearShipOnSector(simulationGrid, destroyedMove.SourceCoords);
            }

            if (formationPlan.SurvivingMembers == null)
                return simulationGrid;

            // Survivors move in list order, each one read from the grid left by the previous step.
            foreach (var move in formationPlan.SurvivingMembers)
            {
                if (move.DestinationSector == null)
                    continue;

                // The moving ship is taken from its source coordinates on the simulated grid. A
                // member whose source is now empty is skipped.
                if (!TryGetSectorOnGrid(simulationGrid, move.SourceCoords, out var movingSectorOnGrid)
                    || movingSectorOnGrid.ShipInSector == ShipType.None)
                    continue;

                // The grid's own copy of the destination is preferred. The plan's sector is used
                // only when the coordinates are absent from the grid.
                if (!TryGetSectorOnGrid(simulationGrid, move.DestinationSector.AxialCoords, out var destinationSector))
                    destinationSector = move.DestinationSector;

                simulationGrid = ApplyMoveToSimulationGrid(movingSectorOnGrid, destinationSector, simulationGrid);
            }

            return simulationGrid;
        }

        /// <summary>
        /// Tries melee, then remote, for the Mother attacking one threat. It succeeds only if some
        /// mode removes that threat and leaves the Mother with no lethal threat afterwards.
        /// </summary>
        private static bool CanResolveAllThreatsWithMotherAttack(
            ILogicSector motherSector,
            ILogicSector threat,
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus)
        {
            for (int attackMode = 0; attackMode < 2; attackMode++)
            {
                bool remoteAttack = attackMode == 1;
                var resolution = AttackRules.ResolveAttackSimulation(
                    motherSector,
                    threat,
                    gridMap,
                    remoteAttack,
                    formationAttackBonus);
                if (!IsUsefulThreatResolution(resolution, threat))
                    continue;

                var simulationGrid = ApplyAttackToSimulationGrid(
                    motherSector,
                    threat,
                    gridMap,
                    remoteAttack,
                    formationAttackBonus);
                // The check covers the whole simulated grid, so a counterattack that kills one
                // threat while another remains fails here.
                if (IsMotherSafeAfterSimulation(motherSector, defendingFaction, simulationGrid))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// An attack result counts only if it is valid and either destroys the threat or knocks it
        /// back, with the resolution's TargetSector at the threat's coordinates.
        /// </summary>
        private static bool IsUsefulThreatResolution(AttackResolution resolution, ILogicSector threatSector)
        {
            if (!resolution.IsValid)
                return false;

            // Example: destroying a different ship, even a valid result, returns false, because
            // its coordinates differ from the threat's.
            if (resolution.Outcome == AttackOutcomeKind.TargetDestroyed)
            {
                var destroyedCoords = resolution.TargetSector?.AxialCoords;
                var threatCoords = threatSector.AxialCoords;
                return destroyedCoords.HasValue && destroyedCoords.Value == threatCoords;
            }

            // A shield knockback is accepted under the same coordinate rule as destruction.
            if (resolution.Outcome == AttackOutcomeKind.ShieldKnockback)
            {
                var destinationCoords = resolution.TargetSector?.AxialCoords;
                var threatCoords = threatSector.AxialCoords;
                return destinationCoords.HasValue && destinationCoords.Value == threatCoords;
            }

            // Every other outcome, such as a plain hit that does not remove the threat, is
            // rejected.
            return false;
        }

        /// <summary>
        /// The Mother is safe only if it still exists on the simulated grid and no enemy there can
        /// destroy it. A null grid or Faction.None counts as unsafe.
        /// </summary>
        private static bool IsMotherSafeAfterSimulation(
            ILogicSector motherSector,
            Ship.Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> simulationGrid)
        {
            // Returning false here makes callers treat unusable input as exposure.
            if (simulationGrid == null || defendingFaction == Ship.Faction.None)
                return false;

            var resolvedMotherSector = FindMotherSector(
                BuildFactionShips(simulationGrid, defendingFaction),
                defendingFaction);

            // If the faction scan finds no Mother, the Mother's original square is tried. If that
            // square is missing or holds no Mother, it was destroyed, which is unsafe.
            if (resolvedMotherSector == null && motherSector != null
                && (!TryGetSectorOnGrid(simulationGrid, motherSector.AxialCoords, out resolvedMotherSector)
                    || resolvedMotherSector.ShipInSector != ShipType.Mother))
            {
                return false;
            }

            // This guards the case where motherSector was null and the scan also failed.
            if (resolvedMotherSector == null || resolvedMotherSector.ShipInSector != ShipType.Mother)
                return false;

            // Enemies are taken from the simulated grid, so ships destroyed or moved by the
            // simulation are accounted for.
            var enemyShipsAfterSimulation = BuildFactionShips(
                simulationGrid,
                SimulationGridBuilder.OppositeFaction(defendingFaction));

            return !HasLethalThreatToMother(
                resolvedMotherSector,
                enemyShipsAfterSimulation,
                simulationGrid);
        }

        /// <summary>
        /// Returns a new grid in which shipSector's ship sits at the destination. gridMap must not
        /// be null, because it is cloned without a check.
        /// </summary>
        private static Dictionary<Vector2Int, ILogicSector> ApplyMoveToSimulationGrid(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            var simulationGrid = CloneGridMap(gridMap);
            // The moved ship takes the destination's terrain fields and bonus movement, and the
            // mover's ship type, faction and data.
            var movedShip = CreateHypotheticalShipAt(shipSector, destinationSector);

            var oldCoords = shipSector.AxialCoords;
            var newCoords = destinationSector.AxialCoords;

            // Clearing is skipped when source and destination coincide, so the ship is not wiped
            // from its own square.
            if (oldCoords != newCoords && simulationGrid.TryGetValue(oldCoords, out var oldSectorOnGrid))
                simulationGrid[oldCoords] = CreateClearedSectorCopy(oldSectorOnGrid);

            // The destination is overwritten outright; any ship already there disappears from the
            // copy.
            simulationGrid[newCoords] = movedShip;
            return simulationGrid;
        }

        /// <summary>
        /// Returns a new grid with the attack resolved and applied. If either sector's coordinates
        /// are not on the grid, the returned copy is unchanged.
        /// </summary>
        private static Dictionary<Vector2Int, ILogicSector> ApplyAttackToSimulationGrid(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            bool remoteAttack,
            int formationAttackBonus)
        {
            var simulationGrid = CloneGridMap(gridMap);
            if (!TryGetSectorOnGrid(simulationGrid, attackerSector.AxialCoords, out var attackerOnGrid)
                || !TryGetSectorOnGrid(simulationGrid, targetSector.AxialCoords, out var targetOnGrid))
                return simulationGrid;

            // The attack is resolved against the cloned sectors and grid, so AttackRules sees the
            // simulated state rather than the caller's objects.
            var resolution = AttackRules.ResolveAttackSimulation(
                attackerOnGrid,
                targetOnGrid,
                simulationGrid,
                remoteAttack,
                formationAttackBonus);

            ApplyResolutionToSimulationGrid(simulationGrid, resolution, attackerOnGrid, targetOnGrid, remoteAttack);
            return simulationGrid;
        }

        /// <summary>
        /// Writes an attack resolution onto the simulated grid: removal or knockback of the target
        /// first, then the attacker's fate and advance, then the exposure marks.
        /// </summary>
        private static void ApplyResolutionToSimulationGrid(
            Dictionary<Vector2Int, ILogicSector> simulationGrid,
            AttackResolution resolution,
            ILogicSector attackerOnGrid,
            ILogicSector targetOnGrid,
            bool remoteAttack)
        {
            var attackerCoords = attackerOnGrid.AxialCoords;
            var targetCoords = targetOnGrid.AxialCoords;

            // When a ship is named as destroyed, its own sector is cleared; this may be the
            // target's square.
            if (resolution.DestroyedShip.HasValue)
            {
                var destroyed = resolution.DestroyedShip.Value;
                ClearShipOnSector(simulationGrid, destroyed.Sector.AxialCoords);
            }
            else if (resolution.RequiresSecondarySector)
            {
                // A needed secondary square that is missing removes the target instead of moving
                // it.
                if (resolution.SecondarySector != null)
                    ApplyKnockbackOnSimulationGrid(simulationGrid, targetOnGrid, resolution.SecondarySector.AxialCoords);
                else
                    ClearShipOnSector(simulationGrid, targetCoords);
            }

            // A destroyed attacker is cleared and the method returns, so no exposure marks are
            // set.
            if (resolution.IsAttackerDestroyed)
            {
                ClearShipOnSector(simulationGrid, attackerCoords);
                return;
            }

            // The target square is cleared or vacated first, so the advancing attacker moves into
            // it here.
            if (resolution.ShouldAdvanceAttackerIntoTarget(remoteAttack))
                MoveShipOnSimulationGrid(simulationGrid, attackerOnGrid, targetCoords);

            // After an advance the attacker is marked at the target square; otherwise it is marked
            // where it stood. All marks land on simulated sector copies.
            ILogicSector resultSector = null;
            if (resolution.ShouldAdvanceAttackerIntoTarget(remoteAttack)
                && TryGetSectorOnGrid(simulationGrid, targetCoords, out resultSector))
            {
                LogicSectorExposure.MarkAfterAttack(resultSector, resultSector.ShipFaction, 0);
            }
            else if (TryGetSectorOnGrid(simulationGrid, attackerCoords, out var survivorSector))
            {
                LogicSectorExposure.MarkAfterAttack(survivorSector, survivorSector.ShipFaction, 0);
            }

            // The defender's exposure is marked last, after the ships have been placed.
            LogicSectorExposure.TryMarkAfterSurvivingDefense(resolution, simulationGrid);
        }

        /// <summary>
        /// Moves a knocked-back ship. If the destination coordinates are not on the grid, the ship
        /// is removed instead.
        /// </summary>
        private static void ApplyKnockbackOnSimulationGrid(
            Dictionary<Vector2Int, ILogicSector> simulationGrid,
            ILogicSector sourceSector,
            Vector2Int destinationCoords)
        {
            // The source is re-read by coordinates so that the grid's current copy is moved, not a
            // stale reference.
            if (sourceSector == null
                || !TryGetSectorOnGrid(simulationGrid, sourceSector.AxialCoords, out var sourceOnGrid))
                return;

            if (!TryGetSectorOnGrid(simulationGrid, destinationCoords, out var destinationOnGrid))
            {
                ClearShipOnSector(simulationGrid, sourceOnGrid.AxialCoords);
                return;
            }

            // The moved copy is built from the source before the source square is cleared.
            var knockedBackShip = CreateHypotheticalShipAt(sourceOnGrid, destinationOnGrid);
            ClearShipOnSector(simulationGrid, sourceOnGrid.AxialCoords);
            simulationGrid[destinationCoords] = knockedBackShip;
        }

        /// <summary>
        /// Moves a ship within the simulated grid; when the destination coordinates are absent,
        /// nothing changes.
        /// </summary>
        private static void MoveShipOnSimulationGrid(
            Dictionary<Vector2Int, ILogicSector> simulationGrid,
            ILogicSector shipSector,
            Vector2Int destinationCoords)
        {
            // Unlike knockback, a missing destination leaves the ship where it is.
            if (!TryGetSectorOnGrid(simulationGrid, destinationCoords, out var destinationOnGrid))
                return;

            var movedShip = CreateHypotheticalShipAt(shipSector, destinationOnGrid);
            ClearShipOnSector(simulationGrid, shipSector.AxialCoords);
            simulationGrid[destinationCoords] = movedShip;
        }

        /// <summary>
        /// Replaces the sector at coords with an empty copy; absent coordinates are ignored.
        /// </summary>
        private static void ClearShipOnSector(
            Dictionary<Vector2Int, ILogicSector> simulationGrid,
            Vector2Int coords)
        {
            if (simulationGrid.TryGetValue(coords, out var sectorOnGrid))
                simulationGrid[coords] = CreateClearedSectorCopy(sectorOnGrid);
        }

        /// <summary>
        /// Copies every sector into a new dictionary of HeadlessLogicSector objects, so simulated
        /// edits replace or mark only these copies.
        /// </summary>
        private static Dictionary<Vector2Int, ILogicSector> CloneGridMap(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            var simulationGrid = new Dictionary<Vector2Int, ILogicSector>(gridMap.Count);

            foreach (var kvp in gridMap)
            {
                // Null entries are dropped, so TryGetSectorOnGrid treats those keys as absent on
                // the copy.
                if (kvp.Value == null)
                    continue;

                simulationGrid[kvp.Key] = CloneSectorForSimulation(kvp.Value);
            }

            return simulationGrid;
        }

        /// <summary>
        /// Copies terrain fields, bonus movement, ship state with its data when present, and
        /// celestial body state.
        /// </summary>
        private static HeadlessLogicSector CloneSectorForSimulation(ILogicSector source)
        {
            var cloned = new HeadlessLogicSector(
                source.AxialCoords,
                source.SectorTypeZone,
                source.CoordinateScacchistica,
                source.SurvivalTurnLimit,
                source.CanAttackOrAttaccabele,
                source.IsTeamSpawn);

            cloned.SetBonusMovement(source.BonusMovement);

            // Ship data is copied only when the source reports it; otherwise just the type and
            // faction are set.
            if (source.ShipInSector != ShipType.None)
            {
                cloned.SetShipState(source.ShipInSector, source.ShipFaction);

                if (source.GetShipData(out var shipData))
                    cloned.SetShipData(shipData);
            }

            // Planet data, when available, is used in preference to setting only the celestial
            // body type.
            if (source.CelestialBodyInSector != CelestialBodyType.None)
            {
                if (source.GetPlanetData(out var planetData))
                    cloned.SetPlanetData(planetData);
                else
                    cloned.SetCelestialBodyState(source.CelestialBodyInSector);
            }

            return cloned;
        }

        /// <summary>
        /// Builds a copy of the destination's terrain holding shipSector's ship. The destination's
        /// celestial body and ship state are not carried over.
        /// </summary>
        private static HeadlessLogicSector CreateHypotheticalShipAt(
            ILogicSector shipSector,
            ILogicSector destinationSector)
        {
            var hypotheticalSector = new HeadlessLogicSector(
                destinationSector.AxialCoords,
                destinationSector.SectorTypeZone,
                destinationSector.CoordinateScacchistica,
                destinationSector.SurvivalTurnLimit,
                destinationSector.CanAttackOrAttaccabele,
                destinationSector.IsTeamSpawn);

            hypotheticalSector.SetBonusMovement(destinationSector.BonusMovement);

            // The boolean result of GetShipData is not checked; whatever it writes to shipData is
            // passed to SetShipData.
            shipSector.GetShipData(out var shipData);
            hypotheticalSector.SetShipState(shipSector.ShipInSector, shipSector.ShipFaction);
            hypotheticalSector.SetShipData(shipData);

            return hypotheticalSector;
        }

        /// <summary>
        /// Keeps only the constructor fields and bonus movement, so ship and celestial body state
        /// are dropped from the copy.
        /// </summary>
        private static HeadlessLogicSector CreateClearedSectorCopy(ILogicSector template)
        {
            var cleared = new HeadlessLogicSector(
                template.AxialCoords,
                template.SectorTypeZone,
                template.CoordinateScacchistica,
                template.SurvivalTurnLimit,
                template.CanAttackOrAttaccabele,
                template.IsTeamSpawn);

            cleared.SetBonusMovement(template.BonusMovement);
            return cleared;
        }

        /// <summary>
        /// Collects the ships of one faction, keyed by grid coordinates. Faction.None or a null
        /// grid yields an empty map.
        /// </summary>
        private static Dictionary<Vector2Int, ILogicSector> BuildFactionShips(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Ship.Faction faction)
        {
            var ships = new Dictionary<Vector2Int, ILogicSector>();
            if (gridMap == null || faction == Ship.Faction.None)
                return ships;

            foreach (var kvp in gridMap)
            {
                var sector = kvp.Value;
                if (sector == null
                    || sector.ShipInSector == ShipType.None
                    || sector.ShipFaction != faction)
                    continue;

                ships[kvp.Key] = sector;
            }

            return ships;
        }

        /// <summary>
        /// False for a null grid, a missing key or a null entry; sector is null in each of these
        /// cases.
        /// </summary>
        private static bool TryGetSectorOnGrid(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Vector2Int coords,
            out ILogicSector sector)
        {
            sector = null;
            return gridMap != null
                && gridMap.TryGetValue(coords, out sector)
                && sector != null;
        }

        /// <summary>
        /// A defender must be a non-Mother ship of the defending faction with ship data, and a
        /// different object from motherSector.
        /// </summary>
        private static bool IsValidAllyDefender(
            ILogicSector allySector,
            ILogicSector motherSector,
            Ship.Faction defendingFaction)
        {
            return allySector != null
                && allySector.ShipInSector != ShipType.None
                && allySector.ShipInSector != ShipType.Mother
                && allySector.ShipFaction == defendingFaction
                && !ReferenceEquals(allySector, motherSector)
                && allySector.GetShipData(out _);
        }

        /// <summary>
        /// motherSector must not be null, since its faction is read directly; callers check it
        /// beforehand.
        /// </summary>
        private static bool IsValidEnemyThreatCandidate(ILogicSector enemySector, ILogicSector motherSector)
        {
            return enemySector != null
                && enemySector.ShipInSector != ShipType.None
                && enemySector.ShipFaction != motherSector.ShipFaction
                && enemySector.GetShipData(out _);
        }
    }
}
