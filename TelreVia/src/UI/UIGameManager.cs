/*
 * Routes text to the red and blue faction panels, builds the ship information shown when a sector
 * is selected, and runs the end-of-match presentation. Selection text is assembled from the
 * sector's ShipData, attack previews from AttackRules and defense extras from grid neighbours or
 * formation members, then written to the panel of the ship's own faction. At match end,
 * BeginMatchEndPresentation first writes outcome text to both panels and clears highlights. It
 * then shows the popup either at once or after a cinematic coroutine, and calls onComplete last.
 * The popup lives on an overlay canvas created on first use and kept in _matchEndOverlayRoot until
 * this component is destroyed; _matchEndCinematicRoutine and _activeMatchEndPopup hold the running
 * coroutine and current popup so a new call can replace them.
 */
using UnityEngine;
using TelreVia.Ship;
using TelreVia.Logic;
using System.Collections.Generic;

namespace TelreVia.UI
{
    public class UIGameManager : MonoBehaviour
    {
        [Header("Riferimenti ai Pannelli dei Giocatori")]
        public UIActionPanelManager panelRedFaction;
        public UIActionPanelManager panelBlueFaction;

        [Header("Fine partita")]
        [SerializeField] private GameObject matchEndPopupPrefab;
        /// <summary>
        /// Current popup instance, kept so that a later ShowMatchEndPopup call destroys it before
        /// creating another.
        /// </summary>
        private MatchEndPopupView _activeMatchEndPopup;
        /// <summary>
        /// Sorting order of the overlay canvas, set high so it draws above screen-space overlay
        /// canvases that use a lower order.
        /// </summary>
        private const int MatchEndOverlaySortingOrder = 5000;
        private Transform _matchEndOverlayRoot;
        /// <summary>
        /// Handle of the running end-of-match coroutine; null when no cinematic is playing.
        /// </summary>
        private Coroutine _matchEndCinematicRoutine;

        /// <summary>
        /// The faction about to act gets the selection prompt and the other panel is cleared. Any
        /// value other than Blue is handled as Red.
        /// </summary>
        public void WaitForSelectUnit(Faction faction)
        {
            if (faction == Faction.Blue)
            {
                panelBlueFaction.WaitForSelectUnit();
                panelRedFaction.ClearText();
            }
            else
            {
                panelRedFaction.WaitForSelectUnit();
                panelBlueFaction.ClearText();
            }
        }

        /// <summary>
        /// Any faction other than Red clears the blue panel.
        /// </summary>
        public void ClearFactionText(Faction faction)
        {
            if (faction == Faction.Red)
                panelRedFaction.ClearText();
            else
                panelBlueFaction.ClearText();
        }

        /// <summary>
        /// Mostra debug IA/flow nel pannello della fazione.
        /// </summary>
        public void ShowAiSelectionDebug(Faction faction, string shipLabel, string debugText)
        {
            // Null panels are tolerated here, and a faction that is neither Blue nor Red changes
            // nothing.
            if (faction == Faction.Blue)
                panelBlueFaction?.ShowAiReasoningInfo(shipLabel, debugText);
            else if (faction == Faction.Red)
                panelRedFaction?.ShowAiReasoningInfo(shipLabel, debugText);
        }

        /// <summary>Risolutore partita: testo analitico su entrambi i pannelli.</summary>
        public void ShowMatchEndDebug(string redTitle, string redBody, string blueTitle, string blueBody)
        {
            // The first pair always goes to the red panel and the second to the blue one;
            // ShowMatchEndForFactions relies on this order.
            panelRedFaction?.ShowAiReasoningInfo(redTitle, redBody);
            panelBlueFaction?.ShowAiReasoningInfo(blueTitle, blueBody);
        }

        /// <summary>Testo più spoglio e con esito esplicito tra le fazioni.</summary>
        public void ShowMatchEndOutcome(MatchManager match)
        {
            // A null match leaves both panels unchanged.
            if (match == null)
                return;

            // A winner takes precedence over a draw; if the match has neither, no text is written.
            if (match.WinnerFaction is Faction winner)
            {
                // When no victory reason is set, the generic "match ended" text stands in as the
                // reason.
                string reason = match.VictoryOutcome is VictoryReason vr
                    ? DescribeVictoryForPanel(vr)
                    : T("panel_match_ended");
                ShowMatchEndForFactions(
                    winner,
                    T("panel_victory"),
                    T("panel_victory_body", reason),
                    T("panel_defeat"),
                    T("panel_defeat_body", reason));
                return;
            }

            if (match.DrawOutcome is DrawReason dr)
            {
                // Stalemate has its own line; every other draw reason is formatted into the
                // generic draw line.
                string drawLine = dr == DrawReason.Stalemate
                    ? T("panel_draw_stalemate")
                    : T("panel_draw_line", DescribeDrawForPanel(dr));
                string body = T("panel_draw_body", drawLine);
                string drawTitle = T("panel_draw_title");
                // For a draw both panels receive the same title and body.
                ShowMatchEndDebug(drawTitle, body, drawTitle, body);
            }
        }

        /// <summary>
        /// onComplete runs synchronously when the match is null or cinematics are off; otherwise it
        /// runs at the end of MatchEndPresentationRoutine, after the popup is shown.
        /// </summary>
        public void BeginMatchEndPresentation(MatchManager match, System.Action onComplete, bool playShipCinematics = true)
        {
            if (match == null)
            {
                onComplete?.Invoke();
                return;
            }

            ShowMatchEndOutcome(match);
            // Highlights are cleared before any cinematic or popup, in both branches below.
            MatchEndCinematic.ClearGameplayHighlights(match);

            if (!playShipCinematics)
            {
                ShowMatchEndPopup(match);
                onComplete?.Invoke();
                return;
            }

            // Stops a presentation still in progress so that two routines do not run at once and
            // overwrite the same popup.
            if (_matchEndCinematicRoutine != null)
                StopCoroutine(_matchEndCinematicRoutine);
            _matchEndCinematicRoutine = StartCoroutine(MatchEndPresentationRoutine(match, onComplete));
        }

        /// <summary>
        /// A winner plays explosions on the losing side, a draw plays the hyperspace sequence, and
        /// a match with neither goes straight to the popup.
        /// </summary>
        private System.Collections.IEnumerator MatchEndPresentationRoutine(MatchManager match, System.Action onComplete)
        {
            if (match.WinnerFaction is Faction winner)
            {
                // With only two factions, the loser is simply the other one; for example, a Blue
                // win makes Red the loser.
                var loserFaction = winner == Faction.Red ? Faction.Blue : Faction.Red;
                yield return MatchEndCinematic.PlayVictoryExplosions(match, loserFaction);
            }
            else if (match.DrawOutcome.HasValue)
                yield return MatchEndCinematic.PlayDrawHyperspace(match);

            ShowMatchEndPopup(match);
            // The handle is cleared before onComplete, so a call made from onComplete starts fresh
            // instead of stopping this finishing routine.
            _matchEndCinematicRoutine = null;
            onComplete?.Invoke();
        }

        /// <summary>
        /// The overlay canvas is created without a parent, so it is not destroyed together with
        /// this object and has to be removed here.
        /// </summary>
        private void OnDestroy()
        {
            if (_matchEndOverlayRoot != null)
            {
                Destroy(_matchEndOverlayRoot.gameObject);
                _matchEndOverlayRoot = null;
            }
        }

        private void ShowMatchEndPopup(MatchManager match)
        {
            // Without a prefab no popup appears, but the callers still go on to invoke onComplete.
            if (matchEndPopupPrefab == null)
            {
                Debug.LogWarning("UIGameManager: matchEndPopupPrefab non assegnato — popup di fine partita saltato.");
                return;
            }

            // Destroys any earlier popup so that at most one is on screen.
            if (_activeMatchEndPopup != null)
            {
                Destroy(_activeMatchEndPopup.gameObject);
                _activeMatchEndPopup = null;
            }

            Transform overlayRoot = EnsureMatchEndOverlayRoot();
            // Passing false keeps the prefab's local layout relative to the canvas instead of
            // preserving a world position.
            GameObject popupObject = Instantiate(matchEndPopupPrefab, overlayRoot, false);
            // Moving it to the last sibling draws it above the other children of the overlay
            // canvas.
            popupObject.transform.SetAsLastSibling();
            _activeMatchEndPopup = popupObject.GetComponent<MatchEndPopupView>()
                 ?? popupObject.AddComponent<MatchEndPopupView>();

            // Centres the popup on the canvas; this step is skipped when the prefab root has no
            // RectTransform.
            RectTransform popupRect = popupObject.transform as RectTransform;
            if (popupRect != null)
            {
                popupRect.anchorMin = new Vector2(0.5f, 0.5f);
                popupRect.anchorMax = new Vector2(0.5f, 0.5f);
                popupRect.pivot = new Vector2(0.5f, 0.5f);
                popupRect.anchoredPosition = Vector2.zero;
                popupRect.localScale = Vector3.one;
            }

            // The victory body has three lines: title, winning faction name and reason. Any winner
            // other than Red is shown as the blue team.
            if (match.WinnerFaction is Faction winner)
            {
                string reason = match.VictoryOutcome is VictoryReason vr
                    ? DescribeVictoryForPanel(vr)
                    : T("panel_match_ended");
                string factionName = winner == Faction.Red ? T("grid_red_team") : T("grid_blue_team");
                string popupBody = T("panel_victory") + "\n" + factionName + "\n" + reason;
                _activeMatchEndPopup.ShowVictory(popupBody);
            }
            else if (match.DrawOutcome is DrawReason drawReason)
            {
                // The draw body mirrors the panel text: the title followed by either the stalemate
                // line or the generic line holding the reason.
                string drawLine = drawReason == DrawReason.Stalemate
                    ? T("panel_draw_stalemate")
                    : T("panel_draw_line", DescribeDrawForPanel(drawReason));
                string popupBody = T("panel_draw_title") + "\n" + drawLine;
                _activeMatchEndPopup.ShowDraw(popupBody);
            }
        }

        /// <summary>
        /// Created once on first use and reused by later popups until OnDestroy removes it.
        /// </summary>
        private Transform EnsureMatchEndOverlayRoot()
        {
            if (_matchEndOverlayRoot != null)
                return _matchEndOverlayRoot;

            // Requests a RectTransform, Canvas, CanvasScaler and GraphicRaycaster together; the
            // raycaster lets the popup receive pointer input.
            GameObject canvasObject = new GameObject(
                "MatchEndOverlayCanvas",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(UnityEngine.UI.CanvasScaler),
                typeof(UnityEngine.UI.GraphicRaycaster));

            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = MatchEndOverlaySortingOrder;

            UnityEngine.UI.CanvasScaler scaler = canvasObject.GetComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With a 1920x1080 reference and a match value of 0.5, scaling follows width and
            // height equally, so the popup keeps a similar size across aspect ratios.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = UnityEngine.UI.CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            _matchEndOverlayRoot = canvasObject.transform;
            return _matchEndOverlayRoot;
        }

        /// <summary>
        /// Maps winner and loser texts onto the red and blue slots of ShowMatchEndDebug; for
        /// example, a Blue win sends the defeat texts to the red panel.
        /// </summary>
        private void ShowMatchEndForFactions(Faction winner, string winTitle, string winBody, string loseTitle, string loseBody)
        {
            if (winner == Faction.Red)
                ShowMatchEndDebug(winTitle, winBody, loseTitle, loseBody);
            else
                ShowMatchEndDebug(loseTitle, loseBody, winTitle, winBody);
        }

        /// <summary>
        /// Reasons without a localization key fall back to the enum name.
        /// </summary>
        private static string DescribeVictoryForPanel(VictoryReason reason) =>
            reason switch
            {
                VictoryReason.MotherDestroyedInCombat => T("panel_win_mother"),
                VictoryReason.MotherCheckmate => T("panel_win_mate"),
                _ => reason.ToString()
            };

        /// <summary>
        /// As with victories, any draw reason not listed is shown by its enum name.
        /// </summary>
        private static string DescribeDrawForPanel(DrawReason reason) =>
            reason switch
            {
                DrawReason.InsufficientMaterial => T("panel_draw_insufficient"),
                DrawReason.ThreefoldRepetition => T("panel_draw_repetition"),
                DrawReason.Stalemate => T("panel_draw_stalemate_short"),
                _ => reason.ToString()
            };

        /// <summary>
        /// Shorthand that forwards a key and its format arguments to the localization manager.
        /// </summary>
        private static string T(string key, params object[] args) =>
            GameGridLocalizationManager.Text(key, args);

        /// <summary>
        /// Dopo fine turno: sblocca il lock di debug IA nel pannello della fazione indicata.
        /// </summary>
        public void ReleaseAiSelectionDebugLock(Faction faction)
        {
            // Factions other than Blue and Red release nothing, and a missing panel is skipped.
            if (faction == Faction.Blue)
                panelBlueFaction?.ReleaseAiDebugLock();
            else if (faction == Faction.Red)
                panelRedFaction?.ReleaseAiDebugLock();
        }

        /// <summary>
        /// Builds the panel text for the ship in the given sector and writes it to the panel of
        /// that ship's faction, whichever faction is to move. A sector whose GetShipData returns
        /// false produces no output at all.
        /// </summary>
        public void SelectStartShip(
            Faction CurrentTurnFaction,
            TelreVia.Sector.SectorPrefab currentSector,
            bool isFormationModeActive = false,
            IReadOnlyList<TelreVia.Logic.ILogicSector> formationMembers = null)
        {
            if (currentSector == null)
            {
                Debug.LogWarning("[UIGameManager] SelectStartShip chiamato con SectorPrefab null");
                return;
            }

            if (currentSector.GetShipData(out ShipData startShipData))
            {
                var shipVisual = currentSector.View?.GetSpaceshipVisual();
                var shipPrefab = shipVisual != null ? shipVisual.GetComponent<ShipUnitPrefab>() : null;
                // Uses the prefab's display name when the visual carries a ShipUnitPrefab;
                // otherwise it falls back to the ship type's enum name.
                string shipName = shipPrefab != null ? shipPrefab.ShipName : currentSector.ShipInSector.ToString();

                Faction targetShipFaction = currentSector.ShipFaction;
                // When a match manager is found, its committed formation bonus is used; otherwise
                // the bonus is counted locally from the formation arguments passed in.
                var matchManager = Utils.ResolveMatchManager(null);
                var gridMap = matchManager?.GridMap;
                int committedFormationBonus = matchManager != null
                    ? matchManager.GetCommitFormationAttackBonus(currentSector)
                    : GetFormationMeleeAttackBonus(currentSector, isFormationModeActive, formationMembers);

                // The potential bonus is only worked out when no bonus is committed, a grid exists
                // and formation mode is off. It appears as a separate line and never changes the
                // melee label.
                int potentialFormationBonus = 0;
                if (committedFormationBonus <= 0 && gridMap != null && !isFormationModeActive)
                {
                    potentialFormationBonus = matchManager != null
                        ? matchManager.GetPotentialFormationAttackBonus(currentSector)
                        : AttackRules.GetPotentialFormationAttackBonus(currentSector, gridMap);
                }

                // Three previews: base melee, melee with the committed formation bonus, and remote
                // with no modifier.
                int basePreview = AttackRules.GetAttackStrength(currentSector, remoteAttack: false, attackModifier: 0);
                int effectiveMeleePreview = AttackRules.GetAttackStrength(currentSector, remoteAttack: false, attackModifier: committedFormationBonus);
                int effectiveRemotePreview = AttackRules.GetAttackStrength(currentSector, remoteAttack: true, attackModifier: 0);
                // A breakdown like "5+2 (7)" appears only when a committed bonus exists; otherwise
                // the label is just the melee total.
                string attackLabel = committedFormationBonus > 0
                    ? FormatAttackLabel(basePreview, committedFormationBonus, effectiveMeleePreview, startShipData.maxAttack)
                    : effectiveMeleePreview.ToString();

                // The integrity line uses no shared coverage; coverage is added in a separate line
                // by AppendCompactDefenseExtras.
                string integrityLabel = FormatDefenseLabel(startShipData.shiphull, startShipData.shields, 0, startShipData.maxDefense);

                // The list starts with an empty line because the ready or target header is
                // inserted at index 0 later, leaving a blank line between header and stats.
                List<string> descriptionLines = new List<string>
                {
                    string.Empty,
                    T("panel_stats"),
                    T("panel_hull", startShipData.shiphull),
                    T("panel_shields", startShipData.shields),
                    T("panel_base_atk", startShipData.attack),
                    T("panel_defense", integrityLabel),
                    T("panel_melee", attackLabel),
                    T("panel_remote", effectiveRemotePreview)
                };
                if (potentialFormationBonus > 0)
                {
                    int potentialMelee = AttackRules.GetAttackStrength(currentSector, remoteAttack: false, attackModifier: potentialFormationBonus);
                    descriptionLines.Add(T("panel_team_atk_form", FormatAttackLabel(basePreview, potentialFormationBonus, potentialMelee, startShipData.maxAttack)));
                }
                // Coverage, ally defense and guard lines are placed after the attack lines and
                // before the team count.
                AppendCompactDefenseExtras(descriptionLines, currentSector, startShipData, gridMap, isFormationModeActive, formationMembers);
                if (isFormationModeActive)
                {
                    // With a null formation list the count is shown as 0.
                    int teamSize = formationMembers != null ? formationMembers.Count : 0;
                    descriptionLines.Add(T("panel_team_count", teamSize));
                }

                // Horizontal, vertical and oblique range, each raised by the sector's movement
                // bonus; for example 2/1/1 with bonus 1 gives "3/2/2", and a negative bonus lowers
                // all three.
                string movementLabel = $"{startShipData.horizontalMovement + currentSector.BonusMovement}/" +
                                       $"{startShipData.verticalMovement + currentSector.BonusMovement}/" +
                                       $"{startShipData.obliqueMovement + currentSector.BonusMovement}";

                descriptionLines.Add(string.Empty);
                descriptionLines.Add(T("panel_movement"));
                descriptionLines.Add(T("panel_hvo", movementLabel));
                descriptionLines.Add(T("panel_moves_done", startShipData.NumberOfMoves));
                // A ship of the faction whose turn it is gets the ready header; any other ship is
                // labelled as a target.
                if (targetShipFaction == CurrentTurnFaction)
                    descriptionLines.Insert(0, T("panel_ready"));
                else
                    descriptionLines.Insert(0, T("panel_target"));

                // Abilities come from data flags plus fixed extras for Bomber, Drone and Mother;
                // other ship types get only the flag-based entries.
                List<string> abilities = new List<string>();
                if (startShipData.canJumpObstacles)
                    abilities.Add(T("panel_jump"));
                if (startShipData.firstTurnMoveBonus > 0)
                    abilities.Add(T("panel_first_bonus", startShipData.firstTurnMoveBonus));
                if (startShipData.canEnterAsteroidField)
                    abilities.Add(T("panel_asteroid"));
                switch (currentSector.ShipInSector)
                {
                    case ShipType.Bomber:
                        abilities.Add(T("panel_precise_missile"));
                        break;
                    case ShipType.Drone:
                        abilities.Add(T("panel_drone_support"));
                        abilities.Add(T("panel_drone_promo"));
                        break;
                    case ShipType.Mother:
                        abilities.Add(T("panel_immune_bounce"));
                        abilities.Add(T("panel_no_bh_malus"));
                        abilities.Add(T("panel_no_form_destroy"));
                        abilities.Add(T("panel_gravity"));
                        break;
                }

                List<string> restrictions = new List<string>();
                if (startShipData.restrictedForwardOnly)
                    restrictions.Add(T("panel_forward_only"));
                if (startShipData.moveLimitedStartzoneEnemies)
                    restrictions.Add(T("panel_startzone_limit"));
                if (currentSector.ShipInSector == ShipType.Drone)
                    restrictions.Add(T("panel_drone_horizon"));

                // Each section is added only when non-empty and is preceded by a blank separator
                // line.
                if (abilities.Count > 0)
                {
                    descriptionLines.Add(string.Empty);
                    descriptionLines.Add(T("panel_abilities"));
                    descriptionLines.AddRange(abilities);
                }

                if (restrictions.Count > 0)
                {
                    descriptionLines.Add(string.Empty);
                    descriptionLines.Add(T("panel_limits"));
                    descriptionLines.AddRange(restrictions);
                }

                // This check reads the sector's exposure flag, not the exposure stored in
                // startShipData.
                if (currentSector.IsExposedToImmediateCounterattack)
                {
                    descriptionLines.Add(string.Empty);
                    descriptionLines.Add(T("panel_exposure"));
                    descriptionLines.Add(T("panel_exposed"));
                    descriptionLines.Add(T("panel_exposed_kill"));
                }

                string shipDescription = string.Join("\n", descriptionLines);
                // Builds the zone status line by line, each ending in a newline; sector types not
                // listed in the switch add no zone line.
                string auraStatusLine = string.Empty;
                switch (currentSector.SectorTypeZone)
                {
                    case TelreVia.Sector.SectorType.BlackHole:
                        auraStatusLine = T("panel_zone_bh") + "\n";
                        break;
                    case TelreVia.Sector.SectorType.Star:
                        auraStatusLine = T("panel_zone_star") + "\n";
                        break;
                    case TelreVia.Sector.SectorType.StartZone:
                        auraStatusLine = (targetShipFaction == CurrentTurnFaction
                            ? T("panel_zone_friendly")
                            : T("panel_zone_enemy")) + "\n";
                        break;
                    case TelreVia.Sector.SectorType.Neutral:
                        auraStatusLine = T("panel_zone_neutral") + "\n";
                        break;
                }

                if (currentSector.BonusMovement != 0)
                    auraStatusLine += T("panel_zone_move", currentSector.BonusMovement) + "\n";
                if (!currentSector.IsTeamSpawn)
                    auraStatusLine += T("panel_zone_no_team") + "\n";
                if (currentSector.SurvivalTurnLimit)
                    auraStatusLine += T("panel_zone_survival") + "\n";
                if (currentSector.IsExposedToImmediateCounterattack)
                    auraStatusLine += T("panel_zone_exposed") + "\n";
                if (!currentSector.CanAttackOrAttaccabele)
                    auraStatusLine += T("panel_zone_no_attack") + "\n";

                // The panel is chosen by the ship's faction; a ship of any other faction updates
                // neither panel.
                if (targetShipFaction == Faction.Blue)
                {
                    panelBlueFaction.UpdateTextsShip(shipName, shipDescription);
                    panelBlueFaction.UpdateCoordinate(currentSector.CoordinateScacchistica, auraStatusLine);
                }
                else if (targetShipFaction == Faction.Red)
                {
                    panelRedFaction.UpdateTextsShip(shipName, shipDescription);
                    panelRedFaction.UpdateCoordinate(currentSector.CoordinateScacchistica, auraStatusLine);
                }
            }
        }

        /// <summary>
        /// Bonus melee da formazione: un punto per ogni membro alleato della squadra (nessuno se il leader è un Bomber).
        /// </summary>
        private static int GetFormationMeleeAttackBonus(
            TelreVia.Sector.SectorPrefab leader,
            bool isFormationModeActive,
            IReadOnlyList<TelreVia.Logic.ILogicSector> formationMembers)
        {
            // Only used when no match manager is found. It returns 0 outside formation mode or
            // with no members.
            if (!isFormationModeActive || leader == null || formationMembers == null || formationMembers.Count == 0)
                return 0;

            if (leader.ShipInSector == TelreVia.Ship.ShipType.Bomber)
                return 0;

            // Counts each non-empty member of the leader's faction, the leader too if it is in the
            // list; for example a list of three with one enemy and one empty slot gives 1.
            int bonus = 0;
            for (int i = 0; i < formationMembers.Count; i++)
            {
                TelreVia.Logic.ILogicSector member = formationMembers[i];
                if (member == null || member.ShipInSector == TelreVia.Ship.ShipType.None)
                    continue;
                if (member.ShipFaction != leader.ShipFaction)
                    continue;
                bonus++;
            }

            return bonus;
        }

        /// <summary>
        /// Difesa vs attacco nemico, punti difesa degli adiacenti, guardia dell'Ammiraglia.
        /// </summary>
        private static void AppendCompactDefenseExtras(
            List<string> descriptionLines,
            TelreVia.Sector.SectorPrefab currentSector,
            ShipData shipData,
            IReadOnlyDictionary<Vector2Int, TelreVia.Logic.ILogicSector> gridMap,
            bool isFormationModeActive,
            IReadOnlyList<TelreVia.Logic.ILogicSector> formationMembers)
        {
            // Without a grid nothing is appended, so the panel then has no coverage, ally or guard
            // lines.
            if (descriptionLines == null || currentSector == null || gridMap == null)
                return;

            // The "defense vs hit" line is added only when the estimated shared coverage is
            // positive, and reuses FormatDefenseLabel so the defense cap still applies.
            int sharedBonus = AttackRules.EstimateDefensiveSharedShieldCoverage(currentSector, gridMap, null);
            // Ally defenses are listed in enumeration order, so formation order or neighbour order
            // decides how they appear.
            List<int> allyDefenses = CollectAllyDefenseParts(currentSector, gridMap, isFormationModeActive, formationMembers);

            if (sharedBonus > 0)
            {
                string withCoverage = FormatDefenseLabel(shipData.shiphull, shipData.shields, sharedBonus, shipData.maxDefense);
                descriptionLines.Add(T("panel_def_vs_hit", withCoverage));
            }

            if (allyDefenses.Count > 0)
                descriptionLines.Add(T("panel_allies_def", string.Join(", ", allyDefenses)));

            // A Mother with an escort shows the count of adjacent allies; otherwise any ship,
            // including an unescorted Mother, is checked for guarding its own Mother.
            if (currentSector.ShipInSector == TelreVia.Ship.ShipType.Mother &&
                AttackRules.HasImperialGuardEscort(currentSector, gridMap))
            {
                int escorts = AttackRules.CountAdjacentAlliedShips(currentSector, gridMap);
                descriptionLines.Add(T("panel_mother_escort", escorts));
            }
            else if (AttackRules.IsGuardingOwnMother(currentSector, gridMap))
            {
                descriptionLines.Add(T("panel_imperial_guard"));
            }
        }

        /// <summary>
        /// Collects each ally's own defense (hull plus shields, capped) and skips allies whose
        /// value is 0 or whose data cannot be read.
        /// </summary>
        private static List<int> CollectAllyDefenseParts(
            TelreVia.Sector.SectorPrefab currentSector,
            IReadOnlyDictionary<Vector2Int, TelreVia.Logic.ILogicSector> gridMap,
            bool isFormationModeActive,
            IReadOnlyList<TelreVia.Logic.ILogicSector> formationMembers)
        {
            List<int> parts = new List<int>();
            foreach (TelreVia.Logic.ILogicSector neighbor in EnumerateTeamAllies(currentSector, gridMap, isFormationModeActive, formationMembers))
            {
                if (neighbor.GetShipData(out ShipData d))
                {
                    int own = GetOwnDefense(d);
                    if (own > 0)
                        parts.Add(own);
                }
            }

            return parts;
        }

        /// <summary>
        /// The six neighbour offsets of a hex cell in axial coordinates.
        /// </summary>
        private static readonly Vector2Int[] AxialNeighbors =
        {
            new Vector2Int(1, 0), new Vector2Int(1, -1), new Vector2Int(0, -1),
            new Vector2Int(-1, 0), new Vector2Int(-1, 1), new Vector2Int(0, 1)
        };

        /// <summary>
        /// Alleati che condividono lo scudo con questa unità: squadra intera se è in formazione,
        /// altrimenti solo i sei vicini in griglia (stessa fazione).
        /// </summary>
        private static IEnumerable<TelreVia.Logic.ILogicSector> EnumerateTeamAllies(
            TelreVia.Sector.SectorPrefab currentSector,
            IReadOnlyDictionary<Vector2Int, TelreVia.Logic.ILogicSector> gridMap,
            bool isFormationModeActive,
            IReadOnlyList<TelreVia.Logic.ILogicSector> formationMembers)
        {
            // In formation mode the member list replaces the grid neighbours entirely; the
            // selected ship is yielded too if it appears in that list.
            if (isFormationModeActive && formationMembers != null && formationMembers.Count > 0)
            {
                for (int i = 0; i < formationMembers.Count; i++)
                {
                    TelreVia.Logic.ILogicSector member = formationMembers[i];
                    if (member == null || member.ShipInSector == TelreVia.Ship.ShipType.None)
                        continue;
                    if (member.ShipFaction != currentSector.ShipFaction)
                        continue;
                    yield return member;
                }

                yield break;
            }

            // Offsets that fall outside the map are skipped, so edge cells yield fewer than six
            // allies.
            for (int i = 0; i < AxialNeighbors.Length; i++)
            {
                if (!gridMap.TryGetValue(currentSector.AxialCoords + AxialNeighbors[i], out TelreVia.Logic.ILogicSector neighbor))
                    continue;
                if (neighbor == null || neighbor.ShipInSector == TelreVia.Ship.ShipType.None)
                    continue;
                if (neighbor.ShipFaction != currentSector.ShipFaction)
                    continue;
                yield return neighbor;
            }
        }

        /// <summary>
        /// Same capping as ShipData.TotalLife, but without the private shields bonus.
        /// </summary>
        private static int GetOwnDefense(ShipData shipData)
        {
            int raw = shipData.shiphull + shipData.shields;
            if (shipData.maxDefense <= 0)
                return raw;
            return Mathf.Min(shipData.maxDefense, raw);
        }

        /// <summary>
        /// Riga difesa: scafo+scudi(+copertura) con il totale limitato dal cap di difesa, se presente.
        /// </summary>
        private static string FormatDefenseLabel(int hull, int shields, int sharedBonus, int maxDefense)
        {
            // A negative coverage is treated as 0, and belowMax is true only when a positive cap
            // is exceeded by the raw sum.
            int raw = hull + shields + Mathf.Max(0, sharedBonus);
            bool hasMax = maxDefense > 0;
            int shown = hasMax ? Mathf.Min(maxDefense, raw) : raw;
            bool belowMax = hasMax && raw > maxDefense;

            // Zero components are left out of the breakdown.
            List<int> parts = new List<int>(3);
            if (hull > 0)
                parts.Add(hull);
            if (shields > 0)
                parts.Add(shields);
            if (sharedBonus > 0)
                parts.Add(sharedBonus);

            string maxWord = T("panel_max");
            // With every component at zero, only the total is shown, plus the max word when it is
            // above the cap.
            if (parts.Count == 0)
            {
                if (!belowMax)
                    return shown.ToString();
                return $"{shown} {maxWord}";
            }

            // A single component equal to the total is shown plain; for example hull 5, shields 0,
            // no cap gives "5".
            if (parts.Count == 1 && parts[0] == shown && !belowMax)
                return shown.ToString();

            string breakdown = string.Join("+", parts);
            // For example hull 4, shields 3 and no cap give "4+3 (7)", while a cap of 6 gives "4+3
            // (6 max)".
            if (!belowMax)
                return $"{breakdown} ({shown})";
            return $"{breakdown} ({shown} {maxWord})";
        }

        /// <summary>
        /// Attacco mischia: base+team (totale). Se il bonus non entra tutto nel cap, mostra il totale reale.
        /// </summary>
        private static string FormatAttackLabel(int baseAttack, int teamBonus, int effectiveTotal, int maxAttack)
        {
            // Without a team bonus only the effective total is shown.
            if (teamBonus <= 0)
                return effectiveTotal.ToString();

            int raw = baseAttack + teamBonus;
            // && binds before ||, so the label is marked capped when the raw sum exceeds a
            // positive cap or the effective total falls short of it; for example base 5, bonus 3,
            // cap 6 and effective 6 give "5+3 (6 max)".
            bool belowMax = maxAttack > 0 && raw > maxAttack || effectiveTotal < raw;
            string maxWord = T("panel_max");
            if (!belowMax)
                return $"{baseAttack}+{teamBonus} ({effectiveTotal})";
            return $"{baseAttack}+{teamBonus} ({effectiveTotal} {maxWord})";
        }

    }
}
