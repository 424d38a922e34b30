/*
 * Makes each sector's ship visual match the ship its logic holds. An empty sector has its visuals
 * swept by ShipDestroyPresentation with no effects, unless the active Animations asks to keep
 * them. An occupied sector keeps a visual whose type and faction match and removes sibling ship
 * visuals; otherwise the old visual is removed and the prefab for that type and faction is spawned
 * from the sector's ShipUnitDatabase. ApplyPromotionVisual swaps the current visual for the
 * promoted type's prefab. All removals go through DestroyShipVisual, which leaves alone visuals
 * that are mid-animation.
 */
using System.Linq;
using TelreVia.Ship;
using TelreVia.Logic;
using TelreVia.VFX;
using UnityEngine;

namespace TelreVia.Sector
{
    /// <summary>
    /// Brings the spaceship visuals of sectors in line with the ship logic.
    /// </summary>
    internal static class ShipVisualReconciler
    {
        private const string LogTag = "ShipVisualReconciler";

        public static void SyncAllSectorVisuals(MatchManager match)
        {
            if (match?.GridMap == null)
            {
                return;
            }

            // OfType skips grid entries that are not SectorPrefab.
            foreach (SectorPrefab sector in match.GridMap.Values.OfType<SectorPrefab>())
            {
                SyncSectorVisualWithLogic(sector);
            }
        }

        public static void SyncSectorVisualWithLogic(SectorPrefab sector)
        {
            // A None type or a None faction on its own is enough to treat the sector as empty.
            if (sector.ShipInSector == ShipType.None || sector.ShipFaction == Faction.None)
            {
                // An ongoing animation can keep its visual on a sector that has already been
                // emptied in logic.
                if (Animations.ActiveInstance != null && Animations.ActiveInstance.ShouldRetainEmptySectorVisual(sector))
                {
                    return;
                }

                // Passing null Animations and false destroys orphans with no effects and no match
                // notification, while live visuals are still handed back to their own sectors.
                ShipDestroyPresentation.ClearOrphanedSpaceshipVisuals(sector, null, false);
                return;
            }

            GameObject current = sector.View?.GetSpaceshipVisual();
            if (current != null)
            {
                ShipUnitPrefab currentUnit = current.GetComponent<ShipUnitPrefab>();
                bool typeMatches = currentUnit != null && currentUnit.ShipType == sector.ShipInSector;
                bool factionMatches = currentUnit != null && currentUnit.PlayerFaction == sector.ShipFaction;
                // Either check fails when the visual has no ShipUnitPrefab, which forces a
                // respawn.
                if (typeMatches && factionMatches)
                {
                    sector.View?.SetSpaceshipVisual(current);
                    DestroyOrphanSiblingShipVisuals(sector, current);
                    return;
                }

                // Deactivating hides the visual in this same frame, since Destroy only takes
                // effect at frame end. It also stays hidden if DestroyShipVisual skips it because
                // it is mid-animation.
                current.SetActive(false);
                ShipDestroyPresentation.DestroyShipVisual(current);
                sector.View?.SetSpaceshipVisual(null);
            }

            ShipUnitDatabase database = sector.ShipDatabase;
            if (database == null)
            {
                LogicLogger.Warning(LogTag, $"Reconcile impossibile in {sector.CoordinateScacchistica}: ShipUnitDatabase non assegnato.");
                return;
            }

            ShipUnitSettings settings = database.GetSettings(sector.ShipInSector);
            if (settings == null)
            {
                LogicLogger.Warning(LogTag, $"Reconcile impossibile in {sector.CoordinateScacchistica}: settings mancanti per {sector.ShipInSector}.");
                return;
            }

            GameObject prefab = settings.GetPrefab(sector.ShipFaction);
            if (prefab == null)
            {
                LogicLogger.Warning(LogTag, $"Reconcile impossibile in {sector.CoordinateScacchistica}: prefab mancante per {sector.ShipInSector} ({sector.ShipFaction}).");
                return;
            }

            // Blue ships are spawned turned 180° about Z, and every other faction spawns with no
            // rotation.
            Quaternion rotation = sector.ShipFaction == Faction.Blue
                ? Quaternion.Euler(0f, 0f, 180f)
                : Quaternion.identity;
            // The new visual is parented to the sector at its position, so the later child sweeps
            // can find it.
            GameObject spawned = Object.Instantiate(prefab, sector.transform.position, rotation, sector.transform);
            ShipUnitPrefab spawnedUnit = spawned.GetComponent<ShipUnitPrefab>();
            if (spawnedUnit != null)
            {
                spawnedUnit.Initialize(sector.ShipFaction);
            }

            sector.View?.SetSpaceshipVisual(spawned);
        }

        private static void DestroyOrphanSiblingShipVisuals(SectorPrefab sector, GameObject keepVisual)
        {
            if (sector == null)
            {
                return;
            }

            // Every ShipUnitPrefab child, including inactive ones, is removed except keepVisual;
            // visuals that are mid-animation survive because DestroyShipVisual skips them.
            foreach (ShipUnitPrefab unit in sector.GetComponentsInChildren<ShipUnitPrefab>(true))
            {
                if (unit == null)
                {
                    continue;
                }

                GameObject visual = unit.gameObject;
                if (visual == keepVisual)
                {
                    continue;
                }

                ShipDestroyPresentation.DestroyShipVisual(visual);
            }
        }

        /// <summary>
        /// A None promotion does nothing. A missing database only logs a warning when there is a
        /// visual to replace, and the current visual is kept whenever the database, settings or
        /// prefab is missing.
        /// </summary>
        public static void ApplyPromotionVisual(SectorPrefab sector, ShipType promotedShipType)
        {
            if (promotedShipType == ShipType.None)
            {
                return;
            }

            ShipUnitDatabase database = sector.ShipDatabase;
            if (database == null)
            {
                if (sector.View?.GetSpaceshipVisual() != null)
                {
                    LogicLogger.Warning(LogTag, $"ShipUnitDatabase assente: impossibile sostituire la prefab promossa in {sector.CoordinateScacchistica}.");
                }

                return;
            }

            ShipUnitSettings settings = database.GetSettings(promotedShipType);
            if (settings == null)
            {
                LogicLogger.Warning(LogTag, $"Nessun ShipUnitSettings trovato per la promozione a {promotedShipType}.");
                return;
            }

            GameObject prefab = settings.GetPrefab(sector.ShipFaction);
            if (prefab == null)
            {
                LogicLogger.Warning(LogTag, $"Prefab mancante per {promotedShipType} ({sector.ShipFaction}) in {sector.CoordinateScacchistica}.");
                return;
            }

            GameObject current = sector.View?.GetSpaceshipVisual();
            // The rotation is read before the current visual is destroyed, because it may copy
            // that visual's rotation, and in edit mode the destroy is immediate.
            Quaternion rotation = GetPromotionRotation(promotedShipType, current, sector.ShipFaction);
            ShipDestroyPresentation.DestroyShipVisual(current);
            sector.View?.SetSpaceshipVisual(null);

            GameObject spawned = Object.Instantiate(prefab, sector.transform.position, rotation, sector.transform);
            ShipUnitPrefab spawnedUnit = spawned.GetComponent<ShipUnitPrefab>();
            if (spawnedUnit != null)
            {
                spawnedUnit.Initialize(sector.ShipFaction);
            }

            sector.View?.SetSpaceshipVisual(spawned);
        }

        /// <summary>
        /// A promotion to Bomber gets a fixed rotation: 180° for any non-Blue faction and identity
        /// for Blue. Any other promoted type keeps the current visual's rotation. With no current
        /// visual, it falls back to the spawn rule used in SyncSectorVisualWithLogic, where Blue is
        /// turned 180° and the other factions are not rotated.
        /// </summary>
        private static Quaternion GetPromotionRotation(ShipType promotedShipType, GameObject currentShipVisual, Faction shipFaction)
        {
            if (promotedShipType == ShipType.Bomber)
            {
                return shipFaction != Faction.Blue
                    ? Quaternion.Euler(0f, 0f, 180f)
                    : Quaternion.identity;
            }

            if (currentShipVisual != null)
            {
                return currentShipVisual.transform.rotation;
            }

            return shipFaction != Faction.Blue
                ? Quaternion.identity
                : Quaternion.Euler(0f, 0f, 180f);
        }
    }
}
