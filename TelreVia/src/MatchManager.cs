/*
 * Runs one match's rules and interaction flow on a hex-style grid of ILogicSector objects: it
 * tracks the selection, turns clicks into moves or attacks, updates the board and the per-faction
 * position maps, and decides check, checkmate, stalemate, repetition and victory. Clicks enter
 * through HandleSectorClick, which moves a small state machine (none selected, source selected,
 * target selected). CommitMovement and CommitAttackInternal then pass mother-check gates, change
 * sectors and maps, apply the formation plan and drone promotions, and call SwitchTurn. SwitchTurn
 * resolves hazard deaths, flips the turn, re-evaluates the phase and the Mother check, and records
 * positions for repetition. Formation, hazard, endgame and win helpers share the same maps, and
 * commit results go out through a static event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship;
using TelreVia.Planet;

namespace TelreVia
{
    namespace Logic
    {
        /// <summary>
        /// One instance per match holds the selection, turn and outcome state. The commit event is
        /// static, so every subscriber receives commits from every instance.
        /// </summary>
        public class MatchManager
        {
            /// <summary>
            /// Raised by RaiseMatchCommitted after a completed move, attack or checkmate
            /// self-destruction. The payload joins a presentation snapshot, taken before the board
            /// changed, with the final result.
            /// </summary>
            public static event Action<MatchCommitContext> OnMatchCommitted;

            private readonly WinMatchManager _winMatchManager;
            private readonly FormationManager _formationManager;
            private readonly FormationCommitApplier _formationCommitApplier;
            /// <summary>
            /// Fed after every leader and formation move or attack. At the end of each turn it
            /// reports which ships of the ending faction are destroyed for staying too long.
            /// </summary>
            private readonly HazardStayTracker _hazardStayTracker;
            /// <summary>
            /// Holds the position history used for threefold repetition, plus the check, stalemate,
            /// legal-move and insufficient-material evaluations.
            /// </summary>
            private readonly EndgameEvaluator _endgameEvaluator;
            private ILogicSector _selectedShip;
            private ILogicSector _selectedMovementTarget;
            /// <summary>
            /// Reach lists of the current source, filled by LegalMoveFilter when a source is
            /// accepted and emptied when one is rejected. ClearSelection leaves them as they are.
            /// IsReachable, IsAttackable and GetReachableAndAttackable read them.
            /// </summary>
            private List<ILogicSector> _selectedShipReachable;
            private List<ILogicSector> _selectedShipAttackable;
            /// <summary>
            /// Per-type templates, read only when a Drone is promoted to Bomber. A null map makes a
            /// promotion keep the Drone's existing data.
            /// </summary>
            private readonly IReadOnlyDictionary<ShipType, ShipData> _shipDataByType;
            /// <summary>
            /// Starts false for both sides and becomes true the first time that faction commits a
            /// move or attack. Only the movement undo path sets it back to false. Only Red and Blue
            /// are keys, so it may only be indexed with one of those two.
            /// </summary>
            private readonly Dictionary<Faction, bool> _firstMoveBonusConsumedByFaction = new Dictionary<Faction, bool>
            {
                { Faction.Red, false },
                { Faction.Blue, false }
            };

            public bool GameEnded { get; private set; }
            public MatchInteractionState State { get; private set; }
            /// <summary>
            /// Prefers the target: with both a ship and a target chosen this returns the target.
            /// </summary>
            public ILogicSector SelectedSector => _selectedMovementTarget ?? _selectedShip;
            public ILogicSector SelectedShip => _selectedShip;
            public ILogicSector SelectedMovementTarget => _selectedMovementTarget;
            /// <summary>
            /// Reads false when there is no formation manager, so every formation bonus below falls
            /// to zero.
            /// </summary>
            public bool IsFormationModeActive => _formationManager?.IsFormationModeActive ?? false;
            /// <summary>
            /// Counts the friendly ships that could join a formation led from this sector, for
            /// previews. Null sectors, empty sectors and Bombers return 0. For example, a Cruiser
            /// with two adjacent eligible allies yields 2.
            /// </summary>
            public int GetPotentialFormationAttackBonus(ILogicSector leaderSector)
            {
                if (leaderSector == null || leaderSector.ShipInSector == ShipType.None || leaderSector.ShipInSector == ShipType.Bomber)
                    return 0;

                return _formationManager?.CountPotentialFriendlyFormationMembers(leaderSector) ?? 0;
            }
            /// <summary>
            /// Same guards as the potential bonus, but it only counts members already in the active
            /// formation, and returns 0 outside formation mode. Legal-move filtering, stalemate
            /// checks and HasAnyLegalMove use it as the attack bonus. Each active member adds one.
            /// </summary>
            public int GetCommitFormationAttackBonus(ILogicSector leaderSector)
            {
                if (leaderSector == null || leaderSector.ShipInSector == ShipType.None || leaderSector.ShipInSector == ShipType.Bomber)
                    return 0;
                if (!IsFormationModeActive || _formationManager == null)
                    return 0;

                return _formationManager.GetActiveFriendlyFormationMemberCount();
            }
            /// <summary>
            /// Returns the default plan, with no members, when there is no formation manager.
            /// </summary>
            public FormationManager.FormationMovementPlan PreviewFormationMovementPlan(ILogicSector leaderSourceSector, ILogicSector leaderDestinationSector)
            {
                return _formationManager?.PreviewFormationMovementPlan(leaderSourceSector, leaderDestinationSector)
                    ?? default(FormationManager.FormationMovementPlan);
            }
            public IReadOnlyList<ILogicSector> SelectedFormationMembers =>
                _formationManager?.SelectedFormationMembers ?? Array.Empty<ILogicSector>();
            /// <summary>
            /// Keys are sector AxialCoords. MoveShipInDictionaries and
            /// ResolvePresentationSecondarySector rely on that when they look up or re-key entries.
            /// </summary>
            public IReadOnlyDictionary<Vector2Int, ILogicSector> GridMap { get; }
            /// <summary>
            /// At runtime these are the Dictionary instances passed to the constructor, and this
            /// class writes to them through GetFactionDict. An entry exists exactly where that
            /// faction has a ship.
            /// </summary>
            public IReadOnlyDictionary<Vector2Int, ILogicSector> ShipPositionsRed { get; }
            public IReadOnlyDictionary<Vector2Int, ILogicSector> ShipPositionsBlue { get; }
            public IReadOnlyDictionary<Vector2Int, ILogicSector> CelestialBodyPositions { get; }
            /// <summary>
            /// Stays null until the first EvaluateMotherCheck. Selection, legal-move filtering and
            /// both commit paths pass it to MotherCheckCommitGate.
            /// </summary>
            public MotherCheckResult MotherCheck { get; private set; }
            public DrawReason? DrawOutcome { get; private set; }
            public Faction? DrawAffectedFaction { get; private set; }
            public Faction? WinnerFaction { get; private set; }
            public VictoryReason? VictoryOutcome { get; private set; }
            public Faction CurrentTurnFaction { get; private set; }
            /// <summary>
            /// Always the faction opposite CurrentTurnFaction, recomputed together with it in the
            /// constructor and in SwitchTurn.
            /// </summary>
            public Faction OpposeTurnFaction { get; private set; }
            public AiGamePhase CurrentGamePhase { get; private set; }
            /// <summary>
            /// Latches to true once a ship type that AgentHardRules counts as phase-ending is
            /// destroyed in combat. It is never reset, and the game-phase rules read it.
            /// </summary>
            public bool NonDroneKilledByEnemyAttack { get; private set; }
            public string MatchID { get; }
            /// <summary>
            /// When on, a ship of either faction can be selected and the mother-check selection
            /// gate is skipped. The commit gates still run.
            /// </summary>
            public bool DebugMoveMode { get; private set; }

            /// <summary>
            /// The position maps are kept as given, so the caller's later additions show up here.
            /// The game phase is set from the board by InitializeGamePhaseFromBoard once it is filled.
            /// </summary>
            public MatchManager(
                string matchId,
                Faction startingFaction,
                Dictionary<Vector2Int, ILogicSector> gridMap,
                Dictionary<Vector2Int, ILogicSector> shipPositionsRed,
                Dictionary<Vector2Int, ILogicSector> shipPositionsBlue,
                Dictionary<Vector2Int, ILogicSector> celestialBodyPositions,
                IReadOnlyDictionary<ShipType, ShipData> shipDataByType)
            {
                MatchID = matchId;
                GridMap = gridMap;
                ShipPositionsRed = shipPositionsRed;
                ShipPositionsBlue = shipPositionsBlue;
                CelestialBodyPositions = celestialBodyPositions;
                _shipDataByType = shipDataByType;
                // Empty lists here make IsReachable and IsAttackable false until the first source
                // is accepted.
                _selectedShipReachable = new List<ILogicSector>();
                _selectedShipAttackable = new List<ILogicSector>();
                CurrentTurnFaction = startingFaction;
                // Any starting faction other than Red, None included, makes Red the opposing side.
                OpposeTurnFaction = startingFaction == Faction.Red ? Faction.Blue : Faction.Red;
                _winMatchManager = new WinMatchManager(this);
                _formationManager = new FormationManager(gridMap, DebugLog);
                // The formation applier receives an adapter rather than the manager, which lets it
                // reach the private map, hazard and exposure operations declared further down.
                _formationCommitApplier = new FormationCommitApplier(new FormationBoardServices(this));
                _hazardStayTracker = new HazardStayTracker();
                _endgameEvaluator = new EndgameEvaluator();
            }
            /// <summary>
            /// Call this once the board and position maps are filled, because it derives the phase
            /// from GridMap and the combat-kill flag. After that, RecalculateGamePhaseAtTurnEnd
            /// only moves it forward.
            /// </summary>
            public void InitializeGamePhaseFromBoard()
            {
                CurrentGamePhase = AgentHardRules.GetGamePhase(GridMap, NonDroneKilledByEnemyAttack);
            }

            /// <summary>
            /// The casts hold because the constructor only accepts Dictionary instances.
            /// Faction.None yields null, which callers treat as "no map to change".
            /// </summary>
            private Dictionary<Vector2Int, ILogicSector> GetFactionDict(Faction f) => f switch
            {
                Faction.Blue => (Dictionary<Vector2Int, ILogicSector>)ShipPositionsBlue,
                Faction.Red => (Dictionary<Vector2Int, ILogicSector>)ShipPositionsRed,
                _ => null
            };

            /// <summary>
            /// Skipped for Faction.None, which has no key in the bonus table.
            /// </summary>
            private void ConsumeCurrentFactionFirstMoveBonus()
            {
                if (CurrentTurnFaction == Faction.None)
                    return;

                _firstMoveBonusConsumedByFaction[CurrentTurnFaction] = true;
            }
            public void SetDebugMoveMode(bool enabled)
            {
                DebugMoveMode = enabled;
                DebugLog($"DebugMoveMode impostato a {enabled}.");
            }
            /// <summary>
            /// Every log line carries the same tag and the current DebugMoveMode flag.
            /// </summary>
            private void DebugLog(string message)
            {
                LogicLogger.Debug("MatchManager][DebugMoveMode", DebugMoveMode, message);
            }
            /// <summary>
            /// Ignores a transition to the same state, so repeated RefreshState calls produce no
            /// duplicate log lines. The reason text only goes to the log.
            /// </summary>
            private void ChangeState(MatchInteractionState nextState, string reason)
            {
                if (State == nextState)
                    return;
                DebugLog($"State: {State} -> {nextState}. {reason}");
                State = nextState;
            }
            /// <summary>
            /// Derives the state from the data in priority order: ended game, then no ship, then
            /// ship without target, then ship with target. Transient states set during a commit,
            /// such as Moving, MeleeAttacking or Promoting, are overwritten as soon as this runs
            /// again.
            /// </summary>
            private void RefreshState()
            {
                if (GameEnded)
                {
                    ChangeState(MatchInteractionState.GameEnded, "La partita e' terminata.");
                    return;
                }
                if (_selectedShip == null)
                {
                    ChangeState(MatchInteractionState.NoneSelected, "Nessuna nave selezionata.");
                    return;
                }
                if (_selectedMovementTarget == null)
                {
                    ChangeState(MatchInteractionState.SourceSelected,
                        $"Sorgente selezionata in {_selectedShip.CoordinateScacchistica}.");
                    return;
                }
                ChangeState(MatchInteractionState.TargetSelected,
                    $"Target selezionato: {_selectedShip.CoordinateScacchistica} -> {_selectedMovementTarget.CoordinateScacchistica}.");
            }

            /// <summary>
            /// The formation manager keeps its own copy of the selection, turn, debug flag and end
            /// flag. Every formation query and toggle calls this first so that copy matches the
            /// current fields.
            /// </summary>
            private void SyncFormationContext()
            {
                _formationManager?.SyncContext(
                    _selectedShip,
                    _selectedMovementTarget,
                    CurrentTurnFaction,
                    DebugMoveMode,
                    GameEnded);
            }
            /// <summary>
            /// True only for a sector that holds a ship of another faction than the selected one
            /// and is in the current attackable list. An empty sector or an own ship never asks for
            /// an attack choice.
            /// </summary>
            public bool NeedsAttackChoice(ILogicSector sector) =>
                !GameEnded && sector != null && _selectedShip != null &&
                _selectedShip != sector && sector.ShipInSector != ShipType.None &&
                sector.ShipFaction != _selectedShip.ShipFaction && IsAttackable(sector);
            public bool NeedsFormationChoice(ILogicSector sector)
            {
                SyncFormationContext();
                return _formationManager?.NeedsFormationChoice(sector) ?? false;
            }
            public bool CanStartFormationWith(ILogicSector sector)
            {
                SyncFormationContext();
                return _formationManager?.CanStartFormationWith(sector) ?? false;
            }
            public bool WouldDeselectFormationMember(ILogicSector sector)
            {
                SyncFormationContext();
                return _formationManager?.WouldDeselectFormationMember(sector) ?? false;
            }
            /// <summary>
            /// Accepts an occupied sector that isn't already the source. Outside debug mode the
            /// ship must belong to the turn faction and, under check, pass the mother-check
            /// selection gate. On success it drops any formation, sets the source, clears the
            /// target and recomputes both reach lists with the commit attack bonus. A rejection
            /// leaves the previous source in place but empties its reach lists.
            /// </summary>
            public bool SelectSectorSource(ILogicSector sector)
            {
                if (sector == null || sector.ShipInSector == ShipType.None || _selectedShip == sector)
                    return false;
                bool ok = DebugMoveMode || sector.ShipFaction == CurrentTurnFaction;
                if (ok && !DebugMoveMode && IsMotherCheckActive)
                {
                    ok = MotherCheckCommitGate.IsSelectableUnderCheck(sector, MotherCheck);
                    if (!ok)
                        DebugLog("CanSelectSectorSource rifiutato: scacco attivo, nave non autorizzata a muoversi.");
                }

                if (ok)
                {
                    ClearFormationContext();
                    _selectedShip = sector;
                    _selectedMovementTarget = null;
                    GetAllyAndEnemyShipMaps(out var allyShips, out var enemyShips);
                    LegalMoveFilter.GetMoves(
                        sector, GridMap, CurrentTurnFaction, allyShips, enemyShips,
                        MotherCheck, GetCommitFormationAttackBonus(sector), LegalMoveFilterMode.ForCommit,
                        out _selectedShipReachable, out _selectedShipAttackable);
                    RefreshState();
                }
                else
                {
                    _selectedShipReachable.Clear();
                    _selectedShipAttackable.Clear();
                    // This message only covers the wrong-faction case. A rejection under check was
                    // already logged above.
                    if (sector.ShipFaction != CurrentTurnFaction)
                        DebugLog("CanSelectSectorSource rifiutato: nave non e' della fazione di turno.");
                }
                return ok;
            }
            public bool IsMotherCheckActive => MotherCheckCommitGate.IsCheckActive(MotherCheck);
            public bool IsSectorAllowedUnderMotherCheck(ILogicSector sector)
            {
                return MotherCheckCommitGate.IsSectorAllowed(sector, MotherCheck);
            }
            /// <summary>
            /// The same computation SelectSectorSource performs, but it doesn't touch the selection
            /// or the cached lists. A null sector gets a bonus of 0.
            /// </summary>
            public void GetLegalMovesForCommit(ILogicSector sector,
                out List<ILogicSector> reachable, out List<ILogicSector> attackable)
            {
                GetAllyAndEnemyShipMaps(out var allyShips, out var enemyShips);
                LegalMoveFilter.GetMoves(
                    sector, GridMap, CurrentTurnFaction, allyShips, enemyShips,
                    MotherCheck, sector != null ? GetCommitFormationAttackBonus(sector) : 0,
                    LegalMoveFilterMode.ForCommit,
                    out reachable, out attackable);
            }

            public void FilterMovesUnderMotherCheck(
                ILogicSector sector,
                IReadOnlyList<ILogicSector> reachable,
                IReadOnlyList<ILogicSector> attackable,
                out List<ILogicSector> filteredReachable,
                out List<ILogicSector> filteredAttackable)
            {
                MotherCheckCommitGate.FilterMovesUnderCheck(
                    sector,
                    MotherCheck,
                    reachable,
                    attackable,
                    out filteredReachable,
                    out filteredAttackable);
            }

            /// <summary>
            /// Ally and enemy maps always come from the turn faction, not from the sector's own
            /// faction. The commit attack bonus is passed so that attacks from a formation are
            /// judged with their real strength.
            /// </summary>
            public void FilterMovesAvoidingMotherLethalExposure(
                ILogicSector sector,
                IReadOnlyList<ILogicSector> reachable,
                IReadOnlyList<ILogicSector> attackable,
                out List<ILogicSector> filteredReachable,
                out List<ILogicSector> filteredAttackable)
            {
                GetAllyAndEnemyShipMaps(out var allyShips, out var enemyShips);
                int commitAttackBonus = sector != null ? GetCommitFormationAttackBonus(sector) : 0;
                MotherCheckRules.FilterMovesAvoidingMotherLethalExposure(
                    sector,
                    CurrentTurnFaction,
                    allyShips,
                    enemyShips,
                    GridMap,
                    reachable,
                    attackable,
                    out filteredReachable,
                    out filteredAttackable,
                    commitAttackBonus);
            }

            public void FilterMovesForCommit(
                ILogicSector sector,
                IReadOnlyList<ILogicSector> reachable,
                IReadOnlyList<ILogicSector> attackable,
                out List<ILogicSector> filteredReachable,
                out List<ILogicSector> filteredAttackable)
            {
                GetAllyAndEnemyShipMaps(out var allyShips, out var enemyShips);
                LegalMoveFilter.ApplyCommitFilters(
                    sector,
                    MotherCheck,
                    CurrentTurnFaction,
                    allyShips,
                    enemyShips,
                    GridMap,
                    sector != null ? GetCommitFormationAttackBonus(sector) : 0,
                    reachable,
                    attackable,
                    out filteredReachable,
                    out filteredAttackable);
            }

            /// <summary>
            /// Any turn faction other than Blue, None included, is treated as the Red side.
            /// </summary>
            private void GetAllyAndEnemyShipMaps(
                out IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
                out IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips)
            {
                if (CurrentTurnFaction == Faction.Blue)
                {
                    allyShips = ShipPositionsBlue;
                    enemyShips = ShipPositionsRed;
                }
                else
                {
                    allyShips = ShipPositionsRed;
                    enemyShips = ShipPositionsBlue;
                }
            }
            public bool IsSelected(ILogicSector sector) =>
                _selectedShip == sector || _selectedMovementTarget == sector;
            /// <summary>
            /// Both outputs are the cached field lists for any non-null source, whichever sector is
            /// passed. A later rejected selection clears those same list objects. A null source
            /// gets fresh empty lists.
            /// </summary>
            public void GetReachableAndAttackable(ILogicSector sourceSector,
                out IReadOnlyList<ILogicSector> reachable,
                out IReadOnlyList<ILogicSector> attackable)
            {
                reachable = sourceSector != null ? _selectedShipReachable : new List<ILogicSector>();
                attackable = sourceSector != null ? _selectedShipAttackable : new List<ILogicSector>();
            }
            /// <summary>
            /// Converts the remote flag into the melee flag that HandleSectorClick expects.
            /// </summary>
            public MatchCommitResult ResolveClickOnSector(ILogicSector clickedSector, bool singleSelectionMode,
                bool remoteAttack, bool formationIntent = false)
            {
                return HandleSectorClick(clickedSector, singleSelectionMode, !remoteAttack, formationIntent);
            }
            /// <summary>
            /// The previous selection is captured before anything changes, so every result reports
            /// what was selected when the click arrived. Formation handling runs first: a formation
            /// click toggles or starts a formation, while a normal click can return the leader to
            /// single movement or toggle a member. Only a click none of those consume reaches the
            /// state machine.
            /// </summary>
            public MatchCommitResult HandleSectorClick(ILogicSector clickedSector, bool singleSelectionMode,
                bool isMeleeAttack, bool formationIntent = false)
            {
                var prevShip = _selectedShip;
                var prevTarget = _selectedMovementTarget;
                if (clickedSector == null || GameEnded)
                    return RejectClick(prevShip, prevTarget);
                if (formationIntent && ToggleFormation(clickedSector))
                {
                    RefreshState();
                    return BuildResult(prevShip, prevTarget);
                }
                if (!formationIntent && SelectLeaderForSingleMovement(clickedSector))
                {
                    RefreshState();
                    return BuildResult(prevShip, prevTarget);
                }
                if (!formationIntent && ToggleFormationMember(clickedSector))
                {
                    RefreshState();
                    return BuildResult(prevShip, prevTarget);
                }
                // Recomputing the state here puts any transient commit state back to a selection
                // state before the switch chooses a handler.
                RefreshState();
                return State switch
                {
                    MatchInteractionState.NoneSelected =>
                        SelectSource(clickedSector) ? BuildResult(prevShip, prevTarget) : RejectClick(prevShip, prevTarget),
                    MatchInteractionState.SourceSelected =>
                        HandleSourceSelected(clickedSector, singleSelectionMode, isMeleeAttack, prevShip, prevTarget),
                    MatchInteractionState.TargetSelected =>
                        HandleTargetSelected(clickedSector, singleSelectionMode, isMeleeAttack, prevShip, prevTarget),
                    _ => RejectClick(prevShip, prevTarget),
                };
            }
            /// <summary>
            /// Clicking an own-faction ship again reselects the source. Any other click must hit a
            /// reachable or attackable sector. For example, in single-selection mode a click on an
            /// empty reachable sector selects it as target and commits the move at once. In
            /// two-click mode it only becomes the target.
            /// </summary>
            private MatchCommitResult HandleSourceSelected(ILogicSector clicked, bool singleMode, bool isMelee,
                ILogicSector prevShip, ILogicSector prevTarget)
            {
                if (IsSourceClick(clicked))
                {
                    if (!SelectSource(clicked))
                        return RejectClick(prevShip, prevTarget);
                    return BuildResult(prevShip, prevTarget);
                }
                if (!SelectTarget(clicked))
                    return RejectClick(prevShip, prevTarget);
                return BuildResult(prevShip, prevTarget, CommitNow(clicked, singleMode, isMelee));
            }
            /// <summary>
            /// A click on the current target confirms and commits it. Any other click reselects a
            /// source or picks a new target and may commit at once. If the commit on the current
            /// target failed, SelectTarget refuses the same sector and the click is rejected.
            /// </summary>
            private MatchCommitResult HandleTargetSelected(ILogicSector clicked, bool singleMode, bool isMelee,
                ILogicSector prevShip, ILogicSector prevTarget)
            {
                var cr = CommitSelectedTarget(clicked, isMelee);
                if (cr.IsCommitted)
                    return BuildResult(prevShip, prevTarget, cr);
                bool ok = IsSourceClick(clicked) ? SelectSource(clicked) : SelectTarget(clicked);
                if (!ok)
                    return RejectClick(prevShip, prevTarget);
                return BuildResult(prevShip, prevTarget, CommitNow(clicked, singleMode, isMelee));
            }
            /// <summary>
            /// Callers have already rejected null. True for an occupied sector when no source is
            /// chosen, or when the ship belongs to the source's faction. So clicking an enemy ship
            /// is treated as a target, never as a source.
            /// </summary>
            private bool IsSourceClick(ILogicSector sector) =>
                (sector?.ShipInSector != ShipType.None) &&
                (_selectedShip == null || sector.ShipFaction == _selectedShip.ShipFaction || sector == _selectedShip);
            public bool IsReachable(ILogicSector sector) =>
                sector != null ? _selectedShipReachable?.Contains(sector) == true : false;
            public bool IsAttackable(ILogicSector sector) =>
                sector != null ? _selectedShipAttackable?.Contains(sector) == true : false;

            /// <summary>
            /// Adds a state refresh to SelectSectorSource. It rejects empty sectors and the current
            /// source before calling it.
            /// </summary>
            private bool SelectSource(ILogicSector sector)
            {
                if ((sector != null && sector.ShipInSector == ShipType.None) || _selectedShip == sector)
                    return false;
                bool ok = SelectSectorSource(sector);
                RefreshState();
                return ok;
            }
            /// <summary>
            /// Only sectors in the cached reach lists can become targets. Formation members are
            /// refreshed because which members can follow depends on the chosen target.
            /// </summary>
            private bool SelectTarget(ILogicSector sector)
            {
                if (sector == null || _selectedMovementTarget == sector ||
                    (!IsReachable(sector) && !IsAttackable(sector)))
                    return false;
                _selectedMovementTarget = sector;
                RefreshFormationMembers();
                RefreshState();
                return true;
            }
            /// <summary>
            /// First tries to toggle the formation as the selection stands. If that fails and the
            /// clicked ship can lead one, it becomes the source. The context is then synced a
            /// second time so the toggle sees the new source.
            /// </summary>
            private bool ToggleFormation(ILogicSector clickedSector)
            {
                SyncFormationContext();

                if (_formationManager == null || clickedSector == null)
                    return false;

                if (_formationManager.ToggleFormation(clickedSector))
                    return true;

                if (!_formationManager.CanStartFormationWith(clickedSector) || !SelectSectorSource(clickedSector))
                    return false;

                SyncFormationContext();
                return _formationManager.ToggleFormation(clickedSector);
            }
            /// <summary>
            /// In formation mode, a click on the current leader drops both the target and the
            /// formation, returning to single movement with the leader still selected.
            /// </summary>
            private bool SelectLeaderForSingleMovement(ILogicSector clickedSector)
            {
                if (!IsFormationModeActive || clickedSector != _selectedShip)
                    return false;

                _selectedMovementTarget = null;
                ClearFormationContext();
                return true;
            }
            private bool ToggleFormationMember(ILogicSector clickedSector)
            {
                SyncFormationContext();
                return _formationManager?.TryToggleFormationMember(clickedSector) ?? false;
            }
            private void ClearFormationContext()
            {
                _formationManager?.Clear();
            }
            private void RefreshFormationMembers()
            {
                SyncFormationContext();
                _formationManager?.RefreshMembers();
            }
            /// <summary>
            /// Returns an uncommitted None result when the click shouldn't commit yet. The caller's
            /// BuildResult still reports it as accepted.
            /// </summary>
            private MatchCommitResult CommitNow(ILogicSector clickedSector, bool singleSelectionMode, bool isMeleeAttack)
            {
                return ShouldCommitNow(clickedSector, singleSelectionMode)
                    ? CommitSelectedTarget(clickedSector, isMeleeAttack)
                    : new MatchCommitResult(TargetCommitKind.None);
            }
            /// <summary>
            /// Commits immediately only when the clicked sector is the target just selected, and
            /// either single-selection mode is on or the target is occupied. An attack therefore
            /// needs one click on the enemy, while a move to an empty sector in two-click mode
            /// waits for a confirming click.
            /// </summary>
            private bool ShouldCommitNow(ILogicSector clickedSector, bool singleSelectionMode) =>
                _selectedMovementTarget == clickedSector &&
                (singleSelectionMode || clickedSector.ShipInSector != ShipType.None);
            /// <summary>
            /// Copies the commit fields and replaces the previous-selection fields with the sectors
            /// captured at click time. The rejection flag is always false. The default result gives
            /// a kind-None result that still counts as accepted.
            /// </summary>
            private static MatchCommitResult BuildResult(
                ILogicSector prevShip,
                ILogicSector prevTarget,
                MatchCommitResult cr = default)
                => new MatchCommitResult(
                    cr.Kind,
                    cr.SecondarySector,
                    cr.ClearedDuringResolution,
                    cr.ClearedEndTurn,
                    prevShip,
                    prevTarget,
                    false,
                    cr.AttackerAdvanced,
                    cr.PromotionSector,
                    cr.PromotedShipType,
                    cr.ShipTransfers,
                    null,
                    cr.CelestialBodyTransfers,
                    cr.AdditionalPromotionSectors);
            /// <summary>
            /// The only builder that sets the rejection flag. It carries no commit data, just the
            /// previous selection.
            /// </summary>
            private static MatchCommitResult RejectClick(ILogicSector prevShip, ILogicSector prevTarget) =>
                new MatchCommitResult(TargetCommitKind.None, null, null, null, prevShip, prevTarget, true);
            public void ClearSelection()
            {
                _selectedShip = _selectedMovementTarget = null;
                ClearFormationContext();
                RefreshState();
            }
            /// <summary>
            /// Requires a source, a target, and a click on that target. An empty target means a
            /// move; an occupied one means an attack, remote when not melee. A failed commit
            /// refreshes the state, so a transient state such as Moving reverts to TargetSelected.
            /// </summary>
            private MatchCommitResult CommitSelectedTarget(ILogicSector clickedSector, bool isMeleeAttack)
            {
                if (_selectedShip == null || _selectedMovementTarget == null ||
                    clickedSector != _selectedMovementTarget)
                {
                    RefreshState();
                    return new MatchCommitResult(TargetCommitKind.None);
                }
                var cr = _selectedMovementTarget.ShipInSector == ShipType.None
                    ? CommitMovement()
                    : CommitAttackInternal(!isMeleeAttack);
                if (!cr.IsCommitted)
                    RefreshState();
                return cr;
            }
            /// <summary>
            /// Order matters. The move is validated, the presentation and formation plan are
            /// captured, the mother-check gate runs, and only then does the board change. After the
            /// change, formation members follow, drone promotions apply, the check is re-tested and
            /// the turn switches. A failure before the board changes returns None with nothing
            /// modified.
            /// </summary>
            private MatchCommitResult CommitMovement()
            {
                // Set before validation, so a rejected move leaves Moving until the caller
                // refreshes the state.
                ChangeState(MatchInteractionState.Moving,
                    $"Commit movimento in corso verso {_selectedMovementTarget.CoordinateScacchistica}.");
                if (!IsReachable(_selectedMovementTarget) ||
                    !_selectedShip.GetShipData(out var shipData))
                    return new MatchCommitResult(TargetCommitKind.None);
                // Captured before any change so the presentation sees the board as it was before
                // the move.
                var presentationCapture = MatchCommitContext.CapturePresentation(
                    _selectedShip,
                    _selectedMovementTarget,
                    _selectedMovementTarget,
                    isRemoteAttack: false);
                SyncFormationContext();
                // Members' destinations are planned from the leader's current source and target,
                // so this must run before the leader leaves its sector.
                FormationManager.FormationMovementPlan formationMasterPlan = _formationManager?.BuildCompactMovementPlan(_selectedShip, _selectedMovementTarget)
                    ?? default(FormationManager.FormationMovementPlan);

                // The gate judges the move against the maps as they are before the move.
                GetAllyAndEnemyShipMaps(
                    out IReadOnlyDictionary<Vector2Int, ILogicSector> allyShipsBeforeMove,
                    out IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShipsBeforeMove);

                if (!MotherCheckCommitGate.CanCommitMove(
                        IsMotherCheckActive,
                        _selectedShip,
                        _selectedMovementTarget,
                        CurrentTurnFaction,
                        GridMap,
                        allyShipsBeforeMove,
                        enemyShipsBeforeMove,
                        formationMasterPlan,
                        out string checkBlockReason))
                {
                    DebugLog(checkBlockReason);
                    return new MatchCommitResult(TargetCommitKind.None);
                }

                // Both values are saved before the change so an unresolved check can be undone.
                // For example, if this faction's bonus was still unused, the undo restores it to
                // unused.
                bool checkActiveOnOriginalMove = IsMotherCheckActive;
                bool firstActionWasConsumedBeforeMove =
                    CurrentTurnFaction != Faction.None
                        && _firstMoveBonusConsumedByFaction[CurrentTurnFaction];

                shipData.RegisterCommittedAction();
                var movingShipType = _selectedShip.ShipInSector;
                var movingFaction = _selectedShip.ShipFaction;
                var sourceCoords = _selectedShip.AxialCoords;
                var destinationCoords = _selectedMovementTarget.AxialCoords;
                var sourceSector = _selectedShip;
                var destinationSector = _selectedMovementTarget;
                // Source cleared, destination filled and ship data carried over, then the faction
                // map is re-keyed from source to destination coordinates.
                sourceSector.SetShipState(ShipType.None, Faction.None);
                destinationSector.SetShipState(movingShipType, movingFaction);
                destinationSector.SetShipData(shipData);
                MoveShipInDictionaries(sourceCoords, destinationCoords, movingFaction, destinationSector);
                UpdateHazardTrackingAfterMove(sourceSector, destinationSector, movingFaction);
                var clearedSectors = new List<ILogicSector>();
                var shipTransfers = new List<ShipSectorTransfer>();
                var celestialTransfers = new List<CelestialBodyTransfer>();
                // Members move after the leader, recording cleared sectors, ship transfers and
                // celestial body transfers in the lists just created.
                ApplyFormationMovementPlan(formationMasterPlan, clearedSectors, shipTransfers, celestialTransfers);
                ConsumeCurrentFactionFirstMoveBonus();
                ApplyDronePromotionsAfterArrival(
                    destinationSector,
                    movingShipType,
                    movingFaction,
                    shipData,
                    formationMasterPlan,
                    out ILogicSector promoOnLeaderDestination,
                    out var additionalPromoSectors);
                if (promoOnLeaderDestination != null)
                    ChangeState(MatchInteractionState.Promoting, "Promozione automatica.");

                // Only applies when a check was active before the move. If the lethal check still
                // stands afterwards, a simple move is undone by the revert helper. Either way the
                // selection is cleared, the turn doesn't pass and no event is raised.
                if (checkActiveOnOriginalMove && !IsLethalMotherCheckCleared(movingFaction))
                {
                    if (TryRevertCommittedMovementForUnresolvedCheck(
                            sourceSector,
                            destinationSector,
                            movingShipType,
                            movingFaction,
                            shipData,
                            formationMasterPlan,
                            promoOnLeaderDestination,
                            restoreFirstMoveBonus: !firstActionWasConsumedBeforeMove))
                    {
                        DebugLog("CommitMovement annullato (pezzo B): scacco letale non risolto dopo la mossa.");
                        ClearSelection();
                        return new MatchCommitResult(TargetCommitKind.None);
                    }

                    DebugLog("CommitMovement: scacco letale non risolto e undo non sicuro (formazione/promozione). Nessuna autodistruzione; turno non passato.");
                    ClearSelection();
                    return new MatchCommitResult(TargetCommitKind.None);
                }

                // SwitchTurn may return sectors destroyed at turn end. Nulls are removed, and an
                // empty result is reported as null like the other lists.
                var clearedEndTurn = SwitchTurn()?.Where(s => s != null).ToList();
                // Lists are null when empty. A promoted type of Bomber is reported whenever any
                // promotion occurred, whether on the leader or on a member.
                var cr = new MatchCommitResult(
                    TargetCommitKind.MoveCommitted,
                    null,
                    clearedSectors.Count > 0 ? clearedSectors : null,
                    clearedEndTurn is { Count: > 0 } ? clearedEndTurn : null,
                    null, null,
                    false,
                    false,
                    promoOnLeaderDestination,
                    promoOnLeaderDestination != null ? ShipType.Bomber : ShipType.None,
                    shipTransfers.Count > 0 ? shipTransfers : null,
                    null,
                    celestialTransfers.Count > 0 ? celestialTransfers : null,
                    additionalPromoSectors);
                RaiseMatchCommitted(presentationCapture, cr);
                return cr;
            }
            /// <summary>
            /// Requires an attacker and target that can both attack or be attacked and a target in
            /// the cached attackable list. Then it gates on the mother check, resolves the fight,
            /// applies board effects to defender and attacker, moves the formation, promotes drones
            /// and switches the turn.
            /// </summary>
            private MatchCommitResult CommitAttackInternal(bool remoteAttack)
            {
                if (_selectedShip == null || _selectedMovementTarget == null ||
                    !_selectedShip.CanAttackOrAttaccabele ||
                    !_selectedMovementTarget.CanAttackOrAttaccabele ||
                    !IsAttackable(_selectedMovementTarget))
                    return new MatchCommitResult(TargetCommitKind.None);

                // The formation bonus applies only to melee in formation mode. A Bomber leader
                // gets no bonus but still brings its formation plan to the gate. For example, a
                // Cruiser with three active members attacks with +3.
                bool useFormationAttackBonus = !remoteAttack && IsFormationModeActive && _formationManager != null;
                int formationAttackBonus = 0;
                FormationManager.FormationMovementPlan formationPlan = default;
                if (useFormationAttackBonus)
                {
                    SyncFormationContext();
                    formationAttackBonus = _selectedShip.ShipInSector == ShipType.Bomber
                        ? 0
                        : _formationManager.GetActiveFriendlyFormationMemberCount();
                    formationPlan = _formationManager.BuildCompactMovementPlan(_selectedShip, _selectedMovementTarget);
                }

                GetAllyAndEnemyShipMaps(
                    out IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
                    out IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips);

                // Check state is sampled before the attack, because resolving it can change the
                // board the check depends on.
                bool attackUnderCheck = IsMotherCheckActive;
                if (!MotherCheckCommitGate.CanCommitAttack(
                        attackUnderCheck,
                        _selectedShip,
                        _selectedMovementTarget,
                        CurrentTurnFaction,
                        GridMap,
                        allyShips,
                        enemyShips,
                        remoteAttack,
                        useFormationAttackBonus ? formationAttackBonus : 0,
                        formationPlan,
                        out string attackBlockReason))
                {
                    DebugLog(attackBlockReason);
                    return new MatchCommitResult(TargetCommitKind.None);
                }

                ChangeState(remoteAttack ? MatchInteractionState.RemoteAttacking : MatchInteractionState.MeleeAttacking, "Attacco in corso.");
                // Attacker and defender facts are copied before resolution, because knockback,
                // destruction or advance change the sectors these fields refer to.
                var attackingSectorBeforeCommit = _selectedShip;
                var attackerCoords = _selectedShip.AxialCoords;
                var attackingShipType = _selectedShip.ShipInSector;
                var attackingFaction = _selectedShip.ShipFaction;
                var defendingCoords = _selectedMovementTarget.AxialCoords;
                var defendingFaction = _selectedMovementTarget.ShipFaction;
                var presentationCapture = MatchCommitContext.CapturePresentation(
                    _selectedShip,
                    _selectedMovementTarget,
                    _selectedMovementTarget,
                    remoteAttack);

                AttackResolution attackResolution = AttackRules.ResolveAttack(
                    _selectedShip,
                    _selectedMovementTarget,
                    GridMap,
                    remoteAttack,
                    useFormationAttackBonus ? formationAttackBonus : 0);
                if (!attackResolution.IsValid)
                    return new MatchCommitResult(TargetCommitKind.None);
                var clearedSectors = new List<ILogicSector>();
                var shipTransfers = new List<ShipSectorTransfer>();
                var celestialTransfers = new List<CelestialBodyTransfer>();
                // Leader knockback is not reported as a ship transfer, since no transfer list or
                // source is passed. Attacker destruction is handled here because all attacker
                // details are supplied.
                ApplyAttackResolutionBoardEffects(
                    attackResolution,
                    defendingCoords,
                    defendingFaction,
                    clearedSectors,
                    shipTransfers: null,
                    knockbackTransferSource: null,
                    attackerSourceCoords: attackerCoords,
                    attackingFaction: attackingFaction,
                    attackingShipType: attackingShipType,
                    attackerSector: _selectedShip);
                UpdateHazardTrackingAfterAttack(attackResolution, defendingFaction);

                if (!_selectedShip.GetShipData(out var attackingShipData))
                    return new MatchCommitResult(TargetCommitKind.None);

                // True only when the attacker moved into the defender's sector. Its result sets
                // where counter-attack exposure is marked and where the formation follows.
                bool attackerMovedIntoTarget = ApplyLeaderAttackAttackerState(
                    attackResolution,
                    remoteAttack,
                    attackingShipData,
                    attackingShipType,
                    attackingFaction,
                    attackerCoords,
                    defendingCoords);
                TryMarkImmediateCounterattackExposureAfterAttack(
                    attackResolution,
                    attackerMovedIntoTarget ? _selectedMovementTarget : _selectedShip,
                    attackingFaction);

                var formationMasterPlan = default(FormationManager.FormationMovementPlan);

                // Members follow the leader into the target if it advanced, otherwise they close
                // in on the leader's starting sector. Members then fight their own melee at -1, or
                // at 0 when the leader is a Bomber.
                if (useFormationAttackBonus)
                {
                    ILogicSector formationFollowDestination = attackerMovedIntoTarget
                        ? _selectedMovementTarget
                        : attackingSectorBeforeCommit;
                    formationMasterPlan = _formationManager.BuildCompactMovementPlan(attackingSectorBeforeCommit, formationFollowDestination);
                    int formationMeleeModifier = attackingShipType == ShipType.Bomber ? 0 : -1;
                    ApplyFormationMovementPlan(
                        formationMasterPlan,
                        clearedSectors,
                        shipTransfers,
                        celestialTransfers,
                        resolveFormationMelee: true,
                        formationMeleeAttackModifier: formationMeleeModifier);
                }

                // Only a melee attacker that advanced into the target can be promoted on arrival.
                // Members can still be promoted through the plan.
                ILogicSector promoDestination = !remoteAttack && attackerMovedIntoTarget
                    ? _selectedMovementTarget
                    : null;
                ApplyDronePromotionsAfterArrival(
                    promoDestination,
                    attackingShipType,
                    attackingFaction,
                    attackingShipData,
                    formationMasterPlan,
                    out ILogicSector promoOnLeaderDestination,
                    out var additionalPromoSectors);
                var promotedShipType = promoOnLeaderDestination != null
                    ? ShipType.Bomber
                    : ShipType.None;

                if (promotedShipType == ShipType.Bomber)
                    ChangeState(MatchInteractionState.Promoting, "Promozione automatica.");

                // The bonus is consumed before the check test. An attack has no undo: with an
                // unresolved check the board changes stay, the selection is cleared, the turn
                // doesn't pass and no event is raised.
                ConsumeCurrentFactionFirstMoveBonus();
                if (attackUnderCheck && !IsLethalMotherCheckCleared(attackingFaction))
                {
                    // attackUnderCheck implica che il check attivo riguardi una Mother dell'attaccante.
                    DebugLog("CommitAttack: scacco letale non risolto dopo l'attacco (pezzo B). Nessuna autodistruzione Mother; turno non passato. Pezzo A avrebbe dovuto rifiutare il commit.");
                    ClearSelection();
                    return new MatchCommitResult(TargetCommitKind.None);
                }

                var clearedEndTurn = SwitchTurn()?.Where(s => s != null).ToList();
                // The secondary sector is swapped for the grid's own sector at the same
                // coordinates before it goes into the result.
                var cr = MatchCommitResult.FromAttackResolution(
                    attackResolution,
                    ResolvePresentationSecondarySector(attackResolution.SecondarySector),
                    clearedSectors.Count > 0 ? clearedSectors : null,
                    clearedEndTurn is { Count: > 0 } ? clearedEndTurn : null,
                    attackerAdvanced: attackerMovedIntoTarget,
                    promotionSector: promoOnLeaderDestination,
                    promotedShipType: promotedShipType,
                    shipTransfers: shipTransfers.Count > 0 ? shipTransfers : null,
                    celestialBodyTransfers: celestialTransfers.Count > 0 ? celestialTransfers : null,
                    additionalPromotionSectors: additionalPromoSectors);
                RaiseMatchCommitted(presentationCapture, cr);
                return cr;
            }
            /// <summary>
            /// The defender's side effects come first. The attacker's destruction follows only when
            /// all attacker details are given. The formation applier calls
            /// ApplyAttackDictionaryEffects directly, so member attacks never take the
            /// attacker-destruction branch here.
            /// </summary>
            private void ApplyAttackResolutionBoardEffects(
                AttackResolution attackResolution,
                Vector2Int defendingCoords,
                Faction defendingFaction,
                List<ILogicSector> clearedDuringResolution,
                List<ShipSectorTransfer> shipTransfers = null,
                ILogicSector knockbackTransferSource = null,
                Vector2Int? attackerSourceCoords = null,
                Faction? attackingFaction = null,
                ShipType? attackingShipType = null,
                ILogicSector attackerSector = null)
            {
                ApplyAttackDictionaryEffects(attackResolution, defendingCoords, defendingFaction, clearedDuringResolution,
                    shipTransfers, knockbackTransferSource);

                if (attackResolution.IsAttackerDestroyed &&
                    attackerSourceCoords.HasValue &&
                    attackingFaction.HasValue &&
                    attackingShipType.HasValue &&
                    attackerSector != null)
                {
                    ApplyAttackerDestroyedSideEffect(attackerSourceCoords.Value, attackingFaction.Value,
                        attackingShipType.Value, attackerSector, clearedDuringResolution);
                }
            }
            /// <summary>
            /// Destruction and knockback exclude each other. Destruction removes the defender from
            /// its map and notifies the win manager. Knockback re-keys the defender's map entry
            /// from its old coordinates to the secondary sector, and records a transfer only when
            /// both the list and the source are supplied.
            /// </summary>
            private void ApplyAttackDictionaryEffects(
                AttackResolution attackResolution,
                Vector2Int defendingCoords,
                Faction defendingFaction,
                List<ILogicSector> clearedSectors,
                List<ShipSectorTransfer> shipTransfers = null,
                ILogicSector knockbackTransferSource = null)
            {
                if (attackResolution.DestroyedShip is DestroyedShipInfo destroyedShip)
                    ApplyDestroyedShipSideEffect(destroyedShip, clearedSectors);
                else if (attackResolution.RequiresSecondarySector && attackResolution.SecondarySector != null)
                    ApplyShieldKnockbackSideEffect(defendingCoords, defendingFaction, attackResolution.SecondarySector,
                        shipTransfers, knockbackTransferSource);
            }
            /// <summary>
            /// Three outcomes. An attacker that stays in place just records a committed action. A
            /// destroyed attacker's sector is emptied, its map entry having been removed during
            /// board effects. An advancing attacker moves into the target like a normal move.
            /// </summary>
            private bool ApplyLeaderAttackAttackerState(
                AttackResolution attackResolution,
                bool remoteAttack,
                ShipData attackingShipData,
                ShipType attackingShipType,
                Faction attackingFaction,
                Vector2Int attackerSourceCoords,
                Vector2Int defendingCoords)
            {
                if (attackResolution.ShouldRegisterAttackerWithoutAdvance(remoteAttack))
                {
                    RegisterCommittedActionOnSector(_selectedShip);
                    return false;
                }

                if (attackResolution.IsAttackerDestroyed)
                {
                    _selectedShip.SetShipState(ShipType.None, Faction.None);
                    UpdateHazardTrackingAfterMove(_selectedShip, null, attackingFaction);
                    return false;
                }

                if (!attackResolution.ShouldAdvanceAttackerIntoTarget(remoteAttack))
                    return false;

                attackingShipData.RegisterCommittedAction();
                _selectedShip.SetShipState(ShipType.None, Faction.None);
                _selectedMovementTarget.SetShipState(attackingShipType, attackingFaction);
                _selectedMovementTarget.SetShipData(attackingShipData);
                MoveShipInDictionaries(attackerSourceCoords, defendingCoords, attackingFaction, _selectedMovementTarget);
                // The source sector is already empty here, and the hazard tracker uses it as the
                // sector the ship left.
                UpdateHazardTrackingAfterMove(_selectedShip, _selectedMovementTarget, attackingFaction);
                return true;
            }
            /// <summary>
            /// Returns the sector stored in GridMap at the secondary sector's coordinates when one
            /// exists, otherwise the sector as given.
            /// </summary>
            private ILogicSector ResolvePresentationSecondarySector(ILogicSector secondarySector)
            {
                if (secondarySector != null &&
                    GridMap.TryGetValue(secondarySector.AxialCoords, out var currentSector))
                {
                    return currentSector;
                }
                return secondarySector;
            }
            private static void RaiseMatchCommitted(MatchCommitContext presentationCapture, MatchCommitResult result)
            {
                OnMatchCommitted?.Invoke(presentationCapture.WithResult(result));
            }
            private void ApplyFormationMovementPlan(FormationManager.FormationMovementPlan plan,
                List<ILogicSector> clearedShipSectors,
                List<ShipSectorTransfer> shipTransfers,
                List<CelestialBodyTransfer> celestialTransfers,
                bool resolveFormationMelee = false,
                int formationMeleeAttackModifier = 0)
            {
                _formationCommitApplier.Apply(plan, clearedShipSectors, shipTransfers, celestialTransfers,
                    _selectedShip, ResolveFormationProtectedLeaderSector(),
                    resolveFormationMelee, formationMeleeAttackModifier);
            }
            /// <summary>
            /// Returns the target only when the leader has just moved into it: the source empty and
            /// the target occupied. After a plain move or an advancing attack that is the leader's
            /// new sector. After an attack where the leader stayed, it is null.
            /// </summary>
            private ILogicSector ResolveFormationProtectedLeaderSector()
            {
                if (_selectedMovementTarget == null ||
                    _selectedMovementTarget.ShipInSector == ShipType.None ||
                    _selectedShip == null ||
                    _selectedShip.ShipInSector != ShipType.None)
                {
                    return null;
                }
                return _selectedMovementTarget;
            }
            /// <summary>
            /// Does nothing unless the celestial map is a mutable Dictionary. The source entry is
            /// always removed, and the destination is added when its body type isn't None.
            /// </summary>
            private void MoveCelestialBodyInDictionaries(Vector2Int sourceCoords, Vector2Int destinationCoords, ILogicSector destinationSector)
            {
                if (CelestialBodyPositions is not Dictionary<Vector2Int, ILogicSector> mutableDict)
                    return;

                mutableDict.Remove(sourceCoords);

                if (destinationSector?.CelestialBodyInSector != CelestialBodyType.None)
                    mutableDict[destinationCoords] = destinationSector;
            }
            /// <summary>
            /// Promotions are noted in order: the leader's destination first, then surviving
            /// members whose destination holds an own Drone and isn't the leader's sector. The
            /// first hit becomes the primary sector and later ones go to the additional list. For
            /// example, if the leader is not promoted but two drone members are, the first member
            /// is primary and the second is the only additional sector.
            /// </summary>
            private void ApplyDronePromotionsAfterArrival(
                ILogicSector leaderDestination,
                ShipType leaderShipType,
                Faction faction,
                ShipData leaderShipData,
                FormationManager.FormationMovementPlan plan,
                out ILogicSector primaryPromoSector,
                out List<ILogicSector> additionalPromoSectors)
            {
                ILogicSector primary = null;
                List<ILogicSector> additional = null;

                void NotePromo(ILogicSector s)
                {
                    if (s == null)
                        return;
                    if (primary == null)
                    {
                        primary = s;
                        return;
                    }

                    additional ??= new List<ILogicSector>();
                    additional.Add(s);
                }

                if (leaderDestination != null)
                    NotePromo(PromoteDroneOnSector(leaderDestination, leaderShipType, faction, leaderShipData));
                if (plan.SurvivingMembers is { Count: > 0 })
                {
                    foreach (var member in plan.SurvivingMembers)
                    {
                        var dest = member.DestinationSector;
                        if (dest == null)
                            continue;
                        if (dest.ShipInSector != ShipType.Drone || dest.ShipFaction != faction)
                            continue;
                        if (leaderDestination != null && dest == leaderDestination)
                            continue;
                        if (!dest.GetShipData(out var memberData))
                            continue;

                        NotePromo(PromoteDroneOnSector(dest, ShipType.Drone, faction, memberData));
                    }
                }

                primaryPromoSector = primary;
                additionalPromoSectors = additional;
            }
            /// <summary>
            /// Returns null when promotion rules don't apply. Otherwise it turns the sector into a
            /// Bomber of the arriving faction with Bomber ship data and returns that sector.
            /// </summary>
            private ILogicSector PromoteDroneOnSector(
                ILogicSector destinationSector,
                ShipType arrivingShipType,
                Faction arrivingFaction,
                ShipData currentShipData)
            {
                if (!ShouldPromoteDrone(destinationSector, arrivingShipType, arrivingFaction))
                    return null;

                ShipData promotedShipData = BuildPromotedShipData(currentShipData, ShipType.Bomber);
                destinationSector.SetShipState(ShipType.Bomber, arrivingFaction);
                destinationSector.SetShipData(promotedShipData);
                return destinationSector;
            }
            private bool ShouldPromoteDrone(ILogicSector destinationSector, ShipType arrivingShipType, Faction arrivingFaction)
            {
                return PromotionRules.WouldPromoteDrone(
                    destinationSector,
                    arrivingShipType,
                    arrivingFaction,
                    GridMap);
            }
            /// <summary>
            /// Without a Bomber template the Drone keeps its own data. Otherwise the template
            /// receives one committed action for each move the Drone had made. For example, a Drone
            /// with NumberOfMoves 3 yields a Bomber with three registered actions.
            /// </summary>
            private ShipData BuildPromotedShipData(ShipData currentShipData, ShipType promotedShipType)
            {
                if (_shipDataByType == null || !_shipDataByType.TryGetValue(promotedShipType, out var promotedShipData))
                    return currentShipData;

                for (int i = 0; i < currentShipData.NumberOfMoves; i++)
                    promotedShipData.RegisterCommittedAction();

                return promotedShipData;
            }
            public bool MustMoveThisTurnOrBeDestroyed(ILogicSector sector)
            {
                return _hazardStayTracker.MustMoveThisTurnOrBeDestroyed(sector);
            }
            public bool IsExposedToImmediateCounterattack(ILogicSector sector)
                => sector != null && sector.IsExposedToImmediateCounterattack;
            /// <summary>
            /// Marks the sector as open to immediate counter-attack, tagged with its owner so that
            /// ClearForFaction can drop the mark when that faction's next turn begins.
            /// </summary>
            public void MarkImmediateCounterattackExposure(ILogicSector sector, Faction ownerFaction)
            {
                LogicSectorExposure.MarkAfterAttack(sector, ownerFaction);
            }
            public void ClearImmediateCounterattackExposureForFaction(Faction faction)
            {
                LogicSectorExposure.ClearForFaction(GridMap.Values, faction);
            }
            /// <summary>
            /// A surviving attacker is marked on the sector where it now stands. The defender's
            /// surviving-defense mark is delegated to LogicSectorExposure.
            /// </summary>
            private void TryMarkImmediateCounterattackExposureAfterAttack(
                AttackResolution attackResolution,
                ILogicSector survivingAttackerSector,
                Faction attackingFaction)
            {
                if (!attackResolution.IsValid)
                    return;

                if (!attackResolution.IsAttackerDestroyed)
                    MarkImmediateCounterattackExposure(survivingAttackerSector, attackingFaction);

                LogicSectorExposure.TryMarkAfterSurvivingDefense(attackResolution);
            }
            /// <summary>
            /// Public and callable outside commits. While a check is active and not resolved by the
            /// last action, it refuses to pass the turn, clears the selection and returns an empty
            /// list. Otherwise it destroys the ending faction's hazard-limit ships, flips the turn,
            /// drops the new side's exposure marks, clears the selection, updates phase and check,
            /// and records the position unless the game ended.
            /// </summary>
            public IReadOnlyList<ILogicSector> SwitchTurn()
            {
                if (GameEnded)
                    return new List<ILogicSector>();
                var endingFaction = CurrentTurnFaction;
                if (MotherCheckCommitGate.IsCheckActive(MotherCheck) &&
                    !EnforceCheckResolvedOrCheckmate(endingFaction))
                {
                    DebugLog(
                        $"SwitchTurn interrotto per {endingFaction}: scacco letale non risolto " +
                        $"(mossa illegale). Nessuna autodistruzione Mother.");
                    ClearSelection();
                    return new List<ILogicSector>();
                }
                // Destroyed ships leave the position maps through RemoveShipFromDictionaries and
                // are reported to the win manager. The returned sectors become the end-of-turn
                // cleared list.
                var destroyedHazardSectors = _hazardStayTracker.ResolveEndTurnSurvivalLimit(
                    endingFaction,
                    GridMap,
                    RemoveShipFromDictionaries,
                    (faction, shipType) => _winMatchManager?.OnShipDestroyed(faction, shipType));
                CurrentTurnFaction = endingFaction == Faction.Red ? Faction.Blue : Faction.Red;
                OpposeTurnFaction = CurrentTurnFaction == Faction.Red ? Faction.Blue : Faction.Red;
                // Marks placed during a faction's own turn last through the opponent's turn and
                // are dropped here when the owner moves again.
                ClearImmediateCounterattackExposureForFaction(CurrentTurnFaction);
                ClearSelection();
                RecalculateGamePhaseAtTurnEnd();
                EvaluateMotherCheck();
                if (!GameEnded)
                    RecordAndCheckThreefoldRepetition();
                return destroyedHazardSectors;
            }

            /// <summary>
            /// Moves one step per call and never back. Opening turns to Middlegame once the opening
            /// test fails. Middlegame turns to Endgame when either side meets the lone-Mother
            /// condition. Endgame and an ended game stay as they are.
            /// </summary>
            private void RecalculateGamePhaseAtTurnEnd()
            {
                if (GameEnded || CurrentGamePhase == AiGamePhase.Endgame)
                    return;

                if (CurrentGamePhase == AiGamePhase.Opening)
                {
                    if (!AgentHardRules.IsOpeningPhase(GridMap, NonDroneKilledByEnemyAttack))
                        CurrentGamePhase = AiGamePhase.Middlegame;
                    return;
                }

                if (AgentHardRules.IsLoneEnemyMotherConversion(GridMap, Faction.Red) ||
                    AgentHardRules.IsLoneEnemyMotherConversion(GridMap, Faction.Blue))
                {
                    CurrentGamePhase = AiGamePhase.Endgame;
                }
            }

            /// <summary>
            /// Runs after the turn flip, so the position is recorded with the faction about to
            /// move. A third repetition records a draw and ends the game through the win manager.
            /// </summary>
            private void RecordAndCheckThreefoldRepetition()
            {
                if (!_endgameEvaluator.TryRecordThreefoldRepetition(GridMap, CurrentTurnFaction))
                    return;

                DebugLog("Ripetizione di tre posizioni: la partita termina in pareggio.");
                RecordDraw(DrawReason.ThreefoldRepetition);
                _winMatchManager?.EndGameAsDraw(DrawReason.ThreefoldRepetition);
            }

            private bool IsLethalMotherCheckCleared(Faction faction)
            {
                var friendly = faction == Faction.Red ? ShipPositionsRed : ShipPositionsBlue;
                var enemy = faction == Faction.Red ? ShipPositionsBlue : ShipPositionsRed;
                return MotherCheckCommitGate.IsLethalCheckCleared(faction, GridMap, friendly, enemy);
            }
            private bool EnforceCheckResolvedOrCheckmate(Faction endingFaction)
            {
                var friendly = endingFaction == Faction.Red ? ShipPositionsRed : ShipPositionsBlue;
                var enemy = endingFaction == Faction.Red ? ShipPositionsBlue : ShipPositionsRed;
                if (MotherCheckCommitGate.IsCheckResolvedAfterCommittedAction(
                        endingFaction, GridMap, friendly, enemy, out var reason))
                    return true;
                DebugLog(reason);
                return false;
            }

            /// <summary>
            /// The undo restores the ship, the maps and the hazard tracking through the passed
            /// callbacks. The bonus-restoring callback exists only when requested and the faction
            /// is real. A false return means the undo was not done.
            /// </summary>
            private bool TryRevertCommittedMovementForUnresolvedCheck(
                ILogicSector sourceSector,
                ILogicSector destinationSector,
                ShipType shipType,
                Faction faction,
                ShipData shipData,
                FormationManager.FormationMovementPlan plan,
                ILogicSector promoSector,
                bool restoreFirstMoveBonus)
            {
                return MotherCheckCommitGate.TryRevertSimpleMovement(
                    sourceSector,
                    destinationSector,
                    shipType,
                    faction,
                    shipData,
                    plan,
                    promoSector,
                    MoveShipInDictionaries,
                    UpdateHazardTrackingAfterMove,
                    restoreFirstMoveBonus && faction != Faction.None
                        ? () => _firstMoveBonusConsumedByFaction[faction] = false
                        : null);
            }
            public void ReevaluateMotherCheck() => EvaluateMotherCheck();
            /// <summary>
            /// Ends the game by checkmate only when the check is active and the side to move has no
            /// legal move. Otherwise it changes nothing.
            /// </summary>
            public bool TryDeclareCheckmateIfNoLegalDefense()
            {
                if (GameEnded || !IsMotherCheckActive)
                    return false;
                if (HasAnyLegalMove(CurrentTurnFaction))
                    return false;

                HandleCheckmate();
                return true;
            }
            /// <summary>
            /// Returns "checkmate" when re-evaluating the check already ended the game,
            /// "checkmate-no-legal-commit" when the no-defense test did, and false with a null
            /// detail otherwise.
            /// </summary>
            public bool TryResolveNoCommittableActionAsCheckmate(out string detail)
            {
                detail = null;
                if (GameEnded || !IsMotherCheckActive)
                    return false;
                ReevaluateMotherCheck();
                if (GameEnded)
                {
                    detail = "checkmate";
                    return true;
                }
                if (TryDeclareCheckmateIfNoLegalDefense())
                {
                    detail = "checkmate-no-legal-commit";
                    return true;
                }
                return false;
            }
            public bool TryResolveNoCommittableActionAsCheckmate() =>
                TryResolveNoCommittableActionAsCheckmate(out _);
            /// <summary>
            /// Evaluates the side about to move. A direct checkmate ends the game. A check with no
            /// legal commit is raised to checkmate so that the defense rules match the commit
            /// rules. Failing both, a stalemate records a draw naming the blocked faction.
            /// </summary>
            private void EvaluateMotherCheck()
            {
                if (GameEnded)
                    return;
                var friendlyShips = CurrentTurnFaction == Faction.Red ? ShipPositionsRed : ShipPositionsBlue;
                var enemyShips = CurrentTurnFaction == Faction.Red ? ShipPositionsBlue : ShipPositionsRed;
                MotherCheck = _endgameEvaluator.EvaluateMotherCheck(CurrentTurnFaction, GridMap, friendlyShips, enemyShips);
                if (MotherCheck.State == MotherCheckState.Checkmate)
                {
                    HandleCheckmate();
                    return;
                }
                if (MotherCheck.State == MotherCheckState.Check && !HasAnyLegalMove(CurrentTurnFaction))
                {
                    DebugLog($"Scacco senza mosse ForCommit per {CurrentTurnFaction}: " +
                             "promosso a scacco matto (allineamento difesa vs commit).");
                    MotherCheck.State = MotherCheckState.Checkmate;
                    HandleCheckmate();
                    return;
                }
                if (_endgameEvaluator.ShouldDeclareStalemate(
                        MotherCheck, CurrentTurnFaction, GridMap, friendlyShips, enemyShips, GetCommitFormationAttackBonus))
                {
                    DebugLog($"Stallo per la fazione {CurrentTurnFaction}: nessuna mossa legale disponibile.");
                    RecordDraw(DrawReason.Stalemate, CurrentTurnFaction);
                    _winMatchManager?.EndGameAsDraw(DrawReason.Stalemate);
                }
            }

            /// <summary>
            /// Not called from SwitchTurn. Callers decide when to test for insufficient material,
            /// which records a draw and ends the game through the win manager.
            /// </summary>
            public void EvaluateInsufficientMaterial()
            {
                if (GameEnded)
                    return;

                if (_endgameEvaluator.IsInsufficientMaterial(ShipPositionsRed, ShipPositionsBlue))
                {
                    DebugLog("Materiale insufficiente: la partita termina in pareggio.");
                    RecordDraw(DrawReason.InsufficientMaterial);
                    _winMatchManager?.EndGameAsDraw(DrawReason.InsufficientMaterial);
                }
            }
            /// <summary>
            /// Uses the current MotherCheck and the commit formation bonus, so the answer matches
            /// what the commit gates would accept.
            /// </summary>
            public bool HasAnyLegalMove(Faction faction)
            {
                var friendlyShips = faction == Faction.Red ? ShipPositionsRed : ShipPositionsBlue;
                var enemyShips = faction == Faction.Red ? ShipPositionsBlue : ShipPositionsRed;
                return _endgameEvaluator.HasAnyLegalMove(
                    faction, GridMap, friendlyShips, enemyShips, GetCommitFormationAttackBonus, MotherCheck);
            }
            /// <summary>
            /// The checked side's Mother self-destructs. Its sector is emptied, its map entry
            /// removed, and a checkmate result raised before the win manager is told. Without a
            /// Mother sector only the win manager is notified and no event is raised.
            /// </summary>
            private void HandleCheckmate()
            {
                ILogicSector motherSector = MotherCheck?.MotherSector;
                if (motherSector == null)
                {
                    DebugLog($"Scacco matto per la fazione {CurrentTurnFaction}: MotherSector mancante.");
                    _winMatchManager?.OnShipDestroyed(CurrentTurnFaction, ShipType.Mother, VictoryReason.MotherCheckmate);
                    return;
                }
                Faction defendingFaction = CurrentTurnFaction;
                DebugLog($"Scacco matto per la fazione {defendingFaction}: la Nave Madre si autodistrugge.");
                var presentationCapture = MatchCommitContext.CapturePresentation(
                    motherSector,
                    motherSector,
                    motherSector,
                    isRemoteAttack: false);
                motherSector.SetShipState(ShipType.None, Faction.None);
                RemoveShipFromDictionaries(motherSector.AxialCoords, defendingFaction);
                var clearedInCheckmate = new List<ILogicSector> { motherSector };
                var checkmateResult = MatchCommitResult.FromMotherCheckmate(motherSector, clearedInCheckmate);
                RaiseMatchCommitted(presentationCapture, checkmateResult);
                _winMatchManager?.OnShipDestroyed(defendingFaction, ShipType.Mother, VictoryReason.MotherCheckmate);
            }
            /// <summary>
            /// Data is written back to the sector after the action is registered.
            /// </summary>
            private void RegisterCommittedActionOnSector(ILogicSector sector)
            {
                if (sector != null && sector.GetShipData(out var shipData))
                {
                    shipData.RegisterCommittedAction();
                    sector.SetShipData(shipData);
                }
            }
            private void UpdateHazardTrackingAfterMove(ILogicSector sourceSector, ILogicSector destinationSector, Faction movingFaction)
            {
                _hazardStayTracker.UpdateAfterMove(sourceSector, destinationSector, movingFaction, CurrentTurnFaction);
            }
            private void UpdateHazardTrackingAfterAttack(AttackResolution attackResolution, Faction defendingFaction)
            {
                _hazardStayTracker.UpdateAfterAttack(attackResolution, defendingFaction, CurrentTurnFaction);
            }
            /// <summary>
            /// The phase flag is updated before the map removal and the win notification. The
            /// sector is added to the cleared list for presentation.
            /// </summary>
            private void ApplyDestroyedShipSideEffect(DestroyedShipInfo destroyedShip, List<ILogicSector> clearedSectors)
            {
                MarkNonDroneKilledByEnemyAttackIfApplicable(destroyedShip.ShipType);
                RemoveShipFromDictionaries(destroyedShip.Sector.AxialCoords, destroyedShip.Faction);
                clearedSectors.Add(destroyedShip.Sector);
                _winMatchManager?.OnShipDestroyed(destroyedShip.Faction, destroyedShip.ShipType);
            }
            /// <summary>
            /// The defender's sector objects are not changed here; only the faction map and the
            /// optional transfer record are.
            /// </summary>
            private void ApplyShieldKnockbackSideEffect(
                Vector2Int fromCoords,
                Faction faction,
                ILogicSector destination,
                List<ShipSectorTransfer> shipTransfers = null,
                ILogicSector transferSource = null)
            {
                MoveShipInDictionaries(fromCoords, destination.AxialCoords, faction, destination);
                if (shipTransfers != null && transferSource != null)
                    shipTransfers.Add(ShipSectorTransfer.FormationMove(transferSource, destination));
            }
            private void ApplyAttackerDestroyedSideEffect(
                Vector2Int attackerCoords,
                Faction attackingFaction,
                ShipType attackingShipType,
                ILogicSector attackerSector,
                List<ILogicSector> clearedSectors)
            {
                MarkNonDroneKilledByEnemyAttackIfApplicable(attackingShipType);
                RemoveShipFromDictionaries(attackerCoords, attackingFaction);
                clearedSectors.Add(attackerSector);
                _winMatchManager?.OnShipDestroyed(attackingFaction, attackingShipType);
            }

            private void MarkNonDroneKilledByEnemyAttackIfApplicable(ShipType destroyedType)
            {
                if (AgentHardRules.CountsAsOpeningEndingCombatKill(destroyedType))
                    NonDroneKilledByEnemyAttack = true;
            }
            /// <summary>
            /// Sets only the end flag and state. Winner and draw fields stay as they are;
            /// EndGameAsVictory fills them first. Nothing in this class resets GameEnded.
            /// </summary>
            public void EndGame()
            {
                GameEnded = true;
                ChangeState(MatchInteractionState.GameEnded, "Partita terminata.");
            }

            public void EndGameAsVictory(Faction winnerFaction, VictoryReason reason)
            {
                WinnerFaction = winnerFaction;
                VictoryOutcome = reason;
                EndGame();
            }

            /// <summary>
            /// Only records the reason. The draw paths here follow it with EndGameAsDraw on the win
            /// manager.
            /// </summary>
            public void RecordDraw(DrawReason reason, Faction? affectedFaction = null)
            {
                DrawOutcome = reason;
                DrawAffectedFaction = affectedFaction;
            }

            /// <summary>
            /// A draw takes priority over a winner. For example, a Blue win by MotherCheckmate on
            /// turn 40 gives the victory text naming Red as the faction whose Mother was
            /// eliminated. A winner without a reason gets the shorter text, and no outcome gives
            /// the generic one.
            /// </summary>
            public string FormatMatchOutcome(int turn)
            {
                if (DrawOutcome.HasValue)
                    return $"Pareggio — {DescribeDraw(DrawOutcome.Value)} — turno {turn}";

                if (WinnerFaction.HasValue && VictoryOutcome.HasValue)
                {
                    Faction losingMotherFaction = WinnerFaction.Value == Faction.Red ? Faction.Blue : Faction.Red;
                    return $"Vittoria {WinnerFaction.Value} ({DescribeVictory(VictoryOutcome.Value)}): " +
                           $"Mother {losingMotherFaction} eliminata — turno {turn}";
                }

                if (WinnerFaction.HasValue)
                    return $"Vittoria {WinnerFaction.Value}: partita terminata al turno {turn}";

                return $"Partita terminata al turno {turn}";
            }

            /// <summary>
            /// The stalemate text uses the stored DrawAffectedFaction, not the parameter, and has a
            /// fallback for when no faction was recorded. Unknown reasons fall back to the enum
            /// name.
            /// </summary>
            public string DescribeDraw(DrawReason reason)
                => reason switch
                {
                    DrawReason.Stalemate =>
                        DrawAffectedFaction.HasValue
                            ? $"stallo: {DrawAffectedFaction.Value} non ha mosse/attacchi legali " +
                              $"ma la Mother non è sotto scacco"
                            : "stallo: nessuna mossa legale ma la Mother non è sotto scacco",
                    DrawReason.InsufficientMaterial =>
                        "materiale insufficiente: nessuna flotta può forzare lo scacco matto " +
                        "(Mother sola / Mother+Warp / Mother+Cruiser su entrambi i lati)",
                    DrawReason.ThreefoldRepetition =>
                        "ripetizione di tre posizioni: stessa disposizione navi e stesso turno di gioco per la 3ª volta",
                    _ => reason.ToString()
                };

            private static string DescribeVictory(VictoryReason reason)
                => reason switch
                {
                    VictoryReason.MotherDestroyedInCombat => "Mother distrutta in combattimento",
                    VictoryReason.MotherCheckmate => "scacco matto — Mother autodistrutta",
                    _ => reason.ToString()
                };
            public void OnShipDestroyedVisualCompleted(Faction destroyedFaction, ShipType destroyedType)
            {
                _winMatchManager?.OnShipDestroyedVisualCompleted(destroyedFaction, destroyedType);
            }
            /// <summary>
            /// A missing key is ignored. Faction.None has no map, so nothing is removed or logged.
            /// </summary>
            private void RemoveShipFromDictionaries(Vector2Int coords, Faction faction)
            {
                var dict = GetFactionDict(faction);
                if (dict != null) { dict.Remove(coords); DebugLog($"Remove Ship {faction}: {coords}"); }
            }
            /// <summary>
            /// Removes the old key before writing the new one, so a move to the same coordinates
            /// still leaves one entry. A None faction or null sector changes nothing.
            /// </summary>
            private void MoveShipInDictionaries(Vector2Int from, Vector2Int to, Faction faction, ILogicSector sector)
            {
                if (faction == Faction.None || sector == null) return;
                RemoveShipFromDictionaries(from, faction);
                var dict = GetFactionDict(faction);
                if (dict != null) { dict[to] = sector; DebugLog($"Move Ship {faction}: {sector.CoordinateScacchistica}"); }
            }
            /// <summary>
            /// Adapter handed to FormationCommitApplier. It forwards every call to this match's
            /// private map, hazard, exposure, win and log operations, so formation members follow
            /// the same rules as the leader.
            /// </summary>
            private sealed class FormationBoardServices : IFormationBoardServices
            {
                private readonly MatchManager _match;
                public FormationBoardServices(MatchManager match) => _match = match;
                public IReadOnlyDictionary<Vector2Int, ILogicSector> GridMap => _match.GridMap;
                public void RemoveShip(Vector2Int coords, Faction faction) =>
                    _match.RemoveShipFromDictionaries(coords, faction);
                public void MoveShip(Vector2Int from, Vector2Int to, Faction faction, ILogicSector sector) =>
                    _match.MoveShipInDictionaries(from, to, faction, sector);
                public void MoveCelestial(Vector2Int from, Vector2Int to, ILogicSector destinationSector) =>
                    _match.MoveCelestialBodyInDictionaries(from, to, destinationSector);
                public void UpdateHazardAfterMove(ILogicSector source, ILogicSector destination, Faction faction) =>
                    _match.UpdateHazardTrackingAfterMove(source, destination, faction);
                public void UpdateHazardAfterAttack(AttackResolution resolution, Faction defendingFaction) =>
                    _match.UpdateHazardTrackingAfterAttack(resolution, defendingFaction);
                public void ApplyAttackDictionaryEffects(AttackResolution attackResolution, Vector2Int defendingCoords,
                    Faction defendingFaction, List<ILogicSector> clearedSectors,
                    List<ShipSectorTransfer> shipTransfers, ILogicSector knockbackTransferSource) =>
                    _match.ApplyAttackDictionaryEffects(attackResolution, defendingCoords, defendingFaction,
                        clearedSectors, shipTransfers, knockbackTransferSource);
                public void OnShipDestroyed(Faction faction, ShipType shipType) =>
                    _match._winMatchManager?.OnShipDestroyed(faction, shipType);
                public void MarkCounterattackExposureAfterAttack(AttackResolution resolution, ILogicSector sector, Faction ownerFaction) =>
                    _match.TryMarkImmediateCounterattackExposureAfterAttack(resolution, sector, ownerFaction);
                public void DebugLog(string message) => _match.DebugLog(message);
            }
        }
    }
}
