/*
 * Names the zone types of a sector; Neutral is the zero default.
 */
namespace TelreVia.Sector
{
    public enum SectorType
    {
        Neutral,

        StartZone,

        BlackHole,

        Star,
    }
}
