/*
 * Runs one headless AI match and turns its action log into a list of decision keys for regression
 * comparison. CaptureDecisionKeys sets the simulation to write only the action log, into a fresh
 * temporary folder. It then finds the log file, passes its lines to ExtractDecisionKeys and
 * deletes the folder. ExtractDecisionKeys parses each "Turno" line into a
 * turn|ship|coords|kind|rule key, so two runs can be compared key by key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TelreVia.Logic
{
    /// <summary>
    /// Cattura dai log testuali (action log) per test regressione strategica — niente stdout in-process.
    /// </summary>
    public static class HeadlessGoldenLogHarness
    {
        /// <summary>
        /// Esegue una partita deterministica e restituisce le scelte di selezione/commit come chiavi stabili.
        /// </summary>
        public static string[] CaptureDecisionKeys(int seed = 42, int maxTurns = 8, int sideLength = 8)
        {
            // Every setting not overridden below comes from the preset built from seed.
            var options = HeadlessMatchSimulationOptions.CreateFullAiBoard8(seed);
            // A maxTurns of zero or less is raised to 1, so the run is never set up with zero
            // turns.
            options.MaxTurns = Math.Max(1, maxTurns);
            options.LogActions = true;
            options.LogBoardEvalEachTurn = false;
            // Console output, progress, the PGN archive and per-turn board evaluation logs are
            // switched off, since only the action log file is needed; MaxParallelGames 1 keeps
            // this to a single game.
            options.LogActionsToConsole = false;
            options.SavePgnArchive = false;
            options.LogProgress = false;
            options.MaxParallelGames = 1;
            // sideLength replaces the preset's board size, so a value other than 8 changes the
            // board whatever the preset's name says.
            options.SideLength = sideLength;

            // The folder name joins a timestamp and a GUID, so repeated or parallel captures do
            // not share a folder, and the cleanup below removes only this run's files.
            string dir = Path.Combine(
                BoardEvalBalanceReport.DefaultReportDirectory,
                $"golden-harness-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
            options.ActionLogDirectory = dir;

            try
            {
                var result = HeadlessMatchSimulation.RunOne(options, 0);
                // The path reported by the result is used first; if it is empty or the file is
                // missing, the folder is searched by the seed's file-name pattern.
                string path = !string.IsNullOrEmpty(result?.ActionLogPath) && File.Exists(result.ActionLogPath)
                    ? result.ActionLogPath
                    : FindActionLog(dir, seed);
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    throw new InvalidOperationException(
                        $"Golden harness: action log assente (endReason={result?.EndReason}).");
                }

                // ReadAllLines reads the whole file before the finally block deletes the folder.
                return ExtractDecisionKeys(File.ReadAllLines(path, Encoding.UTF8));
            }
            finally
            {
                // Cleanup runs both when parsing succeeds and when the missing-log exception is
                // thrown.
                TryDeleteDirectory(dir);
            }
        }

        /// <summary>
        /// Turns log lines into keys. The line "Turno 3: Drone [a1] move | regola=X y" gives
        /// "3|Drone|[a1]|move|X". Null input gives an empty array. A line is skipped if it is
        /// empty, a "#" header, does not start with "Turno ", has no colon, has no "[...]" pair
        /// after the colon, or has no rule.
        /// </summary>
        public static string[] ExtractDecisionKeys(IEnumerable<string> logLines)
        {
            var keys = new List<string>();
            if (logLines == null)
            {
                return Array.Empty<string>();
            }

            foreach (string line in logLines)
            {
                if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (!line.StartsWith("Turno ", StringComparison.Ordinal))
                {
                    continue;
                }

                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }

                // Only the first colon splits the line, so any later colons stay in rest.
                string turnPart = line.Substring(0, colon).Trim();
                string rest = line.Substring(colon + 1).Trim();
                // The first '[' and the first ']' of rest are used, and the brackets themselves
                // are kept in the key.
                int bracketOpen = rest.IndexOf('[');
                int bracketClose = rest.IndexOf(']');
                if (bracketOpen < 0 || bracketClose < bracketOpen)
                {
                    continue;
                }

                string ship = rest.Substring(0, bracketOpen).Trim();
                string coordsInner = rest.Substring(bracketOpen, bracketClose - bracketOpen + 1);
                string afterCoords = rest.Substring(bracketClose + 1).Trim();
                int pipe = afterCoords.IndexOf('|');
                // kind is the text between the closing bracket and the first '|', or all of that
                // text when there is no '|'.
                string kind = (pipe >= 0 ? afterCoords.Substring(0, pipe) : afterCoords).Trim();

                // The rule is searched for in the whole line, not in rest.
                string rule = ExtractRule(line);
                if (string.IsNullOrEmpty(rule))
                {
                    continue;
                }

                // Substring(6) drops the six characters of "Turno ".
                string turnNum = turnPart.StartsWith("Turno ", StringComparison.Ordinal)
                    ? turnPart.Substring(6).Trim()
                    : turnPart;
                keys.Add($"{turnNum}|{ship}|{coordsInner}|{kind}|{rule}");
            }

            return keys.ToArray();
        }

        /// <summary>
        /// Returns the text after the first "| regola=", up to the next space, '|' or end of line.
        /// For example, "... | regola=R2|x" gives "R2". It returns null when the marker is absent,
        /// and an empty string when a space or '|' follows the marker at once; the caller skips
        /// both.
        /// </summary>
        private static string ExtractRule(string line)
        {
            int rIdx = line.IndexOf("| regola=", StringComparison.Ordinal);
            if (rIdx < 0)
            {
                return null;
            }

            int start = rIdx + "| regola=".Length;
            int end = start;
            while (end < line.Length && line[end] != ' ' && line[end] != '|')
            {
                end++;
            }

            return line.Substring(start, end - start);
        }

        /// <summary>
        /// Falls back to the first file matching actions-seed{seed}-*.txt in the folder, and
        /// returns null when the folder or any match is missing.
        /// </summary>
        private static string FindActionLog(string dir, int seed)
        {
            if (!Directory.Exists(dir))
            {
                return null;
            }

            string[] files = Directory.GetFiles(dir, $"actions-seed{seed}-*.txt");
            return files.Length == 0 ? null : files[0];
        }

        /// <summary>
        /// Deletes the folder recursively and swallows any error, so a locked file cannot replace
        /// the caller's result or exception with a cleanup failure.
        /// </summary>
        private static void TryDeleteDirectory(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            catch
            {
                // Cleanup best-effort.
            }
        }
    }
}
