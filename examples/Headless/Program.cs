// Plays a small AI-vs-AI batch on the fast preset with the PGN archive on, prints the balance
// report, then mines the batch's archive for trap patterns and prints that report.
// Usage: dotnet run --project examples/Headless -- [games] [baseSeed]
using System;
using TelreVia.Logic;

int games = args.Length > 0 ? int.Parse(args[0]) : 2;
int baseSeed = args.Length > 1 ? int.Parse(args[1]) : 1000;

HeadlessMatchSimulationOptions options = HeadlessMatchSimulationOptions.CreateFastSmoke(baseSeed);
options.SavePgnArchive = true;
options.PgnEventLabel = "Example";
options.LogProgress = false;

BoardEvalBalanceReport balance = HeadlessMatchSimulation.RunBatch(games, options);
Console.WriteLine(balance.BuildReport());

TrapPatternMiner.Report traps = TrapPatternMiner.AnalyzeDirectory(balance.PgnArchiveDirectory);
Console.WriteLine(traps.BuildText());
Console.WriteLine("Trap report: " + TrapPatternMiner.WriteReportToTemp(traps, "example"));
