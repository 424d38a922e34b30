/*
 * Asset listing sector prefabs. GetSectorPrefab returns the first one whose SectorPrefab component
 * reports the requested type; if none matches, it logs a warning and returns null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelreVia.Sector
{
    [CreateAssetMenu(fileName = "SectorDatabase", menuName = "TelreVia/SectorDatabase")]
    public class SectorDatabase : ScriptableObject
    {
        [SerializeField] List<GameObject> Sectors = new List<GameObject>();

        public GameObject GetSectorPrefab(SectorType targetType)
        {
            foreach (var prefabObj in Sectors)
            {
                // GetComponentInChildren also checks the root object; with duplicates, list order
                // decides.
                var sector = prefabObj.GetComponentInChildren<SectorPrefab>();
                if (sector != null && sector.SectorTypeZone == targetType)
                    return prefabObj;
            }
        
            Debug.LogWarning($"[SectorDatabase] Nessun prefab trovato per il tipo: {targetType}");
            return null;
        }
    }
}
