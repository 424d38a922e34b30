/*
 * Names the celestial body a sector may hold; None is the default.
 */
using TelreVia.Sector;
using UnityEngine;

namespace TelreVia.Planet
{
    public enum CelestialBodyType
    {
        None,

        Star,

        BlackHole,

        Planet,

        Asteroids,
    }
}
