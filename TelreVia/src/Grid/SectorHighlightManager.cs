/*
 * Drives the on-screen look of grid sectors. It layers short-lived highlights, three persistent
 * overlays (AI hanging pieces, AI candidate pool, counterattack exposure) and hover on top of each
 * sector's view. Every visual change goes through SetSectorState, which writes the view's state
 * and selection flag and then pushes shader edge colour, thickness and fill alpha through a
 * MaterialPropertyBlock. While a sector is hovered, incoming states are parked in a restore map
 * and shown only when the hover ends. When a highlight is cleared, the sector falls back to its
 * highest-priority persistent overlay, then to Selected, then to Empty.
 */
using System;
using System.Collections.Generic;

using TelreVia.Logic;
using TelreVia.Sector;
using TelreVia.Ship;

using UnityEngine;

namespace TelreVia.Grid
{
    public class SectorHighlightManager : MonoBehaviour
    {

        #region Fields

        /// <summary>
        /// Supplies every colour, thickness and fill alpha for the non-default states, so it must
        /// be assigned before any such state is applied.
        /// </summary>
        [SerializeField]
        private GraphProperty graphProperty;

        /// <summary>
        /// A list rather than a set, so a sector highlighted twice is stored twice and is cleared
        /// twice by ClearHighlights.
        /// </summary>
        private readonly List<SectorPrefab> _highlightedSectors = new List<SectorPrefab>();
        /// <summary>
        /// Persistent overlay membership; ResolvePersistentHighlightState ranks hanging above
        /// candidate pool above exposure.
        /// </summary>
        private readonly HashSet<SectorPrefab> _exposedToCounterattackSectors = new HashSet<SectorPrefab>();
        private readonly HashSet<SectorPrefab> _aiCandidatePoolSectors = new HashSet<SectorPrefab>();
        private readonly HashSet<SectorPrefab> _aiHangingPieceSectors = new HashSet<SectorPrefab>();
        /// <summary>
        /// A key is present only while its sector shows Hovered; the value is the state to reveal
        /// when the hover ends.
        /// </summary>
        private readonly Dictionary<SectorPrefab, SectorStateView> _hoverRestoreStates = new Dictionary<SectorPrefab, SectorStateView>();

        #endregion Fields

        #region Methods

        /// <summary>
        /// Each state passes through SetSectorState, so a hovered sector stores it for later
        /// instead of showing it at once; null entries are not skipped.
        /// </summary>
        public void HighlightSectors(IEnumerable<SectorPrefab> sectors, SectorStateView type)
        {
            foreach (var sectorPrefab in sectors)
            {
                SetSectorState(sectorPrefab, type);
                _highlightedSectors.Add(sectorPrefab);
            }
        }
        /// <summary>
        /// Cleared sectors drop back to their persistent overlay or selection rather than straight
        /// to Empty.
        /// </summary>
        public void ClearHighlights()
        {
            foreach (var sectorPrefab in _highlightedSectors)
            {
                ClearHighlight(sectorPrefab);
            }

            _highlightedSectors.Clear();
        }

        /// <summary>
        /// Rebuilds the exposure overlay from scratch: prior exposed sectors are restored first,
        /// then every occupied sector flagged as exposed is re-added.
        /// </summary>
        public void RefreshImmediateCounterattackExposureHighlights(MatchManager match)
        {
            ClearExposureHighlights();

            if (match == null)
            {
                return;
            }

            foreach (var sector in match.GridMap.Values)
            {
                if (sector is not SectorPrefab sectorPrefab
                    || sector.ShipInSector == ShipType.None
                    || !sector.IsExposedToImmediateCounterattack)
                {
                    continue;
                }

                // Membership is recorded even when the view is missing or selected, so the overlay
                // surfaces later through ClearHighlight or hover exit.
                _exposedToCounterattackSectors.Add(sectorPrefab);
                var view = sectorPrefab.View;
                if (view == null || view.IsSelected)
                {
                    continue;
                }

                // For a hovered sector the saved underlying state decides, not the Hovered it
                // currently shows; a saved Reachable keeps the reachable overlay when the pointer
                // leaves.
                var shownState = _hoverRestoreStates.TryGetValue(sectorPrefab, out var savedState)
                    ? savedState
                    : view.SectorState;
                if (!IsTransientSelectionState(shownState))
                {
                    // This may resolve to an AI overlay instead, because those rank above
                    // exposure. On a hovered sector the result is parked in the restore map.
                    TryApplyPersistentHighlight(sectorPrefab);
                }
            }
        }

        public void ClearExposureHighlights()
        {
            // The set is copied and emptied before restoring, so each sector resolves its
            // persistent state without this overlay and can fall to an AI overlay or Empty.
            var restoreSectors = new List<SectorPrefab>(_exposedToCounterattackSectors);
            _exposedToCounterattackSectors.Clear();

            foreach (var sectorPrefab in restoreSectors)
            {
                RestoreSectorStateAfterPersistentClear(sectorPrefab);
            }
        }

        /// <summary>
        /// Hanging sectors are handled first and then excluded from the pool, so a sector in both
        /// lists counts only as hanging. The chosen ship keeps its membership but not the tint.
        /// </summary>
        public void ShowAiCandidatePoolHighlights(
            IEnumerable<SectorPrefab> poolSectors,
            IEnumerable<SectorPrefab> hangingSectors,
            SectorPrefab chosenShip)
        {
            ClearAiCandidatePoolHighlights();

            if (hangingSectors != null)
            {
                foreach (var sector in hangingSectors)
                {
                    if (sector == null)
                    {
                        continue;
                    }

                    _aiHangingPieceSectors.Add(sector);
                    TryApplyAiPoolVisual(sector, chosenShip, SectorStateView.AiHangingPiece);
                }
            }

            if (poolSectors == null)
            {
                return;
            }

            foreach (var sector in poolSectors)
            {
                if (sector == null || _aiHangingPieceSectors.Contains(sector))
                {
                    continue;
                }

                _aiCandidatePoolSectors.Add(sector);
                TryApplyAiPoolVisual(sector, chosenShip, SectorStateView.AiCandidatePool);
            }
        }

        /// <summary>
        /// Both sets are emptied before restoring for the same reason as ClearExposureHighlights;
        /// any exposure overlay can then reappear.
        /// </summary>
        public void ClearAiCandidatePoolHighlights()
        {
            var restoreSectors = new List<SectorPrefab>(
                _aiHangingPieceSectors.Count + _aiCandidatePoolSectors.Count);
            restoreSectors.AddRange(_aiHangingPieceSectors);
            restoreSectors.AddRange(_aiCandidatePoolSectors);

            _aiHangingPieceSectors.Clear();
            _aiCandidatePoolSectors.Clear();

            for (int i = 0; i < restoreSectors.Count; i++)
            {
                RestoreSectorStateAfterPersistentClear(restoreSectors[i]);
            }
        }

        /// <summary>
        /// Returns false when there is no view or no overlay. On a hovered sector it returns true
        /// even though the state is only parked.
        /// </summary>
        public bool TryApplyPersistentHighlight(SectorPrefab sectorPrefab)
        {
            if (sectorPrefab?.View == null)
            {
                return false;
            }

            var persistentState = ResolvePersistentHighlightState(sectorPrefab);
            if (persistentState == SectorStateView.Empty)
            {
                return false;
            }

            SetSectorState(sectorPrefab, persistentState);
            return true;
        }

        /// <summary>
        /// Non-SectorPrefab entries are ignored by ResetSectorVisual.
        /// </summary>
        public void ResetSectorGridMap(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            foreach (var sector in gridMap.Values)
            {
                ResetSectorVisual(sector);
            }
        }
        /// <summary>
        /// Removes the sector from every tracking collection and from hover memory, then forces a
        /// deselect; this method itself sets no visual state.
        /// </summary>
        public void ResetSectorVisual(ILogicSector logicalSector)
        {
            if (logicalSector is not SectorPrefab sectorPrefab)
            {
                return;
            }

            _hoverRestoreStates.Remove(sectorPrefab);
            _exposedToCounterattackSectors.Remove(sectorPrefab);
            _aiCandidatePoolSectors.Remove(sectorPrefab);
            _aiHangingPieceSectors.Remove(sectorPrefab);
            sectorPrefab.Selection?.ForceDeselect();

            _highlightedSectors.Remove(sectorPrefab);
        }

        /// <summary>
        /// The ids serve only the HasProperty checks; the Set calls below pass the property names
        /// as strings.
        /// </summary>
        private static readonly int EdgeColorId = Shader.PropertyToID("_Edge_Color");
        private static readonly int EdgeThicknessId = Shader.PropertyToID("_Edge_thickness");

        /// <summary>
        /// The renderer is left untouched when its shared material lacks either edge property.
        /// Reading the block first keeps any other properties already set on it.
        /// </summary>
        public void ApplyPropertyBlock(SectorPrefab sp, SectorStateView sectorState)
        {
            SectorView v = sp.View;

            if (v == null)
            {
                return;
            }

            Material mat = v.SpriteRenderer != null ? v.SpriteRenderer.sharedMaterial : null;
            if (mat == null || !mat.HasProperty(EdgeColorId) || !mat.HasProperty(EdgeThicknessId))
            {
                return;
            }

            v.SpriteRenderer.GetPropertyBlock(v.PropBlock);

            switch (sectorState)
            {
                case SectorStateView.Selected:
                    v.CoordinateTextEnabled = v.CoordinateTextEnabledDefault;
                    v.PropBlock.SetColor("_Edge_Color", graphProperty.SelectedEdgeColor);
                    v.PropBlock.SetFloat("_Edge_thickness", graphProperty.SelectedThickness);
                    ApplySelectionEffect(v, graphProperty.AlfaSelectedFillColor);
                    break;
                case SectorStateView.Hovered:
                    // Hovered and Reachable force the coordinate text on; the other states restore
                    // the view's default.
                    v.CoordinateTextEnabled = true;
                    v.PropBlock.SetColor("_Edge_Color", graphProperty.HoveredEdgeColor);
                    v.PropBlock.SetFloat("_Edge_thickness", graphProperty.HoveredThickness);
                    ApplySelectionEffect(v, graphProperty.AlfaSHoveredFillColor);
                    break;
                case SectorStateView.Reachable:
                    v.CoordinateTextEnabled = true;
                    v.PropBlock.SetColor("_Edge_Color", graphProperty.ReachableEdgeColor);
                    v.PropBlock.SetFloat("_Edge_thickness", graphProperty.ReachableThickness);
                    ApplySelectionEffect(v, graphProperty.AlfaReachableFillColor);
                    break;
                case SectorStateView.Attackable:
                    v.CoordinateTextEnabled = v.CoordinateTextEnabledDefault;
                    v.PropBlock.SetColor("_Edge_Color", graphProperty.AttackableEdgeColor);
                    v.PropBlock.SetFloat("_Edge_thickness", graphProperty.AttackableThickness);
                    ApplySelectionEffect(v, graphProperty.AlfaAttackableFillColor);
                    break;
                case SectorStateView.FormationMember:
                    v.CoordinateTextEnabled = v.CoordinateTextEnabledDefault;
                    v.PropBlock.SetColor("_Edge_Color", graphProperty.FormationMemberEdgeColor);
                    v.PropBlock.SetFloat("_Edge_thickness", graphProperty.FormationMemberThickness);
                    ApplySelectionEffect(v, graphProperty.AlfaFormationMemberFillColor);
                    break;
                case SectorStateView.ExposedToCounterattack:
                    v.CoordinateTextEnabled = v.CoordinateTextEnabledDefault;
                    v.PropBlock.SetColor("_Edge_Color", graphProperty.ExposedToCounterattackEdgeColor);
                    v.PropBlock.SetFloat("_Edge_thickness", graphProperty.ExposedToCounterattackThickness);
                    ApplySelectionEffect(v, graphProperty.AlfaExposedToCounterattackFillColor);
                    break;
                case SectorStateView.AiCandidatePool:
                    v.CoordinateTextEnabled = v.CoordinateTextEnabledDefault;
                    v.PropBlock.SetColor("_Edge_Color", graphProperty.AiCandidatePoolEdgeColor);
                    v.PropBlock.SetFloat("_Edge_thickness", graphProperty.AiCandidatePoolThickness);
                    ApplySelectionEffect(v, graphProperty.AlfaAiCandidatePoolFillColor);
                    break;
                case SectorStateView.AiHangingPiece:
                    v.CoordinateTextEnabled = v.CoordinateTextEnabledDefault;
                    v.PropBlock.SetColor("_Edge_Color", graphProperty.AiHangingPieceEdgeColor);
                    v.PropBlock.SetFloat("_Edge_thickness", graphProperty.AiHangingPieceThickness);
                    ApplySelectionEffect(v, graphProperty.AlfaAiHangingPieceFillColor);
                    break;
                // Empty and any state not listed reset the edge and fill to the view defaults
                // without ApplySelectionEffect, so the fill returns to full default alpha.
                default:
                    v.CoordinateTextEnabled = v.CoordinateTextEnabledDefault;
                    v.PropBlock.SetColor("_Edge_Color", v.DefaultEdgeColor);
                    v.PropBlock.SetFloat("_Edge_thickness", v.DefaultThickness);
                    v.PropBlock.SetColor("_Fill_Color", v.DefaultFillColor);
                    break;
            }

            v.SpriteRenderer.SetPropertyBlock(v.PropBlock);
        }

        /// <summary>
        /// Keeps the default fill RGB and replaces only alpha: default (1,0,0,1) with alpha 0.3
        /// becomes (1,0,0,0.3). The block is pushed here and again after the switch.
        /// </summary>
        private void ApplySelectionEffect(SectorView view, float alpha)
        {
            var color = view.DefaultFillColor;
            color.a = alpha;
            view.PropBlock.SetColor("_Fill_Color", color);
            view.SpriteRenderer.SetPropertyBlock(view.PropBlock);
        }
        public void ClearHighlight(SectorPrefab sp)
        {
            var v = sp.View;
            if (v == null) return;

            // Persistent overlays outrank selection here; RestoreSectorStateAfterPersistentClear
            // uses the opposite order.
            var persistentState = ResolvePersistentHighlightState(sp);
            if (persistentState != SectorStateView.Empty)
            {
                SetSectorState(sp, persistentState);
                return;
            }

            if (v.IsSelected)
            {
                SetSectorState(sp, SectorStateView.Selected);
                return;
            }

            SetSectorState(sp, SectorStateView.Empty);
        }
        /// <summary>
        /// The single path that changes a sector's visual state.
        /// </summary>
        public void SetSectorState(SectorPrefab sp, SectorStateView sectorState)
        {
            var v = sp.View;
            if (v == null) return;

            // While hovered, any state other than Hovered or Selected replaces the saved one and
            // the view re-asserts Hovered, so the new state appears only after the pointer leaves.
            if (_hoverRestoreStates.ContainsKey(sp)
                && sectorState != SectorStateView.Hovered
                && sectorState != SectorStateView.Selected)
            {
                _hoverRestoreStates[sp] = sectorState;
                v.SectorState = SectorStateView.Hovered;
                v.IsSelected = false;
                ApplyPropertyBlock(sp, SectorStateView.Hovered);
                return;
            }

            // Selecting ends hover tracking, so a later hover exit cannot revert the selection.
            if (sectorState == SectorStateView.Selected)
            {
                _hoverRestoreStates.Remove(sp);
            }

            v.SectorState = sectorState;
            // The selection flag follows the state, so applying any other state deselects the
            // view.
            v.IsSelected = sectorState == SectorStateView.Selected;
            ApplyPropertyBlock(sp, sectorState);
        }
        public void SetHover(SectorPrefab sp, bool isHovering)
        {
            var v = sp.View;
            // Selected sectors ignore hover entirely.
            if (v == null || v.IsSelected) return;

            if (isHovering)
            {
                // The first saved state wins, so repeated enter events cannot overwrite the
                // original state with Hovered.
                if (!_hoverRestoreStates.ContainsKey(sp))
                {
                    _hoverRestoreStates[sp] = v.SectorState;
                }

                SetSectorState(sp, SectorStateView.Hovered);
            }
            else
            {
                if (_hoverRestoreStates.TryGetValue(sp, out var previousState))
                {
                    // The entry is removed before restoring, so SetSectorState applies the saved
                    // state instead of parking it again.
                    _hoverRestoreStates.Remove(sp);
                    SetSectorState(sp, previousState);
                }
                else if (!TryApplyPersistentHighlight(sp))
                {
                    SetSectorState(sp, SectorStateView.Empty);
                }
            }
        }

        /// <summary>
        /// Selection wins here, then the persistent overlay, then Empty.
        /// </summary>
        private void RestoreSectorStateAfterPersistentClear(SectorPrefab sectorPrefab)
        {
            var view = sectorPrefab?.View;
            if (view == null)
            {
                return;
            }

            if (view.IsSelected)
            {
                SetSectorState(sectorPrefab, SectorStateView.Selected);
                return;
            }

            if (TryApplyPersistentHighlight(sectorPrefab))
            {
                return;
            }

            SetSectorState(sectorPrefab, SectorStateView.Empty);
        }

        /// <summary>
        /// Empty means the sector belongs to none of the three overlays.
        /// </summary>
        private SectorStateView ResolvePersistentHighlightState(SectorPrefab sectorPrefab)
        {
            if (_aiHangingPieceSectors.Contains(sectorPrefab))
            {
                return SectorStateView.AiHangingPiece;
            }

            if (_aiCandidatePoolSectors.Contains(sectorPrefab))
            {
                return SectorStateView.AiCandidatePool;
            }

            if (_exposedToCounterattackSectors.Contains(sectorPrefab))
            {
                return SectorStateView.ExposedToCounterattack;
            }

            return SectorStateView.Empty;
        }

        private void TryApplyAiPoolVisual(
            SectorPrefab sector,
            SectorPrefab chosenShip,
            SectorStateView poolState)
        {
            // The chosen ship keeps its current look even though the caller records its
            // membership.
            if (ReferenceEquals(sector, chosenShip))
            {
                return;
            }

            var view = sector.View;
            // Hovered counts as transient here, so a hovered sector is skipped rather than parked.
            // Its membership still surfaces later, when ClearHighlight or
            // RestoreSectorStateAfterPersistentClear resolves it.
            if (view == null || IsTransientSelectionState(view.SectorState))
            {
                return;
            }

            SetSectorState(sector, poolState);
        }

        /// <summary>
        /// These states come from active interaction, and persistent overlays do not replace them
        /// when they are applied.
        /// </summary>
        private static bool IsTransientSelectionState(SectorStateView state)
        {
            return state == SectorStateView.Selected
                || state == SectorStateView.Hovered
                || state == SectorStateView.Reachable
                || state == SectorStateView.Attackable
                || state == SectorStateView.FormationMember;
        }

        #endregion Methods
    }
}
