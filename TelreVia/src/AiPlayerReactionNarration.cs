/*
 * Picks one localized reaction line from the bot after the human's committed move. ResolveKey
 * walks a fixed priority list over the commit result, the target ship type and the two check
 * flags. It returns the key plus a ship label and a destroyed flag as out values. Mate, Mother
 * counter-attack and destruction reactions rank first, then check, exposure, combat outcomes,
 * collision, promotion, escaped check and formation, with a quiet reaction as the default. Narrate
 * formats the key, with the ship label when one survives, and may append a check warning.
 */
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship;
using TelreVia.Ship.Logic;

namespace TelreVia
{
    /// <summary>
    /// Prosa ricca di contesto: legge <see cref="MatchCommitResult"/> +
    /// <see cref="MatchCommitContext"/> e produce aggiunte da sfidante da mostrare nel log
    /// insieme alla mossa dell'umano. Non sostituisce la traduzione UDI/PGN: la completa con
    /// motivazioni, reazioni e narrazione tattica.
    /// </summary>
    public static class AiPlayerReactionNarration
    {
        public static string Narrate(MatchCommitContext context, bool humanWasInCheck, bool botInCheck)
        {
            // ship stays non-empty only for the heavy, escort, medium and Bomber reactions; every
            // other branch clears it, so those keys are formatted without an argument.
            string key = ResolveKey(context, humanWasInCheck, botInCheck, out string ship, out bool destroyed);
            string extra = string.IsNullOrEmpty(ship)
                ? GameGridLocalizationManager.Text(key)
                : GameGridLocalizationManager.Text(key, ship);

            // Pezzo distrutto e bot in scacco (non per la Mother): prima la reazione alla
            // perdita, poi l'avviso dello scacco.
            if (destroyed && botInCheck && key != "ai_react_kill_mother")
            {
                // The check warning has to be appended here because ResolveKey returns a
                // destruction key before it ever reaches the botInCheck branch.
                extra += "\n\n" + GameGridLocalizationManager.Text("ai_react_check");
            }

            return extra;
        }

        private static string ResolveKey(
            MatchCommitContext context,
            bool humanWasInCheck,
            bool botInCheck,
            out string ship,
            out bool destroyed)
        {
            MatchCommitResult result = context.Result;
            ShipType shipType = context.PgnTargetShipType;
            // The label is computed up front and then cleared by most branches; only the
            // destruction reactions that name the ship keep it.
            ship = shipType != ShipType.None
                ? SimulationActionLogFormatter.ShipTypeLabel(shipType)
                : string.Empty;
            destroyed = false;

            if (result.IsMotherCheckmate)
            {
                ship = string.Empty;
                return "ai_react_mate";
            }

            if (result.Kind == TargetCommitKind.AttackMotherCounterAttack)
            {
                ship = string.Empty;
                return "ai_react_mother_counter";
            }

            // Losing the Mother marks destroyed, but Narrate excludes this key from the appended
            // check warning.
            if (result.Kind == TargetCommitKind.AttackDestroyed && shipType == ShipType.Mother)
            {
                ship = string.Empty;
                destroyed = true;
                return "ai_react_kill_mother";
            }

            // An AttackDestroyed whose ship type matches none of the Mother, heavy, medium, Bomber
            // or Drone tests falls through to the later checks with destroyed still false.
            if (result.Kind == TargetCommitKind.AttackDestroyed && IsHeavy(shipType))
            {
                destroyed = true;
                return "ai_react_heavy";
            }

            if (result.Kind == TargetCommitKind.AttackMotherEscortDestroyed)
            {
                destroyed = true;
                return "ai_react_escort";
            }

            if (result.Kind == TargetCommitKind.AttackDestroyed && IsMedium(shipType))
            {
                destroyed = true;
                return "ai_react_medium";
            }

            if (result.Kind == TargetCommitKind.AttackDestroyed && shipType == ShipType.Bomber)
            {
                destroyed = true;
                return "ai_react_light";
            }

            if (result.Kind == TargetCommitKind.AttackDestroyed && shipType == ShipType.Drone)
            {
                destroyed = true;
                ship = string.Empty;
                return "ai_react_drone";
            }

            // Being in check outranks every non-destruction reaction below, including exposure and
            // knockback.
            if (botInCheck)
            {
                ship = string.Empty;
                return "ai_react_check";
            }

            // Exposure is considered only for attacks, and only when the attacker's current sector
            // still holds a ship.
            if (result.IsAttack && AttackerIsExposed(context))
            {
                ship = string.Empty;
                return "ai_react_exposed";
            }

            if (result.Kind == TargetCommitKind.AttackShieldKnockback)
            {
                ship = string.Empty;
                return "ai_react_knockback";
            }

            if (result.Kind == TargetCommitKind.AttackSurvivedNoKnockback)
            {
                ship = string.Empty;
                return "ai_react_whiff";
            }

            // A collision that destroys a ship on arrival is reported even if the move was not an
            // attack.
            if (HasOwnCollision(result))
            {
                ship = string.Empty;
                return "ai_react_collision";
            }

            if (result.HasPromotion)
            {
                ship = string.Empty;
                return "ai_react_promo";
            }

            // Escaping check is mentioned only when nothing more notable happened in the commit.
            if (humanWasInCheck)
            {
                ship = string.Empty;
                return "ai_react_escaped_check";
            }

            // The formation reaction applies to movement commits only, as judged by
            // TelreViaPgnCommitAdapter.
            if (result.IsMovement && TelreViaPgnCommitAdapter.IsFormationCommit(result))
            {
                ship = string.Empty;
                return "ai_react_formation";
            }

            ship = string.Empty;
            return "ai_react_quiet";
        }

        /// <summary>
        /// Flagship and Destroyer count as heavy here; Warp and Cruiser are the medium pair in
        /// IsMedium.
        /// </summary>
        private static bool IsHeavy(ShipType ship)
        {
            return ship == ShipType.Flagship || ship == ShipType.Destroyer;
        }

        private static bool IsMedium(ShipType ship)
        {
            return ship == ShipType.Warp || ship == ShipType.Cruiser;
        }

        /// <summary>
        /// A null transfer list means no collision; one CollisionDestroyOnArrival entry is enough
        /// to return true.
        /// </summary>
        private static bool HasOwnCollision(MatchCommitResult result)
        {
            if (result.ShipTransfers == null)
            {
                return false;
            }

            for (int i = 0; i < result.ShipTransfers.Count; i++)
            {
                if (result.ShipTransfers[i].Kind == ShipTransferKind.CollisionDestroyOnArrival)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The piece now sits in Target if it moved or advanced after attacking, otherwise it
        /// stayed in Source.
        /// </summary>
        private static bool AttackerIsExposed(MatchCommitContext context)
        {
            // Settore in cui si trova ora il pezzo che s'è mosso/combatte.
            ILogicSector attacker = (context.Result.IsMovement || context.Result.AttackerAdvanced)
                ? context.Target
                : context.Source;
            return attacker != null
                && attacker.ShipInSector != ShipType.None
                && attacker.IsExposedToImmediateCounterattack;
        }
    }
}
