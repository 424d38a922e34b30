/*
 * Manages the flag that marks a ship as exposed to an immediate counterattack, kept in the ship's
 * ShipData. Each write reads the data from the sector, changes the flag and stores it back with
 * SetShipData. After an attack, the owner's non-mother ship is marked. After a defended attack,
 * the survivor is found from the AttackResolution outcome and marked with one clear skip.
 * ClearForFaction later ages or clears the marks for a side.
 */
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Single authority for survivor counterattack exposure.
    /// </summary>
    public static class LogicSectorExposure
    {
        /// <summary>
        /// Clear skips applied to a ship that survived a defense.
        /// </summary>
        public const int SurvivorClearSkips = 1;

        /// <summary>
        /// False for a null sector or one with no ship data.
        /// </summary>
        public static bool IsExposed(ILogicSector sector)
        {
            return sector != null
                   && sector.GetShipData(out ShipData data)
                   && data.IsExposedToImmediateCounterattack;
        }

        /// <summary>
        /// Does nothing when the sector is null or holds no ship; clearSkips is handed to ShipData
        /// unchanged.
        /// </summary>
        public static void SetExposed(ILogicSector sector, bool exposed, int clearSkips = 0)
        {
            if (sector == null || !sector.GetShipData(out ShipData data))
                return;

            data.SetExposedToImmediateCounterattack(exposed, clearSkips);
            sector.SetShipData(data);
        }

        /// <summary>
        /// Marks the owner's ship in <paramref name="sector"/> as exposed. Empty sectors,
        /// motherships and ships of another faction are left unchanged.
        /// </summary>
        public static void MarkAfterAttack(ILogicSector sector, Faction ownerFaction, int clearSkips = 0)
        {
            if (sector == null || ownerFaction == Faction.None)
                return;

            if (sector.ShipInSector == ShipType.None
                || sector.ShipInSector == ShipType.Mother
                || sector.ShipFaction != ownerFaction)
                return;

            SetExposed(sector, true, clearSkips);
        }

        public static void TryMarkAfterSurvivingDefense(AttackResolution resolution)
        {
            // The survivor's own faction is passed as owner, so MarkAfterAttack's faction check
            // passes and only empty sectors and motherships are skipped.
            ILogicSector survivor = ResolveSurvivorSector(resolution);
            if (survivor == null)
                return;

            MarkAfterAttack(survivor, survivor.ShipFaction, SurvivorClearSkips);
        }

        /// <summary>
        /// Marks the survivor on the matching sector of <paramref name="simulationGrid"/> when present.
        /// </summary>
        public static void TryMarkAfterSurvivingDefense(
            AttackResolution resolution,
            System.Collections.Generic.IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> simulationGrid)
        {
            ILogicSector survivor = ResolveSurvivorSector(resolution);
            if (survivor == null)
                return;

            // Falls back to the sector from the resolution when the grid is null, lacks the
            // survivor's coordinates or holds null there. This way a simulation marks its own
            // sector object when it has one.
            ILogicSector survivorOnGrid = survivor;
            if (simulationGrid != null
                && simulationGrid.TryGetValue(survivor.AxialCoords, out ILogicSector gridSector)
                && gridSector != null)
                survivorOnGrid = gridSector;

            MarkAfterAttack(survivorOnGrid, survivorOnGrid.ShipFaction, SurvivorClearSkips);
        }

        public static ILogicSector ResolveSurvivorSector(AttackResolution resolution)
        {
            if (!resolution.IsValid)
                return null;

            // Only two outcomes leave a survivor: ShieldKnockback reads it from SecondarySector
            // and SurvivedNoKnockback from TargetSector. An invalid resolution or any other
            // outcome gives null, so the callers mark nothing.
            switch (resolution.Outcome)
            {
                case AttackOutcomeKind.ShieldKnockback:
                    return resolution.SecondarySector;
                case AttackOutcomeKind.SurvivedNoKnockback:
                    return resolution.TargetSector;
                default:
                    return null;
            }
        }

        public static void ClearOrAgeExposure(ILogicSector sector)
        {
            if (sector == null || !sector.GetShipData(out ShipData data))
                return;
            // Unexposed ships are left alone and nothing is written back; how a mark ages or
            // clears is decided inside ShipData.
            if (!data.IsExposedToImmediateCounterattack)
                return;

            data.AgeOrClearImmediateCounterattackExposure();
            sector.SetShipData(data);
        }

        /// <summary>
        /// Ages or clears the exposure of every ship of <paramref name="faction"/>.
        /// </summary>
        public static void ClearForFaction(System.Collections.Generic.IEnumerable<ILogicSector> sectors, Faction faction)
        {
            if (faction == Faction.None || sectors == null)
                return;

            foreach (ILogicSector sector in sectors)
            {
                // Null sectors and other factions' sectors are skipped; sectors without ship data
                // return early inside ClearOrAgeExposure.
                if (sector != null && sector.ShipFaction == faction)
                    ClearOrAgeExposure(sector);
            }
        }
    }
}
