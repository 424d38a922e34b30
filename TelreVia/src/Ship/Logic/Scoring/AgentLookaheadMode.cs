/*
 * Lookahead depths from Off (0) through OneTurn and TwoTurn to Deep (3).
 */
namespace TelreVia.Ship.Logic.Scoring
{
    public enum AgentLookaheadMode
    {
        Off,

        OneTurn,

        TwoTurn,

        Deep,
    }
}
