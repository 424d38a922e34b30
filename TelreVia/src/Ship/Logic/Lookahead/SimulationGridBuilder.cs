/*
 * Builds and edits throwaway copies of the sector grid so move, formation and attack outcomes can
 * be scored without touching the live board. Copies are shallow: CloneGridMapForSimulation shares
 * sector objects with the source grid, and each simulated change replaces a dictionary entry with
 * a new HeadlessLogicSector, either a vacated copy of the cell or a hypothetical ship built on a
 * destination cell, instead of mutating a sector. The move builders clone, clear the source, place
 * the ship, then run the drone promotion check. Attack simulation also marks exposure on the
 * attacker and on a survivor. Cloned grids come from a per-thread pool and go back through
 * ReturnSimulationGrid; the remaining helpers filter grids by faction and test attack outcomes.
 */
using System;
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Planet;
using UnityEngine;

namespace TelreVia.Ship.Logic.Lookahead
{
    internal static class SimulationGridBuilder
    {
        /// <summary>
        /// Limit of pooled dictionaries kept per thread; grids returned once 64 are held are simply
        /// dropped.
        /// </summary>
        private const int MaxPooledSimulationGridsPerThread = 64;

        /// <summary>
        /// The leader moves first, then each surviving member in plan order, all on one grid, so
        /// each promotion check sees the moves applied before it but not later ones. Members with a
        /// null source or destination are skipped. leaderDefender exposes the leader's placed
        /// sector, after any promotion, to the caller.
        /// </summary>
        internal static Dictionary<Vector2Int, ILogicSector> BuildFormationPostMoveSimulationGrid(
            ILogicSector leaderSourceSector,
            ILogicSector leaderDestinationSector,
            FormationManager.FormationMovementPlan plan,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            out HeadlessLogicSector leaderDefender)
        {
            leaderDefender = CreateHypotheticalDefender(leaderSourceSector, leaderDestinationSector);
            Dictionary<Vector2Int, ILogicSector> simGrid = CloneGridMapForSimulation(gridMap);
            ApplyHypotheticalMoveToGrid(
                simGrid, leaderSourceSector, leaderDestinationSector, leaderDefender);
            ApplyHypotheticalDronePromotionIfNeeded(leaderDefender, simGrid);

            if (plan.SurvivingMembers != null)
            {
                foreach (FormationManager.FormationMemberMove member in plan.SurvivingMembers)
                {
                    if (member.SourceSector == null || member.DestinationSector == null)
                        continue;

                    HeadlessLogicSector memberHypo = CreateHypotheticalDefender(
                        member.SourceSector, member.DestinationSector);
                    ApplyHypotheticalMoveToGrid(
                        simGrid, member.SourceSector, member.DestinationSector, memberHypo);
                    ApplyHypotheticalDronePromotionIfNeeded(memberHypo, simGrid);
                }
            }

            return simGrid;
        }

        /// <summary>
        /// Edits the grid in place. The source is cleared only when it differs from the destination
        /// and is present, and the destination is written even if absent; placing after clearing
        /// keeps a ship that stays put from being wiped.
        /// </summary>
        internal static void ApplyHypotheticalMoveToGrid(
            Dictionary<Vector2Int, ILogicSector> simulationGrid,
            ILogicSector sourceSector,
            ILogicSector destinationSector,
            HeadlessLogicSector hypotheticalDefender)
        {
            Vector2Int sourceCoords = sourceSector.AxialCoords;
            Vector2Int destCoords = destinationSector.AxialCoords;

            if (sourceCoords != destCoords
                && simulationGrid.TryGetValue(sourceCoords, out ILogicSector clearedSource))
            {
                simulationGrid[sourceCoords] = CreateClearedSectorCopy(clearedSource);
            }

            simulationGrid[destCoords] = hypotheticalDefender;
        }

        /// <summary>
        /// Does nothing for a null grid or Faction.None. A concrete Dictionary gets new sector
        /// copies; any other read-only map has its sector instances passed straight to
        /// LogicSectorExposure.ClearForFaction.
        /// </summary>
        internal static void SimulateTurnHandoff(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction factionResumingTurn)
        {
            if (gridMap == null || factionResumingTurn == Faction.None)
                return;

            // A mutable dictionary gets copy-on-write replacements so shared sectors stay untouched.
            if (gridMap is Dictionary<Vector2Int, ILogicSector> mutableMap)
            {
                ClearExposureForFactionCopyOnWrite(mutableMap, factionResumingTurn);
            }
            else
            {
                LogicSectorExposure.ClearForFaction(gridMap.Values, factionResumingTurn);
            }
        }

        /// <summary>
        /// Per-thread key buffer: entries cannot be reassigned while the dictionary is being
        /// enumerated, so matching keys are gathered first and replaced in a second pass.
        /// </summary>
        private static readonly System.Threading.ThreadLocal<List<Vector2Int>> CowKeyScratch =
            new System.Threading.ThreadLocal<List<Vector2Int>>(() => new List<Vector2Int>(32));

        /// <summary>
        /// Replaces every ship sector of the faction with a cloned copy whose exposure
        /// is cleared or aged, leaving the original sector instances untouched.
        /// </summary>
        private static void ClearExposureForFactionCopyOnWrite(
            Dictionary<Vector2Int, ILogicSector> grid,
            Faction faction)
        {
            List<Vector2Int> keys = CowKeyScratch.Value;
            keys.Clear();
            foreach (KeyValuePair<Vector2Int, ILogicSector> entry in grid)
            {
                ILogicSector sector = entry.Value;
                if (sector == null
                    || sector.ShipFaction != faction
                    || sector.ShipInSector == ShipType.None)
                {
                    continue;
                }

                keys.Add(entry.Key);
            }

            for (int i = 0; i < keys.Count; i++)
            {
                Vector2Int key = keys[i];
                if (!grid.TryGetValue(key, out ILogicSector original) || original == null)
                    continue;

                // The copy gets the exposure change, so the sector object shared with other grids
                // keeps its state.
                HeadlessLogicSector cleared = CloneSectorForSimulation(original);
                LogicSectorExposure.ClearOrAgeExposure(cleared);
                grid[key] = cleared;
            }
        }

        /// <summary>
        /// Returns null for any null input or an invalid resolution; otherwise a pooled clone that
        /// the caller owns and should return.
        /// </summary>
        internal static Dictionary<Vector2Int, ILogicSector> BuildGridAfterHypotheticalAttack(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            AttackResolution resolution,
            bool remoteAttack)
        {
            if (attackerSector == null || targetSector == null || gridMap == null || !resolution.IsValid)
                return null;

            Dictionary<Vector2Int, ILogicSector> simulationGrid = CloneGridMapForSimulation(gridMap);
            ApplyAttackResolutionToGrid(simulationGrid, attackerSector, resolution, remoteAttack);
            return simulationGrid;
        }

        /// <summary>
        /// Steps run in a fixed order: clear a destroyed ship, move or remove the primary survivor
        /// for secondary-sector outcomes, then either clear a destroyed attacker and return before
        /// any exposure marking, or advance the attacker and mark exposure.
        /// </summary>
        internal static void ApplyAttackResolutionToGrid(
            Dictionary<Vector2Int, ILogicSector> simulationGrid,
            ILogicSector attackerSector,
            AttackResolution resolution,
            bool remoteAttack)
        {
            Vector2Int attackerCoords = attackerSector.AxialCoords;
            // With no target sector the target falls back to the attacker's own cell, so an
            // advance later finds equal coordinates and leaves that cell uncleared.
            Vector2Int targetCoords = resolution.TargetSector != null
                ? resolution.TargetSector.AxialCoords
                : attackerCoords;

            if (resolution.DestroyedShip.HasValue)
            {
                DestroyedShipInfo destroyed = resolution.DestroyedShip.Value;
                if (simulationGrid.TryGetValue(destroyed.Sector.AxialCoords, out ILogicSector clearedDestroyed))
                    simulationGrid[destroyed.Sector.AxialCoords] = CreateClearedSectorCopy(clearedDestroyed);
            }

            // The ship on the primary cell is rebuilt on the secondary cell and the primary is
            // vacated. If the secondary cell is not in the grid the ship is only removed, and with
            // no secondary sector the primary cell is just cleared.
            if (resolution.RequiresSecondarySector)
            {
                Vector2Int primaryCoords = targetCoords;
                if (resolution.SecondarySector != null)
                {
                    Vector2Int secondaryCoords = resolution.SecondarySector.AxialCoords;
                    if (simulationGrid.TryGetValue(primaryCoords, out ILogicSector survivor))
                    {
                        if (simulationGrid.ContainsKey(secondaryCoords))
                        {
                            HeadlessLogicSector secondaryHypo = CreateHypotheticalDefender(
                                survivor, resolution.SecondarySector);
                            simulationGrid[primaryCoords] = CreateClearedSectorCopy(survivor);
                            simulationGrid[secondaryCoords] = secondaryHypo;
                        }
                        else
                        {
                            simulationGrid[primaryCoords] = CreateClearedSectorCopy(survivor);
                        }
                    }
                }
                else if (simulationGrid.TryGetValue(primaryCoords, out ILogicSector onlySurvivor))
                {
                    simulationGrid[primaryCoords] = CreateClearedSectorCopy(onlySurvivor);
                }
            }

            if (resolution.IsAttackerDestroyed)
            {
                if (simulationGrid.TryGetValue(attackerCoords, out ILogicSector clearedAttacker))
                    simulationGrid[attackerCoords] = CreateClearedSectorCopy(clearedAttacker);
                return;
            }

            // Advancing needs the target cell to exist in the grid. The attacker is rebuilt from
            // attackerSector's own data on the target cell, its old cell is vacated unless it is
            // the same cell, and promotion is then checked on the new position.
            if (resolution.ShouldAdvanceAttackerIntoTarget(remoteAttack)
                && simulationGrid.TryGetValue(targetCoords, out ILogicSector finalTarget))
            {
                HeadlessLogicSector attackerOnTarget = CreateHypotheticalDefender(
                    attackerSector, resolution.TargetSector);

                if (attackerCoords != targetCoords
                    && simulationGrid.TryGetValue(attackerCoords, out ILogicSector clearedAttackerCell))
                {
                    simulationGrid[attackerCoords] = CreateClearedSectorCopy(clearedAttackerCell);
                }

                simulationGrid[targetCoords] = attackerOnTarget;
                ApplyHypotheticalDronePromotionIfNeeded(attackerOnTarget, simulationGrid);
            }

            TryMarkExposureAfterSimulatedAttack(simulationGrid, attackerSector, resolution, remoteAttack);
        }

        /// <summary>
        /// Returns early for an invalid resolution or null grid. A surviving attacker is marked on
        /// the target cell when it advanced; otherwise a fresh copy is put over its own cell first
        /// so the marking lands on a simulation-only sector.
        /// </summary>
        internal static void TryMarkExposureAfterSimulatedAttack(
            Dictionary<Vector2Int, ILogicSector> simulationGrid,
            ILogicSector attackerSector,
            AttackResolution resolution,
            bool remoteAttack)
        {
            if (!resolution.IsValid || simulationGrid == null)
                return;

            if (!resolution.IsAttackerDestroyed && attackerSector != null)
            {
                ILogicSector attackerEndSector;
                if (resolution.ShouldAdvanceAttackerIntoTarget(remoteAttack)
                    && resolution.TargetSector != null
                    && simulationGrid.TryGetValue(resolution.TargetSector.AxialCoords, out ILogicSector advancedAttacker))
                {
                    attackerEndSector = advancedAttacker;
                }
                else
                {
                    HeadlessLogicSector stayedAttacker = CreateHypotheticalDefender(attackerSector, attackerSector);
                    simulationGrid[attackerSector.AxialCoords] = stayedAttacker;
                    attackerEndSector = stayedAttacker;
                }

                LogicSectorExposure.MarkAfterAttack(attackerEndSector, attackerEndSector.ShipFaction, 0);
            }

            TryMarkSurvivorExposureAfterSimulatedAttack(simulationGrid, resolution);
        }

        private static void TryMarkSurvivorExposureAfterSimulatedAttack(
            Dictionary<Vector2Int, ILogicSector> simulationGrid,
            AttackResolution resolution)
        {
            // No survivor sector, or an empty cell at its coordinates in the grid, means nothing
            // to mark.
            ILogicSector survivorSource = LogicSectorExposure.ResolveSurvivorSector(resolution);
            if (survivorSource == null)
                return;

            if (!simulationGrid.TryGetValue(survivorSource.AxialCoords, out ILogicSector survivorOnGrid)
                || survivorOnGrid == null
                || survivorOnGrid.ShipInSector == ShipType.None)
            {
                return;
            }

            // With no knockback the survivor's entry can still be the sector shared with the
            // source grid, so it is replaced by a copy before its exposure is marked.
            if (resolution.Outcome == AttackOutcomeKind.SurvivedNoKnockback)
            {
                HeadlessLogicSector survivor = CreateHypotheticalDefender(survivorOnGrid, survivorOnGrid);
                simulationGrid[survivorSource.AxialCoords] = survivor;
                survivorOnGrid = survivor;
            }

            LogicSectorExposure.MarkAfterAttack(survivorOnGrid, survivorOnGrid.ShipFaction, 1);
        }

        /// <summary>
        /// Every faction other than Red maps to Red, so Faction.None also yields Red.
        /// </summary>
        internal static Faction OppositeFaction(Faction faction)
        {
            return faction == Faction.Red ? Faction.Blue : Faction.Red;
        }

        /// <summary>
        /// Takes the faction of the first enemy sector that has one, in the dictionary's
        /// enumeration order, falling back to the opposite of the defender's faction; Faction.None
        /// only when both are unknown. A null enemyPositions throws on the foreach.
        /// </summary>
        internal static Faction ResolveEnemyFaction(
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            Faction defenderFaction)
        {
            foreach (ILogicSector sector in enemyPositions.Values)
            {
                if (sector != null && sector.ShipFaction != Faction.None)
                    return sector.ShipFaction;
            }

            if (defenderFaction != Faction.None)
                return OppositeFaction(defenderFaction);

            return Faction.None;
        }

        internal static Dictionary<Vector2Int, ILogicSector> BuildFactionPositions(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction)
        {
            Dictionary<Vector2Int, ILogicSector> positions = new Dictionary<Vector2Int, ILogicSector>();
            FillFactionPositions(gridMap, faction, positions);
            return positions;
        }

        /// <summary>
        /// positionsOut is cleared before the input checks, so a null grid or Faction.None leaves
        /// it empty rather than stale; a null positionsOut is ignored.
        /// </summary>
        internal static void FillFactionPositions(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            Dictionary<Vector2Int, ILogicSector> positionsOut)
        {
            if (positionsOut == null)
                return;

            positionsOut.Clear();

            if (gridMap == null || faction == Faction.None)
                return;

            foreach (KeyValuePair<Vector2Int, ILogicSector> entry in gridMap)
            {
                ILogicSector sector = entry.Value;
                if (sector == null
                    || sector.ShipInSector == ShipType.None
                    || sector.ShipFaction != faction)
                {
                    continue;
                }

                positionsOut[entry.Key] = sector;
            }
        }

        /// <summary>
        /// Lazy iterator: the checks and the scan run only when the result is enumerated, against
        /// the grid as it is at that time.
        /// </summary>
        internal static IEnumerable<ILogicSector> EnumerateFactionShips(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction)
        {
            if (gridMap == null || faction == Faction.None)
                yield break;

            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector != null
                    && sector.ShipInSector != ShipType.None
                    && sector.ShipFaction == faction)
                {
                    yield return sector;
                }
            }
        }

        /// <summary>
        /// Builds the cell's terrain, zone flags and bonus movement from destinationSector, then
        /// puts shipSector's ship type, faction and ship data on it; passing the same sector twice
        /// gives a standalone copy of a ship where it stands.
        /// </summary>
        internal static HeadlessLogicSector CreateHypotheticalDefender(
            ILogicSector shipSector,
            ILogicSector destinationSector)
        {
            HeadlessLogicSector hypothetical = new HeadlessLogicSector(
                destinationSector.AxialCoords,
                destinationSector.SectorTypeZone,
                destinationSector.CoordinateScacchistica,
                destinationSector.SurvivalTurnLimit,
                destinationSector.CanAttackOrAttaccabele,
                destinationSector.IsTeamSpawn);

            hypothetical.SetBonusMovement(destinationSector.BonusMovement);
            shipSector.GetShipData(out ShipData shipData);
            hypothetical.SetShipState(shipSector.ShipInSector, shipSector.ShipFaction);
            hypothetical.SetShipData(shipData);
            return hypothetical;
        }

        /// <summary>
        /// Same result as cloning and then calling ApplyHypotheticalMoveToGrid followed by the
        /// promotion check; the caller supplies the placed sector, usually from
        /// CreateHypotheticalDefender.
        /// </summary>
        internal static Dictionary<Vector2Int, ILogicSector> BuildGridAfterHypotheticalMove(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            HeadlessLogicSector hypotheticalDefender)
        {
            Dictionary<Vector2Int, ILogicSector> simulationGrid = CloneGridMapForSimulation(gridMap);
            Vector2Int sourceCoords = shipSector.AxialCoords;
            Vector2Int destCoords = destinationSector.AxialCoords;

            if (sourceCoords != destCoords
                && simulationGrid.TryGetValue(sourceCoords, out ILogicSector clearedSource))
            {
                simulationGrid[sourceCoords] = CreateClearedSectorCopy(clearedSource);
            }

            simulationGrid[destCoords] = hypotheticalDefender;
            ApplyHypotheticalDronePromotionIfNeeded(hypotheticalDefender, simulationGrid);
            return simulationGrid;
        }

        /// <summary>
        /// Null gives null. Ship state and data are copied only when a ship is present; a celestial
        /// body takes its planet data when it can be read, otherwise only its body type.
        /// </summary>
        internal static HeadlessLogicSector CloneSectorForSimulation(ILogicSector source)
        {
            if (source == null)
                return null;

            HeadlessLogicSector sector = new HeadlessLogicSector(
                source.AxialCoords,
                source.SectorTypeZone,
                source.CoordinateScacchistica,
                source.SurvivalTurnLimit,
                source.CanAttackOrAttaccabele,
                source.IsTeamSpawn);

            sector.SetBonusMovement(source.BonusMovement);

            if (source.ShipInSector != ShipType.None)
            {
                sector.SetShipState(source.ShipInSector, source.ShipFaction);
                if (source.GetShipData(out ShipData shipData))
                    sector.SetShipData(shipData);
            }

            if (source.CelestialBodyInSector != CelestialBodyType.None)
            {
                if (source.GetPlanetData(out var planetData))
                    sector.SetPlanetData(planetData);
                else
                    sector.SetCelestialBodyState(source.CelestialBodyInSector);
            }

            return sector;
        }

        /// <summary>
        /// One stack per thread, so pooled grids are never shared between threads; a grid returned
        /// on another thread joins that thread's pool.
        /// </summary>
        private static readonly System.Threading.ThreadLocal<Stack<Dictionary<Vector2Int, ILogicSector>>>
            SimulationGridPool =
                new System.Threading.ThreadLocal<Stack<Dictionary<Vector2Int, ILogicSector>>>(
                    () => new Stack<Dictionary<Vector2Int, ILogicSector>>(16));

        /// <summary>
        /// Null grid gives null. Null entries are dropped, so the clone can have fewer keys than
        /// the source; writes to the clone replace entries and leave the source dictionary
        /// unchanged.
        /// </summary>
        internal static Dictionary<Vector2Int, ILogicSector> CloneGridMapForSimulation(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (gridMap == null)
                return null;

            Stack<Dictionary<Vector2Int, ILogicSector>> pool = SimulationGridPool.Value;
            Dictionary<Vector2Int, ILogicSector> simulationGrid = pool.Count > 0
                ? pool.Pop()
                : new Dictionary<Vector2Int, ILogicSector>(gridMap.Count);

            // A popped grid should already be empty, but clearing here keeps a grid that was
            // pushed with leftovers from leaking old entries.
            simulationGrid.Clear();

            foreach (KeyValuePair<Vector2Int, ILogicSector> entry in gridMap)
            {
                ILogicSector sector = entry.Value;
                if (sector == null)
                    continue;

                // Sectors are shared with the source grid; simulated changes
                // replace entries with new copies instead of mutating them.
                simulationGrid[entry.Key] = sector;
            }

            return simulationGrid;
        }

        /// <summary>
        /// The grid is emptied at once and may be handed out by the next clone call on this thread,
        /// so the caller must not use it afterwards.
        /// </summary>
        internal static void ReturnSimulationGrid(Dictionary<Vector2Int, ILogicSector> grid)
        {
            if (grid == null)
                return;

            grid.Clear();
            Stack<Dictionary<Vector2Int, ILogicSector>> pool = SimulationGridPool.Value;
            if (pool.Count < MaxPooledSimulationGridsPerThread)
                pool.Push(grid);
        }

        internal static void ApplyHypotheticalDronePromotionIfNeeded(
            HeadlessLogicSector shipOnGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            PromotionRules.TryApplyHypotheticalDronePromotion(shipOnGrid, gridMap);
        }

        /// <summary>
        /// Keeps the cell's terrain, zone flags and bonus movement but no ship or celestial body,
        /// standing for a vacated cell.
        /// </summary>
        internal static HeadlessLogicSector CreateClearedSectorCopy(ILogicSector template)
        {
            HeadlessLogicSector cleared = new HeadlessLogicSector(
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
        /// Compares by coordinates, not by reference, because entries in the list can be different
        /// instances from those in the grid.
        /// </summary>
        internal static bool IsCoordsInAttackableList(
            Vector2Int coords,
            List<ILogicSector> attackableSectors)
        {
            if (attackableSectors == null)
                return false;

            foreach (ILogicSector sector in attackableSectors)
            {
                if (sector != null && sector.AxialCoords == coords)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Lethal only when the destroyed target, or the ship destroyed in an escort sacrifice,
        /// sits at defenderCoords; invalid resolutions and every other outcome give false.
        /// </summary>
        internal static bool IsLethalAttackOutcomeForDefender(
            AttackResolution resolution,
            Vector2Int defenderCoords)
        {
            if (!resolution.IsValid)
                return false;

            if (resolution.Outcome == AttackOutcomeKind.TargetDestroyed)
            {
                return resolution.TargetSector != null
                    && resolution.TargetSector.AxialCoords == defenderCoords;
            }

            if (resolution.Outcome == AttackOutcomeKind.EscortSacrificed
                && resolution.HasDestroyedShip)
            {
                DestroyedShipInfo destroyed = resolution.DestroyedShip.Value;
                return destroyed.Sector != null
                    && destroyed.Sector.AxialCoords == defenderCoords;
            }

            return false;
        }
    }
}
