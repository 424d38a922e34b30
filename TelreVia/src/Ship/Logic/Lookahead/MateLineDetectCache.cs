/*
 * Caches two mate-line detections per owner and reruns them only when needed: the opponent-threat
 * result is tied to the acting faction's own mother, and the own-opportunity result to the enemy
 * mother. Committed moves reach each cache through NotifyBothFactions or NotifyMoveCommitted,
 * which mark a side dirty when the move is relevant to that side's mother. Each GetOrDetect call
 * either returns the stored result or runs AgentHardRules detection and stores the new result with
 * a mother snapshot and a reuse budget. A None result is reused until the side is dirtied. A
 * Forced or Progress result is reused only while its budget lasts.
 */
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Policy;
using UnityEngine;

namespace TelreVia.Ship.Logic.Lookahead
{
    /// <summary>勝ち筋検出に影響する 1 手の差分。</summary>
    public readonly struct MateLineMoveDelta
    {
        /// <summary>
        /// Meaningful only when HasFrom is true. A null end is stored as default, so the coordinate
        /// alone cannot tell a missing end from a real one.
        /// </summary>
        public Vector2Int From { get; }
        public Vector2Int To { get; }
        public bool HasFrom { get; }
        public bool HasTo { get; }
        public ShipType MoverType { get; }
        /// <summary>
        /// IsRelevantToMother checks this and MoverType, so a move that turns a ship into a hunter
        /// type, or out of one, is treated as a hunter move.
        /// </summary>
        public ShipType MoverTypeAfter { get; }
        public Faction MoverFaction { get; }
        public bool CapturedOrCombat { get; }
        public bool InvolvesFormation { get; }

        public MateLineMoveDelta(
            Vector2Int? from,
            Vector2Int? to,
            ShipType moverType,
            Faction moverFaction,
            bool capturedOrCombat,
            ShipType moverTypeAfter,
            bool involvesFormation)
        {
            // A null end becomes default and its Has flag is false, so readers must check HasFrom
            // and HasTo before using From and To.
            From = from ?? default;
            To = to ?? default;
            HasFrom = from.HasValue;
            HasTo = to.HasValue;
            MoverType = moverType;
            MoverFaction = moverFaction;
            CapturedOrCombat = capturedOrCombat;
            MoverTypeAfter = moverTypeAfter;
            InvolvesFormation = involvesFormation;
        }
    }

    /// <summary>勝ち筋の初手。</summary>
    public readonly struct MateLineFirstStep
    {
        public Vector2Int ActorCoords { get; }
        public Vector2Int TargetOrDestinationCoords { get; }
        public bool IsAttack { get; }
        public bool RemoteAttack { get; }
        /// <summary>
        /// False only for default, which FromExchangeStep returns when the step's actor or target
        /// is null.
        /// </summary>
        public bool HasValue { get; }

        public MateLineFirstStep(Vector2Int actorCoords, Vector2Int targetOrDestinationCoords, bool isAttack, bool remoteAttack)
        {
            ActorCoords = actorCoords;
            TargetOrDestinationCoords = targetOrDestinationCoords;
            IsAttack = isAttack;
            RemoteAttack = remoteAttack;
            // Set only by this constructor, so every constructed step counts as present, whatever
            // its coordinates. Only default leaves it false.
            HasValue = true;
        }

        public static MateLineFirstStep FromExchangeStep(in ExchangeLineStep step)
        {
            // If either end is missing, the result is an empty step rather than a partial one.
            if (step.Actor == null || step.TargetOrDestination == null)
                return default;

            return new MateLineFirstStep(
                step.Actor.AxialCoords,
                step.TargetOrDestination.AxialCoords,
                step.IsAttack,
                step.RemoteAttack);
        }
    }

    /// <summary>勝ち筋検出の結果。</summary>
    public readonly struct MateDetectResult
    {
        public MateDetectLevel Level { get; }
        public int Evaluation { get; }
        public MateLineFirstStep FirstStep { get; }

        public MateDetectResult(MateDetectLevel level, int evaluation, MateLineFirstStep firstStep)
        {
            Level = level;
            Evaluation = evaluation;
            FirstStep = firstStep;
        }

        public bool IsForced => Level == MateDetectLevel.Forced;

        /// <summary>
        /// Relies on MateDetectLevel order: true for Progress and any level declared after it.
        /// </summary>
        public bool HasProgress => Level >= MateDetectLevel.Progress;

        /// <summary>
        /// Results built here carry no first step; FirstStep.HasValue is false.
        /// </summary>
        public static MateDetectResult Forced(int evaluation = 1000)
        {
            return new MateDetectResult(MateDetectLevel.Forced, evaluation, default);
        }

        public static MateDetectResult Progress(int evaluation)
        {
            return new MateDetectResult(MateDetectLevel.Progress, evaluation, default);
        }

        /// <summary>
        /// A single shared value with evaluation 0 and no first step. Every reuse of a cached None
        /// result returns this value.
        /// </summary>
        public static MateDetectResult None { get; } = new MateDetectResult(MateDetectLevel.None, 0, default);
    }

    /// <summary>
    /// 勝ち筋検出（gridMap 走査）の TURN 単位キャッシュ。
    /// </summary>
    public sealed class MateLineDetectCache
    {
        /// <summary>
        /// False until the first StoreOpponent, so the default-initialised cached result is never
        /// served.
        /// </summary>
        private bool _hasOpponentCache;
        private bool _hasOwnCache;
        private MateDetectResult _cachedOpponentResult;
        private MateDetectResult _cachedOwnResult;
        /// <summary>
        /// Own-mother coordinates seen at the last opponent detection. It is null after a call that
        /// found no mother, and that blocks reuse on the next call.
        /// </summary>
        private Vector2Int? _ownMotherSnapshot;
        private Vector2Int? _enemyMotherSnapshot;
        /// <summary>
        /// Set by relevant moves or InvalidateAll, and cleared only by StoreOpponent.
        /// </summary>
        private bool _dirtyOpponent;
        private bool _dirtyOwn;
        /// <summary>
        /// Remaining reuses of a non-None opponent result. It is zeroed together with the dirty
        /// flag whenever that side is invalidated.
        /// </summary>
        private int _opponentTrueTtl;
        private int _ownTrueTtl;

        /// <summary>このキャッシュの所有陣営</summary>
        public Faction OwnerFaction { get; }

        /// <summary>
        /// Count real detection runs only; reused calls do not add to them.
        /// </summary>
        public int OpponentDetectRuns { get; private set; }
        public int OwnDetectRuns { get; private set; }
        /// <summary>
        /// Mirrors the out parameter of the last GetOrDetectOpponentMate call. It is reset to false
        /// at the start of every call.
        /// </summary>
        public bool LastOpponentReused { get; private set; }
        public bool LastOwnReused { get; private set; }

        /// <summary>勝ち筋検出の影響範囲（AXIAL 六角距離）。</summary>
        public const int RelevanceRadius = 6;

        /// <summary>Forced 結果キャッシュの利用ターン数。</summary>
        public const int TrueCacheTtlTurns = 2;

        /// <summary>Progress 結果キャッシュの利用ターン数。</summary>
        public const int ProgressCacheTtlTurns = 1;

        /// <summary>ハンター isDirty は母艦距離内の移動のみ（Off で旧=母艦無条件）</summary>
        public static bool EnableSelectiveHunterDirty = true;

        /// <summary>Forced/Progress キャッシュのターン延命（false で None 結果のみ再利用）</summary>
        public static bool EnableTrueCacheTtl = true;

        /// <summary>
        /// A new cache holds no results. The _has*Cache flags make the first call of each kind run
        /// detection.
        /// </summary>
        public MateLineDetectCache(Faction ownerFaction)
        {
            OwnerFaction = ownerFaction;
        }

        /// <summary>
        /// Keeps the cached results and snapshots but sets both dirty flags. Zeroing the TTL alone
        /// would not be enough, because reuse of a None result checks only the dirty flag.
        /// </summary>
        public void InvalidateAll()
        {
            _dirtyOpponent = true;
            _dirtyOwn = true;
            _opponentTrueTtl = 0;
            _ownTrueTtl = 0;
        }

        /// <summary>
        /// A null cache is skipped.
        /// </summary>
        public static void InvalidateBoth(MateLineDetectCache redCache, MateLineDetectCache blueCache)
        {
            redCache?.InvalidateAll();
            blueCache?.InvalidateAll();
        }

        /// <summary>
        /// The opponent side reacts to moves near its own mother, and the own side to moves near
        /// the enemy mother. A move near one mother dirties only that side, unless the move counts
        /// everywhere.
        /// </summary>
        public void NotifyMoveCommitted(in MateLineMoveDelta delta, Vector2Int? ownMotherCoords, Vector2Int? enemyMotherCoords)
        {
            if (IsRelevantToMother(delta, ownMotherCoords))
            {
                _dirtyOpponent = true;
                _opponentTrueTtl = 0;
            }

            if (IsRelevantToMother(delta, enemyMotherCoords))
            {
                _dirtyOwn = true;
                _ownTrueTtl = 0;
            }
        }

        /// <summary>
        /// The stored result is reused only when it exists, is not dirty, and the own mother is
        /// still at the snapshot, and then only if it is None or has TTL left. Otherwise
        /// DetectOpponentMateLineThreat runs and its result is stored with a fresh TTL.
        /// </summary>
        public MateDetectResult GetOrDetectOpponentMate(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction actingFaction,
            ShipLogicAgentParameters parameters,
            out bool reusedCache)
        {
            reusedCache = false;
            LastOpponentReused = false;

            // The acting faction's own mother anchors this side. Both the reuse check and the
            // stored snapshot use its coordinates.
            var ownMother = MotherDefenseEvaluator.FindOwnMotherSector(actingFaction, gridMap);
            if (ownMother == null)
            {
                // A null snapshot can never match, so the next call reruns detection even if
                // nothing was marked dirty.
                StoreOpponent(MateDetectResult.None, null);
                return MateDetectResult.None;
            }

            var ownMotherCoords = ownMother.AxialCoords;

            // The mother must still sit at the snapshot coordinates. A mother that moved forces a
            // rerun even without a notify.
            if (_hasOpponentCache && !_dirtyOpponent &&
                _ownMotherSnapshot.HasValue && _ownMotherSnapshot.Value == ownMotherCoords)
            {
                // None results are reused with no TTL, until a relevant move or InvalidateAll
                // dirties them.
                if (_cachedOpponentResult.Level == MateDetectLevel.None)
                {
                    reusedCache = true;
                    LastOpponentReused = true;
                    return MateDetectResult.None;
                }

                // TTL counts reuses, not turns. Forced is stored with 2: the next two calls reuse
                // it (2→1→0), and the third reruns. Progress gets one reuse.
                if (EnableTrueCacheTtl && _opponentTrueTtl > 0)
                {
                    _opponentTrueTtl--;
                    reusedCache = true;
                    LastOpponentReused = true;
                    return _cachedOpponentResult;
                }
            }

            // Reached on the first call, when the side is dirty, when the mother has moved, or
            // when a non-None result has no TTL left. The counter goes up before detection runs.
            OpponentDetectRuns++;
            MateDetectResult result =
                AgentHardRules.DetectOpponentMateLineThreat(gridMap, actingFaction, parameters);
            StoreOpponent(result, ownMotherCoords);
            return result;
        }

        /// <summary>
        /// Works like GetOrDetectOpponentMate, but is keyed to the enemy mother and runs
        /// DetectOwnMateLineOpportunity. Each side keeps its own flags, snapshot and TTL, so
        /// reusing one side never uses up the other's budget.
        /// </summary>
        public MateDetectResult GetOrDetectOwnMate(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction actingFaction,
            ShipLogicAgentParameters parameters,
            out bool reusedCache)
        {
            reusedCache = false;
            LastOwnReused = false;

            var enemyMother = MotherDefenseEvaluator.FindEnemyMotherSector(actingFaction, gridMap);
            if (enemyMother == null)
            {
                // As on the opponent side, the null snapshot prevents reuse on the next call.
                StoreOwn(MateDetectResult.None, null);
                return MateDetectResult.None;
            }

            var enemyMotherCoords = enemyMother.AxialCoords;

            if (_hasOwnCache && !_dirtyOwn &&
                _enemyMotherSnapshot.HasValue && _enemyMotherSnapshot.Value == enemyMotherCoords)
            {
                if (_cachedOwnResult.Level == MateDetectLevel.None)
                {
                    reusedCache = true;
                    LastOwnReused = true;
                    return MateDetectResult.None;
                }

                if (EnableTrueCacheTtl && _ownTrueTtl > 0)
                {
                    _ownTrueTtl--;
                    reusedCache = true;
                    LastOwnReused = true;
                    return _cachedOwnResult;
                }
            }

            OwnDetectRuns++;
            MateDetectResult result = AgentHardRules.DetectOwnMateLineOpportunity(gridMap, actingFaction, parameters);
            StoreOwn(result, enemyMotherCoords);
            return result;
        }

        /// <summary>
        /// Only these five types are affected by EnableSelectiveHunterDirty. When that flag is off,
        /// their moves are relevant anywhere on the board, while other ships still count only near
        /// a mother.
        /// </summary>
        public static bool IsMateLineHunter(ShipType type)
        {
            return type == ShipType.Flagship ||
                   type == ShipType.Bomber ||
                   type == ShipType.Destroyer ||
                   type == ShipType.Cruiser ||
                   type == ShipType.Warp;
        }

        /// <summary>
        /// Returns true when the move counts everywhere, or when either present end of the move
        /// lies within RelevanceRadius of the mother.
        /// </summary>
        public static bool IsRelevantToMother(
            in MateLineMoveDelta delta,
            Vector2Int? motherCoords)
        {
            // Captures, combat and formation changes dirty both caches wherever they happen on the
            // board.
            if (delta.CapturedOrCombat || delta.InvolvesFormation)
                return true;

            // With selective mode off, any hunter move counts, whatever its distance.
            if ((IsMateLineHunter(delta.MoverType) || IsMateLineHunter(delta.MoverTypeAfter)) &&
                !EnableSelectiveHunterDirty)
                return true;

            // With no mother, only the unconditional cases above count as relevant.
            if (!motherCoords.HasValue)
                return false;

            var m = motherCoords.Value;
            // Either end of the move counts. A move from distance 8 to distance 6 is relevant
            // because To is within 6.
            if (delta.HasFrom && GridCoordinates.HexDistance(delta.From, m) <= RelevanceRadius)
                return true;
            // To is checked even when From was far away, so a ship entering the radius counts.
            // Example: From at distance 9 and To at distance 5 returns true here.
            if (delta.HasTo && GridCoordinates.HexDistance(delta.To, m) <= RelevanceRadius)
                return true;
            return false;
        }

        public static void NotifyBothFactions(
            MateLineDetectCache redCache,
            MateLineDetectCache blueCache,
            in MateLineMoveDelta delta,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // A null map returns before any notify, so neither cache is dirtied.
            if (gridMap == null)
                return;

            // Both mothers are located once and passed swapped. Each cache gets its own faction's
            // mother first and the other faction's second.
            Vector2Int? redMother = TryMotherCoords(Faction.Red, gridMap);
            // Each lookup uses that faction's own mother. A faction with no mother gives null, and
            // then only the unconditional cases can dirty the matching side.
            Vector2Int? blueMother = TryMotherCoords(Faction.Blue, gridMap);

            redCache?.NotifyMoveCommitted(delta, redMother, blueMother);
            blueCache?.NotifyMoveCommitted(delta, blueMother, redMother);
        }

        /// <summary>
        /// The only place the opponent side is written. It clears the dirty flag and resets the TTL
        /// from the level, so every fresh detection starts a new reuse count.
        /// </summary>
        private void StoreOpponent(MateDetectResult value, Vector2Int? ownMotherCoords)
        {
            _hasOpponentCache = true;
            _cachedOpponentResult = value;
            _ownMotherSnapshot = ownMotherCoords;
            _dirtyOpponent = false;
            _opponentTrueTtl = TtlForLevel(value.Level);
        }

        private void StoreOwn(MateDetectResult value, Vector2Int? enemyMotherCoords)
        {
            _hasOwnCache = true;
            _cachedOwnResult = value;
            _enemyMotherSnapshot = enemyMotherCoords;
            _dirtyOwn = false;
            _ownTrueTtl = TtlForLevel(value.Level);
        }

        /// <summary>
        /// Example: Forced maps to 2, Progress to 1 and None to 0. The 0 for None is never read,
        /// because None reuse ignores the TTL.
        /// </summary>
        private static int TtlForLevel(MateDetectLevel level)
        {
            // With TTL disabled, non-None results get 0 and are rerun on the next call.
            if (!EnableTrueCacheTtl)
                return 0;
            if (level == MateDetectLevel.Forced)
                return TrueCacheTtlTurns;
            if (level == MateDetectLevel.Progress)
                return ProgressCacheTtlTurns;
            return 0;
        }

        private static Vector2Int? TryMotherCoords(Faction faction, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            ILogicSector mother = MotherDefenseEvaluator.FindOwnMotherSector(faction, gridMap);
            // Null when the faction has no mother sector.
            return mother?.AxialCoords;
        }
    }
}
