/*
 * Turns a match position into an LLM prompt plus a numbered list of legal actions for one faction.
 * BuildLegalActions walks that faction's ships and builds, for each ship, a ShipLogicAgent with
 * legality filtering on. From the agent's reachable and attackable sectors it adds one entry per
 * move, then one per attack, each with an Index equal to its position in the list. Build combines
 * that list with the FEN and the board map into prompt text. The model's reply is read as an index
 * into the same list returned through the out parameter.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TelreVia.Logic;
using TelreVia.Ship;
using TelreVia.Ship.Logic;

namespace TelreVia.OllamaAI
{
    /// <summary>
    /// Builds the LLM prompt: FEN (<see cref="TelreViaPgnFormatter.BuildFen"/>), board map and numbered legal actions for
    /// <paramref name="faction"/>.
    /// </summary>
    public static class OllamaPromptBuilder
    {
        public static string Build(MatchManager match, Faction faction, out List<OllamaLegalAction> actions)
        {
            // The action list is built first, so the indices in the text match the list handed
            // back to the caller.
            actions = BuildLegalActions(match, faction);
            string fen = TelreViaPgnFormatter.BuildFen(faction, match.GridMap);
            string board = TelreViaPgnFormatter.BuildBoardMap(match.GridMap);

            StringBuilder sb = new StringBuilder(1024);
            sb.Append("You are playing TelreVia (hex strategy game). Play as ");
            // Any faction other than Blue is named Red.
            sb.Append(faction == Faction.Blue ? "Blue" : "Red");
            sb.AppendLine(".");
            sb.Append("FEN: ");
            sb.AppendLine(fen);
            // The board line is left out when the map string is empty.
            if (!string.IsNullOrEmpty(board))
            {
                sb.Append("Board: ");
                sb.AppendLine(board);
            }

            sb.AppendLine("Legal moves:");
            if (actions.Count == 0)
            {
                // An empty list is still written out as "(none)", so the prompt keeps the same
                // shape.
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

            sb.AppendLine("Reply with ONLY the index number of your chosen move.");
            return sb.ToString();
        }

        public static List<OllamaLegalAction> BuildLegalActions(MatchManager match, Faction faction)
        {
            List<OllamaLegalAction> result = new List<OllamaLegalAction>(64);
            // A null match or a finished game yields an empty list, not null.
            if (match == null || match.GameEnded)
            {
                return result;
            }

            // Blue uses Blue's positions; any other faction value uses Red's, for both the
            // friendly and enemy maps.
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> friendly = faction == Faction.Blue
                ? match.ShipPositionsBlue
                : match.ShipPositionsRed;
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> enemy = faction == Faction.Blue
                ? match.ShipPositionsRed
                : match.ShipPositionsBlue;

            if (friendly == null)
            {
                return result;
            }

            foreach (ILogicSector source in friendly.Values)
            {
                // Empty sectors, and sectors whose ship belongs to another faction, are skipped.
                if (source == null || source.ShipInSector == ShipType.None || source.ShipFaction != faction)
                {
                    continue;
                }

                // The agent is given the match's survival, Mother-check and formation-bonus state
                // with commit legality filters on; its sector lists become the candidate actions.
                bool mustMove = match.MustMoveThisTurnOrBeDestroyed(source);
                int formationMeleeAttackBonus = match.GetPotentialFormationAttackBonus(source);
                ShipLogicAgent agent = new ShipLogicAgent(
                    source,
                    match.GridMap,
                    match.ShipPositionsRed,
                    match.ShipPositionsBlue,
                    match.CelestialBodyPositions,
                    null,
                    isSurvivalCritical: mustMove,
                    isResolvingMotherCheck: match.IsMotherCheckActive,
                    motherCheckForCommitFilter: match.MotherCheck,
                    formationAttackBonusForCommitFilter: formationMeleeAttackBonus,
                    applyCommitLegalityFilters: true);

                List<ILogicSector> reachable = agent.ReachableSectors;
                List<ILogicSector> attackable = agent.AttackableSectors;

                // All of a ship's moves come before its attacks, and ships follow the enumeration
                // order of the position dictionary.
                if (reachable != null)
                {
                    for (int i = 0; i < reachable.Count; i++)
                    {
                        ILogicSector dest = reachable[i];
                        if (dest == null)
                        {
                            continue;
                        }

                        // Index is read before Add, so indices are 0-based and contiguous; for
                        // example, the third entry gets 2.
                        result.Add(new OllamaLegalAction
                        {
                            Index = result.Count,
                            Source = source,
                            Target = dest,
                            IsAttack = false,
                            PreferMelee = false,
                            Label = FormatMoveLabel(source, dest)
                        });
                    }
                }

                if (attackable != null)
                {
                    for (int i = 0; i < attackable.Count; i++)
                    {
                        ILogicSector target = attackable[i];
                        if (target == null)
                        {
                            continue;
                        }

                        // Melee or remote is decided per target, using the same formation bonus
                        // and the enemy positions.
                        bool preferMelee = ShipLogicAgent.PreferMeleeAttack(
                            source,
                            target,
                            match.GridMap,
                            formationMeleeAttackBonus,
                            enemy);

                        result.Add(new OllamaLegalAction
                        {
                            Index = result.Count,
                            Source = source,
                            Target = target,
                            IsAttack = true,
                            PreferMelee = preferMelee,
                            Label = FormatAttackLabel(source, target, preferMelee)
                        });
                    }
                }
            }

            return result;
        }

        private static string FormatMoveLabel(ILogicSector source, ILogicSector dest)
        {
            // Gives text such as "<ship>@<from> → <to> (move)", with axial coordinates formatted
            // by TelreViaPgnFormatter.
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}@{1} → {2} (move)",
                source.ShipInSector,
                TelreViaPgnFormatter.FormatAxial(source.AxialCoords),
                TelreViaPgnFormatter.FormatAxial(dest.AxialCoords));
        }

        private static string FormatAttackLabel(ILogicSector source, ILogicSector target, bool preferMelee)
        {
            // Adds the attack kind and the target's ship type, as in "<ship>@<from> → <to> (attack
            // melee vs <target ship>)".
            string kind = preferMelee ? "attack melee" : "attack remote";
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}@{1} → {2} ({3} vs {4})",
                source.ShipInSector,
                TelreViaPgnFormatter.FormatAxial(source.AxialCoords),
                TelreViaPgnFormatter.FormatAxial(target.AxialCoords),
                kind,
                target.ShipInSector);
        }
    }
}
