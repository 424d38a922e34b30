/*
 * Mirrors a committed match result onto the scene by moving, clearing or destroying ship visuals
 * on sector views, applying promotion visuals and moving planet visuals, then resyncing every
 * sector and rebuilding highlights. Apply runs in a fixed order: it handles the direct combat
 * outcome first, then promotions. Next it takes snapshots of the cleared sectors and of the
 * pending formation moves while the source views still hold their visuals. After that it handles
 * collision and follower-melee transfers, clears the sectors emptied during resolution, lands the
 * formation moves, moves planets, and clears the end-of-turn sectors last. When movement animation
 * is enabled, destroy effects and the immediate collision and follower transfers are skipped, and
 * the views are only re-registered to the visuals found under each sector.
 */
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Planet;
using TelreVia.Ship;
using TelreVia.VFX;
using UnityEngine;

namespace TelreVia.Sector
{
    public static class BoardVisualSync
    {
        /// <summary>
        /// Does nothing unless the result is committed and the clicked sector is a SectorPrefab;
        /// otherwise it unpacks the context into the overload below.
        /// </summary>
        public static void Apply(MatchCommitContext context)
        {
            if (!context.Result.IsCommitted)
                return;

            if (context.ClickedSector is not SectorPrefab clickedSector)
                return;

            Apply(
                context.Result,
                context.MovingShipVisual,
                context.Source,
                context.TargetShipVisual,
                clickedSector,
                context.PresentationAnimations);
        }

        public static void Apply(MatchCommitResult commitResult, GameObject movingShipVisual, ILogicSector previousShip, 
            GameObject targetShipVisual, SectorPrefab clickedSector, Animations animations)
        {
            MatchManager match = clickedSector.Match;
            // A null Animations counts as not animated, so destruction effects and immediate
            // transfers run directly.
            bool animatedPresentation = animations != null && animations.IsMovementAnimationEnabled;

            ApplyDirectCombatOutcome(
                commitResult,
                movingShipVisual,
                previousShip,
                targetShipVisual,
                clickedSector,
                animations,
                animatedPresentation);

            // The primary promotion sector and every additional one receive the same
            // PromotedShipType; entries that are not SectorPrefab are skipped.
            if (commitResult.HasPromotion)
            {
                if (commitResult.PromotionSector is SectorPrefab promotionSector)
                    ShipVisualReconciler.ApplyPromotionVisual(promotionSector, commitResult.PromotedShipType);

                if (commitResult.AdditionalPromotionSectors != null)
                    foreach (var additional in commitResult.AdditionalPromotionSectors)
                        if (additional is SectorPrefab extraSector)
                            ShipVisualReconciler.ApplyPromotionVisual(extraSector, commitResult.PromotedShipType);
            }

            // Both snapshots are built before any view is emptied, so each pending formation move
            // captures its source visual before the clears below remove it.
            var clearedSectorSet = BuildClearedSectorSet(commitResult);
            IReadOnlyList<ILogicSector> clearedDuringResolutionSectors =
                ResolveClearedDuringResolution(commitResult);
            List<(SectorPrefab sourceSector, SectorPrefab destinationSector, GameObject visual)> pendingTransfers =
                BuildPendingShipTransfers(commitResult, clearedSectorSet);

            if (!animatedPresentation)
            {
                ApplyCollisionDestroyTransfers(commitResult, animations);
                ApplyFollowerMeleeTransfers(commitResult, animations);
            }
            else
            {
                RegisterFollowerMeleeViewsAfterAnimation(commitResult);
            }

            // Sectors cleared during resolution are emptied before formation moves land, and
            // end-of-turn clears run only after ships and planets have moved.
            ShipDestroyPresentation.ClearShipVisuals(clearedDuringResolutionSectors, animations);
            ApplyPendingShipTransfers(pendingTransfers);
            ApplyCelestialBodyTransfers(commitResult);
            ShipDestroyPresentation.ClearShipVisuals(commitResult.ClearedEndTurn, animations);

            // Highlights are rebuilt only when the clicked sector has a highlight manager and a
            // match; the full visual sync still runs either way.
            ShipVisualReconciler.SyncAllSectorVisuals(match);
            if (clickedSector.HighlightManager != null && match != null)
            {
                clickedSector.HighlightManager.ResetSectorGridMap(match.GridMap);
                RefreshImmediateCounterattackExposureHighlights(match, clickedSector.HighlightManager);
            }
        }

        /// <summary>
        /// Returns on a null match; with no manager passed, it borrows the first one found on the
        /// grid and does nothing if there is none.
        /// </summary>
        public static void RefreshImmediateCounterattackExposureHighlights(
            MatchManager match,
            SectorHighlightManager highlightManager = null)
        {
            if (match == null)
                return;

            highlightManager ??= ResolveHighlightManager(match);
            highlightManager?.RefreshImmediateCounterattackExposureHighlights(match);
        }

        public static void ShowAiCandidatePoolHighlights(
            MatchManager match,
            IEnumerable<SectorPrefab> poolSectors,
            IEnumerable<SectorPrefab> hangingSectors,
            SectorPrefab chosenShip)
        {
            ResolveHighlightManager(match)?.ShowAiCandidatePoolHighlights(poolSectors, hangingSectors, chosenShip);
        }

        /// <summary>
        /// Returns the highlight manager of the first SectorPrefab in the grid map's enumeration
        /// that has one, or null for a missing match or grid.
        /// </summary>
        private static SectorHighlightManager ResolveHighlightManager(MatchManager match)
        {
            if (match?.GridMap == null)
                return null;

            foreach (var sector in match.GridMap.Values)
            {
                if (sector is SectorPrefab sectorPrefab && sectorPrefab.HighlightManager != null)
                    return sectorPrefab.HighlightManager;
            }

            return null;
        }

        /// <summary>
        /// Unions the sectors cleared during resolution and at end of turn, keeping only
        /// SectorPrefab entries whose logical ShipInSector is None. A sector that was cleared and
        /// then reoccupied is therefore left out. Example: during-resolution [A empty], end-turn [B
        /// now holding a ship] gives {A}.
        /// </summary>
        public static HashSet<SectorPrefab> BuildClearedSectorSet(MatchCommitResult commitResult)
        {
            var clearedSet = new HashSet<SectorPrefab>();

            AddClearedSectors(clearedSet, commitResult.ClearedDuringResolution);
            AddClearedSectors(clearedSet, commitResult.ClearedEndTurn);

            // The ClearedShipSectors fallback also applies when both lists have entries but all of
            // those sectors are occupied again.
            if (clearedSet.Count == 0)
                AddClearedSectors(clearedSet, commitResult.ClearedShipSectors);

            return clearedSet;
        }

        /// <summary>
        /// Places the attacker's visual and shows the fate of the clicked sector's occupant. If no
        /// moving visual was passed, one is searched for on the source sector, but only for a
        /// movement or an attacker advance.
        /// </summary>
        private static void ApplyDirectCombatOutcome(MatchCommitResult commitResult, GameObject movingShipVisual,
            ILogicSector previousShip, GameObject targetShipVisual, SectorPrefab clickedSector, Animations animations,
            bool animatedPresentation)
        {
            GameObject resolvedMovingVisual = movingShipVisual;
            if (resolvedMovingVisual == null && (commitResult.IsMovement || commitResult.AttackerAdvanced))
            {
                if (previousShip is SectorPrefab sourceSector)
                    resolvedMovingVisual = FindShipVisualOnSector(sourceSector);
            }

            // Without a resolved visual, no advance is shown even when the result reports
            // movement.
            bool attackerAdvanced = resolvedMovingVisual != null &&
                                    (commitResult.IsMovement || commitResult.AttackerAdvanced);

            if (commitResult.ShowsTargetDestroyedOnClickedSector)
            {
                // In animated mode the destroyed target is not given effects here; its view
                // registration is still emptied.
                if (!animatedPresentation)
                    ShipDestroyPresentation.DestroyWithEffects(clickedSector, targetShipVisual, animations);
                clickedSector.View?.SetSpaceshipVisual(null);
            }
            else if (commitResult.ShowsShieldKnockbackTransfer &&
                     commitResult.SecondarySector is SectorPrefab knockbackDestination)
            {
                var displacedVisual = targetShipVisual ?? FindShipVisualOnSector(clickedSector);
                // This guard stops the attacker's own visual from being pushed when the lookup
                // above finds it on the clicked sector.
                if (displacedVisual != null && displacedVisual != resolvedMovingVisual)
                    knockbackDestination.View?.SetSpaceshipVisual(displacedVisual);
                clickedSector.View?.SetSpaceshipVisual(null);
            }

            if (!attackerAdvanced)
                return;

            clickedSector.View?.SetSpaceshipVisual(resolvedMovingVisual);
            if (previousShip is SectorPrefab source)
                source.View?.SetSpaceshipVisual(null);
        }

        /// <summary>
        /// Uses the same fallback rule as BuildClearedSectorSet, but applies it to the raw lists
        /// without an occupancy filter. ClearedShipSectors is returned only when both the
        /// during-resolution and end-of-turn lists are null or empty.
        /// </summary>
        private static IReadOnlyList<ILogicSector> ResolveClearedDuringResolution(MatchCommitResult commitResult)
        {
            IReadOnlyList<ILogicSector> clearedDuringResolution = commitResult.ClearedDuringResolution;
            bool emptyDuringResolution = clearedDuringResolution == null || clearedDuringResolution.Count == 0;
            bool hasEndTurnClears = commitResult.ClearedEndTurn != null && commitResult.ClearedEndTurn.Count > 0;
            if (emptyDuringResolution && !hasEndTurnClears)
                return commitResult.ClearedShipSectors;

            return clearedDuringResolution;
        }

        /// <summary>
        /// Non-animated path. For each CollisionDestroyOnArrival transfer, the source view is
        /// emptied even when it held no visual. A visual that is found is destroyed with effects at
        /// the destination, and the destination view is then emptied.
        /// </summary>
        private static void ApplyCollisionDestroyTransfers(MatchCommitResult commitResult, Animations animations)
        {
            if (commitResult.ShipTransfers == null)
                return;

            foreach (var transfer in commitResult.ShipTransfers)
            {
                if (transfer.Kind != ShipTransferKind.CollisionDestroyOnArrival)
                    continue;

                if (transfer.SourceSector is not SectorPrefab sourceSector)
                    continue;

                if (transfer.DestinationSector is not SectorPrefab destinationSector)
                    continue;

                var movingVisual = sourceSector.View?.GetSpaceshipVisual();
                sourceSector.View?.SetSpaceshipVisual(null);
                if (movingVisual == null)
                    continue;

                ShipDestroyPresentation.DestroyWithEffects(destinationSector, movingVisual, animations);
                destinationSector.View?.SetSpaceshipVisual(null);
            }
        }

        /// <summary>
        /// Animated path: nothing is destroyed here. Visuals already under the knockback or
        /// destination sector are registered with that sector's view, and the source view is
        /// emptied.
        /// </summary>
        private static void RegisterFollowerMeleeViewsAfterAnimation(MatchCommitResult commitResult)
        {
            if (commitResult.ShipTransfers == null)
                return;

            foreach (var transfer in commitResult.ShipTransfers)
            {
                if (transfer.Kind != ShipTransferKind.FollowerMeleeOnArrival)
                    continue;

                if (transfer.SourceSector is not SectorPrefab sourceSector)
                    continue;

                if (transfer.DestinationSector is not SectorPrefab destinationSector)
                    continue;

                sourceSector.View?.SetSpaceshipVisual(null);

                // A pushed target that survived is registered on its knockback sector, which
                // leaves the melee destination empty until an advance fills it.
                if (transfer.KnockbackDestination is SectorPrefab knockbackDestination && !transfer.TargetDestroyed)
                {
                    var pushedVisual = FindShipVisualOnSector(knockbackDestination);
                    if (pushedVisual != null)
                        knockbackDestination.View?.SetSpaceshipVisual(pushedVisual);
                    destinationSector.View?.SetSpaceshipVisual(null);
                }

                if (transfer.AttackerAdvancesIntoTarget && !transfer.AttackerDestroyed)
                {
                    var advanceVisual = FindShipVisualOnSector(destinationSector);
                    if (advanceVisual != null)
                        destinationSector.View?.SetSpaceshipVisual(advanceVisual);
                }
            }
        }

        /// <summary>
        /// Returns the first ShipUnitPrefab object found in the sector's hierarchy (the root and
        /// inactive children included), then falls back to the view's registered visual; the result
        /// may be null.
        /// </summary>
        private static GameObject FindShipVisualOnSector(SectorPrefab sector)
        {
            foreach (var prefab in sector.GetComponentsInChildren<ShipUnitPrefab>(true))
                if (prefab != null)
                    return prefab.gameObject;

            return sector.View?.GetSpaceshipVisual();
        }

        /// <summary>
        /// Non-animated path for FollowerMeleeOnArrival transfers. A destroyed attacker is
        /// destroyed with effects at the destination. An advancing attacker first destroys any
        /// different occupant there, then takes its place.
        /// </summary>
        private static void ApplyFollowerMeleeTransfers(MatchCommitResult commitResult, Animations animations)
        {
            if (commitResult.ShipTransfers == null)
                return;

            foreach (var transfer in commitResult.ShipTransfers)
            {
                if (transfer.Kind != ShipTransferKind.FollowerMeleeOnArrival)
                    continue;

                if (transfer.SourceSector is not SectorPrefab sourceSector)
                    continue;

                if (transfer.DestinationSector is not SectorPrefab destinationSector)
                    continue;

                var movingVisual = sourceSector.View?.GetSpaceshipVisual();
                sourceSector.View?.SetSpaceshipVisual(null);
                if (movingVisual == null)
                    continue;

                if (transfer.AttackerDestroyed)
                {
                    ShipDestroyPresentation.DestroyWithEffects(destinationSector, movingVisual, animations);
                    destinationSector.View?.SetSpaceshipVisual(null);
                    continue;
                }

                if (transfer.AttackerAdvancesIntoTarget)
                {
                    var occupantVisual = destinationSector.View?.GetSpaceshipVisual();
                    if (occupantVisual != null && occupantVisual != movingVisual)
                        ShipDestroyPresentation.DestroyWithEffects(destinationSector, occupantVisual, animations);

                    destinationSector.View?.SetSpaceshipVisual(movingVisual);
                }
            }
        }

        /// <summary>
        /// Queues only FormationMove transfers whose source still has a visual and whose sectors
        /// are not in the cleared set.
        /// </summary>
        private static List<(SectorPrefab sourceSector, SectorPrefab destinationSector, GameObject visual)>
            BuildPendingShipTransfers(MatchCommitResult commitResult, HashSet<SectorPrefab> finalClearedSectors)
        {
            var pending = new List<(SectorPrefab sourceSector, SectorPrefab destinationSector, GameObject visual)>();
            if (commitResult.ShipTransfers == null || commitResult.ShipTransfers.Count == 0)
                return pending;

            foreach (var transfer in commitResult.ShipTransfers)
            {
                if (transfer.Kind != ShipTransferKind.FormationMove)
                    continue;

                if (transfer.SourceSector is not SectorPrefab sourceSector)
                    continue;

                if (transfer.DestinationSector is not SectorPrefab destinationSector)
                    continue;

                if (finalClearedSectors.Contains(sourceSector) || finalClearedSectors.Contains(destinationSector))
                    continue;

                // The visual is read now, before ApplyCollisionDestroyTransfers or the clears in
                // Apply can empty this source view.
                var movingVisual = sourceSector.View?.GetSpaceshipVisual();
                if (movingVisual == null)
                    continue;

                pending.Add((sourceSector, destinationSector, movingVisual));
            }

            return pending;
        }

        /// <summary>
        /// Works in two passes so chained moves keep their visuals: for A→B and B→C, all sources
        /// are emptied first, then B receives A's ship and C receives B's, and B is not wiped
        /// afterwards.
        /// </summary>
        private static void ApplyPendingShipTransfers(
            List<(SectorPrefab sourceSector, SectorPrefab destinationSector, GameObject visual)> pendingTransfers)
        {
            if (pendingTransfers.Count == 0)
                return;

            foreach (var transfer in pendingTransfers)
                transfer.sourceSector.View?.SetSpaceshipVisual(null);

            foreach (var transfer in pendingTransfers)
            {
                var destinationSector = transfer.destinationSector;
                var movingVisual = transfer.visual;
                destinationSector.View?.SetSpaceshipVisual(movingVisual);
            }
        }

        /// <summary>
        /// Processes transfers one at a time in list order. Each reads the source's planet visual,
        /// clears the source to None, and attaches that visual to the destination with the
        /// transfer's CelestialBodyType.
        /// </summary>
        private static void ApplyCelestialBodyTransfers(MatchCommitResult commitResult)
        {
            if (commitResult.CelestialBodyTransfers == null || commitResult.CelestialBodyTransfers.Count == 0)
                return;

            foreach (var transfer in commitResult.CelestialBodyTransfers)
            {
                if (transfer.SourceSector is not SectorPrefab sourceSector)
                    continue;

                if (transfer.DestinationSector is not SectorPrefab destinationSector)
                    continue;

                var planetVisual = sourceSector.View?.GetPlanetVisual();
                sourceSector.SetPlanet(null, CelestialBodyType.None);
                destinationSector.SetPlanet(planetVisual, transfer.CelestialBodyType);
            }
        }

        /// <summary>
        /// Tolerates a null set or list and adds only SectorPrefab entries that hold no ship in the
        /// logical state.
        /// </summary>
        private static void AddClearedSectors(HashSet<SectorPrefab> targetSet, IReadOnlyList<ILogicSector> sectors)
        {
            if (targetSet == null || sectors == null)
                return;

            foreach (var clearedSector in sectors)
            {
                if (clearedSector is not SectorPrefab sectorPrefab)
                    continue;

                if (sectorPrefab.ShipInSector == ShipType.None)
                    targetSet.Add(sectorPrefab);
            }
        }
    }
}
