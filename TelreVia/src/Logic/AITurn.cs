/*
 * Collects per-game headless match results into batch totals and turns them into a text balance
 * report with tuning suggestions, which it can also write to disk or to the Unity log. The caller
 * feeds each finished game to Add, then calls FinalizeAggregates, and only then reads the
 * averages, BuildReport, BuildSuggestions, SaveToUserTemp or LogToUnity. The averages stay at zero
 * until FinalizeAggregates runs, and BuildReport does not run it. Two static predicates at the end
 * decide whether an AI turn should drop its chosen move and keep only the attack.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TelreVia.Ship;
using TelreVia.Ship.Logic.Policy;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// One instance covers one batch. Add only increases its counters, and the averages are set
    /// only by FinalizeAggregates, which can be called again after more games are added.
    /// </summary>
    public sealed class BoardEvalBalanceReport
    {
        /// <summary>
        /// Raw sums kept as long so that many games can be added before FinalizeAggregates divides
        /// them into AvgTurns, AvgGameSeconds, AvgRedEval and AvgBlueEval.
        /// </summary>
        private long _turnSum;
        private long _gameMsSum;
        private long _redEvalSum;
        private long _blueEvalSum;
        /// <summary>
        /// The evaluation averages are divided by these sample counts, not by GamesCompleted,
        /// because one game can add many samples or none.
        /// </summary>
        private int _redEvalSamples;
        private int _blueEvalSamples;

        /// <summary>Ultimo EndReason visto (debug).</summary>
        public string LastEndReason { get; private set; } = string.Empty;

        /// <summary>
        /// Filled only for operational stalls that come with a non-empty board snapshot, kept in
        /// arrival order; both BuildReport and SaveToUserTemp read it.
        /// </summary>
        private readonly System.Collections.Generic.List<(int Seed, string EndReason, string BoardSnapshot)>
            _operationalStallDetails =
                new System.Collections.Generic.List<(int Seed, string EndReason, string BoardSnapshot)>();

        /// <summary>
        /// Set by the caller and only printed next to GamesCompleted; nothing here compares the
        /// two.
        /// </summary>
        public int GamesRequested { get; set; }
        public int GamesCompleted { get; private set; }
        public int RedWins { get; private set; }
        public int BlueWins { get; private set; }
        public int Draws { get; private set; }

        /// <summary>
        /// Numerator and denominator of EvalPredictionAccuracy; the denominator counts every game
        /// with a winner.
        /// </summary>
        public int EvalCorrectAtMidgame { get; private set; }
        public int DecisiveGamesWithMidEval { get; private set; }

        /// <summary>
        /// Written only by FinalizeAggregates; until it runs they read zero.
        /// </summary>
        public double AvgTurns { get; private set; }
        public double AvgGameSeconds { get; private set; }
        /// <summary>
        /// Taken from BatchWallMilliseconds when FinalizeAggregates runs, so the runner must set
        /// the milliseconds before that call.
        /// </summary>
        public double BatchWallSeconds { get; private set; }
        /// <summary>
        /// Durata *reale* del batch (Stopwatch wall-clock misurato dal runner), in ms.
        /// </summary>
        public long BatchWallMilliseconds { get; set; }
        public double AvgRedEval { get; private set; }
        public double AvgBlueEval { get; private set; }

        /// <summary>
        /// Keyword counts over EndReason text, so one game can raise several of these hints at
        /// once.
        /// </summary>
        public int MotherVictoryHints { get; private set; }
        public int PromotionHints { get; private set; }
        public int StallHints { get; private set; }
        /// <summary>Pareggi per blocco operativo AI (senza azioni / nessun commit), distinti da MaxTurns.</summary>
        public int OperationalStallHints { get; private set; }
        /// <summary>
        /// A game counts here only when its end reason contains both "limite" and "turni".
        /// </summary>
        public int TurnLimitHints { get; private set; }

        /// <summary>Mosse totali ordinate, sommate su tutte le partite del batch.</summary>
        public long TotalRedMoves { get; private set; }
        /// <summary>
        /// Move and attack totals are kept per faction; the promotion totals below combine both
        /// factions.
        /// </summary>
        public long TotalBlueMoves { get; private set; }
        /// <summary>Attacchi ordinati, sommati su tutte le partite.</summary>
        public long TotalRedAttacks { get; private set; }
        public long TotalBlueAttacks { get; private set; }
        /// <summary>Drone → Bomber, sommati su tutto il batch.</summary>
        public long TotalDronePromotions { get; private set; }
        /// <summary>
        /// Sum over both factions of the per-game figure reported by the metrics.
        /// </summary>
        public long TotalPromotionChosenOverAttack { get; private set; }
        /// <summary>
        /// Adds the per-game counts from the metrics, so this is a sum of counts rather than one
        /// per game.
        /// </summary>
        public int MotherCheckmateGames { get; private set; }
        public int MotherCombatKillGames { get; private set; }
        /// <summary>
        /// The killer tallies grow by one per game with a combat kill of the Mother, whatever that
        /// game's kill count was.
        /// </summary>
        public int MotherKillsByDrone { get; private set; }
        public int MotherKillsByBomber { get; private set; }
        public int MotherKillsByCruiser { get; private set; }
        public int MotherKillsByDestroyer { get; private set; }
        public int MotherKillsByWarp { get; private set; }
        public int MotherKillsByFlagship { get; private set; }
        public int MotherKillsByOther { get; private set; }

        /// <summary>
        /// Destroyed ships per type, summed over both factions and all games.
        /// </summary>
        public int DestroyedDrones { get; private set; }
        public int DestroyedBombers { get; private set; }
        public int DestroyedCruisers { get; private set; }
        public int DestroyedDestroyers { get; private set; }
        public int DestroyedWarps { get; private set; }
        public int DestroyedFlagships { get; private set; }
        public int DestroyedMothers { get; private set; }

        /// <summary>
        /// Moves per acting ship type, summed over both factions; BuildReport adds the seven for
        /// its total.
        /// </summary>
        public long MovesByDrone { get; private set; }
        public long MovesByBomber { get; private set; }
        public long MovesByCruiser { get; private set; }
        public long MovesByDestroyer { get; private set; }
        public long MovesByWarp { get; private set; }
        public long MovesByFlagship { get; private set; }
        public long MovesByMother { get; private set; }

        public long AttacksByDrone { get; private set; }
        public long AttacksByBomber { get; private set; }
        public long AttacksByCruiser { get; private set; }
        public long AttacksByDestroyer { get; private set; }
        public long AttacksByWarp { get; private set; }
        public long AttacksByFlagship { get; private set; }
        public long AttacksByMother { get; private set; }

        /// <summary>
        /// Attacks aimed at a Mother, split by the attacker's type.
        /// </summary>
        public long MotherAttacksByDrone { get; private set; }
        public long MotherAttacksByBomber { get; private set; }
        public long MotherAttacksByCruiser { get; private set; }
        public long MotherAttacksByDestroyer { get; private set; }
        public long MotherAttacksByWarp { get; private set; }
        public long MotherAttacksByFlagship { get; private set; }
        public long MotherAttacksByMother { get; private set; }
        /// <summary>Radice dei log azioni per-partita (file actions-seedN-gM.txt) del batch corrente.</summary>
        public string ActionLogsDirectory { get; set; }
        /// <summary>Cartella <c>pgn/</c> sotto i log azioni del batch (una <c>.spgn</c> per partita conclusa).</summary>
        public string PgnArchiveDirectory { get; set; }

        /// <summary>CSV profiling turno (tutte le partite turn-driven concluse del batch).</summary>
        public string TurnPerfCsvPath { get; set; }

        /// <summary>
        /// Folds one finished game into the batch. It updates counters only; averages wait for
        /// FinalizeAggregates.
        /// </summary>
        public void Add(HeadlessMatchResult result)
        {
            // A null result is skipped entirely and does not raise GamesCompleted.
            if (result == null) return;

            GamesCompleted++;
            _turnSum += result.Turns;
            // Negative elapsed times are clamped to zero so they cannot lower the average game
            // time.
            _gameMsSum += Math.Max(0L, result.ElapsedMilliseconds);
            // The first non-empty CSV path seen is kept; later games do not replace it.
            if (string.IsNullOrEmpty(TurnPerfCsvPath) && !string.IsNullOrEmpty(result.TurnPerfCsvPath))
                TurnPerfCsvPath = result.TurnPerfCsvPath;

            // Conteggio vincitori; senza vincitore la partita conta come pareggio.
            if (result.Winner == Faction.Red)
                RedWins++;
            else if (result.Winner == Faction.Blue)
                BlueWins++;
            else
                Draws++;

            // Without metrics the game still counts toward wins, turns and end-reason hints but
            // adds nothing to evaluations, actions, kills or Mother outcomes.
            if (result.Metrics != null)
            {
                // Evaluation sums are taken only with samples, so the sum and its sample count
                // always grow together.
                if (result.Metrics.RedEvalSampleCount > 0)
                {
                    _redEvalSum += result.Metrics.RedEvalSum;
                    _redEvalSamples += result.Metrics.RedEvalSampleCount;
                }

                if (result.Metrics.BlueEvalSampleCount > 0)
                {
                    _blueEvalSum += result.Metrics.BlueEvalSum;
                    _blueEvalSamples += result.Metrics.BlueEvalSampleCount;
                }

                TotalRedMoves += result.Metrics.RedActions.Moves;
                TotalBlueMoves += result.Metrics.BlueActions.Moves;
                TotalRedAttacks += result.Metrics.RedActions.Attacks;
                TotalBlueAttacks += result.Metrics.BlueActions.Attacks;
                TotalDronePromotions += result.Metrics.RedActions.DronePromotions + result.Metrics.BlueActions.DronePromotions;
                TotalPromotionChosenOverAttack += result.Metrics.RedActions.PromotionChosenOverAttack + result.Metrics.BlueActions.PromotionChosenOverAttack;
                DestroyedDrones += result.Metrics.GetDestroyedCount(ShipType.Drone);
                DestroyedBombers += result.Metrics.GetDestroyedCount(ShipType.Bomber);
                DestroyedCruisers += result.Metrics.GetDestroyedCount(ShipType.Cruiser);
                DestroyedDestroyers += result.Metrics.GetDestroyedCount(ShipType.Destroyer);
                DestroyedWarps += result.Metrics.GetDestroyedCount(ShipType.Warp);
                DestroyedFlagships += result.Metrics.GetDestroyedCount(ShipType.Flagship);
                DestroyedMothers += result.Metrics.GetDestroyedCount(ShipType.Mother);

                MovesByDrone += result.Metrics.GetMovesByActorType(ShipType.Drone);
                MovesByBomber += result.Metrics.GetMovesByActorType(ShipType.Bomber);
                MovesByCruiser += result.Metrics.GetMovesByActorType(ShipType.Cruiser);
                MovesByDestroyer += result.Metrics.GetMovesByActorType(ShipType.Destroyer);
                MovesByWarp += result.Metrics.GetMovesByActorType(ShipType.Warp);
                MovesByFlagship += result.Metrics.GetMovesByActorType(ShipType.Flagship);
                MovesByMother += result.Metrics.GetMovesByActorType(ShipType.Mother);

                AttacksByDrone += result.Metrics.GetAttacksByActorType(ShipType.Drone);
                AttacksByBomber += result.Metrics.GetAttacksByActorType(ShipType.Bomber);
                AttacksByCruiser += result.Metrics.GetAttacksByActorType(ShipType.Cruiser);
                AttacksByDestroyer += result.Metrics.GetAttacksByActorType(ShipType.Destroyer);
                AttacksByWarp += result.Metrics.GetAttacksByActorType(ShipType.Warp);
                AttacksByFlagship += result.Metrics.GetAttacksByActorType(ShipType.Flagship);
                AttacksByMother += result.Metrics.GetAttacksByActorType(ShipType.Mother);

                MotherAttacksByDrone += result.Metrics.GetAttacksOnMotherByActorType(ShipType.Drone);
                MotherAttacksByBomber += result.Metrics.GetAttacksOnMotherByActorType(ShipType.Bomber);
                MotherAttacksByCruiser += result.Metrics.GetAttacksOnMotherByActorType(ShipType.Cruiser);
                MotherAttacksByDestroyer += result.Metrics.GetAttacksOnMotherByActorType(ShipType.Destroyer);
                MotherAttacksByWarp += result.Metrics.GetAttacksOnMotherByActorType(ShipType.Warp);
                MotherAttacksByFlagship += result.Metrics.GetAttacksOnMotherByActorType(ShipType.Flagship);
                MotherAttacksByMother += result.Metrics.GetAttacksOnMotherByActorType(ShipType.Mother);

                MotherCheckmateGames += result.Metrics.MotherCheckmateCount;
                MotherCombatKillGames += result.Metrics.MotherCombatKillCount;
                // The killer type is tallied once per game that had at least one combat kill of
                // the Mother.
                if (result.Metrics.MotherCombatKillCount > 0)
                    TallyMotherKiller(result.Metrics.MotherKillerShipType);
            }

            // Any winner makes the game decisive; draws never enter the prediction ratio.
            if (result.Winner.HasValue)
            {
                DecisiveGamesWithMidEval++;
                if (result.EvalFavoredWinnerAtMidgame)
                    EvalCorrectAtMidgame++;
            }

            // A null end reason becomes empty, so every IndexOf below simply finds nothing.
            var end = result.EndReason ?? string.Empty;
            LastEndReason = end;

            // I tag testuali ("Mother", "scacco", "promozione", "turni") possono trovarsi in
            // qualunque punto del motivo: si cerca ovunque, senza distinzione di maiuscole.
            if (end.IndexOf("Mother", StringComparison.OrdinalIgnoreCase) >= 0 ||
                end.IndexOf("checkmate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                end.IndexOf("scacco", StringComparison.OrdinalIgnoreCase) >= 0)
                MotherVictoryHints++;
            // Searching for the prefix "promoz" matches any word beginning with it.
            if (end.IndexOf("promoz", StringComparison.OrdinalIgnoreCase) >= 0)
                PromotionHints++;

            // Operational stall and turn limit are checked independently, so one reason can match
            // both.
            var operationalStall = end.IndexOf("Stallo operativo", StringComparison.OrdinalIgnoreCase) >= 0;
            var turnLimit = end.IndexOf("limite", StringComparison.OrdinalIgnoreCase) >= 0
                            && end.IndexOf("turni", StringComparison.OrdinalIgnoreCase) >= 0;

            // Stall details need a non-empty snapshot; without one the hint is still counted.
            if (operationalStall)
            {
                OperationalStallHints++;
                if (!string.IsNullOrEmpty(result.BoardSnapshot))
                    _operationalStallDetails.Add((result.Seed, end, result.BoardSnapshot));
            }

            if (turnLimit)
                TurnLimitHints++;

            // StallHints counts each game once even if it matches several tests. Example: "Stallo
            // operativo, limite turni" adds one to OperationalStallHints, one to TurnLimitHints
            // and one to StallHints.
            if (operationalStall || turnLimit || end.IndexOf("Pareggio", StringComparison.OrdinalIgnoreCase) >= 0)
                StallHints++;
        }

        /// <summary>
        /// A missing killer type, or any type not listed below such as Mother, goes to
        /// MotherKillsByOther.
        /// </summary>
        private void TallyMotherKiller(ShipType? killer)
        {
            if (!killer.HasValue)
            {
                MotherKillsByOther++;
                return;
            }

            switch (killer.Value)
            {
                case ShipType.Drone: MotherKillsByDrone++; break;
                case ShipType.Bomber: MotherKillsByBomber++; break;
                case ShipType.Cruiser: MotherKillsByCruiser++; break;
                case ShipType.Destroyer: MotherKillsByDestroyer++; break;
                case ShipType.Warp: MotherKillsByWarp++; break;
                case ShipType.Flagship: MotherKillsByFlagship++; break;
                default: MotherKillsByOther++; break;
            }
        }

        /// <summary>
        /// Turns the sums into averages, with zero for an empty batch or no samples. Example: 450
        /// turns and 90000 ms over 3 games give AvgTurns 150 and AvgGameSeconds 30.
        /// </summary>
        public void FinalizeAggregates()
        {
            AvgTurns = GamesCompleted > 0 ? (double)_turnSum / GamesCompleted : 0;
            AvgGameSeconds = GamesCompleted > 0 ? _gameMsSum / 1000.0 / GamesCompleted : 0;
            BatchWallSeconds = BatchWallMilliseconds / 1000.0;
            AvgRedEval = _redEvalSamples > 0 ? (double)_redEvalSum / _redEvalSamples : 0;
            AvgBlueEval = _blueEvalSamples > 0 ? (double)_blueEvalSum / _blueEvalSamples : 0;
        }

        /// <summary>Predizione: "E a metà partita favorisce il poi vincitore" vs risultato finale.</summary>
        public double EvalPredictionAccuracy =>
            DecisiveGamesWithMidEval > 0
                ? (double)EvalCorrectAtMidgame / DecisiveGamesWithMidGameSafe()
                : 0;

        /// <summary>
        /// Denominator floored at 1; EvalPredictionAccuracy returns 0 with no decisive games.
        /// Example: 5 correct out of 8 decisive gives 0.625, printed as 63%.
        /// </summary>
        private int DecisiveGamesWithMidGameSafe() => Math.Max(1, DecisiveGamesWithMidEval);

        /// <summary>
        /// Builds the report text from the current counters, so FinalizeAggregates must run first
        /// or every average reads zero. After the fixed statistics come the ship catalog summary,
        /// any stall details and the suggestion list.
        /// </summary>
        public string BuildReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== BoardEval — report bilanciamento (headless batch) ===");
            sb.AppendLine($"Partite: {GamesCompleted}/{GamesRequested}");
            if (!string.IsNullOrEmpty(ActionLogsDirectory))
                sb.AppendLine("Log azioni (sidecar): " + ActionLogsDirectory);
            if (!string.IsNullOrEmpty(PgnArchiveDirectory))
                sb.AppendLine("Archivio PGN: " + PgnArchiveDirectory);
            if (!string.IsNullOrEmpty(TurnPerfCsvPath))
                sb.AppendLine("Turn perf CSV: " + TurnPerfCsvPath);
            sb.AppendLine($"Vittorie Red={RedWins}, Blue={BlueWins}, Pareggi={Draws}");
            sb.AppendLine($"Turni medi: {AvgTurns:F1}");
            sb.AppendLine($"Tempo medio/partita: {AvgGameSeconds:F1}s " +
                          $"(wall batch: {BatchWallSeconds:F1}s)");
            sb.AppendLine($"BoardEval medio (tutti i sample): Red={AvgRedEval:F0}, Blue={AvgBlueEval:F0}");
            sb.AppendLine($"Predizione a metà partita (E migliore → vincitore): " +
                          $"{EvalCorrectAtMidgame}/{DecisiveGamesWithMidEval} " +
                          $"({EvalPredictionAccuracy * 100:F0}%)");
            sb.AppendLine($"Esiti (hint testo): Mother/scacco≈{MotherVictoryHints}, " +
                          $"promozione≈{PromotionHints}, stalloOp≈{OperationalStallHints}, " +
                          $"limiteTurni≈{TurnLimitHints}");
            sb.AppendLine($"Azioni: mosse R/B={TotalRedMoves}/{TotalBlueMoves}, " +
                          $"attacchi R/B={TotalRedAttacks}/{TotalBlueAttacks}, " +
                          $"promo Drone→Bomber={TotalDronePromotions} " +
                          $"(scelte promo-vs-atk={TotalPromotionChosenOverAttack})");
            // Summed as int and widened to long when passed to AvgPerGame.
            var totalDestroyed = DestroyedDrones + DestroyedBombers + DestroyedCruisers
                + DestroyedDestroyers + DestroyedWarps + DestroyedFlagships + DestroyedMothers;
            sb.AppendLine($"Distrutte totali={totalDestroyed} (media/partita={AvgPerGame(totalDestroyed):F1})");
            sb.AppendLine($"Distrutte (tot) per tipo: Drone={DestroyedDrones}, Bomber={DestroyedBombers}, " +
                          $"Cruiser={DestroyedCruisers}, Destroyer={DestroyedDestroyers}, " +
                          $"Warp={DestroyedWarps}, Flagship={DestroyedFlagships}, Mother={DestroyedMothers}");
            sb.AppendLine($"Distrutte medie/partita per tipo: Drone={AvgPerGame(DestroyedDrones):F1}, " +
                          $"Bomber={AvgPerGame(DestroyedBombers):F1}, " +
                          $"Cruiser={AvgPerGame(DestroyedCruisers):F1}, " +
                          $"Destroyer={AvgPerGame(DestroyedDestroyers):F1}, " +
                          $"Warp={AvgPerGame(DestroyedWarps):F1}, " +
                          $"Flagship={AvgPerGame(DestroyedFlagships):F1}, " +
                          $"Mother={AvgPerGame(DestroyedMothers):F1}");

            var totalMoves = MovesByDrone + MovesByBomber + MovesByCruiser
                + MovesByDestroyer + MovesByWarp + MovesByFlagship + MovesByMother;
            sb.AppendLine($"Mosse (tot) per tipo: Drone={MovesByDrone}, Bomber={MovesByBomber}, " +
                          $"Cruiser={MovesByCruiser}, Destroyer={MovesByDestroyer}, " +
                          $"Warp={MovesByWarp}, Flagship={MovesByFlagship}, Mother={MovesByMother} " +
                          $"(tot={totalMoves}, media/partita={AvgPerGame(totalMoves):F1})");
            sb.AppendLine($"Mosse medie/partita per tipo: Drone={AvgPerGame(MovesByDrone):F1}, " +
                          $"Bomber={AvgPerGame(MovesByBomber):F1}, " +
                          $"Cruiser={AvgPerGame(MovesByCruiser):F1}, " +
                          $"Destroyer={AvgPerGame(MovesByDestroyer):F1}, " +
                          $"Warp={AvgPerGame(MovesByWarp):F1}, " +
                          $"Flagship={AvgPerGame(MovesByFlagship):F1}, " +
                          $"Mother={AvgPerGame(MovesByMother):F1}");

            var totalAttacks = AttacksByDrone + AttacksByBomber + AttacksByCruiser
                + AttacksByDestroyer + AttacksByWarp + AttacksByFlagship + AttacksByMother;
            sb.AppendLine($"Attacchi (tot) per tipo: Drone={AttacksByDrone}, Bomber={AttacksByBomber}, " +
                          $"Cruiser={AttacksByCruiser}, Destroyer={AttacksByDestroyer}, " +
                          $"Warp={AttacksByWarp}, Flagship={AttacksByFlagship}, Mother={AttacksByMother} " +
                          $"(tot={totalAttacks}, media/partita={AvgPerGame(totalAttacks):F1})");
            sb.AppendLine($"Attacchi medie/partita per tipo: Drone={AvgPerGame(AttacksByDrone):F1}, " +
                          $"Bomber={AvgPerGame(AttacksByBomber):F1}, " +
                          $"Cruiser={AvgPerGame(AttacksByCruiser):F1}, " +
                          $"Destroyer={AvgPerGame(AttacksByDestroyer):F1}, " +
                          $"Warp={AvgPerGame(AttacksByWarp):F1}, " +
                          $"Flagship={AvgPerGame(AttacksByFlagship):F1}, " +
                          $"Mother={AvgPerGame(AttacksByMother):F1}");
            sb.AppendLine($"Attacchi→Mother (tot): Drone={MotherAttacksByDrone}, Bomber={MotherAttacksByBomber}, " +
                          $"Cruiser={MotherAttacksByCruiser}, Destroyer={MotherAttacksByDestroyer}, " +
                          $"Warp={MotherAttacksByWarp}, Flagship={MotherAttacksByFlagship}, " +
                          $"Mother={MotherAttacksByMother}");
            sb.AppendLine($"Attacchi→Mother medi/partita: Drone={AvgPerGame(MotherAttacksByDrone):F1}, " +
                          $"Bomber={AvgPerGame(MotherAttacksByBomber):F1}, " +
                          $"Cruiser={AvgPerGame(MotherAttacksByCruiser):F1}, " +
                          $"Destroyer={AvgPerGame(MotherAttacksByDestroyer):F1}, " +
                          $"Warp={AvgPerGame(MotherAttacksByWarp):F1}, " +
                          $"Flagship={AvgPerGame(MotherAttacksByFlagship):F1}, " +
                          $"Mother={AvgPerGame(MotherAttacksByMother):F1}");
            sb.AppendLine($"Fine Mother: scaccoMatto={MotherCheckmateGames}, " +
                          $"killCombat={MotherCombatKillGames} " +
                          $"(killer: Drone={MotherKillsByDrone}, Bomber={MotherKillsByBomber}, " +
                          $"Cruiser={MotherKillsByCruiser}, Destroyer={MotherKillsByDestroyer}, " +
                          $"Warp={MotherKillsByWarp}, Flagship={MotherKillsByFlagship}, altro/nd={MotherKillsByOther})");
            // The last end reason is printed only for batches of at most three games.
            if (!string.IsNullOrEmpty(LastEndReason) && GamesCompleted <= 3)
                sb.AppendLine("Ultimo EndReason: " + LastEndReason);
            sb.AppendLine();
            // The catalog summary comes from HeadlessShipCatalog and is not derived from this
            // batch.
            sb.AppendLine(HeadlessShipCatalog.FormatCatalogSummary());

            // One block per recorded stall, numbered from 1 in arrival order.
            if (_operationalStallDetails.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("=== Dettaglio stallo operativo (navi + posizioni) ===");
                for (var i = 0; i < _operationalStallDetails.Count; i++)
                {
                    var (seed, endReason, snapshot) = _operationalStallDetails[i];
                    sb.AppendLine($"--- stallo #{i + 1} seed={seed} ---");
                    sb.AppendLine(endReason);
                    sb.AppendLine(snapshot);
                }
            }
            sb.AppendLine();
            sb.AppendLine("Suggerimenti (euristici, un peso per volta):");
            foreach (var line in BuildSuggestions())
                sb.AppendLine("- " + line);
            return sb.ToString();
        }

        /// <summary>
        /// Average per completed game, returning 0 for an empty batch; int counters widen to long
        /// here.
        /// </summary>
        private double AvgPerGame(long total)
            => GamesCompleted > 0 ? (double)total / GamesCompleted : 0;

        /// <summary>
        /// Turns the batch figures into advice lines through fixed thresholds. It reads the
        /// evaluation averages, so FinalizeAggregates must run first. The list always ends with the
        /// re-run advice unless the batch is empty.
        /// </summary>
        public System.Collections.Generic.List<string> BuildSuggestions()
        {
            var list = new System.Collections.Generic.List<string>();
            // An empty batch returns only this line, without the closing advice.
            if (GamesCompleted == 0)
            {
                list.Add("Nessuna partita: aumenta N o verifica HeadlessBoardFactory.");
                return list;
            }

            // At least three decisive games are needed; accuracy from 0.55 up to just under 0.7
            // gives no line.
            if (DecisiveGamesWithMidEval >= 3 && EvalPredictionAccuracy < 0.55)
            {
                list.Add("E a metà partita predice male il vincitore (<55%). " +
                         "Prova ad alzare BoardEvalMotherCheckPenalty / BoardEvalMateLinePenalty " +
                         "oppure abbassa BoardEvalMobilityWeight / BoardEvalCenterWeight.");
            }
            else if (DecisiveGamesWithMidEval >= 3 && EvalPredictionAccuracy >= 0.7)
            {
                list.Add("Buona correlazione E↔vittoria (≥70%). Ritocca solo se vedi bias sistematici sotto.");
            }

            // Fires when Mother/check endings are at least half the games. Example: 5 of 10 fires,
            // since 5 × 2 ≥ 10; 4 of 10 does not.
            if (MotherVictoryHints > 0 && MotherVictoryHints * 2 >= GamesCompleted)
            {
                list.Add("Molte partite chiudono su Mother/scacco: privilegia ΔS (BoardEvalEscortWeight, " +
                         "BoardEvalBomberInRangePenalty) rispetto a ΔC.");
            }

            if (OperationalStallHints > 0)
            {
                list.Add("Stallo operativo (IA senza azione/commit): non è MaxTurns. Con PassTurnWhenNoAction " +
                         "i turni passano; se ricorre, verifica mosse legali / commit headless / pezzi bloccati.");
            }

            // The stall branch needs stalls in at least a third of the games. Example: 4 stalls in
            // 12 games fires, since 4 × 3 ≥ 12.
            if (TurnLimitHints > 0 || StallHints > 0)
            {
                if (StallHints * 3 >= GamesCompleted)
                {
                    // With no decisive games every game is a draw, so the second test adds
                    // nothing; neither line appears when stalls are frequent but only
                    // non-turn-limit ones occur in a partly decisive batch.
                    if (DecisiveGamesWithMidEval == 0 && Draws == GamesCompleted)
                    {
                        list.Add("Nessuna partita decisiva: non calibrare i BoardEval* su questo batch. " +
                                 "Alza MaxTurns (se limiteTurni), o verifica aggressione/azioni dell'IA; poi ritocca i pesi.");
                    }
                    else if (TurnLimitHints > 0)
                    {
                        list.Add("Troppi limiti turni: alza BoardEvalDroneAdvancementWeight / BoardEvalMaterialWeight " +
                                 "o aggression del profilo.");
                    }
                }
            }

            // Needs an evaluation gap above 500 and at least one win. Example: Red 1200, Blue 400,
            // Red 3 wins, Blue 5 wins gives a mismatch and adds the line; tied wins count as Blue
            // ahead.
            if (Math.Abs(AvgRedEval - AvgBlueEval) > 500 && RedWins + BlueWins > 0)
            {
                var evalHigherRed = AvgRedEval > AvgBlueEval;
                var winsHigherRed = RedWins > BlueWins;
                if (evalHigherRed != winsHigherRed)
                {
                    list.Add("Bias di segno: la fazione con E media più alta non vince di più. " +
                             "Controlla BoardEvalMaterialWeight vs termini posizionali.");
                }
            }

            // This fallback appears only when no earlier test added a line.
            if (list.Count == 0)
                list.Add("Nessun allarme forte. Continua con batch più grandi e ritocca un BoardEval* per volta.");

            // Always appended last for a non-empty batch, even after the fallback.
            list.Add("Dopo ogni ritocco: stesso BaseSeed + stesso N, confronta Predizione% e win rate.");
            return list;
        }

        /// <summary>
        /// Cartella predefinita per i salvataggi diagnostici: <c>temp</c> nella cartella del profilo utente
        /// (Windows: <c>%USERPROFILE%\temp</c>).
        /// </summary>
        public static string DefaultReportDirectory =>
            System.IO.Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.UserProfile), "temp");

        /// <summary>
        /// Scrive il report (e un file per ogni stallo operativo) in <see cref="DefaultReportDirectory"/>.
        /// Restituisce il path del file principale.
        /// </summary>
        public string SaveToUserTemp(string label = null)
        {
            // CreateDirectory does nothing if the folder already exists, so repeat saves reuse it.
            var baseDir = DefaultReportDirectory;
            System.IO.Directory.CreateDirectory(baseDir);

            // A blank or null label becomes "batch"; otherwise it passes through
            // SanitizeFileToken.
            var safeLabel = string.IsNullOrWhiteSpace(label) ? "batch" : SanitizeFileToken(label);
            // The local-time stamp has one-second resolution and is shared by the report and its
            // stall files, which ties them together.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var fileName = $"BoardEval-{safeLabel}-N{GamesCompleted}-{stamp}.txt";
            var fullPath = System.IO.Path.Combine(baseDir, fileName);

            // The report is built again here, so it reflects the counters as of this call.
            System.IO.File.WriteAllText(fullPath, BuildReport(), System.Text.Encoding.UTF8);

            // Each stall also gets its own file with just its end reason and snapshot, named by
            // seed and the shared stamp.
            for (var i = 0; i < _operationalStallDetails.Count; i++)
            {
                var (seed, endReason, snapshot) = _operationalStallDetails[i];
                var stallName = $"BoardEval-{safeLabel}-stallo-seed{seed}-{stamp}.txt";
                var stallPath = System.IO.Path.Combine(baseDir, stallName);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(endReason);
                sb.AppendLine(snapshot);
                System.IO.File.WriteAllText(stallPath, sb.ToString(), System.Text.Encoding.UTF8);
            }

            // These lines only point to the per-game logs and PGN archive written elsewhere;
            // nothing is copied here.
            if (!string.IsNullOrEmpty(ActionLogsDirectory))
                UnityEngine.Debug.Log($"[Headless] Log azioni per partita già in: {ActionLogsDirectory} (actions-seed*-g*.txt)");
            if (!string.IsNullOrEmpty(PgnArchiveDirectory))
                UnityEngine.Debug.Log($"[Headless] Archivio PGN già in: {PgnArchiveDirectory} (g*.spgn)");

            return fullPath;
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name, and every space, with '-',
        /// keeping the length. Example: "run 1/a" becomes "run-1-a".
        /// </summary>
        private static string SanitizeFileToken(string token)
        {
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(token.Length);
            foreach (var ch in token)
            {
                var bad = false;
                foreach (var invalidChar in invalid)
                    if (ch == invalidChar)
                    {
                        bad = true;
                        break;
                    }

                sb.Append(bad || ch == ' ' ? '-' : ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sends the whole report as one Unity log entry; averages are current only if
        /// FinalizeAggregates ran first.
        /// </summary>
        public void LogToUnity() => Debug.Log(BuildReport());
    }

    /// <summary>
    /// Regola difensiva per la Mother: la mossa va annullata a favore dell'attacco difensivo solo se
    /// la Mother ha sia mossa sia attacco, non è in pericolo critico né sotto minaccia, e il profilo
    /// privilegia l'attacco difensivo.
    /// </summary>
    public static class AiTurnMotherDefensePreference
    {
        /// <summary>
        /// Pure check with no side effects: it returns true only when every condition holds
        /// together, so any other ship type, a missing move or attack, any danger or threat, or a
        /// profile without the preference keeps the move.
        /// </summary>
        public static bool ShouldClearMoveForDefensiveAttack(
            ShipType shipType,
            bool hasMove,
            bool hasAttack,
            bool isSurvivalCritical,
            bool isCurrentlyUnderThreat,
            bool motherPrioritizesDefensiveAttack)
        {
            return shipType == ShipType.Mother
                   && hasMove && hasAttack
                   && !isSurvivalCritical
                   && !isCurrentlyUnderThreat
                   && motherPrioritizesDefensiveAttack;
        }
    }

    /// <summary>
    /// Coerenza headless: con regola FreeEnemyCapture o un nemico esposto cacciabile si preferisce
    /// l'attacco valido alla mossa scelta dalla policy.
    /// </summary>
    public static class AiTurnHuntCommitPreference
    {
        /// <summary>
        /// Pure check applied in order: first the move, the attack and a valid attack score are
        /// required and survival must not be critical, then a hunt reason is needed, and finally
        /// defensive and mate-line rules veto.
        /// </summary>
        public static bool ShouldClearMoveForForcedHuntAttack(
            AgentHardRule rule,
            bool canHuntExposedEnemy,
            bool hasMove,
            bool hasAttack,
            bool attackScoreValid,
            bool isSurvivalCritical)
        {
            // With nothing to choose between, an invalid attack score, or critical survival, the
            // chosen move is kept.
            if ((!hasMove || !hasAttack || !attackScoreValid) || isSurvivalCritical)
                return false;

            // Either the rule itself or the exposed-enemy flag allows hunting; the veto below only
            // matters when the flag is set under one of the defensive or mate-line rules.
            if (!(rule == AgentHardRule.FreeEnemyCapture || canHuntExposedEnemy))
                return false;

            // Mai cancellare la mossa quando la regola hard è di difesa o di linea di matto.
            if (rule == AgentHardRule.DefendOwnMother
                || rule == AgentHardRule.PreventOpponentMateLine
                || rule == AgentHardRule.PursueOwnMateLine)
                return false;

            // Reached only when hunting is allowed and no veto applies: the move is cleared and
            // the attack remains.
            return true;
        }
    }
}
