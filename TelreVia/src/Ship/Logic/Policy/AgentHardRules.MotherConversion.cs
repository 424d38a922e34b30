/*
 * Rule helpers decide when a faction's endgame against the lone enemy Mother moves from assembling
 * a force to finishing it, and they build the data that feeds those rules and the decision log.
 * Most answers come from one pass over the grid map plus the Mother's escape hexes from
 * MotherCheckRules.GetMotherEscapeMoves. A ship counts as pressuring the Mother if it can attack
 * the Mother or one of its guards, move onto or cut an escape hex, or enable a later attack on the
 * Mother. The pressuring counts of hunters and minors set the finale threshold. Escort helpers
 * find enemy ships that sit next to the Mother and cover its escape hexes, then choose which of
 * them a hunter should attack. All methods only read the map and keep no state between calls.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using TelreVia.Sector;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Scoring;
using TelreVia.Grid;

namespace TelreVia.Ship.Logic.Policy
{
    public static partial class AgentHardRules
    {
        // Forza d'attacco propria: cacciatori (Bomber, Destroyer, Flagship) e minori (Warp, Cruiser).
        public static void CountOwnAttackForce(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, Faction ownFaction,
            out int hunters, out int minors)
        {
            // Both counts start at zero so callers get 0/0 on a null map or Faction.None rather
            // than unset out values.
            hunters = 0;
            minors = 0;
            if (gridMap == null || ownFaction == Faction.None) return;

            // Each own ship falls into at most one bucket because hunter is tested first. Drones,
            // the Mother and empty sectors add to neither count.
            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null || sector.ShipFaction != ownFaction) continue;

                ShipType type = sector.ShipInSector;
                if (IsAttackForceHunter(type)) hunters++;
                else if (IsAttackForceMinor(type)) minors++;
            }
        }

        // Pezzi amici che fanno pressione sulla madre nemica: la attaccano in questo turno, attaccano una sua guardia,
        // possono muovere su un hex di fuga o tagliarne le fughe. Un Cruiser che può attaccare direttamente la madre
        // conta come cacciatore.
        public static void CountOwnAttackForcePressuringMother(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction,
            ILogicSector enemyMother,
            out int hunters,
            out int minors)
        {
            // Same buckets as CountOwnAttackForce, but a ship counts only if it pressures the
            // Mother. A passed sector that no longer holds a Mother gives 0/0.
            hunters = 0;
            minors = 0;
            if (gridMap == null || ownFaction == Faction.None || enemyMother == null || enemyMother.ShipInSector != ShipType.Mother) return;

            // Both position maps are keyed by the Mother's own faction and by ownFaction. The
            // escape moves then reflect this exact pair of sides.
            Faction motherFaction = enemyMother.ShipFaction;
            Dictionary<Vector2Int, ILogicSector> motherPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, motherFaction);
            Dictionary<Vector2Int, ILogicSector> ownPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, ownFaction);
            List<ILogicSector> motherEscapes = MotherCheckRules.GetMotherEscapeMoves(
                enemyMother,
                motherFaction,
                motherPositions,
                ownPositions,
                gridMap);
            // Escape hexes are worked out once and turned into a coordinate set. The per-ship
            // pressure test below then reuses them instead of rebuilding positions for every ship.
            HashSet<Vector2Int> motherEscapeSet = new HashSet<Vector2Int>();
            for (int i = 0; i < motherEscapes.Count; i++)
            {
                if (motherEscapes[i] != null) motherEscapeSet.Add(motherEscapes[i].AxialCoords);
            }

            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null || sector.ShipFaction != ownFaction) continue;

                ShipType type = sector.ShipInSector;
                bool isHunter = IsAttackForceHunter(type);
                // isMinor is only tested when the type is not a hunter, so no ship is in both
                // buckets.
                bool isMinor = !isHunter && IsAttackForceMinor(type);
                if (!isHunter && !isMinor) continue;

                // This calls the private overload with the shared escape set. A ship with no
                // pressure is skipped even if it is a hunter.
                if (!ShipAppliesMotherConversionPressure(sector, gridMap, enemyMother, motherEscapeSet)) continue;

                // A Cruiser is a minor by type, but it moves to the hunter count when the Mother
                // is in its attack list this turn. A Warp always stays a minor.
                bool cruiserDirectPressure = type == ShipType.Cruiser && CanDirectlyAttackMother(sector, gridMap, enemyMother);
                if (isHunter || cruiserDirectPressure) hunters++;
                else minors++;
            }
        }

        /// <summary>
        /// This scans the second list of MovementRules.GetReachableAndAttackableSectors, the
        /// attackable sectors, for the Mother's coordinates. It does not check faction, because
        /// only coordinates are compared.
        /// </summary>
        static bool CanDirectlyAttackMother(ILogicSector ship, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, ILogicSector enemyMother)
        {
            if (ship == null || gridMap == null || enemyMother == null) return false;

            List<ILogicSector> attacks = MovementRules.GetReachableAndAttackableSectors(ship, gridMap).Item2;
            if (attacks == null) return false;

            Vector2Int motherCoords = enemyMother.AxialCoords;
            for (int i = 0; i < attacks.Count; i++)
            {
                if (attacks[i] != null && attacks[i].AxialCoords == motherCoords) return true;
            }

            return false;
        }

        // Forza d'attacco sufficiente: almeno 2 cacciatori, oppure 1 cacciatore e almeno 2 minori, contando solo
        // i pezzi che fanno pressione sulla madre nemica.
        public static bool HasSufficientAttackForce(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, Faction ownFaction)
        {
            // This returns false when no enemy Mother is found, so an empty board is never
            // "sufficient".
            ILogicSector enemyMother = FindEnemyMother(gridMap, ownFaction);
            if (enemyMother == null) return false;

            CountOwnAttackForcePressuringMother(gridMap, ownFaction, enemyMother, out int hunters, out int minors);
            // Worked cases: 2 hunters and 0 minors gives true. 1 hunter and 2 minors gives true. 1
            // hunter and 1 minor gives false. 0 hunters and 5 minors gives false.
            // ComputeEndgameMotherLog repeats this same threshold, so change both together.
            return hunters >= 2 || (hunters >= 1 && minors >= 2);
        }

        // Conversione lone: c'è la madre nemica E una forza d'attacco propria sufficiente.
        public static bool IsLoneEnemyMotherConversion(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, Faction ownFaction)
        {
            return IsLoneEnemyMotherConversion(gridMap, ownFaction, out ILogicSector _);
        }

        public static bool IsLoneEnemyMotherConversion(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, Faction ownFaction,
            out ILogicSector enemyMother)
        {
            // enemyMother is set before the force check. Callers get the Mother even when the
            // result is false because the force is not yet enough.
            enemyMother = FindEnemyMother(gridMap, ownFaction);
            if (enemyMother == null) return false;

            // HasSufficientAttackForce finds the Mother again on its own instead of using the one
            // just found.
            return HasSufficientAttackForce(gridMap, ownFaction);
        }

        public static bool IsEndgameMotherLogRule(AgentHardRule rule)
        {
            // Only these four rules produce the endgame Mother log. Every other rule makes the
            // fill and compute methods below return early.
            switch (rule)
            {
                case AgentHardRule.ConvertLoneEnemyMother:
                case AgentHardRule.AttritionEnemyMotherEscort:
                case AgentHardRule.ForceBlockingEscortCapture:
                case AgentHardRule.CertainEnemyMotherKill:
                    return true;
                default:
                    return false;
            }
        }

        public static void FillEndgameMotherDecisionLog(
            ref SimulationActionDecisionContext ctx,
            EndgameMotherLogContext? precomputed,
            AgentHardRule rule,
            ShipType attackTargetType)
        {
            if (!IsEndgameMotherLogRule(rule)) return;

            // ctx.EndgameMother is left unchanged when the precomputed context is missing or not
            // valid, so an earlier value is not cleared.
            if (precomputed.HasValue && precomputed.Value.IsValid)
            {
                ctx.EndgameMother = precomputed;
            }

            // The escort label is written only when the attack target is a real ship other than
            // the Mother, meaning the rule hit an escort.
            if (attackTargetType != ShipType.None && attackTargetType != ShipType.Mother)
            {
                ctx.EscortTargetType = SimulationActionLogFormatter.ShipTypeLabel(attackTargetType);
            }
        }

        public static bool TryComputeEndgameMotherLog(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction,
            AgentHardRule rule,
            out EndgameMotherLogContext context)
        {
            // context is reset to default first, so a non-endgame rule returns false with an empty
            // context.
            context = default;
            if (!IsEndgameMotherLogRule(rule)) return false;

            context = ComputeEndgameMotherLog(gridMap, ownFaction);
            return context.IsValid;
        }

        public static EndgameMotherLogContext ComputeEndgameMotherLog(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, Faction ownFaction)
        {
            ILogicSector enemyMother = FindEnemyMother(gridMap, ownFaction);
            // With no enemy Mother this returns default, which TryComputeEndgameMotherLog reads
            // through IsValid.
            if (enemyMother == null) return default;

            CountOwnAttackForcePressuringMother(gridMap, ownFaction, enemyMother, out int hunters, out int minors);
            // "finale" uses the same test as HasSufficientAttackForce. For example, 1 hunter and 2
            // minors gives "finale", and 1 hunter and 1 minor gives "assembling".
            string phase = hunters >= 2 || (hunters >= 1 && minors >= 2)
                ? "finale"
                : "assembling";

            CountAdjacentNonDroneEscort(enemyMother, gridMap, out int escortCount, out string compact, out string display);

            Faction motherFaction = enemyMother.ShipFaction;
            Dictionary<Vector2Int, ILogicSector> motherPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, motherFaction);
            Dictionary<Vector2Int, ILogicSector> ownPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, ownFaction);
            // Only the number of escape moves goes into the log. The positions are rebuilt here
            // because CountOwnAttackForcePressuringMother keeps its own.
            int escapeCount = MotherCheckRules.GetMotherEscapeMoves(
                enemyMother, motherFaction, motherPositions, ownPositions, gridMap).Count;

            return new EndgameMotherLogContext(
                phase,
                hunters,
                minors,
                escortCount,
                compact,
                display,
                escapeCount);
        }

        // Escort non-Drone adiacenti alla madre nemica: numero, codici compatti (es. "F,D") ed etichette per il log.
        static void CountAdjacentNonDroneEscort(ILogicSector enemyMother, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            out int count, out string compact, out string display)
        {
            // The outputs default to zero and empty strings, so a null Mother or map still yields
            // a usable log entry.
            count = 0;
            compact = string.Empty;
            display = string.Empty;
            if (enemyMother == null || gridMap == null) return;

            Faction motherFaction = enemyMother.ShipFaction;
            List<ShipType> escortTypes = new List<ShipType>(4);
            foreach (ILogicSector sector in gridMap.Values)
            {
                // An escort is any ship of the Mother's faction at hex distance exactly 1 that is
                // not a Mother or a Drone.
                if (sector == null || sector.ShipFaction != motherFaction) continue;

                ShipType type = sector.ShipInSector;
                if (type == ShipType.None || type == ShipType.Mother || type == ShipType.Drone) continue;
                if (GridCoordinates.HexDistance(sector.AxialCoords, enemyMother.AxialCoords) != 1) continue;

                // count adds one per ship, while escortTypes holds each type once. For example,
                // two Destroyers and one Flagship next to the Mother give count 3 with types
                // Flagship and Destroyer.
                count++;
                if (!escortTypes.Contains(type)) escortTypes.Add(type);
            }

            // With no escorts, compact and display stay empty instead of holding separators.
            if (escortTypes.Count == 0) return;

            // The ranks put heavier types first. In the example above the sort yields Flagship
            // then Destroyer, so compact becomes "F,D" and display joins the two labels with a
            // space.
            escortTypes.Sort(CompareEscortTypeLogOrder);
            // The capacities follow the output: one code plus one comma per type for compact, and
            // a rough label width for display.
            StringBuilder compactBuilder = new StringBuilder(escortTypes.Count * 2);
            StringBuilder displayBuilder = new StringBuilder(escortTypes.Count * 10);
            for (int i = 0; i < escortTypes.Count; i++)
            {
                if (i > 0)
                {
                    compactBuilder.Append(',');
                    displayBuilder.Append(' ');
                }

                compactBuilder.Append(EscortTypeCompactCode(escortTypes[i]));
                displayBuilder.Append(SimulationActionLogFormatter.ShipTypeLabel(escortTypes[i]));
            }

            compact = compactBuilder.ToString();
            display = displayBuilder.ToString();
        }

        static int CompareEscortTypeLogOrder(ShipType a, ShipType b) =>
            EscortTypeLogRank(a).CompareTo(EscortTypeLogRank(b));

        /// <summary>
        /// Types outside the five escort classes rank 9, so they sort after all known types.
        /// </summary>
        static int EscortTypeLogRank(ShipType type)
        {
            switch (type)
            {
                case ShipType.Flagship: return 0;
                case ShipType.Destroyer: return 1;
                case ShipType.Bomber: return 2;
                case ShipType.Cruiser: return 3;
                case ShipType.Warp: return 4;
                default: return 9;
            }
        }

        /// <summary>
        /// '?' marks any type without a one-letter code, so unknown escorts still appear in the
        /// compact string.
        /// </summary>
        static char EscortTypeCompactCode(ShipType type)
        {
            switch (type)
            {
                case ShipType.Flagship: return 'F';
                case ShipType.Destroyer: return 'D';
                case ShipType.Bomber: return 'B';
                case ShipType.Cruiser: return 'C';
                case ShipType.Warp: return 'W';
                default: return '?';
            }
        }

        // Conversione in costruzione: madre nemica presente ma forza d'attacco non ancora sufficiente.
        public static bool IsAssemblingMotherConversion(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, Faction ownFaction)
        {
            // This is true while the Mother exists and the pressuring force is below the
            // threshold, which makes it the complement of the finale within the conversion phase.
            return HasEnemyMother(gridMap, ownFaction) && !HasSufficientAttackForce(gridMap, ownFaction);
        }

        // Non-Drone della fazione in piedi fuori dalla Start Zone (la madre non conta).
        public static int CountNonDroneOutsideStartZone(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, Faction faction)
        {
            // A null map or Faction.None gives 0, so the development check below is false.
            if (gridMap == null || faction == Faction.None) return 0;

            int count = 0;
            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null || sector.ShipFaction != faction) continue;

                ShipType type = sector.ShipInSector;
                // The zone test reads SectorTypeZone of the sector the ship stands on. Non-Drone
                // ships inside the StartZone do not count.
                if (type != ShipType.None && type != ShipType.Mother && type != ShipType.Drone && sector.SectorTypeZone != SectorType.StartZone)
                {
                    count++;
                }
            }

            return count;
        }

        // Fase costruzione flotta: almeno 3 non-Drone fuori dalla Start Zone.
        public static bool HasAssemblingFleetDevelopment(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, Faction faction)
        {
            // This compares against the AssemblingMinNonDroneDeveloped threshold, so the
            // "developed" count is defined in one place.
            return CountNonDroneOutsideStartZone(gridMap, faction) >= AssemblingMinNonDroneDeveloped;
        }

        // Compagno di forza d'attacco vicino: Drone in formazione col leader o altro non-Drone amico entro maxHex.
        public static bool HasAssemblingCompanionNear(
            Vector2Int anchorCoords,
            ILogicSector excludeShip,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int maxHex = AssemblingCompanionMaxHex)
        {
            // The formation check runs first and is cheaper, since it looks only at the six
            // neighbours. The full-map scan for combat ships runs only when no Drone follower is
            // found.
            if (HasAssemblingFormationFollowerNear(anchorCoords, excludeShip, gridMap, maxHex)) return true;
            return HasFriendlyCombatWithinHex(anchorCoords, excludeShip, gridMap, maxHex);
        }

        public static bool IsAssemblingHunterLone(
            ILogicSector shipSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // The ship is both the anchor and the one excluded, so it is "lone" when no adjacent
            // friendly Drone follows it and no other friendly non-Drone is within the default
            // radius.
            return shipSector != null && !HasAssemblingCompanionNear(shipSector.AxialCoords, shipSector, gridMap);
        }

        // Drone amico adiacente al leader (non Mother né Bomber).
        public static bool HasAssemblingFormationFollowerNear(Vector2Int destCoords, ILogicSector leader,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, int maxHex = 3)
        {
            if (leader == null || gridMap == null || maxHex < 0) return false;

            ShipType leaderType = leader.ShipInSector;
            // Mothers and Bombers never count as formation leaders here, so Drones next to them do
            // not make a companion.
            if (leaderType == ShipType.None || leaderType == ShipType.Mother || leaderType == ShipType.Bomber) return false;

            Faction f = leader.ShipFaction;
            if (f == Faction.None) return false;

            Vector2Int leaderCoords = leader.AxialCoords;
            // The neighbours are taken around the leader's own coordinates. A Drone counts when it
            // is one hex from the leader.
            for (int i = 0; i < AssemblingHexNeighbors.Length; i++)
            {
                if (!gridMap.TryGetValue(leaderCoords + AssemblingHexNeighbors[i], out ILogicSector n) || n == null) continue;
                if (n.ShipFaction != f || n.ShipInSector != ShipType.Drone) continue;
                // A neighbour is always at distance 1, so a Drone qualifies only when maxHex is at
                // least 1. With maxHex 0 the loop finds nothing.
                if (1 > maxHex) continue;
                return true;
            }

            return false;
        }

        static bool HasFriendlyCombatWithinHex(Vector2Int from, ILogicSector excludeShip,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, int maxHex)
        {
            // The faction comes from excludeShip, so a null ship or Faction.None gives false
            // rather than matching every side.
            if (gridMap == null || excludeShip == null || maxHex < 0) return false;

            Faction faction = excludeShip.ShipFaction;
            if (faction == Faction.None) return false;

            Vector2Int excludeCoords = excludeShip.AxialCoords;
            foreach (ILogicSector n in gridMap.Values)
            {
                if (n == null || n.ShipFaction != faction) continue;

                ShipType type = n.ShipInSector;
                if (type == ShipType.None || type == ShipType.Mother || type == ShipType.Drone) continue;
                // The ship is excluded by coordinates. Distances are measured from `from`, which
                // may be a planned destination rather than the ship's current hex.
                if (n.AxialCoords == excludeCoords) continue;
                if (GridCoordinates.HexDistance(from, n.AxialCoords) <= maxHex) return true;
            }

            return false;
        }

        public static int MinDistanceToFriendlyCombatPiece(Vector2Int from, ILogicSector excludeShip,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // 99 is the "none found" result, returned for null input or when the faction has no
            // other non-Drone, non-Mother ship.
            int best = 99;
            if (gridMap == null || excludeShip == null) return best;

            Faction faction = excludeShip.ShipFaction;
            if (faction == Faction.None) return best;

            Vector2Int excludeCoords = excludeShip.AxialCoords;
            foreach (ILogicSector n in gridMap.Values)
            {
                if (n == null || n.ShipFaction != faction) continue;

                ShipType type = n.ShipInSector;
                if (type == ShipType.None || type == ShipType.Mother || type == ShipType.Drone) continue;
                if (n.AxialCoords == excludeCoords) continue;

                // The result is the nearest such ship's hex distance. For example, friendly ships
                // at distances 5 and 2 give 2.
                int d = GridCoordinates.HexDistance(from, n.AxialCoords);
                if (d < best) best = d;
            }

            return best;
        }

        // Pressione di conversione: questa nave può attaccare adesso la madre o una sua guardia, muovere su un hex
        // di fuga della madre, tagliarne le fughe o abilitare un attacco alla madre.
        public static bool ShipAppliesMotherConversionPressure(
            ILogicSector shipSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector enemyMother)
        {
            // This public overload builds the escape set itself. The own positions are keyed by
            // the ship's faction.
            if (shipSector == null || gridMap == null || enemyMother == null || enemyMother.ShipInSector != ShipType.Mother) return false;

            Faction motherFaction = enemyMother.ShipFaction;
            Dictionary<Vector2Int, ILogicSector> motherPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, motherFaction);
            Dictionary<Vector2Int, ILogicSector> ownPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, shipSector.ShipFaction);
            List<ILogicSector> motherEscapes = MotherCheckRules.GetMotherEscapeMoves(
                enemyMother,
                motherFaction,
                motherPositions,
                ownPositions,
                gridMap);
            HashSet<Vector2Int> motherEscapeSet = new HashSet<Vector2Int>();
            for (int i = 0; i < motherEscapes.Count; i++)
            {
                if (motherEscapes[i] != null) motherEscapeSet.Add(motherEscapes[i].AxialCoords);
            }
            return ShipAppliesMotherConversionPressure(shipSector, gridMap, enemyMother, motherEscapeSet);
        }

        static bool ShipAppliesMotherConversionPressure(
            ILogicSector shipSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector enemyMother,
            HashSet<Vector2Int> motherEscapeCoords)
        {
            if (shipSector == null || gridMap == null || enemyMother == null) return false;

            // The private check needs both lists of the same movement query: attacks for direct
            // pressure, moves for escape-hex pressure.
            var (moves, attacks) = MovementRules.GetReachableAndAttackableSectors(shipSector, gridMap);
            Faction motherFaction = enemyMother.ShipFaction;
            // Attack pressure comes first and counts only targets of the Mother's faction that are
            // the Mother or a ship guarding it, as AttackRules.IsGuardingOwnMother decides.
            for (int i = 0; i < attacks.Count; i++)
            {
                ILogicSector target = attacks[i];
                if (target == null || target.ShipFaction != motherFaction) continue;
                if (target.ShipInSector == ShipType.Mother) return true;
                if (AttackRules.IsGuardingOwnMother(target, gridMap)) return true;
            }

            for (int i = 0; i < moves.Count; i++)
            {
                ILogicSector destination = moves[i];
                if (destination == null) continue;
                // Moving onto an escape hex counts at once. Otherwise a move counts if it removes
                // at least one Mother escape, as CountEnemyMotherEscapeCutAfterMove reports.
                if (motherEscapeCoords != null && motherEscapeCoords.Contains(destination.AxialCoords)) return true;

                if (CountEnemyMotherEscapeCutAfterMove(shipSector, destination, enemyMother, gridMap) > 0) return true;
            }

            // The last test asks MotherDefenseEvaluator whether any of these moves enables an
            // attack on the Mother. It uses default parameters and a zero formation bonus, so
            // results do not depend on the caller's tuning.
            Dictionary<Vector2Int, ILogicSector> enemyPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, motherFaction);
            return MotherDefenseEvaluator.HasMoveEnablingMotherAttack(
                shipSector,
                moves,
                gridMap,
                ShipLogicAgentParameters.Default,
                0,
                enemyPositions);
        }

        /// <summary>
        /// Hunters are the heavy attackers that count fully toward the finale threshold.
        /// </summary>
        public static bool IsAttackForceHunter(ShipType type) =>
            type == ShipType.Bomber || type == ShipType.Destroyer || type == ShipType.Flagship;

        /// <summary>
        /// Minors count toward the threshold only in pairs with a hunter, unless a Cruiser can hit
        /// the Mother directly.
        /// </summary>
        public static bool IsAttackForceMinor(ShipType type) =>
            type == ShipType.Warp || type == ShipType.Cruiser;

        // Pezzi della forza d'attacco (cacciatori e minori) ammessi alla conversione lone.
        public static bool IsLoneMotherConversionHunter(ShipType type) => IsAttackForceHunter(type) || IsAttackForceMinor(type);

        /// <summary>
        /// Mate execution is kept to hunters, so a Cruiser does not qualify even when the pressure
        /// count puts it among the hunters.
        /// </summary>
        public static bool IsPrimaryMateExecutor(ShipType type) => IsAttackForceHunter(type);

        // Stringimento: solo un hunter (Bomber/Destroyer/Flagship).
        static bool MayForceStringiMove(ILogicSector shipSector) =>
            shipSector != null && IsPrimaryMateExecutor(shipSector.ShipInSector);

        // PROTEZIONE DALLA FUGA DELLA MADRE: escort nemico entro 1 esagono da uno degli hex dove la madre potrebbe fuggire.
        public static bool IsEscortBlockingMotherEscape(ILogicSector escort, ILogicSector enemyMother, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // Besides the null checks, this is false for an empty sector or the Mother itself, and
            // when the passed Mother sector no longer holds a Mother.
            if (escort == null || enemyMother == null || gridMap == null ||
                enemyMother.ShipInSector != ShipType.Mother || escort.ShipInSector == ShipType.None || escort.ShipInSector == ShipType.Mother) return false;

            var escapeCoords = CollectEnemyMotherEscapeCoords(enemyMother, gridMap);
            return IsEscortBlockingMotherEscape(escort, escapeCoords);
        }

        // Variante con le caselle di fuga della madre nemica già calcolate.
        public static bool IsEscortBlockingMotherEscape(ILogicSector escort, IReadOnlyCollection<Vector2Int> escapeCoords)
        {
            // An empty escape collection means the Mother has no escape to protect, so no escort
            // counts as blocking.
            if (escort == null || escapeCoords == null || escapeCoords.Count == 0 || escort.ShipInSector == ShipType.None || escort.ShipInSector == ShipType.Mother) return false;

            Vector2Int ec = escort.AxialCoords;
            foreach (var c in escapeCoords)
            {
                // Distance 0 counts too, so an escort standing on an escape hex blocks it. For
                // example, an escort 1 hex from any one escape hex is enough.
                if (GridCoordinates.HexDistance(ec, c) <= 1) return true;
            }
            return false;
        }

        public static HashSet<Vector2Int> CollectEnemyMotherEscapeCoords(ILogicSector enemyMother, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            var set = new HashSet<Vector2Int>();
            if (enemyMother == null || gridMap == null || enemyMother.ShipInSector != ShipType.Mother) return set;

            Faction motherFaction = enemyMother.ShipFaction;
            // The opponent positions come from OppositeFaction of the Mother's faction rather than
            // from a caller-given side, so the result depends only on the Mother.
            Faction enemyFaction = SimulationGridBuilder.OppositeFaction(motherFaction);
            Dictionary<Vector2Int, ILogicSector> motherPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, motherFaction);
            Dictionary<Vector2Int, ILogicSector> enemyPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, enemyFaction);
            var motherEscapes = MotherCheckRules.GetMotherEscapeMoves(enemyMother, motherFaction, motherPositions, enemyPositions, gridMap);
            // A null escape list is treated like no escapes and gives an empty set, which the
            // callers read as "nothing to block".
            if (motherEscapes == null) return set;
            for (int i = 0; i < motherEscapes.Count; i++)
            {
                if (motherEscapes[i] != null) set.Add(motherEscapes[i].AxialCoords);
            }
            return set;
        }

        public static bool HasEscortBlockingMotherEscapes(ILogicSector enemyMother, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
        {
            if (enemyMother == null || gridMap == null || enemyPositions == null) return false;
            var escapeCoords = CollectEnemyMotherEscapeCoords(enemyMother, gridMap);
            // Without escape hexes there is nothing to protect, so this returns early before
            // scanning enemy positions.
            if (escapeCoords.Count == 0) return false;
            foreach (var kvp in enemyPositions)
            {
                ILogicSector ens = kvp.Value;
                // Only empty sectors and the Mother are filtered out here, so a Drone next to the
                // Mother can count as a blocking escort.
                if (ens == null || ens.ShipInSector == ShipType.None || ens.ShipInSector == ShipType.Mother) continue;
                // An escort must be within one hex of the Mother and also within one hex of one of
                // its escape hexes.
                if (GridCoordinates.HexDistance(ens.AxialCoords, enemyMother.AxialCoords) <= 1 && IsEscortBlockingMotherEscape(ens, escapeCoords))
                {
                    return true;
                }
            }
            return false;
        }

        public static List<ILogicSector> CollectBlockingMotherEscorts(ILogicSector enemyMother, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
        {
            var list = new List<ILogicSector>();
            if (enemyMother == null || gridMap == null || enemyPositions == null) return list;
            // This uses the same filter as HasEscortBlockingMotherEscapes but returns every match
            // in the enumeration order of enemyPositions.
            var escapeCoords = CollectEnemyMotherEscapeCoords(enemyMother, gridMap);
            if (escapeCoords.Count == 0) return list;
            foreach (var kvp in enemyPositions)
            {
                ILogicSector ens = kvp.Value;
                if (ens == null || ens.ShipInSector == ShipType.None || ens.ShipInSector == ShipType.Mother) continue;
                if (GridCoordinates.HexDistance(ens.AxialCoords, enemyMother.AxialCoords) <= 1 && IsEscortBlockingMotherEscape(ens, escapeCoords))
                {
                    list.Add(ens);
                }
            }
            return list;
        }

        public static int CountBlockingEscortApproachAfterMove(ILogicSector shipSector, ILogicSector destination, IReadOnlyList<ILogicSector> blockingEscorts)
        {
            if (shipSector == null || destination == null || blockingEscorts == null || blockingEscorts.Count == 0) return 0;

            // best starts at 0, so moves that take the ship away from every escort give 0 rather
            // than a negative number.
            int best = 0;
            for (int i = 0; i < blockingEscorts.Count; i++)
            {
                ILogicSector ens = blockingEscorts[i];
                if (ens == null) continue;
                int distBefore = GridCoordinates.HexDistance(shipSector.AxialCoords, ens.AxialCoords);
                int distAfter = GridCoordinates.HexDistance(destination.AxialCoords, ens.AxialCoords);
                // The result is the largest gain in distance toward any one escort. For example,
                // going from 4 to 2 hexes from an escort gives 2.
                int gain = distBefore - distAfter;
                if (gain > best) best = gain;
            }
            return best;
        }

        public static bool TryFindBlockingEscortAttack(
            ILogicSector hunter,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector blockingEscortTarget)
        {
            blockingEscortTarget = null;
            if (hunter == null || validAttacks == null || gridMap == null) return false;
            // A null parameters object falls back to ShipLogicAgentParameters.Default, so
            // CanAttackEscapeBlockingEscort can pass its default null.
            if (parameters == null) parameters = ShipLogicAgentParameters.Default;

            ILogicSector enemyMother = FindEnemyMother(gridMap, hunter.ShipFaction);
            if (enemyMother == null) return false;

            // Blocking escorts are looked up among the Mother's faction, and they are the only
            // candidates taken from validAttacks.
            var enemyPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, enemyMother.ShipFaction);
            List<ILogicSector> blocking = CollectBlockingMotherEscorts(enemyMother, gridMap, enemyPositions);
            if (blocking.Count == 0) return false;

            var blockingCoords = new HashSet<Vector2Int>();
            for (int i = 0; i < blocking.Count; i++)
            {
                if (blocking[i] != null) blockingCoords.Add(blocking[i].AxialCoords);
            }

            ILogicSector bestKill = null;
            int bestKillInternal = int.MinValue;
            ILogicSector bestVerify = null;
            int bestVerifyInternal = int.MinValue;
            for (int i = 0; i < validAttacks.Count; i++)
            {
                ILogicSector attack = validAttacks[i];
                if (attack == null || !blockingCoords.Contains(attack.AxialCoords)) continue;

                // A target qualifies if AttackScoring rates it worthwhile or a certain kill. It is
                // then dropped if attacking it is an exposed sterile Mother attack.
                bool verified =
                    AttackScoring.IsAttackWorthwhile(hunter, attack, gridMap, formationAttackBonus, parameters, enemyPositions);
                bool unverifiedFreeKill =
                    AttackScoring.IsCertainKillTarget(hunter, attack, gridMap, formationAttackBonus);
                if (!verified && !unverifiedFreeKill) continue;
                if (IsExposedSterileMotherAttack(hunter, attack, enemyMother, gridMap, formationAttackBonus, parameters, enemyPositions)) continue;

                int internalValue = ShipLogicAgent.GetEffectiveInternalValue(attack, gridMap, parameters);
                // Certain kills form their own bucket. A target that is both verified and a
                // certain kill is ranked here.
                if (unverifiedFreeKill)
                {
                    if (internalValue > bestKillInternal)
                    {
                        bestKillInternal = internalValue;
                        bestKill = attack;
                    }
                }
                else if (internalValue > bestVerifyInternal)
                {
                    bestVerifyInternal = internalValue;
                    bestVerify = attack;
                }
            }

            // Any certain kill wins over every merely verified attack, whatever its internal
            // value. Within a bucket, ties keep the earliest attack in validAttacks because only a
            // strictly higher value replaces it.
            blockingEscortTarget = bestKill ?? bestVerify;
            return blockingEscortTarget != null;
        }

        public static bool CanAttackEscapeBlockingEscort(
            ILogicSector hunter,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0)
        {
            ILogicSector _;
            // The chosen target is dropped. Callers that need the escort itself should call
            // TryFindBlockingEscortAttack directly.
            return TryFindBlockingEscortAttack(hunter, validAttacks, gridMap, parameters, formationAttackBonus, out _);
        }
    }
}
