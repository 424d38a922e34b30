/*
 * Three mate detection levels: None (0), Progress (1) and Forced (2).
 */
using System;

namespace TelreVia.Ship.Logic.Lookahead
{
    public enum MateDetectLevel
    {
        None,

        Progress,

        Forced,
    }
}
