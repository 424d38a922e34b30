/*
 * Exercises the match rules end to end. Each test builds an empty hex board with TestBoard.Hex and
 * places ships and hazards on axial coordinates. It then drives MatchManager only through the
 * runner's single clicks and two-click Play moves, and asserts on commit results, sector contents
 * and the match's position maps. The helpers turn sector sets into coordinate arrays sorted by q,
 * then r, so expectations are plain lists whatever order the rules produce. Red moves first, so
 * wherever a turn must come back to a side, that side's opponent gets a ship to play. The check
 * tests also call MotherCheckRules and EndgameEvaluator directly, to compare their standalone
 * verdict with what the match recorded.
 */
using System.Collections.Generic;
using System.Linq;
using TelreVia.Logic;
using TelreVia.Logic.Board;
using TelreVia.Planet;
using TelreVia.Ship;
using TelreVia.Ship.Logic.Policy;
using UnityEngine;
using Xunit;

namespace TelreVia.Tests
{
    /// <summary>
    /// The rules behind H2–H10, played through MatchManager clicks on hand-built boards (radius 3,
    /// Red moves toward +r and promotes on r = 3, Blue toward -r).
    /// </summary>
    public class MatchRuleTests
    {
        private static Vector2Int V(int q, int r) => new Vector2Int(q, r);

        /// <summary>
        /// Projects sectors to their axial coordinates and orders them by q, then r. Sorted applies
        /// the same order to literal coordinates, so Assert.Equal compares the two sets no matter
        /// how the rules enumerate them.
        /// </summary>
        private static Vector2Int[] Coords(IEnumerable<ILogicSector> sectors) =>
            sectors.Select(s => s.AxialCoords).OrderBy(c => c.x).ThenBy(c => c.y).ToArray();

        private static Vector2Int[] Sorted(params Vector2Int[] coords) =>
            coords.OrderBy(c => c.x).ThenBy(c => c.y).ToArray();

        /// <summary>
        /// Selects the ship at (q, r) with a click and fails the test if that click is rejected,
        /// then asks the match what the selection allows. The selection stays active afterwards, so
        /// a following click on a listed sector commits the move or attack.
        /// </summary>
        private static void Reach(HeadlessMatchRunner runner, int q, int r,
            out Vector2Int[] reachable, out Vector2Int[] attackable)
        {
            Assert.False(runner.Click(q, r).IsRejected);
            runner.Match.GetReachableAndAttackable(runner.At(q, r), out var moves, out var attacks);
            reachable = Coords(moves);
            attackable = Coords(attacks);
        }

        [Fact]
        public void Movement_DroneGoesForwardOnlyAndLosesItsFirstMoveBonus()
        {
            // The Blue Cruiser in the far corner gives Blue a move of its own, which hands the
            // turn back to Red for the second query.
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(0, 0, ShipType.Drone, Faction.Red);
            runner.Ship(3, -3, ShipType.Cruiser, Faction.Blue);

            // On its first move the Drone at (0,0) reaches nine sectors, among them two-step
            // reaches such as (0,2) straight ahead and (2,0) and (-2,0) sideways.
            Reach(runner, 0, 0, out Vector2Int[] first, out _);
            Assert.Equal(Sorted(V(0, 1), V(0, 2), V(-1, 1), V(-2, 2), V(-1, 2), V(1, 0), V(2, 0), V(-1, 0), V(-2, 0)), first);

            // The Drone is still selected from Reach, so clicking a listed sector commits the
            // move.
            Assert.True(runner.Click(0, 1).IsMovement);
            Assert.True(runner.Play(3, -3, 2, -3).IsMovement);
            // From (0,1) only five sectors remain: the two-step straight and sideways reaches,
            // which would be (0,3), (2,1) and (-2,1), are gone.
            Reach(runner, 0, 1, out Vector2Int[] second, out _);
            Assert.Equal(Sorted(V(0, 2), V(-1, 2), V(-1, 3), V(1, 1), V(-1, 1)), second);
        }

        [Fact]
        public void Movement_ShipsStopAtTheFirstShipButWarpJumpsToTargetsBehind()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            // Column q = 0 holds a Red Cruiser, a Red Drone two sectors ahead of it and a Blue
            // Destroyer beyond that. Column q = -1 holds a Red Warp, a Red Drone, a Blue Bomber
            // and a Blue Drone, in a row.
            runner.Ship(0, -3, ShipType.Cruiser, Faction.Red);
            runner.Ship(0, -1, ShipType.Drone, Faction.Red);
            runner.Ship(0, 1, ShipType.Destroyer, Faction.Blue);
            runner.Ship(-1, -2, ShipType.Warp, Faction.Red);
            runner.Ship(-1, -1, ShipType.Drone, Faction.Red);
            runner.Ship(-1, 0, ShipType.Bomber, Faction.Blue);
            runner.Ship(-1, 1, ShipType.Drone, Faction.Blue);

            // The Cruiser stops before its own Drone on (0,-1), so it neither moves past it nor
            // sees the Destroyer behind it as a target.
            Reach(runner, 0, -3, out Vector2Int[] cruiserMoves, out Vector2Int[] cruiserTargets);
            Assert.Equal(Sorted(V(0, -2), V(1, -3)), cruiserMoves);
            Assert.Empty(cruiserTargets);

            // Unlike the Cruiser, the Warp targets both Blue ships on its line behind its own
            // Drone, including the farther one past the Bomber.
            Reach(runner, -1, -2, out _, out Vector2Int[] warpTargets);
            Assert.Equal(Sorted(V(-1, 0), V(-1, 1)), warpTargets);
            // The far Drone is flanked by the Bomber and the Destroyer (+2 shields): it survives
            // and is pushed on, and the Warp lands on its sector.
            MatchCommitResult hit = runner.Click(-1, 1);
            Assert.Equal(TargetCommitKind.AttackShieldKnockback, hit.Kind);
            Assert.Equal(ShipType.Warp, runner.At(-1, 1).ShipInSector);
            // The knocked-back Drone moved one sector further along the attack line, from (-1,1)
            // to (-1,2).
            Assert.Equal(ShipType.Drone, runner.At(-1, 2).ShipInSector);
        }

        [Fact]
        public void Movement_AsteroidsAdmitDronesButStopOtherShips()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            ((HeadlessLogicSector)runner.At(0, -1)).SetCelestialBody(CelestialBodyType.Asteroids, LogicBoardLayoutBuilder.DefaultAsteroidsData);
            ((HeadlessLogicSector)runner.At(1, -1)).SetCelestialBody(CelestialBodyType.Asteroids, LogicBoardLayoutBuilder.DefaultAsteroidsData);
            // The Cruiser's asteroid sector lies two steps ahead of it at (0,-1); the Drone's lies
            // one step ahead of it at (1,-1).
            runner.Ship(0, -3, ShipType.Cruiser, Faction.Red);
            runner.Ship(1, -2, ShipType.Drone, Faction.Red);

            // The Cruiser reaches (0,-2) but enters neither the asteroid sector (0,-1) nor (0,0)
            // behind it.
            Reach(runner, 0, -3, out Vector2Int[] cruiser, out _);
            Assert.Contains(V(0, -2), cruiser);
            Assert.DoesNotContain(V(0, -1), cruiser);
            Assert.DoesNotContain(V(0, 0), cruiser);

            // The Drone enters the asteroid sector and keeps going through it to (1,0).
            Reach(runner, 1, -2, out Vector2Int[] drone, out _);
            Assert.Contains(V(1, -1), drone);
            Assert.Contains(V(1, 0), drone);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Attack_DestroysTargetAndOnlyMeleeAttackerAdvances(bool remote)
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(0, 0, ShipType.Destroyer, Faction.Red);
            runner.Ship(0, 1, ShipType.Cruiser, Faction.Blue);

            // The remote flag makes Play commit a remote attack instead of a melee one.
            MatchCommitResult result = runner.Play(0, 0, 0, 1, remote);

            Assert.Equal(TargetCommitKind.AttackDestroyed, result.Kind);
            Assert.Equal(!remote, result.AttackerAdvanced);
            Assert.Empty(runner.Match.ShipPositionsBlue);
            // The Destroyer ends on its own sector after a remote shot and on the target's sector
            // after melee.
            Vector2Int at = remote ? V(0, 0) : V(0, 1);
            Assert.Equal(new[] { at }, runner.Match.ShipPositionsRed.Keys);
            Assert.Equal(ShipType.Destroyer, runner.GridMap[at].ShipInSector);
            Assert.Equal(remote ? ShipType.None : ShipType.Destroyer, runner.At(0, 1).ShipInSector);
            // The turn still passes to Blue after the capture.
            Assert.Equal(Faction.Blue, runner.Match.CurrentTurnFaction);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Attack_SurvivorIsKnockedBackOrDestroyedWhenNoSectorIsFree(bool blocked)
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(0, 0, ShipType.Cruiser, Faction.Red);
            runner.Ship(0, 1, ShipType.Destroyer, Faction.Blue);
            // A Red Drone on (0,2), the sector straight behind the target along the attack line,
            // leaves the survivor nowhere to be pushed, so the hit destroys it instead.
            if (blocked)
            {
                runner.Ship(0, 2, ShipType.Drone, Faction.Red);
            }

            MatchCommitResult result = runner.Play(0, 0, 0, 1);

            // In both cases the melee Cruiser ends on the target's former sector and its own
            // sector is emptied.
            Assert.Equal(ShipType.Cruiser, runner.At(0, 1).ShipInSector);
            Assert.Equal(ShipType.None, runner.At(0, 0).ShipInSector);
            if (blocked)
            {
                Assert.Equal(TargetCommitKind.AttackDestroyed, result.Kind);
                Assert.Empty(runner.Match.ShipPositionsBlue);
            }
            else
            {
                Assert.Equal(TargetCommitKind.AttackShieldKnockback, result.Kind);
                // SecondarySector reports where the survivor landed: one step further along the
                // line from (0,0) through (0,1).
                Assert.Equal(V(0, 2), result.SecondarySector.AxialCoords);
                Assert.Equal((ShipType.Destroyer, Faction.Blue), (runner.At(0, 2).ShipInSector, runner.At(0, 2).ShipFaction));
                Assert.Equal(new[] { V(0, 2) }, runner.Match.ShipPositionsBlue.Keys);
            }
        }

        [Fact]
        public void Attack_LethalMeleeOnEscortedMotherSacrificesAnEscortAndTheAttacker()
        {
            // The Flagship attacks a Mother two sectors away, and both Blue Drones are neighbours
            // of the Mother.
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(0, 0, ShipType.Flagship, Faction.Red);
            runner.Ship(0, 2, ShipType.Mother, Faction.Blue);
            runner.Ship(1, 2, ShipType.Drone, Faction.Blue);
            runner.Ship(-1, 3, ShipType.Drone, Faction.Blue);

            MatchCommitResult result = runner.Play(0, 0, 0, 2);

            // Only the Drone on (1,2) is removed and the one on (-1,3) stays, so exactly one
            // escort is sacrificed and Blue keeps two ships.
            Assert.Equal(TargetCommitKind.AttackMotherEscortDestroyed, result.Kind);
            Assert.Equal(ShipType.Mother, runner.At(0, 2).ShipInSector);
            Assert.Equal(ShipType.None, runner.At(1, 2).ShipInSector);
            Assert.Equal(ShipType.Drone, runner.At(-1, 3).ShipInSector);
            Assert.Equal(2, runner.Match.ShipPositionsBlue.Count);
            // Red's only ship, the attacking Flagship, is gone too, yet the match goes on with
            // Blue to move.
            Assert.Empty(runner.Match.ShipPositionsRed);
            Assert.Equal(ShipType.None, runner.At(0, 0).ShipInSector);
            Assert.False(runner.Match.GameEnded);
            Assert.Equal(Faction.Blue, runner.Match.CurrentTurnFaction);
        }

        /// <summary>
        /// Shared setup: a Red Cruiser next to the Blue Mother, and a Blue Drone on (-1,2), two
        /// sectors from the Cruiser, that can reply.
        /// </summary>
        private static HeadlessMatchRunner GuardedMother()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(0, 0, ShipType.Cruiser, Faction.Red);
            runner.Ship(0, 1, ShipType.Mother, Faction.Blue);
            runner.Ship(-1, 2, ShipType.Drone, Faction.Blue);
            return runner;
        }

        [Fact]
        public void Attack_MotherWithstandsRemoteHitAndTheExposedAttackerFallsToAWeakerReply()
        {
            HeadlessMatchRunner runner = GuardedMother();

            MatchCommitResult result = runner.Play(0, 0, 0, 1, remoteAttack: true);

            Assert.Equal(TargetCommitKind.AttackSurvivedNoKnockback, result.Kind);
            Assert.Equal(ShipType.Mother, runner.At(0, 1).ShipInSector);
            Assert.Equal(ShipType.Cruiser, runner.At(0, 0).ShipInSector);
            // After a remote hit that the Mother survives, the match marks the Cruiser's sector as
            // exposed. This is what lets the weaker Drone's reply below destroy the Cruiser
            // instead of pushing it.
            Assert.True(runner.Match.IsExposedToImmediateCounterattack(runner.At(0, 0)));
            Assert.Equal(Faction.Blue, runner.Match.CurrentTurnFaction);
            Assert.False(runner.Match.GameEnded);

            // A Drone (strength 2) normally only pushes a Cruiser (life 3) back; exposed, it dies.
            MatchCommitResult reply = runner.Play(-1, 2, 0, 0);
            Assert.Equal(TargetCommitKind.AttackDestroyed, reply.Kind);
            Assert.Empty(runner.Match.ShipPositionsRed);
            // The melee Drone advances into the Cruiser's former sector.
            Assert.Equal((ShipType.Drone, Faction.Blue), (runner.At(0, 0).ShipInSector, runner.At(0, 0).ShipFaction));
        }

        [Fact]
        public void Attack_MotherWithstandsMeleeAndDestroysTheAttacker()
        {
            HeadlessMatchRunner runner = GuardedMother();

            MatchCommitResult result = runner.Play(0, 0, 0, 1);

            // On melee the Mother survives and destroys the attacker instead of being knocked
            // back, and the turn passes to Blue.
            Assert.Equal(TargetCommitKind.AttackMotherCounterAttack, result.Kind);
            Assert.Equal(ShipType.None, runner.At(0, 0).ShipInSector);
            Assert.Empty(runner.Match.ShipPositionsRed);
            Assert.Equal(ShipType.Mother, runner.At(0, 1).ShipInSector);
            Assert.Equal(Faction.Blue, runner.Match.CurrentTurnFaction);
            Assert.False(runner.Match.GameEnded);
        }

        [Fact]
        public void Victory_DestroyingTheMotherInCombatEndsTheMatch()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            // The Blue Drone on (3,-1) gives Blue a ship of its own. The rejected click at the end
            // therefore shows that input stops once the match ends, not that Blue had nothing to
            // select.
            runner.Ship(0, 0, ShipType.Flagship, Faction.Red);
            runner.Ship(0, 2, ShipType.Mother, Faction.Blue);
            runner.Ship(3, -1, ShipType.Drone, Faction.Blue);

            // With no escort beside it, the Mother falls to the Flagship's attack outright.
            Assert.Equal(TargetCommitKind.AttackDestroyed, runner.Play(0, 0, 0, 2).Kind);

            Assert.True(runner.Match.GameEnded);
            Assert.Equal(Faction.Red, runner.Match.WinnerFaction);
            Assert.Equal(VictoryReason.MotherDestroyedInCombat, runner.Match.VictoryOutcome);
            Assert.True(runner.Click(3, -1).IsRejected);
        }

        [Fact]
        public void Promotion_DroneReachingTheEnemyBackRankBecomesABomber()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(0, 2, ShipType.Drone, Faction.Red);

            MatchCommitResult result = runner.Play(0, 2, 0, 3);

            Assert.True(result.IsMovement);
            // The promotion is reported on the movement result itself, with its sector and the new
            // ship type.
            Assert.True(result.HasPromotion);
            Assert.Equal(V(0, 3), result.PromotionSector.AxialCoords);
            Assert.Equal(ShipType.Bomber, result.PromotedShipType);
            Assert.Equal((ShipType.Bomber, Faction.Red), (runner.At(0, 3).ShipInSector, runner.At(0, 3).ShipFaction));
        }

        [Fact]
        public void Formation_DoubleClickedLeaderMovesWithItsDrones()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            // The leader Cruiser has a Red Drone on each side of it in the same row.
            runner.Ship(0, 0, ShipType.Cruiser, Faction.Red);
            runner.Ship(-1, 0, ShipType.Drone, Faction.Red);
            runner.Ship(1, 0, ShipType.Drone, Faction.Red);

            // A click with formationIntent selects the leader in formation mode, and its flanking
            // Drones become the formation members.
            Assert.False(runner.Click(0, 0, formationIntent: true).IsRejected);
            Assert.True(runner.Match.IsFormationModeActive);
            Assert.Equal(Sorted(V(-1, 0), V(1, 0)), Coords(runner.Match.SelectedFormationMembers));

            // Moving the leader one step to (0,1) shifts every member by the same offset (0,+1).
            MatchCommitResult result = runner.Click(0, 1);

            Assert.True(result.IsMovement);
            Assert.Equal(2, result.ShipTransfers.Count);
            Assert.Equal(Sorted(V(-1, 1), V(0, 1), V(1, 1)), Coords(runner.Match.ShipPositionsRed.Values));
            Assert.Equal(ShipType.Cruiser, runner.At(0, 1).ShipInSector);
            Assert.Equal(ShipType.Drone, runner.At(-1, 1).ShipInSector);
            Assert.Equal(ShipType.Drone, runner.At(1, 1).ShipInSector);
            // All three starting sectors are left empty.
            Assert.All(new[] { V(-1, 0), V(0, 0), V(1, 0) }, c => Assert.Equal(ShipType.None, runner.GridMap[c].ShipInSector));
        }

        /// <summary>
        /// Blue Mother in the corner (0,3); a Red Destroyer on (-3,2), from where it slides to (-3,3)
        /// on the Mother's row, or already on (-3,3).
        /// </summary>
        private static HeadlessMatchRunner MotherInCorner(int destroyerR, params Vector2Int[] hazards)
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(0, 3, ShipType.Mother, Faction.Blue);
            runner.Ship(-3, destroyerR, ShipType.Destroyer, Faction.Red);
            // The hazards used by the check tests sit on (0,2), (1,2) and (-1,3). On a radius-3
            // board these are the only neighbours of the corner (0,3), so each hazard removes one
            // of the Mother's moves, and all three leave it none.
            foreach (Vector2Int h in hazards)
            {
                runner.Hazard(h.x, h.y);
            }

            return runner;
        }

        /// <summary>
        /// Runs the check rules for Blue on the match's current grid and position maps. This is
        /// independent of the verdict the match stored in MotherCheck.
        /// </summary>
        private static MotherCheckResult EvaluateBlue(MatchManager match) =>
            MotherCheckRules.Evaluate(Faction.Blue, match.GridMap, match.ShipPositionsBlue, match.ShipPositionsRed);

        [Fact]
        public void Check_OnlyMovesThatResolveItStayLegal()
        {
            // Only (1,2) is hazardous, so (0,2) stays open as the single escape.
            HeadlessMatchRunner runner = MotherInCorner(2, V(1, 2));
            MatchManager match = runner.Match;

            // The slide puts the Destroyer on the Mother's row r = 3 with (-2,3) and (-1,3) empty
            // between them, which gives check.
            Assert.True(runner.Play(-3, 2, -3, 3).IsMovement);

            MotherCheckResult check = EvaluateBlue(match);
            Assert.Equal(MotherCheckState.Check, check.State);
            Assert.Equal(new[] { V(-3, 3) }, Coords(check.LethalThreats));
            Assert.Equal(new[] { V(0, 2) }, Coords(check.MotherEscapeSectors));
            Assert.Equal(MotherCheckState.Check, match.MotherCheck.State);

            Reach(runner, 0, 3, out Vector2Int[] moves, out _);
            // The Mother's reachable set is cut down to that one escape.
            Assert.Equal(new[] { V(0, 2) }, moves);
            // (-1,3) stays on the Destroyer's row, so the click is rejected. The Mother stays
            // selected, and the next click on (0,2) commits the move.
            Assert.True(runner.Click(-1, 3).IsRejected);
            Assert.True(runner.Click(0, 2).IsMovement);
            Assert.False(match.IsMotherCheckActive);
            Assert.Equal(Faction.Red, match.CurrentTurnFaction);
        }

        /// <summary>The Mother is boxed in by hazards; a Blue Cruiser on (-2,1) can block the row.</summary>
        private static HeadlessMatchRunner CheckWithDefender()
        {
            // With (0,2) hazardous as well, the Mother has no escape, so only the Blue Cruiser can
            // answer the check.
            HeadlessMatchRunner runner = MotherInCorner(2, V(1, 2), V(0, 2));
            runner.Ship(-2, 1, ShipType.Cruiser, Faction.Blue);
            Assert.True(runner.Play(-3, 2, -3, 3).IsMovement);
            Assert.Equal(MotherCheckState.Check, runner.Match.MotherCheck.State);
            return runner;
        }

        [Fact]
        public void Check_AllyMayOnlyBlockOrHitTheThreat()
        {
            HeadlessMatchRunner runner = CheckWithDefender();

            // The Cruiser's only move, (-2,3), stands between the Destroyer on (-3,3) and the
            // Mother, and its only target is the Destroyer itself.
            Reach(runner, -2, 1, out Vector2Int[] moves, out Vector2Int[] targets);
            Assert.Equal(new[] { V(-2, 3) }, moves);
            Assert.Equal(new[] { V(-3, 3) }, targets);
            Assert.True(runner.Click(-2, 3).IsMovement);
            Assert.False(runner.Match.IsMotherCheckActive);
            Assert.False(runner.Match.GameEnded);
        }

        [Fact]
        public void Checkmate_WithoutDefenceTheMotherSelfDestructsAndTheOtherSideWins()
        {
            // With the Destroyer already on (-3,3) and both free neighbours hazardous, the
            // standalone evaluation reports checkmate: one lethal threat and no escapes.
            MotherCheckResult mate = EvaluateBlue(MotherInCorner(3, V(1, 2), V(0, 2)).Match);
            Assert.Equal(MotherCheckState.Checkmate, mate.State);
            Assert.Equal(new[] { V(-3, 3) }, Coords(mate.LethalThreats));
            Assert.Empty(mate.MotherEscapeSectors);

            HeadlessMatchRunner runner = MotherInCorner(2, V(1, 2), V(0, 2));
            MatchManager match = runner.Match;
            // From (-3,2) the Destroyer does not yet threaten the Mother.
            Assert.Equal(MotherCheckState.None, EvaluateBlue(match).State);

            // The same slide now mates and the match applies it at once: the Mother is removed and
            // Red wins by MotherCheckmate.
            Assert.True(runner.Play(-3, 2, -3, 3).IsMovement);

            Assert.Equal(MotherCheckState.Checkmate, match.MotherCheck.State);
            Assert.True(match.GameEnded);
            Assert.Equal(Faction.Red, match.WinnerFaction);
            Assert.Equal(VictoryReason.MotherCheckmate, match.VictoryOutcome);
            Assert.Equal(ShipType.None, runner.At(0, 3).ShipInSector);
            Assert.Empty(match.ShipPositionsBlue);
        }

        [Fact]
        public void Stalemate_LoneMotherWithoutMovesNotInCheckDrawsTheMatch()
        {
            // Hazards cover all three neighbours of the Mother, and the Destroyer on (-3,2) does
            // not threaten it.
            HeadlessMatchRunner runner = MotherInCorner(2, V(1, 2), V(0, 2), V(-1, 3));
            MatchManager match = runner.Match;
            MotherCheckResult check = EvaluateBlue(match);
            Assert.Equal(MotherCheckState.None, check.State);
            // The evaluator is given a function that returns 0 for every input.
            Assert.True(new EndgameEvaluator().ShouldDeclareStalemate(
                check, Faction.Blue, match.GridMap, match.ShipPositionsBlue, match.ShipPositionsRed, _ => 0));

            // Red's move to (-2,2) keeps the Mother out of check. Blue, left with a lone Mother
            // and no legal move, is stalemated, and DrawAffectedFaction names Blue.
            Assert.True(runner.Play(-3, 2, -2, 2).IsMovement);

            Assert.True(match.GameEnded);
            Assert.Equal(DrawReason.Stalemate, match.DrawOutcome);
            Assert.Equal(Faction.Blue, match.DrawAffectedFaction);
            Assert.Null(match.WinnerFaction);
        }

        [Fact]
        public void Draw_ThirdRepetitionOfAPositionEndsTheMatch()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(0, -2, ShipType.Cruiser, Faction.Red);
            runner.Ship(0, 2, ShipType.Cruiser, Faction.Blue);
            // Each Cruiser steps sideways and back, Red between (0,-2) and (1,-2) and Blue between
            // (0,2) and (1,2), so the board repeats every four moves.
            int[][] shuttle =
            {
                new[] { 0, -2, 1, -2 }, new[] { 0, 2, 1, 2 }, new[] { 1, -2, 0, -2 }, new[] { 1, 2, 0, 2 },
            };

            int moves = 0;
            // The cap of 12 moves keeps the loop finite if no draw is ever declared.
            while (!runner.Match.GameEnded && moves < 12)
            {
                int[] m = shuttle[moves % 4];
                Assert.True(runner.Play(m[0], m[1], m[2], m[3]).IsMovement);
                moves++;
            }

            // The position after move 1 (Red on (1,-2), Blue on (0,2), Blue to move) recurs after
            // moves 5 and 9, its third occurrence, and the draw comes at move 9.
            Assert.Equal(9, moves);
            Assert.Equal(DrawReason.ThreefoldRepetition, runner.Match.DrawOutcome);
            Assert.Null(runner.Match.WinnerFaction);
        }

        [Fact]
        public void Draw_InsufficientMaterialAfterTheLastMatingPieceFalls()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            // Each side has a Mother in an opposite corner. The Red Cruiser is about to capture
            // Blue's only other ship.
            runner.Ship(3, -3, ShipType.Mother, Faction.Red);
            runner.Ship(-3, 3, ShipType.Mother, Faction.Blue);
            runner.Ship(0, 0, ShipType.Cruiser, Faction.Red);
            runner.Ship(0, 1, ShipType.Drone, Faction.Blue);

            Assert.Equal(TargetCommitKind.AttackDestroyed, runner.Play(0, 0, 0, 1).Kind);

            // After the capture, Red keeps its Mother and Cruiser while Blue has only its Mother,
            // and the match declares insufficient material instead of playing on.
            Assert.True(runner.Match.GameEnded);
            Assert.Equal(DrawReason.InsufficientMaterial, runner.Match.DrawOutcome);
            Assert.Null(runner.Match.WinnerFaction);
        }

        [Fact]
        public void Hazard_ShipLeftOnASurvivalLimitSectorIsDestroyedAtTheEndOfItsNextTurn()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            // The hazard on (0,0) is the sector that a ship ending its move there must leave.
            runner.Hazard(0, 0);
            runner.Ship(0, -1, ShipType.Cruiser, Faction.Red);
            // The Destroyer is a second Red ship, so Red can spend its next turn elsewhere and
            // leave the Cruiser in place.
            runner.Ship(2, -3, ShipType.Destroyer, Faction.Red);
            runner.Ship(-2, 3, ShipType.Cruiser, Faction.Blue);
            MatchManager match = runner.Match;

            Assert.True(runner.Play(0, -1, 0, 0).IsMovement);
            Assert.True(match.MustMoveThisTurnOrBeDestroyed(runner.At(0, 0)));
            Assert.True(runner.Play(-2, 3, -1, 3).IsMovement);
            // The obligation still holds after Blue's turn has passed.
            Assert.True(match.MustMoveThisTurnOrBeDestroyed(runner.At(0, 0)));

            // Red moves the Destroyer instead. At the end of this turn the Cruiser left on (0,0)
            // is destroyed and listed in ClearedEndTurn.
            MatchCommitResult result = runner.Play(2, -3, 1, -3);

            Assert.Equal(new[] { V(0, 0) }, Coords(result.ClearedEndTurn));
            Assert.Equal(ShipType.None, runner.At(0, 0).ShipInSector);
            Assert.Equal(new[] { V(1, -3) }, runner.Match.ShipPositionsRed.Keys);
            // With the sector empty, the obligation no longer applies.
            Assert.False(match.MustMoveThisTurnOrBeDestroyed(runner.At(0, 0)));
        }

        [Fact]
        public void Phase_SetFromTheBoardAndLeavesTheOpeningOnTheFirstNonDroneKill()
        {
            // InitializeGamePhaseFromBoard derives the phase from the placed ships; this
            // Cruiser-versus-Destroyer board already counts as Middlegame.
            HeadlessMatchRunner developed = TestBoard.Hex();
            developed.Ship(0, -2, ShipType.Cruiser, Faction.Red);
            developed.Ship(0, 2, ShipType.Destroyer, Faction.Blue);
            developed.Match.InitializeGamePhaseFromBoard();
            Assert.Equal(AiGamePhase.Middlegame, developed.Match.CurrentGamePhase);

            // A board of Destroyers only starts in Opening.
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(-1, 2, ShipType.Destroyer, Faction.Red);
            runner.Ship(1, 2, ShipType.Destroyer, Faction.Blue);
            runner.Ship(2, -3, ShipType.Destroyer, Faction.Blue);
            runner.Match.InitializeGamePhaseFromBoard();
            Assert.Equal(AiGamePhase.Opening, runner.Match.CurrentGamePhase);

            // Red's Destroyer destroys the Blue Destroyer on (1,2). That non-Drone loss sets
            // NonDroneKilledByEnemyAttack and moves the phase to Middlegame.
            Assert.Equal(TargetCommitKind.AttackDestroyed, runner.Play(-1, 2, 1, 2).Kind);

            Assert.True(runner.Match.NonDroneKilledByEnemyAttack);
            Assert.Equal(AiGamePhase.Middlegame, runner.Match.CurrentGamePhase);
        }

        [Fact]
        public void Click_OnEnemyShipWithNothingSelectedSelectsNothing()
        {
            HeadlessMatchRunner runner = TestBoard.Hex();
            runner.Ship(0, -2, ShipType.Cruiser, Faction.Red);
            runner.Ship(0, 2, ShipType.Cruiser, Faction.Blue);

            // With Red to move and nothing selected, a click on the Blue ship is rejected and
            // leaves SelectedShip null, while a click on Red's own ship selects it.
            Assert.Equal(HeadlessClickResult.Rejected, runner.ClickSector(V(0, 2), false));
            Assert.Null(runner.Match.SelectedShip);
            Assert.Equal(HeadlessClickResult.Selected, runner.ClickSector(V(0, -2), false));
        }
    }
}
