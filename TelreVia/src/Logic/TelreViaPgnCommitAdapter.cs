using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Maps <see cref="MatchCommitResult"/> to SPGN lines (Play-mode, replay, headless).
    /// </summary>
    public static class TelreViaPgnCommitAdapter
    {
        /// <summary>
        /// Returns false and writes nothing when the session has not begun, the source is not on
        /// this match's grid, the result was rejected or not committed, or there is no actor ship
        /// type.
        /// </summary>
        public static bool TryAppend(
            TelreViaPgnSession session,
            MatchManager match,
            MatchCommitContext context)
        {
            if (session == null || !session.HasBegun || match == null)
            {
                return false;
            }

            // The commit event is static, so commits from other MatchManager instances reach here
            // and are filtered out by grid identity.
            if (!BelongsToMatch(match, context.Source))
            {
                return false;
            }

            MatchCommitResult result = context.Result;
            if (result.IsRejected || !result.IsCommitted)
            {
                return false;
            }

            if (context.PgnActorType == ShipType.None)
            {
                return false;
            }

            bool isAttack = result.IsAttack;
            // The check flag is read from the match state when the event fires, not from the commit
            // result.
            bool opponentInCheckAfter = match.IsMotherCheckActive;
            // A commit is also recorded as checkmate when the game has ended with a victory
            // outcome, even without the mate flag on the result.
            bool checkmate = result.IsMotherCheckmate || (match.GameEnded && match.VictoryOutcome.HasValue);

            session.AppendFromCommit(
                context.PgnActorType,
                context.PgnFrom,
                context.PgnTo,
                isAttack,
                context.PgnTargetShipType,
                result,
                isFormation: IsFormationCommit(result),
                opponentInCheckAfter: opponentInCheckAfter,
                mateOrMotherDestroyedByPly: checkmate);

            return true;
        }

        /// <summary>Primary + follower hop melee → one <c>x|</c> token.</summary>
        public static bool IsFormationCommit(MatchCommitResult result)
        {
            // A null or empty transfer list is never a formation. Any single FormationMove or
            // FollowerMeleeOnArrival transfer makes it one.
            if (result.ShipTransfers == null || result.ShipTransfers.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < result.ShipTransfers.Count; i++)
            {
                ShipTransferKind kind = result.ShipTransfers[i].Kind;
                if (kind == ShipTransferKind.FormationMove
                    || kind == ShipTransferKind.FollowerMeleeOnArrival)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>True when <paramref name="source"/> is the live tile instance on this match's grid.</summary>
        public static bool BelongsToMatch(MatchManager match, ILogicSector source)
        {
            if (match?.GridMap == null || source == null)
            {
                return false;
            }

            // Reference equality means a sector at the same coordinates on another grid does not
            // count.
            return match.GridMap.TryGetValue(source.AxialCoords, out ILogicSector sector)
                && ReferenceEquals(sector, source);
        }
    }
}
