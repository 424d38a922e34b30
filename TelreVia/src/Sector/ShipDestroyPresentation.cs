/*
 * Removes ship visuals from sectors, either at once or through an animated destruction run by
 * Animations, and for real losses tells MatchManager after the animation ends. The shared static
 * set of instance IDs marks visuals whose animated destruction is still in progress.
 * PlayDestructionVisual adds to it and CompletePendingAnimatedDestruction takes entries out. While
 * a visual is marked, the destroy paths and the orphan sweep leave it alone so the animation keeps
 * its object. Before a sector is cleared, each visual that still belongs to a live ship is handed
 * to the one sector whose logic holds that ship, and the rest are destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using TelreVia.Ship;
using TelreVia.Logic;
using TelreVia.Planet;
using TelreVia.VFX;
using UnityEngine;

using Grid = TelreVia.Grid;

namespace TelreVia.Sector
{
    /// <summary>
    /// Owns ship destroy VFX and the delayed logic hand-off to <see cref="MatchManager"/>.
    /// Instance-driven — every call takes a specific <see cref="SectorPrefab"/> whose ship is being destroyed.
    /// </summary>
    internal static class ShipDestroyPresentation
    {
        /// <summary>
        /// Entries are keyed by GetInstanceID and stay in the set until
        /// CompletePendingAnimatedDestruction is called for that object.
        /// </summary>
        private static readonly HashSet<int> PendingAnimatedDestructionInstanceIds = new HashSet<int>();

        internal static void MarkPendingAnimatedDestruction(GameObject shipVisual)
        {
            if (shipVisual == null)
            {
                return;
            }

            // Marking the same visual twice leaves a single entry, because HashSet.Add ignores
            // duplicates.
            PendingAnimatedDestructionInstanceIds.Add(shipVisual.GetInstanceID());
        }

        internal static void CompletePendingAnimatedDestruction(GameObject shipVisual)
        {
            if (shipVisual == null)
            {
                return;
            }

            // The ID has to come out of the set first, because DestroyShipVisual refuses to
            // destroy a visual that is still marked pending.
            PendingAnimatedDestructionInstanceIds.Remove(shipVisual.GetInstanceID());
            DestroyShipVisual(shipVisual);
        }

        private static bool IsPendingAnimatedDestruction(GameObject shipVisual)
            => shipVisual != null
                && PendingAnimatedDestructionInstanceIds.Contains(shipVisual.GetInstanceID());

        /// <summary>
        /// Clears leftover spaceship visuals, with destruction effects, in every sector of
        /// <paramref name="sectors"/> whose logic holds no ship.
        /// </summary>
        public static void ClearShipVisuals(IReadOnlyList<ILogicSector> sectors, Animations animations)
        {
            if (sectors == null)
            {
                return;
            }

            foreach (ILogicSector logicalSector in sectors)
            {
                // Only SectorPrefab sectors whose logic holds no ship are swept. Occupied sectors
                // and other ILogicSector types are left as they are.
                if (logicalSector is not SectorPrefab sector || sector.ShipInSector != ShipType.None)
                {
                    continue;
                }

                ClearOrphanedSpaceshipVisuals(sector, animations, withDestructionEffects: true);
            }
        }

        /// <summary>
        /// Spaceship visuals can be children of the sector (ShipUnit_* prefabs) in addition to the
        /// reference stored on the sector view. Clears all of them, handing back visuals that still
        /// belong to a live ship elsewhere on the grid.
        /// </summary>
        public static void ClearOrphanedSpaceshipVisuals(SectorPrefab sector, Animations animations, bool withDestructionEffects)
        {
            if (sector == null)
            {
                return;
            }

            // This set remembers the tracked visual, so it is not handled a second time when it
            // also shows up among the sector's children.
            HashSet<GameObject> cleared = new HashSet<GameObject>();
            MatchManager match = sector.Match;

            GameObject tracked = sector.View?.GetSpaceshipVisual();
            if (tracked != null)
            {
                // The visual was handed over to the sector that owns its ship, so this sector's
                // view drops its reference and nothing is destroyed.
                if (TryRescueLiveShipVisual(tracked, match, sector))
                {
                    sector.View?.SetSpaceshipVisual(null);
                    cleared.Add(tracked);
                }
                else if (withDestructionEffects)
                {
                    DestroyWithEffects(sector, tracked, animations);
                    cleared.Add(tracked);
                }
                else
                {
                    DestroyShipVisual(tracked);
                    cleared.Add(tracked);
                }
            }

            // Passing true includes inactive children, so hidden ship visuals are swept as well.
            ShipUnitPrefab[] nested = sector.GetComponentsInChildren<ShipUnitPrefab>(true);
            foreach (ShipUnitPrefab prefab in nested)
            {
                if (prefab == null)
                {
                    continue;
                }

                GameObject visual = prefab.gameObject;
                // Visuals that are mid-animation are skipped, so the animation keeps its
                // GameObject.
                if (cleared.Contains(visual) || IsPendingAnimatedDestruction(visual))
                {
                    continue;
                }

                if (TryRescueLiveShipVisual(visual, match, sector))
                {
                    cleared.Add(visual);
                    continue;
                }

                if (withDestructionEffects)
                {
                    DestroyWithEffects(sector, visual, animations);
                }
                else
                {
                    DestroyShipVisual(visual);
                }

                cleared.Add(visual);
            }

            // The view reference is always cleared at the end, whether its visual was rescued,
            // destroyed or already null.
            sector.View?.SetSpaceshipVisual(null);
        }

        /// <summary>
        /// Returns true when the visual belongs to a live ship elsewhere. That is the case when
        /// another sector's view already references it, or when exactly one other sector holds a
        /// ship of the same type and faction and has no different visual, in which case that sector
        /// adopts it. For example, two same-faction sectors both logically holding that type with
        /// no visual give candidateCount 2, so it returns false and the caller destroys the visual.
        /// Only the view reference moves; the GameObject's transform parent is not changed here.
        /// </summary>
        private static bool TryRescueLiveShipVisual(GameObject shipVisual, MatchManager match, SectorPrefab preferredEmptySector)
        {
            if (shipVisual == null || match?.GridMap == null)
            {
                return false;
            }

            ShipUnitPrefab prefab = shipVisual.GetComponent<ShipUnitPrefab>();
            // A visual without a ShipUnitPrefab, or with a None type or faction, is never rescued.
            if (prefab == null || prefab.ShipType == ShipType.None || prefab.PlayerFaction == Faction.None)
            {
                return false;
            }

            if (IsReferencedByAnotherSectorView(shipVisual, match, preferredEmptySector))
            {
                return true;
            }

            SectorPrefab rescueTarget = null;
            int candidateCount = 0;
            foreach (ILogicSector logicalSector in match.GridMap.Values)
            {
                if (logicalSector is not SectorPrefab candidate)
                {
                    continue;
                }

                if (candidate.ShipInSector != prefab.ShipType || candidate.ShipFaction != prefab.PlayerFaction)
                {
                    continue;
                }

                if (candidate == preferredEmptySector)
                {
                    continue;
                }

                GameObject existing = candidate.View?.GetSpaceshipVisual();
                if (existing != null && existing != shipVisual)
                {
                    continue;
                }

                candidateCount++;
                rescueTarget = candidate;

                // For a Mother ship, the first matching sector is taken without counting any
                // others.
                if (prefab.ShipType == ShipType.Mother)
                {
                    candidateCount = 1;
                    break;
                }
            }

            if (candidateCount != 1 || rescueTarget == null)
            {
                return false;
            }

            rescueTarget.View?.SetSpaceshipVisual(shipVisual);
            return true;
        }

        /// <summary>
        /// Reports whether any sector other than excludedSector points its view at this exact
        /// GameObject.
        /// </summary>
        private static bool IsReferencedByAnotherSectorView(GameObject shipVisual, MatchManager match, SectorPrefab excludedSector)
        {
            foreach (ILogicSector logicalSector in match.GridMap.Values)
            {
                if (logicalSector is not SectorPrefab candidate || candidate == excludedSector)
                {
                    continue;
                }

                GameObject existing = candidate.View?.GetSpaceshipVisual();
                if (existing == shipVisual)
                {
                    return true;
                }
            }

            return false;
        }

        public static void DestroyWithEffects(SectorPrefab sector, GameObject shipVisual, Animations animations)
        {
            // A null visual or one already mid-animation is a no-op, so the same visual is not
            // destroyed or reported to the match twice.
            if (shipVisual == null || IsPendingAnimatedDestruction(shipVisual))
            {
                return;
            }

            ShipUnitPrefab shipUnit = shipVisual.GetComponent<ShipUnitPrefab>();
            // The sector's logic gives the default identity, and the visual's own ShipUnitPrefab
            // overrides it when present. The logic may already be cleared by the time this runs.
            ResolveDestroyedShipIdentity(sector, shipUnit, out ShipType destroyedShipType, out Faction destroyedShipFaction);

            // The nearest black hole, or null when there is none, is passed to Animations as the
            // destruction target.
            SectorPrefab blackHoleTarget = FindClosestBlackHole(sector, sector.Match);
            float completionDelay = PlayDestructionVisual(
                sector,
                shipVisual,
                animations,
                shipUnit,
                destroyedShipType,
                destroyedShipFaction,
                blackHoleTarget
            );

            // The notification is scheduled even when no animation ran, and in that case the delay
            // is 0 when there is no Animations.
            NotifyShipDestroyed(sector, destroyedShipFaction, destroyedShipType, completionDelay);
        }

        /// <summary>
        /// Match victory/defeat cinematic entry: destroys the ship visual, plays its destruction
        /// VFX and returns how long to wait before the winner ship is revealed. The gameplay logic has
        /// already decided the winner, so <see cref="MatchManager"/> is not notified here.
        /// </summary>
        public static float DestroyForMatchEndCinematic(SectorPrefab sector, GameObject shipVisual, Animations animations)
        {
            if (shipVisual == null || IsPendingAnimatedDestruction(shipVisual))
            {
                return 0f;
            }

            ShipUnitPrefab shipUnit = shipVisual.GetComponent<ShipUnitPrefab>();
            ResolveDestroyedShipIdentity(sector, shipUnit, out ShipType destroyedShipType, out Faction destroyedShipFaction);

            float completionDelay = PlayDestructionVisual(
                sector,
                shipVisual,
                animations,
                shipUnit,
                destroyedShipType,
                destroyedShipFaction,
                blackHoleTarget: null
            );

            // The returned wait is never shorter than 0.45 seconds; with no Animations the delay
            // is 0, so 0.45 is returned.
            return Mathf.Max(completionDelay, 0.45f);
        }

        /// <summary>
        /// Example: a sector whose logic says Fighter/None but whose visual carries Bomber/Blue
        /// resolves to Bomber/Blue. With no ShipUnitPrefab, the sector's values are kept.
        /// </summary>
        private static void ResolveDestroyedShipIdentity(
            SectorPrefab sector,
            ShipUnitPrefab shipUnit,
            out ShipType destroyedShipType,
            out Faction destroyedShipFaction)
        {
            destroyedShipType = sector != null ? sector.ShipInSector : ShipType.None;
            destroyedShipFaction = sector != null ? sector.ShipFaction : Faction.None;

            if (shipUnit != null)
            {
                destroyedShipType = shipUnit.ShipType;
                destroyedShipFaction = shipUnit.PlayerFaction;
            }
        }

        private static float PlayDestructionVisual(
            SectorPrefab sector,
            GameObject shipVisual,
            Animations animations,
            ShipUnitPrefab shipUnit,
            ShipType destroyedShipType,
            Faction destroyedShipFaction,
            SectorPrefab blackHoleTarget)
        {
            // Without a ShipUnitPrefab, the default ShipData is passed to Animations.
            ShipData shipData = shipUnit != null ? shipUnit.BaseData : default;
            // HandleShipDestroyedVisual returning true means Animations took over the visual. When
            // it returns false, or when animations is null, the visual is destroyed below right
            // away.
            bool animatedDestruction = animations != null
                && animations.HandleShipDestroyedVisual(
                    sector,
                    shipVisual,
                    shipData,
                    destroyedShipType,
                    destroyedShipFaction,
                    blackHoleTarget
                );

            // The delay is asked for whether or not the animation started.
            float completionDelay = animations != null
                ? animations.GetShipDestroyedVisualCompletionDelaySeconds(
                    sector,
                    destroyedShipType,
                    blackHoleTarget,
                    shipData)
                : 0f;

            if (!animatedDestruction)
            {
                DestroyShipVisual(shipVisual);
            }
            else
            {
                // From here on, the visual is left alone by every destroy path in this class until
                // CompletePendingAnimatedDestruction is called for it.
                MarkPendingAnimatedDestruction(shipVisual);
            }

            return completionDelay;
        }

        public static void DestroyShipVisual(GameObject shipVisual)
        {
            if (shipVisual == null || IsPendingAnimatedDestruction(shipVisual))
            {
                return;
            }

            // In play mode, Destroy takes effect at the end of the frame. In edit mode Unity
            // requires DestroyImmediate, since Destroy is not allowed there.
            if (Application.isPlaying)
            {
                Object.Destroy(shipVisual);
            }
            else
            {
                Object.DestroyImmediate(shipVisual);
            }
        }

        /// <summary>
        /// Because the coroutine runs on the sector, destroying or deactivating that sector stops
        /// it, and the match is then not notified. With no MatchManager, nothing is scheduled.
        /// </summary>
        private static void NotifyShipDestroyed(SectorPrefab runner, Faction destroyedFaction, ShipType destroyedType, float delaySeconds)
        {
            MatchManager match = runner.Match;
            if (match == null)
            {
                return;
            }

            // Run the delayed hand-off on the sector (a MonoBehaviour) because C# static
            // classes cannot start coroutines themselves.
            runner.StartCoroutine(NotifyShipDestroyedAfterDelayRoutine(runner, match, destroyedFaction, destroyedType, delaySeconds));
        }

        /// <summary>
        /// After the (real-time) destruction animation and any explosion still playing,
        /// hands the ship-destroyed consequences to the match.
        /// </summary>
        private static IEnumerator NotifyShipDestroyedAfterDelayRoutine(
            SectorPrefab runner,
            MatchManager match,
            Faction destroyedFaction,
            ShipType destroyedType,
            float delaySeconds)
        {
            if (delaySeconds > 0f)
            {
                // WaitForSecondsRealtime ignores Time.timeScale, so a paused or slowed game does
                // not stretch this wait.
                yield return new WaitForSecondsRealtime(delaySeconds);
            }

            // Any explosion still playing after the delay is also waited out before the match is
            // told.
            if (ExplosionController.IsAnyPlaying)
            {
                yield return ExplosionController.WaitUntilIdle();
            }

            // Unity's overloaded null check is false for a destroyed sector, so the match is not
            // told after its runner is gone.
            if (runner != null && match != null)
            {
                match.OnShipDestroyedVisualCompleted(destroyedFaction, destroyedType);
            }
        }

        /// <summary>
        /// Among celestial bodies that are black holes, picks the one with the smallest hex
        /// distance from the sector. Because of the &gt;= test, a tie keeps the first one met, so
        /// two holes at distance 3 resolve to whichever is iterated first. Returns null when there
        /// are none.
        /// </summary>
        private static SectorPrefab FindClosestBlackHole(SectorPrefab from, MatchManager match)
        {
            if (match?.CelestialBodyPositions == null)
            {
                return null;
            }

            SectorPrefab best = null;
            int bestDistance = int.MaxValue;
            foreach (KeyValuePair<Vector2Int, ILogicSector> kvp in match.CelestialBodyPositions)
            {
                if (kvp.Value is not SectorPrefab body || body.CelestialBodyInSector != CelestialBodyType.BlackHole)
                {
                    continue;
                }

                int distance = Grid.GridCoordinates.HexDistance(from.AxialCoords, body.AxialCoords);
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = body;
            }

            return best;
        }
    }
}
