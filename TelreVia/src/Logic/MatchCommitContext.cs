/*
 * Defines two immutable value types used when committing and presenting moves. MatchCommitContext
 * bundles the commit result, the sectors involved, their ship visuals, and a snapshot of the
 * actor's and target's type, faction and coordinates. CapturePresentation fills it, and WithResult
 * and WithPresentationAnimations return copies with one member replaced. CelestialBodyTransfer
 * records a celestial body moving from one sector to another, with optional planet data.
 */
using TelreVia.Sector;
using TelreVia.VFX;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Contesto condiviso per commit mossa/attacco (offline, online, IA headless).
    /// Snapshot coordinate/tipo catturabili prima di <c>MatchManager.HandleMove</c>.
    /// </summary>
    public readonly struct MatchCommitContext
    {
        public MatchCommitResult Result { get; }
        public ILogicSector Source { get; }
        public ILogicSector Target { get; }
        public ILogicSector ClickedSector { get; }
        public GameObject MovingShipVisual { get; }
        public GameObject TargetShipVisual { get; }
        public bool IsRemoteAttack { get; }
        /// <summary>Animazione del tipo effettivo (anche remote).</summary>
        public Animations PresentationAnimations { get; }
        public TelreVia.Ship.ShipType PgnActorType { get; }
        public TelreVia.Ship.Faction PgnActorFaction { get; }
        public TelreVia.Ship.ShipType PgnTargetShipType { get; }
        public Vector2Int PgnFrom { get; }
        public Vector2Int PgnTo { get; }

        /// <summary>
        /// The With methods pass arguments by position in this order; swapping the two ShipType
        /// arguments would still compile and silently exchange the actor and target types.
        /// </summary>
        public MatchCommitContext(
            MatchCommitResult result,
            ILogicSector source,
            ILogicSector target,
            ILogicSector clickedSector,
            GameObject movingShipVisual,
            GameObject targetShipVisual,
            bool isRemoteAttack,
            Animations presentationAnimations = null,
            TelreVia.Ship.ShipType pgnActorType = TelreVia.Ship.ShipType.None,
            TelreVia.Ship.ShipType pgnTargetShipType = TelreVia.Ship.ShipType.None,
            Vector2Int pgnFrom = default,
            Vector2Int pgnTo = default,
            TelreVia.Ship.Faction pgnActorFaction = TelreVia.Ship.Faction.None)
        {
            Result = result;
            Source = source;
            Target = target;
            ClickedSector = clickedSector;
            MovingShipVisual = movingShipVisual;
            TargetShipVisual = targetShipVisual;
            IsRemoteAttack = isRemoteAttack;
            PresentationAnimations = presentationAnimations;
            PgnActorType = pgnActorType;
            PgnActorFaction = pgnActorFaction;
            PgnTargetShipType = pgnTargetShipType;
            PgnFrom = pgnFrom;
            PgnTo = pgnTo;
        }

        /// <summary>
        /// Cattura snapshot solo per la presentazione di mossa/attacco; non duplica i commit in MatchManager.
        /// </summary>
        public static MatchCommitContext CapturePresentation(
            ILogicSector source,
            ILogicSector target,
            ILogicSector clickedSector,
            bool isRemoteAttack)
        {
            // With no clicked sector the target is used, so ClickedSector and TargetShipVisual
            // both refer to the target.
            var clicked = clickedSector ?? target;
            // Result stays default here, and WithResult returns a copy that carries one. The Pgn
            // values are read from source and target now and stored by value, so they stay fixed
            // even if those sectors change afterward. A null source or target gives None and
            // default coordinates.
            return new MatchCommitContext(
                default,
                source,
                target,
                clicked,
                ResolveShipVisual(source),
                ResolveShipVisual(clicked),
                isRemoteAttack,
                presentationAnimations: null,
                pgnActorType: source?.ShipInSector ?? TelreVia.Ship.ShipType.None,
                pgnTargetShipType: target?.ShipInSector ?? TelreVia.Ship.ShipType.None,
                pgnFrom: source?.AxialCoords ?? default,
                pgnTo: target?.AxialCoords ?? default,
                pgnActorFaction: source?.ShipFaction ?? TelreVia.Ship.Faction.None);
        }

        /// <summary>
        /// Returns a copy with only Result replaced; the readonly struct itself is never changed.
        /// </summary>
        public MatchCommitContext WithResult(MatchCommitResult result)
        {
            return new MatchCommitContext(
                result,
                Source,
                Target,
                ClickedSector,
                MovingShipVisual,
                TargetShipVisual,
                IsRemoteAttack,
                PresentationAnimations,
                PgnActorType,
                PgnTargetShipType,
                PgnFrom,
                PgnTo,
                PgnActorFaction);
        }

        /// <summary>
        /// Returns a copy with only PresentationAnimations replaced, which CapturePresentation
        /// leaves null.
        /// </summary>
        public MatchCommitContext WithPresentationAnimations(Animations presentationAnimations)
        {
            return new MatchCommitContext(
                Result,
                Source,
                Target,
                ClickedSector,
                MovingShipVisual,
                TargetShipVisual,
                IsRemoteAttack,
                presentationAnimations,
                PgnActorType,
                PgnTargetShipType,
                PgnFrom,
                PgnTo,
                PgnActorFaction);
        }

        /// <summary>
        /// Only a SectorPrefab with a view yields a visual; any other ILogicSector, or a missing
        /// view, gives null.
        /// </summary>
        private static GameObject ResolveShipVisual(ILogicSector sector)
        {
            return (sector as SectorPrefab)?.View?.GetSpaceshipVisual();
        }
    }

    /// <summary>Trasferimento di un corpo celeste tra settori durante confronto di stato del tabellone.</summary>
    public readonly struct CelestialBodyTransfer
    {
        public ILogicSector SourceSector { get; }
        public ILogicSector DestinationSector { get; }
        public TelreVia.Planet.CelestialBodyType CelestialBodyType { get; }
        public TelreVia.Planet.PlanetData PlanetData { get; }
        /// <summary>
        /// Tells whether PlanetData was supplied, since a default PlanetData is stored when it was
        /// not.
        /// </summary>
        public bool HasPlanetData { get; }

        public CelestialBodyTransfer(
            ILogicSector sourceSector,
            ILogicSector destinationSector,
            TelreVia.Planet.CelestialBodyType celestialBodyType,
            TelreVia.Planet.PlanetData planetData = default,
            bool hasPlanetData = false)
        {
            SourceSector = sourceSector;
            DestinationSector = destinationSector;
            CelestialBodyType = celestialBodyType;
            PlanetData = planetData;
            HasPlanetData = hasPlanetData;
        }
    }
}
