// The host's part of the engine: what the screen shows, as text. Loaded scenes, visible texts by
// object, decorations that were recoloured or turned, the active camera, and the board's sectors
// with their ships, celestial bodies and highlights.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TelreVia.Planet;
using TelreVia.Sector;
using TelreVia.Ship;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TelreVia.Player
{
    /// <summary>
    /// Reads the live objects of all loaded scenes without changing them. Each call searches again,
    /// so results follow whatever is on screen at that moment.
    /// </summary>
    internal static class Screen
    {
        /// <summary>
        /// FindObjectsSortMode.None leaves the order unspecified. With more than one active camera
        /// (the game scene builds three), which one is returned is not fixed.
        /// </summary>
        public static Camera ActiveCamera() =>
            Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled);

        private static IEnumerable<SectorPrefab> Sectors() =>
            Object.FindObjectsByType<SectorPrefab>(FindObjectsSortMode.None).Where(s => s.isActiveAndEnabled);

        /// <summary>A sector by its board label or by "q,r".</summary>
        public static SectorPrefab FindSector(string target)
        {
            // Spaces are removed from target only, so "3, -2" matches a sector at axial (3,-2). No
            // match gives null.
            foreach (SectorPrefab s in Sectors())
                if (s.CoordinateScacchistica == target || $"{s.AxialCoords.x},{s.AxialCoords.y}" == target.Replace(" ", ""))
                    return s;
            return null;
        }

        /// <summary>
        /// When several objects share the name, LastOrDefault over an unsorted search means which
        /// one wins is not fixed. No match gives null.
        /// </summary>
        public static GameObject FindUi(string name) =>
            Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Where(t => t.name == name).Select(t => t.gameObject).LastOrDefault();

        public static void Print(TextWriter o)
        {
            var scenes = new List<string>();
            for (int i = 0; i < SceneManager.sceneCount; i++) scenes.Add(SceneManager.GetSceneAt(i).name);
            o.WriteLine($"scenes: {string.Join(", ", scenes)} (active: {SceneManager.GetActiveScene().name}) timeScale={Time.timeScale.ToString(CultureInfo.InvariantCulture)}");

            // Texts are listed when non-empty, with their colour when it is not white; other
            // graphics are listed only when tinted or turned. eulerAngles.z lies in 0 to 360, so a
            // turn of -90 degrees prints as rotated 270°.
            foreach (Graphic g in Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                if (!g.isActiveAndEnabled) continue;
                string colour = g.color != Color.white ? " " + Hex(g.color) : "";
                float turn = g.transform.localRotation.eulerAngles.z;
                string rotation = Mathf.Abs(turn) > 0.5f ? $" rotated {turn:F0}°" : "";
                if (g is TMP_Text text && text.text.Length > 0)
                    o.WriteLine($"text {Path(g.transform)}{colour}: {text.text.Replace("\n", " | ")}");
                else if (colour.Length > 0 && !(g is TMP_Text) || rotation.Length > 0)
                    o.WriteLine($"image {Path(g.transform)}{colour}{rotation}");
            }

            Camera cam = ActiveCamera();
            if (cam != null)
                o.WriteLine($"camera {cam.name} size={cam.orthographicSize:F2} at ({cam.transform.position.x:F2}, {cam.transform.position.y:F2})");

            // Sectors are printed row by row, y then x, and only when they hold a ship, a body or
            // a non-empty state. A ship whose visual is more than 0.05 units from its sector is
            // marked as off sector.
            foreach (SectorPrefab s in Sectors().OrderBy(s => s.AxialCoords.y).ThenBy(s => s.AxialCoords.x))
            {
                var parts = new List<string>();
                if (s.ShipInSector != ShipType.None)
                {
                    GameObject visual = s.View != null ? s.View.GetSpaceshipVisual() : null;
                    string at = visual == null ? " (no visual)" : (visual.transform.position - s.transform.position).magnitude > 0.05f ? " (visual off sector)" : "";
                    parts.Add($"{s.ShipFaction} {s.ShipInSector}{at}");
                }
                if (s.CelestialBodyInSector != CelestialBodyType.None) parts.Add(s.CelestialBodyInSector.ToString());
                if (s.View != null && s.View.SectorState != SectorStateView.Empty) parts.Add("[" + s.View.SectorState + "]");
                if (parts.Count > 0)
                    o.WriteLine($"sector {s.CoordinateScacchistica} ({s.AxialCoords.x},{s.AxialCoords.y}) {s.SectorTypeZone}: {string.Join(" ", parts)}");
            }
        }

        /// <summary>
        /// Builds the full hierarchy path from the root, for example MatchEndPopup/Btn03Cyan.
        /// </summary>
        private static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;

        /// <summary>
        /// Each channel is clamped and truncated, so Color.cyan gives #00FFFF and a channel of 0.5
        /// gives 7F.
        /// </summary>
        private static string Hex(Color c) =>
            $"#{(int)(Mathf.Clamp01(c.r) * 255):X2}{(int)(Mathf.Clamp01(c.g) * 255):X2}{(int)(Mathf.Clamp01(c.b) * 255):X2}";
    }
}
