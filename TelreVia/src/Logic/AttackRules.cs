/*
 * Resolves combat between ships on an axial hex grid. ComputeAttack runs the rule chain in
 * ComputeAttackOutcome. ResolveAttack also hands the outcome to the target sector, while
 * ResolveAttackSimulation only returns the resolution. The chain reads the defender's ShipData and
 * adjusts its shield bonus from neighbouring allies, or strips shields when a bomber attacks. It
 * then compares life with the attacker's strength and picks one of: destroyed, escort sacrificed,
 * mother withstood, shield knockback, or start-zone survival. Neighbour scans walk the shared
 * AxialDirections ring. The public helpers reuse the simulation and the shield contributor sets
 * for queries, such as whether a mother can be killed outright.
 */
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Planet;
using TelreVia.Sector;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Stateless rule set. Every method reads sectors through ILogicSector and the
    /// coordinate-to-sector map passed in, and ApplySectorState in ResolveAttack is the only step
    /// that hands a result back to a sector.
    /// </summary>
    public static class AttackRules
    {
        /// <summary>
        /// The six axial neighbour offsets in cyclic order, with neighbouring entries 60 degrees
        /// apart. Index arithmetic elsewhere depends on this order: +2 and +4 modulo 6 give the
        /// directions 120 degrees to either side, and the escort tie-break keeps the earliest
        /// entry.
        /// </summary>
        private static readonly Vector2Int[] AxialDirections =
        {
            new Vector2Int(1, 0),
            new Vector2Int(1, -1),
            new Vector2Int(0, -1),
            new Vector2Int(-1, 0),
            new Vector2Int(-1, 1),
            new Vector2Int(0, 1)
        };

        /// <summary>
        /// Always calls the outcome builder with requireAttacker true, so a null or empty attacking
        /// sector yields an Invalid resolution instead of a zero-strength attack.
        /// </summary>
        public static AttackComputationOutcome ComputeAttack(
            ILogicSector selectedSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            bool remoteAttack,
            int attackModifier = 0)
        {
            return ComputeAttackOutcome(selectedSector, targetSector, gridMap, remoteAttack, attackModifier, true);
        }

        /// <summary>
        /// Computes the same outcome as ResolveAttackSimulation, then applies it to the target
        /// sector. Use this for real moves and the simulation for previews or lookahead.
        /// </summary>
        public static AttackResolution ResolveAttack(
            ILogicSector selectedSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            bool remoteAttack,
            int attackModifier = 0)
        {
            AttackComputationOutcome outcome = ComputeAttack(selectedSector, targetSector, gridMap, remoteAttack, attackModifier);
            // The outcome carries the defender's ShipData with the shield bonus used in the
            // comparison, plus the ship type and faction captured before any change, so the target
            // can be updated from values that match the resolution.
            outcome.ApplySectorState(targetSector);

            return outcome.Resolution;
        }

        /// <summary>
        /// Skips the ApplySectorState call, which is why the mother-kill and escort queries below
        /// can probe several attack modes against the same target in a row.
        /// </summary>
        public static AttackResolution ResolveAttackSimulation(
            ILogicSector selectedSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            bool remoteAttack,
            int attackModifier = 0)
        {
            return ComputeAttack(selectedSector, targetSector, gridMap, remoteAttack, attackModifier).Resolution;
        }

        /// <summary>
        /// Rules are checked in a fixed order, and the first match wins. The order is: exposed
        /// non-mother target, then lethal attack (with a possible escort sacrifice for a mother),
        /// then a surviving mother, then shield knockback, then a remote hit on a start zone.
        /// Anything left is destroyed, so a non-lethal hit on an ordinary ship still destroys it
        /// when no knockback square is free.
        /// </summary>
        private static AttackComputationOutcome ComputeAttackOutcome(
            ILogicSector selectedSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            bool remoteAttack,
            int attackModifier,
            bool requireAttacker)
        {
            // A target without ship data cannot be attacked, whatever the attacker is.
            if (targetSector == null || !targetSector.GetShipData(out ShipData defendingShipData))
            {
                return InvalidOutcome();
            }

            // This check runs only when requireAttacker is set. The later calls that read
            // selectedSector.AxialCoords for knockback rely on it having passed.
            if (requireAttacker && (selectedSector == null || !selectedSector.GetShipData(out ShipData _)))
            {
                return InvalidOutcome();
            }

            // Captured before any resolution is built, so the outcome still reports what was
            // destroyed even after the sector is later cleared.
            ShipType destroyedShipType = targetSector.ShipInSector;
            Faction destroyedShipFaction = targetSector.ShipFaction;

            // An exposed target dies before shields or strength are considered. Mothers are
            // excluded, so they always go through the full life-versus-strength comparison.
            if (targetSector.IsExposedToImmediateCounterattack && destroyedShipType != ShipType.Mother)
            {
                return new AttackComputationOutcome(
                    TargetDestroyedResolution(targetSector, destroyedShipType, destroyedShipFaction),
                    defendingShipData,
                    destroyedShipType,
                    destroyedShipFaction);
            }

            // Replaces the defender's shield bonus for this attack only. Allies flanking the
            // attack line or guarding a mother raise it, and a bomber attacker cancels the base
            // shields instead.
            defendingShipData = ApplySharedShieldDefense(
                selectedSector,
                targetSector,
                gridMap,
                defendingShipData);

            // Bombers bypass the escort sacrifice below, so a lethal bomber hit on a mother
            // destroys it directly.
            bool attackerIsBomber = selectedSector != null && selectedSector.ShipInSector == ShipType.Bomber;
            // For example, a TotalAttack of 3 with a formation modifier of 2, capped at a
            // maxAttack of 4, and then attacked remotely gives 4 - 1 = 3. The attack succeeds
            // against a TotalLife of 3 or less.
            int attackingStrength = GetAttackStrength(selectedSector, remoteAttack, attackModifier);

            // Equality is lethal: strength 3 destroys a defender with exactly 3 total life.
            if (defendingShipData.TotalLife <= attackingStrength)
            {
                // A lethal hit on a mother with an allied ship next to it kills that escort
                // instead. The mother sector is still reported as the target, and the resolution
                // records which neighbour was lost.
                if (destroyedShipType == ShipType.Mother &&
                    !attackerIsBomber &&
                    TryResolveMotherEscortSacrifice(targetSector, gridMap, out ILogicSector sacrificedEscortSector, out ShipType sacrificedEscortType, out Faction sacrificedEscortFaction))
                {
                    return new AttackComputationOutcome(
                        AttackResolution.EscortSacrificed(
                            targetSector,
                            sacrificedEscortSector,
                            sacrificedEscortType,
                            sacrificedEscortFaction,
                            remoteAttack),
                        defendingShipData,
                        destroyedShipType,
                        destroyedShipFaction);
                }

                return new AttackComputationOutcome(
                    TargetDestroyedResolution(targetSector, destroyedShipType, destroyedShipFaction),
                    defendingShipData,
                    destroyedShipType,
                    destroyedShipFaction);
            }

            // A mother never gets knocked back or saved by the start-zone rule. A non-lethal hit
            // simply fails against it.
            if (destroyedShipType == ShipType.Mother)
            {
                return new AttackComputationOutcome(
                    AttackResolution.MotherWithstoodAttack(targetSector, remoteAttack),
                    defendingShipData,
                    destroyedShipType,
                    destroyedShipFaction);
            }

            // A non-lethal hit on an ordinary ship pushes it one hex away from the attacker if a
            // free, enterable sector exists in one of the candidate directions.
            if (GetShieldKnockbackDestination(selectedSector, targetSector, gridMap, defendingShipData, out ILogicSector shieldKnockbackDestination))
            {
                return new AttackComputationOutcome(
                    AttackResolution.ShieldKnockback(targetSector, shieldKnockbackDestination),
                    defendingShipData,
                    destroyedShipType,
                    destroyedShipFaction);
            }

            // Only remote attacks get this protection, and only when knockback was impossible. A
            // melee attack that falls through here destroys the defender even in a start zone.
            if (remoteAttack && targetSector.SectorTypeZone == SectorType.StartZone)
            {
                return new AttackComputationOutcome(
                    AttackResolution.StartZoneDefenderSurvived(targetSector),
                    defendingShipData,
                    destroyedShipType,
                    destroyedShipFaction);
            }

            // A non-lethal hit on a non-mother that neither knocks back nor hits a start zone
            // still ends in destruction.
            return new AttackComputationOutcome(
                TargetDestroyedResolution(targetSector, destroyedShipType, destroyedShipFaction),
                defendingShipData,
                destroyedShipType,
                destroyedShipFaction);
        }

        /// <summary>
        /// Used when the target or the required attacker lacks ship data. Type and faction are
        /// None, so nothing is reported as destroyed.
        /// </summary>
        private static AttackComputationOutcome InvalidOutcome()
        {
            return new AttackComputationOutcome(
                AttackResolution.Invalid(),
                default(ShipData),
                ShipType.None,
                Faction.None);
        }

        private static AttackResolution TargetDestroyedResolution(
            ILogicSector targetSector,
            ShipType destroyedShipType,
            Faction destroyedShipFaction)
        {
            return AttackResolution.TargetDestroyed(targetSector, destroyedShipType, destroyedShipFaction);
        }

        /// <summary>
        /// Public so previews can show the same number the combat uses. A missing or empty attacker
        /// has strength 0.
        /// </summary>
        public static int GetAttackStrength(
            ILogicSector attackingSector,
            bool remoteAttack,
            int attackModifier = 0)
        {
            if (attackingSector == null || !attackingSector.GetShipData(out ShipData attackingShipData))
            {
                return 0;
            }

            // The modifier is added before the cap, so a formation bonus cannot push a ship past
            // its maxAttack.
            int attackingStrength = attackingShipData.TotalAttack + attackModifier;
            // A maxAttack of 0 or less means no cap applies.
            if (attackingShipData.maxAttack > 0)
            {
                attackingStrength = Mathf.Min(attackingShipData.maxAttack, attackingStrength);
            }

            // The remote penalty of 1 is applied after the cap and floored at 0. For example,
            // TotalAttack 0 attacking remotely gives max(0, -1) = 0, never a negative strength.
            return Mathf.Max(0, attackingStrength + (remoteAttack ? -1 : 0));
        }

        /// <summary>
        /// Picks the allied neighbour of a mother that dies in its place. The lowest internalValue
        /// is chosen first, then the shortest hex distance to the star (or origin), then the
        /// earliest AxialDirections entry. Returns false, with all outs cleared, if no same-faction
        /// neighbour has ship data.
        /// </summary>
        private static bool TryResolveMotherEscortSacrifice(
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            out ILogicSector escortSector,
            out ShipType escortShipType,
            out Faction escortShipFaction)
        {
            escortSector = null;
            escortShipType = ShipType.None;
            escortShipFaction = Faction.None;

            if (motherSector == null ||
                gridMap == null ||
                motherSector.ShipInSector != ShipType.Mother ||
                motherSector.ShipFaction == Faction.None)
            {
                return false;
            }

            // The star's coordinates, or (0,0) when no star is on the map, serve as the reference
            // point for the distance tie-break.
            Vector2Int deepSpaceAnchor = GetBoardCenterOrStarCoords(gridMap);
            int lowestRank = int.MaxValue;
            int nearestDistanceFromAnchor = int.MaxValue;

            // Only the six direct neighbours are considered. Escorts two hexes away never qualify.
            foreach (Vector2Int direction in AxialDirections)
            {
                Vector2Int coords = motherSector.AxialCoords + direction;
                if (!gridMap.TryGetValue(coords, out ILogicSector adjacentSector) || adjacentSector == null)
                {
                    continue;
                }

                // Neighbours without readable ship data are skipped, because their internalValue
                // is needed as the rank.
                if (adjacentSector.ShipInSector == ShipType.None ||
                    adjacentSector.ShipFaction != motherSector.ShipFaction ||
                    !adjacentSector.GetShipData(out ShipData adjacentShipData))
                {
                    continue;
                }

                // Example: escorts with internalValue 2 and 5 give rank 2 the sacrifice. Two
                // escorts both at rank 2, at distances 4 and 3 from the anchor, give the one at
                // distance 3.
                int rank = adjacentShipData.internalValue;
                int distanceFromAnchor = GridCoordinates.HexDistance(adjacentSector.AxialCoords, deepSpaceAnchor);

                // The lowest internalValue is sacrificed first. On equal rank the escort nearer
                // the anchor wins. On a full tie the first one in AxialDirections order is kept,
                // because a later one must be strictly better.
                bool preferByRank = rank < lowestRank;
                bool preferByTieBreak = rank == lowestRank && distanceFromAnchor < nearestDistanceFromAnchor;
                if (!preferByRank && !preferByTieBreak)
                {
                    continue;
                }

                lowestRank = rank;
                nearestDistanceFromAnchor = distanceFromAnchor;
                escortSector = adjacentSector;
                escortShipType = adjacentSector.ShipInSector;
                escortShipFaction = adjacentSector.ShipFaction;
            }

            // Any accepted candidate sets escortSector, so this is true exactly when at least one
            // neighbour passed the filters.
            return escortSector != null;
        }

        /// <summary>
        /// Tries the special two-step off-axis pattern first, then the generic steps from
        /// GetAttackStepsByPriority. Each candidate must be in the map, hold no ship, and pass
        /// CanOccupyShieldKnockbackSector. The first candidate that qualifies becomes the
        /// destination.
        /// </summary>
        private static bool GetShieldKnockbackDestination(
            ILogicSector selectedSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipData defendingShipData,
            out ILogicSector shieldKnockbackDestination)
        {
            shieldKnockbackDestination = null;

            // When the special pattern matches but both of its squares are blocked, the generic
            // steps below still get a chance. For (1,-2) those are the same two directions, only
            // in score order.
            if (GetCenterPrioritizedVerticalKnockback(
                selectedSector,
                targetSector,
                gridMap,
                defendingShipData,
                out shieldKnockbackDestination))
            {
                return true;
            }

            // For a straight-line attack this yields a single step directly away from the
            // attacker. Otherwise it yields the best and second-best aligned directions.
            foreach (Vector2Int step in GetAttackStepsByPriority(selectedSector.AxialCoords, targetSector.AxialCoords))
            {
                Vector2Int destinationCoords = targetSector.AxialCoords + step;
                if (!gridMap.TryGetValue(destinationCoords, out ILogicSector destinationSector))
                {
                    continue;
                }

                if (destinationSector.ShipInSector != ShipType.None)
                {
                    continue;
                }

                if (!CanOccupyShieldKnockbackSector(destinationSector, defendingShipData))
                {
                    continue;
                }

                shieldKnockbackDestination = destinationSector;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles attacks whose offset from attacker to target is (1,-2) or (-1,2). For these, the
        /// knockback can go along the r axis or along the diagonal between that axis and the q
        /// axis, and the candidate that ends closer to the board center is tried first.
        /// </summary>
        private static bool GetCenterPrioritizedVerticalKnockback(
            ILogicSector selectedSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipData defendingShipData,
            out ILogicSector destination)
        {
            destination = null;

            Vector2Int from = selectedSector.AxialCoords;
            Vector2Int to = targetSector.AxialCoords;
            int dq = to.x - from.x;
            int dr = to.y - from.y;

            if (!IsForwardVerticalSpecialAttackPattern(dq, dr))
            {
                return false;
            }

            // Example: offset (1,-2) gives vertical (0,-1) and diagonal (1,-1). These are exactly
            // the two hex directions flanking that off-axis attack.
            int verticalDirection = dr > 0 ? 1 : -1;
            int diagonalDirection = dq > 0 ? 1 : -1;

            Vector2Int verticalKnockback = new Vector2Int(0, verticalDirection);
            Vector2Int diagonalKnockback = new Vector2Int(diagonalDirection, verticalDirection);

            // Uses the same star-or-origin anchor as the escort tie-break, so a knockback toward
            // the star wins over a knockback away from it.
            Vector2Int centerCoords = GetBoardCenterOrStarCoords(gridMap);
            Vector2Int preferredKnockback = verticalKnockback;
            Vector2Int fallbackKnockback = diagonalKnockback;

            int verticalCenterDistance = GridCoordinates.HexDistance(targetSector.AxialCoords + verticalKnockback, centerCoords);
            int diagonalCenterDistance = GridCoordinates.HexDistance(targetSector.AxialCoords + diagonalKnockback, centerCoords);

            // The comparison is strict, so on equal distances the vertical push stays preferred.
            if (diagonalCenterDistance < verticalCenterDistance)
            {
                preferredKnockback = diagonalKnockback;
                fallbackKnockback = verticalKnockback;
            }

            // The fallback is tried only if the preferred square is missing, occupied or not
            // enterable. The out parameter is reset to null before each attempt.
            if (ResolveKnockbackDestination(targetSector.AxialCoords + preferredKnockback, gridMap, defendingShipData, out destination))
            {
                return true;
            }

            if (ResolveKnockbackDestination(targetSector.AxialCoords + fallbackKnockback, gridMap, defendingShipData, out destination))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires exactly one step in q and two in r with opposite signs. dr 2 gives dr/2 = 1, so
        /// dq must be -1. dr -2 requires dq 1. Offsets such as (1,2) or (2,-1) do not match.
        /// </summary>
        private static bool IsForwardVerticalSpecialAttackPattern(int dq, int dr)
        {
            if (Mathf.Abs(dq) != 1 || Mathf.Abs(dr) != 2)
            {
                return false;
            }

            // dr is always ±2 here, so the integer division is exact.
            return dq == -(dr / 2);
        }

        /// <summary>
        /// Returns the key of the first star sector met while enumerating the map, or
        /// Vector2Int.zero if none exists. With several stars, the pick follows the dictionary's
        /// enumeration order.
        /// </summary>
        private static Vector2Int GetBoardCenterOrStarCoords(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            foreach (KeyValuePair<Vector2Int, ILogicSector> kvp in gridMap)
            {
                if (kvp.Value != null && kvp.Value.CelestialBodyInSector == CelestialBodyType.Star)
                {
                    return kvp.Key;
                }
            }

            return Vector2Int.zero;
        }

        /// <summary>
        /// Applies the same three checks as the generic knockback loop, for one specific
        /// coordinate.
        /// </summary>
        private static bool ResolveKnockbackDestination(
            Vector2Int coords,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipData defendingShipData,
            out ILogicSector destination)
        {
            destination = null;

            if (!gridMap.TryGetValue(coords, out ILogicSector destinationSector))
            {
                return false;
            }

            if (destinationSector.ShipInSector != ShipType.None)
            {
                return false;
            }

            if (!CanOccupyShieldKnockbackSector(destinationSector, defendingShipData))
            {
                return false;
            }

            destination = destinationSector;
            return true;
        }

        /// <summary>
        /// Lazily yields at most two unit steps, ordered by how well they point along the attack
        /// vector from 'from' to 'to'. Callers treat the first free one as the push direction.
        /// </summary>
        private static IEnumerable<Vector2Int> GetAttackStepsByPriority(Vector2Int from, Vector2Int to)
        {
            int dq = to.x - from.x;
            int dr = to.y - from.y;

            // The three axis-aligned cases return one step only. For example, (0,-3) yields
            // (0,-1), and there is no sideways alternative.
            if (dq == 0)
            {
                yield return new Vector2Int(0, dr > 0 ? 1 : -1);
                yield break;
            }

            if (dr == 0)
            {
                yield return new Vector2Int(dq > 0 ? 1 : -1, 0);
                yield break;
            }

            // Covers the third hex axis: for example, (2,-2) yields (1,-1), and (-1,1) yields
            // (-1,1).
            if (dq + dr == 0)
            {
                int sign = dq > 0 ? 1 : -1;
                yield return new Vector2Int(sign, -sign);
                yield break;
            }

            // A local copy in the same order as AxialDirections, so on a score tie the lower index
            // stays best, matching GetPrimaryAttackDirectionIndex.
            Vector2Int[] axialDirections =
            {
                new Vector2Int(1, 0),
                new Vector2Int(1, -1),
                new Vector2Int(0, -1),
                new Vector2Int(-1, 0),
                new Vector2Int(-1, 1),
                new Vector2Int(0, 1)
            };

            int bestIndex = 0;
            int bestScore = int.MinValue;
            int secondIndex = -1;
            int secondScore = int.MinValue;

            for (int i = 0; i < axialDirections.Length; i++)
            {
                Vector2Int direction = axialDirections[i];
                // Dot product of the attack vector with the direction. For (2,-1) the scores in
                // order are 2, 3, 1, -2, -3 and -1, so (1,-1) is best and (1,0) is second.
                int score = direction.x * dq + direction.y * dr;

                // On the first pass bestIndex and secondIndex both end up 0. Any later improvement
                // pushes the old best into second place, and a score between the two replaces
                // second.
                if (score > bestScore)
                {
                    secondScore = bestScore;
                    secondIndex = bestIndex;
                    bestScore = score;
                    bestIndex = i;
                }
                else if (score > secondScore)
                {
                    secondScore = score;
                    secondIndex = i;
                }
            }

            // A best step is always yielded here. The index starts at 0 and every score beats
            // int.MinValue.
            yield return axialDirections[bestIndex];

            // Guards against yielding the same direction twice.
            if (secondIndex >= 0 && secondIndex != bestIndex)
            {
                yield return axialDirections[secondIndex];
            }
        }

        /// <summary>
        /// Always resets the bonus to 0 first, so a value left by an earlier call on this ShipData
        /// cannot carry over. A bomber attacker gets a bonus equal to minus the defender's
        /// non-negative base shields, and no shared shields are added.
        /// </summary>
        private static ShipData ApplySharedShieldDefense(
            ILogicSector attackingSector,
            ILogicSector defendingSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipData defendingShipData)
        {
            defendingShipData.SetShieldsBonus(0);

            // Against bombers this branch returns before any allied contributor is counted, so
            // escort and flank cover give nothing.
            if (attackingSector != null && attackingSector.ShipInSector == ShipType.Bomber)
            {
                defendingShipData.SetShieldsBonus(-Mathf.Max(0, defendingShipData.shields));
                return defendingShipData;
            }

            // Only a positive sum is written back. With no contributors the bonus stays 0.
            int sharedShieldBonus = ComputeSharedShieldBonus(
                attackingSector,
                defendingSector,
                gridMap);

            if (sharedShieldBonus > 0)
            {
                defendingShipData.SetShieldsBonus(sharedShieldBonus);
            }

            return defendingShipData;
        }

        /// <summary>
        /// Collects, in one set, the allies flanking the defender relative to the attack direction,
        /// plus any mother-guard network around the defender. Because the set holds each ship once,
        /// a ship that qualifies under both rules adds its shields once. A null attacker
        /// contributes no flank cover but can still get mother-guard cover.
        /// </summary>
        public static int ComputeSharedShieldBonus(
            ILogicSector attackingSector,
            ILogicSector defendingSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (defendingSector == null || gridMap == null)
            {
                return 0;
            }

            // Shared between both collectors so overlaps between flank and guard contributors are
            // removed before summing.
            HashSet<ILogicSector> contributors = new HashSet<ILogicSector>();
            AddPerpendicularSharedShieldContributors(attackingSector, defendingSector, gridMap, contributors);

            // Works without an attacker, which is why EstimateDefensiveSharedShieldCoverage can
            // call it as the guaranteed part of the cover.
            AddMotherImperialGuardShieldContributors(defendingSector, gridMap, contributors);

            return SumSharedShieldContributors(contributors);
        }

        /// <summary>
        /// Estimates shield cover for planning. Mother-guard cover counts as guaranteed and is
        /// returned as soon as it is positive. Otherwise, for every enemy ship whose attackable
        /// list includes the defender, it takes the lowest bonus that enemy's attack would face,
        /// counting a bomber as 0. With no enemy in reach, it falls back to a third of the adjacent
        /// allied shields.
        /// </summary>
        public static int EstimateDefensiveSharedShieldCoverage(
            ILogicSector defendingSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            if (defendingSector == null || gridMap == null)
            {
                return 0;
            }

            HashSet<ILogicSector> immediateContributors = new HashSet<ILogicSector>();
            AddMotherImperialGuardShieldContributors(defendingSector, gridMap, immediateContributors);

            // Positive guard cover short-circuits the enemy scan. The flank cover computed per
            // enemy is then never considered.
            int immediateCoverage = SumSharedShieldContributors(immediateContributors);
            if (immediateCoverage > 0)
            {
                return immediateCoverage;
            }

            // Starts at int.MaxValue so the first reachable enemy's value always becomes the
            // minimum.
            int exposedCoverage = int.MaxValue;
            bool reachableByEnemy = false;

            if (enemyPositions != null)
            {
                foreach (ILogicSector enemySector in enemyPositions.Values)
                {
                    if (enemySector == null || enemySector.ShipInSector == ShipType.None)
                    {
                        continue;
                    }

                    (_, List<ILogicSector> attackableSectors) = MovementRules.GetReachableAndAttackableSectors(enemySector, gridMap);
                    // Matches by coordinates, not by reference, because the attackable list comes
                    // from MovementRules and is compared only by position.
                    if (!IsCoordsInAttackableList(defendingSector.AxialCoords, attackableSectors))
                    {
                        continue;
                    }

                    reachableByEnemy = true;
                    // Bombers strip shields in ApplySharedShieldDefense, so any bomber in range
                    // pulls the estimate to 0.
                    int candidateCoverage = enemySector.ShipInSector == ShipType.Bomber
                        ? 0
                        : ComputeSharedShieldBonus(enemySector, defendingSector, gridMap);
                    exposedCoverage = Mathf.Min(exposedCoverage, candidateCoverage);
                }
            }

            // Once at least one enemy is in reach, the worst case among them is the answer, even
            // if it is 0.
            if (reachableByEnemy)
            {
                return exposedCoverage == int.MaxValue ? 0 : exposedCoverage;
            }

            // Integer division: allied neighbours with 4, 2 and 1 shields sum to 7, which gives an
            // estimate of 2.
            return GetAdjacentAlliedShieldSum(defendingSector, gridMap) / 3;
        }

        /// <summary>
        /// Sums the non-negative base shields of the same-faction neighbours that have ship data.
        /// The defender itself is passed as the excluded sector, so it never counts.
        /// </summary>
        public static int GetAdjacentAlliedShieldSum(
            ILogicSector defendingSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (defendingSector == null || gridMap == null || defendingSector.ShipFaction == Faction.None)
            {
                return 0;
            }

            HashSet<ILogicSector> contributors = new HashSet<ILogicSector>();
            AddAdjacentAlliedShieldContributors(defendingSector, defendingSector.ShipFaction, gridMap, contributors, defendingSector);
            return SumSharedShieldContributors(contributors);
        }

        /// <summary>
        /// Unlike the shield sum, this counts any same-faction neighbour with a ship, without
        /// checking that ship data can be read.
        /// </summary>
        public static int CountAdjacentAlliedShips(
            ILogicSector defendingSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (defendingSector == null || gridMap == null || defendingSector.ShipFaction == Faction.None)
            {
                return 0;
            }

            int count = 0;
            foreach (Vector2Int direction in AxialDirections)
            {
                if (!gridMap.TryGetValue(defendingSector.AxialCoords + direction, out ILogicSector adjacentSector) ||
                    adjacentSector == null ||
                    ReferenceEquals(adjacentSector, defendingSector) ||
                    adjacentSector.ShipInSector == ShipType.None ||
                    adjacentSector.ShipFaction != defendingSector.ShipFaction)
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Counts the allies that would join the attacker's formation. Both the attacker and each
        /// ally must pass CanBelongToFormation, and bombers get 0. A mother counts any eligible
        /// allied neighbour, while other ships count only eligible Drone neighbours. The result is
        /// meant as the attackModifier for a melee strike.
        /// </summary>
        public static int GetPotentialFormationAttackBonus(
            ILogicSector attackerSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (attackerSector == null ||
                attackerSector.ShipInSector == ShipType.None ||
                attackerSector.ShipInSector == ShipType.Bomber ||
                !CanBelongToFormation(attackerSector) ||
                gridMap == null)
            {
                return 0;
            }

            int friendlyAdjacentCount = 0;
            foreach (Vector2Int direction in AxialDirections)
            {
                if (!gridMap.TryGetValue(attackerSector.AxialCoords + direction, out ILogicSector adjacentSector) ||
                    adjacentSector == null ||
                    adjacentSector.ShipInSector == ShipType.None ||
                    adjacentSector.ShipFaction != attackerSector.ShipFaction)
                {
                    continue;
                }

                // Example: a mother with two eligible drones and one other eligible ally beside it
                // scores 3. A non-mother in the same spot scores 2.
                if (attackerSector.ShipInSector == ShipType.Mother)
                {
                    if (CanBelongToFormation(adjacentSector))
                    {
                        friendlyAdjacentCount++;
                    }

                    continue;
                }

                // For non-mother attackers, non-drone allies add nothing even when they stand on
                // eligible sectors.
                if (adjacentSector.ShipInSector == ShipType.Drone && CanBelongToFormation(adjacentSector))
                {
                    friendlyAdjacentCount++;
                }
            }

            return friendlyAdjacentCount;
        }

        /// <summary>
        /// Eligible only on team spawn sectors that do not hold asteroids. Null is never eligible.
        /// </summary>
        public static bool CanBelongToFormation(ILogicSector sector)
        {
            return sector != null &&
                sector.IsTeamSpawn &&
                sector.CelestialBodyInSector != CelestialBodyType.Asteroids;
        }

        /// <summary>
        /// True for a mother with at least one adjacent allied ship, which is the same condition
        /// under which an escort can be sacrificed.
        /// </summary>
        public static bool HasImperialGuardEscort(
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            return motherSector != null &&
                motherSector.ShipInSector == ShipType.Mother &&
                CountAdjacentAlliedShips(motherSector, gridMap) > 0;
        }

        /// <summary>
        /// True for any non-mother ship that has a same-faction mother among its six neighbours.
        /// </summary>
        public static bool IsGuardingOwnMother(
            ILogicSector shipSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (shipSector == null ||
                gridMap == null ||
                shipSector.ShipInSector == ShipType.None ||
                shipSector.ShipInSector == ShipType.Mother ||
                shipSector.ShipFaction == Faction.None)
            {
                return false;
            }

            foreach (Vector2Int direction in AxialDirections)
            {
                if (!gridMap.TryGetValue(shipSector.AxialCoords + direction, out ILogicSector adjacentSector) ||
                    adjacentSector == null ||
                    adjacentSector.ShipInSector != ShipType.Mother ||
                    adjacentSector.ShipFaction != shipSector.ShipFaction)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries melee with the formation bonus first, then remote without a bonus. Either one
        /// counts only if the simulated resolution is TargetDestroyed.
        /// </summary>
        public static bool CanDestroyMotherDirectly(
            ILogicSector attackerSector,
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0)
        {
            return CanDestroyMotherDirectlyWithMelee(attackerSector, motherSector, gridMap, formationAttackBonus) ||
                CanDestroyMotherDirectlyWithRemote(attackerSector, motherSector, gridMap);
        }

        /// <summary>
        /// Runs the full simulation, so escort sacrifice, shared shields and bomber shield
        /// stripping all shape the answer.
        /// </summary>
        public static bool CanDestroyMotherDirectlyWithMelee(
            ILogicSector attackerSector,
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0)
        {
            if (attackerSector == null ||
                motherSector == null ||
                motherSector.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            AttackResolution resolution = ResolveAttackSimulation(
                attackerSector,
                motherSector,
                gridMap,
                remoteAttack: false,
                attackModifier: formationAttackBonus);

            // An escort sacrifice or a withstood attack both return false here, because the mother
            // survives them.
            return resolution.Outcome == AttackOutcomeKind.TargetDestroyed;
        }

        /// <summary>
        /// Remote strength is one lower than melee and gets no formation bonus. A mother that dies
        /// to melee may still survive this check.
        /// </summary>
        public static bool CanDestroyMotherDirectlyWithRemote(
            ILogicSector attackerSector,
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (attackerSector == null ||
                motherSector == null ||
                motherSector.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            AttackResolution resolution = ResolveAttackSimulation(
                attackerSector,
                motherSector,
                gridMap,
                remoteAttack: true,
                attackModifier: 0);

            return resolution.Outcome == AttackOutcomeKind.TargetDestroyed;
        }

        /// <summary>
        /// True when neither attack mode kills the mother outright but at least one would cost an
        /// escort. Both modes are simulated before deciding.
        /// </summary>
        public static bool WouldOnlySacrificeEscort(
            ILogicSector attackerSector,
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0)
        {
            if (attackerSector == null ||
                motherSector == null ||
                motherSector.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            AttackResolution meleeResolution = ResolveAttackSimulation(
                attackerSector,
                motherSector,
                gridMap,
                remoteAttack: false,
                attackModifier: formationAttackBonus);

            AttackResolution remoteResolution = ResolveAttackSimulation(
                attackerSector,
                motherSector,
                gridMap,
                remoteAttack: true,
                attackModifier: 0);

            // A direct kill in either mode takes precedence, so this query never reports an
            // escort-only result for a mother that can be destroyed.
            if (meleeResolution.Outcome == AttackOutcomeKind.TargetDestroyed ||
                remoteResolution.Outcome == AttackOutcomeKind.TargetDestroyed)
            {
                return false;
            }

            return meleeResolution.Outcome == AttackOutcomeKind.EscortSacrificed ||
                remoteResolution.Outcome == AttackOutcomeKind.EscortSacrificed;
        }

        /// <summary>
        /// Only for bombers, which strip shields and skip the escort sacrifice. The formation bonus
        /// is 0, as GetPotentialFormationAttackBonus also gives bombers 0.
        /// </summary>
        public static bool IsBomberLethalAgainstMother(
            ILogicSector bomberSector,
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (bomberSector == null || bomberSector.ShipInSector != ShipType.Bomber)
            {
                return false;
            }

            return CanDestroyMotherDirectly(bomberSector, motherSector, gridMap, formationAttackBonus: 0);
        }

        /// <summary>
        /// Linear scan by coordinates. A null list means nothing is attackable.
        /// </summary>
        private static bool IsCoordsInAttackableList(
            Vector2Int coords,
            List<ILogicSector> attackableSectors)
        {
            if (attackableSectors == null)
            {
                return false;
            }

            foreach (ILogicSector sector in attackableSectors)
            {
                if (sector != null && sector.AxialCoords == coords)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the two same-faction neighbours of the defender that lie 120 degrees to either side
        /// of the main attack direction. For example, an attack along (1,0), index 0, checks
        /// indices 2 and 4, the defender's neighbours at (0,-1) and (-1,1).
        /// </summary>
        private static void AddPerpendicularSharedShieldContributors(
            ILogicSector attackingSector,
            ILogicSector defendingSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            HashSet<ILogicSector> contributors)
        {
            if (attackingSector == null ||
                defendingSector == null ||
                gridMap == null ||
                contributors == null ||
                defendingSector.ShipFaction == Faction.None)
            {
                return;
            }

            // This is false only when the attacker and defender share coordinates. No flank cover
            // applies then.
            if (!GetPrimaryAttackDirectionIndex(attackingSector.AxialCoords, defendingSector.AxialCoords, out int primaryDirectionIndex))
            {
                return;
            }

            // Index arithmetic relies on AxialDirections being in cyclic order.
            int firstPerpendicularDirectionIndex = (primaryDirectionIndex + 2) % AxialDirections.Length;
            int secondPerpendicularDirectionIndex = (primaryDirectionIndex + 4) % AxialDirections.Length;

            AddSharedShieldContributor(
                defendingSector.AxialCoords + AxialDirections[firstPerpendicularDirectionIndex],
                defendingSector.ShipFaction,
                gridMap,
                contributors);

            AddSharedShieldContributor(
                defendingSector.AxialCoords + AxialDirections[secondPerpendicularDirectionIndex],
                defendingSector.ShipFaction,
                gridMap,
                contributors);
        }

        /// <summary>
        /// Builds the guard network when the defender is a mother or stands next to a same-faction
        /// mother. In that case the defender's allied neighbours count, and each adjacent mother
        /// counts together with its own allied neighbours. The defender is never added as its own
        /// contributor.
        /// </summary>
        private static void AddMotherImperialGuardShieldContributors(
            ILogicSector defendingSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            HashSet<ILogicSector> contributors)
        {
            if (defendingSector == null ||
                gridMap == null ||
                contributors == null ||
                defendingSector.ShipFaction == Faction.None)
            {
                return;
            }

            // A set, so a mother found both as the defender and as a neighbour is handled once.
            HashSet<ILogicSector> nearbyMothers = new HashSet<ILogicSector>();

            if (defendingSector.ShipInSector == ShipType.Mother &&
                defendingSector.ShipFaction != Faction.None)
            {
                nearbyMothers.Add(defendingSector);
            }

            foreach (Vector2Int direction in AxialDirections)
            {
                Vector2Int coords = defendingSector.AxialCoords + direction;
                if (!gridMap.TryGetValue(coords, out ILogicSector adjacentSector) ||
                    adjacentSector == null ||
                    adjacentSector.ShipInSector != ShipType.Mother ||
                    adjacentSector.ShipFaction != defendingSector.ShipFaction)
                {
                    continue;
                }

                nearbyMothers.Add(adjacentSector);
            }

            // Without any mother involved, no guard cover applies and the defender's neighbours
            // are not added here at all.
            if (nearbyMothers.Count == 0)
            {
                return;
            }

            // Neighbouring mothers and their escorts contribute, with the defender excluded. When
            // the defender is itself the mother, it is skipped here and only its own neighbours
            // count below.
            foreach (ILogicSector motherSector in nearbyMothers)
            {
                if (!ReferenceEquals(motherSector, defendingSector))
                {
                    contributors.Add(motherSector);
                    AddAdjacentAlliedShieldContributors(
                        motherSector,
                        defendingSector.ShipFaction,
                        gridMap,
                        contributors,
                        defendingSector);
                }
            }

            // Called only when at least one mother was found, so ordinary neighbours add guard
            // cover only inside a mother's network.
            AddAdjacentAlliedShieldContributors(
                defendingSector,
                defendingSector.ShipFaction,
                gridMap,
                contributors);
        }

        /// <summary>
        /// Tries all six neighbours of centerSector as contributors. excludedSector keeps the
        /// defender from being counted when the center is a different ship.
        /// </summary>
        private static void AddAdjacentAlliedShieldContributors(
            ILogicSector centerSector,
            Faction alliedFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            HashSet<ILogicSector> contributors,
            ILogicSector excludedSector = null)
        {
            if (centerSector == null ||
                gridMap == null ||
                contributors == null ||
                alliedFaction == Faction.None)
            {
                return;
            }

            foreach (Vector2Int direction in AxialDirections)
            {
                AddSharedShieldContributor(
                    centerSector.AxialCoords + direction,
                    alliedFaction,
                    gridMap,
                    contributors,
                    excludedSector);
            }
        }

        /// <summary>
        /// A sector qualifies if it is in the map, is not the excluded sector, and holds a ship of
        /// the allied faction with readable ship data. Adding to a set makes repeated qualifiers
        /// harmless.
        /// </summary>
        private static void AddSharedShieldContributor(
            Vector2Int contributorCoords,
            Faction alliedFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            HashSet<ILogicSector> contributors,
            ILogicSector excludedSector = null)
        {
            if (!gridMap.TryGetValue(contributorCoords, out ILogicSector contributorSector) ||
                contributorSector == null ||
                ReferenceEquals(contributorSector, excludedSector) ||
                contributorSector.ShipInSector == ShipType.None ||
                contributorSector.ShipFaction != alliedFaction ||
                !contributorSector.GetShipData(out _))
            {
                return;
            }

            contributors.Add(contributorSector);
        }

        /// <summary>
        /// Adds the base shields field of each contributor, with negatives counted as 0. Shield
        /// bonuses on the contributors are not included.
        /// </summary>
        private static int SumSharedShieldContributors(HashSet<ILogicSector> contributors)
        {
            if (contributors == null || contributors.Count == 0)
            {
                return 0;
            }

            int totalShieldContribution = 0;
            foreach (ILogicSector contributorSector in contributors)
            {
                if (contributorSector != null && contributorSector.GetShipData(out ShipData contributorShipData))
                {
                    // Ship data is read again here, so a sector whose data has become unreadable
                    // simply adds nothing.
                    totalShieldContribution += Mathf.Max(0, contributorShipData.shields);
                }
            }

            return totalShieldContribution;
        }

        /// <summary>
        /// Picks the neighbour direction with the highest dot product against the offset from
        /// 'from' to 'to', keeping the lower index on ties. For example, (1,-2) scores 3 on (1,-1),
        /// which gives index 1.
        /// </summary>
        private static bool GetPrimaryAttackDirectionIndex(Vector2Int from, Vector2Int to, out int directionIndex)
        {
            directionIndex = 0;

            int dq = to.x - from.x;
            int dr = to.y - from.y;
            if (dq == 0 && dr == 0)
            {
                return false;
            }

            int bestScore = int.MinValue;
            for (int i = 0; i < AxialDirections.Length; i++)
            {
                Vector2Int direction = AxialDirections[i];
                int score = direction.x * dq + direction.y * dr;
                // The comparison is strict, so the earliest direction wins a tie. This matches
                // GetAttackStepsByPriority's choice of best step.
                if (score > bestScore)
                {
                    bestScore = score;
                    directionIndex = i;
                }
            }

            return true;
        }

        /// <summary>
        /// An empty sector is always allowed. Asteroids are allowed only for ships whose data has
        /// canEnterAsteroidField set. Any other celestial body blocks the push.
        /// </summary>
        private static bool CanOccupyShieldKnockbackSector(ILogicSector destinationSector, ShipData defendingShipData)
        {
            if (destinationSector.CelestialBodyInSector == CelestialBodyType.None)
            {
                return true;
            }

            return destinationSector.CelestialBodyInSector == CelestialBodyType.Asteroids && defendingShipData.canEnterAsteroidField;
        }
    }
}
