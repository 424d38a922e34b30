/*
 * Tracks ships standing on sectors whose SurvivalTurnLimit flag is set, and destroys those whose
 * owner lets a full turn of their own end without moving them off. Callers report moves and
 * attacks as they happen, then call ResolveEndTurnSurvivalLimit as each faction's turn ends.
 * MustMoveThisTurnOrBeDestroyed reads the same records for the current turn. A ship that arrives
 * on its owner's turn gets one grace turn end: the first end-turn pass arms its record, and the
 * next destroys the ship if it is still there. Records are keyed only by coordinates, so each pass
 * rechecks the live grid before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// 记录停留在生存回合限制六边形上的舰船：所属方须在其回合结束前驶离，否则被摧毁。
    /// </summary>
    public sealed class HazardStayTracker
    {
        /// <summary>
        /// One record per occupied hazard sector, keyed by axial coordinates. A record goes stale
        /// when the sector's current ship or faction no longer matches it, and stale records are
        /// dropped lazily.
        /// </summary>
        private readonly Dictionary<Vector2Int, HazardStayState> _hazardStayByCoords = new Dictionary<Vector2Int, HazardStayState>();

        public bool MustMoveThisTurnOrBeDestroyed(ILogicSector sector)
        {
            if (sector == null || sector.ShipInSector == ShipType.None)
            {
                return false;
            }

            if (!_hazardStayByCoords.TryGetValue(sector.AxialCoords, out HazardStayState hazardStay))
            {
                return false;
            }

            // A record whose owner differs from the ship now in the sector is stale and does not
            // count. Example: a faction A ship that stayed through A's turn end holds (A, must
            // move, not moved), so this returns true until it leaves.
            return hazardStay.OwnerFaction == sector.ShipFaction && hazardStay.MustMoveByEndOfOwnerTurn && !hazardStay.HasMovedThisTurn;
        }

        public void UpdateAfterMove(ILogicSector sourceSector, ILogicSector destinationSector, Faction movingFaction, Faction currentTurnFaction)
        {
            if (sourceSector != null)
            {
                // The source record is removed whatever it held, because the ship is no longer
                // there.
                _hazardStayByCoords.Remove(sourceSector.AxialCoords);
            }

            // A ship moved on its own turn is recorded as already moved and not yet required to
            // leave, so it survives the coming turn end. A ship moved during another faction's
            // turn must leave by the end of its owner's next turn.
            RegisterStay(destinationSector, movingFaction, movingFaction == currentTurnFaction, currentTurnFaction);
        }

        public void UpdateAfterAttack(AttackResolution attackResolution, Faction defendingFaction, Faction currentTurnFaction)
        {
            if (attackResolution.TargetSector == null)
            {
                return;
            }

            // If the attack destroyed a ship, the record at the destroyed ship's sector is
            // removed; otherwise the target's record is removed.
            if (attackResolution.DestroyedShip.HasValue)
            {
                DestroyedShipInfo destroyedShip = attackResolution.DestroyedShip.Value;
                _hazardStayByCoords.Remove(destroyedShip.Sector.AxialCoords);
            }
            else
            {
                _hazardStayByCoords.Remove(attackResolution.TargetSector.AxialCoords);
            }

            if (attackResolution.Outcome == AttackOutcomeKind.ShieldKnockback)
            {
                // A knocked-back defender is registered as a new stay at SecondarySector. When the
                // defender is not the faction whose turn it is, it must leave by the end of its
                // own next turn.
                RegisterStay(attackResolution.SecondarySector, defendingFaction, defendingFaction == currentTurnFaction, currentTurnFaction);
            }
        }

        /// <summary>
        /// 行动方回合结束：摧毁未按期驶离的舰船，并将该方其余停留记录标记为须在下个回合驶离。
        /// </summary>
        public List<ILogicSector> ResolveEndTurnSurvivalLimit(
            Faction endingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Action<Vector2Int, Faction> removeShip,
            Action<Faction, ShipType> onShipDestroyed)
        {
            List<ILogicSector> destroyedHazardSectors = new List<ILogicSector>();
            // With no records or no grid there is nothing to check, so an empty list is returned.
            if (_hazardStayByCoords.Count == 0 || gridMap == null)
            {
                return destroyedHazardSectors;
            }

            // Keys are snapshotted and removals deferred to keysToRemove, so the dictionary is not
            // changed while it is being enumerated.
            List<Vector2Int> stayKeys = _hazardStayByCoords.Keys.ToList();
            List<Vector2Int> keysToRemove = new List<Vector2Int>();
            foreach (Vector2Int coords in stayKeys)
            {
                HazardStayState entry = _hazardStayByCoords[coords];
                if (entry.OwnerFaction != endingFaction)
                {
                    continue;
                }

                // A record is discarded without destroying anything when its sector is gone, has
                // lost the hazard flag, is empty, or now holds another faction's ship.
                if (!TryGetTrackedHazardSector(coords, endingFaction, gridMap, out ILogicSector trackedSector))
                {
                    keysToRemove.Add(coords);
                    continue;
                }

                if (entry.MustMoveByEndOfOwnerTurn && !entry.HasMovedThisTurn)
                {
                    // Type and faction are read before SetShipState clears the sector, because
                    // both callbacks need them.
                    ShipType shipType = trackedSector.ShipInSector;
                    Faction faction = trackedSector.ShipFaction;
                    trackedSector.SetShipState(ShipType.None, Faction.None);
                    removeShip?.Invoke(coords, faction);
                    destroyedHazardSectors.Add(trackedSector);
                    keysToRemove.Add(coords);
                    onShipDestroyed?.Invoke(faction, shipType);
                }
            }

            foreach (Vector2Int key in keysToRemove)
            {
                _hazardStayByCoords.Remove(key);
            }

            // Every record of the ending faction that survived the first pass is armed here. Ships
            // exempt at this turn end, having moved on their own turn, are then destroyed at the
            // owner's next turn end unless they leave.
            foreach (Vector2Int coords in _hazardStayByCoords.Keys.ToList())
            {
                HazardStayState entry = _hazardStayByCoords[coords];
                if (entry.OwnerFaction != endingFaction)
                {
                    continue;
                }

                if (!TryGetTrackedHazardSector(coords, endingFaction, gridMap, out _))
                {
                    _hazardStayByCoords.Remove(coords);
                    continue;
                }

                _hazardStayByCoords[coords] = new HazardStayState(endingFaction, mustMove: true, hasMoved: false);
            }

            return destroyedHazardSectors;
        }

        private void RegisterStay(ILogicSector sector, Faction ownerFaction, bool hasMovedThisTurn, Faction currentTurnFaction)
        {
            if (sector == null || ownerFaction == Faction.None)
            {
                return;
            }

            // A stay on a non-hazard sector removes any record at those coordinates instead of
            // adding one.
            if (!sector.SurvivalTurnLimit)
            {
                _hazardStayByCoords.Remove(sector.AxialCoords);
                return;
            }

            bool mustMoveByEndOfOwnerTurn = ownerFaction != currentTurnFaction;
            _hazardStayByCoords[sector.AxialCoords] = new HazardStayState(ownerFaction, mustMoveByEndOfOwnerTurn, hasMovedThisTurn);
        }

        /// <summary>
        /// Confirms the grid still has a hazard sector at coords holding a ship of ownerFaction;
        /// trackedSector is null when this returns false.
        /// </summary>
        private static bool TryGetTrackedHazardSector(
            Vector2Int coords,
            Faction ownerFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            out ILogicSector trackedSector)
        {
            trackedSector = null;
            if (!gridMap.TryGetValue(coords, out ILogicSector sector))
            {
                return false;
            }

            if (!sector.SurvivalTurnLimit || sector.ShipInSector == ShipType.None || sector.ShipFaction != ownerFaction)
            {
                return false;
            }

            trackedSector = sector;
            return true;
        }

        private readonly struct HazardStayState
        {
            public Faction OwnerFaction { get; }
            public bool MustMoveByEndOfOwnerTurn { get; }
            public bool HasMovedThisTurn { get; }

            public HazardStayState(Faction owner, bool mustMove, bool hasMoved)
            {
                OwnerFaction = owner;
                MustMoveByEndOfOwnerTurn = mustMove;
                HasMovedThisTurn = hasMoved;
            }
        }
    }
}
