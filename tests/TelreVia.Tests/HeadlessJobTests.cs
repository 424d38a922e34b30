/*
 * These tests drive the headless game layer the way the program does: seeded board building, the
 * click-driven runner and its snapshot JSON, single AI turns, whole simulated matches and batches
 * with their logs and archives, decision-key capture, the archive writer and parser, trap mining
 * and the trap book, Ollama prompts and reply parsing, and the combat log UI. Each test builds its
 * own board or match through HeadlessBoardFactory or TestBoard.Hex. Written files are checked
 * under Home, the folder the TempHomeTest base supplies. Shared static state is put back before a
 * test ends: the commit event handler is removed, Console.Out is restored and the trap book is
 * reloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TelreVia.Logic;
using TelreVia.Logic.Board;
using TelreVia.OllamaAI;
using TelreVia.Ship;
using TelreVia.Ship.Logic.Policy;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using Xunit;

namespace TelreVia.Tests
{
    /// <summary>
    /// One test per headless job (H1–H11), each started as the program starts it.
    /// </summary>
    public class HeadlessJobTests : TempHomeTest
    {
        /// <summary>
        /// Builds a comparable string for a layout: cells sorted by x and then by y, each with its
        /// coordinates, sector type and body, then "|" and the ships in layout order. Ships are not
        /// sorted, so two layouts compare equal only if they also list their ships in the same
        /// order.
        /// </summary>
        private static string Describe(LogicBoardLayout layout) =>
            string.Join(";", layout.Cells.Values.OrderBy(c => c.Coords.x).ThenBy(c => c.Coords.y)
                    .Select(c => $"{c.Coords}{c.SectorType}{c.CelestialBody}"))
            + "|" + string.Join(";", layout.Ships.Select(s => $"{s.Coords}{s.ShipType}{s.Faction}"));

        [Fact]
        public void H1_SeededLayoutRepeatsAndFactoryGivesReadyMatch()
        {
            // The same size and seed must build the same layout twice, so the builder must draw
            // only from the seed.
            Assert.Equal(Describe(LogicBoardLayoutBuilder.Build(8, 7)), Describe(LogicBoardLayoutBuilder.Build(8, 7)));
            // Across seeds 1 to 4 at size 8, at least two layouts must differ, which shows the
            // seed really changes the build.
            Assert.True(Enumerable.Range(1, 4).Select(s => Describe(LogicBoardLayoutBuilder.Build(8, s))).Distinct().Count() > 1);

            HeadlessBoardFactory.Board board = HeadlessBoardFactory.CreateStandard(8, Faction.Red, true, "h1", 7);
            MatchManager match = board.Match;
            Assert.Equal(169, board.GridMap.Count);
            // The factory board must carry exactly the layout the builder makes for size 8 and
            // seed 7.
            Assert.Equal(Describe(LogicBoardLayoutBuilder.Build(8, 7)), Describe(board.Layout));
            // Every ship of each faction in the layout must land in that faction's position map,
            // one entry per ship.
            Assert.Equal(board.Layout.Ships.Count(s => s.Faction == Faction.Red), match.ShipPositionsRed.Count);
            Assert.Equal(board.Layout.Ships.Count(s => s.Faction == Faction.Blue), match.ShipPositionsBlue.Count);
            // Each side starts with exactly one Mother.
            Assert.Single(match.ShipPositionsRed.Values, s => s.ShipInSector == ShipType.Mother);
            Assert.Single(match.ShipPositionsBlue.Values, s => s.ShipInSector == ShipType.Mother);
            // Every Blue ship must yield its ship data, so each placed ship gets data and not only
            // a type.
            Assert.All(match.ShipPositionsBlue.Values, s => Assert.True(s.GetShipData(out _)));
            // A fresh match has Red to move, has not ended and gives Red at least one legal move.
            Assert.Equal(Faction.Red, match.CurrentTurnFaction);
            Assert.False(match.GameEnded);
            Assert.True(match.HasAnyLegalMove(Faction.Red));
        }

        [Fact]
        public void H2_RunnerClicksCommitAndSnapshotJsonReadsBack()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(0, -2, ShipType.Cruiser, Faction.Red);
            runner.Ship(-2, 1, ShipType.Destroyer, Faction.Red);
            runner.Ship(2, 1, ShipType.Flagship, Faction.Blue);
            runner.Ship(0, 2, ShipType.Drone, Faction.Blue);

            // Nothing stands on (9,9), so the click is rejected and nothing is selected.
            Assert.Equal(HeadlessClickResult.Rejected, runner.ClickSector(new Vector2Int(9, 9), false));
            Assert.Equal(HeadlessClickResult.Selected, runner.ClickSector(new Vector2Int(0, -2), false));
            // A click on an empty sector after a selection moves the Cruiser there and passes the
            // turn to Blue.
            Assert.Equal(HeadlessClickResult.MoveCommitted, runner.ClickSector(new Vector2Int(0, 1), false));
            Assert.Equal(ShipType.Cruiser, runner.At(0, 1).ShipInSector);
            Assert.Equal(Faction.Blue, runner.Match.CurrentTurnFaction);

            // Blue Flagship hits the Cruiser from afar (strength 4 against life 3): it stays put.
            List<HeadlessClickResult> blue = runner.RunEpisode(
                new[] { new HeadlessAction(new Vector2Int(2, 1)), new HeadlessAction(new Vector2Int(0, 1)) }, true);
            // RunEpisode returns one result per action, in the order given.
            Assert.Equal(new[] { HeadlessClickResult.Selected, HeadlessClickResult.AttackCommitted }, blue);
            Assert.Equal(ShipType.None, runner.At(0, 1).ShipInSector);
            Assert.Equal(ShipType.Flagship, runner.At(2, 1).ShipInSector);

            // Red Destroyer strikes the Flagship in melee and takes its sector.
            Assert.Equal(HeadlessClickResult.Selected, runner.ClickSector(new Vector2Int(-2, 1), false));
            Assert.Equal(HeadlessClickResult.AttackCommitted, runner.ClickSector(new Vector2Int(2, 1), false));
            Assert.Equal(Faction.Red, runner.At(2, 1).ShipFaction);
            Assert.Equal(ShipType.Destroyer, runner.At(2, 1).ShipInSector);
            // Red's attack passes the turn back to Blue.
            Assert.Equal(Faction.Blue, runner.Match.CurrentTurnFaction);

            // The snapshot exported after these plies must read back through the JSON importer
            // with the same match id and turn.
            HeadlessBoardSnapshot back = HeadlessMatchRunner.ImportSnapshotJson(runner.ExportSnapshotJson(true));
            Assert.Equal("test", back.MatchId);
            Assert.Equal(Faction.Blue, back.CurrentTurnFaction);
            // Every sector is exported, empty ones too, so the count matches the grid and not the
            // fleet.
            Assert.Equal(runner.GridMap.Count, back.Sectors.Count);
            HeadlessSectorSnapshot destroyer = Assert.Single(back.Sectors, s => s.ShipType == ShipType.Destroyer);
            // The coordinate string is q and r joined by a comma, so (2,1) gives "2,1".
            Assert.Equal((2, 1, Faction.Red, "2,1"), (destroyer.Q, destroyer.R, destroyer.ShipFaction, destroyer.Coordinate));
            // Two ships remain: the Cruiser and the Flagship are gone, leaving Red's Destroyer on
            // (2,1) and Blue's Drone on (0,2).
            Assert.Equal(2, back.Sectors.Count(s => s.ShipType != ShipType.None));
            // Whitespace-only input gives null rather than an exception.
            Assert.Null(HeadlessMatchRunner.ImportSnapshotJson("  "));
        }

        [Fact]
        public void H4_AiTurnCommitsOneLegalActionAndLogsIt()
        {
            MatchManager match = HeadlessBoardFactory.CreateStandard(6, Faction.Red, false, "h4", 3).Match;
            // The game phase is initialized from the board before the solver is asked for a move.
            match.InitializeGamePhaseFromBoard();
            List<MatchCommitContext> commits = new List<MatchCommitContext>();
            List<string> lines = new List<string>();
            Action<MatchCommitContext> onCommit = commits.Add;
            // OnMatchCommitted is static; the finally block removes this handler so no later test
            // fills this list.
            MatchManager.OnMatchCommitted += onCommit;
            try
            {
                // Board evaluation ranking and heavy lookahead detections are off and the fast
                // candidate build is on, so the turn stays quick; the log session sends each line
                // it writes to Emit.
                HeadlessAiTurnSolver.TurnResult turn = HeadlessAiTurnSolver.TryPlayTurn(
                    match, null, 3, 0, enableBoardEvalRanking: false, skipHeavyLookaheadDetections: true,
                    fastCandidateBuild: true,
                    actionLog: new HeadlessActionLogSession { LogBoardEvalEachTurn = false, Emit = lines.Add });

                // turn.Detail is the failure message if no action was taken.
                Assert.True(turn.ActionTaken, turn.Detail);
                // Exactly one commit must be raised, so the solver plays one action per turn and
                // no more.
                MatchCommitContext commit = Assert.Single(commits);
                Assert.Equal(Faction.Red, commit.PgnActorFaction);
                Assert.True(commit.Result.IsCommitted);
                Assert.Equal(Faction.Blue, match.CurrentTurnFaction);
                Assert.False(string.IsNullOrEmpty(turn.ActionLogLine));
                // The returned log line must be the same text that went through Emit.
                Assert.Contains(turn.ActionLogLine, lines);
                Assert.StartsWith("Turno ", turn.ActionLogLine);
            }
            finally
            {
                MatchManager.OnMatchCommitted -= onCommit;
            }
        }

        [Fact]
        public void H5_AiMatchWritesActionLogPerfCsvAndPgn()
        {
            // Fast smoke options with seed 21, cut to six turns, with the action log, PGN archive
            // and per-turn perf CSV on and progress logging off.
            HeadlessMatchSimulationOptions options = HeadlessMatchSimulationOptions.CreateFastSmoke(21);
            options.MaxTurns = 6;
            options.LogActions = true;
            options.SavePgnArchive = true;
            options.EnableTurnPerfCsv = true;
            options.LogProgress = false;
            // Both output folders are set under Home so the test can find the files.
            options.ActionLogDirectory = Path.Combine(Home, "actions");
            options.PgnArchiveDirectory = Path.Combine(Home, "pgn");

            HeadlessMatchResult result = HeadlessMatchSimulation.RunOne(options);

            Assert.Equal(21, result.Seed);
            Assert.InRange(result.Turns, 1, 6);
            // Whether the match ends by a win, a draw or the turn limit, the result must carry a
            // winner or the draw flag, and a non-empty end reason.
            Assert.True(result.Winner.HasValue || result.IsDraw);
            Assert.False(string.IsNullOrEmpty(result.EndReason));
            string[] log = File.ReadAllLines(result.ActionLogPath);
            // The action log starts with a header naming the seed and ends with a footer giving
            // the turn count.
            Assert.StartsWith("# Headless action log seed=21", log[0]);
            Assert.Contains(log, l => l.StartsWith("Turno ", StringComparison.Ordinal));
            Assert.StartsWith("# fine turns=" + result.Turns, log[log.Length - 1]);
            // The perf CSV is always written under Home/temp, not into the action log folder.
            Assert.StartsWith(Path.Combine(Home, "temp"), result.TurnPerfCsvPath);
            string[] csv = File.ReadAllLines(result.TurnPerfCsvPath);
            Assert.StartsWith("turn,faction,wallMs,", csv[0]);
            // A header line plus at least one row per turn gives more lines than turns.
            Assert.True(csv.Length > result.Turns);

            // The first game in the archive folder is numbered g0001.spgn.
            Assert.Equal(Path.Combine(Home, "pgn", "g0001.spgn"), result.PgnPath);
            TelreViaPgnGame game = TelreViaPgnParser.ParseFile(result.PgnPath);
            Assert.Equal(result.Winner, game.Winner);
            // A match cut by the turn limit is archived as unfinished.
            string expected = result.Winner == Faction.Red ? "1-0" : result.Winner == Faction.Blue ? "0-1"
                : result.EndReason.StartsWith("Pareggio —", StringComparison.Ordinal) ? "1/2-1/2" : "*";
            Assert.Equal(expected, game.Result);
            Assert.NotEmpty(game.Plies);
            // The PlyCount tag must equal the number of plies actually written.
            Assert.Equal(game.Plies.Count.ToString(), game.GetTag("PlyCount"));
            Assert.Equal("21", game.GetTag("Seed"));
        }

        [Fact]
        public void H6_BatchReportsBothGamesAndSavesReport()
        {
            HeadlessMatchSimulationOptions options = HeadlessMatchSimulationOptions.CreateFastSmoke(31);
            options.MaxTurns = 4;
            options.SavePgnArchive = true;
            options.LogProgress = false;

            // Runs two games with the same options, with the archive on but no archive folder
            // given.
            BoardEvalBalanceReport report = HeadlessMatchSimulation.RunBatch(2, options);

            // The batch leaves the caller's options as they were and picks its own archive folder
            // under Home/TelreVia-Archive.
            Assert.Null(options.PgnArchiveDirectory);
            Assert.Equal(2, report.GamesRequested);
            Assert.Equal(2, report.GamesCompleted);
            // Every completed game is counted exactly once as a Red win, a Blue win or a draw.
            Assert.Equal(2, report.RedWins + report.BlueWins + report.Draws);
            Assert.StartsWith(Path.Combine(Home, "TelreVia-Archive"), report.PgnArchiveDirectory);
            // One file per game, numbered from g0001 in order.
            Assert.Equal(new[] { "g0001.spgn", "g0002.spgn" },
                Directory.GetFiles(report.PgnArchiveDirectory, "*.spgn").Select(Path.GetFileName).OrderBy(n => n));
            string text = report.BuildReport();
            Assert.Contains(HeadlessShipCatalog.FormatCatalogSummary(), text);

            // The label "smoke run" turns into "smoke-run" in the file name, and N2 gives the game
            // count; the file lands in Home/temp and holds exactly the BuildReport text.
            string path = report.SaveToUserTemp("smoke run");
            Assert.Equal(Path.Combine(Home, "temp"), Path.GetDirectoryName(path));
            Assert.StartsWith("BoardEval-smoke-run-N2-", Path.GetFileName(path));
            Assert.Equal(text, File.ReadAllText(path));
        }

        [Fact]
        public void H7_GoldenDecisionKeysAreDeterministicForASeed()
        {
            // The same arguments captured twice must give equal key arrays, so the capture depends
            // only on its inputs.
            string[] first = HeadlessGoldenLogHarness.CaptureDecisionKeys(5, 4, 6);
            string[] second = HeadlessGoldenLogHarness.CaptureDecisionKeys(5, 4, 6);

            Assert.NotEmpty(first);
            Assert.Equal(first, second);
            // Each key has five fields split by "|", and the first key's first field is "0".
            Assert.All(first, k => Assert.Equal(5, k.Split('|').Length));
            Assert.Equal("0", first[0].Split('|')[0]);
            // The harness must remove its golden-harness-* work folders from Home/temp when done.
            Assert.Empty(Directory.GetDirectories(Path.Combine(Home, "temp"), "golden-harness-*"));
        }

        [Fact]
        public void H8_PgnWrittenToArchiveParsesBackWithSamePliesAndResult()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(0, -2, ShipType.Destroyer, Faction.Red);
            runner.Ship(1, 2, ShipType.Mother, Faction.Blue);
            // Spaces and the slash in the label become "-", the day folder uses the yyyy-MM-dd
            // form, and the time is added as HHmmss, so 14:05:09 gives 140509.
            string dir = TelreViaArchivePaths.CreateBatchDirectory("Cup A/B", new DateTime(2026, 5, 21, 14, 5, 9));
            Assert.Equal(Path.Combine(Home, "TelreVia-Archive", "2026-05-21", "Cup-A-B-140509"), dir);

            TelreViaPgnSession session = new TelreViaPgnSession();
            // Game number 7 becomes g0007.spgn; the Event text holds a quote and a backslash to
            // show that tag escaping reads back unchanged.
            string path = session.BeginArchive(Faction.Red, runner.GridMap, dir, 7,
                new TelreViaPgnGameMeta { Event = "Cup \"A\" \\ B", Seed = "9" });
            Assert.Equal(Path.Combine(dir, "g0007.spgn"), path);
            // The file exists right after BeginArchive, with the open result "*".
            Assert.Equal("*", TelreViaPgnParser.ParseFile(path).Result);

            session.AppendPly(ShipType.Destroyer, new Vector2Int(0, -2), new Vector2Int(0, -1), false);
            // Each ply is written to the file at once, so the file parses with one ply before the
            // game ends.
            Assert.Single(TelreViaPgnParser.ParseFile(path).Plies);
            session.AppendPly(ShipType.Drone, new Vector2Int(1, 2), new Vector2Int(1, 3), false, ShipType.None,
                ShipType.Bomber, TelreViaPgnPlyFlags.Formation | TelreViaPgnPlyFlags.Hazard);
            session.AppendPly(ShipType.Destroyer, new Vector2Int(0, -1), new Vector2Int(1, 2), true, ShipType.Mother,
                ShipType.None, TelreViaPgnPlyFlags.Mate);
            // Ending with a Red win by MotherCheckmate must write "1-0", the winner and the
            // reason's name as Termination.
            session.End(Faction.Red, VictoryReason.MotherCheckmate, null, false);

            TelreViaPgnGame game = TelreViaPgnParser.ParseFile(path);
            Assert.Equal("1-0", game.Result);
            Assert.Equal(Faction.Red, game.Winner);
            Assert.Equal("MotherCheckmate", game.Termination);
            Assert.Equal("Cup \"A\" \\ B", game.GetTag("Event"));
            // The FEN is taken from the grid as it stood at BeginArchive.
            Assert.Equal(TelreViaPgnFormatter.BuildFen(Faction.Red, runner.GridMap), game.Fen);
            // Plies are numbered from 1 in append order and keep every field passed, flags
            // included.
            Assert.Equal(new[]
            {
                new TelreViaPgnPly(1, ShipType.Destroyer, new Vector2Int(0, -2), new Vector2Int(0, -1), false, ShipType.None, ShipType.None, TelreViaPgnPlyFlags.None),
                new TelreViaPgnPly(2, ShipType.Drone, new Vector2Int(1, 2), new Vector2Int(1, 3), false, ShipType.None, ShipType.Bomber, TelreViaPgnPlyFlags.Formation | TelreViaPgnPlyFlags.Hazard),
                new TelreViaPgnPly(3, ShipType.Destroyer, new Vector2Int(0, -1), new Vector2Int(1, 2), true, ShipType.Mother, ShipType.None, TelreViaPgnPlyFlags.Mate),
            }, game.Plies);

            // Once End has run, further plies are not written: the file still holds three.
            session.AppendPly(ShipType.Mother, new Vector2Int(1, 2), new Vector2Int(1, 1), false);
            Assert.Equal(3, TelreViaPgnParser.ParseFile(path).Plies.Count);
        }

        /// <summary>Three identical games Red wins: Blue loses its Flagship, Red then takes the Mother.</summary>
        private static void WriteTrapGames(string dir)
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            // Each game gets its own session and number, giving g0001 to g0003 with identical
            // plies.
            for (int g = 1; g <= 3; g++)
            {
                TelreViaPgnSession session = new TelreViaPgnSession();
                session.BeginArchive(Faction.Red, runner.GridMap, dir, g);
                session.AppendPly(ShipType.Destroyer, new Vector2Int(-2, 0), new Vector2Int(-1, 0), false);
                session.AppendPly(ShipType.Flagship, new Vector2Int(1, 2), new Vector2Int(1, 0), false);
                session.AppendPly(ShipType.Destroyer, new Vector2Int(-1, 0), new Vector2Int(1, 0), true, ShipType.Flagship);
                session.AppendPly(ShipType.Drone, new Vector2Int(0, 3), new Vector2Int(0, 2), false);
                session.AppendPly(ShipType.Destroyer, new Vector2Int(1, 0), new Vector2Int(1, 1), false);
                session.AppendPly(ShipType.Drone, new Vector2Int(0, 2), new Vector2Int(0, 1), false);
                session.AppendPly(ShipType.Destroyer, new Vector2Int(1, 1), new Vector2Int(-1, 3), true, ShipType.Mother,
                    ShipType.None, TelreViaPgnPlyFlags.Mate);
                session.End(Faction.Red, VictoryReason.MotherDestroyedInCombat, null, false);
            }
        }

        [Fact]
        public void H9_TrapMinerFindsPatternsAndCatalogLoadsMergesAndReadsShippedBook()
        {
            string dir = Path.Combine(Home, "batch");
            WriteTrapGames(dir);
            // A fourth file holds only a Result tag and a line that is not a ply; it still counts
            // as parsed but adds no pattern.
            File.WriteAllText(Path.Combine(dir, "g0004.spgn"), "[Result \"0-1\"]\nnot a ply\n");

            // Blue's Flagship moving from (1,2) to (1,0), a step of (0,-2) that is then captured,
            // happens in three games and all three are lost, which gives the one avoid candidate.
            TrapPatternMiner.Report report = TrapPatternMiner.AnalyzeDirectory(dir);
            Assert.Equal(4, report.GamesParsed);
            TrapPatternCandidate avoid = Assert.Single(report.Avoid);
            Assert.Equal("avoid-flagship-0m2-hangflagship", avoid.Id);
            Assert.Equal((3, 3, "Flagship", 0, -2), (avoid.Seen, avoid.BadOutcomes, avoid.ActorType, avoid.Dq, avoid.Dr));
            TrapPatternCandidate apply = Assert.Single(report.Apply);
            // The apply key lists the winner's Destroyer steps in order: (-2,0) to (-1,0) is 1,0;
            // (-1,0) to (1,0) is 2,0; (1,0) to (1,1) is 0,1.
            Assert.Equal("win:Destroyer:1,0|Destroyer:2,0|Destroyer:0,1", apply.Key);
            Assert.Equal(new[] { "g0001.spgn", "g0002.spgn", "g0003.spgn" }, apply.Examples);

            // The report goes to Home/temp and lists the candidate id with its count as "seen=3".
            string reportPath = TrapPatternMiner.WriteReportToTemp(report, "unit test");
            Assert.Equal(Path.Combine(Home, "temp"), Path.GetDirectoryName(reportPath));
            Assert.Contains(avoid.Id + " seen=3", File.ReadAllText(reportPath));

            // An existing book already holds a trusted avoid pattern with the same id, but for a
            // Cruiser step (1,0) and priority 50.
            string existing = "{\"format\":\"TelreVia-TrapBook-1\",\"version\":2,\"patterns\":[{\"id\":\"" + avoid.Id +
                "\",\"mode\":\"avoid\",\"trusted\":true,\"priority\":50,\"matcher\":{\"kind\":\"relMove\",\"actorType\":\"Cruiser\",\"dq\":1,\"dr\":0}}]}";
            string merged = TrapPatternCatalog.MergeCandidatesIntoJson(existing, report.Avoid.Concat(report.Apply).ToList(), "batch-1");
            TrapPatternCatalog.LoadFromJson(merged);
            Assert.Equal("batch-1", TrapPatternCatalog.SourceBatch);
            // After the merge the existing trusted entry keeps its Cruiser actor and priority
            // rather than taking the mined Flagship values, and it stays the only trusted avoid
            // pattern.
            TrapRuntimePattern kept = Assert.Single(TrapPatternCatalog.TrustedAvoid);
            Assert.Equal((avoid.Id, ShipType.Cruiser, 50), (kept.Id, kept.ActorType, kept.Priority));
            // The mined apply candidate is written into the JSON but is not trusted, so it stays
            // out of TrustedApply.
            Assert.Empty(TrapPatternCatalog.TrustedApply);
            Assert.Contains("\"id\": \"" + apply.Id + "\"", merged);

            // Console output is captured so the test can show that Reload prints no "[TrapBook]"
            // line; the finally block restores the console even if Reload throws.
            StringWriter console = new StringWriter();
            TextWriter saved = Console.Out;
            Console.SetOut(console);
            try
            {
                TrapPatternCatalog.Reload();
            }
            finally
            {
                Console.SetOut(saved);
            }

            Assert.DoesNotContain("[TrapBook]", console.ToString());
            // Reload drops what LoadFromJson loaded above, leaving no trusted avoid patterns and
            // an empty source batch.
            Assert.Empty(TrapPatternCatalog.TrustedAvoid);
            Assert.Equal(string.Empty, TrapPatternCatalog.SourceBatch);
        }

        [Fact]
        public void H10_OllamaPromptsListNumberedLegalMovesAndReplyIndexCommits()
        {
            MatchManager match = HeadlessBoardFactory.CreateStandard(6, Faction.Red, false, "h10", 4).Match;

            // The full prompt and the per-turn message must list the same actions, numbered 0 to
            // n-1, each as two spaces, the index, ")" and the label.
            string prompt = OllamaPromptBuilder.Build(match, Faction.Red, out List<OllamaLegalAction> actions);
            string message = OllamaTurnMessageBuilder.Build(match, Faction.Red, 1, out List<OllamaLegalAction> again);
            Assert.True(actions.Count > 3);
            Assert.Equal(Enumerable.Range(0, actions.Count), actions.Select(a => a.Index));
            Assert.Equal(actions.Select(a => a.Label), again.Select(a => a.Label));
            foreach (OllamaLegalAction action in actions)
            {
                Assert.Contains($"  {action.Index}) {action.Label}", prompt);
                Assert.Contains($"  {action.Index}) {action.Label}", message);
            }

            Assert.StartsWith("Turn 1 | You play as Red | Phase: ", message);
            Assert.Contains("FEN: " + TelreViaPgnFormatter.BuildFen(Faction.Red, match.GridMap), prompt);
            // Every {FACTION} in the template is replaced; a blank faction name gives Blue.
            Assert.Equal("Rules for Red. Red moves.",
                OllamaSystemPromptBuilder.Build("Red", new TextAsset("Rules for {FACTION}. {FACTION} moves.")));
            Assert.Equal("Rules for Blue.", OllamaSystemPromptBuilder.Build(" ", new TextAsset("Rules for {FACTION}.")));
            Assert.Contains("Red", OllamaSystemPromptBuilder.Build("Red"));

            // A negative number is not a valid index, and the out value is -1 on failure.
            Assert.False(OllamaMoveParser.TryParseIndex("-1", actions.Count, out int none));
            Assert.Equal(-1, none);
            // Both 1 and count-1 are valid indices here, yet count-1, the later one, is returned,
            // and 99999 is out of range and skipped.
            Assert.True(OllamaMoveParser.TryParseIndex($"Options 1 and 99999; I choose {actions.Count - 1}.", actions.Count, out int index));
            Assert.Equal(actions.Count - 1, index);

            OllamaLegalAction chosen = actions[index];
            // The parsed action is played as two clicks, source and then target with its melee
            // preference; the commit passes the turn to Blue.
            Assert.False(match.HandleSectorClick(chosen.Source, true, false).IsRejected);
            Assert.True(match.HandleSectorClick(chosen.Target, true, chosen.PreferMelee).IsCommitted);
            Assert.Equal(Faction.Blue, match.CurrentTurnFaction);
        }

        [Fact]
        public void H11_CombatLogShowsTheLocalizedLineInItsText()
        {
            GameObject go = new GameObject("CombatLog");
            CombatLogUI ui = go.AddComponent<CombatLogUI>();
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            LocalizedString format = new LocalizedString();
            format.SetReference("GameTexts", "combat_log");
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // logText and combatLogFormat are private fields set by reflection, so renaming either
            // field breaks this test.
            typeof(CombatLogUI).GetField("logText", flags).SetValue(ui, text);
            typeof(CombatLogUI).GetField("combatLogFormat", flags).SetValue(ui, format);
            // The text starts empty, so a non-empty text afterwards shows that ShowCombatResult
            // wrote to it.
            text.text = string.Empty;

            ui.ShowCombatResult(7, 3);

            // Both numbers must reach the localized string as format arguments, in the order
            // passed.
            Assert.Equal(new object[] { 7, 3 }, format.Arguments);
            Assert.False(string.IsNullOrEmpty(text.text));
            Assert.Equal(format.GetLocalizedString(), text.text);
            UnityEngine.Object.DestroyImmediate(go);
        }
    }
}
