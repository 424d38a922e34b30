/*
 * Builds the playable hex board at scene start. It loads sector and celestial prefabs from the
 * databases, creates a MatchManager, then fills the grid, ship and celestial dictionaries from a
 * seeded LogicBoardLayout. The MatchManager is handed those four dictionary instances when it is
 * constructed, so GenerateGrid clears and refills them rather than replacing them. Each cell
 * becomes either a full graphical prefab or a bare stub carrying a SectorPrefab, depending on
 * spawnGraphics. Planets, ships and per-sector distance tables are then attached. Start must
 * create the MatchManager before GenerateGrid, because every sector's Setup receives it, and must
 * build the grid before InitializeGamePhaseFromBoard. Update then keeps the MatchManager's debug
 * move mode in step with the inspector toggle.
 */
using System.Collections.Generic;
using System.Text;
using TelreVia.Logic;
using TelreVia.Logic.Board;
using TelreVia.Planet;
using TelreVia.Ship;
using UnityEngine;
using TelreVia.Sector;

namespace TelreVia.Grid
{
    public class GridGenerator : MonoBehaviour
    {
        private MatchManager _matchLogic;
        /// <summary>
        /// Last debug-move value pushed to the MatchManager, used by Update to detect changes made
        /// in the inspector.
        /// </summary>
        private bool _runtimeDebugMoveMode;

        [Header("Zone Prefabs")]
        [SerializeField] private SectorDatabase sectorDatabase;

        [Header("Celestial Prefabs")]
        [SerializeField] private PlanetDatabase planetDatabase;

        [Header("Debug")]
        [SerializeField] private PlanetPrefab debugFixedPlanetPrefab;

        [Header("Ship Prefabs")]
        [SerializeField] private ShipUnitDatabase shipDatabase;

        /// <summary>
        /// Zero means "pick a seed from the clock". Any other value reproduces the same layout.
        /// </summary>
        [SerializeField] private int layoutSeed = 0;
        [SerializeField] private bool logCoordinateMapping = false;
        [SerializeField] private bool debugMoveMode = false;
        [SerializeField] private bool coordinateTextEnabled = true;

        private GameObject neutralZonePrefab;
        private GameObject starZonePrefab;
        private GameObject startZonePrefab;
        private GameObject blackHoleZonePrefab;
        private PlanetPrefab starPrefab;
        private PlanetPrefab blackHolePrefab;
        private PlanetPrefab asteroidsPrefab;

        [Header("Parametri Scacchiera")]
        [SerializeField] private int sideLength = 8;
        [SerializeField] private float cellSize = 1.0f;

        [Header("Ottimizzazione & Debug")]
        [SerializeField] private bool spawnGraphics = true;

        private SectorHighlightManager highlightManager;

        private Dictionary<Vector2Int, ILogicSector> _gridMap = new Dictionary<Vector2Int, ILogicSector>();
        private Dictionary<Vector2Int, ILogicSector> _shipPositionsRed = new Dictionary<Vector2Int, ILogicSector>();
        private Dictionary<Vector2Int, ILogicSector> _shipPositionsBlue = new Dictionary<Vector2Int, ILogicSector>();
        private Dictionary<Vector2Int, ILogicSector> _celestialBodyPositions = new Dictionary<Vector2Int, ILogicSector>();
        private Faction _initialPlayerFaction = Faction.Red;

        /// <summary>
        /// False while GenerateGrid is rebuilding. It is set true only after ships, celestial
        /// bodies and distance tables are all in place.
        /// </summary>
        [HideInInspector] public bool IsGridGenerated { get; private set; } = false;

        /// <summary>
        /// The seed actually used, including the clock-derived one when layoutSeed is 0, so a
        /// random board can be reproduced.
        /// </summary>
        public int ResolvedLayoutSeed { get; private set; }

        public IReadOnlyDictionary<Vector2Int, ILogicSector> GridMap => _gridMap;
        public IReadOnlyDictionary<Vector2Int, ILogicSector> ShipPositionsRed => _shipPositionsRed;
        public IReadOnlyDictionary<Vector2Int, ILogicSector> ShipPositionsBlue => _shipPositionsBlue;
        public IReadOnlyDictionary<Vector2Int, ILogicSector> CelestialBodyPositions => _celestialBodyPositions;
        public MatchManager MatchLogic => _matchLogic;

        void Start()
        {
            // On failure _matchLogic stays null, so Update returns early and no grid is built.
            if (!InizializzaPrefab())
            {
                LogicLogger.Error(nameof(GridGenerator), "Errore nell'inizializzazione dei prefab dei settori. Controlla il SectorDatabase.");
                return;
            }

            GameManager manager = FindFirstObjectByType<GameManager>();
            _initialPlayerFaction = manager.GetCurrentPlayerFaction();
            highlightManager = GetComponent<SectorHighlightManager>();
            // The four dictionaries passed here are the same instances GenerateGrid fills
            // afterwards.
            _matchLogic = new MatchManager(System.Guid.NewGuid().ToString(), Faction.Red, _gridMap, _shipPositionsRed, _shipPositionsBlue, _celestialBodyPositions,
                shipDatabase != null ? shipDatabase.GetLogicDatabase() : null);
            _matchLogic.SetDebugMoveMode(debugMoveMode);
            _runtimeDebugMoveMode = debugMoveMode;
            GenerateGrid();
            _matchLogic.InitializeGamePhaseFromBoard();
        }

        private void Update()
        {
            if (_matchLogic == null)
                return;

            // The MatchManager is called only when the inspector value differs from the last one
            // sent.
            if (_runtimeDebugMoveMode == debugMoveMode)
                return;

            _runtimeDebugMoveMode = debugMoveMode;
            _matchLogic.SetDebugMoveMode(debugMoveMode);
        }

        /// <summary>
        /// Inizializza i prefab dei settori dal database.
        /// </summary>
        /// <returns>True se tutti i prefab sono stati caricati correttamente, false altrimenti</returns>
        private bool InizializzaPrefab()
        {
            neutralZonePrefab = sectorDatabase.GetSectorPrefab(SectorType.Neutral);
            startZonePrefab = sectorDatabase.GetSectorPrefab(SectorType.StartZone);
            blackHoleZonePrefab = sectorDatabase.GetSectorPrefab(SectorType.BlackHole);
            starZonePrefab = sectorDatabase.GetSectorPrefab(SectorType.Star);
            starPrefab = planetDatabase.GetPlanetPrefab(CelestialBodyType.Star);
            blackHolePrefab = planetDatabase.GetPlanetPrefab(CelestialBodyType.BlackHole);
            asteroidsPrefab = planetDatabase.GetPlanetPrefab(CelestialBodyType.Asteroids);

            // All seven prefabs must resolve. Planet prefabs for ordinary planets are not checked
            // here, because they are chosen per cell by GetPlanetForSpawn.
            return neutralZonePrefab != null && startZonePrefab != null && blackHoleZonePrefab != null && starZonePrefab != null
                && starPrefab != null && blackHolePrefab != null && asteroidsPrefab != null;
        }

        /// <summary>
        /// Genera la griglia esagonale dei settori.
        /// </summary>
        private void GenerateGrid()
        {
            IsGridGenerated = false;
            // Clear keeps the dictionary instances that the MatchManager already holds.
            _gridMap.Clear();
            _shipPositionsRed.Clear();
            _shipPositionsBlue.Clear();
            _celestialBodyPositions.Clear();

            foreach (Transform child in transform)
            {
                if (Application.isPlaying)
                    Destroy(child.gameObject);
            }

            ResolvedLayoutSeed = layoutSeed != 0 ? layoutSeed : System.Environment.TickCount;
            LogicBoardLayout layout = LogicBoardLayoutBuilder.Build(sideLength, ResolvedLayoutSeed, true);
            int radius = layout.Radius;
            int sectorIndex = 0;

            for (int q = -radius; q <= radius; q++)
            {
                // These bounds keep |q+r| ≤ radius, so the loops visit exactly the hexagon of that
                // radius. Example: with radius 2 and q=2, r runs from -2 to 0, giving three cells.
                int startR = Mathf.Max(-radius, -q - radius);
                int endR = Mathf.Min(radius, -q + radius);

                for (int r = startR; r <= endR; r++)
                {
                    // The counter advances before the layout check, so a sector's index reflects
                    // its position in the full hexagon even when some positions have no cell.
                    sectorIndex++;

                    Vector2Int axial = new Vector2Int(q, r);
                    if (!layout.Cells.TryGetValue(axial, out LogicBoardCell cell))
                        continue;

                    GameObject prefabToSpawn = PrefabForSectorType(cell.SectorType);
                    Vector3 posizione = CalculatePointyPosition(q, r);

                    GameObject sectorGameObject;
                    SectorPrefab sectorPrefab;

                    if (spawnGraphics)
                    {
                        Quaternion rotazione = Quaternion.Euler(0f, 0f, 0f);
                        sectorGameObject = Instantiate(prefabToSpawn, posizione, rotazione, transform);
                        // Sector visuals are scaled by cellSize, matching the spacing used by
                        // CalculatePointyPosition.
                        sectorGameObject.transform.localScale = Vector3.one * cellSize;
                        sectorPrefab = sectorGameObject.GetComponentInChildren<SectorPrefab>();
                    }
                    else
                    {
                        GameObject stub = new GameObject($"Sector_{q}_{r}");
                        stub.transform.SetParent(transform);
                        stub.transform.position = posizione;
                        sectorGameObject = stub;
                        // Stubs have no type-specific prefab, so the sector type is applied to
                        // them explicitly below.
                        sectorPrefab = stub.AddComponent<SectorPrefab>();
                    }

                    string sectorCoordinate = GridCoordinates.ToRadialCoordinate(q, r);

                    // A spawned prefab without a SectorPrefab in its children is left in the scene
                    // but never entered into _gridMap.
                    if (sectorPrefab != null)
                    {
                        sectorPrefab.Setup(
                            _matchLogic,
                            highlightManager,
                            sectorIndex,
                            sectorCoordinate,
                            cell.RadialDistance,
                            q,
                            r,
                            coordinateTextEnabled,
                            shipDatabase
                        );

                        if (!spawnGraphics)
                            sectorPrefab.ApplyLayoutSectorType(cell.SectorType);

                        _gridMap[axial] = sectorPrefab;

                        sectorGameObject.name = $"[{sectorCoordinate}] {cell.SectorType}";

                        // Needs the sector to be set up first, since it writes planet and
                        // ship-related state into it.
                        ApplyCelestialVisual(sectorPrefab, cell, axial);
                    }
                }
            }

            // Rebuilt by scanning every registered sector, so the map ends up holding exactly the
            // sectors that report a celestial body, whatever ApplyCelestialVisual recorded.
            _celestialBodyPositions.Clear();
            foreach (var kv in _gridMap)
            {
                if (kv.Value.CelestialBodyInSector != CelestialBodyType.None)
                    _celestialBodyPositions[kv.Key] = kv.Value;
            }

            // Ships are placed only after _gridMap is complete, because each ship's coordinates
            // are looked up there.
            PlaceShipsFromLayout(layout);

            if (logCoordinateMapping)
                LogCoordinateMapping();

            // Runs last, so every sector's table covers the whole board.
            CalculateDistancesToAllSectors();

            IsGridGenerated = true;
        }

        private GameObject PrefabForSectorType(SectorType type)
        {
            switch (type)
            {
                case SectorType.Star:
                    return starZonePrefab;
                case SectorType.StartZone:
                    return startZonePrefab;
                case SectorType.BlackHole:
                    return blackHoleZonePrefab;
                default:
                    // Any type other than Star, StartZone or BlackHole falls back to the neutral
                    // prefab.
                    return neutralZonePrefab;
            }
        }

        private void ApplyCelestialVisual(SectorPrefab sector, LogicBoardCell cell, Vector2Int axial)
        {
            if (cell.CelestialBody == CelestialBodyType.None)
                return;

            PlanetPrefab prefab = null;
            switch (cell.CelestialBody)
            {
                case CelestialBodyType.Star:
                    prefab = starPrefab;
                    break;
                case CelestialBodyType.BlackHole:
                    prefab = blackHolePrefab;
                    break;
                case CelestialBodyType.Asteroids:
                    prefab = asteroidsPrefab;
                    break;
                case CelestialBodyType.Planet:
                    // Ordinary planets pick a visual from the layout's roll, unless a debug prefab
                    // overrides it.
                    prefab = GetPlanetForSpawn(cell.VisualPlanetRoll);
                    break;
            }

            // Without a prefab, or with graphics disabled, only the logical state is set. Full
            // planet data takes precedence over the bare body type.
            if (prefab == null || !spawnGraphics)
            {
                if (cell.HasPlanetData)
                    sector.SetPlanetData(cell.PlanetData);
                else
                    sector.SetCelestialBodyState(cell.CelestialBody);

                if (sector.CelestialBodyInSector != CelestialBodyType.None)
                    _celestialBodyPositions[axial] = sector;
                return;
            }

            // The instance is parented to the sector and keeps the prefab's own rotation rather
            // than the sector's.
            PlanetPrefab instance = Instantiate(prefab, sector.transform.position, prefab.transform.rotation, sector.transform);
            sector.SetPlanet(instance.gameObject, cell.CelestialBody);
            if (cell.HasPlanetData)
                sector.SetPlanetData(cell.PlanetData);

            if (sector.CelestialBodyInSector != CelestialBodyType.None)
                _celestialBodyPositions[axial] = sector;
        }

        private void PlaceShipsFromLayout(LogicBoardLayout layout)
        {
            if (shipDatabase == null)
            {
                LogicLogger.Warning(nameof(GridGenerator), "ShipDatabase non assegnato.");
                return;
            }

            foreach (var s in layout.Ships)
            {
                // Ships whose coordinates have no sector, or whose sector is already occupied, are
                // skipped. When two layout ships share a cell, the first one wins.
                if (!_gridMap.TryGetValue(s.Coords, out ILogicSector sector))
                    continue;
                if (sector.ShipInSector != ShipType.None)
                    continue;

                // Blue ships are turned 180° about Z so they face the opposite way from Red.
                Quaternion rotazione = s.Faction == Faction.Blue ? Quaternion.Euler(0f, 0f, 180f) : Quaternion.identity;
                PlaceShipAt(sector, s.ShipType, s.Faction, rotazione);
            }
        }

        /// <summary>
        /// Calcola e imposta le distanze di ogni settore da ogni altro settore.
        /// </summary>
        private void CalculateDistancesToAllSectors()
        {
            // Quadratic in the number of sectors. A full hexagon of radius 7 has 169 cells, giving
            // 169 lists of 169 entries each. Every list includes the sector itself at distance 0.
            foreach (var kv in _gridMap)
            {
                Vector2Int coord = kv.Key;
                List<SectorDistanceInfo> distances = new List<SectorDistanceInfo>();

                foreach (var otherKv in _gridMap)
                {
                    Vector2Int otherCoord = otherKv.Key;
                    int distanceInCells = GridCoordinates.HexDistance(coord, otherCoord);
                    distances.Add(new SectorDistanceInfo(otherKv.Value.IdSector, otherCoord, distanceInCells));
                }

                // Only SectorPrefab instances store the list. Other ILogicSector implementations
                // get nothing.
                if (kv.Value is SectorPrefab sectorPrefab)
                    sectorPrefab.SetDistancesToOthers(distances);
            }
        }

        private void LogCoordinateMapping()
        {
            List<KeyValuePair<Vector2Int, ILogicSector>> orderedSectors = new List<KeyValuePair<Vector2Int, ILogicSector>>(_gridMap);
            // Ordering: ring outward, then directional sector clockwise from north, then higher r
            // first, then lower q first.
            orderedSectors.Sort((a, b) =>
            {
                int ringA = GridCoordinates.GetRing(a.Key);
                int ringB = GridCoordinates.GetRing(b.Key);
                if (ringA != ringB)
                    return ringA.CompareTo(ringB);

                int sectorA = GridCoordinates.GetDirectionalSector(a.Key, ringA);
                int sectorB = GridCoordinates.GetDirectionalSector(b.Key, ringB);
                if (sectorA != sectorB)
                    return sectorA.CompareTo(sectorB);

                if (a.Key.y != b.Key.y)
                    return b.Key.y.CompareTo(a.Key.y);

                return a.Key.x.CompareTo(b.Key.x);
            });

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[GridGenerator] Coordinate mapping (q,r -> Rn / Rn(.25)-D-Ii):");
            foreach (var kv in orderedSectors)
            {
                Vector2Int axial = kv.Key;

                string expected = GridCoordinates.ToRadialCoordinate(axial.x, axial.y);
                sb.AppendLine($"({axial.x},{axial.y}) -> {expected}");
            }

            LogicLogger.Debug(nameof(GridGenerator), true, sb.ToString());
        }

        private void PlaceShipAt(ILogicSector sector, ShipType shipType, Faction faction, Quaternion rotation)
        {
            // A missing settings entry leaves the sector without a ship and unrecorded in either
            // faction map.
            ShipUnitSettings settings = shipDatabase.GetSettings(shipType);
            if (settings == null)
            {
                LogicLogger.Warning(nameof(GridGenerator), $"Nessun ShipUnitSettings per {shipType}.");
                return;
            }

            GameObject shipGO = null;
            if (spawnGraphics)
            {
                // With graphics on, a ship can only be spawned under a visual sector. Otherwise
                // the ship is not recorded at all.
                if (sector is not SectorPrefab spawnSector)
                {
                    LogicLogger.Warning(nameof(GridGenerator), "Settore non visuale: impossibile istanziare nave con spawnGraphics attivo.");
                    return;
                }

                GameObject prefabSceltoSpawn = settings.GetPrefab(faction);
                if (prefabSceltoSpawn == null)
                {
                    LogicLogger.Warning(nameof(GridGenerator), $"Prefab mancante per {shipType} ({faction}).");
                    return;
                }

                shipGO = Instantiate(prefabSceltoSpawn, spawnSector.transform.position, rotation, spawnSector.transform);
                ShipUnitPrefab unitPrefab = shipGO.GetComponent<ShipUnitPrefab>();
                if (unitPrefab != null)
                    unitPrefab.Initialize(faction);
            }

            // With graphics off, shipGO is still null here, so the sector records the ship type
            // and faction without a visual.
            if (sector is SectorPrefab vs)
                vs.SetSpaceship(shipGO, shipType, faction);

            sector.SetShipData(settings.BaseData);

            // Any faction other than Red is recorded in the Blue map. The key comes from the
            // sector's own axial coordinates.
            if (faction == Faction.Red)
                _shipPositionsRed[sector.AxialCoords] = sector;
            else _shipPositionsBlue[sector.AxialCoords] = sector;
        }

        public void RotateAllPlanets(float rotationZ)
        {
            foreach (var celestialSector in _celestialBodyPositions.Values)
            {
                if (celestialSector.CelestialBodyInSector != CelestialBodyType.None)
                {
                    if (celestialSector is SectorPrefab sector)
                    {
                        foreach (Transform child in sector.transform)
                        {
                            // Only direct children carrying a PlanetPrefab are rotated, and only
                            // those without EnableOrientaFacciaIlluminata. The rotation is set in
                            // world space, replacing any earlier one.
                            if (child.GetComponent<PlanetPrefab>() is PlanetPrefab plPref && !plPref.EnableOrientaFacciaIlluminata)
                                child.rotation = Quaternion.Euler(0f, 0f, rotationZ);
                        }
                    }
                }
            }
        }

        private PlanetPrefab GetPlanetForSpawn(int visualPlanetRoll)
        {
            // When set, the debug prefab is used for every ordinary planet, whatever the roll.
            if (debugFixedPlanetPrefab != null)
                return debugFixedPlanetPrefab;

            return planetDatabase.GetPlanetByRoll(visualPlanetRoll);
        }

        /// <summary>
        /// Calcola la posizione in mondo per una cella esagonale in configurazione pointy-top.
        /// </summary>
        /// <param name="q">Coordinata q (colonna assiale).</param>
        /// <param name="r">Coordinata r (riga assiale).</param>
        /// <returns>Posizione Vector3 della cella.</returns>
        private Vector3 CalculatePointyPosition(int q, int r)
        {
            // Half the cell size serves as the hex radius. Neighbouring centres therefore sit
            // size·√3 apart. Example: with cellSize 1, cell (1,0) lands at x≈0.866, y=0.
            float size = cellSize * 0.5f;

            float x = size * Mathf.Sqrt(3) * (q + (r / 2f)); // asse orizzontale: punte sinistra/destra
            float y = size * 1.5f * r;                       // asse verticale: punte alto/basso

            return new Vector3(x, y, 0f);
        }
    }
}
