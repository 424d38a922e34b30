/*
 * Keeps one sector's state in plain fields: fixed coordinates and zone, the ship and its faction,
 * and the celestial body with optional planet data. It also holds a movement bonus, combat and
 * spawn flags, and a distance table filled from outside. Ship data and planet data each sit beside
 * a presence flag, and setting the ship type or the body to None clears the matching data.
 * Exposure to counterattack is not stored on the sector; it is read and written through
 * LogicSectorExposure.
 */
using System.Collections.Generic;
using TelreVia.Planet;
using TelreVia.Ship;
using TelreVia.Sector;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// In-memory sector without scene/UI components.
    /// </summary>
    public sealed class HeadlessLogicSector : ILogicSector
    {
        private bool _hasShipData;
        private ShipData _shipData;
        private bool _hasPlanetData;
        private PlanetData _planetData;

        public HeadlessLogicSector(
            Vector2Int axialCoords,
            SectorType sectorType = SectorType.Neutral,
            string coordinate = "",
            bool survivalTurnLimit = false,
            bool canAttackOrAttaccabele = true,
            bool isTeamSpawn = false)
        {
            AxialCoords = axialCoords;
            SectorTypeZone = sectorType;
            // A null or empty coordinate falls back to "x,y" built from the axial coordinates, so
            // (3,-2) gives "3,-2".
            CoordinateScacchistica = string.IsNullOrEmpty(coordinate)
                ? $"{axialCoords.x},{axialCoords.y}"
                : coordinate;
            ShipInSector = ShipType.None;
            ShipFaction = Faction.None;
            CelestialBodyInSector = CelestialBodyType.None;
            SurvivalTurnLimit = survivalTurnLimit;
            CanAttackOrAttaccabele = canAttackOrAttaccabele;
            IsTeamSpawn = isTeamSpawn;
        }

        public int IdSector { get; }
        public string CoordinateScacchistica { get; }
        public Vector2Int AxialCoords { get; }
        public SectorType SectorTypeZone { get; }
        public ShipType ShipInSector { get; private set; }
        public Faction ShipFaction { get; private set; }
        public CelestialBodyType CelestialBodyInSector { get; private set; }
        public int BonusMovement { get; private set; }
        public bool SurvivalTurnLimit { get; private set; }
        public bool CanAttackOrAttaccabele { get; private set; }
        public bool IsTeamSpawn { get; private set; }
        public bool IsExposedToImmediateCounterattack =>
            LogicSectorExposure.IsExposed(this);

        public void SetExposedToImmediateCounterattack(bool exposed) =>
            LogicSectorExposure.SetExposed(this, exposed, 0);
        /// <summary>
        /// Stays null until SetDistancesToOthers is called; after that it holds the same list
        /// reference that was passed in.
        /// </summary>
        public List<SectorDistanceInfo> DistancesToOthers { get; private set; }

        public void SetDistancesToOthers(List<SectorDistanceInfo> distances)
        {
            DistancesToOthers = distances;
        }

        /// <summary>
        /// Clearing the ship with ShipType.None also drops its data, so GetShipData then returns
        /// false. Any other type keeps the earlier data until SetShipData replaces it.
        /// </summary>
        public void SetShipState(ShipType shipType, Faction shipFaction)
        {
            ShipInSector = shipType;
            ShipFaction = shipFaction;
            if (shipType == ShipType.None)
            {
                _hasShipData = false;
                _shipData = default;
            }
        }

        public void SetShipData(ShipData shipData)
        {
            _shipData = shipData;
            _hasShipData = true;
        }

        /// <summary>
        /// Returns the presence flag; when the flag is false, the out value is the default
        /// ShipData.
        /// </summary>
        public bool GetShipData(out ShipData shipData)
        {
            shipData = _shipData;
            return _hasShipData;
        }

        public void SetCelestialBodyState(CelestialBodyType celestialBodyType)
        {
            CelestialBodyInSector = celestialBodyType;
            if (celestialBodyType == CelestialBodyType.None)
            {
                _hasPlanetData = false;
                _planetData = default;
            }
        }

        /// <summary>
        /// Also takes the body type from planetData.type, so after this call the body type and the
        /// stored data agree.
        /// </summary>
        public void SetPlanetData(PlanetData planetData)
        {
            _planetData = planetData;
            _hasPlanetData = true;
            CelestialBodyInSector = planetData.type;
        }

        /// <summary>
        /// The body type is checked first, so data stored by SetPlanetData with type None is still
        /// reported as absent.
        /// </summary>
        public bool GetPlanetData(out PlanetData planetData)
        {
            if (CelestialBodyInSector == CelestialBodyType.None)
            {
                planetData = default;
                return false;
            }

            if (_hasPlanetData)
            {
                planetData = _planetData;
                return true;
            }

            planetData = default;
            return false;
        }

        /// <summary>
        /// Unlike SetPlanetData, this takes the body type from the argument rather than from
        /// planetData.type. Passing no data for a non-None body keeps any planet data stored
        /// earlier.
        /// </summary>
        public void SetCelestialBody(CelestialBodyType celestialBodyType, PlanetData? planetData = null)
        {
            SetCelestialBodyState(celestialBodyType);
            if (planetData.HasValue)
            {
                _hasPlanetData = true;
                _planetData = planetData.Value;
                return;
            }

            if (celestialBodyType == CelestialBodyType.None)
            {
                _hasPlanetData = false;
                _planetData = default;
            }
        }

        public void SetBonusMovement(int bonusMovement) => BonusMovement = bonusMovement;

        public void SetSurvivalTurnLimit(bool survivalTurnLimit) => SurvivalTurnLimit = survivalTurnLimit;

        public void SetCanAttackOrAttaccabele(bool canAttackOrAttaccabele) => CanAttackOrAttaccabele = canAttackOrAttaccabele;

        public void SetIsTeamSpawn(bool isTeamSpawn) => IsTeamSpawn = isTeamSpawn;
    }
}
