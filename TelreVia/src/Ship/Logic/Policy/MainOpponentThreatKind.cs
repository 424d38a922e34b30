/*
 * Names the main threat an opponent can pose; None is the default.
 */
namespace TelreVia.Ship.Logic.Policy
{
    public enum MainOpponentThreatKind
    {
        None,

        MotherKill,

        MotherLethalCheck,

        HighValueCapture,
    }
}
