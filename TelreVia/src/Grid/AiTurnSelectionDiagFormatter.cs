/*
 * Builds one diagnostic text line per AI turn: which ship was picked, which ships were hanging and
 * whether each could save itself, and why the chosen rule won over them. Callers first turn each
 * candidate sector into a ShipSnap with BuildSnap, can fill its self-save flag from
 * ComputeHangCanSelfSave, and then pass the whole pool to FormatLine. FormatLine cuts the rule
 * label down to its base and finds the chosen snapshot. It then appends the hang, free and def
 * lists and the beat reason, each walked in pool order. The class keeps no state, so its methods
 * can be called in any order.
 */
using System;
using System.Collections.Generic;
using TelreVia.Ship;
using TelreVia.Ship.Logic;
using TelreVia.Ship.Logic.Policy;
using UnityEngine;

namespace TelreVia.Grid
{
    /// <summary>
    /// Riga diagnostica AI per simulazione / partita: quale <see cref="Ship.ShipType"/> è stato scelto,
    /// se era o/n in appeso, se poteva salvarsi, e chi altri aveva le stesse condizioni.
    /// Output su transcript-log sotto categoria <c># ai-diag</c>.
    /// </summary>
    public static class AiTurnSelectionDiagFormatter
    {
        /// <summary>Max pezzi in appeso elencati per riga (il resto come «+N»).</summary>
        public const int MaxHangEntries = 8;

        /// <summary>
        /// Fixed per-ship facts for one diagnostic line. Type, Coord and Iv describe the ship, and
        /// the flags and Score are whatever the caller computed for this turn. FormatLine reads
        /// only these fields, never a sector.
        /// </summary>
        public readonly struct ShipSnap
        {
            public readonly ShipType Type;
            public readonly string Coord;
            public readonly int Iv;
            public readonly bool Hanging;
            public readonly bool HangCanSelfSave;
            public readonly bool SurvivalCritical;
            public readonly bool CanHuntExposed;
            public readonly bool CanDefendUndefendedHanging;
            public readonly int Score;
            public readonly bool IsChosen;

            public ShipSnap(
                ShipType type,
                string coord,
                int iv,
                bool hanging,
                bool hangCanSelfSave,
                bool survivalCritical,
                bool canHuntExposed,
                bool canDefendUndefendedHanging,
                int score,
                bool isChosen)
            {
                Type = type;
                // A null coordinate is stored as "?", so the list formatters can append Coord
                // without null checks.
                Coord = coord ?? "?";
                Iv = iv;
                Hanging = hanging;
                HangCanSelfSave = hangCanSelfSave;
                SurvivalCritical = survivalCritical;
                CanHuntExposed = canHuntExposed;
                CanDefendUndefendedHanging = canDefendUndefendedHanging;
                Score = score;
                IsChosen = isChosen;
            }
        }

        /// <summary>
        /// Reads the type, coordinate and internal value from the sector and copies the caller's
        /// flags unchanged. A null sector gives ShipType.None at "?" with iv 0. The iv also stays 0
        /// when GetShipData reports no data.
        /// </summary>
        public static ShipSnap BuildSnap(
            Logic.ILogicSector sector,
            bool hanging,
            bool hangCanSelfSave,
            bool survivalCritical,
            bool canHuntExposed,
            bool canDefendUndefendedHanging,
            int score,
            bool isChosen)
        {
            ShipType shipType = sector != null ? sector.ShipInSector : ShipType.None;
            string coord = sector != null ? sector.CoordinateScacchistica : "?";
            int iv = 0;
            if (sector != null && sector.GetShipData(out ShipData data))
            {
                iv = data.internalValue;
            }

            return new ShipSnap(
                shipType,
                coord,
                iv,
                hanging,
                hangCanSelfSave,
                survivalCritical,
                canHuntExposed,
                canDefendUndefendedHanging,
                score,
                isChosen);
        }

        /// <summary>
        /// Salvezza minima al turno X+1: almeno una oppure se il pezzo è fermo, pari materiale su riprese avversarie.
        /// </summary>
        public static bool ComputeHangCanSelfSave(
            Logic.ILogicSector sector,
            IReadOnlyList<Logic.ILogicSector> moves,
            IReadOnlyList<Logic.ILogicSector> attacks,
            IReadOnlyDictionary<Vector2Int, Logic.ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, Logic.ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus = 0)
        {
            // If any of these three is null, no self-save is reported. The moves, attacks and
            // parameters go on to AgentHardRules without a null check here.
            if (sector == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            return AgentHardRules.HasAcceptableHangingSelfSave(
                sector,
                moves,
                attacks,
                gridMap,
                enemyPositions,
                parameters,
                formationAttackBonus);
        }

        /// <summary>
        /// Riga unica formattata per <c>gu-ap-log</c> (transcript del gioco) e simulazione.
        /// Iniziata con <c>#</c> / categoria <c># ai-diag</c>.
        /// </summary>
        public static string FormatLine(
            int turn,
            Faction side,
            string chosenRuleLabel,
            IReadOnlyList<ShipSnap> pool)
        {
            // A null or empty pool returns an empty string rather than a header-only line.
            if (pool == null || pool.Count == 0)
            {
                return string.Empty;
            }

            // The rule lists in BuildBeatReason match only the base, the text before the first
            // '+'.
            string ruleBase = StripRuleSuffix(chosenRuleLabel);

            // Only the first snapshot flagged IsChosen is used. If none is flagged, the line
            // prints "chosen=?" and BuildBeatReason gets no chosen ship.
            ShipSnap? chosen = null;
            for (int i = 0; i < pool.Count; i++)
            {
                if (pool[i].IsChosen)
                {
                    chosen = pool[i];
                    break;
                }
            }

            var sb = new System.Text.StringBuilder(192);
            // Example start: "# ai-diag t=12 Red chosen=<label>@<coord> score=40". The side prints
            // as the Faction enum's name.
            sb.Append("# ai-diag t=").Append(turn).Append(' ').Append(side).Append(' ');

            if (chosen.HasValue)
            {
                var c = chosen.Value;
                sb.Append("chosen=")
                  .Append(SimulationActionLogFormatter.ShipTypeLabel(c.Type))
                  .Append('@')
                  .Append(c.Coord)
                  .Append(" score=")
                  .Append(c.Score);
            }
            else
            {
                sb.Append("chosen=?");
            }

            // An empty base, from a null or empty label or one starting with '+', prints as "?".
            sb.Append(" rule=").Append(string.IsNullOrEmpty(ruleBase) ? "?" : ruleBase);

            sb.Append(" hang=");
            AppendHangList(sb, pool);
            sb.Append(" free=");
            // free lists ships that can hunt an exposed piece and are not hanging themselves. def
            // lists every ship that can defend an undefended hanging one, whether or not it hangs.
            AppendTaggedList(sb, pool, s => s.CanHuntExposed && !s.Hanging);
            sb.Append(" def=");
            AppendTaggedList(sb, pool, s => s.CanDefendUndefendedHanging);

            sb.Append(" beat=");
            sb.Append(BuildBeatReason(ruleBase, chosen, pool));

            return sb.ToString();
        }

        /// <summary>
        /// Rimuove i suffissi <c>+safe…</c> / estensioni di tipo <c>+pedone-free</c> per confrontare la regola base.
        /// </summary>
        private static string StripRuleSuffix(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return string.Empty;
            }

            // "difesa-pezzo+pedone-free" → "difesa-pezzo"
            int plusIndex = label.IndexOf('+');
            return plusIndex < 0 ? label : label.Substring(0, plusIndex);
        }

        /// <summary>
        /// Appends hanging ships as label@coord:iv&lt;Iv&gt;/save or /yield, separated by ';'. It
        /// counts every hanging ship but prints at most MaxHangEntries, then appends the overflow
        /// right after the last entry. For example, 10 hanging ships give 8 entries followed by
        /// "+2". With no hanging ship it prints an em dash.
        /// </summary>
        private static void AppendHangList(System.Text.StringBuilder sb, IReadOnlyList<ShipSnap> pool)
        {
            int shown = 0;
            int totalHanging = 0;
            for (int i = 0; i < pool.Count; i++)
            {
                if (!pool[i].Hanging)
                {
                    continue;
                }

                totalHanging++;
                if (shown >= MaxHangEntries)
                {
                    continue;
                }

                if (shown > 0)
                {
                    sb.Append(';');
                }

                var s = pool[i];
                sb.Append(SimulationActionLogFormatter.ShipTypeLabel(s.Type))
                  .Append('@')
                  .Append(s.Coord)
                  .Append(":iv")
                  .Append(s.Iv)
                  .Append('/')
                  .Append(s.HangCanSelfSave ? "save" : "yield");
                shown++;
            }

            if (totalHanging == 0)
            {
                sb.Append('—');
                return;
            }

            if (totalHanging > shown)
            {
                sb.Append("+").Append(totalHanging - shown);
            }
        }

        /// <summary>
        /// Prints each ship that matches pred as label@coord:iv&lt;Iv&gt;, separated by ';', in
        /// pool order, or an em dash when none match. It stops after maxTag entries and prints no
        /// count of the rest.
        /// </summary>
        private static void AppendTaggedList(System.Text.StringBuilder sb, IReadOnlyList<ShipSnap> pool, Func<ShipSnap, bool> pred)
        {
            const int maxTag = 8;
            int shown = 0;
            for (int i = 0; i < pool.Count; i++)
            {
                if (!pred(pool[i]))
                {
                    continue;
                }

                if (shown > 0)
                {
                    sb.Append(';');
                }

                var s = pool[i];
                sb.Append(SimulationActionLogFormatter.ShipTypeLabel(s.Type))
                  .Append('@')
                  .Append(s.Coord)
                  .Append(":iv")
                  .Append(s.Iv);
                shown++;
                if (shown >= maxTag)
                {
                    break;
                }
            }

            if (shown == 0)
            {
                sb.Append('—');
            }
        }

        /// <summary>
        /// "Beat" — perché la scelta ha la priorità sulle opportunità dei pezzi in appeso.
        /// </summary>
        private static string BuildBeatReason(
            string ruleBase,
            ShipSnap? chosen,
            IReadOnlyList<ShipSnap> pool)
        {
            // One pass sets four flags. anyDefender comes from every ship, while the save and
            // yield flags come only from hanging ones.
            bool anyHanging = false;
            bool anyHangingWithSave = false;
            bool anyHangingYield = false;
            bool anyDefender = false;

            for (int i = 0; i < pool.Count; i++)
            {
                var s = pool[i];
                if (s.CanDefendUndefendedHanging)
                {
                    anyDefender = true;
                }

                if (!s.Hanging)
                {
                    continue;
                }

                anyHanging = true;
                if (s.HangCanSelfSave)
                {
                    anyHangingWithSave = true;
                }
                else
                {
                    anyHangingYield = true;
                }
            }

            // The checks below run in a fixed order and the first match wins, so reordering them
            // changes the reason a pool gets. The order is: no hanging ship, chosen ship hanging,
            // essential rule, free capture, named tactical rules, soft rule with a savable hang,
            // all hangs yielding, then the fallback.
            if (!anyHanging)
            {
                return "no-hang";
            }

            // Scelta di un pezzo in appeso: traccia quale cluster salviamo.
            if (chosen.HasValue && chosen.Value.Hanging)
            {
                // Reports the chosen ship's own self-save flag, whatever the rule was.
                return chosen.Value.HangCanSelfSave
                    ? "chosen-hanging/save"
                    : "chosen-hanging/yield";
            }

            // Regole emergenze / tattiche forti: battono posizionale e molle.
            if (IsEssentialPriorityRule(ruleBase))
            {
                // Example: rule base "anti-scacco" gives "priority:anti-scacco>hang", even if a
                // hanging ship could save itself.
                return $"priority:{ruleBase}>hang";
            }

            // && binds tighter than ||, so this matches the pezzo-gratis rule, or any rule when
            // the chosen ship has CanHuntExposed set.
            if (ruleBase == "pezzo-gratis" || chosen.HasValue && chosen.Value.CanHuntExposed)
            {
                return "pezzo-gratis>hang";
            }

            if (ruleBase == "difesa-pezzo")
            {
                return "difesa-pezzo";
            }

            if (ruleBase == "pezzo-in-presa")
            {
                return "pezzo-in-presa";
            }

            // Regole "molli" (statistica, avvicinamento, statistica-prudente): cedono ai pezzi in appeso salvabili.
            if (anyHangingWithSave && IsSoftOrAssembleRule(ruleBase))
            {
                // Needs at least one savable hang and a soft rule. Example: one savable hang with
                // rule "statistica" gives "hang-can-save→statistica". An empty rule also counts as
                // soft here.
                return $"hang-can-save→{ruleBase}";
            }

            if (anyHangingYield && !anyHangingWithSave)
            {
                // Every hanging ship yields at this point, so the text depends only on whether any
                // ship in the pool could defend.
                return anyDefender && ruleBase != "difesa-pezzo"
                    ? $"hang-yield def-available→{ruleBase}"
                    : $"hang-yield no-def→{ruleBase}";
            }

            // Reached only when some hanging ship can save itself and the rule is in none of the
            // lists above.
            return $"chose:{(string.IsNullOrEmpty(ruleBase) ? "?" : ruleBase)}>hang";
        }

        /// <summary>
        /// Exact, case-sensitive matches on the stripped base. These rules outrank hanging pieces
        /// even when one of them could be saved.
        /// </summary>
        private static bool IsEssentialPriorityRule(string rule)
        {
            return rule == "fuga-vita"
                || rule == "scacco-Mother"
                || rule == "difesa-Mother"
                || rule == "kill-Mother"
                || rule == "anti-matto-≤3"
                || rule == "matto-≤3"
                || rule == "anti-scacco";
        }

        /// <summary>
        /// Also exact matches. A null or empty rule counts as soft here.
        /// </summary>
        private static bool IsSoftOrAssembleRule(string rule)
        {
            return rule == "statistica"
                || rule == "assembling-avvicinamento"
                || rule == "minaccia-principale"
                || rule == "scambio-favorevole"
                || rule == "no-scambio-sfavorevole"
                || rule == "scacco"
                || rule == "stringi-Mother"
                || rule == "logora-scorta"
                || rule == "drone-promo"
                || string.IsNullOrEmpty(rule);
        }
    }
}
