/*
 * Reads back the text the formatter and session write. Parse splits the text into lines, stores
 * bracketed tag lines in a dictionary, turns ply lines into TelreViaPgnPly values and wraps both
 * in a TelreViaPgnGame. Blank lines, lines starting with "{", result lines and lines that match
 * neither pattern are skipped. A ply line that matches the pattern but has a bad number, actor or
 * coordinate is dropped without error; only ParseFile throws, for a missing path. TelreViaPgnGame
 * then answers tag lookups with fallbacks and derives the winner and side to move from the Result
 * and FEN tags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>Partita TelreVia letta da PGN su disco.</summary>
    public sealed class TelreViaPgnGame
    {
        /// <summary>
        /// Keys are compared ordinally, and a tag that appears twice keeps its last value.
        /// </summary>
        public IReadOnlyDictionary<string, string> Tags { get; }
        public IReadOnlyList<TelreViaPgnPly> Plies { get; }
        public string SourcePath { get; }

        public TelreViaPgnGame(
            IReadOnlyDictionary<string, string> tags,
            IReadOnlyList<TelreViaPgnPly> plies,
            string sourcePath = null)
        {
            // Null arguments are replaced with empty collections and an empty path, so the
            // properties are never null.
            Tags = tags ?? new Dictionary<string, string>();
            Plies = plies ?? new List<TelreViaPgnPly>();
            SourcePath = sourcePath ?? string.Empty;
        }

        public string Result => GetTag("Result", "*");
        public string Termination => GetTag("Termination", "Unknown");
        public string Fen => GetTag("FEN", string.Empty);
        public string Board => GetTag("Board", string.Empty);

        /// <summary>FEN parsed from tag: first token "Red" or "Blue".</summary>
        public Faction SideToMoveFromFen => Fen.StartsWith("Blue") ? Faction.Blue : Faction.Red;

        /// <summary>
        /// Any result other than "1-0" or "0-1", including "1/2-1/2" and "*", gives null, so a draw
        /// and an unfinished game both give null.
        /// </summary>
        public Faction? Winner
        {
            get
            {
                if (Result == "1-0") return Faction.Red;
                if (Result == "0-1") return Faction.Blue;
                return null;
            }
        }

        /// <summary>
        /// A tag that is present but null also returns the fallback.
        /// </summary>
        public string GetTag(string name, string fallback = "")
        {
            if (Tags != null && Tags.TryGetValue(name, out string v) && v != null)
                return v;
            return fallback;
        }

        /// <summary>Faction that moved at semiply index (0-based), assuming standard alternation after side-to-move FEN.</summary>
        public Faction SideToMoveAtPly(int plyIndex0)
        {
            // Even indices belong to the side named first in the FEN; for example, with "Blue ..."
            // index 0 is Blue and index 1 is Red, and a negative index returns the first side.
            Faction first = SideToMoveFromFen;
            if (plyIndex0 < 0) return first;
            if (plyIndex0 % 2 == 0) return first;
            return first == Faction.Red ? Faction.Blue : Faction.Red;
        }
    }

    /// <summary>Parser PGN TelreVia (formato testuale v1).</summary>
    public static class TelreViaPgnParser
    {
        /// <summary>
        /// The value capture is greedy up to the last quote before the closing bracket, so escaped
        /// quotes inside the value stay in group 2 for Unescape.
        /// </summary>
        private static readonly Regex TagRegex =
            new Regex("^\\[(\\w+)\\s+\"(.*)\"\\]\\s*$",
                      RegexOptions.Compiled);

        /// <summary>
        /// The groups are number, actor, q and r of the origin, the "x" or "-&gt;" separator, q and
        /// r of the destination, an optional "=promotion", an optional " xcaptured" and the
        /// remaining text, where flags are looked for.
        /// </summary>
        private static readonly Regex PlyRegex =
            new Regex(@"^(\d+)\.\s+(\w+)\s+(-?\d+),(-?\d+)(x|->)(-?\d+),(-?\d+)(?:\s*=(\w+))?(?:\s+x(\w+))?(.*)$",
                      RegexOptions.Compiled);

        public static TelreViaPgnGame ParseFile(string path)
        {
            // This is the only place parsing throws; a blank or missing path raises
            // FileNotFoundException.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("PGN non trovato", path);
            string text = File.ReadAllText(path);
            return Parse(text, path);
        }

        public static TelreViaPgnGame Parse(string text, string sourcePath = null)
        {
            Dictionary<string, string> tags = new Dictionary<string, string>(StringComparer.Ordinal);
            List<TelreViaPgnPly> plies = new List<TelreViaPgnPly>();
            if (string.IsNullOrEmpty(text))
                return new TelreViaPgnGame(tags, plies, sourcePath);

            // The text is split on CRLF and LF, and Trim then removes any stray CR left by other
            // line endings.
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0) continue;

                // Tag lines are tested first, so a line matching the tag pattern is never read as
                // a ply.
                Match tm = TagRegex.Match(line);
                if (tm.Success)
                {
                    string key = tm.Groups[1].Value;
                    string val = Unescape(tm.Groups[2].Value);
                    tags[key] = val;
                    continue;
                }

                // Brace comments and the closing result line that BuildDocument writes are skipped
                // before the ply pattern is tried.
                if (line.StartsWith("{", StringComparison.Ordinal) ||
                    line == "1-0" || line == "0-1" || line == "1/2-1/2" || line == "*")
                    continue;

                Match pm = PlyRegex.Match(line);
                if (!pm.Success) continue;
                if (TryParsePly(pm, out TelreViaPgnPly ply))
                    plies.Add(ply);
            }

            return new TelreViaPgnGame(tags, plies, sourcePath);
        }

        /// <summary>
        /// Returns false, and the ply is dropped, when the number or a coordinate does not fit in
        /// an int, or the actor is not a ShipType name or is None.
        /// </summary>
        private static bool TryParsePly(Match m, out TelreViaPgnPly ply)
        {
            ply = default;
            if (!int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int plyNo))
                return false;

            // Enum names are matched with case sensitivity here, so "x" would not match an actor
            // written as "X".
            if (!Enum.TryParse(m.Groups[2].Value, false, out ShipType actor) || actor == ShipType.None)
                return false;

            if (!TryParseAxial(m.Groups[3].Value, m.Groups[4].Value, out Vector2Int from)) return false;
            if (!TryParseAxial(m.Groups[6].Value, m.Groups[7].Value, out Vector2Int to)) return false;

            bool isCapture = m.Groups[5].Value == "x";

            ShipType promoted = ShipType.None;
            // A promotion or captured name that does not parse does not reject the ply; the ply is
            // still added with whatever value TryParse leaves.
            if (m.Groups[8].Success && !string.IsNullOrEmpty(m.Groups[8].Value))
                Enum.TryParse(m.Groups[8].Value, out promoted);

            ShipType captured = ShipType.None;
            if (m.Groups[9].Success && !string.IsNullOrEmpty(m.Groups[9].Value))
                Enum.TryParse(m.Groups[9].Value, out captured);

            TelreViaPgnPlyFlags flags = ParseFlags(m.Groups[10].Value);

            ply = new TelreViaPgnPly(plyNo, actor, from, to, isCapture, captured, promoted, flags);
            return true;
        }

        /// <summary>
        /// The pattern already restricts these to digits with an optional '-', so a value too large
        /// for an int is the usual reason for failure.
        /// </summary>
        private static bool TryParseAxial(string qText, string rText, out Vector2Int axial)
        {
            axial = default;
            if (!int.TryParse(qText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int q))
                return false;
            if (!int.TryParse(rText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r))
                return false;
            axial = new Vector2Int(q, r);
            return true;
        }

        /// <summary>
        /// Each flag is a plain substring search anywhere in the trailing text, so order and
        /// spacing do not matter.
        /// </summary>
        private static TelreViaPgnPlyFlags ParseFlags(string suffix)
        {
            TelreViaPgnPlyFlags f = TelreViaPgnPlyFlags.None;
            if (string.IsNullOrEmpty(suffix)) return f;
            if (suffix.IndexOf(".check", StringComparison.Ordinal) >= 0) f |= TelreViaPgnPlyFlags.Check;
            if (suffix.IndexOf(".mate", StringComparison.Ordinal) >= 0) f |= TelreViaPgnPlyFlags.Mate;
            if (suffix.IndexOf(".formation", StringComparison.Ordinal) >= 0) f |= TelreViaPgnPlyFlags.Formation;
            if (suffix.IndexOf(".collision", StringComparison.Ordinal) >= 0) f |= TelreViaPgnPlyFlags.Collision;
            if (suffix.IndexOf(".hazard", StringComparison.Ordinal) >= 0) f |= TelreViaPgnPlyFlags.Hazard;
            return f;
        }

        /// <summary>
        /// Reverses FormatTag, turning the escaped quote back into a quote and then the doubled
        /// backslash back into one.
        /// </summary>
        private static string Unescape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }
}
