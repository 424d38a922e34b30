/*
 * Wraps an ILogicSector and forwards every property and method to it, holding no state of its own,
 * so writes through the adapter go to the wrapped sector. ToLogicMap builds a fresh dictionary
 * from a map of sectors.
 */
using System.Collections.Generic;
using UnityEngine;
using TelreVia.Planet;
using TelreVia.Sector;
using TelreVia.Ship;

namespace TelreVia.Logic
{
    // Pass-through ILogicSector wrapper that forwards every member to the wrapped sector.
    public sealed class RuntimeSectorLogicAdapter : ILogicSector
    {
        private readonly ILogicSector _sector;

        public RuntimeSectorLogicAdapter(ILogicSector sector)
        {
            _sector = sector;
        }

        public int IdSector => _sector.IdSector;
        public string CoordinateScacchistica => _sector.CoordinateScacchistica;
        public Vector2Int AxialCoords => _sector.AxialCoords;
        public SectorType SectorTypeZone => _sector.SectorTypeZone;
        public ShipType ShipInSector => _sector.ShipInSector;
        public Faction ShipFaction => _sector.ShipFaction;
        public CelestialBodyType CelestialBodyInSector => _sector.CelestialBodyInSector;
        public int BonusMovement => _sector.BonusMovement;
        public bool SurvivalTurnLimit => _sector.SurvivalTurnLimit;
        public bool CanAttackOrAttaccabele => _sector.CanAttackOrAttaccabele;
        public bool IsTeamSpawn => _sector.IsTeamSpawn;

        public bool IsExposedToImmediateCounterattack => _sector.IsExposedToImmediateCounterattack;
        /// <summary>
        /// The flag goes straight to the wrapped sector's own setter, not through ShipData as
        /// LogicSectorExposure does.
        /// </summary>
        public void SetExposedToImmediateCounterattack(bool exposed) => _sector.SetExposedToImmediateCounterattack(exposed);

        /// <summary>
        /// Pass-through to the wrapped sector.
        /// </summary>
        public List<SectorDistanceInfo> DistancesToOthers => _sector.DistancesToOthers;

        public void SetShipState(ShipType shipType, Faction shipFaction)
            => _sector.SetShipState(shipType, shipFaction);

        public void SetShipData(ShipData shipData) => _sector.SetShipData(shipData);
        /// <summary>
        /// Both the bool and the out value come directly from the wrapped sector.
        /// </summary>
        public bool GetShipData(out ShipData shipData) => _sector.GetShipData(out shipData);

        public void SetCelestialBodyState(CelestialBodyType celestialBodyType)
            => _sector.SetCelestialBodyState(celestialBodyType);

        public void SetPlanetData(PlanetData planetData) => _sector.SetPlanetData(planetData);
        public bool GetPlanetData(out PlanetData planetData) => _sector.GetPlanetData(out planetData);

        public static IReadOnlyDictionary<Vector2Int, ILogicSector> ToLogicMap(
            IReadOnlyDictionary<Vector2Int, ILogicSector> runtimeMap)
        {
            // Each call builds a new dictionary whose values are the same sector objects, not
            // wrapped in adapters. Adding or removing keys on the result leaves runtimeMap
            // unchanged.
            var map = new Dictionary<Vector2Int, ILogicSector>();
            // A null map gives an empty dictionary rather than null.
            if (runtimeMap == null) return map;
            foreach (var kv in runtimeMap)
                map[kv.Key] = kv.Value;
            return map;
        }
    }
}
