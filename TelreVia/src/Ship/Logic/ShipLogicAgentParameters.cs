/*
 * Holds the tuning for the ship logic agent: a few serialized profile and policy fields, plus a
 * long set of read-only weights that scoring code reads by name. Most weights are fixed constants.
 * Those wrapped in Agg, Def or Drn are scaled by the aggression, mother-defense or drone-urgency
 * profile through ShipLogicAgentScoring, and the two-turn weights are derived from the next-turn
 * ones. Several values switch on lethalPolicy, lookahead and tradeStrictness, so changing one enum
 * moves many weights at once. Every property is computed on each read, so it always reflects the
 * current field values.
 */
using System;
using TelreVia.Ship.Logic.Scoring;
using TelreVia.Ship.Logic.Policy;
using UnityEngine;

namespace TelreVia.Ship.Logic
{
    /// <summary>
    /// The fields are private with SerializeField, so Unity can edit and save them in the inspector
    /// while code only reads them through properties.
    /// </summary>
    [Serializable]
    public class ShipLogicAgentParameters
    {
        // -----------------------------------------------------------------------
        // Profili
        // -----------------------------------------------------------------------
        [Header("Profili")]
        [Tooltip("Pressione offensiva generica (avanzamento, soft attack).")]
        [SerializeField]
        private AgentProfileLevel aggression = AgentProfileLevel.Medium;

        [Tooltip("Scorta / intercetto / ripiego sulla propria Mother.")]
        [SerializeField]
        private AgentProfileLevel motherDefense = AgentProfileLevel.Medium;

        [Tooltip("Urgenza promozione Drone e risposta a Drone nemici in corsa.")]
        [SerializeField]
        private AgentProfileLevel droneUrgency = AgentProfileLevel.Medium;

        [Tooltip("Quando accettare scambi di pezzi in attacco.")]
        [SerializeField]
        private AgentTradeStrictness tradeStrictness = AgentTradeStrictness.Even;

        // -----------------------------------------------------------------------
        // Policy rischio mobile e lookahead
        // -----------------------------------------------------------------------
        [Header("Survival / Lookahead")]
        [Tooltip("Destinazioni letali: Block = scarta, Soft = solo penalità.")]
        [SerializeField]
        private AgentLethalPolicy lethalPolicy;

        /// <summary>
        /// Off and OneTurn turn off both the two-turn and the deep flags below; TwoTurn turns on
        /// only the two-turn flag; Deep turns on both.
        /// </summary>
        [Tooltip("Off / OneTurn / TwoTurn / Deep (2 azioni nemiche).")]
        [SerializeField]
        private AgentLookaheadMode lookahead = AgentLookaheadMode.TwoTurn;

        [Header("Performance lookahead")]
        [SerializeField]
        private bool enableLookaheadSimulationCache = true;

        [Tooltip("Max navi nemiche per azione simulata (0 = tutte).")]
        [SerializeField]
        private int enemyLookaheadTopCandidates = 3;

        [Header("Mate Detection")]
        [Tooltip("Profondità massima minimax mate (1-5 ply). 0 = usa AgentHardRules.MaxMinimaxDepth.")]
        [SerializeField]
        private int minimaxMateDepth = 3;

        [Tooltip("Budget tempo wall-clock (ms) per minimax mate. 0 = usa AgentHardRules.MaxMinimaxMs.")]
        [SerializeField]
        private int minimaxMateMaxMs = 5000;

        [Tooltip("Soglia eval minimax per Progress (default 300). 0 = usa AgentHardRules.ProgressEvalThreshold.")]
        [SerializeField]
        private int minimaxProgressThreshold = 300;

        // -----------------------------------------------------------------------
        // Accessor pubblici
        // -----------------------------------------------------------------------
        public AgentProfileLevel Aggression => aggression;
        public AgentProfileLevel MotherDefense => motherDefense;
        public AgentProfileLevel DroneUrgency => droneUrgency;
        public AgentTradeStrictness TradeStrictness => tradeStrictness;
        /// <summary>
        /// The lethalPolicy field has no initializer, so serialized and Default instances start at
        /// the enum's zero value, whereas Create defaults to Block.
        /// </summary>
        public AgentLethalPolicy LethalPolicy => lethalPolicy;
        public AgentLookaheadMode Lookahead => lookahead;
        /// <summary>
        /// The three minimax values are returned exactly as stored; no clamping or zero
        /// substitution happens in this class.
        /// </summary>
        public int MinimaxMateDepth => minimaxMateDepth;
        public int MinimaxMateMaxMs => minimaxMateMaxMs;
        public int MinimaxProgressThreshold => minimaxProgressThreshold;

        // -----------------------------------------------------------------------
        // Scaling profili
        // -----------------------------------------------------------------------
        private float AggressionScale => ShipLogicAgentScoring.ProfileScale(aggression);
        /// <summary>
        /// ProfileScale maps each profile level to a float multiplier.
        /// </summary>
        private float MotherDefenseScale => ShipLogicAgentScoring.ProfileScale(motherDefense);
        private float DroneScale => ShipLogicAgentScoring.ProfileScale(droneUrgency);

        /// <summary>
        /// Agg, Def and Drn scale a base weight by the matching profile. For example,
        /// DestinationAdvancementWeight is Agg(120), so it follows aggression while plain constants
        /// stay fixed.
        /// </summary>
        private int Agg(int baseValue) => ShipLogicAgentScoring.ScaleInt(baseValue, AggressionScale);
        private int Def(int baseValue) => ShipLogicAgentScoring.ScaleInt(baseValue, MotherDefenseScale);
        private int Drn(int baseValue) => ShipLogicAgentScoring.ScaleInt(baseValue, DroneScale);
        /// <summary>
        /// Two-turn weights are 0.7 of their next-turn counterpart after ScaleInt's rounding, so
        /// TwoTurnAttackablePenalty comes out at about 28 from 40.
        /// </summary>
        private int TwoTurn(int oneTurnValue) => ShipLogicAgentScoring.ScaleInt(oneTurnValue, 0.7f);

        // -----------------------------------------------------------------------
        // Target policy — booleani derivati da enum (per backward compat)
        // -----------------------------------------------------------------------
        public bool BlockLethalDestinations =>
            lethalPolicy == AgentLethalPolicy.Block;

        /// <summary>
        /// Tests the same enum value as BlockLethalDestinations, so one-turn and two-turn blocking
        /// always switch together.
        /// </summary>
        public bool BlockTwoTurnLethalDestinations =>
            lethalPolicy == AgentLethalPolicy.Block;

        public bool EnableTwoTurnLookahead =>
            lookahead == AgentLookaheadMode.TwoTurn || lookahead == AgentLookaheadMode.Deep;

        public bool EnableDeepEnemyActionLookahead =>
            lookahead == AgentLookaheadMode.Deep;

        public bool EnableLookaheadSimulationCache =>
            enableLookaheadSimulationCache;

        public int EnemyLookaheadTopCandidates =>
            enemyLookaheadTopCandidates;

        public int NextTurnAttackablePenalty => 40;

        /// <summary>
        /// Under Block this soft penalty and its value weight are both 0; under any other policy
        /// they are 300 and 5.
        /// </summary>
        public int NextTurnLethalThreatPenalty =>
            BlockLethalDestinations ? 0 : 300;

        public int NextTurnLethalThreatValueWeight =>
            BlockLethalDestinations ? 0 : 5;

        public int FormationFollowerNextTurnDeathPenalty => 150;
        public int FormationFollowerNextTurnAttackablePenalty => 40;
        /// <summary>Penalità minore se la posizione di arrivo è sotto minaccia nemica (soft).</summary>
        public int ExposedPostMoveThreatPenalty => 35;

        /// <summary>
        /// These values are derived at read time, so under Block the two lethal two-turn values are
        /// scaled from 0.
        /// </summary>
        public int TwoTurnLethalThreatPenalty => TwoTurn(NextTurnLethalThreatPenalty);
        public int TwoTurnLethalThreatValueWeight => TwoTurn(NextTurnLethalThreatValueWeight);
        public int TwoTurnAttackablePenalty => TwoTurn(NextTurnAttackablePenalty);
        public int FormationFollowerTwoTurnDeathPenalty => TwoTurn(FormationFollowerNextTurnDeathPenalty);
        public int FormationFollowerTwoTurnAttackablePenalty => TwoTurn(FormationFollowerNextTurnAttackablePenalty);

        /// <summary>
        /// Never gives 1000, Favorable gives 2, and Even or any other value gives 0, so Never sits
        /// far above the other two.
        /// </summary>
        public int AcceptableSacrificeNetThreshold =>
            tradeStrictness switch
            {
                AgentTradeStrictness.Never => 1000,
                AgentTradeStrictness.Favorable => 2,
                _ => 0,
            };

        public int NetTradeValueWeight => 8;
        public int SuicidalNetSacrificePenaltyWeight => 5;

        public int AdjacentPlanetBonus => 4;
        public int AllyProximityWeight => 2;
        public int AsteroidFieldBonus => 6;
        public int BonusMovementWeight => 5;
        /// <summary>
        /// This one, SurvivalTurnLimitPenalty, CannotAttackPriorityPenalty and NoValidAttackPenalty
        /// are stored as negative numbers, while the other penalties here are positive.
        /// </summary>
        public int CannotAttackPenalty => -10;
        public int CenterControlMaxDistance => 4;
        public int CenterControlWeight => 6;
        public int DestinationAdvancementWeight => Agg(120);

        public int EnemyAttackOpportunityWeight => 2;
        public int EnemyShieldThreatWeight => 1;
        public int ProgressionWeight => Agg(24);
        public int ProximityMaxDistance => 5;
        public int StarProximityBonus => 8;
        public int StarProximityRange => 1;
        public int SurvivalTurnLimitPenalty => -200;
        public int DestinationCenterBonusWeight => 3;
        public int InternalValuePenalty => 15;
        public int RestrictedForwardOnlyAggressionBonus => Agg(10);
        public int RestrictedForwardOnlyPriorityBonus => Agg(10);
        public int CannotAttackPriorityPenalty => -5;
        public int SurvivalTurnLimitPriorityBonus => 15;
        /// <summary>
        /// ThreatenedMultiplier is the only public float weight; every other weight is an int.
        /// </summary>
        public float ThreatenedMultiplier => 2.0f;
        public int RetreatMovePenaltyMultiplier => 4;
        public int BlackHoleMinSafeMovementSteps => 3;
        public int IsolatedDestinationPenalty => 30;

        public int DefensiveShieldDeltaWeight => Def(4);
        public int EnemyMotherApproachWeight => Agg(150);
        public int EnemyMotherLateralMovePenalty => Agg(50);
        public int DroneLateralMovePenalty => Agg(180);

        public int EnemyMotherProximityMaxDistance => 14;
        public int EnemyMotherProximityWeight => Agg(4);

        /// <summary>
        /// AssemblingVanguardSupport.EvaluateMoveBonus reads this value and returns 0 when it is 0
        /// or below, so a low aggression scale that rounds the value to 0 switches the vanguard
        /// bonus off.
        /// </summary>
        public int AssemblingVanguardSupportWeight => Agg(45);
        public int DroneSoloAdvancePenalty => Agg(70);

        public int AttackKillBonus => Agg(60);
        /// <summary>
        /// Fixed rather than aggression-scaled, unlike the kill and exposed-target bonuses next to
        /// it.
        /// </summary>
        public int AttackMotherPriorityBonus => 500;
        public int MotherProtectedAttackPenalty => 150;
        public int AttackMotherEscortPriorityBonus => 120;
        public int ExposedTargetAttackBonus => Agg(200);
        public int ExposedHuntSelectionBonus => Agg(400);
        public int ExposedDestinationHuntBonus => Agg(120);

        // Proximity su bersaglio d’attacco
        public int AttackProximityMaxDistance => 4;
        public int AttackTargetProximityWeight => 5;

        public int AttackVsShieldsWeight => 3;
        public int EnemyAttackVsLifePenalty => 2;
        public int FlagShipBonus => 40;
        public int FormationMeleeBonusWeight => 12;
        public int MotherShipBonus => 100;
        public int MotherDecisiveMeleeApproachBonus => Agg(350);
        public int NoValidAttackPenalty => -15;
        public int TargetInternalValueWeight => 2;
        public int ZeroShieldsDesperationBonus => 20;

        public int MotherDefensiveAdjacentShieldWeight => Def(8);
        public int MotherDefensiveCoverageMultiplier => 2;
        public int MotherEscortProximityWeight => Def(6);
        public int MotherEscortMaxDistance => 2;
        public int MotherInterceptMaxDistance => 8;
        /// <summary>
        /// The escort weights wrapped in Def move with the mother-defense profile, while the escort
        /// and intercept distances stay fixed.
        /// </summary>
        public int MotherEscortUnderAttackStayBonus => Def(300);
        public int MotherEscortUnderAttackAbandonPenalty => Def(400);
        public int MotherEscortInterceptKillBonus => Def(350);
        public int FormationSharedShieldWeight => 2;
        public int MotherImperialGuardShieldWeight => Def(4);

        public int MotherCapturedEnemyHazardTrapBonus => 30;
        public int MotherCapturedEnemyKillBonus => 60;
        public int MotherCapturedEnemyValueWeight => 3;
        public int BomberThreatToMotherMoveBonus => Def(200);
        /// <summary>
        /// This attack-priority bonus is scaled by mother defense, whereas
        /// AttackMotherPriorityBonus is fixed and the drone-threat priority bonus follows drone
        /// urgency.
        /// </summary>
        public int BomberThreatToMotherAttackPriorityBonus => Def(1000);

        public int FormationFollowerBlackHoleDeathPenalty => 150;
        public int FormationFollowerLossPenalty => 40;
        public int FormationMeleeExposurePenalty => 80;
        public int FormationFollowerLossValueWeight => 3;
        public int FormationFollowerScoreDivisor => 2;
        public int FormationMovePreferenceBias => 40;
        public int FormationDestinationPreferenceBonus => 35;

        public int DronePromotionZoneMaxDistance => 3;
        public int DronePromotionClearChannelComparableValue => 7;
        public int DronePromotionThreatValueWeight => Drn(20);
        public int DronePromotionImminentBonus => Drn(280);
        /// <summary>
        /// This has the largest base value of the drone weights, 3200 before Drn scaling.
        /// </summary>
        public int DronePromotionDestinationBonus => Drn(3200);
        public int DronePromotionMoveProximityWeight => Drn(175);
        public int DronePromotionRetreatPenalty => Drn(420);
        public int DroneSpawnRetreatPenalty => Drn(240);
        public int DroneNearPromotionMovePriorityBonus => Drn(1800);
        public int DroneNearPromotionPartialChannelSelectionBonus => Drn(900);
        public int DroneNearPromotionPriorityMaxDistance => 3;
        public int EnemyDroneNearPromotionAttackBonus => Drn(80);
        public int DronePromotionThreatAttackPriorityBonus => Drn(700);
        public int DronePromotionThreatMoveBonus => Drn(180);
        /// <summary>
        /// Distance limits in this block are not scaled; only the Drn-wrapped weights follow drone
        /// urgency.
        /// </summary>
        public int EnemyDronePromotionHardRuleMaxDistance => 2;
        public int DroneTeamContactMoveBonus => Drn(90);
        public int DroneTeamWaveSelectionBonus => Drn(120);

        public int OpeningMediumDroneEscortMoveBonus => Agg(130);
        public int OpeningMediumDroneFormationNetBonus => Agg(100);

        // Board eval (minimax hunt quiet) — pesi dedicati
        public int BoardEvalMaterialWeight => 100;
        public int BoardEvalHangingPenaltyWeight => 40;
        /// <summary>Penalità extra se la destinazione espone il nostro pezzo ad attacco nemico (minimax quiet).</summary>
        public int DestinationExposeAllyPenaltyWeight => 40;
        public int BoardEvalFreeCaptureWeight => 35;
        /// <summary>
        /// The check, mate-line and bomber-in-range penalties in the board evaluation have bases
        /// from 1800 to 4000 and all scale with mother defense.
        /// </summary>
        public int BoardEvalMotherCheckPenalty => Def(2500);
        public int BoardEvalMateLinePenalty => Def(4000);
        public int BoardEvalImminentCheckPenalty => Def(1800);
        public int BoardEvalEscortWeight => Def(120);
        public int BoardEvalMotherPressurePenalty => Def(400);
        public int BoardEvalBomberInRangePenalty => Def(3000);
        public int BoardEvalBomberApproachPenalty => Def(800);
        public int BoardEvalSecondHunterConvergeWeight => Def(120);
        public int BoardEvalEnemyMotherEscapeWeight => Def(400);
        public int BoardEvalMobilityWeight => 2;
        public int BoardEvalContactWeight => Agg(12);
        public int BoardEvalCenterWeight => 8;
        public int BoardEvalDronePromotionProximityWeight => Drn(40);
        public int BoardEvalDroneImminentPromotionBonus => Drn(500);
        public int BoardEvalDroneAdvancementWeight => Drn(5);
        public int BoardEvalFormationCompactWeight => 25;
        public int BoardEvalHazardExposureWeight => 150;

        /// <summary>
        /// Each read builds a new instance from the field initializers, so callers never share one
        /// default object; its lethalPolicy is the enum's zero value, not Create's Block.
        /// </summary>
        public static ShipLogicAgentParameters Default => new ShipLogicAgentParameters();

        /// <summary>
        /// The object initializer can set private fields because it runs inside the class. The
        /// minimax depth, time budget and progress threshold are not parameters here, so they keep
        /// their initial values of 3, 5000 and 300.
        /// </summary>
        public static ShipLogicAgentParameters Create(
            AgentProfileLevel aggression = AgentProfileLevel.Medium,
            AgentProfileLevel motherDefense = AgentProfileLevel.Medium,
            AgentProfileLevel droneUrgency = AgentProfileLevel.Medium,
            AgentTradeStrictness tradeStrictness = AgentTradeStrictness.Even,
            AgentLethalPolicy lethalPolicy = AgentLethalPolicy.Block,
            AgentLookaheadMode lookahead = AgentLookaheadMode.TwoTurn,
            bool enableLookaheadSimulationCache = true,
            int enemyLookaheadTopCandidates = 3) =>
            new ShipLogicAgentParameters
            {
                aggression = aggression,
                motherDefense = motherDefense,
                droneUrgency = droneUrgency,
                tradeStrictness = tradeStrictness,
                lethalPolicy = lethalPolicy,
                lookahead = lookahead,
                enableLookaheadSimulationCache = enableLookaheadSimulationCache,
                enemyLookaheadTopCandidates = enemyLookaheadTopCandidates,
            };
    }
}
