/*
 * Turns game state and moves into the text pieces of a PGN-like record: axial positions as "q,r",
 * piece tokens, a starting-position line, a map of board features, numbered ply lines with flag
 * suffixes, result and termination labels, and bracketed tags. Both position builders walk a grid
 * dictionary, skip null or empty sectors, and sort by q, then r, so the text does not depend on
 * dictionary order. FormatPly ends by calling AppendFlags, and InferFlags derives those flags from
 * a commit result. Every method is static and keeps no state, and the struct at the end holds one
 * ply as read back from text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TelreVia.Planet;
using TelreVia.Sector;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Formattatore PGN per TelreVia (formato v1 testuale assiale).
    /// </summary>
    public static class TelreViaPgnFormatter
    {
        /// <summary>
        /// Written as the Format tag at the top of every document built by the session.
        /// </summary>
        public const string FormatVersion = "TelreVia-PGN-1";
        public const string VariantName = "TelreVia";
        public const string DefaultRulesLabel = "regolamento-finale";
        public const string CoordAxial = "axial";

        /// <summary>
        /// InvariantCulture keeps the integers in the same form whatever the machine's culture; for
        /// example, (3,-2) becomes "3,-2".
        /// </summary>
        public static string FormatAxial(Vector2Int axial)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1}", axial.x, axial.y);
        }

        public static string FormatAxial(int q, int r)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1}", q, r);
        }

        /// <summary>
        /// Only Blue gives 'B'; Red and any other value give 'R'.
        /// </summary>
        public static char FactionLetter(Faction faction)
        {
            return faction == Faction.Blue ? 'B' : 'R';
        }

        public static string FormatPieceToken(Faction faction, ShipType shipType, Vector2Int axial)
        {
            return FactionLetter(faction) + shipType.ToString() + "@" + FormatAxial(axial);
        }

        public static string BuildFen(Faction sideToMove, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // A side that is neither Red nor Blue falls back to Red, so the first word is always
            // "Red" or "Blue".
            if (sideToMove != Faction.Red && sideToMove != Faction.Blue)
                sideToMove = Faction.Red;

            List<(Vector2Int pos, Faction faction, ShipType type)> pieces = new List<(Vector2Int, Faction, ShipType)>();
            if (gridMap != null)
            {
                foreach (KeyValuePair<Vector2Int, ILogicSector> kv in gridMap)
                {
                    ILogicSector sec = kv.Value;
                    if (sec == null) continue;
                    ShipType st = sec.ShipInSector;
                    if (st == ShipType.None) continue;
                    Faction f = sec.ShipFaction;
                    // Ships of any faction other than Red or Blue are left out of the position.
                    if (f != Faction.Red && f != Faction.Blue) continue;
                    pieces.Add((kv.Key, f, st));
                }
            }

            // Sorts by q, then by r; for example, (0,2) comes before (1,-3), and (1,-3) comes
            // before (1,0).
            pieces.Sort((a, b) =>
            {
                int c = a.pos.x.CompareTo(b.pos.x);
                if (c != 0) return c;
                return a.pos.y.CompareTo(b.pos.y);
            });

            StringBuilder sb = new StringBuilder();
            // The result is the side, a space, then the tokens joined by ';'; with no pieces it is
            // just "Red " or "Blue ", with a trailing space.
            sb.Append(sideToMove == Faction.Blue ? "Blue" : "Red");
            sb.Append(' ');
            for (int i = 0; i < pieces.Count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(FormatPieceToken(pieces[i].faction, pieces[i].type, pieces[i].pos));
            }

            return sb.ToString();
        }

        public static string BuildBoardMap(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            List<(Vector2Int pos, string token)> features = new List<(Vector2Int, string)>();
            if (gridMap != null)
            {
                foreach (KeyValuePair<Vector2Int, ILogicSector> kv in gridMap)
                {
                    ILogicSector sec = kv.Value;
                    if (sec == null) continue;
                    string token = null;
                    CelestialBodyType cb = sec.CelestialBodyInSector;
                    // A celestial body takes precedence, so "BlackHoleZone" is used only for a
                    // sector in a black-hole zone that holds none of the four listed bodies.
                    if (cb == CelestialBodyType.Star) token = "Star";
                    else if (cb == CelestialBodyType.BlackHole) token = "BlackHole";
                    else if (cb == CelestialBodyType.Planet) token = "Planet";
                    else if (cb == CelestialBodyType.Asteroids) token = "Asteroids";
                    else if (sec.SectorTypeZone == SectorType.BlackHole) token = "BlackHoleZone";
                    if (token == null) continue;
                    features.Add((kv.Key, token));
                }
            }

            features.Sort((a, b) =>
            {
                int c = a.pos.x.CompareTo(b.pos.x);
                if (c != 0) return c;
                return a.pos.y.CompareTo(b.pos.y);
            });

            // An empty map gives an empty string, and the session then leaves out the Board tag.
            if (features.Count == 0) return string.Empty;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < features.Count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(features[i].token);
                sb.Append('@');
                sb.Append(FormatAxial(features[i].pos));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds one ply line; for example, ply 3 from (0,1) to (1,0) becomes "3. &lt;Actor&gt;
        /// 0,1-&gt;1,0", and as a capture it becomes "3. &lt;Actor&gt; 0,1x1,0 x&lt;Captured&gt;",
        /// followed by "=&lt;Promoted&gt;" after the destination when there is a promotion and then
        /// by any flags.
        /// </summary>
        public static string FormatPly(
            int plyNumber,
            ShipType actorType,
            Vector2Int from,
            Vector2Int to,
            bool isCapture,
            ShipType capturedType = ShipType.None,
            ShipType promotedType = ShipType.None,
            TelreViaPgnPlyFlags flags = TelreViaPgnPlyFlags.None)
        {
            StringBuilder line = new StringBuilder();
            line.Append(plyNumber);
            line.Append(". ");
            line.Append(actorType.ToString());
            line.Append(' ');
            line.Append(FormatAxial(from));
            // A non-capture writes '-' and then '>', so the separator is "x" or "->", the two
            // forms the parser's pattern accepts.
            line.Append(isCapture ? 'x' : '-');
            if (!isCapture) line.Append('>');
            line.Append(FormatAxial(to));

            // The promotion is written directly after the destination, with no space, before the
            // captured type.
            if (promotedType != ShipType.None)
            {
                line.Append('=');
                line.Append(promotedType.ToString());
            }

            // The captured type is written only for a capture that names one; a capture with None
            // shows only the 'x' separator.
            if (isCapture && capturedType != ShipType.None)
            {
                line.Append(" x");
                line.Append(capturedType.ToString());
            }

            AppendFlags(line, flags);
            return line.ToString();
        }

        /// <summary>
        /// Flags are written in a fixed order, each as " .name"; the parser only looks for these
        /// substrings, so order does not matter when reading back.
        /// </summary>
        public static void AppendFlags(StringBuilder sb, TelreViaPgnPlyFlags flags)
        {
            if (sb == null || flags == TelreViaPgnPlyFlags.None) return;
            if ((flags & TelreViaPgnPlyFlags.Check) != 0) sb.Append(" .check");
            if ((flags & TelreViaPgnPlyFlags.Mate) != 0) sb.Append(" .mate");
            if ((flags & TelreViaPgnPlyFlags.Formation) != 0) sb.Append(" .formation");
            if ((flags & TelreViaPgnPlyFlags.Collision) != 0) sb.Append(" .collision");
            if ((flags & TelreViaPgnPlyFlags.Hazard) != 0) sb.Append(" .hazard");
        }

        /// <summary>
        /// Aborted takes precedence over any winner; otherwise no winner is a draw "1/2-1/2", Red
        /// is "1-0", and any other faction is "0-1".
        /// </summary>
        public static string MapResult(Faction? winner, bool aborted)
        {
            if (aborted) return "*";
            if (!winner.HasValue) return "1/2-1/2";
            return winner.Value == Faction.Red ? "1-0" : "0-1";
        }

        /// <summary>
        /// A reason that does not match the outcome gives "Unknown"; for example, a winner with
        /// only a draw reason, or no winner and no draw reason.
        /// </summary>
        public static string MapTermination(Faction? winner, VictoryReason? victory, DrawReason? draw, bool aborted)
        {
            if (aborted) return "Aborted";
            if (winner.HasValue && victory.HasValue) return victory.Value.ToString();
            if (!winner.HasValue && draw.HasValue) return draw.Value.ToString();
            return "Unknown";
        }

        /// <summary>
        /// Formation is set by the caller's flag or by any ship transfer, and Hazard by any sector
        /// cleared at end of turn. Mate excludes Check, so at most one of the two is set, and
        /// Collision is never set here.
        /// </summary>
        public static TelreViaPgnPlyFlags InferFlags(
            MatchCommitResult commit,
            bool isFormation,
            bool opponentInCheckAfter,
            bool mateOrMotherDestroyedByPly)
        {
            TelreViaPgnPlyFlags f = TelreViaPgnPlyFlags.None;
            if (isFormation || (commit.ShipTransfers != null && commit.ShipTransfers.Count > 0))
                f |= TelreViaPgnPlyFlags.Formation;
            if (commit.ClearedEndTurn != null && commit.ClearedEndTurn.Count > 0)
                f |= TelreViaPgnPlyFlags.Hazard;
            if (mateOrMotherDestroyedByPly || commit.IsMotherCheckmate)
                f |= TelreViaPgnPlyFlags.Mate;
            else if (opponentInCheckAfter)
                f |= TelreViaPgnPlyFlags.Check;
            return f;
        }

        /// <summary>
        /// An empty name becomes "Unknown", and the name itself is not escaped.
        /// </summary>
        public static string FormatTag(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) name = "Unknown";
            if (value == null) value = string.Empty;
            // Backslashes are doubled before quotes are escaped, so the backslash added before a
            // quote is not doubled again; for example, a"b is written as "a\"b".
            value = value.Replace("\\", "\\\\").Replace("\"", "\\\"");
            return "[" + name + " \"" + value + "\"]";
        }
    }

    /// <summary>Un semiturno registrato nel PGN TelreVia.</summary>
    public readonly struct TelreViaPgnPly
    {
        /// <summary>
        /// These fields mirror the FormatPly arguments; Number is the number read from the text,
        /// not the index in the list of plies.
        /// </summary>
        public readonly int Number;
        public readonly ShipType ActorType;
        public readonly Vector2Int From;
        public readonly Vector2Int To;
        public readonly bool IsCapture;
        public readonly ShipType CapturedType;
        public readonly ShipType PromotedType;
        public readonly TelreViaPgnPlyFlags Flags;

        /// <summary>The step of the ply, To - From.</summary>
        public Vector2Int Delta => To - From;

        /// <summary>
        /// Stores each argument as given, with no checks.
        /// </summary>
        public TelreViaPgnPly(
            int number,
            ShipType actorType,
            Vector2Int from,
            Vector2Int to,
            bool isCapture,
            ShipType capturedType,
            ShipType promotedType,
            TelreViaPgnPlyFlags flags)
        {
            Number = number;
            ActorType = actorType;
            From = from;
            To = to;
            IsCapture = isCapture;
            CapturedType = capturedType;
            PromotedType = promotedType;
            Flags = flags;
        }
    }
}
