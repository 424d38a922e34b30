/*
 * Gates player actions while a faction's Mother is under lethal check. The class is static and
 * keeps no state. IsCheckActive, IsSectorAllowed and IsSelectableUnderCheck decide which ships may
 * be selected. FilterMovesUnderCheck narrows move and attack lists using the lists precomputed in
 * a MotherCheckResult. FilterToResolvingActionsUnderCheck instead tests each destination through
 * MotherCheckRules. At commit time, CanCommitMove and CanCommitAttack reject actions that fail to
 * resolve the check or that expose the Mother. After the action,
 * IsCheckResolvedAfterCommittedAction re-evaluates the board, and TryRevertSimpleMovement can undo
 * a plain move through callbacks.
 */
using System.Collections.Generic;
using System.Linq;
using TelreVia.Ship;
using TelreVia.UI;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Gate di commit: <see cref="MotherCheckRules"/> valuta la mossa;
    /// qui vive il permesso concreto e i predicati condivisi dal flusso commit
    /// e dall'invariante di restore.
    /// </summary>
    public static class MotherCheckCommitGate
    {
        public static bool IsCheckActive(MotherCheckResult motherCheck)
        {
            // A null result counts as no check. Only the Check state activates the gate.
            return motherCheck != null && motherCheck.State == MotherCheckState.Check;
        }

        public static bool IsSectorAllowed(ILogicSector sector, MotherCheckResult motherCheck)
        {
            // With no active check, any non-null sector is allowed. Under check, only sectors that
            // pass IsSelectableUnderCheck are allowed.
            return sector != null && (!IsCheckActive(motherCheck) || IsSelectableUnderCheck(sector, motherCheck));
        }

        public static bool IsSelectableUnderCheck(ILogicSector sector, MotherCheckResult motherCheck)
        {
            if (sector == null || motherCheck == null)
            {
                return false;
            }

            if (sector.ShipInSector == ShipType.Mother)
            {
                // The Mother can be selected if it has at least one escape sector or one
                // counterattack target. A null list counts as empty.
                return (motherCheck.MotherEscapeSectors?.Count ?? 0) > 0
                    || (motherCheck.MotherCounterattackTargets?.Count ?? 0) > 0;
            }

            // Any other ship can be selected only if it is the AllySector of some defence move.
            // The comparison is by reference, because == on an interface type does not call a
            // user-defined operator.
            return motherCheck.AllyDefenseMoves != null
                && motherCheck.AllyDefenseMoves.Any(m => m.AllySector == sector);
        }

        public static void FilterMovesUnderCheck(
            ILogicSector sector,
            MotherCheckResult motherCheck,
            IReadOnlyList<ILogicSector> reachable,
            IReadOnlyList<ILogicSector> attackable,
            out List<ILogicSector> filteredReachable,
            out List<ILogicSector> filteredAttackable)
        {
            // Both outputs are always new lists, so callers may change them. Null inputs give
            // empty lists. When no check is active or the sector is null, the copies come back
            // unfiltered.
            filteredReachable = reachable != null
                ? new List<ILogicSector>(reachable)
                : new List<ILogicSector>();
            filteredAttackable = attackable != null
                ? new List<ILogicSector>(attackable)
                : new List<ILogicSector>();

            if (!IsCheckActive(motherCheck) || sector == null)
            {
                return;
            }

            if (sector.ShipInSector == ShipType.Mother)
            {
                // For the Mother, plain moves are kept only if they are escape sectors, and
                // attacks only if they are counterattack targets.
                filteredReachable = filteredReachable
                    .Where(s => motherCheck.MotherEscapeSectors.Contains(s))
                    .ToList();
                filteredAttackable = filteredAttackable
                    .Where(s => motherCheck.MotherCounterattackTargets.Contains(s))
                    .ToList();
                return;
            }

            // For any other ship, a destination is kept only if one of this sector's defence moves
            // has that destination and the matching IsAttack flag. Example: a single defence move
            // that is an attack on sector X leaves the reachable list empty and the attackable
            // list as just X, when X was in the input.
            var allowedMoves = motherCheck.AllyDefenseMoves
                .Where(m => m.AllySector == sector)
                .ToList();

            filteredReachable = filteredReachable
                .Where(s => allowedMoves.Any(m => !m.IsAttack && m.DestinationSector == s))
                .ToList();
            filteredAttackable = filteredAttackable
                .Where(s => allowedMoves.Any(m => m.IsAttack && m.DestinationSector == s))
                .ToList();
        }

        /// <summary>
        /// Come <see cref="FilterMovesUnderCheck"/>, ma tiene solo le destinazioni
        /// per cui <see cref="MotherCheckRules.WouldResolveLethalMotherCheckAfterMove"/> /
        /// <see cref="MotherCheckRules.WouldResolveLethalMotherCheckAfterAttack"/> (attacco
        /// ravvicinato o a distanza) risolvono lo scacco letale.
        /// </summary>
        public static void FilterToResolvingActionsUnderCheck(
            ILogicSector sector,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus,
            IReadOnlyList<ILogicSector> reachable,
            IReadOnlyList<ILogicSector> attackable,
            out List<ILogicSector> filteredReachable,
            out List<ILogicSector> filteredAttackable)
        {
            // Unlike FilterMovesUnderCheck, this does not read a MotherCheckResult; it tests each
            // destination through MotherCheckRules. Bad input gives two empty lists, not
            // unfiltered copies.
            filteredReachable = new List<ILogicSector>();
            filteredAttackable = new List<ILogicSector>();

            if (sector == null || gridMap == null || faction == Faction.None)
            {
                return;
            }

            if (reachable != null)
            {
                for (int i = 0; i < reachable.Count; i++)
                {
                    ILogicSector target = reachable[i];
                    if (target != null
                        && MotherCheckRules.WouldResolveLethalMotherCheckAfterMove(sector, target, faction, gridMap, default))
                    {
                        filteredReachable.Add(target);
                    }
                }
            }

            if (attackable != null)
            {
                for (int i = 0; i < attackable.Count; i++)
                {
                    ILogicSector target = attackable[i];
                    // A target is kept if either a melee attack (false) or a remote attack (true)
                    // would resolve the check. The melee test runs first, and || skips the remote
                    // test when it succeeds.
                    if (target != null
                        && (MotherCheckRules.WouldResolveLethalMotherCheckAfterAttack(
                                sector, target, faction, gridMap,
                                false,
                                formationAttackBonus,
                                default)
                            || MotherCheckRules.WouldResolveLethalMotherCheckAfterAttack(
                                sector, target, faction, gridMap,
                                true,
                                formationAttackBonus,
                                default)))
                    {
                        filteredAttackable.Add(target);
                    }
                }
            }
        }

        /// <summary>
        /// Gate di commit: sotto scacco una mossa è legale solo se
        /// valutata con <see cref="MotherCheckRules.WouldResolveLethalMotherCheckAfterMove"/>.
        /// Se il progetto non risolve (<c>Evaluate != None</c>), il commit viene rifiutato.
        /// In ogni caso la mossa resta soggetta a
        /// <see cref="MotherCheckRules.WouldAllyMoveExposeMotherToLethalThreat"/>.
        /// </summary>
        public static bool CanCommitMove(
            bool isCheckActive,
            ILogicSector shipSector,
            ILogicSector destinationSector,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            FormationManager.FormationMovementPlan plan,
            out string rejectReason)
        {
            // The resolution test runs only under an active check. The exposure test below always
            // runs. rejectReason is set on each failure and is null on success.
            if (isCheckActive)
            {
                if (!MotherCheckRules.WouldResolveLethalMotherCheckAfterMove(
                        shipSector, destinationSector, faction, gridMap, plan))
                {
                    rejectReason = "CommitMovement rifiutato: sotto scacco letale la mossa non risolve lo scacco (Evaluate != None).";
                    return false;
                }
            }

            // Even with no check active, a move is rejected if it would leave the Mother under a
            // direct lethal threat.
            if (MotherCheckRules.WouldAllyMoveExposeMotherToLethalThreat(
                    shipSector, destinationSector, faction, allyShips, enemyShips, gridMap, plan))
            {
                rejectReason = "CommitMovement rifiutato: dopo la mossa la Nave Madre resterebbe sotto colpo letale diretto.";
                return false;
            }

            rejectReason = null;
            return true;
        }

        /// <summary>
        /// Gate di commit attacco: stessa logica della mossa su
        /// <see cref="MotherCheckRules.WouldResolveLethalMotherCheckAfterAttack"/> /
        /// <see cref="MotherCheckRules.WouldAllyAttackExposeMotherToLethalThreat"/>.
        /// </summary>
        public static bool CanCommitAttack(
            bool isCheckActive,
            ILogicSector attackerSector,
            ILogicSector targetSector,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            bool remoteAttack,
            int formationAttackBonus,
            FormationManager.FormationMovementPlan formationPlan,
            out string rejectReason)
        {
            // Same two-step order as CanCommitMove. The attack kind (remote or melee), the
            // formation bonus and the plan are passed on to both MotherCheckRules tests.
            if (isCheckActive)
            {
                if (!MotherCheckRules.WouldResolveLethalMotherCheckAfterAttack(
                        attackerSector, targetSector, faction, gridMap, remoteAttack, formationAttackBonus, formationPlan))
                {
                    rejectReason = "CommitAttack rifiutato: sotto scacco letale l'attacco non risolve lo scacco (Evaluate != None).";
                    return false;
                }
            }

            if (MotherCheckRules.WouldAllyAttackExposeMotherToLethalThreat(
                    attackerSector, targetSector, faction, allyShips, enemyShips, gridMap, remoteAttack, formationAttackBonus, formationPlan))
            {
                rejectReason = "CommitAttack rifiutato: dopo l'attacco la Nave Madre resterebbe sotto colpo letale diretto.";
                return false;
            }

            rejectReason = null;
            return true;
        }

        /// <summary>
        /// Predicato del fine turno valutato sulla board corrente.
        /// Vero quando la fazione non è più in scacco letale.
        /// </summary>
        public static bool IsLethalCheckCleared(
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips)
        {
            // Makes the same Evaluate test as IsCheckResolvedAfterCommittedAction, but without
            // building a diagnostic message.
            return MotherCheckRules.Evaluate(faction, gridMap, allyShips, enemyShips).State == MotherCheckState.None;
        }

        /// <summary>
        /// Invariante terminale commit su mossa o scenario: lo scacco
        /// letale non deve più risultare attivo per la fazione che ha appena mosso.
        /// </summary>
        public static bool IsCheckResolvedAfterCommittedAction(
            Faction endingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            out string unresolvedDetail)
        {
            MotherCheckResult eval = MotherCheckRules.Evaluate(endingFaction, gridMap, allyShips, enemyShips);
            if (eval.State == MotherCheckState.None)
            {
                unresolvedDetail = null;
                return true;
            }

            // The diagnostic reports the state and the size of each result list. A null list is
            // shown as 0.
            unresolvedDetail =
                $"Scacco letale non risolto da {endingFaction} dopo la mossa " +
                $"(stato={eval.State}, minacce={eval.LethalThreats?.Count ?? 0}, " +
                $"fughe={eval.MotherEscapeSectors?.Count ?? 0}, " +
                $"contrattacchi={eval.MotherCounterattackTargets?.Count ?? 0}, " +
                $"difese={eval.AllyDefenseMoves?.Count ?? 0}): " +
                "mossa illegale, nessuna autodistruzione (pezzo B).";
            return false;
        }

        /// <summary>
        /// Annulla una mossa semplice (senza formazione né promozione): riporta la nave
        /// nel settore di partenza, aggiorna i pericoli e, se richiesto, ripristina il
        /// bonus del primo movimento.
        /// </summary>
        public static bool TryRevertSimpleMovement(
            ILogicSector sourceSector,
            ILogicSector destinationSector,
            ShipType shipType,
            Faction faction,
            ShipData shipData,
            FormationManager.FormationMovementPlan plan,
            ILogicSector promoSector,
            System.Action<Vector2Int, Vector2Int, Faction, ILogicSector> moveShip,
            System.Action<ILogicSector, ILogicSector, Faction> updateHazardAfterMove,
            System.Action onRestoreFirstMoveBonus = null)
        {
            // Returns false, changing nothing, for missing sectors, a formation or promotion move,
            // or missing callbacks. So only simple moves are ever reverted.
            if (sourceSector == null || destinationSector == null)
            {
                return false;
            }

            if (promoSector != null || plan.HasMembers)
            {
                return false;
            }

            if (moveShip == null || updateHazardAfterMove == null)
            {
                return false;
            }

            // Steps run in this order: the committed action is unregistered; the destination is
            // emptied; the source gets back its type, faction and data; then moveShip runs from
            // destination coords to source coords and the hazards are updated. The first-move
            // bonus is restored only when a callback is supplied.
            shipData.UnregisterCommittedAction();
            destinationSector.SetShipState(ShipType.None, Faction.None);
            sourceSector.SetShipState(shipType, faction);
            sourceSector.SetShipData(shipData);
            moveShip(destinationSector.AxialCoords, sourceSector.AxialCoords, faction, sourceSector);
            updateHazardAfterMove(destinationSector, sourceSector, faction);
            if (onRestoreFirstMoveBonus != null)
            {
                onRestoreFirstMoveBonus();
            }

            return true;
        }
    }
}
