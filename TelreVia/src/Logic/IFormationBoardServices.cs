/*
 * Board operations that formation movement and attack resolution call into, covering relocation,
 * removal, hazard bookkeeping and attack effects. Sectors are reached as Vector2Int keys in
 * GridMap, which is exposed read-only, and ship changes carry the Faction involved.
 */
using System.Collections.Generic;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    public interface IFormationBoardServices
    {
        IReadOnlyDictionary<Vector2Int, ILogicSector> GridMap { get; }

        void RemoveShip(Vector2Int coords, Faction faction);

        void MoveShip(Vector2Int from, Vector2Int to, Faction faction, ILogicSector sector);

        void MoveCelestial(Vector2Int from, Vector2Int to, ILogicSector destinationSector);

        void UpdateHazardAfterMove(
            ILogicSector source,
            ILogicSector destination,
            Faction faction);

        void UpdateHazardAfterAttack(AttackResolution resolution, Faction defendingFaction);

        /// <summary>
        /// Receives the caller's cleared-sector and ship-transfer lists, together with the sector
        /// that acts as the knockback transfer source.
        /// </summary>
        void ApplyAttackDictionaryEffects(
            AttackResolution attackResolution,
            Vector2Int defendingCoords,
            Faction defendingFaction,
            List<ILogicSector> clearedSectors,
            List<ShipSectorTransfer> shipTransfers,
            ILogicSector knockbackTransferSource);

        void OnShipDestroyed(Faction faction, ShipType shipType);

        void MarkCounterattackExposureAfterAttack(
            AttackResolution resolution,
            ILogicSector sector,
            Faction ownerFaction);

        void DebugLog(string message);
    }
}
