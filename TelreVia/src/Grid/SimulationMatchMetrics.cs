/*
 * Accumulates counters for one simulated match and renders them as a multi-line text report.
 * During play, callers feed it through the Record methods. RecordExecutedAction updates
 * per-faction stats and per-type dictionaries and remembers the last attacker type.
 * RecordMotherVictory reads that attacker type to credit a combat kill, so the victory has to be
 * recorded after the deciding attack. CaptureFleetSnapshot reads the final fleets from
 * MatchManager, and BuildSummary only reads the accumulated state. No member clears the counters,
 * so an instance keeps accumulating from its creation.
 */
using TelreVia.Ship;
using TelreVia.Sector;
using TelreVia.Logic;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TelreVia.Grid
{
    /// <summary>Contatori aggregati per tuning IA e simmetria RED/BLUE.</summary>
    public sealed class SimulationMatchMetrics
    {
        /// <summary>Corpo nave rilevato nel simulatore (snapshot fine partita).</summary>
        public struct FleetSnapshot
        {
            public int Drones;
            public int Bombers;
            public int Mothers;
            public int OtherShips;
            /// <summary>
            /// Total adds the four buckets, and BuildFleetSnapshot puts every occupied sector into
            /// exactly one of them.
            /// </summary>
            public int Total => Drones + Bombers + Mothers + OtherShips;
        }

        public struct BoardEvalSample
        {
            /// <summary>
            /// This is one row per recorded evaluation. A one-sided record fills the other side's
            /// field with that side's last known value.
            /// </summary>
            public int Turn;
            public int RedEval;
            public int BlueEval;
        }

        /// <summary>Statistiche per fazione.</summary>
        public struct FactionActionStats
        {
            /// <summary>
            /// Attacks and FormationAttacks never overlap, and neither do Moves and FormationMoves,
            /// because each recorded action increments exactly one of the four.
            /// </summary>
            public int Attacks;
            public int Moves;
            public int FormationAttacks;
            public int FormationMoves;
            public int DronePromotions;
            public int PromotionChosenOverAttack;
            public int AttacksOnNearPromotionDrones;
            public int BomberAttacksOnMother;
        }

        /// <summary>
        /// Gets one entry per RecordBoardEval call or per accepted RecordBoardEvalSide call, so its
        /// count can differ from the per-side sample counts.
        /// </summary>
        private readonly List<BoardEvalSample> _boardEvalSamples = new List<BoardEvalSample>();
        /// <summary>
        /// The per-type maps only gain a key when it is first incremented, and ShipType.None is
        /// never stored. That is why the Get methods read through GetCount, which returns 0 for a
        /// missing key.
        /// </summary>
        private readonly Dictionary<ShipType, int> _destroyedByType = new Dictionary<ShipType, int>();
        private readonly Dictionary<ShipType, int> _movesByActorType = new Dictionary<ShipType, int>();
        private readonly Dictionary<ShipType, int> _attacksByActorType = new Dictionary<ShipType, int>();
        private readonly Dictionary<ShipType, int> _attacksOnMotherByActorType = new Dictionary<ShipType, int>();

        /// <summary>
        /// These are mutable structs kept as fields so that GetStats can return them by ref and
        /// increments land in place. RedActions and BlueActions return copies.
        /// </summary>
        private FactionActionStats _redActions;
        private FactionActionStats _blueActions;

        /// <summary>Turni completati.</summary>
        public int TurnsCompleted { get; private set; }
        /// <summary>Statistiche azioni RED nella partita.</summary>
        public FactionActionStats RedActions => _redActions;
        /// <summary>Statistiche azioni BLUE nella partita.</summary>
        public FactionActionStats BlueActions => _blueActions;
        /// <summary>Snapshot flotta RED a fine partita.</summary>
        public FleetSnapshot RedFleetEnd { get; private set; }
        /// <summary>Snapshot flotta BLUE a fine partita.</summary>
        public FleetSnapshot BlueFleetEnd { get; private set; }

        /// <summary>
        /// BoardEvalSampleCount counts rows, while the Red and Blue counts count samples per side.
        /// A combined RecordBoardEval adds one row and one sample to each side.
        /// </summary>
        public int BoardEvalSampleCount => _boardEvalSamples.Count;
        public int RedEvalSampleCount { get; private set; }
        public int BlueEvalSampleCount { get; private set; }
        public int LastRedEval { get; private set; }
        public int LastBlueEval { get; private set; }
        /// <summary>
        /// The sums are long, which leaves room beyond the int range when many evaluations are
        /// added before averaging.
        /// </summary>
        public long RedEvalSum { get; private set; }
        public long BlueEvalSum { get; private set; }
        public IReadOnlyDictionary<ShipType, int> DestroyedByType => _destroyedByType;
        public IReadOnlyDictionary<ShipType, int> MovesByActorType => _movesByActorType;
        public IReadOnlyDictionary<ShipType, int> AttacksByActorType => _attacksByActorType;
        public IReadOnlyDictionary<ShipType, int> AttacksOnMotherByActorType => _attacksOnMotherByActorType;
        /// <summary>
        /// Set on every recorded attack, whatever its outcome. RecordMotherVictory copies this
        /// attacker type as the Mother's killer.
        /// </summary>
        public ShipType? LastCommittedAttackerType { get; private set; }
        public ShipType? LastCommittedTargetType { get; private set; }

        /// <summary>Scacco matto della Mother (autodistruzione a 0 celle libere).</summary>
        public int MotherCheckmateCount { get; private set; }
        /// <summary>Mother distrutta in combattimento (una partita al massimo).</summary>
        public int MotherCombatKillCount { get; private set; }
        /// <summary>Chi ha distrutto la Mother in combattimento, se applicabile.</summary>
        public ShipType? MotherKillerShipType { get; private set; }

        public void RecordTurnCompleted()
        {
            TurnsCompleted++;
        }

        /// <summary>
        /// Records both sides at once: it updates both last values and sums, adds one to each side
        /// count, and appends a single row.
        /// </summary>
        public void RecordBoardEval(int turn, int redEval, int blueEval)
        {
            LastRedEval = redEval;
            LastBlueEval = blueEval;
            RedEvalSum += redEval;
            BlueEvalSum += blueEval;
            RedEvalSampleCount++;
            BlueEvalSampleCount++;
            _boardEvalSamples.Add(new BoardEvalSample
            {
                Turn = turn,
                RedEval = redEval,
                BlueEval = blueEval,
            });
        }

        /// <summary>
        /// Updates one side only, and a faction other than Red or Blue is ignored with no row
        /// added. The appended row pairs the new value with the other side's last value, which is 0
        /// until that side is first recorded. For example, Red 10 and then Blue -4 at turn 1 give
        /// the rows (1, 10, 0) and (1, 10, -4).
        /// </summary>
        public void RecordBoardEvalSide(int turn, Faction faction, int eval)
        {
            if (faction == Faction.Red)
            {
                LastRedEval = eval;
                RedEvalSum += eval;
                RedEvalSampleCount++;
            }
            else if (faction == Faction.Blue)
            {
                LastBlueEval = eval;
                BlueEvalSum += eval;
                BlueEvalSampleCount++;
            }
            else
            {
                return;
            }

            _boardEvalSamples.Add(new BoardEvalSample
            {
                Turn = turn,
                RedEval = LastRedEval,
                BlueEval = LastBlueEval,
            });
        }

        public void RecordExecutedAction(
            Faction faction,
            bool isAttack,
            bool isFormationAttack,
            bool isFormationMove,
            bool promotionChosenOverAttack,
            ShipType actorTypeBefore,
            ShipType actorTypeAfter,
            ShipType? targetType,
            bool targetWasNearPromotionDrone)
        {
            // This overload has no commit result and forwards default(MatchCommitResult) as the
            // last argument.
            RecordExecutedAction(
                faction,
                isAttack,
                isFormationAttack,
                isFormationMove,
                promotionChosenOverAttack,
                actorTypeBefore,
                actorTypeAfter,
                targetType,
                targetWasNearPromotionDrone,
                default);
        }

        /// <summary>
        /// Branches on isAttack. An attack increments one of Attacks or FormationAttacks and the
        /// per-type attack counter, plus the Mother counters when the target is the Mother. A move
        /// increments one of Moves or FormationMoves and the per-type move counter. The promotion
        /// counters are updated in both branches. Destroyed counts change only through a commit
        /// result that reports a committed attack.
        /// </summary>
        public void RecordExecutedAction(
            Faction faction,
            bool isAttack,
            bool isFormationAttack,
            bool isFormationMove,
            bool promotionChosenOverAttack,
            ShipType actorTypeBefore,
            ShipType actorTypeAfter,
            ShipType? targetType,
            bool targetWasNearPromotionDrone,
            MatchCommitResult commitResult)
        {
            // The ref local makes the increments below write into _redActions or _blueActions
            // rather than into a copy.
            ref FactionActionStats stats = ref GetStats(faction);
            if (isAttack)
            {
                if (isFormationAttack)
                    stats.FormationAttacks++;
                else
                    stats.Attacks++;

                IncrementCount(_attacksByActorType, actorTypeBefore);
                // A null targetType never equals Mother, so an unknown target skips the Mother
                // counters.
                if (targetType == ShipType.Mother)
                {
                    IncrementCount(_attacksOnMotherByActorType, actorTypeBefore);
                    if (actorTypeBefore == ShipType.Bomber)
                        stats.BomberAttacksOnMother++;
                }

                if (targetWasNearPromotionDrone)
                    stats.AttacksOnNearPromotionDrones++;

                // These are set before the destruction check, so RecordMotherVictory sees the most
                // recent attacker even when that attack destroyed nothing.
                LastCommittedAttackerType = actorTypeBefore;
                LastCommittedTargetType = targetType;
                // Only committed attack results go on to destruction counting, which also requires
                // the AttackDestroyed kind.
                if (commitResult.IsCommitted && commitResult.IsAttack)
                    RecordDestructionsFromAttack(commitResult, targetType);
            }
            else
            {
                if (isFormationMove)
                    stats.FormationMoves++;
                else
                    stats.Moves++;

                IncrementCount(_movesByActorType, actorTypeBefore);
            }

            if (promotionChosenOverAttack)
                stats.PromotionChosenOverAttack++;

            // A promotion is detected from the before and after types alone, separately from
            // promotionChosenOverAttack, and only Drone→Bomber counts.
            if (actorTypeBefore == ShipType.Drone && actorTypeAfter == ShipType.Bomber)
                stats.DronePromotions++;
        }

        /// <summary>Registra la fine della Mother: scacco matto o distruzione in combattimento.</summary>
        public void RecordMotherVictory(VictoryReason? reason)
        {
            // A null reason records nothing. A checkmate sets its count to 1, clears the killer
            // and adds a destroyed Mother. A combat kill sets its count to 1 and takes the last
            // recorded attacker as the killer, with no change to the destroyed counts here. Both
            // counts are assigned rather than incremented.
            if (!reason.HasValue)
                return;

            if (reason.Value == VictoryReason.MotherCheckmate)
            {
                MotherCheckmateCount = 1;
                MotherKillerShipType = null;
                IncrementDestroyed(ShipType.Mother);
            }
            else if (reason.Value == VictoryReason.MotherDestroyedInCombat)
            {
                MotherCombatKillCount = 1;
                MotherKillerShipType = LastCommittedAttackerType;
            }
        }

        /// <summary>Legge le flotte finali da MatchManager.</summary>
        public void CaptureFleetSnapshot(MatchManager matchManager)
        {
            // A null manager leaves the earlier snapshots in place, which are all zeros if no
            // snapshot was ever captured.
            if (matchManager == null) return;
            RedFleetEnd = BuildFleetSnapshot(matchManager.ShipPositionsRed);
            BlueFleetEnd = BuildFleetSnapshot(matchManager.ShipPositionsBlue);
        }

        public int GetDestroyedCount(ShipType type)
        {
            return GetCount(_destroyedByType, type);
        }

        public int GetMovesByActorType(ShipType type)
        {
            return GetCount(_movesByActorType, type);
        }

        public int GetAttacksByActorType(ShipType type)
        {
            return GetCount(_attacksByActorType, type);
        }

        public int GetAttacksOnMotherByActorType(ShipType type)
        {
            return GetCount(_attacksOnMotherByActorType, type);
        }

        /// <summary>
        /// The report runs in this order: header, end reason, turns, evaluation averages (only when
        /// at least one row exists), the three per-type lines, the Mother ending lines, and then
        /// the Red and Blue blocks, each preceded by a blank line.
        /// </summary>
        public string BuildSummary(string endReason)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== Simulazione — metriche tuning (Fase 5–6) ===");
            sb.AppendLine($"Esito: {endReason}");
            sb.AppendLine($"Turni completati: {TurnsCompleted}");
            if (BoardEvalSampleCount > 0)
            {
                // The averages check each side's count separately, because one side can have no
                // samples while rows exist for the other. For example, a Red sum of 300 over 4
                // samples gives an average of 75, and F0 prints it as a whole number.
                double avgRed = RedEvalSampleCount > 0 ? (double)RedEvalSum / RedEvalSampleCount : 0;
                double avgBlue = BlueEvalSampleCount > 0 ? (double)BlueEvalSum / BlueEvalSampleCount : 0;
                sb.AppendLine(
                    $"BoardEval: samples={BoardEvalSampleCount} " +
                    $"(R={RedEvalSampleCount}/B={BlueEvalSampleCount}), " +
                    $"avg Red={avgRed:F0}, avg Blue={avgBlue:F0}, " +
                    $"last Red={LastRedEval}, last Blue={LastBlueEval}");
            }
            sb.AppendLine(FormatDestroyedLine());
            sb.AppendLine(FormatMovesByTypeLine());
            sb.AppendLine(FormatAttacksOnMotherLine());
            if (MotherCheckmateCount > 0)
                sb.AppendLine("Mother: scacco matto (autodistruzione)");
            if (MotherCombatKillCount > 0)
                sb.AppendLine($"Mother: distrutta in combattimento da {MotherKillerShipType?.ToString() ?? "?"}");
            sb.AppendLine();
            AppendFactionSummary(sb, "Red", _redActions, RedFleetEnd);
            sb.AppendLine();
            AppendFactionSummary(sb, "Blue", _blueActions, BlueFleetEnd);
            return sb.ToString();
        }

        /// <summary>
        /// Lists the seven ship types by name, with 0 for types that have no entry. A ShipType not
        /// named here is not shown, even if it has counts.
        /// </summary>
        public string FormatDestroyedLine()
        {
            return
                $"Distrutte: Drone={GetDestroyedCount(ShipType.Drone)}, " +
                $"Bomber={GetDestroyedCount(ShipType.Bomber)}, " +
                $"Cruiser={GetDestroyedCount(ShipType.Cruiser)}, " +
                $"Destroyer={GetDestroyedCount(ShipType.Destroyer)}, " +
                $"Warp={GetDestroyedCount(ShipType.Warp)}, " +
                $"Flagship={GetDestroyedCount(ShipType.Flagship)}, " +
                $"Mother={GetDestroyedCount(ShipType.Mother)}";
        }

        public string FormatMovesByTypeLine()
        {
            return
                $"Mosse per tipo: Drone={GetMovesByActorType(ShipType.Drone)}, " +
                $"Bomber={GetMovesByActorType(ShipType.Bomber)}, " +
                $"Cruiser={GetMovesByActorType(ShipType.Cruiser)}, " +
                $"Destroyer={GetMovesByActorType(ShipType.Destroyer)}, " +
                $"Warp={GetMovesByActorType(ShipType.Warp)}, " +
                $"Flagship={GetMovesByActorType(ShipType.Flagship)}, " +
                $"Mother={GetMovesByActorType(ShipType.Mother)}";
        }

        public string FormatAttacksOnMotherLine()
        {
            return
                $"Attacchi→Mother: Drone={GetAttacksOnMotherByActorType(ShipType.Drone)}, " +
                $"Bomber={GetAttacksOnMotherByActorType(ShipType.Bomber)}, " +
                $"Cruiser={GetAttacksOnMotherByActorType(ShipType.Cruiser)}, " +
                $"Destroyer={GetAttacksOnMotherByActorType(ShipType.Destroyer)}, " +
                $"Warp={GetAttacksOnMotherByActorType(ShipType.Warp)}, " +
                $"Flagship={GetAttacksOnMotherByActorType(ShipType.Flagship)}, " +
                $"Mother={GetAttacksOnMotherByActorType(ShipType.Mother)}";
        }

        /// <summary>
        /// Only the primary target is credited, and only for AttackDestroyed. Escort sacrifices,
        /// knockbacks, absorbed hits and counterattacks add nothing here.
        /// </summary>
        private void RecordDestructionsFromAttack(MatchCommitResult commitResult, ShipType? primaryTarget)
        {
            if (!primaryTarget.HasValue || primaryTarget.Value == ShipType.None)
                return;

            if (commitResult.Kind == TargetCommitKind.AttackDestroyed)
                IncrementDestroyed(primaryTarget.Value);
        }

        private void IncrementDestroyed(ShipType type)
        {
            IncrementCount(_destroyedByType, type);
        }

        private static int GetCount(Dictionary<ShipType, int> map, ShipType type)
        {
            return map.TryGetValue(type, out int v) ? v : 0;
        }

        private static void IncrementCount(Dictionary<ShipType, int> map, ShipType type)
        {
            // None is skipped so it never becomes a key. For a new key, TryGetValue leaves current
            // at 0, so the first increment stores 1.
            if (type == ShipType.None) return;
            map.TryGetValue(type, out int current);
            map[type] = current + 1;
        }

        private static void AppendFactionSummary(StringBuilder sb, string label, FactionActionStats actions, FleetSnapshot fleet)
        {
            sb.AppendLine(
                $"[{label}] azioni: attacchi={actions.Attacks}, mosse={actions.Moves}, " +
                $"formazione att={actions.FormationAttacks}, formazione mov={actions.FormationMoves}");
            // nameof gives the literal "Bomber", which is the same Drone→Bomber promotion that
            // RecordExecutedAction counts.
            sb.AppendLine(
                $"[{label}] promozioni Drone→{nameof(ShipType.Bomber)}={actions.DronePromotions}, " +
                $"promozione scelta vs attacco={actions.PromotionChosenOverAttack}");
            sb.AppendLine(
                $"[{label}] attacchi a Drone in zona promozione={actions.AttacksOnNearPromotionDrones}, " +
                $"attacchi Bomber→Mother={actions.BomberAttacksOnMother}");
            sb.AppendLine(
                $"[{label}] flotta finale: drone={fleet.Drones}, bomber={fleet.Bombers}, " +
                $"mother={fleet.Mothers}, altro={fleet.OtherShips} (tot={fleet.Total})");
        }

        /// <summary>
        /// Counts ships across the values of the position map, ignoring the keys. A null map, null
        /// sectors and empty sectors add nothing, and any type other than Drone, Bomber or Mother
        /// goes into OtherShips.
        /// </summary>
        private static FleetSnapshot BuildFleetSnapshot(
            IReadOnlyDictionary<Vector2Int, ILogicSector> positions)
        {
            var snap = new FleetSnapshot();
            if (positions == null) return snap;

            foreach (var sector in positions.Values)
            {
                if (sector == null || sector.ShipInSector == ShipType.None)
                    continue;
                switch (sector.ShipInSector)
                {
                    case ShipType.Drone:
                        snap.Drones++;
                        break;
                    case ShipType.Bomber:
                        snap.Bombers++;
                        break;
                    case ShipType.Mother:
                        snap.Mothers++;
                        break;
                    default:
                        snap.OtherShips++;
                        break;
                }
            }

            return snap;
        }

        private ref FactionActionStats GetStats(Faction faction)
        {
            // Blue selects the Blue stats, and every other faction value selects the Red stats.
            return ref faction == Faction.Blue ? ref _blueActions : ref _redActions;
        }
    }
}
