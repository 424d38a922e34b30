/*
 * Names the three game phases an AI can be in; Opening is 0.
 */
namespace TelreVia.Ship.Logic.Policy
{
    public enum AiGamePhase
    {
        Opening,

        Middlegame,

        Endgame,
    }
}
