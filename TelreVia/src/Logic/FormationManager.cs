/*
 * Decides which sectors move together with a selected leader ship, and plans where each of them
 * lands. A caller keeps the selection in step through SyncContext and switches formation mode and
 * individual followers on and off. RefreshMembers then rebuilds the member list from the grid
 * around the leader. A Mother leader takes every adjacent sector that holds a ship or asteroids,
 * while any other leader takes adjacent Drones of its own faction that pass CanBelongToFormation.
 * BuildCompactMovementPlan and PreviewFormationMovementPlan snapshot those members relative to the
 * leader's source cell, shift them by the leader's move, and sort them into surviving, destroyed
 * and moved-asteroid entries. Manual exclusions live in a set that is cleared whenever the
 * selected ship reference changes.
 */
using System.Collections.Generic;
using TelreVia.Planet;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Coordina la modalità formazione e il calcolo compatto dei follower durante uno spostamento.
    /// </summary>
    public sealed partial class FormationManager
    {
        /// <summary>
        /// The six axial hex neighbour offsets. Every follower search walks them in this order, so
        /// members enter the list in this order and earlier members win destination claims during
        /// planning.
        /// </summary>
        private static readonly Vector2Int[] FormationDirections =
        {
            new Vector2Int(1, 0),
            new Vector2Int(1, -1),
            new Vector2Int(0, -1),
            new Vector2Int(-1, 0),
            new Vector2Int(-1, 1),
            new Vector2Int(0, 1)
        };

        /// <summary>
        /// Cells looked up by axial coordinates. A null map from the constructor becomes an empty
        /// dictionary, so every lookup fails and no followers are ever found.
        /// </summary>
        private readonly IReadOnlyDictionary<Vector2Int, ILogicSector> _gridMap;
        /// <summary>
        /// The current followers, rebuilt by RefreshMembers. The list is cleared and left empty
        /// while formation mode is off.
        /// </summary>
        private readonly List<ILogicSector> _selectedFormationMembers = new List<ILogicSector>();
        /// <summary>
        /// Followers the player has removed by hand from a non-Mother formation. The set is cleared
        /// when the selected ship reference changes, when formation mode is toggled, and on Clear.
        /// </summary>
        private readonly HashSet<ILogicSector> _excludedFormationMembers = new HashSet<ILogicSector>();
        private readonly System.Action<string> _debugLog;

        /// <summary>
        /// The leader of the current formation, set by SyncContext. NeedsFormationChoice and the
        /// member toggles compare it by reference.
        /// </summary>
        private ILogicSector _selectedShip;
        private Faction _currentTurnFaction;
        /// <summary>
        /// When set, CanStartFormationWith skips the check that the ship belongs to the faction
        /// whose turn it is.
        /// </summary>
        private bool _debugMoveMode;
        private bool _gameEnded;
        /// <summary>
        /// Flipped only by ToggleFormation and reset by Clear. While it is false, the member list
        /// stays empty and BuildCompactMovementPlan plans no followers.
        /// </summary>
        private bool _formationModeActive;

        public FormationManager(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, System.Action<string> debugLog = null)
        {
            _gridMap = gridMap ?? new Dictionary<Vector2Int, ILogicSector>();
            _debugLog = debugLog;
        }

        /// <summary>
        /// One follower's planned move. For destroyed entries, DestinationSector holds the sector
        /// that blocked it, or null when the target lay off the grid.
        /// </summary>
        public readonly struct FormationMemberMove
        {
            public ILogicSector SourceSector { get; }
            public Vector2Int SourceCoords { get; }
            public ILogicSector DestinationSector { get; }
            public ShipType ShipType { get; }
            public Faction ShipFaction { get; }
            public ShipData ShipData { get; }
            public bool CanInitiateMelee { get; }

            public FormationMemberMove(
                ILogicSector sourceSector,
                Vector2Int sourceCoords,
                ILogicSector destinationSector,
                ShipType shipType,
                Faction shipFaction,
                ShipData shipData,
                bool canInitiateMelee)
            {
                SourceSector = sourceSector;
                SourceCoords = sourceCoords;
                DestinationSector = destinationSector;
                ShipType = shipType;
                ShipFaction = shipFaction;
                ShipData = shipData;
                CanInitiateMelee = canInitiateMelee;
            }
        }

        /// <summary>
        /// One asteroid field's planned move. These are produced only when the leader is a Mother.
        /// </summary>
        public readonly struct FormationCelestialMove
        {
            public ILogicSector SourceSector { get; }
            public Vector2Int SourceCoords { get; }
            public ILogicSector DestinationSector { get; }
            public CelestialBodyType CelestialBodyType { get; }
            public PlanetData PlanetData { get; }
            public bool HasPlanetData { get; }

            public FormationCelestialMove(
                ILogicSector sourceSector,
                Vector2Int sourceCoords,
                ILogicSector destinationSector,
                CelestialBodyType celestialBodyType,
                PlanetData planetData,
                bool hasPlanetData)
            {
                SourceSector = sourceSector;
                SourceCoords = sourceCoords;
                DestinationSector = destinationSector;
                CelestialBodyType = celestialBodyType;
                PlanetData = planetData;
                HasPlanetData = hasPlanetData;
            }
        }

        public readonly partial struct FormationMovementPlan
        {
            /// <summary>
            /// Followers that reach their shifted cell. DestroyedMembers holds those that cannot,
            /// including survivors that were demoted because they land on the source cell of a
            /// destroyed ally.
            /// </summary>
            public IReadOnlyList<FormationMemberMove> SurvivingMembers { get; }
            public IReadOnlyList<FormationMemberMove> DestroyedMembers { get; }
            /// <summary>
            /// Asteroid fields that move. Fields that cannot move are simply left out and get no
            /// destroyed list. This is null in the plan PreviewFormationMovementPlan returns for a
            /// null leader.
            /// </summary>
            public IReadOnlyList<FormationCelestialMove> CelestialMoves { get; }
            public bool IsMotherFormation { get; }

            public FormationMovementPlan(
                IReadOnlyList<FormationMemberMove> survivingMembers,
                IReadOnlyList<FormationMemberMove> destroyedMembers,
                IReadOnlyList<FormationCelestialMove> celestialMoves,
                bool isMotherFormation)
            {
                SurvivingMembers = survivingMembers;
                DestroyedMembers = destroyedMembers;
                CelestialMoves = celestialMoves;
                IsMotherFormation = isMotherFormation;
            }

            /// <summary>
            /// A null list counts as empty, so this is false for every plan returned on an early
            /// exit.
            /// </summary>
            public bool HasMembers => (SurvivingMembers?.Count ?? 0) > 0 ||
                                      (DestroyedMembers?.Count ?? 0) > 0 ||
                                      (CelestialMoves?.Count ?? 0) > 0;
        }

        /// <summary>
        /// Follower state captured before any destination is chosen. RelativeOffsetFromLeader is
        /// member minus leader source coordinates: a member at (3,3) with the leader at (2,3) gives
        /// (1,0).
        /// </summary>
        private readonly struct FormationMemberSnapshot
        {
            public ILogicSector SourceSector { get; }
            public Vector2Int SourceCoords { get; }
            public Vector2Int RelativeOffsetFromLeader { get; }
            public ShipType ShipType { get; }
            public Faction ShipFaction { get; }
            public ShipData ShipData { get; }
            /// <summary>
            /// True only when the ship's faction equals the resolved leader faction, so enemy ships
            /// captured by a Mother formation carry false.
            /// </summary>
            public bool CanInitiateMelee { get; }

            public FormationMemberSnapshot(
                ILogicSector sourceSector,
                Vector2Int sourceCoords,
                Vector2Int relativeOffsetFromLeader,
                ShipType shipType,
                Faction shipFaction,
                ShipData shipData,
                bool canInitiateMelee)
            {
                SourceSector = sourceSector;
                SourceCoords = sourceCoords;
                RelativeOffsetFromLeader = relativeOffsetFromLeader;
                ShipType = shipType;
                ShipFaction = shipFaction;
                ShipData = shipData;
                CanInitiateMelee = canInitiateMelee;
            }
        }

        /// <summary>
        /// The asteroid counterpart of the member snapshot, taken only when the leader is a Mother.
        /// </summary>
        private readonly struct FormationCelestialSnapshot
        {
            public ILogicSector SourceSector { get; }
            public Vector2Int SourceCoords { get; }
            public Vector2Int RelativeOffsetFromLeader { get; }
            public CelestialBodyType CelestialBodyType { get; }
            public PlanetData PlanetData { get; }
            /// <summary>
            /// Records whether GetPlanetData succeeded; PlanetData is passed on as returned either
            /// way.
            /// </summary>
            public bool HasPlanetData { get; }

            public FormationCelestialSnapshot(
                ILogicSector sourceSector,
                Vector2Int sourceCoords,
                Vector2Int relativeOffsetFromLeader,
                CelestialBodyType celestialBodyType,
                PlanetData planetData,
                bool hasPlanetData)
            {
                SourceSector = sourceSector;
                SourceCoords = sourceCoords;
                RelativeOffsetFromLeader = relativeOffsetFromLeader;
                CelestialBodyType = celestialBodyType;
                PlanetData = planetData;
                HasPlanetData = hasPlanetData;
            }
        }

        public bool IsFormationModeActive => _formationModeActive;
        public IReadOnlyList<ILogicSector> SelectedFormationMembers => _selectedFormationMembers;

        /// <summary>
        /// Restituisce quanti follower di formazione saranno trascinati nel prossimo movimento del leader.
        /// </summary>
        public int GetActiveFriendlyFormationMemberCount()
        {
            // Returns zero when formation mode is off or no leader is selected, whatever the list
            // holds.
            if (!_formationModeActive || _selectedShip == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < _selectedFormationMembers.Count; i++)
            {
                ILogicSector member = _selectedFormationMembers[i];
                // A Mother formation's list can include asteroid-only sectors and ships of other
                // factions. Only ships sharing the leader's faction are counted.
                if (member == null || member.ShipInSector == ShipType.None)
                {
                    continue;
                }

                if (member.ShipFaction != _selectedShip.ShipFaction)
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Conta i follower amici candidati attorno al leader (ignora modalità formazione e esclusioni manuali).
        /// </summary>
        public int CountPotentialFriendlyFormationMembers(ILogicSector leaderSector)
        {
            if (leaderSector == null || leaderSector.ShipInSector == ShipType.None)
            {
                return 0;
            }

            // Built fresh so the live member list is left untouched. The same faction filter as
            // GetActiveFriendlyFormationMemberCount then drops the asteroids and foreign ships a
            // Mother would capture.
            List<ILogicSector> preview = new List<ILogicSector>();
            if (IsMotherLeader(leaderSector))
            {
                AddMotherFormationPreview(leaderSector, preview, respectManualExclusions: false);
            }
            else
            {
                AddAdjacentDronePreview(leaderSector, preview, respectManualExclusions: false);
            }

            int count = 0;
            for (int i = 0; i < preview.Count; i++)
            {
                ILogicSector member = preview[i];
                if (member == null || member.ShipInSector == ShipType.None)
                {
                    continue;
                }

                if (member.ShipFaction != leaderSector.ShipFaction)
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        public void SyncContext(
            ILogicSector selectedShip,
            ILogicSector selectedMovementTarget,
            Faction currentTurnFaction,
            bool debugMoveMode,
            bool gameEnded)
        {
            // Exclusions belong to one leader. Because the comparison is by reference, a different
            // sector object clears them even on the same cell, while re-syncing the same leader
            // keeps them.
            if (_selectedShip != selectedShip)
            {
                _excludedFormationMembers.Clear();
            }

            // Formation mode and the member list are not rebuilt here; RefreshMembers does that.
            _selectedShip = selectedShip;
            _currentTurnFaction = currentTurnFaction;
            _debugMoveMode = debugMoveMode;
            _gameEnded = gameEnded;
        }

        public bool CanStartFormationWith(ILogicSector sector)
        {
            // The game-end and empty-ship checks come first, so no formation can start after the
            // game ends, even in debug move mode.
            if (_gameEnded || sector == null || sector.ShipInSector == ShipType.None)
            {
                return false;
            }

            if (!_debugMoveMode && sector.ShipFaction != _currentTurnFaction)
            {
                return false;
            }

            // Unlike CountPotentialFriendlyFormationMembers, this search respects manual
            // exclusions.
            return HasPotentialFormationMembers(sector);
        }

        public bool NeedsFormationChoice(ILogicSector sector)
        {
            // The choice is offered only for the currently selected ship, matched by reference.
            if (_selectedShip == null || !ReferenceEquals(_selectedShip, sector))
            {
                return false;
            }

            return CanStartFormationWith(sector);
        }

        public bool ToggleFormation(ILogicSector clickedSector)
        {
            if (!NeedsFormationChoice(clickedSector))
            {
                return false;
            }

            // Toggling either way discards exclusions. When turning off, RefreshMembers empties
            // the member list, because PopulateFormationMembers returns right after clearing it.
            _formationModeActive = !_formationModeActive;
            _excludedFormationMembers.Clear();
            RefreshMembers();
            _debugLog?.Invoke($"Modalita' formazione {(_formationModeActive ? "attivata" : "disattivata")} su {_selectedShip?.CoordinateScacchistica}.");
            return true;
        }

        public bool WouldDeselectFormationMember(ILogicSector clickedSector)
        {
            if (!_formationModeActive || _selectedShip == null || clickedSector == null)
            {
                return false;
            }

            // A Mother formation takes every adjacent ship and asteroid field with no per-member
            // choice, so clicks never deselect there. The leader itself is never a deselect
            // target.
            if (ReferenceEquals(clickedSector, _selectedShip) || IsMotherLeader(_selectedShip))
            {
                return false;
            }

            // Only members currently in the list count. An excluded drone is not in the list, so
            // this returns false for it, and TryToggleFormationMember reinserts it instead.
            return _selectedFormationMembers.Contains(clickedSector);
        }

        public bool TryToggleFormationMember(ILogicSector clickedSector)
        {
            if (!_formationModeActive || _selectedShip == null || clickedSector == null)
            {
                return false;
            }

            if (ReferenceEquals(clickedSector, _selectedShip))
            {
                return false;
            }

            if (IsMotherLeader(_selectedShip))
            {
                return false;
            }

            // Candidates are gathered while ignoring exclusions, so a drone that is already
            // excluded is still recognised and can be reinserted.
            List<ILogicSector> availableMembers = new List<ILogicSector>();
            PopulateFormationMembers(
                availableMembers,
                respectManualExclusions: false);

            if (!availableMembers.Contains(clickedSector))
            {
                return false;
            }

            // The exclusion set is the toggle state: present means excluded, absent means
            // included.
            if (_excludedFormationMembers.Contains(clickedSector))
            {
                _excludedFormationMembers.Remove(clickedSector);
                _debugLog?.Invoke($"Follower {clickedSector.CoordinateScacchistica} reinserito nella formazione di {_selectedShip.CoordinateScacchistica}.");
            }
            else
            {
                _excludedFormationMembers.Add(clickedSector);
                _debugLog?.Invoke($"Follower {clickedSector.CoordinateScacchistica} escluso dalla formazione di {_selectedShip.CoordinateScacchistica}.");
            }

            // Rebuilds so the live list reflects the new exclusion set straight away.
            RefreshMembers();
            return true;
        }

        public void Clear()
        {
            // Leaves _selectedShip and the turn context as SyncContext set them.
            _formationModeActive = false;
            _selectedFormationMembers.Clear();
            _excludedFormationMembers.Clear();
        }

        public void RefreshMembers()
        {
            PopulateFormationMembers(_selectedFormationMembers, respectManualExclusions: true);
        }

        /// <summary>
        /// Calcola un frammento compatto: il capitano occupa la destinazione e i followers mantengono i delta relativi.
        /// </summary>
        public FormationMovementPlan BuildCompactMovementPlan(
            ILogicSector leaderSourceSector,
            ILogicSector leaderDestinationSector)
        {
            // With formation mode off, the leader moves alone and the plan is empty.
            IReadOnlyList<ILogicSector> members = _formationModeActive
                ? _selectedFormationMembers
                : System.Array.Empty<ILogicSector>();
            return BuildCompactMovementPlanCore(leaderSourceSector, leaderDestinationSector, members);
        }

        /// <summary>
        /// Anteprima highlight UI: calcola i follower dalla fonte reale anche in simulazione,
        /// ignorando il flag di modalità formazione e le esclusioni manuali.
        /// </summary>
        public FormationMovementPlan PreviewFormationMovementPlan(
            ILogicSector leaderSourceSector,
            ILogicSector leaderDestinationSector)
        {
            if (leaderSourceSector == null)
            {
                return new FormationMovementPlan(
                    System.Array.Empty<FormationMemberMove>(),
                    System.Array.Empty<FormationMemberMove>(),
                    null,
                    false);
            }

            // Uses the same candidate rules as a live formation. For the same leader with no
            // exclusions, the highlight therefore matches what BuildCompactMovementPlan would
            // plan.
            List<ILogicSector> previewMembers = new List<ILogicSector>();
            if (IsMotherLeader(leaderSourceSector))
            {
                AddMotherFormationPreview(
                    leaderSourceSector,
                    previewMembers,
                    respectManualExclusions: false);
            }
            else
            {
                AddAdjacentDronePreview(
                    leaderSourceSector,
                    previewMembers,
                    respectManualExclusions: false);
            }

            return BuildCompactMovementPlanCore(leaderSourceSector, leaderDestinationSector, previewMembers);
        }

        private FormationMovementPlan BuildCompactMovementPlanCore(
            ILogicSector leaderSourceSector,
            ILogicSector leaderDestinationSector,
            IReadOnlyList<ILogicSector> members)
        {
            // Read from the leader's source before the move and reported in the plan. Asteroid
            // capture checks the same condition separately.
            bool isMotherFormation = IsMotherLeader(leaderSourceSector);
            // Offsets are taken against the leader's source cell as fixed vectors, so nothing done
            // to the sectors afterwards changes them.
            List<FormationMemberSnapshot> memberSnapshots = CaptureFormationMemberSnapshots(
                leaderSourceSector,
                members);
            List<FormationCelestialSnapshot> celestialSnapshots = CaptureFormationCelestialSnapshots(
                leaderSourceSector,
                members);
            // A missing destination, or nothing to carry, gives an empty plan that is still
            // flagged as Mother or not.
            if (leaderDestinationSector == null || (memberSnapshots.Count == 0 && celestialSnapshots.Count == 0))
            {
                return new FormationMovementPlan(
                    System.Array.Empty<FormationMemberMove>(),
                    System.Array.Empty<FormationMemberMove>(),
                    System.Array.Empty<FormationCelestialMove>(),
                    isMotherFormation);
            }

            // Every cell the formation currently occupies, leader included. These cells are
            // vacated by the move, so a follower may target one even when a ship stands there now.
            HashSet<Vector2Int> formationSourceCoords = new HashSet<Vector2Int>();
            if (leaderSourceSector != null)
            {
                formationSourceCoords.Add(leaderSourceSector.AxialCoords);
            }

            foreach (FormationMemberSnapshot memberSnapshot in memberSnapshots)
            {
                formationSourceCoords.Add(memberSnapshot.SourceCoords);
            }

            // Kept apart from ship sources, because an asteroid field may land on a cell holding
            // another body only if that body is itself moving.
            HashSet<Vector2Int> celestialSourceCoords = new HashSet<Vector2Int>();
            foreach (FormationCelestialSnapshot celestialSnapshot in celestialSnapshots)
            {
                celestialSourceCoords.Add(celestialSnapshot.SourceCoords);
            }

            List<FormationMemberMove> survivingMovableMembers = new List<FormationMemberMove>();
            List<FormationMemberMove> destroyedDuringMovement = new List<FormationMemberMove>();
            List<FormationCelestialMove> celestialMoves = new List<FormationCelestialMove>();
            // Claims are first come, first served, in snapshot order. The leader's destination is
            // never a follower target, because every member comes from a non-zero neighbour
            // offset.
            HashSet<Vector2Int> claimedDestinationCoords = new HashSet<Vector2Int>();
            HashSet<Vector2Int> claimedCelestialDestinationCoords = new HashSet<Vector2Int>();

            foreach (FormationMemberSnapshot memberSnapshot in memberSnapshots)
            {
                // Example: a leader moving from (0,0) to (1,0) with a drone at (-1,0) gives the
                // offset (-1,0) and the target (0,0). That is the leader's old cell, accepted
                // because it is a formation source.
                Vector2Int destinationCoords = leaderDestinationSector.AxialCoords + memberSnapshot.RelativeOffsetFromLeader;
                if (!GetFormationFollowerDestination(
                        memberSnapshot,
                        destinationCoords,
                        formationSourceCoords,
                        claimedDestinationCoords,
                        out ILogicSector destinationSector,
                        isMotherFormation))
                {
                    // A failed follower is recorded as destroyed rather than left behind. When the
                    // target cell exists, the entry keeps the sector that blocked it.
                    destroyedDuringMovement.Add(
                        new FormationMemberMove(
                            memberSnapshot.SourceSector,
                            memberSnapshot.SourceCoords,
                            destinationSector,
                            memberSnapshot.ShipType,
                            memberSnapshot.ShipFaction,
                            memberSnapshot.ShipData,
                            memberSnapshot.CanInitiateMelee));
                    continue;
                }

                // Only successful followers claim their target, so a destroyed follower does not
                // block a later one aimed at the same cell.
                claimedDestinationCoords.Add(destinationCoords);
                survivingMovableMembers.Add(
                    new FormationMemberMove(
                        memberSnapshot.SourceSector,
                        memberSnapshot.SourceCoords,
                        destinationSector,
                        memberSnapshot.ShipType,
                        memberSnapshot.ShipFaction,
                        memberSnapshot.ShipData,
                        memberSnapshot.CanInitiateMelee));
            }

            foreach (FormationCelestialSnapshot celestialSnapshot in celestialSnapshots)
            {
                Vector2Int destinationCoords = leaderDestinationSector.AxialCoords + celestialSnapshot.RelativeOffsetFromLeader;
                if (!GetFormationCelestialDestination(
                        celestialSnapshot,
                        destinationCoords,
                        celestialSourceCoords,
                        claimedCelestialDestinationCoords,
                        out ILogicSector destinationSector))
                {
                    // An asteroid field that cannot move is dropped from the plan instead of being
                    // listed as destroyed.
                    continue;
                }

                claimedCelestialDestinationCoords.Add(destinationCoords);
                celestialMoves.Add(
                    new FormationCelestialMove(
                        celestialSnapshot.SourceSector,
                        celestialSnapshot.SourceCoords,
                        destinationSector,
                        celestialSnapshot.CelestialBodyType,
                        celestialSnapshot.PlanetData,
                        celestialSnapshot.HasPlanetData));
            }

            // Runs after every destination is decided, because demotion depends on the full
            // destroyed list.
            ReclassifySurvivorsCollidingWithDestroyedFormationAllies(
                survivingMovableMembers,
                destroyedDuringMovement,
                ResolveLeaderFaction(leaderSourceSector));

            return new FormationMovementPlan(
                survivingMovableMembers,
                destroyedDuringMovement,
                celestialMoves,
                isMotherFormation);
        }

        /// <summary>
        /// Se un follower è "sopravvissuto" su una cella destinazione che era la sorgente di un compagno
        /// distrutto dalla formazione, lo declassa tra i follower distrutti.
        /// </summary>
        private static void ReclassifySurvivorsCollidingWithDestroyedFormationAllies(
            List<FormationMemberMove> survivingMembers,
            List<FormationMemberMove> destroyedMembers,
            Faction leaderFaction)
        {
            if (survivingMembers.Count == 0 || destroyedMembers.Count == 0)
            {
                return;
            }

            // Only the sources of destroyed ships in the leader's faction count; enemy ships
            // captured by a Mother formation are ignored.
            HashSet<Vector2Int> destroyedAlliedSourceCoords = new HashSet<Vector2Int>();
            foreach (FormationMemberMove destroyed in destroyedMembers)
            {
                if (destroyed.SourceSector != null && destroyed.ShipFaction == leaderFaction)
                {
                    destroyedAlliedSourceCoords.Add(destroyed.SourceCoords);
                }
            }

            if (destroyedAlliedSourceCoords.Count == 0)
            {
                return;
            }

            // Iterates backwards so RemoveAt does not skip the next survivor. The set is built
            // once beforehand, so a survivor demoted here does not in turn demote others aimed at
            // its own source.
            for (int index = survivingMembers.Count - 1; index >= 0; index--)
            {
                FormationMemberMove survivor = survivingMembers[index];
                if (survivor.DestinationSector == null)
                {
                    continue;
                }

                if (!destroyedAlliedSourceCoords.Contains(survivor.DestinationSector.AxialCoords))
                {
                    continue;
                }

                survivingMembers.RemoveAt(index);
                destroyedMembers.Add(survivor);
            }
        }

        public bool IsFormationAllySector(ILogicSector sector)
        {
            if (!_formationModeActive || sector == null)
            {
                return false;
            }

            // While formation mode is on, excluded drones still count as allies. Both excluded and
            // current members match by reference or by coordinates, so a different sector object
            // on the same cell also qualifies.
            if (_excludedFormationMembers.Contains(sector))
            {
                return true;
            }

            Vector2Int sectorCoords = sector.AxialCoords;
            foreach (ILogicSector excluded in _excludedFormationMembers)
            {
                if (excluded != null && excluded.AxialCoords == sectorCoords)
                {
                    return true;
                }
            }

            foreach (ILogicSector member in _selectedFormationMembers)
            {
                if (ReferenceEquals(member, sector) ||
                    (member != null && member.AxialCoords == sectorCoords))
                {
                    return true;
                }
            }

            return false;
        }

        private List<FormationMemberSnapshot> CaptureFormationMemberSnapshots(
            ILogicSector leaderSector,
            IReadOnlyList<ILogicSector> members)
        {
            List<FormationMemberSnapshot> snapshots = new List<FormationMemberSnapshot>();
            if (leaderSector == null || members == null || members.Count == 0)
            {
                return snapshots;
            }

            foreach (ILogicSector member in members)
            {
                if (member == null || member.ShipInSector == ShipType.None)
                {
                    continue;
                }

                // Ships without readable ShipData are skipped silently; they neither move nor
                // appear among the destroyed followers.
                if (!member.GetShipData(out ShipData shipData))
                {
                    continue;
                }

                // Resolved for each member. With a leader of Faction.None, this falls back to the
                // current turn's faction.
                bool canInitiateMelee = member.ShipFaction == ResolveLeaderFaction(leaderSector);
                snapshots.Add(
                    new FormationMemberSnapshot(
                        member,
                        member.AxialCoords,
                        member.AxialCoords - leaderSector.AxialCoords,
                        member.ShipInSector,
                        member.ShipFaction,
                        shipData,
                        canInitiateMelee));
            }

            return snapshots;
        }

        /// <summary>
        /// Returns the leader's own faction, unless the leader is null or of Faction.None; then the
        /// faction whose turn it is is used.
        /// </summary>
        private Faction ResolveLeaderFaction(ILogicSector leaderSector)
        {
            if (leaderSector != null && leaderSector.ShipFaction != Faction.None)
            {
                return leaderSector.ShipFaction;
            }

            return _currentTurnFaction;
        }

        private List<FormationCelestialSnapshot> CaptureFormationCelestialSnapshots(
            ILogicSector leaderSector,
            IReadOnlyList<ILogicSector> members)
        {
            List<FormationCelestialSnapshot> snapshots = new List<FormationCelestialSnapshot>();
            // Asteroids follow only a Mother leader. A sector holding both a ship and asteroids
            // yields both a member snapshot and an asteroid snapshot.
            if (leaderSector == null || !IsMotherLeader(leaderSector) || members == null || members.Count == 0)
            {
                return snapshots;
            }

            foreach (ILogicSector member in members)
            {
                if (member == null || member.CelestialBodyInSector != CelestialBodyType.Asteroids)
                {
                    continue;
                }

                bool hasPlanetData = member.GetPlanetData(out PlanetData planetData);
                snapshots.Add(
                    new FormationCelestialSnapshot(
                        member,
                        member.AxialCoords,
                        member.AxialCoords - leaderSector.AxialCoords,
                        member.CelestialBodyInSector,
                        planetData,
                        hasPlanetData));
            }

            return snapshots;
        }

        private bool GetFormationCelestialDestination(
            FormationCelestialSnapshot snapshot,
            Vector2Int targetCoords,
            HashSet<Vector2Int> celestialSourceCoords,
            HashSet<Vector2Int> claimedDestinationCoords,
            out ILogicSector destinationSector)
        {
            destinationSector = null;
            // A cell already claimed by another field, or one missing from the grid, rejects the
            // move.
            if (claimedDestinationCoords.Contains(targetCoords) ||
                !_gridMap.TryGetValue(targetCoords, out destinationSector) ||
                destinationSector == null)
            {
                return false;
            }

            // An empty cell always accepts the field; ships standing on the target are not
            // considered.
            if (destinationSector.CelestialBodyInSector == CelestialBodyType.None)
            {
                return true;
            }

            // A cell holding any body accepts the field only when that body is another asteroid
            // field moving with this formation.
            return celestialSourceCoords.Contains(targetCoords);
        }

        private bool GetFormationFollowerDestination(
            FormationMemberSnapshot snapshot,
            Vector2Int targetCoords,
            HashSet<Vector2Int> formationSourceCoords,
            HashSet<Vector2Int> claimedDestinationCoords,
            out ILogicSector destinationSector,
            bool isMotherFormation = false)
        {
            // On later failures, destinationSector keeps the sector that was looked up, which is
            // why destroyed moves can name the cell that blocked them.
            destinationSector = null;
            if (claimedDestinationCoords.Contains(targetCoords) ||
                !_gridMap.TryGetValue(targetCoords, out destinationSector) ||
                destinationSector == null)
            {
                return false;
            }

            // Terrain is checked first, so an unsuitable body rejects the follower even when no
            // ship occupies the cell.
            if (!CanFormationMemberOccupySector(snapshot.ShipType, snapshot.ShipData, destinationSector, isMotherFormation))
            {
                return false;
            }

            if (destinationSector.ShipInSector == ShipType.None)
            {
                return true;
            }

            // A same-faction occupant is acceptable only when its cell is a formation source and
            // the follower belongs to the leader's faction. Anything else counts as a collision.
            if (destinationSector.ShipFaction == snapshot.ShipFaction)
            {
                if (!formationSourceCoords.Contains(targetCoords))
                {
                    return false;
                }

                if (!snapshot.CanInitiateMelee)
                {
                    return false;
                }

                return true;
            }

            // A foreign occupant standing on a formation source is part of this formation, such as
            // an enemy ship captured by a Mother, and moves away with it.
            if (formationSourceCoords.Contains(targetCoords))
            {
                return true;
            }

            // Otherwise the follower meets a foreign ship that is not moving. Only leader-faction
            // followers may go in, and never against an occupant of Faction.None.
            if (!snapshot.CanInitiateMelee)
            {
                return false;
            }

            return destinationSector.ShipFaction != Faction.None;
        }

        private static bool CanFormationMemberOccupySector(
            ShipType shipType,
            ShipData shipData,
            ILogicSector destinationSector,
            bool isMotherFormation = false)
        {
            if (destinationSector == null)
            {
                return false;
            }

            // Open space suits every ship type.
            if (destinationSector.CelestialBodyInSector == CelestialBodyType.None)
            {
                return true;
            }

            if (destinationSector.CelestialBodyInSector == CelestialBodyType.Asteroids)
            {
                // Mothers never enter asteroids; other types rely on canEnterAsteroidField in
                // their ShipData.
                if (shipType == ShipType.Mother)
                {
                    return false;
                }

                return shipData.canEnterAsteroidField;
            }

            destinationSector.GetPlanetData(out PlanetData _);
            // Any body other than open space or asteroids rejects the follower.
            return false;
        }

        private void PopulateFormationMembers(List<ILogicSector> members, bool respectManualExclusions)
        {
            // Clearing first means the list is empty whenever formation mode is off or no leader
            // is selected.
            members.Clear();

            if (!_formationModeActive || _selectedShip == null)
            {
                return;
            }

            if (IsMotherLeader(_selectedShip))
            {
                AddMotherFormationPreview(_selectedShip, members, respectManualExclusions);
                return;
            }

            AddAdjacentDronePreview(_selectedShip, members, respectManualExclusions);
        }

        private bool HasPotentialFormationMembers(ILogicSector leaderSector)
        {
            if (leaderSector == null)
            {
                return false;
            }

            if (IsMotherLeader(leaderSector))
            {
                return HasPotentialMotherFormationMembers(leaderSector);
            }

            // Drone-rule leaders must pass CanBelongToFormation themselves; Mother leaders skip
            // this check.
            if (!CanBelongToFormation(leaderSector))
            {
                return false;
            }

            foreach (Vector2Int offset in FormationDirections)
            {
                // Exclusions are respected, so neighbours that are all excluded do not count.
                if (GetFormationDrone(leaderSector, offset, out _, respectManualExclusions: true))
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasPotentialMotherFormationMembers(ILogicSector leaderSector)
        {
            foreach (Vector2Int offset in FormationDirections)
            {
                if (GetMotherFormationSector(leaderSector, offset, out _, respectManualExclusions: true))
                {
                    return true;
                }
            }

            return false;
        }

        private void AddAdjacentDronePreview(
            ILogicSector leaderSector,
            List<ILogicSector> members,
            bool respectManualExclusions = true)
        {
            foreach (Vector2Int offset in FormationDirections)
            {
                if (!GetFormationDrone(leaderSector, offset, out ILogicSector droneSector, respectManualExclusions))
                {
                    continue;
                }

                if (!members.Contains(droneSector))
                {
                    members.Add(droneSector);
                }
            }
        }

        private void AddMotherFormationPreview(
            ILogicSector leaderSector,
            List<ILogicSector> members,
            bool respectManualExclusions = true)
        {
            foreach (Vector2Int offset in FormationDirections)
            {
                if (!GetMotherFormationSector(leaderSector, offset, out ILogicSector capturedSector, respectManualExclusions))
                {
                    continue;
                }

                if (!members.Contains(capturedSector))
                {
                    members.Add(capturedSector);
                }
            }
        }

        private bool GetFormationDrone(
            ILogicSector leaderSector,
            Vector2Int offset,
            out ILogicSector droneSector,
            bool respectManualExclusions = true)
        {
            droneSector = null;
            // Both the leader and the follower must pass CanBelongToFormation, and the follower
            // must be a Drone of exactly the leader's faction.
            if (leaderSector == null || !CanBelongToFormation(leaderSector))
            {
                return false;
            }

            Vector2Int coords = leaderSector.AxialCoords + offset;
            if (!_gridMap.TryGetValue(coords, out ILogicSector sector) || sector == null)
            {
                return false;
            }

            if (sector.ShipInSector != ShipType.Drone || sector.ShipFaction != leaderSector.ShipFaction)
            {
                return false;
            }

            if (!CanBelongToFormation(sector))
            {
                return false;
            }

            if (respectManualExclusions && _excludedFormationMembers.Contains(sector))
            {
                return false;
            }

            droneSector = sector;
            return true;
        }

        private bool GetMotherFormationSector(
            ILogicSector leaderSector,
            Vector2Int offset,
            out ILogicSector capturedSector,
            bool respectManualExclusions = true)
        {
            capturedSector = null;
            if (leaderSector == null || !IsMotherLeader(leaderSector))
            {
                return false;
            }

            Vector2Int coords = leaderSector.AxialCoords + offset;
            if (!_gridMap.TryGetValue(coords, out ILogicSector sector) || sector == null)
            {
                return false;
            }

            // Any adjacent ship, friend or foe, or any asteroid field is captured, with no faction
            // or type check.
            bool hasShip = sector.ShipInSector != ShipType.None;
            bool hasAsteroid = sector.CelestialBodyInSector == CelestialBodyType.Asteroids;
            if (!hasShip && !hasAsteroid)
            {
                return false;
            }

            if (respectManualExclusions && _excludedFormationMembers.Contains(sector))
            {
                return false;
            }

            capturedSector = sector;
            return true;
        }

        /// <summary>
        /// True only for a non-null sector flagged IsTeamSpawn that is not in an asteroid field.
        /// </summary>
        private static bool CanBelongToFormation(ILogicSector sector)
        {
            return sector != null &&
                   sector.IsTeamSpawn &&
                   sector.CelestialBodyInSector != CelestialBodyType.Asteroids;
        }

        /// <summary>
        /// Only the Mother ship type uses Mother rules; every other type, Drone included, uses the
        /// adjacent-drone rules.
        /// </summary>
        private static bool IsMotherLeader(ILogicSector sector)
        {
            return sector != null && sector.ShipInSector == ShipType.Mother;
        }
    }
}
