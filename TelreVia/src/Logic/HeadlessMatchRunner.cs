/*
 * Drives a hand-built match one click at a time, without scene objects. The runner owns empty
 * grid, ship and planet dictionaries and passes them to a new MatchManager when it is constructed;
 * AddSector and PlaceShip later fill those same instances. ClickSector and RunEpisode forward
 * clicks to the match and reduce each outcome to a HeadlessClickResult. ExportSnapshot copies the
 * turn, the selection and each sector's visible state into serializable classes, which the JSON
 * methods convert with Unity's JsonUtility.
 */
using System;
using System.Collections.Generic;
using TelreVia.Planet;
using TelreVia.Sector;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// A single click on the board, identified only by its axial coordinates.
    /// </summary>
    [Serializable]
    public struct HeadlessAction
    {
        public Vector2Int AxialCoords;

        public HeadlessAction(Vector2Int axialCoords)
        {
            AxialCoords = axialCoords;
        }
    }

    /// <summary>
    /// A flattened copy of one sector, where Q and R carry the axial x and y.
    /// </summary>
    [Serializable]
    public sealed class HeadlessSectorSnapshot
    {
        public string Coordinate;
        public int Q;
        public int R;
        public SectorType SectorType;
        public ShipType ShipType;
        public Faction ShipFaction;
        public CelestialBodyType CelestialBody;
    }

    [Serializable]
    public sealed class HeadlessBoardSnapshot
    {
        public string MatchId;
        public Faction CurrentTurnFaction;
        public Vector2Int? SelectedShip;
        public Vector2Int? SelectedMovementTarget;
        public List<HeadlessSectorSnapshot> Sectors = new List<HeadlessSectorSnapshot>();
    }

    /// <summary>
    /// Runs a logic-only match loop without scene MonoBehaviours.
    /// </summary>
    public sealed class HeadlessMatchRunner
    {
        private readonly Dictionary<Vector2Int, ILogicSector> _gridMap = new Dictionary<Vector2Int, ILogicSector>();
        private readonly Dictionary<Vector2Int, ILogicSector> _shipPositionsRed = new Dictionary<Vector2Int, ILogicSector>();
        private readonly Dictionary<Vector2Int, ILogicSector> _shipPositionsBlue = new Dictionary<Vector2Int, ILogicSector>();
        private readonly Dictionary<Vector2Int, ILogicSector> _planetPositions = new Dictionary<Vector2Int, ILogicSector>();

        public HeadlessMatchRunner(Faction startingFaction = Faction.Red, string matchId = null)
        {
            string id = string.IsNullOrWhiteSpace(matchId) ? Guid.NewGuid().ToString() : matchId;

            // No ship catalog is given to the match; each ship's data arrives through PlaceShip
            // instead.
            Match = new MatchManager(
                id,
                startingFaction,
                _gridMap,
                _shipPositionsRed,
                _shipPositionsBlue,
                _planetPositions,
                null);
        }

        public MatchManager Match { get; }

        public IReadOnlyDictionary<Vector2Int, ILogicSector> GridMap => _gridMap;

        /// <summary>
        /// A sector already at these coordinates is replaced in the grid map, and the ship maps are
        /// left untouched. The new sector is never a team spawn.
        /// </summary>
        public HeadlessLogicSector AddSector(
            Vector2Int axialCoords,
            SectorType sectorType = SectorType.Neutral,
            string coordinate = "",
            bool survivalTurnLimit = false,
            bool canAttackOrAttaccabele = true)
        {
            HeadlessLogicSector sector = new HeadlessLogicSector(
                axialCoords,
                sectorType,
                coordinate,
                survivalTurnLimit,
                canAttackOrAttaccabele);

            _gridMap[axialCoords] = sector;
            return sector;
        }

        /// <summary>
        /// Returns false, changing nothing, when the coordinates have no sector. The sector's old
        /// entry is removed from its current faction map first, so replacing a red ship with a blue
        /// one leaves the sector only in the blue map. A Faction.None ship ends up in neither map.
        /// </summary>
        public bool PlaceShip(Vector2Int axialCoords, ShipType shipType, Faction faction, ShipData shipData)
        {
            if (!_gridMap.TryGetValue(axialCoords, out ILogicSector sector))
            {
                return false;
            }

            if (sector.ShipFaction == Faction.Red)
            {
                _shipPositionsRed.Remove(sector.AxialCoords);
            }
            else if (sector.ShipFaction == Faction.Blue)
            {
                _shipPositionsBlue.Remove(sector.AxialCoords);
            }

            sector.SetShipState(shipType, faction);
            sector.SetShipData(shipData);

            if (faction == Faction.Red)
            {
                _shipPositionsRed[axialCoords] = sector;
            }
            else if (faction == Faction.Blue)
            {
                _shipPositionsBlue[axialCoords] = sector;
            }

            return true;
        }

        /// <summary>
        /// Every click goes through single selection mode. Unknown coordinates are rejected without
        /// consulting the match. A committed result becomes a move or an attack, and anything
        /// neither rejected nor committed, such as picking a ship, is reported as Selected.
        /// </summary>
        public HeadlessClickResult ClickSector(Vector2Int axialCoords, bool remoteAttack)
        {
            if (!_gridMap.TryGetValue(axialCoords, out ILogicSector sector))
            {
                return HeadlessClickResult.Rejected;
            }

            MatchCommitResult result = Match.ResolveClickOnSector(sector, singleSelectionMode: true, remoteAttack);
            if (result.IsRejected)
            {
                return HeadlessClickResult.Rejected;
            }

            if (result.IsCommitted)
            {
                return result.IsMovement
                    ? HeadlessClickResult.MoveCommitted
                    : HeadlessClickResult.AttackCommitted;
            }

            return HeadlessClickResult.Selected;
        }

        /// <summary>
        /// Returns one result per action, in input order. Rejected clicks do not stop the run, and
        /// a null sequence yields an empty list.
        /// </summary>
        public List<HeadlessClickResult> RunEpisode(IEnumerable<HeadlessAction> actions, bool remoteAttack)
        {
            List<HeadlessClickResult> results = new List<HeadlessClickResult>();
            if (actions == null)
            {
                return results;
            }

            foreach (HeadlessAction action in actions)
            {
                results.Add(ClickSector(action.AxialCoords, remoteAttack));
            }

            return results;
        }

        public HeadlessBoardSnapshot ExportSnapshot()
        {
            HeadlessBoardSnapshot snapshot = new HeadlessBoardSnapshot
            {
                MatchId = Match.MatchID,
                CurrentTurnFaction = Match.CurrentTurnFaction,
                SelectedShip = Match.SelectedShip?.AxialCoords,
                SelectedMovementTarget = Match.SelectedMovementTarget?.AxialCoords
            };

            // Sector order follows the grid dictionary's enumeration, not the coordinates.
            foreach (KeyValuePair<Vector2Int, ILogicSector> pair in _gridMap)
            {
                ILogicSector sector = pair.Value;
                snapshot.Sectors.Add(new HeadlessSectorSnapshot
                {
                    Coordinate = sector.CoordinateScacchistica,
                    Q = sector.AxialCoords.x,
                    R = sector.AxialCoords.y,
                    SectorType = sector.SectorTypeZone,
                    ShipType = sector.ShipInSector,
                    ShipFaction = sector.ShipFaction,
                    CelestialBody = sector.CelestialBodyInSector
                });
            }

            return snapshot;
        }

        public string ExportSnapshotJson(bool prettyPrint = false)
        {
            return JsonUtility.ToJson(ExportSnapshot(), prettyPrint);
        }

        /// <summary>
        /// Null, empty or whitespace input returns null without calling JsonUtility.
        /// </summary>
        public static HeadlessBoardSnapshot ImportSnapshotJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            return JsonUtility.FromJson<HeadlessBoardSnapshot>(json);
        }
    }
}
