/*
 * Inspector settings for a human-versus-AI match: which factions a human controls, panel display
 * names and a reference to the AI parameters. IsAi, IsAiVsAi and HasHumanPlayer are all derived
 * from the two human flags. ResolvedAiConfig falls back to a scene search when no config is
 * assigned, then caches what it finds.
 */
using TelreVia.Grid;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia
{
    /// <summary>
    /// Flag di controllo per partita umano/IA. I parametri IA vivono in
    /// <see cref="PlayModeSimulationConfig"/>, al quale questo script fa da
    /// riferimento per la sezione IA.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MatchSetupConfig : MonoBehaviour
    {
        [Header("Controllo fazioni")]
        [Tooltip("Red è controllato dall'umano (false = IA bot).")]
        [SerializeField] private bool redIsHuman = true;
        [Tooltip("Blue è controllato dall'umano (false = IA bot).")]
        [SerializeField] private bool blueIsHuman = false;

        [Header("Nomi sul pannello")]
        [Tooltip("Titolo del pannello Rosso, così come va scritto. Vuoto = Fazione Rossa.")]
        [SerializeField] private string redDisplayName = "";
        [Tooltip("Titolo del pannello Blu, così come va scritto. Vuoto = Fazione Blu.")]
        [SerializeField] private string blueDisplayName = "Generale Veyr";

        [Header("IA — riferimento ai pesi")]
        [Tooltip("Parametri IA (pesi Red/Blue, seed, maxTurns, ecc.). Se non assegnato, usa " +
            "PlayModeSimulationConfig trovato in scena.")]
        [SerializeField] private PlayModeSimulationConfig aiConfig;

        public bool RedIsHuman => redIsHuman;
        public bool BlueIsHuman => blueIsHuman;

        /// <summary>
        /// Nome da mostrare per la fazione: quello dell'Inspector se compilato, altrimenti
        /// stringa vuota.
        /// </summary>
        public string DisplayName(Faction faction)
        {
            // A whitespace-only name yields an empty string; otherwise the name is returned
            // trimmed, so Blue's default shows as set in the Inspector.
            string custom = faction == Faction.Red ? redDisplayName : blueDisplayName;
            return string.IsNullOrWhiteSpace(custom) ? string.Empty : custom.Trim();
        }

        /// <summary>
        /// True only when both flags are false; with both true, neither faction is AI.
        /// </summary>
        public bool IsAiVsAi => !redIsHuman && !blueIsHuman;
        public bool HasHumanPlayer => redIsHuman || blueIsHuman;

        public bool IsAi(Faction faction)
        {
            // Any faction other than Red or Blue is reported as not AI.
            return faction == Faction.Red ? !redIsHuman : faction == Faction.Blue && !blueIsHuman;
        }

        public PlayModeSimulationConfig ResolvedAiConfig
        {
            get
            {
                if (aiConfig != null)
                {
                    return aiConfig;
                }

                // The found instance is cached in the field; if the scene has none, null is
                // returned and the search repeats on the next access.
                aiConfig = FindFirstObjectByType<PlayModeSimulationConfig>();
                return aiConfig;
            }
        }
    }
}
