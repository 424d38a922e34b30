namespace TelreVia.Ship.Logic.Lookahead
{
    /// <summary>
    /// Mate is zero, so an unset query is Mate, not Any.
    /// </summary>
    public enum LocalObjectiveQuery
    {
        Mate,

        Escape,

        CaptureThreat,

        Any,

        /// <summary>The mate search's attacking side: a Mate query.</summary>
        CanForceCheckmateNextTurn = Mate,

        /// <summary>The mate search's defending side: any defence may break the mate.</summary>
        CanBreakCheckmateThisTurn = Any,
    }
}
