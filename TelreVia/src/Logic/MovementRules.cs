/*
 * Computes where a ship may move and what it may attack by walking outward from its axial
 * coordinates along eight directions, one ScanAxis call each. Each walk is capped by the ship's
 * movement value for that axis plus sector and first-turn bonuses, and star sectors it crosses can
 * lengthen it. A walk ends at the board edge, a blocked vertical passage, an obstacle or a ship,
 * unless the ship can jump. Forward is +y for Red and -y for any other faction.
 */
using System.Collections.Generic;
using UnityEngine;
using TelreVia.Ship;
using TelreVia.Planet;
using TelreVia.Sector;

namespace TelreVia.Logic
{
    public static class MovementRules
    {
        /// <summary>
        /// Fixed y ranks of the enemy start base, 6 to 7 for Red and -7 to -6 otherwise,
        /// independent of the board's size.
        /// </summary>
        private const int EnemyBackRankMin = 6;
        private const int EnemyBackRankMax = 7;

        /// <summary>
        /// Allocates new lists on each call; FillReachableAndAttackable lets a caller reuse its own
        /// lists instead.
        /// </summary>
        public static (List<ILogicSector> reachable, List<ILogicSector> attackable) GetReachableAndAttackableSectors(
            ILogicSector selectedSector, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            var reachable = new List<ILogicSector>(32);
            var attackable = new List<ILogicSector>(16);
            FillReachableAndAttackable(selectedSector, gridMap, reachable, attackable);
            return (reachable, attackable);
        }

        public static void FillReachableAndAttackable(
            ILogicSector selectedSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            List<ILogicSector> reachable,
            List<ILogicSector> attackable)
        {
            // Clearing first means a null sector or missing ship data leaves both lists empty
            // instead of holding an earlier result.
            reachable.Clear();
            attackable.Clear();
            TelreVia.Ship.ShipData shipData;
            if (selectedSector == null || !selectedSector.GetShipData(out shipData))
                return;

            Vector2Int p = selectedSector.AxialCoords;
            int fwd = selectedSector.ShipFaction == TelreVia.Ship.Faction.Red ? 1 : -1;
            // The first-turn bonus applies only while the ship has made no moves.
            int firstTurnBonus = shipData.NumberOfMoves == 0 ? shipData.firstTurnMoveBonus : 0;
            int diagonalBonusMovement = selectedSector.BonusMovement + firstTurnBonus;
            // Vertical steps cross two rows, so they get half the combined bonus, at least 1,
            // signed by the sector bonus alone. Sector bonus 3 with first-turn bonus 2 gives
            // diagonal 5 and vertical 2. Sector bonus 0 with first-turn bonus 2 gives vertical 1,
            // because Mathf.Sign(0) is 1. Sector bonus -2 gives vertical -1.
            int verticalBonusMovement = diagonalBonusMovement != 0
                ? (int)Mathf.Sign(selectedSector.BonusMovement)
                  * Mathf.Max(1, Mathf.Abs((selectedSector.BonusMovement + firstTurnBonus) / 2))
                : 0;
            // Motherships ignore every bonus, including the first-turn one; horizontal moves
            // otherwise share the diagonal bonus.
            if (selectedSector.ShipInSector == ShipType.Mother)
            {
                diagonalBonusMovement = 0;
                verticalBonusMovement = 0;
            }

            int vCap = shipData.verticalMovement + verticalBonusMovement;
            int dCap = shipData.obliqueMovement + diagonalBonusMovement;
            int hCap = shipData.horizontalMovement + diagonalBonusMovement;

            // The two vertical axes move two rows per step, forward and back, and only they are
            // checked for a clear side lane.
            ScanAxis(p, new Vector2Int(-fwd, 2 * fwd), vCap, true, selectedSector, shipData, fwd, gridMap, reachable, attackable);
            ScanAxis(p, new Vector2Int(fwd, -2 * fwd), vCap, true, selectedSector, shipData, fwd, gridMap, reachable, attackable);
            ScanAxis(p, new Vector2Int(0, fwd), dCap, false, selectedSector, shipData, fwd, gridMap, reachable, attackable);
            ScanAxis(p, new Vector2Int(0, -fwd), dCap, false, selectedSector, shipData, fwd, gridMap, reachable, attackable);
            ScanAxis(p, new Vector2Int(-fwd, fwd), dCap, false, selectedSector, shipData, fwd, gridMap, reachable, attackable);
            ScanAxis(p, new Vector2Int(fwd, -fwd), dCap, false, selectedSector, shipData, fwd, gridMap, reachable, attackable);
            ScanAxis(p, new Vector2Int(1, 0), hCap, false, selectedSector, shipData, fwd, gridMap, reachable, attackable);
            ScanAxis(p, new Vector2Int(-1, 0), hCap, false, selectedSector, shipData, fwd, gridMap, reachable, attackable);
        }

        private static void ScanAxis(
            Vector2Int origin, Vector2Int dir, int limit, bool vertical,
            ILogicSector selectedSector, Ship.ShipData shipData, int fwd,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            List<ILogicSector> reachable, List<ILogicSector> attackable)
        {
            // Forward-only ships skip any axis whose y part points backward; horizontal axes have
            // y 0 and are kept.
            if (shipData.restrictedForwardOnly && dir.y * fwd < 0)
                return;
            if (limit <= 0)
                return;

            // maxSteps starts as the limit and ApplyStarSlingshotBonus can raise it while the loop
            // runs.
            for (int step = 1, maxSteps = limit; step <= maxSteps; step++)
            {
                Vector2Int next = origin + dir * step;
                // A missing key is off the board and ends this axis.
                if (!gridMap.TryGetValue(next, out ILogicSector candidate)) break;

                bool occupied = candidate.ShipInSector != Ship.ShipType.None;
                bool hasCelestial = candidate.CelestialBodyInSector != Planet.CelestialBodyType.None;

                // Vertical steps need one of the two side lanes clear unless the ship can jump.
                if (vertical && !shipData.canJumpObstacles
                    && !IsVerticalPassageClear(origin + dir * (step - 1), dir, gridMap))
                    break;

                // The passage check above measures from the previous step's cell, so the first
                // step is checked from the origin itself.
                if (!occupied && !hasCelestial)
                {
                    // A mothership never ends on a SurvivalTurnLimit sector. Without jumping, its
                    // scan stops there; with jumping, it passes over without gaining a bonus.
                    if (selectedSector.ShipInSector == ShipType.Mother && candidate.SurvivalTurnLimit)
                    {
                        if (!shipData.canJumpObstacles)
                            return;
                    }
                    else
                    {
                        reachable.Add(candidate);

                        ApplyStarSlingshotBonus(selectedSector, candidate, vertical, ref maxSteps);

                        // A limited non-mother ship entering the enemy base start zone keeps that
                        // sector but goes no further.
                        if (candidate.SectorTypeZone == SectorType.StartZone
                            && shipData.moveLimitedStartzoneEnemies
                            && selectedSector.ShipInSector != ShipType.Mother
                            && IsInsideEnemyBase(next, selectedSector.ShipFaction))
                            break;

                        // A black hole is reachable itself but ends the axis unless the ship can
                        // jump.
                        if (candidate.SectorTypeZone == SectorType.BlackHole
                            && !shipData.canJumpObstacles)
                            return;
                    }
                }
                else if (hasCelestial)
                {
                    // The bool result is not checked, and planetData.canJump below is read only
                    // for jumping ships.
                    candidate.GetPlanetData(out PlanetData planetData);
                    if (!occupied
                        && candidate.CelestialBodyInSector == CelestialBodyType.Asteroids)
                    {
                        // Ships allowed into an empty asteroid field reach it and keep scanning
                        // past it. Other ships stop here unless they can jump, in which case they
                        // pass over it without adding it.
                        if (CanShipEnterAsteroidField(selectedSector.ShipInSector, shipData))
                            reachable.Add(candidate);

                        else if (!shipData.canJumpObstacles)
                            return;
                    }

                    else
                    {
                        // Any other celestial body, or asteroids holding a ship, is never
                        // reachable or attackable. A jumping ship passes only when the sector is
                        // occupied or the planet data allows jumping, and passing over still
                        // collects the sector's slingshot bonus.
                        if (!shipData.canJumpObstacles || (!occupied && !planetData.canJump))
                            break;
                        ApplyStarSlingshotBonus(selectedSector, candidate, vertical, ref maxSteps);
                    }
                }
                else if (occupied)
                {
                    if (candidate.ShipFaction != selectedSector.ShipFaction)
                    {
                        // An enemy is attackable only if both sectors allow attacks. Occupied
                        // sectors are never reachable, and any ship blocks the axis unless the
                        // mover can jump.
                        if (selectedSector.CanAttackOrAttaccabele && candidate.CanAttackOrAttaccabele)
                            attackable.Add(candidate);

                        if (!shipData.canJumpObstacles)
                            return;
                    }
                    else if (!shipData.canJumpObstacles)
                        break;
                }
            }
        }

        public static bool IsInSectorList(ILogicSector sector, List<ILogicSector> sectors)
        {
            return sector != null && sectors != null && sectors.Contains(sector);
        }

        private static void ApplyStarSlingshotBonus(
            ILogicSector movingShipSector, ILogicSector touchedSector, bool verticalAxis, ref int maxReach)
        {
            if (movingShipSector == null || touchedSector == null)
                return;
            if (movingShipSector.ShipInSector == ShipType.Mother)
                return;

            int bonus = touchedSector.BonusMovement;
            if (bonus <= 0)
                return;

            // On a vertical axis the bonus is halved, at least 1: a star bonus of 3 adds 1 step
            // vertically and 3 along other axes.
            if (verticalAxis)
                bonus = Mathf.Max(1, bonus / 2);

            maxReach += bonus;
        }

        private static bool IsVerticalPassageClear(
            Vector2Int stepOrigin, Vector2Int dir,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // A vertical step passes between two cells half a step ahead. For dir (-1, 2), these
            // are stepOrigin + (0, 1) and stepOrigin + (-1, 1), and one clear lane is enough.
            int halfStep = dir.y / 2;
            Vector2Int southWestOfNext = stepOrigin + new Vector2Int(0, halfStep);
            Vector2Int southEastOfNext = stepOrigin + new Vector2Int(dir.x, halfStep);

            gridMap.TryGetValue(southWestOfNext, out ILogicSector a);
            gridMap.TryGetValue(southEastOfNext, out ILogicSector b);

            return IsVerticalLaneClear(a) || IsVerticalLaneClear(b);
        }

        private static bool IsVerticalLaneClear(ILogicSector sector)
        {
            // Missing cells, ships, celestial bodies and black holes all block a lane.
            return sector != null
                   && sector.ShipInSector == Ship.ShipType.None
                   && sector.CelestialBodyInSector == Planet.CelestialBodyType.None
                   && sector.SectorTypeZone != SectorType.BlackHole;
        }

        private static bool IsInsideEnemyBase(Vector2Int targetPos, TelreVia.Ship.Faction shipFaction)
        {
            int rankY = targetPos.y;

            if (shipFaction == TelreVia.Ship.Faction.Red)
                return rankY >= EnemyBackRankMin && rankY <= EnemyBackRankMax;

            return rankY <= -EnemyBackRankMin && rankY >= -EnemyBackRankMax;
        }

        public static bool CanShipEnterAsteroidField(
            Ship.ShipType shipType, Ship.ShipData shipData)
        {
            // Motherships never enter asteroid fields, whatever their data says.
            return shipType != Ship.ShipType.Mother && shipData.canEnterAsteroidField;
        }

        public static bool IsSectorOccupiable(
            ILogicSector destination,
            ILogicSector source,
            List<ILogicSector> initialFormationSectors)
        {
            if (destination == null) return false;
            // Checks run in order. A mothership cannot take a survival-limit sector. Asteroids
            // depend on the source ship, and a null source or missing data rejects them. Other
            // celestial bodies reject, and an occupied destination passes only if listed in
            // initialFormationSectors.
            if (source != null
                && source.ShipInSector == Ship.ShipType.Mother
                && destination.SurvivalTurnLimit)
                return false;

            if (destination.CelestialBodyInSector == Planet.CelestialBodyType.Asteroids)
            {
                if (source != null && source.GetShipData(out var sourceData))
                    return CanShipEnterAsteroidField(source.ShipInSector, sourceData);

                return false;
            }

            if (destination.CelestialBodyInSector != Planet.CelestialBodyType.None)
                return false;

            if (destination.ShipInSector != Ship.ShipType.None
                && !initialFormationSectors.Contains(destination))
                return false;

            return true;
        }
    }
}
