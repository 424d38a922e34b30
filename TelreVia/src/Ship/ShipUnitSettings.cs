/*
 * Asset data for one ship type: its id, display name, one prefab per faction and its base stats,
 * creatable from the TelreVia asset menu; noteShip is serialized but read by no member here.
 */
using UnityEngine;

namespace TelreVia.Ship
{
    [CreateAssetMenu(fileName = "ShipUnitSettings", menuName = "TelreVia/ShipUnitSettings")]
    public class ShipUnitSettings : ScriptableObject
    {
        [SerializeField] private ShipType id;
        [SerializeField] private string shipName;
        [SerializeField] private string noteShip;

        [Header("Visual Assets")]
        [SerializeField] private GameObject redPrefab;
        [SerializeField] private GameObject bluePrefab;

        [Header("Logic Stats")]
        [SerializeField] private ShipData stats;
  
        public ShipType Id => id;
        public ShipData BaseData => stats;

        public string ShipName => shipName;

        /// <summary>
        /// Any faction other than Red, including a default value, gets the blue prefab.
        /// </summary>
        public GameObject GetPrefab(Faction faction) => faction == Faction.Red ? redPrefab : bluePrefab;

    }
}
