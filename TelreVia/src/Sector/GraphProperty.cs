/*
 * Asset holding the highlight style for each sector state: an HDR edge colour, a fill alpha and an
 * edge thickness per state. It covers reachable, attackable, hovered, selected, formation member
 * and counterattack exposure, plus two AI states used in play mode. Instances are created from the
 * TelreVia asset menu.
 */
using UnityEngine;

namespace TelreVia.Sector
{
    [CreateAssetMenu(fileName = "GraphProperty", menuName = "TelreVia/GraphProperty")]
    public class GraphProperty : ScriptableObject
    {
        [Header("Reachable Sector Settings")]
        [ColorUsage(true, true)] public Color ReachableEdgeColor = Color.cyan;
        /// <summary>
        /// Each Alfa field is the fill's alpha, kept separate from the edge colour's own alpha.
        /// </summary>
        public float AlfaReachableFillColor = 0.4f;
        public float ReachableThickness = 0.07f;

        [Header("Attackable Sector Settings")]
        [ColorUsage(true, true)] public Color AttackableEdgeColor = Color.red;
        public float AlfaAttackableFillColor = 0.4f;
        public float AttackableThickness = 0.07f;

        [Header("Hovered Sector Settings")]
        [ColorUsage(true, true)] public Color HoveredEdgeColor = Color.white;
        /// <summary>
        /// Hovered and selected default to an opaque fill and a thicker edge (0.08 against 0.07) so
        /// they stand out over reachable and attackable.
        /// </summary>
        public float AlfaSHoveredFillColor = 1f;
        public float HoveredThickness = 0.08f;

        [Header("Selected Sector Settings")]
        [ColorUsage(true, true)] public Color SelectedEdgeColor = Color.white;
        public float AlfaSelectedFillColor = 1f;
        public float SelectedThickness = 0.08f;

        [Header("Formation Member Settings")]
        [ColorUsage(true, true)] public Color FormationMemberEdgeColor = Color.yellow;
        public float AlfaFormationMemberFillColor = 0.75f;
        public float FormationMemberThickness = 0.09f;

        [Header("Exposed To Counterattack Settings")]
        [ColorUsage(true, true)] public Color ExposedToCounterattackEdgeColor = new Color(1f, 0.55f, 0.1f, 1f);
        public float AlfaExposedToCounterattackFillColor = 0.5f;
        public float ExposedToCounterattackThickness = 0.1f;

        /// <summary>
        /// Both AI groups feed the candidate pool and hanging piece highlights shown for the AI.
        /// </summary>
        [Header("AI Candidate Pool Settings (PlayMode)")]
        [ColorUsage(true, true)] public Color AiCandidatePoolEdgeColor = new Color(0.2f, 0.85f, 1f, 1f);
        public float AlfaAiCandidatePoolFillColor = 0.45f;
        public float AiCandidatePoolThickness = 0.09f;

        [Header("AI Hanging Piece Settings (PlayMode)")]
        [ColorUsage(true, true)] public Color AiHangingPieceEdgeColor = new Color(1f, 0.2f, 0.85f, 1f);
        public float AlfaAiHangingPieceFillColor = 0.55f;
        public float AiHangingPieceThickness = 0.1f;
    }
}
