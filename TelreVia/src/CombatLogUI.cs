using TMPro;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Displays the localized combat summary log.
/// </summary>
public class CombatLogUI : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI logText;
    [SerializeField] private LocalizedString combatLogFormat;

    /// <summary>
    /// Shows the completed combat result as localized combat log text.
    /// </summary>
    /// <param name="totalAttack">Total attack value displayed in the log.</param>
    /// <param name="totalDefense">Total defense value displayed in the log.</param>
    public void ShowCombatResult(int totalAttack, int totalDefense)
    {
        // Placeholders are filled in this order: {0} is totalAttack and {1} is totalDefense.
        combatLogFormat.Arguments = new object[] { totalAttack, totalDefense };

        // The text is set when the lookup completes, which may be a later frame than this call.
        combatLogFormat.GetLocalizedStringAsync().Completed += handle =>
        {
            logText.text = handle.Result;
        };
    }
}
