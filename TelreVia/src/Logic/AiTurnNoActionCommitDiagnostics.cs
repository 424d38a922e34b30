/*
 * Builds a multi-line text report on why an AI faction could not commit any action in its turn.
 * Format reads the faction's fleet and the enemy fleet from the MatchManager. It asks
 * LegalMoveFilter for each ship's options three times: with the commit formation bonus, with the
 * potential formation bonus, and in raw-geometry mode with no bonus. It then counts which level
 * first yields anything. For the first attack and the first move found, it calls
 * AppendAttackSample or AppendMoveSample, which run the MotherCheckCommitGate checks and print the
 * verdict and the reason.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using TelreVia.Ship;

namespace TelreVia.Logic
{
    /// <summary>Diagnostica testuale quando l'IA non riesce a committare alcuna azione.</summary>
    public static class AiTurnNoActionCommitDiagnostics
    {
        /// <summary>
        /// The four trailing parameters only feed the header line and are printed as given, so a -1
        /// in the report means the caller left that count at its default.
        /// </summary>
        public static string Format(
            MatchManager match,
            Faction faction,
            int softCandidatesTried = -1,
            int forceOrderedPlanCount = -1,
            bool forceAttempted = false,
            bool forceUsedOscillationFallback = false)
        {
            // 1024 is only the starting capacity; the builder grows as needed for large fleets.
            var sb = new StringBuilder(1024);
            sb.AppendLine("--- Diagnostica commit (no-action / force fail) ---");
            // A null match still yields a report with the title line and "match=null", so callers
            // can log the result without checking it first.
            if (match == null)
            {
                sb.AppendLine("match=null");
                return sb.ToString().TrimEnd();
            }

            sb.AppendLine($"faction={faction} IsMotherCheckActive={match.IsMotherCheckActive} " +
                          $"MotherCheck.State={match.MotherCheck?.State}");
            sb.AppendLine($"softCandidatesTried={softCandidatesTried} " +
                          $"forceAttempted={forceAttempted} forcePlans={forceOrderedPlanCount} " +
                          $"forceOscFallback={forceUsedOscillationFallback}");
            // Passing null asks for the bonus without a specific ship, and it is printed as the
            // match-wide value; each ship below gets its own per-ship bonus.
            sb.AppendLine($"commitFormationBonus(active)={match.GetCommitFormationAttackBonus(null)}");

            // Allies and enemies are chosen by faction, and any faction other than Blue is treated
            // as Red here.
            IReadOnlyDictionary<Vector2Int, ILogicSector> allies =
                faction == Faction.Blue ? match.ShipPositionsBlue : match.ShipPositionsRed;
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemies =
                faction == Faction.Blue ? match.ShipPositionsRed : match.ShipPositionsBlue;

            // With no allied entries there is nothing to scan, so the report ends after the header
            // lines.
            if (allies == null || allies.Count == 0)
            {
                sb.AppendLine("allies=0 (nessuna nave viva).");
                return sb.ToString().TrimEnd();
            }

            int alive = 0;
            int withCommitActions = 0;
            int potentialOnly = 0;
            int rawGeometryOnly = 0;

            foreach (var ship in allies.Values)
            {
                // Only entries that hold a ship of the requested faction count as alive; empty
                // sectors and foreign ships are skipped without a report line.
                if (ship == null || ship.ShipInSector == ShipType.None || ship.ShipFaction != faction)
                    continue;

                alive++;
                // Both bonuses are computed per ship so that the two ForCommit queries below can
                // be compared, since the only argument that differs between them is the bonus.
                int commitBonus = match.GetCommitFormationAttackBonus(ship);
                int potentialBonus = match.GetPotentialFormationAttackBonus(ship);

                LegalMoveFilter.GetMoves(ship, match.GridMap, faction, allies, enemies, match.MotherCheck,
                    commitBonus, LegalMoveFilterMode.ForCommit, out var commitMoves, out var commitAttacks);
                LegalMoveFilter.GetMoves(ship, match.GridMap, faction, allies, enemies, match.MotherCheck,
                    potentialBonus, LegalMoveFilterMode.ForCommit, out var potentialMoves, out var potentialAttacks);
                // The third query uses RawGeometry mode with a zero bonus, as a baseline against
                // the two ForCommit queries.
                LegalMoveFilter.GetMoves(ship, match.GridMap, faction, allies, enemies, match.MotherCheck,
                    0, LegalMoveFilterMode.RawGeometry, out var rawMoves, out var rawAttacks);

                // A null list counts as zero, so a query that yields no list does not throw here.
                int commitMoveCount = commitMoves?.Count ?? 0;
                int commitAttackCount = commitAttacks?.Count ?? 0;
                int potentialMoveCount = potentialMoves?.Count ?? 0;
                int potentialAttackCount = potentialAttacks?.Count ?? 0;
                int rawMoveCount = rawMoves?.Count ?? 0;
                int rawAttackCount = rawAttacks?.Count ?? 0;

                // Each ship lands in at most one bucket, the first level with any option. A ship
                // with 0+0 under the commit bonus but one move under the potential bonus counts as
                // potentialOnly. Ships with nothing at any level add to alive only.
                if (commitMoveCount + commitAttackCount > 0)
                    withCommitActions++;
                else if (potentialMoveCount + potentialAttackCount > 0)
                    potentialOnly++;
                else if (rawMoveCount + rawAttackCount > 0)
                    rawGeometryOnly++;

                // Counts print as moves+attacks: raw=3+1 means three moves and one attack from the
                // raw query.
                sb.AppendLine($"ship {ship.ShipInSector}@{FormatCoord(ship)} " +
                              $"raw={rawMoveCount}+{rawAttackCount} forCommit(commitBonus={commitBonus})={commitMoveCount}+{commitAttackCount} " +
                              $"forCommit(potentialBonus={potentialBonus})={potentialMoveCount}+{potentialAttackCount}");

                // Only the first attack in the list is sampled. It is checked with the commit
                // bonus and, when the potential bonus differs, with that bonus too, so the report
                // shows whether the bonus changes the gate verdict.
                if (commitAttackCount > 0 && commitAttacks[0] != null)
                {
                    var target = commitAttacks[0];
                    AppendAttackSample(sb, match, ship, target, faction, commitBonus, "commitBonus");
                    if (potentialBonus != commitBonus)
                        AppendAttackSample(sb, match, ship, target, faction, potentialBonus, "potentialBonus");
                }
                else if (potentialAttackCount > 0 && potentialAttacks[0] != null && commitAttackCount == 0)
                {
                    // With no commit attacks, the first attack found only under the potential
                    // bonus is sampled instead, labelled potentialOnly.
                    AppendAttackSample(sb, match, ship, potentialAttacks[0], faction, potentialBonus, "potentialOnly");
                }

                // Moves are sampled the same way as attacks and independently of them, so a ship
                // line can be followed by up to three sample lines.
                if (commitMoveCount > 0 && commitMoves[0] != null)
                    AppendMoveSample(sb, match, ship, commitMoves[0], faction, "commitBonus");
                else if (potentialMoveCount > 0 && potentialMoves[0] != null && commitMoveCount == 0)
                    AppendMoveSample(sb, match, ship, potentialMoves[0], faction, "potentialOnly");
            }

            // alive minus the three buckets gives the number of ships with no option at any level,
            // e.g. alive=4 with 1, 1 and 0 in the buckets leaves 2 such ships.
            sb.AppendLine($"summary alive={alive} withCommitActions={withCommitActions} " +
                          $"potentialOnly={potentialOnly} rawGeometryOnly={rawGeometryOnly}");
            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Runs the attack gate twice for one attacker and target, first as melee (false) and then
        /// as remote (true), using the given formation bonus and an empty formation plan. Both
        /// verdicts and their reasons are appended on one indented line.
        /// </summary>
        private static void AppendAttackSample(
            StringBuilder sb,
            MatchManager match,
            ILogicSector attacker,
            ILogicSector target,
            Faction faction,
            int formationBonus,
            string label)
        {
            // The fleets are looked up again from match rather than passed in, using the same
            // Blue/Red choice as Format.
            IReadOnlyDictionary<Vector2Int, ILogicSector> allies =
                faction == Faction.Blue ? match.ShipPositionsBlue : match.ShipPositionsRed;
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemies =
                faction == Faction.Blue ? match.ShipPositionsRed : match.ShipPositionsBlue;

            bool meleeOk = MotherCheckCommitGate.CanCommitAttack(match.IsMotherCheckActive, attacker, target, faction,
                match.GridMap, allies, enemies, false, formationBonus,
                default(FormationManager.FormationMovementPlan), out string meleeReason);
            bool remoteOk = MotherCheckCommitGate.CanCommitAttack(match.IsMotherCheckActive, attacker, target, faction,
                match.GridMap, allies, enemies, true, formationBonus,
                default(FormationManager.FormationMovementPlan), out string remoteReason);

            // The target is never null here, because the callers sample only non-null list
            // entries.
            sb.AppendLine($"  sampleAttack[{label}] → {target.ShipInSector}@{FormatCoord(target)} " +
                          $"melee={(meleeOk ? "OK" : "NO")} {meleeReason} | remote={(remoteOk ? "OK" : "NO")} {remoteReason}");
        }

        /// <summary>
        /// Checks one destination through the move gate with an empty formation plan and appends
        /// the verdict and the reason as one indented line.
        /// </summary>
        private static void AppendMoveSample(
            StringBuilder sb,
            MatchManager match,
            ILogicSector ship,
            ILogicSector dest,
            Faction faction,
            string label)
        {
            IReadOnlyDictionary<Vector2Int, ILogicSector> allies =
                faction == Faction.Blue ? match.ShipPositionsBlue : match.ShipPositionsRed;
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemies =
                faction == Faction.Blue ? match.ShipPositionsRed : match.ShipPositionsBlue;

            bool ok = MotherCheckCommitGate.CanCommitMove(match.IsMotherCheckActive, ship, dest, faction,
                match.GridMap, allies, enemies, default(FormationManager.FormationMovementPlan), out string reason);

            sb.AppendLine($"  sampleMove[{label}] → {FormatCoord(dest)} {(ok ? "OK" : "NO")} {reason}");
        }

        /// <summary>
        /// Formats a sector as its chess-style label followed by its axial coordinates in
        /// parentheses; a null sector prints "?".
        /// </summary>
        private static string FormatCoord(ILogicSector sector)
        {
            if (sector == null)
                return "?";

            Vector2Int ax = sector.AxialCoords;
            // Without a chess-style label the axial pair takes its place, so axial (3,-2) prints
            // as "3,-2(3,-2)", while label "b4" gives "b4(3,-2)".
            string label = string.IsNullOrEmpty(sector.CoordinateScacchistica)
                ? $"{ax.x},{ax.y}"
                : sector.CoordinateScacchistica;
            return $"{label}({ax.x},{ax.y})";
        }
    }
}
