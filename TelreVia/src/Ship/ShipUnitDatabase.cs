// Scripts/Core/ScriptableObjects/ShipUnitDatabase.cs
using System.Collections.Generic;
using UnityEngine;
using TelreVia.Ship;

namespace TelreVia.Ship
{
    /// <summary>
    /// ShipData is a struct, so the Set and Register methods change only the variable they are
    /// called on. A copy read from a dictionary or an out parameter must be written back for the
    /// change to persist.
    /// </summary>
    [System.Serializable]
    public struct ShipData
    {
        private int _shieldsBonus;
        private int _attackBonus;
        private bool _isExposedToImmediateCounterattack;
        private byte _immediateCounterattackClearSkips;
        public int shiphull;
        public int shields;
        public int attack;
        public int maxDefense;
        public int maxAttack;
        
        public int horizontalMovement;
        public int verticalMovement;
        public int obliqueMovement;
        public bool restrictedForwardOnly;
        public bool canJumpObstacles;
        public int firstTurnMoveBonus;
        public bool canEnterAsteroidField;
        public bool moveLimitedStartzoneEnemies;
        private int numberOfMoves;
        public int internalValue;

        public int NumberOfMoves => numberOfMoves;

        /// <summary>
        /// The shield bonus counts toward life before the cap. Example: hull 3, shields 2, bonus 1,
        /// cap 5 gives 5.
        /// </summary>
        public int TotalLife => maxDefense <= 0
            ? shiphull + shields + _shieldsBonus
            : Mathf.Min(maxDefense, shiphull + shields + _shieldsBonus);
        public int TotalAttack => maxAttack <= 0
            ? attack + _attackBonus
            : Mathf.Min(maxAttack, attack + _attackBonus);
        public void SetShieldsBonus(int shieldsBonus)
        {
            _shieldsBonus = shieldsBonus;
        }
        public void SetAttackBonus(int attackBonus)
        {
            _attackBonus = attackBonus;
        }

        /// <summary>
        /// True se l'unità è esposta a un contrattacco immediato.
        /// </summary>
        public bool IsExposedToImmediateCounterattack => _isExposedToImmediateCounterattack;

        /// <param name="exposed">true = nuova esposizione (es. mossa o attacco ancor valido); false = azzera.</param>
        /// <param name="clearSkips">Quanti cambi fase da scremare prima che il glifo sparisca (0 = dissolvi già alla fine turno).</param>
        public void SetExposedToImmediateCounterattack(bool exposed, int clearSkips = 0)
        {
            _isExposedToImmediateCounterattack = exposed;
            // Negative skips clamp to 0. The byte cast keeps only the low 8 bits, so 256 becomes
            // 0.
            _immediateCounterattackClearSkips = exposed
                ? (byte)Mathf.Max(0, clearSkips)
                : (byte)0;
        }

        /// <summary>
        /// Da chiamare <b>ad ogni fine fase di gioco</b>.
        /// Se non è esposta: false. Se è esposta con fase ancora da scremare: il contatore diminuisce e ritorna true.
        /// Se la fase ridotta a 0: spegne il glifo e ritorna false.
        /// </summary>
        public bool AgeOrClearImmediateCounterattackExposure()
        {
            // Example: after SetExposedToImmediateCounterattack(true, 2), successive calls return
            // true, true, then false, and the exposure is cleared.
            if (!_isExposedToImmediateCounterattack)
                return false;
            if (_immediateCounterattackClearSkips > 0)
            {
                _immediateCounterattackClearSkips--;
                return true;
            }

            _isExposedToImmediateCounterattack = false;
            return false;
        }

        public void RegisterCommittedAction()
        {
            numberOfMoves++;
        }

        /// <summary>
        /// Never goes below zero. An unregister with no matching register is ignored.
        /// </summary>
        public void UnregisterCommittedAction()
        {
            if (numberOfMoves > 0)
            {
                numberOfMoves--;
            }
        }
    }

    [CreateAssetMenu(fileName = "ShipUnitDatabase", menuName = "TelreVia/ShipUnitDatabase")]
    public class ShipUnitDatabase : ScriptableObject
    {
        public List<ShipUnitSettings> archivioUnita;

        public ShipUnitSettings GetSettings(ShipType id)
        {
            // Returns null when no unit has the id. With duplicates, the first match wins.
            return archivioUnita.Find(u => u != null && u.Id == id);
        }

        public Dictionary<ShipType, ShipData> GetLogicDatabase()
        {
            Dictionary<ShipType, ShipData> logicDb = new Dictionary<ShipType, ShipData>();
            foreach (var unit in archivioUnita)
            {
                if (unit != null)
                    logicDb.Add(unit.Id, unit.BaseData);
            }
            return logicDb;
        }
    }
}
