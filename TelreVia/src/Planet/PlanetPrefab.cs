/*
 * Keeps a designer-filled list of celestial-body prefabs and picks from it: the first prefab of a
 * requested type, a random prefab of type Planet, or a Planet chosen deterministically from an
 * integer roll. PlanetPrefab is the component on each such prefab. It reads its type and jump flag
 * from its PlanetData and can turn itself so that its lit side faces the world origin.
 */
using System.Collections.Generic;
using TelreVia.Grid;
using UnityEngine;

namespace TelreVia.Planet
{
    [CreateAssetMenu(fileName = "PlanetDatabase", menuName = "TelreVia/PlanetDatabase")]
    public class PlanetDatabase : ScriptableObject
    {
        [Tooltip("Inserisci qui tutti i prefab dei Pianeti, Buchi Neri e Asteroidi")]
        [SerializeField]
        private List<PlanetPrefab> Planets = new List<PlanetPrefab>();

        public PlanetPrefab GetPlanetPrefab(CelestialBodyType targetType)
        {
            // Null entries are skipped. When several prefabs share a type, the first in list order
            // wins. A miss logs a warning and returns null.
            PlanetPrefab foundPlanet = Planets.Find(planet => planet != null && planet.Type == targetType);

            if (foundPlanet == null)
            {
                Debug.LogWarning($"[PlanetDatabase] Nessun prefab trovato per il tipo: {targetType}");
            }

            return foundPlanet;
        }

        public PlanetPrefab GetPlanetRandom()
        {
            // The Planet-only list is rebuilt on every call, so changes made to the asset's list
            // take effect on the next call.
            List<PlanetPrefab> pianeti = CollectPlanetPrefabs();
            if (pianeti.Count == 0)
            {
                Debug.LogWarning("[PlanetDatabase] Nessun prefab di tipo Planet disponibile.");
                return null;
            }

            int randomIndex = Random.Range(0, pianeti.Count);
            return pianeti[randomIndex];
        }

        /// <summary>
        /// Stable index in the <see cref="CelestialBodyType.Planet"/>-only list (e.g. for coordinate-seeded look variety).
        /// </summary>
        public PlanetPrefab GetPlanetByRoll(int roll)
        {
            List<PlanetPrefab> pianeti = CollectPlanetPrefabs();
            if (pianeti.Count == 0)
            {
                Debug.LogWarning("[PlanetDatabase] Nessun prefab di tipo Planet disponibile.");
                return null;
            }

            // Masking the sign bit makes a negative roll non-negative before the modulo. For
            // example, a roll of -1 becomes 2147483647, and with 3 planets 2147483647 % 3 = 1. The
            // same roll maps to the same prefab as long as the list order does not change.
            int index = (roll & 0x7fffffff) % pianeti.Count;
            return pianeti[index];
        }

        /// <summary>
        /// Keeps the list order and leaves out nulls and every entry whose type is not Planet.
        /// </summary>
        private List<PlanetPrefab> CollectPlanetPrefabs()
        {
            List<PlanetPrefab> result = new List<PlanetPrefab>();
            foreach (PlanetPrefab planet in Planets)
            {
                if (planet != null && planet.Type == CelestialBodyType.Planet)
                {
                    result.Add(planet);
                }
            }

            return result;
        }
    }

    public class PlanetPrefab : MonoBehaviour
    {
        [SerializeField]
        private PlanetData planetData;

        public CelestialBodyType Type => planetData.type;

        public bool CanJump => planetData.canJump;

        [SerializeField] private bool enableOrientaFacciaIlluminata = true;

        public bool EnableOrientaFacciaIlluminata => enableOrientaFacciaIlluminata;

        /// <summary>
        /// Ruota il transform attorno a Z così che la sua +Y (faccia luce) punti verso (0,0) del piano,
        /// preservando il proprio orientamento iniziale di rotazione z.
        /// </summary>
        public void OrientaFacciaIlluminataVersoCentro(Vector2 planetWorldPos)
        {
            if (EnableOrientaFacciaIlluminata)
            {
                // Example: a planet at (5, 0) gets toCenter = (-1, 0), and SignedAngle(up, left)
                // is +90, so the current z angle grows by 90°. Because the angle is added to the
                // current z each time, calling this again turns the planet again.
                Vector2 toCenter = ((Vector2.zero) - planetWorldPos).normalized;
                float targetZ = transform.eulerAngles.z + Vector2.SignedAngle(Vector2.up, toCenter);
                transform.rotation = Quaternion.Euler(0f, 0f, targetZ);
            }
        }
    }
}
