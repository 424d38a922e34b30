/*
 * One board sector as game logic sees it: identity, axial position, zone, occupying ship and
 * faction, celestial body, distances to other sectors and rule flags. Through this interface,
 * occupancy and exposure change only through the Set methods, while the Get methods report through
 * a bool and an out value.
 */
using System.Collections.Generic;
using TelreVia.Planet;
using TelreVia.Sector;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    public interface ILogicSector
    {
        int IdSector { get; }
        string CoordinateScacchistica { get; }
        Vector2Int AxialCoords { get; }
        SectorType SectorTypeZone { get; }

        ShipType ShipInSector { get; }

        Faction ShipFaction { get; }

        CelestialBodyType CelestialBodyInSector { get; }

        List<SectorDistanceInfo> DistancesToOthers { get; }

        int BonusMovement { get; }

        bool SurvivalTurnLimit { get; }
        bool CanAttackOrAttaccabele { get; }
        bool IsTeamSpawn { get; }

        bool IsExposedToImmediateCounterattack { get; }

        void SetExposedToImmediateCounterattack(bool exposed);

        void SetShipState(ShipType shipType, Faction shipFaction);

        void SetShipData(ShipData shipData);

        bool GetShipData(out ShipData shipData);

        void SetCelestialBodyState(CelestialBodyType celestialBodyType);

        void SetPlanetData(PlanetData planetData);

        bool GetPlanetData(out PlanetData planetData);
    }
}
