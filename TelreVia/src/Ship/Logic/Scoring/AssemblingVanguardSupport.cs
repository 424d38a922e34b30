/*
 * Computes a move bonus that pulls a faction's combat ships toward its most advanced lone hunter
 * while mother conversion is being assembled. Prepare scans the grid once, picks that hunter's hex
 * and keeps it in thread-static fields. EvaluateMoveBonus then reads that state for each candidate
 * move, and Clear turns it off. Prepare must run on the same thread before evaluation, or the
 * bonus stays zero. The bonus is the drop in hex distance to the stored hex times the configured
 * weight.
 */
using System;
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic;
using TelreVia.Ship.Logic.Policy;
using UnityEngine;

namespace TelreVia.Ship.Logic.Scoring
{
    /// <summary>Bonus di avvicinamento delle navi da combattimento al cacciatore isolato più avanzato (conversione Mother).</summary>
    public static class AssemblingVanguardSupport
    {
        /// <summary>
        /// The six axial offsets of a hex's neighbours, used only to look for an adjacent allied
        /// Drone.
        /// </summary>
        private static readonly Vector2Int[] AxialNeighbors =
        {
            new Vector2Int(1, 0), new Vector2Int(1, -1), new Vector2Int( 0, -1),
            new Vector2Int(-1, 0), new Vector2Int(-1,  1), new Vector2Int( 0,  1),
        };

        /// <summary>
        /// Thread-static, so each thread keeps its own prepared target; a bonus is possible only
        /// when s_prepared and s_active are both true.
        /// </summary>
        [ThreadStatic] private static bool s_prepared;
        [ThreadStatic] private static bool s_active;
        [ThreadStatic] private static Vector2Int s_loneCoords;

        public static void Prepare(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            bool assemblingMotherConvert)
        {
            // Reset before any early return, so a call that finds no hunter also disables a target
            // left by an earlier call.
            s_prepared = true;
            s_active = false;
            if (!assemblingMotherConvert || gridMap == null || faction == Faction.None)
                return;

            var combat = new List<(Vector2Int coords, ShipType type)>(12);
            foreach (var kvp in gridMap)
            {
                var runtime = kvp.Value;
                if (runtime == null || runtime.ShipFaction != faction)
                    continue;
                // Only combat ships are collected, so empty sectors, Mothers and Drones can
                // neither be picked nor count as companions.
                if (runtime.ShipInSector == ShipType.None
                    || runtime.ShipInSector == ShipType.Mother
                    || runtime.ShipInSector == ShipType.Drone)
                    continue;

                combat.Add((runtime.AxialCoords, runtime.ShipInSector));
            }

            Vector2Int bestCoords = default;
            int bestDepth = int.MinValue;
            bool found = false;

            for (int i = 0; i < combat.Count; i++)
            {
                var coords = combat[i].coords;
                var type = combat[i].type;
                if (!AgentHardRules.IsLoneMotherConversionHunter(type))
                    continue;

                // A hunter with any other combat ship within AssemblingCompanionMaxHex hexes is
                // not lone; index i is passed so the hunter does not match itself.
                if (HasCombatCompanionWithin(coords, combat, i, AgentHardRules.AssemblingCompanionMaxHex))
                    continue;

                if (HasAdjacentAllyDrone(coords, faction, gridMap))
                    continue;

                // Depth is y for other factions and -y for Blue, which flips the forward
                // direction; for Blue, (0,-5) gives depth 5 and beats (0,-2) with depth 2.
                int depth = faction == Faction.Blue ? -coords.y : coords.y;
                // Strict greater-than keeps the first hunter met among equal depths, so ties
                // follow the dictionary's enumeration order.
                if (!found || depth > bestDepth)
                {
                    found = true;
                    bestDepth = depth;
                    bestCoords = coords;
                }
            }

            if (!found)
                return;

            s_loneCoords = bestCoords;
            s_active = true;
        }

        public static void Clear()
        {
            s_prepared = false;
            s_active = false;
        }

        /// <summary>
        /// Rewards only moves that get closer to the stored hunter; moves that stay level or back
        /// away return 0, never a negative value.
        /// </summary>
        public static int EvaluateMoveBonus(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            ShipLogicAgentParameters parameters)
        {
            if (!s_prepared || !s_active || parameters == null)
                return 0;

            int weight = parameters.AssemblingVanguardSupportWeight;
            if (weight <= 0)
                return 0;

            if (shipSector == null || destinationSector == null)
                return 0;

            switch (shipSector.ShipInSector)
            {
                case ShipType.None:
                case ShipType.Mother:
                case ShipType.Drone:
                    return 0;
            }

            // The lone hunter itself gets no bonus for its own move.
            if (shipSector.AxialCoords == s_loneCoords)
                return 0;

            int before = GridCoordinates.HexDistance(shipSector.AxialCoords, s_loneCoords);
            int after = GridCoordinates.HexDistance(destinationSector.AxialCoords, s_loneCoords);
            // Example: moving from distance 5 to 3 gives a gain of 2, and with a weight of 45 the
            // bonus is 90.
            int gain = before - after;
            if (gain <= 0)
                return 0;

            return gain * weight;
        }

        /// <summary>
        /// Counts any other entry within maxHex, including one at distance 0.
        /// </summary>
        private static bool HasCombatCompanionWithin(
            Vector2Int anchor,
            List<(Vector2Int coords, ShipType type)> combat,
            int selfIndex,
            int maxHex)
        {
            for (int i = 0; i < combat.Count; i++)
            {
                if (i == selfIndex)
                    continue;
                if (GridCoordinates.HexDistance(anchor, combat[i].coords) <= maxHex)
                    return true;
            }

            return false;
        }

        private static bool HasAdjacentAllyDrone(
            Vector2Int coords,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            for (int i = 0; i < AxialNeighbors.Length; i++)
            {
                var nb = coords + AxialNeighbors[i];
                // Neighbours off the map or mapped to null are skipped.
                if (!gridMap.TryGetValue(nb, out var sector) || sector == null)
                    continue;
                if (sector.ShipFaction == faction && sector.ShipInSector == ShipType.Drone)
                    return true;
            }

            return false;
        }
    }
}
