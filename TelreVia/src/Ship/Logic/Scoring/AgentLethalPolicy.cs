/*
 * Names two lethal policies, Block and Soft; Block is the zero default.
 */
namespace TelreVia.Ship.Logic.Scoring
{
    public enum AgentLethalPolicy
    {
        Block,

        Soft,
    }
}
