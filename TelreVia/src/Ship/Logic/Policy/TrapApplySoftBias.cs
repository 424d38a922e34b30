/*
 * Gives a soft score bonus to a move that matches a trusted apply pattern from the trap catalog,
 * scaled by the best matching pattern's priority.
 */
using TelreVia.Logic;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>Bonus soft: muovi come in pattern trusted-apply (delta rel moveRel).</summary>
    public static class TrapApplySoftBias
    {
        public const int DefaultBonus = 35;

        public static int SoftBonus(ILogicSector shipSector, ILogicSector destination)
        {
            if (shipSector == null || destination == null)
                return 0;
            TrapPatternCatalog.EnsureLoaded();
            var list = TrapPatternCatalog.TrustedApply;
            if (list == null || list.Count == 0)
                return 0;
            ShipType actor = shipSector.ShipInSector;
            Vector2Int from = shipSector.AxialCoords;
            Vector2Int to = destination.AxialCoords;
            int bestP = int.MinValue;
            bool match = false;
            for (int i = 0; i < list.Count; i++)
            {
                TrapRuntimePattern pat = list[i];
                // A pattern matches by actor type and by coordinate delta in either direction.
                // Every pattern is scanned, because the highest matching priority is wanted.
                if (!pat.MatchesRelMove(actor, from, to))
                    continue;
                match = true;
                if (pat.Priority > bestP)
                    bestP = pat.Priority;
            }

            if (!match)
                return 0;
            // The bonus is 35 plus the best priority clamped to 0..20. Priority 5 gives 40,
            // priority 50 gives 55 and a negative priority gives 35; a move that matches nothing
            // gets 0.
            int extra = Mathf.Clamp(bestP, 0, 20);
            return DefaultBonus + extra;
        }
    }
}
