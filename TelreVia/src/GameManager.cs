/*
 * Sets up the local player's view of the match and holds a movement input lock. Awake resets the
 * time scale, caches the Animations component and disables any Camera on this object. Start
 * applies the Inspector faction, and OnValidate reapplies it in play mode. Applying a faction
 * rotates the planets, enables one faction camera and notifies zoom and input components on the
 * same GameObject.
 */
using TelreVia.Ship;
using TelreVia.Grid;
using TelreVia.VFX; // Importa lo spazio dei nomi dell'animatore
using UnityEngine;

namespace TelreVia
{
    public class GameManager : MonoBehaviour
    {
        public Animations MovementAnimations => movementAnimations;
        /// <summary>
        /// False when this object has no Animations component.
        /// </summary>
        public bool IsMovementAnimationEnabled =>
            movementAnimations != null && movementAnimations.IsMovementAnimationEnabled;
        /// <summary>
        /// A counter, not a flag, so nested lockers each need a matching unlock before input is
        /// free again.
        /// </summary>
        public bool IsMovementInputLocked => movementInputLockCount > 0;
        [SerializeField] private Faction currentPlayerFaction = Faction.Red;
        [SerializeField] private Camera redCamera;
        [SerializeField] private Camera blueCamera;
        private TelreVia.VFX.Animations movementAnimations;
        private Camera currentActiveCamera;
        private Faction lastAppliedFaction;
        private bool hasAppliedFaction;
        private int movementInputLockCount;

        private void Awake()
        {
            Time.timeScale = 1f;
            movementAnimations = GetComponent<TelreVia.VFX.Animations>();
            Camera mainCameraComponent = GetComponent<Camera>();
            if (mainCameraComponent != null)
            {
                // Disables a Camera on this same object, leaving the faction camera enabled in
                // SetPlayerFaction as the one this component turns on.
                mainCameraComponent.enabled = false;
            }
        }

        private void Start()
        {
            SetPlayerFaction(currentPlayerFaction);
        }

        private void OnValidate()
        {
            if (Application.isPlaying)
            {
                // Reapplies Inspector edits during play; the early return in SetPlayerFaction
                // turns an unchanged faction into a no-op.
                SetPlayerFaction(currentPlayerFaction);
            }
        }

        public void SetPlayerFaction(Faction newFaction)
        {
            // A null currentActiveCamera forces the full apply again even for the same faction.
            if (hasAppliedFaction && lastAppliedFaction == newFaction && currentActiveCamera != null)
            {
                return;
            }

            // Stored before the camera check, so GetCurrentPlayerFaction reports the new faction
            // even when the apply fails below.
            currentPlayerFaction = newFaction;
            // 1. Trova il generatore della griglia nella scena
            GridGenerator gridGenerator = FindFirstObjectByType<GridGenerator>();
            if (gridGenerator != null)
            {
                // For a faction other than Red or Blue, rotation is skipped and
                // currentActiveCamera keeps its previous value.
                if (newFaction == Faction.Red)
                {
                    // Resetta tutti i pianeti a 0°
                    gridGenerator.RotateAllPlanets(0f);
                }
                else if (newFaction == Faction.Blue)
                {
                    // Ruota tutti i pianeti di 180°
                    gridGenerator.RotateAllPlanets(180f);
                }
            }
            // Disattiva tutte le camere prima di attivarne una
            if (redCamera != null) redCamera.enabled = false;
            if (blueCamera != null) blueCamera.enabled = false;

            // Attiva la camera corretta
            if (newFaction == Faction.Red)
            {
                currentActiveCamera = redCamera;
            }
            else if (newFaction == Faction.Blue)
            {
                currentActiveCamera = blueCamera;
            }

            // Returns before marking the faction as applied, so the next call retries instead of
            // taking the early return.
            if (currentActiveCamera == null)
            {
                Debug.LogError($"GameManager: camera non assegnata per la fazione {newFaction}.");
                return;
            }

            currentActiveCamera.enabled = true;
            lastAppliedFaction = newFaction;
            hasAppliedFaction = true;

            // Aggiorna il riferimento della camera in tutti i componenti che ne hanno bisogno
            MainCameraZoom mainCameraZoom = GetComponent<MainCameraZoom>();
            // GetComponent searches only this GameObject; zoom or input components elsewhere are
            // not updated.
            if (mainCameraZoom != null)
            {
                mainCameraZoom.SetActiveCamera(currentActiveCamera);
            }
            GridSectorInput gridSectorInput = GetComponent<GridSectorInput>();
            if (gridSectorInput != null)
            {
                gridSectorInput.ResetOnCameraChange();
            }
        }
        public void SetMovementInputLock(bool locked)
        {
            if (locked)
            {
                movementInputLockCount++;
                return;
            }
            // Never drops below zero, so extra unlocks are ignored. Lock, lock, unlock leaves the
            // count at 1 and input still locked.
            movementInputLockCount = Mathf.Max(0, movementInputLockCount - 1);
        }
        // Metodo per ottenere la camera attiva (utile per altri script)
        public Camera GetActiveCamera()
        {
            // Null until a faction has been applied with an assigned camera.
            return currentActiveCamera;
        }

        public Faction GetCurrentPlayerFaction()
        {
            return currentPlayerFaction;
        }
        
    }
}
