/*
 * Three profile levels valued in order: Low 0, Medium 1, High 2.
 */
namespace TelreVia.Ship.Logic.Scoring
{
    public enum AgentProfileLevel
    {
        Low,

        Medium,

        High,
    }
}
