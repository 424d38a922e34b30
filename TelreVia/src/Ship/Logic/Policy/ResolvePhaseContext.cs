/*
 * Bundles phase flags computed once from the grid, so the hard-decision code and the secondary
 * engines read the same values.
 */
using System.Collections.Generic;
using TelreVia.Logic;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>Flag di fase condivisi da ResolveHardDecision e motori secondari.</summary>
    public readonly struct ResolvePhaseContext
    {
        public readonly bool EndgameMotherConvert;
        public readonly bool AssemblingMotherConvert;
        public readonly bool InOpeningPhase;
        /// <summary>Pressione concreta sulla Mother avversaria da parte di un hunter della fazione.</summary>
        public readonly bool HunterHasMotherPressure;

        /// <summary>
        /// True when either conversion flag is set; a default context has every flag false.
        /// </summary>
        public bool EnemyMotherAlive => EndgameMotherConvert || AssemblingMotherConvert;

        public ResolvePhaseContext(
            bool endgame,
            bool assembling,
            bool opening,
            bool hunterHasMotherPressure = false)
        {
            EndgameMotherConvert = endgame;
            AssemblingMotherConvert = assembling;
            InOpeningPhase = opening;
            HunterHasMotherPressure = hunterHasMotherPressure;
        }

        public static ResolvePhaseContext Compute(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            bool nonDroneKilledByEnemyAttack)
        {
            bool endgame = AgentHardRules.IsLoneEnemyMotherConversion(gridMap, faction, out _);
            // The assembling check runs only when the lone-Mother endgame is false, so Compute
            // never sets both conversion flags, although the constructor does not enforce this.
            bool assembling = !endgame && AgentHardRules.IsAssemblingMotherConversion(gridMap, faction);
            // Opening phase depends on the grid and on whether a non-drone ship was killed by an
            // enemy attack, not on faction.
            bool opening = AgentHardRules.IsOpeningPhase(gridMap, nonDroneKilledByEnemyAttack);
            bool hunterPressure = AgentHardRules.FactionHunterHasConcreteMotherPressure(gridMap, faction);
            return new ResolvePhaseContext(endgame, assembling, opening, hunterPressure);
        }
    }
}
