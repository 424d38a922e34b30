/*
 * Turns the bot's internal move label and move delta into a player-facing sentence in the log.
 * Narrate reduces the detail string to a base label, maps it to a localized reason key and stops
 * there when no usable delta or ship label exists. Otherwise it picks a lead sentence from the
 * mover's ship label, the sector and a target ship name. The target comes first from the " vs "
 * marker in the action log line, then from the first parenthesis in the detail. A promotion note
 * may follow, and every result passes through SeparateSentences.
 */
using System;
using System.Text;
using TelreVia.Ship;
using TelreVia.Grid;
using TelreVia.Ship.Logic.Lookahead;

namespace TelreVia
{
    /// <summary>
    /// Traduce la motivazione interna della mossa del bot (statistica, mate in 3…) in prosa
    /// da sfidante, mantenendo i dettagli in log/debug.
    /// </summary>
    public static class AiPlayerFacingNarration
    {
        public static string Narrate(
            string detail,
            string actionLogLine,
            MateLineMoveDelta? delta,
            string sector)
        {
            // The attack-specific reason keys can only be chosen when a delta exists and reports
            // CapturedOrCombat; a null delta compares as false through the ?. == true test.
            string why = GameGridLocalizationManager.Text(
                ResolveWhyKey(ExtractBaseLabel(detail), delta?.CapturedOrCombat == true));

            // A delta with no from, no to and a mover type of None carries nothing to describe, so
            // only the reason sentence is returned.
            if (!delta.HasValue || (!delta.Value.HasFrom && !delta.Value.HasTo && delta.Value.MoverType == ShipType.None))
            {
                return SeparateSentences(why);
            }

            MateLineMoveDelta d = delta.Value;
            string ship = SimulationActionLogFormatter.ShipTypeLabel(d.MoverType);
            // An empty label or the "—" placeholder is treated as an unknown ship, and the
            // narration falls back to the reason alone.
            if (string.IsNullOrEmpty(ship) || ship == "—")
            {
                return SeparateSentences(why);
            }

            // An empty or "?" sector is replaced by the localized fallback so the lead sentence
            // never shows a bare question mark.
            string settore = string.IsNullOrEmpty(sector) || sector == "?"
                ? GameGridLocalizationManager.Text("ai_player_sector_fallback")
                : sector;
            string target = ExtractTarget(detail, actionLogLine);

            bool isAttack = d.CapturedOrCombat;
            string leadKey;
            // Branch order matters. A formation attack with no target fails the first two tests
            // and lands on "ai_player_lead_attack_open". An attack on "Bomber" with no formation
            // gives "ai_player_lead_attack".
            if (d.InvolvesFormation && isAttack && !string.IsNullOrEmpty(target))
            {
                leadKey = "ai_player_lead_formation_attack";
            }
            else if (d.InvolvesFormation && !isAttack)
            {
                leadKey = "ai_player_lead_formation";
            }
            else if (isAttack && !string.IsNullOrEmpty(target))
            {
                leadKey = "ai_player_lead_attack";
            }
            else if (isAttack)
            {
                leadKey = "ai_player_lead_attack_open";
            }
            else
            {
                leadKey = "ai_player_lead_move";
            }

            // The lead text receives ship, sector and target in that order; target may be an empty
            // string for keys that do not use it.
            string text = GameGridLocalizationManager.Text(leadKey, ship, settore, target) + " " + why;

            // The promotion note is added only when the mover's type actually changed to a real
            // type, not when MoverTypeAfter is None.
            if (d.MoverTypeAfter != d.MoverType && d.MoverTypeAfter != ShipType.None)
            {
                string after = SimulationActionLogFormatter.ShipTypeLabel(d.MoverTypeAfter);
                text += " " + GameGridLocalizationManager.Text("ai_player_promo_note", ship, after);
            }

            return SeparateSentences(text);
        }

        /// <summary>
        /// Spezza "frase uno. Frase due" in "frase uno.\n\nFrase due" per leggibilità nel box
        /// del log. Non tocca abbreviazioni tipo "Mother i1-e1-g1" (minuscolo dopo punto).
        /// </summary>
        private static string SeparateSentences(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var sb = new StringBuilder(text.Length + 16);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // A break is inserted only for '.', '!' or '?' followed by exactly one space and
                // an uppercase letter. "Ottimo. Ora" becomes "Ottimo.\n\nOra", while a trailing
                // period or a lowercase continuation is copied unchanged.
                if ((ch == '.' || ch == '!' || ch == '?')
                    && i + 2 < text.Length
                    && text[i + 1] == ' '
                    && char.IsUpper(text[i + 2]))
                {
                    sb.Append(ch);
                    sb.Append("\n\n");
                    i++; // salta lo spazio: la prossima iterazione è la lettera maiuscola
                }
                else
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Keeps only the text before the first '(' and then before the first '+', trimmed.
        /// "matto-≤3 + scacco (Bomber)" becomes "matto-≤3". A '(' or '+' at index 0 is not cut, and
        /// null or whitespace input gives an empty string.
        /// </summary>
        public static string ExtractBaseLabel(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail))
            {
                return string.Empty;
            }

            string d = detail.Trim();
            int paren = d.IndexOf('(');
            if (paren > 0)
            {
                d = d.Substring(0, paren);
            }

            int plus = d.IndexOf('+');
            if (plus > 0)
            {
                d = d.Substring(0, plus);
            }

            return d.Trim();
        }

        /// <summary>
        /// Scanned in this order by MatchShipToken, which returns the first name that fits.
        /// Matching is case-sensitive ordinal.
        /// </summary>
        private static readonly string[] ShipNames =
        {
            "Drone", "Bomber", "Cruiser", "Destroyer", "Warp", "Flagship", "Mother"
        };

        /// <summary>
        /// The action log line takes precedence: a ship after " vs " wins over one named in the
        /// detail's parentheses. When neither matches, the result is empty.
        /// </summary>
        private static string ExtractTarget(string detail, string actionLogLine)
        {
            string target = FindShipAfter(actionLogLine, " vs ");
            if (!string.IsNullOrEmpty(target))
            {
                return target;
            }

            return FindShipInParentheses(detail);
        }

        private static string FindShipAfter(string text, string marker)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Only the first occurrence of the marker is examined; later occurrences are ignored.
            int idx = text.IndexOf(marker, StringComparison.Ordinal);
            if (idx < 0)
            {
                return string.Empty;
            }

            return MatchShipToken(text, idx + marker.Length);
        }

        private static string FindShipInParentheses(string detail)
        {
            if (string.IsNullOrEmpty(detail))
            {
                return string.Empty;
            }

            int open = detail.IndexOf('(');
            // A '(' as the last character leaves nothing to match, so the result is empty.
            if (open < 0 || open + 1 >= detail.Length)
            {
                return string.Empty;
            }

            return MatchShipToken(detail, open + 1);
        }

        /// <summary>
        /// The name must start exactly at start, with no whitespace skipped. "(Cruiser)" read from
        /// after the '(' yields "Cruiser", and the returned value is always the entry from
        /// ShipNames.
        /// </summary>
        private static string MatchShipToken(string text, int start)
        {
            for (int i = 0; i < ShipNames.Length; i++)
            {
                string name = ShipNames[i];
                if (start + name.Length > text.Length)
                {
                    continue;
                }

                if (string.CompareOrdinal(text, start, name, 0, name.Length) != 0)
                {
                    continue;
                }

                // Evita match parziali (es. "Bomber" dentro "Bombers").
                int after = start + name.Length;
                if (after < text.Length && char.IsLetter(text[after]))
                {
                    continue;
                }

                return name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps a base label to a localization key; unknown, empty and "nessuna" labels all give
        /// the generic reason.
        /// </summary>
        private static string ResolveWhyKey(string baseLabel, bool isAttack)
        {
            if (string.IsNullOrEmpty(baseLabel))
            {
                return "ai_player_reason_generic";
            }

            // A prefix test, so any label beginning with "no-action" maps to the no-move reason
            // regardless of what follows.
            if (baseLabel.StartsWith("no-action", StringComparison.Ordinal))
            {
                return "ai_player_reason_no_move";
            }

            // Only "statistica" and "difesa-Mother" have attack variants, and these are checked
            // before the switch so the plain cases below apply only to non-attacks.
            if (isAttack && baseLabel == "statistica")
            {
                return "ai_player_reason_statistica_atk";
            }

            if (isAttack && baseLabel == "difesa-Mother")
            {
                return "ai_player_reason_difesa_mother_atk";
            }

            // Several labels share a key: "preparazione-stringi" reuses the stringi-Mother reason,
            // and "checkmate" and "game-ended" reuse the no-move reason.
            switch (baseLabel)
            {
                case "scacco-Mother": return "ai_player_reason_scacco_mother";
                case "kill-Mother": return "ai_player_reason_kill_mother";
                case "anti-matto-≤3": return "ai_player_reason_anti_matto";
                case "matto-≤3": return "ai_player_reason_matto";
                case "difesa-Mother": return "ai_player_reason_difesa_mother";
                case "fuga-vita": return "ai_player_reason_fuga_vita";
                case "pezzo-in-presa": return "ai_player_reason_pezzo_in_presa";
                case "pezzo-gratis": return "ai_player_reason_pezzo_gratis";
                case "difesa-pezzo": return "ai_player_reason_difesa_pezzo";
                case "anti-scacco": return "ai_player_reason_anti_scacco";
                case "minaccia-principale": return "ai_player_reason_minaccia_principale";
                case "scacco": return "ai_player_reason_scacco";
                case "scambio-favorevole": return "ai_player_reason_scambio_favorevole";
                case "no-scambio-sfavorevole": return "ai_player_reason_no_scambio_sfavorevole";
                case "drone-promo": return "ai_player_reason_drone_promo";
                case "stringi-Mother": return "ai_player_reason_stringi_mother";
                case "preparazione-stringi": return "ai_player_reason_stringi_mother";
                case "logora-scorta": return "ai_player_reason_logora_scorta";
                case "scorta-blocking": return "ai_player_reason_scorta_blocking";
                case "assembling-avvicinamento": return "ai_player_reason_assembling";
                case "anti-drone-promo": return "ai_player_reason_anti_drone_promo";
                case "statistica": return "ai_player_reason_statistica";
                case "force-move": return "ai_player_reason_force_move";
                case "force-attack": return "ai_player_reason_force_attack";
                case "checkmate": return "ai_player_reason_no_move";
                case "game-ended": return "ai_player_reason_no_move";
                case "nessuna": return "ai_player_reason_generic";
                default: return "ai_player_reason_generic";
            }
        }
    }
}
