/*
 * Plays the end-of-match presentation on real time, outside the turn flow. A victory explodes the
 * loser's non-mother ships one at a time in random order. A draw shrinks every ship of both
 * factions out of view one after another. Both coroutines build their target lists from the
 * match's per-faction ship position maps through CollectShipVisuals and shuffle them with Shuffle.
 * ClearGameplayHighlights is a separate helper that wipes the grid's highlight overlays.
 */
using System.Collections;
using System.Collections.Generic;
using TelreVia.Audio;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Sector;
using TelreVia.Ship;
using TelreVia.VFX;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Cinematica fine partita (fuori turno): vittoria a esplosioni della nave avversaria,
    /// parità con hyperspace out simultaneo.
    /// </summary>
    public static class MatchEndCinematic
    {
        /// <summary>
        /// The waits below use WaitForSecondsRealtime and Time.unscaledDeltaTime, so these timings
        /// are unaffected by Time.timeScale, including a timeScale of 0.
        /// </summary>
        private const float VictoryStaggerSeconds = 0.2f;
        private const float VictoryTailSeconds = 0.35f;
        private const float DrawWarpDurationSeconds = 0.45f;
        private const float DrawStaggerSeconds = 0.12f;

        /// <summary>
        /// Does nothing when the match or its grid map is null, or when no sector on the grid
        /// carries a highlight manager.
        /// </summary>
        public static void ClearGameplayHighlights(MatchManager match)
        {
            if (match?.GridMap == null)
            {
                return;
            }

            // Uses the first SectorPrefab that has a HighlightManager and treats it as the manager
            // for the whole grid, so the clear runs once rather than once per cell.
            SectorHighlightManager highlightManager = null;
            foreach (ILogicSector cell in match.GridMap.Values)
            {
                if (cell is SectorPrefab prefab && prefab.HighlightManager != null)
                {
                    highlightManager = prefab.HighlightManager;
                    break;
                }
            }

            if (highlightManager == null)
            {
                return;
            }

            // Clears the normal, exposure and AI candidate-pool highlights, then resets the
            // manager's view of the grid from match.GridMap.
            highlightManager.ClearHighlights();
            highlightManager.ClearExposureHighlights();
            highlightManager.ClearAiCandidatePoolHighlights();
            highlightManager.ResetSectorGridMap(match.GridMap);
        }

        /// <summary>
        /// The shuffled order means repeated victories do not always explode ships in the same
        /// sequence.
        /// </summary>
        public static IEnumerator PlayVictoryExplosions(MatchManager match, Faction loser)
        {
            // The loser's mother ship is left out of the explosions.
            var targets = CollectShipVisuals(match, loser, excludeMother: true);
            Shuffle(targets);

            Animations animations = Animations.ActiveInstance;
            foreach ((SectorPrefab sector, GameObject visual) in targets)
            {
                if (sector == null || visual == null)
                {
                    continue;
                }

                // Clearing the view's spaceship reference after the destroy call keeps the sector
                // from pointing at a visual that is being torn down.
                ShipDestroyPresentation.DestroyForMatchEndCinematic(sector, visual, animations);
                sector.View?.SetSpaceshipVisual(null);
                // With 0.2 s between ships, five ships start exploding across about 0.8 s, before
                // the idle wait and the tail.
                yield return new WaitForSecondsRealtime(VictoryStaggerSeconds);
            }

            // Waits for every running explosion to finish, then holds for the 0.35 s tail before
            // the coroutine ends.
            yield return ExplosionController.WaitUntilIdle();
            yield return new WaitForSecondsRealtime(VictoryTailSeconds);
        }

        /// <summary>
        /// Mother ships are included here, and both factions' ships are mixed into one shuffled
        /// list.
        /// </summary>
        public static IEnumerator PlayDrawHyperspace(MatchManager match)
        {
            var targets = CollectShipVisuals(match, Faction.Red, excludeMother: false);
            targets.AddRange(CollectShipVisuals(match, Faction.Blue, excludeMother: false));
            Shuffle(targets);

            foreach ((SectorPrefab sector, GameObject visual) in targets)
            {
                if (visual == null)
                {
                    continue;
                }

                // Yielding the nested coroutine runs the warps one at a time, so each ship takes
                // about 0.45 s plus a 0.12 s gap. Ten ships therefore take roughly 5.7 s.
                yield return WarpOutVisual(sector, visual);
                yield return new WaitForSecondsRealtime(DrawStaggerSeconds);
            }
        }

        /// <summary>
        /// Plays the hyperspace sound, shrinks the visual to zero scale, then clears the sector's
        /// reference and destroys the visual.
        /// </summary>
        private static IEnumerator WarpOutVisual(SectorPrefab sector, GameObject visual)
        {
            AudioManager.Instance?.PlayHyperSpaceOut();

            Vector3 startScale = visual.transform.localScale;
            float elapsed = 0f;
            // The loop also stops early if the visual is destroyed during the animation.
            while (elapsed < DrawWarpDurationSeconds && visual != null)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / DrawWarpDurationSeconds);
                // This is a quadratic ease-out. At t = 0.5, eased = 1 − 0.25 = 0.75, so most of
                // the shrink happens early.
                float eased = 1f - (1f - t) * (1f - t);
                visual.transform.localScale = Vector3.LerpUnclamped(startScale, Vector3.zero, eased);
                yield return null;
            }

            if (sector != null)
            {
                sector.View?.SetSpaceshipVisual(null);
            }

            ShipDestroyPresentation.DestroyShipVisual(visual);
        }

        /// <summary>
        /// Returns an empty list for a null match or a faction other than Blue or Red. It skips
        /// cells that are not SectorPrefab, mother ships when excludeMother is set, and sectors
        /// with no ship visual.
        /// </summary>
        private static List<(SectorPrefab sector, GameObject visual)> CollectShipVisuals(
            MatchManager match,
            Faction faction,
            bool excludeMother)
        {
            var list = new List<(SectorPrefab, GameObject)>();
            if (match == null)
            {
                return list;
            }

            IReadOnlyDictionary<Vector2Int, ILogicSector> positions = faction switch
            {
                Faction.Blue => match.ShipPositionsBlue,
                Faction.Red => match.ShipPositionsRed,
                _ => null
            };

            if (positions == null)
            {
                return list;
            }

            foreach (ILogicSector cell in positions.Values)
            {
                if (cell is not SectorPrefab sector)
                {
                    continue;
                }

                if (excludeMother && sector.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                GameObject visual = sector.View?.GetSpaceshipVisual();
                if (visual == null)
                {
                    continue;
                }

                list.Add((sector, visual));
            }

            return list;
        }

        /// <summary>
        /// Fisher–Yates shuffle in place. Lists with 0 or 1 items are left unchanged.
        /// </summary>
        private static void Shuffle<T>(IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // Random.Range with ints excludes the upper bound, so i + 1 lets j equal i and an
                // element can stay in place.
                int j = Random.Range(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }
}
