/*
 * Serializable pair of a celestial body type and a canJump flag.
 */
using System;

namespace TelreVia.Planet
{
    [Serializable]
    public struct PlanetData
    {
        public CelestialBodyType type;
        public bool canJump;
    }
}
