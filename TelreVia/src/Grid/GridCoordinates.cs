/*
 * Turns axial hex coordinates (q, r) into readable labels of the form
 * "R{radius}-{direction}-I{index}" and splits such labels back into their three parts. Each label
 * is built from the ring (hex distance from the origin), a compass label and the absolute r value.
 * The radius is a Euclidean distance in neighbour steps, rounded to a quarter. The direction tests
 * treat the grid as pointy-top, using the same x = √3·(q + r/2), y = 1.5·r layout that
 * GridGenerator uses to place cells, so labels agree with where cells appear. HexDistance provides
 * cube distance between any two cells.
 */
using System;
using UnityEngine;

namespace TelreVia.Grid
{
    public static class GridCoordinates
    {
        public static string ToRadialCoordinate(int q, int r)
        {
            Vector2Int coord = new Vector2Int(q, r);
            // The origin is the only ring-0 cell and gets the short label "R0" with no direction
            // or index. GetCoordinateComponents cannot split that label.
            int ring = GetRing(coord);
            if (ring == 0)
                return "R0";

            string label = GetDirectionalLabel(coord, ring);
            int index = GetDirectionalIndex(coord, ring);
            string radius = FormatRadius(GetFractionalRadius(coord));
            // Example: (0,1) gives radius 1, "NE" and index 1, so "R1-NE-I1". (1,0) gives radius
            // 1, "E" and index 0, so "R1-E-I0".
            return string.Format("R{0}-{1}-I{2}", radius, label, index);
        }

        public static (string radial, string direction, string indexToken) GetCoordinateComponents(string coordinata)
        {
            // Fewer than three dash-separated parts, as with "R0", or a null string makes the
            // indexing or Split throw. Both cases are caught, and three empty strings are
            // returned. Any parts after the third are ignored.
            try
            {
                string[] parts = coordinata.Split(new[] { '-' }, StringSplitOptions.None);
                return (parts[0], parts[1], parts[2]);
            }
            catch (System.Exception)
            {
                Debug.Log("GridCoordinates Error: " + coordinata);
                return (string.Empty, string.Empty, string.Empty);
            }
        }

        private static string FormatRadius(float value)
        {
            // Whole values print without decimals, so 1.0 gives "1". Other values keep at most two
            // decimals, so 1.75 gives "1.75". The invariant culture keeps '.' as the separator.
            if (Mathf.Approximately(value % 1f, 0f))
                return ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture);

            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static float GetFractionalRadius(Vector2Int coord)
        {
            float x = Mathf.Sqrt(3f) * (coord.x + coord.y * 0.5f);
            float y = 1.5f * coord.y;
            // Dividing by √3, the spacing between neighbouring centres, makes each adjacent cell
            // measure 1. Example: (1,1) gives x²=6.75 and y²=2.25, a length of 3, and 3/√3≈1.732.
            // Rounding to the nearest 0.25 yields 1.75.
            float radiusInCellUnits = Mathf.Sqrt(x * x + y * y) / Mathf.Sqrt(3f);
            return Mathf.Round(radiusInCellUnits * 4f) / 4f;
        }

        public static int GetRing(Vector2Int coord)
        {
            // Cube distance from (0,0), taking s = −q−r. The ring is the largest of |q|, |r| and
            // |q+r|.
            return Mathf.Max(Mathf.Abs(coord.x), Mathf.Abs(coord.y), Mathf.Abs(coord.x + coord.y));
        }

        public static int GetDirectionalSector(Vector2Int coord, int ring)
        {
            if (ring < 0)
                throw new ArgumentOutOfRangeException(nameof(ring), "L'anello deve essere >= 0.");
            if (ring == 0)
                return 0;

            float x = Mathf.Sqrt(3f) * (coord.x + coord.y * 0.5f);
            float y = 1.5f * coord.y;
            // Atan2(x, y) measures the angle clockwise from +y toward +x, so straight up is 0°.
            // Example: (-1,2) has x=0 and y=3, giving sector 0. (1,-2) points straight down at
            // 180°, giving sector 3.
            float angle = Mathf.Atan2(x, y) * Mathf.Rad2Deg;
            angle = Mathf.Repeat(angle + 360f, 360f);
            // The modulo folds angles that round up to 360° back into sector 0.
            return Mathf.RoundToInt(angle / 60f) % 6;
        }

        public static string GetDirectionalLabel(Vector2Int coord, int ring)
        {
            if (ring == 0)
                return "N";

            float x = Mathf.Sqrt(3f) * (coord.x + coord.y * 0.5f);
            float y = 1.5f * coord.y;

            // The tolerance absorbs float error from the √3 factor. A cell exactly on the vertical
            // axis gets N or S, and one exactly on the horizontal axis gets E or W, instead of a
            // diagonal label.
            if (Mathf.Abs(x) <= 0.0001f)
                return y >= 0f ? "N" : "S";
            if (Mathf.Abs(y) <= 0.0001f)
                return x > 0f ? "E" : "W";

            if (y > 0f)
                return x > 0f ? "NE" : "NW";

            return x > 0f ? "SE" : "SW";
        }

        public static int GetDirectionalIndex(Vector2Int coord, int ring)
        {
            if (ring <= 0)
                return 0;

            return Mathf.Abs(coord.y);
        }

        public static int HexDistance(Vector2Int a, Vector2Int b)
        {
            int dq = a.x - b.x;
            int dr = a.y - b.y;
            int ds = dq + dr;
            // The third cube component's sign is flipped relative to s, but only its absolute
            // value is used. Example: (0,0) to (2,-1) gives (2+1+1)/2 = 2.
            return (Mathf.Abs(dq) + Mathf.Abs(dr) + Mathf.Abs(ds)) / 2;
        }
    }
}
