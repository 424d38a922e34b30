/*
 * Per-cell MonoBehaviour implementing ILogicSector, with its logical state held in a SectorData
 * struct. Awake caches the required view and selection components, then copies the inspector
 * fields into that struct. Setup then supplies references, ids and coordinates. The ship and
 * planet setters keep the struct, the cached ship or planet data, and the view's visuals and
 * coordinate text in step.
 */
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Planet;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Sector
{
    [RequireComponent(typeof(SectorView), typeof(SectorSelectionPresenter))]
    public class SectorPrefab : MonoBehaviour, ILogicSector
    {
        [Header("Sector property")]
        [SerializeField] SectorType sectorType;
        [SerializeField] bool isTeamSpawn = false;
        [SerializeField] int bonusMovement = 0;
        [SerializeField] bool survivalTurnLimit = false;
        [SerializeField] bool canAttackOrAttackable = true;

        /// <summary>
        /// Every public property except SectorTypeZone reads this struct, so inspector fields
        /// matter only once copied in by InitializeReferences or ApplyLayoutSectorType.
        /// </summary>
        SectorData sectorData;
        ShipData shipData;
        /// <summary>
        /// Tells explicitly stored ship data apart from the default struct; SetShipState with None
        /// resets it.
        /// </summary>
        bool hasShipData;
        PlanetData _planetData;

        MatchManager _myMatch;
        SectorHighlightManager highlightManager;
        ShipUnitDatabase shipUnitDatabase;

        SectorView _view;
        SectorSelectionPresenter _selection;

        public int IdSector => sectorData.idSector;
        public string CoordinateScacchistica => sectorData.coordinateID;
        public int DistanzaRadiale => sectorData.distanzaRadiale;
        public Vector2Int AxialCoords => sectorData.axialCoords;
        public SectorType SectorTypeZone => sectorType;
        public ShipType ShipInSector => sectorData.shipInSector;
        public Faction ShipFaction => sectorData.shipFaction;
        public CelestialBodyType CelestialBodyInSector => sectorData.celestialBodyInSector;
        public int BonusMovement => sectorData.bonusMovement;
        public bool IsTeamSpawn => sectorData.isTeamSpawn;
        public bool SurvivalTurnLimit => sectorData.survivalTurnLimit;
        public bool CanAttackOrAttaccabele => sectorData.canAttackOrAttackable;
        public List<SectorDistanceInfo> DistancesToOthers => sectorData.distancesToOthers;
        /// <summary>
        /// The exposure flag lives in LogicSectorExposure keyed by this sector, not in SectorData.
        /// </summary>
        public bool IsExposedToImmediateCounterattack => LogicSectorExposure.IsExposed(this);

        public void SetExposedToImmediateCounterattack(bool exposed)
            => LogicSectorExposure.SetExposed(this, exposed);

        internal MatchManager Match => _myMatch;

        internal SectorHighlightManager HighlightManager => highlightManager;

        internal ShipUnitDatabase ShipDatabase => shipUnitDatabase;

        public SectorView View => _view;

        public SectorSelectionPresenter Selection => _selection;

        void Awake()
        {
            _view = GetComponent<SectorView>();
            _selection = GetComponent<SectorSelectionPresenter>();
            // Components are cached first because InitializeReferences calls into the view.
            InitializeReferences();
        }

        /// <summary>
        /// Resets ship, faction and celestial body to None and records the id, coordinate string,
        /// distanzaRadiale and axial (q, r). The sector-type flags copied in Awake are left
        /// untouched.
        /// </summary>
        public void Setup(MatchManager manager, SectorHighlightManager highlight, int idSector, string chess, int dist,
            int q, int r, bool coordinateTextEnabled, ShipUnitDatabase runtimeShipDatabase = null)
        {
            _myMatch = manager;
            highlightManager = highlight;
            shipUnitDatabase = runtimeShipDatabase;
            sectorData.idSector = idSector;
            sectorData.shipFaction = Faction.None;
            sectorData.shipInSector = ShipType.None;
            sectorData.celestialBodyInSector = CelestialBodyType.None;
            sectorData.coordinateID = chess;
            sectorData.distanzaRadiale = dist;
            sectorData.axialCoords = new Vector2Int(q, r);
            _view?.ConfigureCoordinateText(coordinateTextEnabled);
        }

        public void SetDistancesToOthers(List<SectorDistanceInfo> distances)
        {
            sectorData.distancesToOthers = distances;
        }

        /// <summary>
        /// Keeps the inspector field and the data copy in step. StartZone or Neutral marks a team
        /// spawn, and Star or BlackHole disables combat. Example: Star gives isTeamSpawn false and
        /// canAttackOrAttackable false.
        /// </summary>
        public void ApplyLayoutSectorType(SectorType type)
        {
            sectorType = type;
            sectorData.sectorType = type;
            isTeamSpawn = type == SectorType.StartZone || type == SectorType.Neutral;
            sectorData.isTeamSpawn = isTeamSpawn;

            bool isNonCombatCelestialSector = type == SectorType.Star || type == SectorType.BlackHole;
            canAttackOrAttackable = !isNonCombatCelestialSector;
            sectorData.canAttackOrAttackable = canAttackOrAttackable;
        }

        /// <summary>
        /// bonusMovement and survivalTurnLimit reach sectorData only here.
        /// </summary>
        void InitializeReferences()
        {
            sectorData.sectorType = sectorType;
            sectorData.isTeamSpawn = isTeamSpawn;
            sectorData.bonusMovement = bonusMovement;
            sectorData.survivalTurnLimit = survivalTurnLimit;
            sectorData.canAttackOrAttackable = canAttackOrAttackable;
            _view?.InitializeCache();
        }

        public void OnSelect(bool singleSelectionMode, bool remoteAttack = true, bool formationIntent = false)
        {
            _selection.OnSelect(singleSelectionMode, remoteAttack, formationIntent);
        }

        public void SetSpaceship(GameObject gameObject, ShipType shipType, Faction shipFaction)
        {
            _view?.SetSpaceshipVisual(gameObject);
            SetShipState(shipType, shipFaction);
        }

        /// <summary>
        /// A successful attach stores the planet data the view returns, and a null object resets
        /// it. A failed attach of a non-null object keeps the previous data, although the body type
        /// still changes.
        /// </summary>
        public void SetPlanet(GameObject gameObject, CelestialBodyType celestialBodyType)
        {
            if (_view != null && _view.TryAttachPlanet(gameObject, out var planetData))
                _planetData = planetData;
            else if (gameObject == null)
                _planetData = default;

            SetCelestialBodyState(celestialBodyType);
        }

        public void SetShipState(ShipType shipType, Faction shipFaction)
        {
            sectorData.shipInSector = shipType;
            sectorData.shipFaction = shipFaction;
            if (shipType == ShipType.None)
            {
                hasShipData = false;
                shipData = default;
            }

            _view?.RefreshCoordinateText();
        }

        public void SetShipData(ShipData data)
        {
            shipData = data;
            hasShipData = true;
        }

        /// <summary>
        /// Explicit data wins. Otherwise it falls back to BaseData of the ShipUnitPrefab on the
        /// view's visual, and returns false with default data when neither exists.
        /// </summary>
        public bool GetShipData(out ShipData data)
        {
            if (hasShipData)
            {
                data = shipData;
                return true;
            }

            var visual = _view?.GetSpaceshipVisual();
            if (visual != null)
            {
                var prefab = visual.GetComponent<TelreVia.Ship.ShipUnitPrefab>();
                if (prefab != null)
                {
                    data = prefab.BaseData;
                    return true;
                }
            }

            data = default;
            return false;
        }

        public void SetCelestialBodyState(CelestialBodyType celestialBodyType)
        {
            sectorData.celestialBodyInSector = celestialBodyType;
            if (celestialBodyType == CelestialBodyType.None)
                _planetData = default;
            _view?.RefreshCoordinateText();
        }

        /// <summary>
        /// Takes the body type from the data itself, without the coordinate-text refresh done by
        /// SetCelestialBodyState.
        /// </summary>
        public void SetPlanetData(PlanetData planetData)
        {
            _planetData = planetData;
            sectorData.celestialBodyInSector = planetData.type;
        }

        /// <summary>
        /// Reports false whenever the type is None, whatever is cached; otherwise it returns the
        /// cached data even if it was never set.
        /// </summary>
        public bool GetPlanetData(out PlanetData planetData)
        {
            if (sectorData.celestialBodyInSector == CelestialBodyType.None)
            {
                planetData = default;
                return false;
            }

            planetData = _planetData;
            return true;
        }
    }
}
