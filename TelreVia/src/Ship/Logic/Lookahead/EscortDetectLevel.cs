/*
 * Three escort detection levels: None, Progress and Forced, valued 0 to 2.
 */
using System;

namespace TelreVia.Ship.Logic.Lookahead
{
    public enum EscortDetectLevel
    {
        None,

        Progress,

        Forced,
    }
}
