/*
 * Names the ship kinds; None is 0, and Mother, the last, is 7.
 */
using TelreVia.Sector;
using UnityEngine;

namespace TelreVia.Ship
{
    public enum ShipType
    {
        None,

        Drone,

        Bomber,

        Cruiser,

        Destroyer,

        Warp,

        Flagship,

        Mother
    }
}
