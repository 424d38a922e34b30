/*
 * Names Mother check states: None, Check and Checkmate; None is the default.
 */
namespace TelreVia.Logic
{
    public enum MotherCheckState
    {
        None,

        Check,

        Checkmate,
    }
}
