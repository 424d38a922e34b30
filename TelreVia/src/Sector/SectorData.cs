/*
 * Serializable data describing one sector's grid position, contents and rules, with precomputed
 * distance entries to other sectors.
 */
using System.Collections.Generic;
using TelreVia.Planet;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Sector
{
    [System.Serializable]
    public struct SectorDistanceInfo
    {
        public int targetIdSector;
        public Vector2Int targetAxialCoords;
        public int distance;

        public SectorDistanceInfo(int id, Vector2Int coords, int dist)
        {
            targetIdSector = id;
            targetAxialCoords = coords;
            distance = dist;
        }
    }

    [System.Serializable]
    public struct SectorData
    {
        public int idSector;
        public string coordinateID;
        public Vector2Int axialCoords;
        public int distanzaRadiale;
        /// <summary>
        /// Derived third cube coordinate: axial (q, r) = (2, -1) gives -2 + 1 = -1, so q + r +
        /// sector always sums to zero.
        /// </summary>
        public int sector => -axialCoords.x - axialCoords.y;
        public SectorType sectorType;
        public ShipType shipInSector;
        public CelestialBodyType celestialBodyInSector;
        public Faction shipFaction;
        public bool isTeamSpawn;

        public int bonusMovement;
        public bool survivalTurnLimit;
        public bool canAttackOrAttackable;
        /// <summary>
        /// NonSerialized, so it is never saved with the asset; it stays null until assigned at
        /// runtime.
        /// </summary>
        [System.NonSerialized]
        public List<SectorDistanceInfo> distancesToOthers;
    }
}
