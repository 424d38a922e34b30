/*
 * Decides whether a candidate MOVE newly leaves a friendly non-mother ship capturable. It
 * simulates the move once and compares each ally's exposure flags on the grid before and after the
 * move. An ally is hard-hanging when an enemy worth no more than it can certainly kill it and no
 * other own unit can certainly kill that enemy back. It is soft-exposed when some enemy can kill
 * it but the hard case does not hold. A newly hard-hanging ally gives a hard reject; newly
 * soft-exposed allies yield their largest base internal value, which the penalty method scales by
 * a weight.
 */
using System.Collections.Generic;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Scoring;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
	/// <summary>
	/// MOVE との after で、高価値味方が無防のまま「取り返せない相手」に取られないか。
	/// 迂回で escort が離れて新規に HANG となる MOVE zug を弾く（CanCertainKillFrom 再帰相手は zug 効果込みの grid）。
	/// WhyDie に準ずる HANG / 「取り返せない」は CertainKill 相当（大きさ相対のみで未防だと見ない）。
	/// soft exposed は DestinationExposeAllyPenalty のみ（hard unless mate はしない）。靶は WhyDie 同様グリッド走査のみ。
	/// </summary>
	public static class AllyExposureAfterMoveGuard
	{
		/// <summary>Per-turn (or per-planning-call) cache of the BEFORE exposure flags of each ally, plus own and enemy positions.</summary>
		public sealed class BeforeCache
		{
			/// <summary>
			/// Snapshot of one ally: its table key, the unit resolved on the pre-move grid, and
			/// flags computed with no mover substitution.
			/// </summary>
			public readonly struct AllyEntry
			{
				public readonly Vector2Int Coords;
				public readonly ILogicSector Sector;
				public readonly bool HardHanging;
				public readonly bool SoftExposed;

				public AllyEntry(Vector2Int coords, ILogicSector sector, bool hardHanging, bool softExposed)
				{
					Coords = coords;
					Sector = sector;
					HardHanging = hardHanging;
					SoftExposed = softExposed;
				}
			}

			public IReadOnlyList<AllyEntry> Allies { get; }
			public IReadOnlyDictionary<Vector2Int, ILogicSector> OwnPositions { get; }
			public IReadOnlyDictionary<Vector2Int, ILogicSector> EnemyPositions { get; }

			private BeforeCache(
				List<AllyEntry> allies,
				IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
				IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
			{
				Allies = allies;
				OwnPositions = ownPositions;
				EnemyPositions = enemyPositions;
			}

			/// <summary>
			/// Returns null in several cases, and Analyze then takes its uncached path: no grid,
			/// faction None, lethal-destination blocking off, or no own or enemy units found.
			/// Missing position tables are rebuilt from the grid first.
			/// </summary>
			public static BeforeCache Create(
				Faction ownFaction,
				IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
				IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
				IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
				ShipLogicAgentParameters parameters = null)
			{
				if (gridMap == null || ownFaction == Faction.None)
				{
					return null;
				}

				if (parameters == null)
				{
					parameters = ShipLogicAgentParameters.Default;
				}

				if (!parameters.BlockLethalDestinations)
				{
					return null;
				}

				if (ownPositions == null)
				{
					ownPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, ownFaction);
				}

				if (ownPositions == null || ownPositions.Count == 0)
				{
					return null;
				}

				if (enemyPositions == null)
				{
					enemyPositions = SimulationGridBuilder.BuildFactionPositions(
						gridMap,
						SimulationGridBuilder.OppositeFaction(ownFaction));
				}

				if (enemyPositions == null || enemyPositions.Count == 0)
				{
					return null;
				}

				// Empty sectors and mother ships get no entry, matching the filters Analyze
				// applies to the after grid.
				var allies = new List<AllyEntry>(ownPositions.Count);
				foreach (var kv in ownPositions)
				{
					ILogicSector ally = ResolveOnGrid(kv.Key, kv.Value, gridMap);
					if (ally == null ||
						ally.ShipFaction != ownFaction ||
						ally.ShipInSector == ShipType.None ||
						ally.ShipInSector == ShipType.Mother)
					{
						continue;
					}

					// Passing default to the nullable moverSource gives null, so no unit is
					// substituted when defenders are tested.
					EvaluateExposureFlags(
						ally,
						gridMap,
						enemyPositions,
						ownPositions,
						moverSource: default,
						moved: null,
						out bool hardHanging,
						out bool softExposed);
					allies.Add(new AllyEntry(kv.Key, ally, hardHanging, softExposed));
				}

				return new BeforeCache(allies, ownPositions, enemyPositions);
			}
		}

		/// <summary>MOVE 後の被曝判定の解析結果（hard 却下と soft の最大被害 IV）。</summary>
		public readonly struct Analysis
		{
			/// <summary>
			/// True when some ally that was not hard-hanging before the move is hard-hanging after
			/// it.
			/// </summary>
			public readonly bool HardReject;
			/// <summary>
			/// Largest base internal value among allies that become soft-exposed, or 0 when there
			/// are none.
			/// </summary>
			public readonly int SoftMaxVictimBaseIv;

			public Analysis(bool hardReject, int softMaxVictimBaseIv)
			{
				HardReject = hardReject;
				SoftMaxVictimBaseIv = softMaxVictimBaseIv;
			}
		}

		/// <summary>WhyDie と同じ HANG / CertainKill / untouched。MOVE 空間パスでは靶反復しない（追加ゲートは Destination 1 手のみ）。</summary>
		public static bool ShouldRejectMoveAsExposingUndefendedHigherValueAlly(
			ILogicSector shipSector,
			ILogicSector destination,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
			IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
			ShipLogicAgentParameters parameters,
			BeforeCache beforeCache = null,
			IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions = null)
		{
			// Drops the soft result; calling this and SoftExposeAllyPenalty each runs its own
			// simulation of the move.
			Analysis a = Analyze(shipSector, destination, gridMap, enemyPositions, parameters, beforeCache, ownPositions);
			return a.HardReject;
		}

		/// <summary>Soft exposeAlly term only: max victim base IV in clone-after, nonzero adds penalty×weight to the caller.</summary>
		public static int SoftExposeAllyPenalty(
			ILogicSector shipSector,
			ILogicSector destination,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
			IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
			ShipLogicAgentParameters parameters,
			BeforeCache beforeCache = null,
			IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions = null)
		{
			if (parameters == null)
			{
				parameters = ShipLogicAgentParameters.Default;
			}

			Analysis a = Analyze(shipSector, destination, gridMap, enemyPositions, parameters, beforeCache, ownPositions);
			// Zero when no ally becomes soft-exposed. Example: a newly exposed victim with base
			// value 40 and a weight of 3 gives 120.
			if (a.SoftMaxVictimBaseIv <= 0)
			{
				return 0;
			}

			return a.SoftMaxVictimBaseIv * parameters.DestinationExposeAllyPenaltyWeight;
		}

		/// <summary>MOVE 反復合成用。自殺・罠・味方被曝の各ゲートをまとめて判定する。</summary>
		public static bool ShouldRejectMoveDestinationUnlessMate(
			ILogicSector shipSector,
			ILogicSector destination,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
			IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
			ShipLogicAgentParameters parameters,
			BeforeCache beforeCache = null,
			IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions = null)
		{
			// Short-circuit OR: the trap guard runs only if the suicide guard passes, and the
			// exposure simulation runs only if both pass.
			return SuicideMoveGuard.ShouldRejectMoveAsSuicideUnlessMate(
				shipSector,
				destination,
				gridMap,
				enemyPositions,
				parameters) ||
				TrapAvoidanceGuard.ShouldRejectMoveUnlessMate(shipSector, destination, gridMap) ||
				ShouldRejectMoveAsExposingUndefendedHigherValueAlly(
					shipSector,
					destination,
					gridMap,
					enemyPositions,
					parameters,
					beforeCache,
					ownPositions);
		}

		/// <summary>MOVE 被評価用。シミュだけを回し <see cref="Analysis"/> を返す（別 API で二度回さない）。走査はグリッド上のユニットのみ。</summary>
		public static Analysis Analyze(
			ILogicSector shipSector,
			ILogicSector destination,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
			IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
			ShipLogicAgentParameters parameters,
			BeforeCache beforeCache = null,
			IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions = null)
		{
			// Null inputs mean no rejection and no penalty.
			if (shipSector == null || destination == null || gridMap == null)
			{
				return new Analysis(false, 0);
			}

			// The move is simulated once here and passed to the overload below, so every ally is
			// judged against the same post-move grid.
			HeadlessLogicSector moved = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destination);
			Dictionary<Vector2Int, ILogicSector> gridAfter =
				SimulationGridBuilder.BuildGridAfterHypotheticalMove(
					shipSector,
					destination,
					gridMap,
					moved);
			if (gridAfter == null)
			{
				return new Analysis(false, 0);
			}

			return Analyze(
				shipSector,
				destination,
				gridMap,
				enemyPositions,
				parameters,
				moved,
				gridAfter,
				beforeCache,
				ownPositions);
		}

		/// <summary>同一シミュ済みの <paramref name="moved"/> / <paramref name="gridAfter"/> で判定（<see cref="SuicideMoveGuard"/> 直後など）。</summary>
		public static Analysis Analyze(
			ILogicSector shipSector,
			ILogicSector destination,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
			IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
			ShipLogicAgentParameters parameters,
			HeadlessLogicSector moved,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfter,
			BeforeCache beforeCache = null,
			IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions = null)
		{
			if (shipSector == null ||
				destination == null ||
				gridMap == null ||
				moved == null ||
				gridAfter == null)
			{
				return new Analysis(false, 0);
			}

			if (parameters == null)
			{
				parameters = ShipLogicAgentParameters.Default;
			}

			// With blocking off, both the hard and the soft results are skipped.
			if (!parameters.BlockLethalDestinations)
			{
				return new Analysis(false, 0);
			}

			// Below the root lookahead depth, for example inside enemy-lookahead recursion, this
			// always reports no exposure.
			if (!EnemyThreatLookahead.IsAtRootEnemyLookaheadDepth)
			{
				return new Analysis(false, 0);
			}

			// A move that mates the enemy mother is never rejected or penalised here.
			if (SuicideMoveGuard.WouldMoveDeliverCheckmateToEnemyMother(shipSector, destination, gridMap))
			{
				return new Analysis(false, 0);
			}

			// 案B: 味方（HANG／soft 両方の被曝判定）と靶はどの発生源からも同じく by に置いた zug を反映（境界で HANG がずれないように）

			Faction own = shipSector.ShipFaction;
			Vector2Int shipSource = shipSector.AxialCoords;
			Vector2Int shipDest = destination.AxialCoords;

			// The enemy table comes from the cache first, then the argument, then a rebuild from
			// the pre-move grid.
			IReadOnlyDictionary<Vector2Int, ILogicSector> enemiesBefore = beforeCache?.EnemyPositions ?? enemyPositions;
			if (enemiesBefore == null)
			{
				enemiesBefore = SimulationGridBuilder.BuildFactionPositions(
					gridMap,
					SimulationGridBuilder.OppositeFaction(own));
			}

			if (enemiesBefore == null || enemiesBefore.Count == 0)
			{
				return new Analysis(false, 0);
			}

			IReadOnlyDictionary<Vector2Int, ILogicSector> enemiesAfter = enemiesBefore;
			// When the simulated destination still holds an enemy unit other than the moved ship,
			// enemies are re-read from gridAfter. Otherwise the before table doubles as the after
			// table.
			if (gridAfter.TryGetValue(shipDest, out ILogicSector captured) &&
				captured != null &&
				captured.ShipFaction != Faction.None &&
				captured.ShipFaction != own &&
				captured.ShipInSector != ShipType.None &&
				!ReferenceEquals(captured, moved))
			{
				enemiesAfter = SimulationGridBuilder.BuildFactionPositions(
					gridAfter,
					SimulationGridBuilder.OppositeFaction(own));
			}

			// Cached own positions take precedence over the argument.
			ownPositions = beforeCache?.OwnPositions ?? ownPositions;
			if (ownPositions == null)
			{
				ownPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, own);
			}

			if (ownPositions == null || ownPositions.Count == 0)
			{
				return new Analysis(false, 0);
			}

			bool hardReject = false;
			int softMax = 0;

			// Cached path: only the after flags are evaluated and compared with the stored before
			// flags.
			if (beforeCache != null)
			{
				for (int i = 0; i < beforeCache.Allies.Count; i++)
				{
					BeforeCache.AllyEntry entry = beforeCache.Allies[i];
					ILogicSector after;
					// The mover's own entry is compared with its hypothetical copy.
					if (entry.Coords == shipSource)
					{
						after = moved;
					}
					else if (entry.Coords == shipDest ||
						!gridAfter.TryGetValue(entry.Coords, out after) ||
						after == null ||
						after.ShipFaction != own ||
						after.ShipInSector == ShipType.None ||
						after.ShipInSector == ShipType.Mother)
					{
						// Reached for an entry on the destination hex, and for allies that are
						// missing, empty, of another faction or a mother in the after grid.
						continue;
					}

					if (!AccumulateExposureDeltaCached(
						entry.HardHanging,
						entry.SoftExposed,
						after,
						gridAfter,
						enemiesAfter,
						ownPositions,
						shipSource,
						moved,
						ref hardReject,
						ref softMax))
					{
						// The first newly hard-hanging ally ends the scan, so softMax reflects
						// only the allies visited before it.
						break;
					}
				}
			}
			else
			{
				// Uncached path: both the before and the after flags of each ally are evaluated
				// here.
				foreach (KeyValuePair<Vector2Int, ILogicSector> kv in ownPositions)
				{
					ILogicSector before = ResolveOnGrid(kv.Key, kv.Value, gridMap);
					if (before == null ||
						before.ShipFaction != own ||
						before.ShipInSector == ShipType.None ||
						before.ShipInSector == ShipType.Mother)
					{
						continue;
					}

					// The mover's pre-move unit is compared with the hypothetical moved unit
					// rather than with the grid cell.
					if (kv.Key == shipSource)
					{
						if (!AccumulateExposureDelta(
							before,
							moved,
							gridMap,
							gridAfter,
							enemiesBefore,
							enemiesAfter,
							ownPositions,
							shipSource,
							moved,
							ref hardReject,
							ref softMax))
						{
							break;
						}

						continue;
					}

					// The destination key in the before table gets no comparison.
					if (kv.Key == shipDest)
					{
						continue;
					}

					if (!gridAfter.TryGetValue(kv.Key, out ILogicSector after) ||
						after == null ||
						after.ShipFaction != own ||
						after.ShipInSector == ShipType.None ||
						after.ShipInSector == ShipType.Mother)
					{
						continue;
					}

					if (!AccumulateExposureDelta(
						before,
						after,
						gridMap,
						gridAfter,
						enemiesBefore,
						enemiesAfter,
						ownPositions,
						shipSource,
						moved,
						ref hardReject,
						ref softMax))
					{
						break;
					}
				}
			}

			return new Analysis(hardReject, softMax);
		}

		/// <summary>
		/// Returns false exactly when it sets hardReject, which tells the caller to stop scanning.
		/// </summary>
		private static bool AccumulateExposureDeltaCached(
			bool hardBefore,
			bool softBefore,
			ILogicSector after,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfter,
			IReadOnlyDictionary<Vector2Int, ILogicSector> enemiesAfter,
			IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
			Vector2Int moverSource,
			ILogicSector moved,
			ref bool hardReject,
			ref int softMax)
		{
			if (after == null)
			{
				return true;
			}

			EvaluateExposureFlags(
				after,
				gridAfter,
				enemiesAfter,
				ownPositions,
				moverSource,
				moved,
				out bool hardAfter,
				out bool softAfter);

			// Only a change from not hanging to hanging rejects; an ally that was already hanging
			// before the move does not.
			if (!hardBefore && hardAfter)
			{
				hardReject = true;
				return false;
			}

			// Soft counts only newly exposed allies and keeps the largest value. Example: newly
			// exposed allies worth 30 and 70 leave softMax at 70.
			if (softAfter && !softBefore)
			{
				int iv = GetBaseInternalValue(after);
				if (iv > softMax)
				{
					softMax = iv;
				}
			}

			return true;
		}

		/// <summary>
		/// Makes the same decision as the cached variant, but computes the before flags itself on
		/// the pre-move grid with no mover substitution.
		/// </summary>
		private static bool AccumulateExposureDelta(
			ILogicSector before,
			ILogicSector after,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridBefore,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfter,
			IReadOnlyDictionary<Vector2Int, ILogicSector> enemiesBefore,
			IReadOnlyDictionary<Vector2Int, ILogicSector> enemiesAfter,
			IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
			Vector2Int moverSource,
			ILogicSector moved,
			ref bool hardReject,
			ref int softMax)
		{
			if (before == null || after == null)
			{
				return true;
			}

			EvaluateExposureFlags(
				before,
				gridBefore,
				enemiesBefore,
				ownPositions,
				default,
				null,
				out bool hardBefore,
				out bool softBefore);

			EvaluateExposureFlags(
				after,
				gridAfter,
				enemiesAfter,
				ownPositions,
				moverSource,
				moved,
				out bool hardAfter,
				out bool softAfter);

			if (!hardBefore && hardAfter)
			{
				hardReject = true;
				return false;
			}

			if (softAfter && !softBefore)
			{
				int iv = GetBaseInternalValue(after);
				if (iv > softMax)
				{
					softMax = iv;
				}
			}

			return true;
		}

		/// <summary>
		/// Hard プレデ: ally に対し、enemy が CertainKill から、味方を完防できない（untouched）。
		/// soft からも分けて、同じ untouched からは softExposed を加えない。
		/// </summary>
		private static void EvaluateExposureFlags(
			ILogicSector ally,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
			IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
			IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
			Vector2Int? moverSource,
			ILogicSector moved,
			out bool hardHanging,
			out bool softExposed)
		{
			hardHanging = false;
			softExposed = false;
			if (ally == null || gridMap == null || enemyPositions == null)
			{
				return;
			}

			// Allies with zero or unknown value are never flagged.
			int allyIv = GetBaseInternalValue(ally);
			if (allyIv <= 0)
			{
				return;
			}

			// seenHit records that at least one enemy can certainly kill the ally.
			bool seenHit = false;
			foreach (ILogicSector enemy in EnumerateOnGrid(enemyPositions, gridMap))
			{
				int enemyIv = GetBaseInternalValue(enemy);
				bool allyWorthAtLeastEnemy = allyIv >= enemyIv;
				// Enemies worth no more than the ally are always tested. A more valuable enemy is
				// tested only until the first hit, since it can only set soft. Example: ally 50
				// and a killing enemy of 80 set seenHit only; ally 50 and an undefended killing
				// enemy of 30 set hard.
				if (allyWorthAtLeastEnemy || !seenHit)
				{
					if (!CanCertainKillFrom(enemy, ally, gridMap))
					{
						continue;
					}

					seenHit = true;
					if (allyWorthAtLeastEnemy &&
						!IsAllyDefendedAgainstAttacker(
							ally,
							enemy,
							gridMap,
							ownPositions,
							moverSource,
							moved))
					{
						// Hard overrides soft, and the scan ends at the first such enemy.
						hardHanging = true;
						softExposed = false;
						return;
					}
				}
			}

			// Soft when some enemy can kill the ally but no undefended attacker worth no more than
			// it was found.
			softExposed = seenHit;
		}

		/// <summary>
		/// 味方被覆の優先: その同じ靶 T に対する、（子）CertainKill を返せる自軍。
		/// </summary>
		private static bool IsAllyDefendedAgainstAttacker(
			ILogicSector ally,
			ILogicSector attacker,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
			IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
			Vector2Int? moverSource = null,
			ILogicSector moved = null)
		{
			if (ally == null || attacker == null || gridMap == null)
			{
				return false;
			}

			// The ally counts as defended if another own unit can certainly kill the attacker in
			// turn.
			Vector2Int allyCoords = ally.AxialCoords;
			if (ownPositions != null)
			{
				foreach (KeyValuePair<Vector2Int, ILogicSector> kv in ownPositions)
				{
					if (kv.Key == allyCoords)
					{
						continue;
					}

					ILogicSector defender;
					// At the mover's source key the hypothetical moved unit replaces whatever the
					// grid holds at that key.
					if (moverSource.HasValue && kv.Key == moverSource.Value)
					{
						defender = moved;
					}
					else if (!gridMap.TryGetValue(kv.Key, out defender) ||
						defender == null ||
						defender.ShipInSector == ShipType.None)
					{
						continue;
					}

					// The moved unit skipped the lookup filters, so it is rechecked here. This
					// also rejects any defender standing on the ally's own coordinates.
					if (defender == null ||
						defender.ShipInSector == ShipType.None ||
						defender.AxialCoords == allyCoords)
					{
						continue;
					}

					if (CanCertainKillFrom(defender, attacker, gridMap))
					{
						return true;
					}
				}

				// When an own-positions table is given, only its keys are considered.
				return false;
			}

			// Without a table, any same-faction unit on the grid except the ally counts.
			Faction own = ally.ShipFaction;
			foreach (KeyValuePair<Vector2Int, ILogicSector> kv in gridMap)
			{
				ILogicSector defender = kv.Value;
				if (defender == null ||
					defender.ShipFaction != own ||
					defender.ShipInSector == ShipType.None ||
					kv.Key == allyCoords)
				{
					continue;
				}

				if (CanCertainKillFrom(defender, attacker, gridMap))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// 攻め手が、グリッド上のその靶（遷移含む状態）を「取れる」＝ CertainKill 相当で照合する。
		/// </summary>
		private static bool CanCertainKillFrom(
			ILogicSector attacker,
			ILogicSector target,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
		{
			if (attacker == null ||
				target == null ||
				gridMap == null)
			{
				return false;
			}

			// No attack path means no kill, whatever the values.
			if (!MotherDefenseEvaluator.IsSectorAttackableFrom(attacker, target, gridMap))
			{
				return false;
			}

			// Direct certain-kill test with no formation bonus.
			if (AttackScoring.IsCertainKillTarget(attacker, target, gridMap, formationAttackBonus: 0))
			{
				return true;
			}

			// Otherwise asks whether the target would die next turn with this attacker as the only
			// enemy, so no other enemy contributes.
			Dictionary<Vector2Int, ILogicSector> onlyAttacker = new Dictionary<Vector2Int, ILogicSector>
			{
				[attacker.AxialCoords] = attacker
			};
			return EnemyThreatLookahead.WouldBeDestroyedByEnemyNextTurnOnGrid(
				target,
				gridMap,
				onlyAttacker);
		}

		/// <summary>グリッド上に現存するユニットを返す（無ければ fallback）。</summary>
		private static ILogicSector ResolveOnGrid(
			Vector2Int coords,
			ILogicSector fallback,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
		{
			// Prefers the grid's current occupant, so a stale table entry is replaced. The table
			// value is returned when the cell is missing or empty.
			if (gridMap != null && gridMap.TryGetValue(coords, out ILogicSector s) &&
				s != null && s.ShipInSector != ShipType.None)
			{
				return s;
			}

			return fallback;
		}

		/// <summary>位置表の各ユニットを、グリッド上に現存すればそちらで返す。</summary>
		private static IEnumerable<ILogicSector> EnumerateOnGrid(
			IReadOnlyDictionary<Vector2Int, ILogicSector> positions,
			IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
		{
			foreach (KeyValuePair<Vector2Int, ILogicSector> kv in positions)
			{
				if (kv.Value == null || kv.Value.ShipInSector == ShipType.None)
				{
					continue;
				}

				// When the grid cell is missing or empty, the table's own unit is still yielded.
				if (gridMap.TryGetValue(kv.Key, out ILogicSector sNow) &&
					sNow != null && sNow.ShipInSector != ShipType.None)
				{
					yield return sNow;
				}
				else
				{
					yield return kv.Value;
				}
			}
		}

		private static int GetBaseInternalValue(ILogicSector sector)
		{
			// Null sectors and sectors without ship data count as value zero.
			if (sector == null || !sector.GetShipData(out ShipData data))
			{
				return 0;
			}

			return data.internalValue;
		}

	}
}
