using System;
using System.Collections.Generic;
using UnityEngine;
using TelreVia.Ship;
using TelreVia.Ship.Logic.Lookahead;

namespace TelreVia.Logic
{
    /// <summary>
    /// Stato di check alla Mother, stalemate e insufficient material (logica pura, no MonoBehaviour).
    /// </summary>
    public sealed class EndgameEvaluator
    {
        /// <summary>Soglia flotta solo alla Mother (N&gt;1 → IsStalemateCandidateFleetSize false).</summary>
        private const int MaxShipsForStalemateCheck = 1;

        /// <summary>
        /// A position counts as repeated once it has been recorded this many times.
        /// </summary>
        private const int ThreefoldRepetitionThreshold = 3;

        /// <summary>
        /// Maps a position key to the number of times it was seen. Nothing here clears it, so one
        /// instance should track one match.
        /// </summary>
        private readonly Dictionary<int, int> _positionHistory = new Dictionary<int, int>();

        public MotherCheckResult EvaluateMotherCheck(
            Faction defendingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips)
        {
            return MotherCheckRules.Evaluate(defendingFaction, gridMap, allyShips, enemyShips);
        }

        /// <summary>
        /// Mother viva, nessuna minaccia letale sulla Mother, flotta ridotta e nessuna mossa legale.
        /// </summary>
        public bool ShouldDeclareStalemate(
            MotherCheckResult motherCheck,
            Faction currentTurnFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            Func<ILogicSector, int> getFormationAttackBonus)
        {
            // Only a None result (the Mother lives with no lethal threat) with a known Mother
            // sector can lead to stalemate. A null result or any other state returns false.
            if (motherCheck == null || motherCheck.State != MotherCheckState.None ||
                motherCheck.MotherSector == null)
                return false;

            // Flotta ridotta alla sola Mother.
            if (!IsStalemateCandidateFleetSize(allyShips))
                return false;

            // The check result is passed along, so legality follows the current Mother-check
            // constraints.
            if (HasAnyLegalMove(currentTurnFaction, gridMap, allyShips, enemyShips, getFormationAttackBonus, motherCheck))
                return false;

            return true;
        }

        public bool IsInsufficientMaterial(
            IReadOnlyDictionary<Vector2Int, ILogicSector> redShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> blueShips)
        {
            return InsufficientMaterialRules.IsInsufficient(redShips, blueShips);
        }

        /// <summary>
        /// Every call counts one occurrence, so call once per position reached. It returns true on
        /// the third occurrence and on every later one. Positions whose keys collide share a count.
        /// </summary>
        public bool TryRecordThreefoldRepetition(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction currentTurnFaction)
        {
            int hash = LookaheadSimulationCache.ComputeGridFingerprint(gridMap);
            // The side to move is folded into the key, so the same grid with a different side to
            // move counts separately. The multiplication wraps on overflow in an unchecked
            // context.
            hash = hash * 31 + (int)currentTurnFaction;

            _positionHistory.TryGetValue(hash, out int count);
            count++;
            _positionHistory[hash] = count;

            return count >= ThreefoldRepetitionThreshold;
        }

        /// <summary>
        /// Indica se la fazione ha almeno una mossa legale: delega a <see cref="FactionHasAnyLegalMove"/>.
        /// </summary>
        public bool HasAnyLegalMove(
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> factionShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> opponentShips,
            Func<ILogicSector, int> getFormationAttackBonus,
            MotherCheckResult motherCheck = null)
        {
            return FactionHasAnyLegalMove(faction, gridMap, factionShips, opponentShips, getFormationAttackBonus, motherCheck);
        }

        /// <summary>
        /// Stesse regole di <see cref="HasAnyLegalMove"/>, senza istanza.
        /// </summary>
        public static bool FactionHasAnyLegalMove(
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> factionShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> opponentShips,
            Func<ILogicSector, int> getFormationAttackBonus = null,
            MotherCheckResult motherCheck = null)
        {
            // A null fleet or grid reports no legal move.
            if (factionShips == null || gridMap == null)
                return false;

            // A missing bonus callback means a formation bonus of 0 for every ship.
            if (getFormationAttackBonus == null)
                getFormationAttackBonus = _ => 0;

            // Stops at the first ship that has any move or attack. An empty fleet returns false.
            foreach (var kv in factionShips)
            {
                var sector = kv.Value;
                if (sector == null || sector.ShipInSector == ShipType.None)
                    continue;

                LegalMoveFilter.GetMoves(sector, gridMap, faction, factionShips, opponentShips, motherCheck,
                    getFormationAttackBonus(sector), LegalMoveFilterMode.ForCommit,
                    out var moves, out var attacks);
                if (moves.Count > 0 || attacks.Count > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Flotta ridotta al più a una nave (la sola Mother).
        /// </summary>
        public static bool IsStalemateCandidateFleetSize(IReadOnlyDictionary<Vector2Int, ILogicSector> ships)
        {
            if (ships == null)
                return false;
            return ships.Count <= MaxShipsForStalemateCheck;
        }

        /// <summary>
        /// Stesse regole del turno check a stallo: la Mother non è sotto minaccia letale e la fazione
        /// non ha mosse legali.
        /// </summary>
        /// <returns><c>true</c> se la posizione è di stallo.</returns>
        public static bool IsStalematePosition(
            ILogicSector mother,
            Faction motherFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips)
        {
            // Unlike ShouldDeclareStalemate, this takes no check result. It tests the lethal
            // threat directly and uses a formation bonus of 0.
            if (mother == null || gridMap == null || !IsStalemateCandidateFleetSize(allyShips))
                return false;
            if (MotherCheckRules.HasLethalThreatToMother(mother, enemyShips, gridMap))
                return false;
            return !FactionHasAnyLegalMove(motherFaction, gridMap, allyShips, enemyShips);
        }
    }
}
