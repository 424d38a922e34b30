/*
 * Writes a PlayMode run's committed actions to a timestamped text file in the report folder, and
 * writes a separate summary file on request. CreatePlayMode opens the file and writes "#" header
 * lines. WriteLine and WriteBoardMap append while the instance is open, and Dispose closes the
 * writer. WriteSummary writes its own file without using the writer.
 */
using System;
using System.IO;
using System.Text;

namespace TelreVia.Logic
{
    /// <summary>
    /// Azioni committate per run <b>PlayMode</b>.
    /// </summary>
    public sealed class SimulationTempActionLog : IDisposable
    {
        private readonly StreamWriter _writer;
        private bool _disposed;

        public string ActionLogPath { get; }
        public string SummaryPath { get; private set; } = string.Empty;

        private SimulationTempActionLog(string path, StreamWriter writer)
        {
            ActionLogPath = path;
            _writer = writer;
        }

        /// <summary>Apre il log azioni PlayMode nella cartella report.</summary>
        public static SimulationTempActionLog CreatePlayMode(int seed, bool boardEvalEachTurn,
            string boardMap = null)
        {
            string root = BoardEvalBalanceReport.DefaultReportDirectory;
            Directory.CreateDirectory(root);
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Timestamps resolve only to the second, so two runs with the same seed started in the
            // same second get the same path.
            string path = Path.Combine(root, $"PlayMode-actions-seed{seed}-{stamp}.txt");
            // AutoFlush sends each line to the file as it is written, so the log holds every line
            // even if the run stops without Dispose; append false overwrites a file of the same
            // name.
            var writer = new StreamWriter(path, append: false, Encoding.UTF8) { AutoFlush = true };
            // Header lines start with "#", which ExtractDecisionKeys skips when reading action
            // logs.
            writer.WriteLine($"# PlayMode action log seed={seed} boardEvalEachTurn={boardEvalEachTurn} started={DateTime.Now:O}");
            if (!string.IsNullOrWhiteSpace(boardMap))
            {
                writer.WriteLine("# Board " + boardMap.Trim());
            }
            return new SimulationTempActionLog(path, writer);
        }

        public void WriteLine(string line)
        {
            // After Dispose, and for null or empty lines, writes are ignored instead of throwing.
            if (_disposed || string.IsNullOrEmpty(line))
            {
                return;
            }

            _writer.WriteLine(line);
        }

        public void WriteBoardMap(string boardMap)
        {
            if (_disposed || string.IsNullOrWhiteSpace(boardMap))
            {
                return;
            }

            _writer.WriteLine("# Board " + boardMap.Trim());
        }

        /// <summary>
        /// Works even after Dispose, because it does not use the writer. Each call writes a new
        /// timestamped file and stores its path in SummaryPath, and a null body writes an empty
        /// file.
        /// </summary>
        public string WriteSummary(string summaryBody, int seed)
        {
            string root = BoardEvalBalanceReport.DefaultReportDirectory;
            Directory.CreateDirectory(root);
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            SummaryPath = Path.Combine(root, $"PlayMode-summary-seed{seed}-{stamp}.txt");
            File.WriteAllText(SummaryPath, summaryBody ?? string.Empty, Encoding.UTF8);
            return SummaryPath;
        }

        /// <summary>
        /// Calls after the first do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _writer.Dispose();
        }
    }
}
