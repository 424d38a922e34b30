/*
 * Immutable snapshot of one faction's view of the match, used to describe the position in text.
 * Snapshot reads both fleets from MatchManager's per-faction ship maps, takes own check state from
 * the match and computes the enemy's with MotherCheckRules, gathers material and board
 * evaluations, and formats each fleet as a sorted line; the constructor only stores these values.
 * The formatting methods render the stored numbers with explicit signs and a favour label. A null
 * match or Faction.None returns default, whose fleet lines are null rather than "(none)" because
 * the constructor's null-coalescing is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship.Logic.Scoring;
using UnityEngine;

namespace TelreVia.OllamaAI
{
    /// <summary>
    /// Snapshot of the match position from one faction's point of view.
    /// </summary>
    public readonly struct OllamaMatchContext
    {
        public AiGamePhase Phase { get; }
        /// <summary>Own mother is in check right now.</summary>
        public bool OwnMotherInCheck { get; }
        /// <summary>Enemy mother in check.</summary>
        public bool EnemyMotherInCheck { get; }
        /// <summary>Signed material gap from faction POV (+ = we lead).</summary>
        public int MaterialGap { get; }
        /// <summary>
        /// Sum from MaterialBalanceEvaluator.SumBaseInternalValue for this faction; fetched
        /// separately from MaterialGap, not derived from it.
        /// </summary>
        public int OwnMaterial { get; }
        public int EnemyMaterial { get; }
        /// <summary>Signed favor: + toward faction (BoardPositionEvaluator).</summary>
        public int BoardEval { get; }
        public int OwnShipCount { get; }
        public int EnemyShipCount { get; }
        /// <summary>
        /// True when at least one own ship is reported by MustMoveThisTurnOrBeDestroyed.
        /// </summary>
        public bool HasSurvivalCritical { get; }
        /// <summary>
        /// Space-separated "Type@coordinate" entries sorted by axial x then y, or "(none)".
        /// </summary>
        public string OwnFleetLine { get; }
        public string EnemyFleetLine { get; }

        /// <summary>
        /// Null fleet lines are stored as empty strings, so properties built here never return
        /// null.
        /// </summary>
        public OllamaMatchContext(
            AiGamePhase phase,
            bool ownMotherInCheck,
            bool enemyMotherInCheck,
            int materialGap,
            int ownMaterial,
            int enemyMaterial,
            int boardEval,
            int ownShipCount,
            int enemyShipCount,
            bool hasSurvivalCritical,
            string ownFleetLine,
            string enemyFleetLine)
        {
            Phase = phase;
            OwnMotherInCheck = ownMotherInCheck;
            EnemyMotherInCheck = enemyMotherInCheck;
            MaterialGap = materialGap;
            OwnMaterial = ownMaterial;
            EnemyMaterial = enemyMaterial;
            BoardEval = boardEval;
            OwnShipCount = ownShipCount;
            EnemyShipCount = enemyShipCount;
            HasSurvivalCritical = hasSurvivalCritical;
            OwnFleetLine = ownFleetLine ?? string.Empty;
            EnemyFleetLine = enemyFleetLine ?? string.Empty;
        }

        /// <summary>
        /// Gathers all values in one pass from the current match state; nothing is cached between
        /// calls.
        /// </summary>
        public static OllamaMatchContext Snapshot(MatchManager match, Faction faction)
        {
            if (match == null || faction == Faction.None)
                return default;

            // Blue plays against Red and any other faction is treated as playing against Blue.
            Faction enemy = faction == Faction.Blue ? Faction.Red : Faction.Blue;
            IReadOnlyDictionary<Vector2Int, ILogicSector> own = faction == Faction.Blue
                ? match.ShipPositionsBlue
                : match.ShipPositionsRed;
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips = faction == Faction.Blue
                ? match.ShipPositionsRed
                : match.ShipPositionsBlue;

            // Own check comes from the match's active check record and counts only when the
            // checked mother sector belongs to this faction; the enemy's status is computed fresh
            // below.
            bool ownMotherInCheck = match.IsMotherCheckActive
                && match.MotherCheck != null
                && match.MotherCheck.MotherSector != null
                && match.MotherCheck.MotherSector.ShipFaction == faction;

            // Evaluated with the enemy as the side under threat, its own ships first and ours as
            // the attackers; Checkmate also counts as check.
            MotherCheckResult enemySelf = MotherCheckRules.Evaluate(
                enemy,
                match.GridMap,
                enemyShips,
                own);
            bool enemyMotherInCheck = enemySelf != null
                && (enemySelf.State == MotherCheckState.Check || enemySelf.State == MotherCheckState.Checkmate);

            int materialGap = MaterialBalanceEvaluator.GetMaterialGap(match.GridMap, faction);
            int ownMaterial = MaterialBalanceEvaluator.SumBaseInternalValue(match.GridMap, faction);
            int enemyMaterial = MaterialBalanceEvaluator.SumBaseInternalValue(match.GridMap, enemy);

            // Signed from faction POV (+ = board/position favors us).
            int boardEval = BoardPositionEvaluator.Evaluate(
                match.GridMap,
                faction,
                context: default,
                gamePhase: match.CurrentGamePhase);

            string ownFleetLine = FormatFleetLine(own, faction);
            string enemyFleetLine = FormatFleetLine(enemyShips, enemy);
            // Counting filters by ship presence and faction again, so empty sectors or entries of
            // another faction in the map are not counted.
            int ownShips = CountShips(own, faction);
            int enemyShipCount = CountShips(enemyShips, enemy);
            bool hasSurvivalCritical = HasAnySurvivalCritical(match, own, faction);

            return new OllamaMatchContext(
                match.CurrentGamePhase,
                ownMotherInCheck,
                enemyMotherInCheck,
                materialGap,
                ownMaterial,
                enemyMaterial,
                boardEval,
                ownShips,
                enemyShipCount,
                hasSurvivalCritical,
                ownFleetLine,
                enemyFleetLine);
        }

        /// <summary>
        /// Counts only sectors holding a ship of the given faction; a null map gives 0.
        /// </summary>
        private static int CountShips(IReadOnlyDictionary<Vector2Int, ILogicSector> ships, Faction faction)
        {
            if (ships == null)
                return 0;

            int count = 0;
            foreach (ILogicSector sector in ships.Values)
            {
                if (sector != null && sector.ShipInSector != ShipType.None
                    && sector.ShipFaction == faction)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Stops at the first own ship that must move this turn; a null match or map gives false.
        /// </summary>
        private static bool HasAnySurvivalCritical(
            MatchManager match,
            IReadOnlyDictionary<Vector2Int, ILogicSector> ships,
            Faction faction)
        {
            if (match == null || ships == null)
                return false;

            foreach (ILogicSector sector in ships.Values)
            {
                if (sector == null || sector.ShipInSector == ShipType.None
                    || sector.ShipFaction != faction)
                    continue;
                if (match.MustMoveThisTurnOrBeDestroyed(sector))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Filters to occupied sectors of the faction and sorts by axial x, then y, so the line
        /// does not depend on dictionary order. Example: ships at (1,0) and (0,2) are listed with
        /// the (0,2) ship first. An empty or null map gives "(none)".
        /// </summary>
        private static string FormatFleetLine(IReadOnlyDictionary<Vector2Int, ILogicSector> ships, Faction faction)
        {
            if (ships == null)
                return "(none)";

            List<(Vector2Int Axial, ShipType Type)> rows = new List<(Vector2Int, ShipType)>(ships.Count);
            foreach (KeyValuePair<Vector2Int, ILogicSector> kv in ships)
            {
                ILogicSector sector = kv.Value;
                if (sector == null || sector.ShipInSector == ShipType.None
                    || sector.ShipFaction != faction)
                    continue;
                rows.Add((kv.Key, sector.ShipInSector));
            }

            if (rows.Count == 0)
                return "(none)";

            rows.Sort((a, b) =>
            {
                int cmp = a.Axial.x.CompareTo(b.Axial.x);
                return cmp != 0 ? cmp : a.Axial.y.CompareTo(b.Axial.y);
            });

            // Initial capacity is a guess of 16 characters per entry; the builder grows if needed.
            StringBuilder sb = new StringBuilder(rows.Count * 16);
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0)
                    sb.Append(' ');
                sb.Append(rows[i].Type);
                sb.Append('@');
                sb.Append(TelreViaPgnFormatter.FormatAxial(rows[i].Axial));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Turns the sign of BoardEval into a side name. Example: BoardEval 5 seen by Red gives
        /// "favor Red", -5 seen by Red gives "favor Blue", 0 gives "equal".
        /// </summary>
        public string BoardEvalFavorLabel(Faction faction)
        {
            if (BoardEval > 0)
                return "favor " + (faction == Faction.Blue ? "Blue" : "Red");
            if (BoardEval < 0)
                return "favor " + (faction == Faction.Blue ? "Red" : "Blue");
            return "equal";
        }

        /// <summary>
        /// The "+0;-0;0" pattern forces a sign: 3 becomes "+3", -2 becomes "-2", 0 stays "0".
        /// </summary>
        public string FormatSignedGap()
        {
            return MaterialGap.ToString("+0;-0;0", CultureInfo.InvariantCulture);
        }

        public string FormatSignedBoardEval()
        {
            return BoardEval.ToString("+0;-0;0", CultureInfo.InvariantCulture);
        }
    }
}
