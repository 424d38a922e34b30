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
    }
}
