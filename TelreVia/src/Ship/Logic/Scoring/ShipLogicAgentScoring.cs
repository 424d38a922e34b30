using UnityEngine;

namespace TelreVia.Ship.Logic.Scoring
{
    // Per-call profiling counters for MoveSoft (`ShipLogicAgentMoveSoft`).
    //
    // Naming convention: `<BucketName>Ticks` is the cumulative `Stopwatch.GetTimestamp()`
    // delta across all invocations of that bucket since the last `Clear()`.
    public sealed class MoveSoftEvalTimings
    {
        /// <summary>
        /// Each bucket only ever grows through its Add method until Clear() resets it. Callers pass
        /// timestamp deltas, not milliseconds.
        /// </summary>
        public long CloneTicks;
        public long AllyExposureTicks;
        public long MotherDefenseTicks;
        public long HuntTicks;
        public long Lethal1TTicks;
        public long TwoTurnTicks;

        // Everything inside `MoveSoft` that is NOT one of the named-bucket blocks above.
        // Populated as `elapsed_method_total - sum_of_named`
        // so the 6 named buckets summed with `RestTicks` cover the full `MoveSoft` body.
        public long RestTicks;

        /// <summary>
        /// This is the value callers snapshot before the method body and pass back to
        /// AddRestFromMethod.
        /// </summary>
        public long NamedTotalTicks =>
            CloneTicks + AllyExposureTicks + MotherDefenseTicks + HuntTicks + Lethal1TTicks + TwoTurnTicks;
        /// <summary>
        /// This equals the full MoveSoft time only when every call ends with AddRestFromMethod.
        /// Values are Stopwatch ticks, so divide by Stopwatch.Frequency to get seconds.
        /// </summary>
        public long TotalTicks => NamedTotalTicks + RestTicks;

        public void Clear()
        {
            // RestTicks is reset as well, so TotalTicks restarts from zero.
            CloneTicks = AllyExposureTicks = MotherDefenseTicks = HuntTicks = Lethal1TTicks = TwoTurnTicks = 0;
            RestTicks = 0;
        }

        public void AddClone(long ticks) => CloneTicks += ticks;
        public void AddAllyExposure(long ticks) => AllyExposureTicks += ticks;
        public void AddMotherDefense(long ticks) => MotherDefenseTicks += ticks;
        public void AddHunt(long ticks) => HuntTicks += ticks;
        public void AddLethal1T(long ticks) => Lethal1TTicks += ticks;
        public void AddTwoTurn(long ticks) => TwoTurnTicks += ticks;

        /// <summary>
        /// The caller snapshots Stopwatch.GetTimestamp() and NamedTotalTicks on entry and passes
        /// both here at exit. Only time not already charged to a named bucket during that call goes
        /// to RestTicks. Example: elapsed 1000 ticks, named buckets grew by 700, so RestTicks gains
        /// 300.
        /// </summary>
        public void AddRestFromMethod(long methodStartTimestamp, long namedTotalAtStart)
        {
            var elapsed = System.Diagnostics.Stopwatch.GetTimestamp() - methodStartTimestamp;
            // A zero or backwards timestamp delta adds nothing, and the named-bucket comparison is
            // skipped.
            if (elapsed <= 0) return;
            var namedElapsed = NamedTotalTicks - namedTotalAtStart;
            // If Clear() ran during the call, NamedTotalTicks can fall below the entry snapshot.
            // Clamping to zero then charges the whole elapsed time to RestTicks.
            if (namedElapsed < 0) namedElapsed = 0;
            var rest = elapsed - namedElapsed;
            // A zero or negative remainder is dropped, so RestTicks never decreases between
            // Clear() calls.
            if (rest > 0) RestTicks += rest;
        }
    }
    /// <summary>
    /// These are base weights and penalties. ProfileScale and ScaleInt turn an int base value into
    /// its per-profile value.
    /// </summary>
    public static class ShipLogicAgentScoring
    {
        /// <summary>
        /// Low is 0.7, Medium is the 1.0 identity and High is 1.5. ScaleInt applies them by
        /// multiplication, so Medium leaves a weight unchanged.
        /// </summary>
        public const float ProfileScaleLow = 0.7f;
        public const float ProfileScaleMedium = 1.0f;
        public const float ProfileScaleHigh = 1.5f;
        public const float TwoTurnScale = 0.7f;
        public const int NextTurnAttackablePenalty = 40;
        public const int NextTurnLethalThreatPenalty = 300;
        public const int NextTurnLethalThreatValueWeight = 5;
        public const int FormationFollowerNextTurnDeathPenalty = 150;
        public const int FormationFollowerNextTurnAttackablePenalty = 40;
        public const int ExposedPostMoveThreatPenalty = 35;
        public const int IsolatedDestinationPenalty = 30;
        // Real-game black-hole rules make a move into a black hole safe when at least three
        // movement steps remain after accounting for that step's stellar damage.
        public const int BlackHoleMinSafeMovementSteps = 3;
        public const int TradeThresholdNever = 1000;
        public const int TradeThresholdEven = 0;
        public const int TradeThresholdFavorable = 2;
        public const int NetTradeValueWeight = 8;
        public const int SuicidalNetSacrificePenaltyWeight = 5;
        public const int AttackKillBonus = 60;
        public const int AttackMotherPriorityBonus = 500;
        public const int MotherProtectedAttackPenalty = 150;
        public const int AttackMotherEscortPriorityBonus = 120;
        public const int ExposedTargetAttackBonus = 200;
        public const int ExposedHuntSelectionBonus = 400;
        public const int ExposedDestinationHuntBonus = 120;
        public const int AttackProximityMaxDistance = 4;
        public const int AttackTargetProximityWeight = 5;
        public const int AttackVsShieldsWeight = 3;
        public const int EnemyAttackVsLifePenalty = 2;
        public const int FlagShipBonus = 40;
        public const int FormationMeleeBonusWeight = 12;
        public const int MotherShipBonus = 100;
        public const int MotherDecisiveMeleeApproachBonus = 350;
        public const int NoValidAttackPenalty = -15;
        public const int RestrictedForwardOnlyBonus = 10;
        public const int TargetInternalValueWeight = 2;
        public const int ZeroShieldsDesperationBonus = 20;
        public const int AdjacentPlanetBonus = 4;
        public const int AllyProximityWeight = 2;
        public const int AsteroidFieldBonus = 6;
        public const int BonusMovementWeight = 5;
        public const int CannotAttackPenalty = -10;
        // Center reward:
        //   CenterControlScore = max(0, CenterControlMaxDistance - distance) * CenterControlWeight
        public const int CenterControlMaxDistance = 4;
        /// <summary>
        /// Example: distance 1 scores (4 - 1) * 6 = 18. Distance 4 or more scores 0.
        /// </summary>
        public const int CenterControlWeight = 6;
        public const int EnemyAttackOpportunityWeight = 2;
        public const int EnemyShieldThreatWeight = 1;
        public const int AdvancementWeight = 120;
        public const int ProximityMaxDistance = 5;
        public const int StarProximityBonus = 8;
        // Legacy preference for being adjacent (distance 1) to a star. The actual stellar
        // movement-point damage is still the source of truth, so this only selects adjacent
        // stars and never changes whether a star path is legal.
        public const int StarProximityRange = 1;
        public const int SurvivalTurnLimitPenalty = -200;
        public const int DestinationCenterBonusWeight = 3;
        public const int InternalValuePenalty = 15;
        public const int SurvivalTurnLimitPriorityBonus = 15;
        public const float ThreatenedMultiplier = 2.0f;
        public const int RetreatMovePenaltyMultiplier = 4;
        public const int EnemyMotherApproachWeight = 150;
        public const int EnemyMotherLateralMovePenalty = 50;
        public const int DroneLateralMovePenalty = 180;
        public const int EnemyMotherProximityMaxDistance = 14;
        public const int EnemyMotherProximityWeight = 4;
        public const int AssemblingVanguardSupportWeight = 45;
        public const int DroneSoloAdvancePenalty = 70;
        public const int MotherDefensiveAdjacentShieldWeight = 8;
        public const int MotherDefensiveCoverageMultiplier = 2;
        public const int MotherEscortProximityWeight = 6;
        public const int MotherEscortMaxDistance = 2;
        public const int MotherInterceptMaxDistance = 8;
        public const int MotherEscortUnderAttackStayBonus = 300;
        public const int MotherEscortUnderAttackAbandonPenalty = 400;
        public const int MotherEscortInterceptKillBonus = 350;
        public const int FormationSharedShieldWeight = 2;
        public const int MotherImperialGuardShieldWeight = 4;
        public const int DefensiveShieldDeltaWeight = 4;
        public const int MotherCapturedEnemyHazardTrapBonus = 30;
        public const int MotherCapturedEnemyKillBonus = 60;
        public const int MotherCapturedEnemyValueWeight = 3;
        public const int BomberThreatToMotherMoveBonus = 200;
        public const int BomberThreatToMotherAttackPriorityBonus = 1000;
        public const int FormationFollowerBlackHoleDeathPenalty = 150;
        public const int FormationFollowerLossPenalty = 40;
        public const int FormationMeleeExposurePenalty = 80;
        public const int FormationFollowerLossValueWeight = 3;
        public const int FormationFollowerScoreDivisor = 2;
        public const int FormationMovePreferenceBias = 40;
        public const int FormationDestinationPreferenceBonus = 35;
        public const int DronePromotionZoneMaxDistance = 3;
        // The additive bonuses below must preserve engine rank when every valid path clears
        // hazards: bomber > corvette/rammer > torpedo > destroyer, with terminal move dominance.
        public const int DronePromotionClearChannelComparableValue = 7;
        public const int DronePromotionThreatValueWeight = 20;
        public const int DronePromotionImminentBonus = 280;
        /// <summary>
        /// This is by far the largest drone-promotion bonus here. Reaching the promotion
        /// destination therefore outranks the proximity, imminent and retreat terms, which is the
        /// terminal move dominance required above.
        /// </summary>
        public const int DronePromotionDestinationBonus = 3200;
        public const int DronePromotionMoveProximityWeight = 175;
        public const int DronePromotionRetreatPenalty = 420;
        public const int DroneSpawnRetreatPenalty = 240;
        public const int DroneNearPromotionMovePriorityBonus = 1800;
        public const int DroneNearPromotionPartialChannelSelectionBonus = 900;
        public const int DroneNearPromotionPriorityMaxDistance = 3;
        public const int EnemyDroneNearPromotionAttackBonus = 80;
        public const int DronePromotionThreatAttackPriorityBonus = 700;
        public const int DronePromotionThreatMoveBonus = 180;
        public const int EnemyDronePromotionHardRuleMaxDistance = 2;
        public const int DroneTeamContactMoveBonus = 90;
        public const int DroneTeamWaveSelectionBonus = 120;
        public const int OpeningMediumDroneEscortMoveBonus = 130;
        public const int OpeningMediumDroneFormationNetBonus = 100;
        public const int DroneDefenseMaxAttackerIvGap = 2;

        // Master feature flag for the pure-move safety memoization cache.
        public const bool EnableLookaheadSimulationCacheDefault = true;

        // Max distinct enemy pure-move candidates fed into post-move continuation search (0 = unlimited).
        public const int EnemyLookaheadTopCandidatesDefault = 3;

        // Legacy-style board evaluation weights.
        public const int BoardEvalMaterialWeight = 100;
        // Penalty for "leaving material at hazard that the opponent could afford to collect".
        public const int BoardEvalHangingPenaltyWeight = 40;
        // Exposure term for leaving a direct ally adjacent to a net-even enemy.
        public const int DestinationExposeAllyPenaltyWeight = 40;
        // Value of available free-capture material. Penalty is applied symmetrically.
        public const int BoardEvalFreeCaptureWeight = 35;
        // Keep this below the mate-line penalty.
        public const int BoardEvalMotherCheckPenalty = 2500;
        /// <summary>
        /// These three mother-threat terms must stay ordered mate line &gt; check &gt; imminent
        /// check (4000 &gt; 2500 &gt; 1800). That way a guaranteed loss always outweighs a mere
        /// threat.
        /// </summary>
        public const int BoardEvalMateLinePenalty = 4000;
        // Next-turn mother attackable but not yet mated. This is below the mate-line weight;
        // it is an opportunity-window signal, not a guaranteed loss.
        public const int BoardEvalImminentCheckPenalty = 1800;
        // Friendly proximity to mother-ship center.
        public const int BoardEvalEscortWeight = 120;
        // Pressure around the protected mother.
        public const int BoardEvalMotherPressurePenalty = 400;
        // Enemy bomber able to fire at current mother center or one successor after this board.
        public const int BoardEvalBomberInRangePenalty = 3000;
        // Enemy bomber that reaches a mother-center shooting square before our updated maximum
        // initiative unit could act, scaled by that enemy bomber's remaining move power.
        public const int BoardEvalBomberApproachPenalty = 800;
        public const int BoardEvalSecondHunterConvergeWeight = 120;
        // A high-IV enemy unit already outside its current mother-defense zone.
        public const int BoardEvalEnemyMotherEscapeWeight = 400;
        // Legacy `GetMobility() / 3 * factor`: one point per three valid route cells.
        public const int BoardEvalMobilityWeight = 2;
        public const int BoardEvalContactWeight = 12;
        // Legacy center-term shape: reward decreases with distance from the center.
        public const int BoardEvalCenterWeight = 8;
        // One point for a non-contact legal step toward the target's nearest empty promotion
        // cell. Hard promotion still requires exact empty destination adjacency.
        public const int BoardEvalDronePromotionProximityWeight = 40;
        public const int BoardEvalDroneImminentPromotionBonus = 500;
        // Legacy-style machine advancement: enemy toward Row 0, our drones toward Row 8.
        public const int BoardEvalDroneAdvancementWeight = 5;
        // Legacy formation term: count adjacent same-player drones/units.
        public const int BoardEvalFormationCompactWeight = 25;
        // Direction-aware accumulated board-hazard damage.
        public const int BoardEvalHazardExposureWeight = 150;

        /// <summary>
        /// Only Low and High change the weight. Medium and any other enum value fall through to the
        /// 1.0 identity scale.
        /// </summary>
        public static float ProfileScale(AgentProfileLevel level)
        {
            return level switch
            {
                AgentProfileLevel.Low => ProfileScaleLow,
                AgentProfileLevel.High => ProfileScaleHigh,
                _ => ProfileScaleMedium
            };
        }

        /// <summary>
        /// Mathf.RoundToInt rounds exact halves to the even integer. Example: 35 * 1.5 = 52.5 gives
        /// 52, and -15 * 1.5 = -22.5 gives -22. Otherwise the nearest integer wins, e.g. 40 * 0.7
        /// gives 28.
        /// </summary>
        public static int ScaleInt(int baseValue, float scale)
        {
            return Mathf.RoundToInt(baseValue * scale);
        }
    }
}
