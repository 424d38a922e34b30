/*
 * Trade strictness levels Never, Even and Favorable; Never is the zero default.
 */
namespace TelreVia.Ship.Logic.Scoring
{
    public enum AgentTradeStrictness
    {
        Never,

        Even,

        Favorable,
    }
}
