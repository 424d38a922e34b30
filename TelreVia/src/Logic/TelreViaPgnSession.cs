/*
 * Records one game as it is played and writes it as a PGN-like text file. A caller starts the
 * record with Begin or BeginWithFen, or with BeginArchive, which also binds a file path and writes
 * the file at once. The caller then adds plies through AppendFromCommit or AppendPly and closes
 * the record with End. While a path is bound, each of these steps rewrites the whole file from
 * BuildDocument, so the file tracks the game after every ply. Until End runs, the document shows
 * result "*" and termination "Aborted".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Metadati display PGN (Event / Red / Blue).
    /// </summary>
    public sealed class TelreViaPgnGameMeta
    {
        /// <summary>
        /// These defaults are written as tags unless a caller sets them to blank; a blank Rules or
        /// Coord falls back to the formatter constants instead of being left out.
        /// </summary>
        public string Event { get; set; } = "Manual";
        public string Site { get; set; } = "Headless";
        public string Red { get; set; } = "AI";
        public string Blue { get; set; } = "AI";
        public string Rules { get; set; } = TelreViaPgnFormatter.DefaultRulesLabel;
        public string Coord { get; set; } = TelreViaPgnFormatter.CoordAxial;
        /// <summary>
        /// Null or blank values leave the Seed and GameIndex tags out of the document.
        /// </summary>
        public string Seed { get; set; }
        public string GameIndex { get; set; }
        /// <summary>
        /// When null, each BuildDocument call reads the clock again, so the Date and UTC tags can
        /// change between rewrites of the same file.
        /// </summary>
        public DateTime? Utc { get; set; }
        public DateTime? LocalDate { get; set; }
    }

    /// <summary>
    /// Sessione PGN TelreVia: il gestore partita chiama Begin/AppendFromCommit/End.
    /// </summary>
    public sealed class TelreViaPgnSession
    {
        /// <summary>
        /// Holds plies already formatted as text lines, so numbering and flags are fixed when each
        /// ply is added.
        /// </summary>
        private readonly List<string> _plies = new List<string>();
        private TelreViaPgnGameMeta _meta = new TelreViaPgnGameMeta();
        private string _fen = string.Empty;
        private string _board = string.Empty;
        /// <summary>
        /// Until End runs, the record reads as unfinished: result "*" and termination "Aborted".
        /// </summary>
        private string _result = "*";
        private string _termination = "Aborted";
        private bool _begun;
        private bool _ended;
        /// <summary>
        /// Null until a directory is bound; while it is null, FlushToDisk writes nothing.
        /// </summary>
        private string _archiveFilePath;

        /// <summary>Dopo FlushToDisk o BeginArchive / WriteToArchive.</summary>
        public string LastWritePath { get; private set; } = string.Empty;

        /// <summary>Semiplies registrati.</summary>
        public int PlyCount => _plies.Count;

        /// <summary>True dopo Begin / BeginWithFen.</summary>
        public bool HasBegun => _begun;

        public bool HasEnded => _ended;

        public string ArchiveFilePath => _archiveFilePath ?? string.Empty;

        public void Begin(
            Faction sideToMove,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            TelreViaPgnGameMeta meta = null)
        {
            // Clears every earlier state, including the bound path, so a file from a previous game
            // is no longer rewritten.
            _plies.Clear();
            _meta = meta ?? new TelreViaPgnGameMeta();
            _fen = TelreViaPgnFormatter.BuildFen(sideToMove, gridMap);
            _board = TelreViaPgnFormatter.BuildBoardMap(gridMap);
            _result = "*";
            _termination = "Aborted";
            _begun = true;
            _ended = false;
            LastWritePath = string.Empty;
            _archiveFilePath = null;
        }

        /// <summary>FEN already formatted (<c>Red</c>/<c>Blue</c> + pieces).</summary>
        public void BeginWithFen(
            string fen,
            TelreViaPgnGameMeta meta = null,
            string boardMap = null)
        {
            _plies.Clear();
            _meta = meta ?? new TelreViaPgnGameMeta();
            // A blank FEN becomes "Red ", which is the same text BuildFen gives for an empty board
            // with Red to move.
            _fen = string.IsNullOrWhiteSpace(fen) ? "Red " : fen.Trim();
            _board = string.IsNullOrWhiteSpace(boardMap) ? string.Empty : boardMap.Trim();
            _result = "*";
            _termination = "Aborted";
            _begun = true;
            _ended = false;
            LastWritePath = string.Empty;
            _archiveFilePath = null;
        }

        /// <summary>
        /// Archivia su disco da subito con FEN iniziale.
        /// Ogni <see cref="AppendPly"/> / fine / uscita riscrive lo stesso file.
        /// </summary>
        public string BeginArchive(
            Faction sideToMove,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            string archiveDirectory,
            int gameIndex1Based,
            TelreViaPgnGameMeta meta = null)
        {
            // Begin clears the archive path, so the directory must be bound after it; the flush
            // then writes the header with no plies.
            Begin(sideToMove, gridMap, meta);
            BindArchiveDirectory(archiveDirectory, gameIndex1Based);
            FlushToDisk();
            return LastWritePath;
        }

        public string BindArchiveDirectory(string archiveDirectory, int gameIndex1Based)
        {
            if (string.IsNullOrWhiteSpace(archiveDirectory))
                archiveDirectory = TelreViaArchivePaths.DefaultDirectory;
            // Creates the directory, or does nothing if it already exists; the game index only
            // chooses the file name.
            Directory.CreateDirectory(archiveDirectory);
            _archiveFilePath = Path.Combine(
                archiveDirectory,
                TelreViaArchivePaths.GameFileName(gameIndex1Based));
            LastWritePath = _archiveFilePath;
            return _archiveFilePath;
        }

        /// <summary>Riscrive il file archivio corrente (tags + plies + result).</summary>
        public void FlushToDisk()
        {
            // Writes nothing, without error, before Begin or while no path is bound; otherwise the
            // whole file is replaced, as UTF-8 without a byte-order mark.
            if (!_begun || string.IsNullOrWhiteSpace(_archiveFilePath))
                return;
            string dir = Path.GetDirectoryName(_archiveFilePath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(_archiveFilePath, BuildDocument(), new UTF8Encoding(false));
            LastWritePath = _archiveFilePath;
        }

        public void AppendPly(
            ShipType actorType,
            Vector2Int from,
            Vector2Int to,
            bool isCapture,
            ShipType capturedType = ShipType.None,
            ShipType promotedType = ShipType.None,
            TelreViaPgnPlyFlags flags = TelreViaPgnPlyFlags.None)
        {
            // Plies are ignored before Begin, after End, and when the actor type is None.
            if (!_begun || _ended || actorType == ShipType.None)
                return;

            // Numbering counts plies of both sides together, starting at 1, so the first recorded
            // ply is "1." whichever side moves.
            int no = _plies.Count + 1;
            _plies.Add(TelreViaPgnFormatter.FormatPly(
                no, actorType, from, to, isCapture, capturedType, promotedType, flags));
            FlushToDisk();
        }

        public void AppendFromCommit(
            ShipType actorType,
            Vector2Int from,
            Vector2Int to,
            bool isAttack,
            ShipType targetType,
            MatchCommitResult commit,
            bool isFormation,
            bool opponentInCheckAfter,
            bool mateOrMotherDestroyedByPly)
        {
            // Rejected or uncommitted results add nothing.
            if (commit.IsRejected || !commit.IsCommitted)
                return;

            // A ply counts as a capture when the caller says it was an attack, or when the commit
            // reports an attack and a target type is given. For example, isAttack false, a target
            // type set and commit.IsAttack true still gives a capture.
            bool isCapture = isAttack || (targetType != ShipType.None && commit.IsAttack);
            ShipType captured = isCapture ? targetType : ShipType.None;
            ShipType promoted = commit.HasPromotion ? commit.PromotedShipType : ShipType.None;
            TelreViaPgnPlyFlags flags = TelreViaPgnFormatter.InferFlags(
                commit, isFormation, opponentInCheckAfter, mateOrMotherDestroyedByPly);

            AppendPly(actorType, from, to, isCapture, captured, promoted, flags);
        }

        /// <summary>
        /// It can run more than once; each call overwrites the result and termination and rewrites
        /// the file, while any further plies are ignored.
        /// </summary>
        public void End(Faction? winner, VictoryReason? victory, DrawReason? draw, bool aborted)
        {
            if (!_begun) return;
            _result = TelreViaPgnFormatter.MapResult(winner, aborted);
            _termination = TelreViaPgnFormatter.MapTermination(winner, victory, draw, aborted);
            _ended = true;
            FlushToDisk();
        }

        /// <summary>
        /// This is the same as End, with the same check that Begin has run.
        /// </summary>
        public void UpdateOutcome(Faction? winner, VictoryReason? victory, DrawReason? draw, bool aborted)
        {
            if (!_begun) return;
            End(winner, victory, draw, aborted);
        }

        /// <summary>
        /// A game that has not ended is closed as aborted, with result "*", before it is written.
        /// </summary>
        public string WriteToArchive(string directory, int gameIndex1Based)
        {
            if (!_begun) return string.Empty;

            if (!_ended)
                End(null, null, null, aborted: true);

            // Once a path is bound, the directory and index arguments are ignored and the same
            // file is rewritten.
            if (!string.IsNullOrWhiteSpace(_archiveFilePath))
            {
                FlushToDisk();
                return LastWritePath;
            }

            if (string.IsNullOrWhiteSpace(directory))
                directory = TelreViaArchivePaths.DefaultDirectory;
            Directory.CreateDirectory(directory);

            // FlushToDisk also sets LastWritePath, so the returned path is the file just written.
            _archiveFilePath = Path.Combine(directory, TelreViaArchivePaths.GameFileName(gameIndex1Based));
            FlushToDisk();
            return LastWritePath;
        }

        /// <summary>Document corrente senza scrivere su disco.</summary>
        public string BuildDocument()
        {
            // Tags are written in a fixed order, with Result, Termination, PlyCount and FEN always
            // present before the optional metadata.
            DateTime now = _meta.LocalDate ?? DateTime.Now;
            DateTime utc = _meta.Utc ?? DateTime.UtcNow;

            StringBuilder doc = new StringBuilder();
            doc.AppendLine(TelreViaPgnFormatter.FormatTag("Format", TelreViaPgnFormatter.FormatVersion));
            doc.AppendLine(TelreViaPgnFormatter.FormatTag("Variant", TelreViaPgnFormatter.VariantName));
            doc.AppendLine(TelreViaPgnFormatter.FormatTag("Rules",
                string.IsNullOrWhiteSpace(_meta.Rules) ? TelreViaPgnFormatter.DefaultRulesLabel : _meta.Rules));
            doc.AppendLine(TelreViaPgnFormatter.FormatTag("Coord",
                string.IsNullOrWhiteSpace(_meta.Coord) ? TelreViaPgnFormatter.CoordAxial : _meta.Coord));
            doc.AppendLine(TelreViaPgnFormatter.FormatTag("Result", _result));
            doc.AppendLine(TelreViaPgnFormatter.FormatTag("Termination", _termination));
            doc.AppendLine(TelreViaPgnFormatter.FormatTag("PlyCount", _plies.Count.ToString(CultureInfo.InvariantCulture)));
            doc.AppendLine(TelreViaPgnFormatter.FormatTag("FEN", _fen));
            if (!string.IsNullOrWhiteSpace(_board))
                doc.AppendLine(TelreViaPgnFormatter.FormatTag("Board", _board));
            if (!string.IsNullOrWhiteSpace(_meta.Event))
                doc.AppendLine(TelreViaPgnFormatter.FormatTag("Event", _meta.Event));
            doc.AppendLine(TelreViaPgnFormatter.FormatTag("Date", now.ToString("yyyy.MM.dd")));
            if (!string.IsNullOrWhiteSpace(_meta.Site))
                doc.AppendLine(TelreViaPgnFormatter.FormatTag("Site", _meta.Site));
            if (!string.IsNullOrWhiteSpace(_meta.Red))
                doc.AppendLine(TelreViaPgnFormatter.FormatTag("Red", _meta.Red));
            if (!string.IsNullOrWhiteSpace(_meta.Blue))
                doc.AppendLine(TelreViaPgnFormatter.FormatTag("Blue", _meta.Blue));
            if (!string.IsNullOrWhiteSpace(_meta.Seed))
                doc.AppendLine(TelreViaPgnFormatter.FormatTag("Seed", _meta.Seed));
            if (!string.IsNullOrWhiteSpace(_meta.GameIndex))
                doc.AppendLine(TelreViaPgnFormatter.FormatTag("GameIndex", _meta.GameIndex));
            doc.AppendLine(TelreViaPgnFormatter.FormatTag("UTC", utc.ToString("yyyy-MM-ddTHH:mm:ssZ")));
            // A blank line separates tags from plies, and the result is repeated as a final line,
            // which the parser skips.
            doc.AppendLine();

            for (int i = 0; i < _plies.Count; i++)
                doc.AppendLine(_plies[i]);

            doc.AppendLine();
            doc.AppendLine(_result);
            return doc.ToString();
        }
    }
}
