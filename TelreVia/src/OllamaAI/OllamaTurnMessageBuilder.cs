/*
 * Builds the per-turn user message for the Ollama model: the same legal action list as
 * OllamaPromptBuilder, with more match context. The actions come from
 * OllamaPromptBuilder.BuildLegalActions and the figures from an OllamaMatchContext snapshot. It
 * writes a header with turn, side, phase and evaluation, then material, ship counts and the gap,
 * and the check state of both Mothers. A hazard warning is added when needed, followed by both
 * fleet lines, the FEN, the board map and the numbered moves. The out list's indices match the
 * numbers in the text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TelreVia.Logic;
using TelreVia.Ship;
using TelreVia.Ship.Logic;

namespace TelreVia.OllamaAI
{
    public static class OllamaTurnMessageBuilder
    {
        /// <summary>
        /// turnIndex is only printed; it is not checked against the match.
        /// </summary>
        public static string Build(MatchManager match, Faction faction, int turnIndex, out List<OllamaLegalAction> actions)
        {
            actions = OllamaPromptBuilder.BuildLegalActions(match, faction);
            OllamaMatchContext ctx = OllamaMatchContext.Snapshot(match, faction);
            string fen = TelreViaPgnFormatter.BuildFen(faction, match.GridMap);
            string board = TelreViaPgnFormatter.BuildBoardMap(match.GridMap);
            // Any faction other than Blue is written as "Red", with "Blue" as its opponent.
            string you = faction == Faction.Blue ? "Blue" : "Red";
            string foe = faction == Faction.Blue ? "Red" : "Blue";

            StringBuilder sb = new StringBuilder(2048);
            sb.Append("Turn ");
            sb.Append(turnIndex.ToString(CultureInfo.InvariantCulture));
            sb.Append(" | You play as ");
            sb.Append(you);
            sb.Append(" | Phase: ");
            sb.Append(ctx.Phase.ToString());
            sb.Append(" | BoardEval: ");
            sb.Append(ctx.FormatSignedBoardEval());
            sb.Append(" (");
            // The favour label is worked out for the given faction, next to the signed evaluation.
            sb.Append(ctx.BoardEvalFavorLabel(faction));
            sb.AppendLine(")");

            sb.Append("Material: ");
            sb.Append(you);
            sb.Append(' ');
            sb.Append(ctx.OwnMaterial.ToString(CultureInfo.InvariantCulture));
            sb.Append(" pts (");
            sb.Append(ctx.OwnShipCount.ToString(CultureInfo.InvariantCulture));
            sb.Append(" ships), ");
            sb.Append(foe);
            sb.Append(' ');
            sb.Append(ctx.EnemyMaterial.ToString(CultureInfo.InvariantCulture));
            sb.Append(" pts (");
            sb.Append(ctx.EnemyShipCount.ToString(CultureInfo.InvariantCulture));
            sb.Append(" ships), gap ");
            sb.AppendLine(ctx.FormatSignedGap());

            sb.Append("Own Mother: ");
            // Own check is phrased as a must-resolve instruction; enemy check is reported as plain
            // state.
            sb.Append(ctx.OwnMotherInCheck ? "IN CHECK — you must resolve" : "safe");
            sb.Append(" | Enemy Mother: ");
            sb.AppendLine(ctx.EnemyMotherInCheck ? "in check" : "NOT in check");

            if (ctx.HasSurvivalCritical)
            {
                // Added when the snapshot reports at least one ship that must move this turn.
                sb.AppendLine("WARNING: at least one of your ships must move this turn or die (hazard).");
            }

            sb.Append("Your fleet (");
            sb.Append(you);
            sb.Append("): ");
            sb.AppendLine(ctx.OwnFleetLine);
            sb.Append("Enemy fleet (");
            sb.Append(foe);
            sb.Append("): ");
            sb.AppendLine(ctx.EnemyFleetLine);

            sb.Append("FEN: ");
            sb.AppendLine(fen);
            if (!string.IsNullOrEmpty(board))
            {
                sb.Append("Board: ");
                sb.AppendLine(board);
            }

            sb.AppendLine("Legal moves:");
            // Also covers a null list, writing "(none)" instead of failing.
            if (actions == null || actions.Count == 0)
            {
                sb.AppendLine("  (none)");
            }
            else
            {
                for (int i = 0; i < actions.Count; i++)
                {
                    sb.Append("  ");
                    sb.Append(actions[i].Index.ToString(CultureInfo.InvariantCulture));
                    sb.Append(") ");
                    sb.AppendLine(actions[i].Label);
                }
            }

            // The closing line asks only for an index, which the caller matches against the
            // returned list.
            sb.AppendLine("Choose the index of your best move.");
            return sb.ToString();
        }
    }
}
