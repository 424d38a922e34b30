using TelreVia.Logic;
using TelreVia.Ship.Logic.Lookahead;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>
    /// Minaccia "principale" che l'avversario può materializzare al prossimo turno, intesa come
    /// conseguenza di una singola azione estesa (move/attack) di qualunque suo pezzo.
    /// </summary>
    public readonly struct MainOpponentThreat
    {
        public MainOpponentThreatKind Kind { get; }

        public Vector2Int ActorCoords { get; }

        public Vector2Int TargetCoords { get; }

        public bool IsAttack { get; }

        public int TargetBaseInternalValue { get; }

        /// <summary>
        /// None is the zero-initialised struct. IsValid is true only when Kind differs from
        /// MainOpponentThreatKind.None.
        /// </summary>
        public bool IsValid => Kind != MainOpponentThreatKind.None;

        public MainOpponentThreat(
            MainOpponentThreatKind kind,
            Vector2Int actorCoords,
            Vector2Int targetCoords,
            bool isAttack,
            int targetBaseInternalValue)
        {
            Kind = kind;
            ActorCoords = actorCoords;
            TargetCoords = targetCoords;
            IsAttack = isAttack;
            TargetBaseInternalValue = targetBaseInternalValue;
        }

        public static MainOpponentThreat None => default(MainOpponentThreat);
    }
}
