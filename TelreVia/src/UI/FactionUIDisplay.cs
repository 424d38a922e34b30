/*
 * Shows which faction is to play as a localized label, coloring an optional text and image red or
 * blue. The faction is read from the GameManager found at Start, and both public methods simply
 * redraw, ignoring any argument passed.
 */
using TelreVia.Ship;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelreVia.UI {
    public class FactionUIDisplay : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI factionText;
        [SerializeField] private Image factionImage;
        [SerializeField] private Color redColor = Color.red;
        [SerializeField] private Color blueColor = Color.blue;

        /// <summary>
        /// Holds the GameManager; while it is null, UpdateDisplay does nothing.
        /// </summary>
        private GameManager cameraManager;
        
        private void Start()
        {
            cameraManager = FindFirstObjectByType<GameManager>();
            if (cameraManager != null)
            {
                UpdateDisplay();
            }
        }
        
        // Metodo chiamato quando la fazione cambia
        public void OnFactionChanged(Faction newFaction)
        {
            UpdateDisplay();
        }

        /// <summary>Giocatore Rosso/Blu dopo cambio lingua.</summary>
        public void RefreshLocalizedLabels()
        {
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            if (cameraManager == null) return;
            
            Faction currentFaction = cameraManager.GetCurrentPlayerFaction();
            
            if (factionText != null)
            {
                factionText.text = ResolveTeamLabel(currentFaction);
                // Any faction other than Red, including None, gets the blue color.
                factionText.color = currentFaction == Faction.Red ? redColor : blueColor;
            }
            
            if (factionImage != null)
            {
                factionImage.color = currentFaction == Faction.Red ? redColor : blueColor;
            }
        }

        /// <summary>
        /// Uses the localization instance's team labels when available, otherwise the static text
        /// lookup with fixed keys.
        /// </summary>
        private static string ResolveTeamLabel(Faction faction)
        {
            GameGridLocalizationManager localization = GameGridLocalizationManager.Instance;
            if (localization != null)
            {
                return faction == Faction.Red ? localization.RedTeamLabel : localization.BlueTeamLabel;
            }

            return GameGridLocalizationManager.Text(faction == Faction.Red ? "grid_red_team" : "grid_blue_team");
        }
    }
}
