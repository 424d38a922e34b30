/*
 * Commits an already resolved formation movement plan to the board. Planned losses are removed
 * first. Each surviving member is then destroyed, sent into melee, or kept for a normal move, and
 * only after that are the kept moves applied and dragged celestial bodies relocated. Board-wide
 * effects go through the injected IFormationBoardServices, while sector contents are written
 * directly on the ILogicSector objects. Callers pass lists that are filled as side effects:
 * cleared ship sectors, ship transfers and celestial transfers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TelreVia.Planet;
using TelreVia.Ship;

namespace TelreVia.Logic
{
    /// <summary>
    /// Applica al tabellone un FormationMovementPlan già risolto (distruzioni, melee, trasferimenti e spostamenti).
    /// </summary>
    public sealed class FormationCommitApplier
    {
        /// <summary>
        /// Board services used for every ship, celestial, hazard and destruction update; the class
        /// holds no other state.
        /// </summary>
        private readonly IFormationBoardServices _board;

        public FormationCommitApplier(IFormationBoardServices board)
        {
            _board = board;
        }

        /// <summary>
        /// shipTransfers and clearedShipSectors are added to without a null check on several paths,
        /// while celestialTransfers may be null. leaderVacatedSector only widens the occupancy
        /// check. protectedLeaderSector only shields that sector from allied collision destruction.
        /// formationMeleeAttackModifier is passed on to AttackRules.ResolveAttack when melee is
        /// enabled.
        /// </summary>
        public void Apply(
            FormationManager.FormationMovementPlan plan,
            List<ILogicSector> clearedShipSectors,
            List<ShipSectorTransfer> shipTransfers,
            List<CelestialBodyTransfer> celestialTransfers,
            ILogicSector leaderVacatedSector,
            ILogicSector protectedLeaderSector,
            bool resolveFormationMelee = false,
            int formationMeleeAttackModifier = 0)
        {
            // An empty plan changes nothing at all, and its celestial moves are skipped too.
            if (!plan.HasMembers)
            {
                return;
            }

            // Source coordinates of every member, planned survivors and planned losses alike;
            // ShouldDestroyAlliedShipOnCollision uses this set to spare an ally that is itself a
            // moving member.
            HashSet<Vector2Int> movingFormationSourceCoords = plan.SurvivingMembers
                .Concat(plan.DestroyedMembers)
                .Select(m => m.SourceCoords)
                .ToHashSet();
            // Source coordinates of planned losses that have a source sector. A survivor heading
            // to one of these coords is destroyed as a collision, and these coords are excluded
            // from the moving-member exemption.
            HashSet<Vector2Int> destroyedFormationAllySourceCoords = plan.DestroyedMembers
                .Where(m => m.SourceSector != null)
                .Select(m => m.SourceCoords)
                .ToHashSet();

            // Survivors that pass every check; they are moved in the two passes further down.
            List<FormationManager.FormationMemberMove> survivingMemberMoves = new List<FormationManager.FormationMemberMove>();
            // Every member's source sector, plus the leader's vacated one, passed to
            // MovementRules.IsSectorOccupiable as the sectors being left in this commit.
            List<ILogicSector> vacatedBeforeTransfers = plan.SurvivingMembers
                .Concat(plan.DestroyedMembers)
                .Select(m => m.SourceSector)
                .Where(sector => sector != null)
                .ToList();
            // The leader's sector is added only if no member already lists it, so it appears once.
            if (leaderVacatedSector != null && !vacatedBeforeTransfers.Contains(leaderVacatedSector))
            {
                vacatedBeforeTransfers.Add(leaderVacatedSector);
            }

            // Planned losses are resolved before any survivor is checked, so their source sectors
            // are already empty when survivors test their destinations and when allied-collision
            // checks read them.
            foreach (FormationManager.FormationMemberMove memberMove in plan.DestroyedMembers)
            {
                ResolveDestroyedFormationMember(memberMove, clearedShipSectors, shipTransfers, movingFormationSourceCoords, destroyedFormationAllySourceCoords, protectedLeaderSector);
            }

            foreach (FormationManager.FormationMemberMove memberMove in plan.SurvivingMembers)
            {
                // A survivor with no destination is removed like a planned loss.
                if (memberMove.DestinationSector == null)
                {
                    ResolveDestroyedFormationMember(memberMove, clearedShipSectors, shipTransfers, movingFormationSourceCoords, destroyedFormationAllySourceCoords, protectedLeaderSector);
                    continue;
                }

                // Melee is checked before the collision and occupancy tests, so a member able to
                // attack an enemy-held destination fights for it instead of being rejected as
                // blocked.
                if (resolveFormationMelee && ShouldResolveFormationMemberMelee(memberMove))
                {
                    ResolveFormationMemberMelee(memberMove, clearedShipSectors, shipTransfers, formationMeleeAttackModifier);
                    continue;
                }

                // Entering the square a destroyed formation ally started from counts as a
                // collision and destroys the mover.
                if (IsFormationAllyCollisionDestination(memberMove, destroyedFormationAllySourceCoords))
                {
                    ResolveDestroyedFormationMember(memberMove, clearedShipSectors, shipTransfers, movingFormationSourceCoords, destroyedFormationAllySourceCoords, protectedLeaderSector);
                    continue;
                }

                // A destination that fails the occupancy test destroys the member rather than
                // leaving it in place.
                if (!MovementRules.IsSectorOccupiable(memberMove.DestinationSector, memberMove.SourceSector, vacatedBeforeTransfers))
                {
                    ResolveDestroyedFormationMember(memberMove, clearedShipSectors, shipTransfers, movingFormationSourceCoords, destroyedFormationAllySourceCoords, protectedLeaderSector);
                    continue;
                }

                survivingMemberMoves.Add(memberMove);
            }

            // First pass: every accepted survivor's source is cleared before any destination is
            // filled. If A moves from P to Q and B from Q to R, clearing Q after placing A would
            // remove A.
            List<FormationManager.FormationMemberMove> vacatedSourceMoves = survivingMemberMoves
                .Where(m => m.SourceSector != null)
                .ToList();

            foreach (FormationManager.FormationMemberMove memberMove in vacatedSourceMoves)
            {
                memberMove.SourceSector.SetShipState(ShipType.None, Faction.None);
                _board.RemoveShip(memberMove.SourceCoords, memberMove.ShipFaction);
                _board.UpdateHazardAfterMove(memberMove.SourceSector, null, memberMove.ShipFaction);
            }

            List<FormationManager.FormationMemberMove> sourceMoves = survivingMemberMoves
                .Where(m => m.SourceSector != null && m.DestinationSector != null)
                .ToList();

            // Second pass: each accepted survivor is written into its destination and a
            // FormationMove transfer is recorded.
            foreach (FormationManager.FormationMemberMove memberMove in sourceMoves)
            {
                ShipData memberData = memberMove.ShipData;
                // The action is registered on the plan's ShipData before that data is stored on
                // the destination sector, so the stored data carries it.
                memberData.RegisterCommittedAction();
                memberMove.DestinationSector.SetShipState(memberMove.ShipType, memberMove.ShipFaction);
                memberMove.DestinationSector.SetShipData(memberData);
                _board.MoveShip(memberMove.SourceCoords, memberMove.DestinationSector.AxialCoords, memberMove.ShipFaction, memberMove.DestinationSector);
                _board.UpdateHazardAfterMove(memberMove.SourceSector, memberMove.DestinationSector, memberMove.ShipFaction);
                shipTransfers.Add(ShipSectorTransfer.FormationMove(memberMove.SourceSector, memberMove.DestinationSector));
            }

            // Celestial bodies are moved last, after all ship placements.
            ApplyFormationCelestialMoves(plan, celestialTransfers);
        }

        /// <summary>
        /// Moves each dragged celestial body listed in the plan; a null list means no bodies move.
        /// </summary>
        private void ApplyFormationCelestialMoves(
            FormationManager.FormationMovementPlan plan,
            List<CelestialBodyTransfer> celestialTransfers)
        {
            if (plan.CelestialMoves == null)
            {
                return;
            }

            foreach (FormationManager.FormationCelestialMove celestialMove in plan.CelestialMoves)
            {
                ApplyDraggedCelestialMove(celestialMove, celestialTransfers);
            }
        }

        /// <summary>
        /// Relocates one celestial body from its source to its destination. A move missing either
        /// sector is skipped and records no transfer. Planet data is written to the destination
        /// only when the move carries it, and the transfer is recorded only if a list was given.
        /// </summary>
        private void ApplyDraggedCelestialMove(
            FormationManager.FormationCelestialMove celestialMove,
            List<CelestialBodyTransfer> celestialTransfers)
        {
            if (celestialMove.SourceSector == null || celestialMove.DestinationSector == null)
            {
                return;
            }

            celestialMove.SourceSector.SetCelestialBodyState(CelestialBodyType.None);
            celestialMove.DestinationSector.SetCelestialBodyState(celestialMove.CelestialBodyType);
            if (celestialMove.HasPlanetData)
            {
                celestialMove.DestinationSector.SetPlanetData(celestialMove.PlanetData);
            }

            _board.MoveCelestial(celestialMove.SourceCoords, celestialMove.DestinationSector.AxialCoords, celestialMove.DestinationSector);
            celestialTransfers?.Add(new CelestialBodyTransfer(
                celestialMove.SourceSector,
                celestialMove.DestinationSector,
                celestialMove.CelestialBodyType,
                celestialMove.PlanetData,
                celestialMove.HasPlanetData));
        }

        /// <summary>
        /// True when a member allowed to start melee, coming from a real sector, heads into a
        /// sector held by a ship whose faction is neither None nor its own.
        /// </summary>
        private static bool ShouldResolveFormationMemberMelee(FormationManager.FormationMemberMove memberMove)
        {
            return memberMove.CanInitiateMelee &&
                memberMove.SourceSector != null &&
                memberMove.DestinationSector?.ShipInSector != ShipType.None &&
                memberMove.DestinationSector?.ShipFaction != Faction.None &&
                memberMove.DestinationSector?.ShipFaction != memberMove.ShipFaction;
        }

        /// <summary>
        /// True when the destination's axial coords are the source of a planned loss, e.g. a
        /// survivor heading to (2,-1) while the member that started at (2,-1) is destroyed.
        /// </summary>
        private static bool IsFormationAllyCollisionDestination(FormationManager.FormationMemberMove memberMove, HashSet<Vector2Int> destroyedFormationAllySourceCoords)
        {
            return memberMove.DestinationSector != null &&
                destroyedFormationAllySourceCoords.Contains(memberMove.DestinationSector.AxialCoords);
        }

        /// <summary>
        /// Removes the member from its source, reports the loss and lists the source as cleared;
        /// members with no source sector are ignored. With a destination, a CollisionDestroy
        /// transfer is recorded and the destination is also listed as cleared, even if its occupant
        /// survives. If ShouldDestroyAlliedShipOnCollision allows it, an allied occupant there is
        /// destroyed too, and the destination is listed again.
        /// </summary>
        private void ResolveDestroyedFormationMember(FormationManager.FormationMemberMove memberMove, List<ILogicSector> clearedShipSectors, List<ShipSectorTransfer> shipTransfers, HashSet<Vector2Int> movingFormationSourceCoords, HashSet<Vector2Int> destroyedFormationAllySourceCoords, ILogicSector protectedLeaderSector = null)
        {
            if (memberMove.SourceSector == null)
            {
                return;
            }

            memberMove.SourceSector.SetShipState(ShipType.None, Faction.None);
            _board.RemoveShip(memberMove.SourceCoords, memberMove.ShipFaction);
            _board.UpdateHazardAfterMove(memberMove.SourceSector, null, memberMove.ShipFaction);
            _board.OnShipDestroyed(memberMove.ShipFaction, memberMove.ShipType);
            clearedShipSectors.Add(memberMove.SourceSector);

            if (memberMove.DestinationSector != null)
            {
                shipTransfers?.Add(ShipSectorTransfer.CollisionDestroy(memberMove.SourceSector, memberMove.DestinationSector));
                clearedShipSectors.Add(memberMove.DestinationSector);
            }

            if (!ShouldDestroyAlliedShipOnCollision(memberMove, movingFormationSourceCoords, destroyedFormationAllySourceCoords, protectedLeaderSector))
            {
                return;
            }

            // The occupant's type and faction are read before the sector is reset, so the removal
            // and the loss report use the destroyed ship's own values.
            ShipType destinationShip = memberMove.DestinationSector.ShipInSector;
            Faction destinationFaction = memberMove.DestinationSector.ShipFaction;
            memberMove.DestinationSector.SetShipState(ShipType.None, Faction.None);
            _board.RemoveShip(memberMove.DestinationSector.AxialCoords, destinationFaction);
            _board.UpdateHazardAfterMove(memberMove.DestinationSector, null, destinationFaction);
            clearedShipSectors.Add(memberMove.DestinationSector);
            _board.OnShipDestroyed(destinationFaction, destinationShip);
        }

        /// <summary>
        /// Decides whether a destroyed member also takes down the same-faction ship at its
        /// destination. This needs a destination holding a ship of the member's faction and a
        /// member able to start melee. A protected leader sector (compared by reference) and a
        /// Mother are spared. An ally standing on a moving member's source is spared unless that
        /// source is also a planned loss. With null coordinate sets, as on the melee path, that
        /// exemption never applies.
        /// </summary>
        private static bool ShouldDestroyAlliedShipOnCollision(FormationManager.FormationMemberMove memberMove, HashSet<Vector2Int> movingFormationSourceCoords, HashSet<Vector2Int> destroyedFormationAllySourceCoords, ILogicSector protectedLeaderSector = null)
        {
            ILogicSector destinationSector = memberMove.DestinationSector;
            if (destinationSector == null ||
                destinationSector.ShipInSector == ShipType.None ||
                destinationSector.ShipFaction != memberMove.ShipFaction ||
                !memberMove.CanInitiateMelee)
            {
                return false;
            }

            if (protectedLeaderSector != null && ReferenceEquals(destinationSector, protectedLeaderSector))
            {
                return false;
            }

            return destinationSector.ShipInSector != ShipType.Mother &&
                !(movingFormationSourceCoords != null &&
                    movingFormationSourceCoords.Contains(destinationSector.AxialCoords) &&
                    (destroyedFormationAllySourceCoords == null ||
                    !destroyedFormationAllySourceCoords.Contains(destinationSector.AxialCoords)));
        }

        /// <summary>
        /// Resolves a follower attacking the enemy at its destination. If the pair cannot fight,
        /// the follower is destroyed with no ally-collision exemptions. An invalid attack, a
        /// destroyed attacker or a surviving enemy all end in ResolveFormationFollowerMeleeFailure.
        /// On a win, attack effects are applied. With collateral destruction the follower stays at
        /// its source; otherwise it advances into the destination.
        /// </summary>
        private void ResolveFormationMemberMelee(FormationManager.FormationMemberMove memberMove, List<ILogicSector> clearedShipSectors, List<ShipSectorTransfer> shipTransfers, int attackModifier = 0)
        {
            if (memberMove.SourceSector == null || memberMove.DestinationSector == null)
            {
                return;
            }

            if (!CanResolveFormationMemberMelee(memberMove.SourceSector, memberMove.DestinationSector))
            {
                ResolveDestroyedFormationMember(memberMove, clearedShipSectors, shipTransfers, null, null);
                return;
            }

            // The defender's coords and faction are captured before the attack is resolved and
            // applied, so the later calls still get the original defender's values even if the
            // sector's contents change.
            Vector2Int targetSectorCoords = memberMove.DestinationSector.AxialCoords;
            Faction targetFaction = memberMove.DestinationSector.ShipFaction;
            var attackResolution = AttackRules.ResolveAttack(
                memberMove.SourceSector,
                memberMove.DestinationSector,
                _board.GridMap,
                remoteAttack: false,
                attackModifier: attackModifier);

            if (!attackResolution.IsValid)
            {
                ResolveFormationFollowerMeleeFailure(memberMove, clearedShipSectors, shipTransfers, attackResolution);
                return;
            }

            bool enemyDefeated = attackResolution.IsEnemyDefeated;
            bool attackerDestroyed = attackResolution.IsAttackerDestroyed;
            if (attackerDestroyed || !enemyDefeated)
            {
                ResolveFormationFollowerMeleeFailure(memberMove, clearedShipSectors, shipTransfers, attackResolution);
                // The hazard update runs after the failure cleanup, using the defender's faction
                // captured earlier.
                _board.UpdateHazardAfterAttack(attackResolution, targetFaction);
                _board.DebugLog($"Follower {memberMove.ShipType} distrutto in mischia: non ha liberato la casella {targetSectorCoords}.");
                return;
            }

            // Attack effects are applied only after a win, and before any hazard or position
            // update.
            _board.ApplyAttackDictionaryEffects(attackResolution, targetSectorCoords, targetFaction, clearedShipSectors, shipTransfers, knockbackTransferSource: memberMove.DestinationSector);

            // Collateral destruction leaves the attacker at its source. Its action is registered
            // only if ship data can be read there, and counterattack exposure is marked at the
            // source.
            if (attackResolution.IsCollateralDestruction)
            {
                if (memberMove.SourceSector.GetShipData(out ShipData attackerData))
                {
                    attackerData.RegisterCommittedAction();
                    memberMove.SourceSector.SetShipData(attackerData);
                }

                _board.UpdateHazardAfterAttack(attackResolution, targetFaction);
                _board.MarkCounterattackExposureAfterAttack(attackResolution, memberMove.SourceSector, memberMove.ShipFaction);
                return;
            }

            _board.UpdateHazardAfterAttack(attackResolution, targetFaction);

            // Normal win: the follower advances into the destination with its action registered,
            // the hazard is refreshed for the move, exposure is marked at the new square, and a
            // successful FollowerMelee transfer is recorded.
            ShipData memberData = memberMove.ShipData;
            memberData.RegisterCommittedAction();
            memberMove.SourceSector.SetShipState(ShipType.None, Faction.None);
            memberMove.DestinationSector.SetShipState(memberMove.ShipType, memberMove.ShipFaction);
            memberMove.DestinationSector.SetShipData(memberData);
            _board.MoveShip(memberMove.SourceCoords, memberMove.DestinationSector.AxialCoords, memberMove.ShipFaction, memberMove.DestinationSector);
            _board.UpdateHazardAfterMove(memberMove.SourceSector, memberMove.DestinationSector, memberMove.ShipFaction);
            _board.MarkCounterattackExposureAfterAttack(attackResolution, memberMove.DestinationSector, memberMove.ShipFaction);
            shipTransfers.Add(ShipSectorTransfer.FollowerMelee(memberMove.SourceSector, memberMove.DestinationSector, attackResolution, true));
        }

        /// <summary>
        /// Removes a follower that lost or could not complete its melee and reports the loss. With
        /// a destination, a failed FollowerMelee transfer is recorded and the destination, not the
        /// source, is listed as cleared; without one, the source is listed.
        /// </summary>
        private void ResolveFormationFollowerMeleeFailure(FormationManager.FormationMemberMove memberMove, List<ILogicSector> clearedShipSectors, List<ShipSectorTransfer> shipTransfers, AttackResolution attackResolution)
        {
            if (memberMove.SourceSector == null)
            {
                return;
            }

            memberMove.SourceSector.SetShipState(ShipType.None, Faction.None);
            _board.RemoveShip(memberMove.SourceCoords, memberMove.ShipFaction);
            _board.UpdateHazardAfterMove(memberMove.SourceSector, null, memberMove.ShipFaction);
            _board.OnShipDestroyed(memberMove.ShipFaction, memberMove.ShipType);

            if (memberMove.DestinationSector != null)
            {
                shipTransfers?.Add(ShipSectorTransfer.FollowerMelee(memberMove.SourceSector, memberMove.DestinationSector, attackResolution, false));
                clearedShipSectors.Add(memberMove.DestinationSector);
            }
            else
            {
                clearedShipSectors.Add(memberMove.SourceSector);
            }
        }

        /// <summary>
        /// True only for two distinct sectors that both hold ships, neither on Asteroids, both with
        /// CanAttackOrAttaccabele set, and with different factions.
        /// </summary>
        private static bool CanResolveFormationMemberMelee(ILogicSector attacker, ILogicSector defender)
        {
            return attacker != null &&
                defender != null &&
                !ReferenceEquals(attacker, defender) &&
                attacker.ShipInSector != ShipType.None &&
                defender.ShipInSector != ShipType.None &&
                attacker.CelestialBodyInSector != CelestialBodyType.Asteroids &&
                defender.CelestialBodyInSector != CelestialBodyType.Asteroids &&
                attacker.CanAttackOrAttaccabele &&
                defender.CanAttackOrAttaccabele &&
                attacker.ShipFaction != defender.ShipFaction;
        }
    }
}
