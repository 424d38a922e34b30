/*
 * Bit flags for one ply; members combine, so Check | Formation equals 5 and Mate | Hazard equals
 * 18.
 */
using System;

namespace TelreVia.Logic
{
    [Flags]
    public enum TelreViaPgnPlyFlags
    {
        None = 0,

        Check = 1 << 0,

        Mate = 1 << 1,

        Formation = 1 << 2,

        Collision = 1 << 3,

        Hazard = 1 << 4,
    }
}
