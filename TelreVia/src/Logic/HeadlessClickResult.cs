/*
 * Names the outcomes of a headless click; Rejected is the zero default.
 */
namespace TelreVia.Logic
{
    public enum HeadlessClickResult
    {
        Rejected,
        Selected,
        MoveCommitted,
        AttackCommitted,
    }
}
