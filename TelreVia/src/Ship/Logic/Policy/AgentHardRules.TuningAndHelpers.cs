/*
 * Holds tuning limits and switches for AgentHardRules as public static fields, a null-safe
 * non-empty check, two hex neighbour offset tables and a struct that keeps the best candidate
 * destination under one of three orderings.
 */
using System.Collections.Generic;
using TelreVia.Logic;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
	/// <summary>
	/// Fixed hard rules for selecting and executing ship actions.
	/// </summary>
	public static partial class AgentHardRules
	{
		/// <summary>
		/// False for a null list as well as an empty one, so callers need no separate null check.
		/// </summary>
		private static bool HasAny(IReadOnlyList<ILogicSector> list)
		{
			return list != null && list.Count > 0;
		}

		/// <summary>
		/// The six axial steps to adjacent hexes, listed in rotational order around the centre.
		/// </summary>
		private static readonly Vector2Int[] AssemblingHexNeighbors =
		{
			new Vector2Int(1, 0),
			new Vector2Int(1, -1),
			new Vector2Int(0, -1),
			new Vector2Int(-1, 0),
			new Vector2Int(-1, 1),
			new Vector2Int(0, 1),
		};

		/// <summary>
		/// These fields are mutable statics, so any assignment changes behaviour for every later
		/// caller in the process.
		/// </summary>
		public static int MaxMinimaxDepth = 3;
		public static int MaxMinimaxMs = 5000;
		public static int MaxMinimaxMsNonFinale = 2000;
		public static int MateCandidateHexRadius = 5;
		public static int ProgressEvalThreshold = 300;
		public static bool EnableMateHunterPrefilter = true;
		public static bool EnableMateNoEscortGate = true;
		public static bool EnableMateLethalExecutorOnly = true;

		private static readonly Vector2Int[] OpeningHexNeighbors =
		{
			new Vector2Int(1, 0),
			new Vector2Int(1, -1),
			new Vector2Int(0, -1),
			new Vector2Int(-1, 0),
			new Vector2Int(-1, 1),
			new Vector2Int(0, 1),
		};

		private struct MateProgressMoveBest
		{
			public ILogicSector Destination;
			public int Distance;
			public int EscapeCut;
			public int Setup;
			public int EscortApproach;

			/// <summary>
			/// Distance starts at the current distance, so a destination has to be strictly closer
			/// to win on distance. The score fields start at int.MinValue, so any real score beats
			/// them.
			/// </summary>
			public static MateProgressMoveBest Create(int currentDistance)
			{
				return new MateProgressMoveBest
				{
					Destination = null,
					Distance = currentDistance,
					EscapeCut = int.MinValue,
					Setup = int.MinValue,
					EscortApproach = int.MinValue
				};
			}

			/// <summary>
			/// Replaces every stored field when the candidate is preferred. With both flags set it
			/// compares escape cut, then setup, then escort approach, then shorter distance. With
			/// only requireEscapeCut it skips escort approach. Otherwise it compares shorter
			/// distance and breaks ties by escape cut. Example: a stored best of (cut 2, setup 5)
			/// loses to (cut 2, setup 6) at any distance.
			/// </summary>
			public void Consider(
				ILogicSector destination,
				int destinationDistance,
				int escapeCut,
				int setupScore,
				int escortApproach,
				bool requireEscapeCut,
				bool hasBlockingEscort)
			{
				bool prefer;
				if (requireEscapeCut && hasBlockingEscort)
				{
					prefer = escapeCut > EscapeCut ||
						escapeCut == EscapeCut && setupScore > Setup ||
						escapeCut == EscapeCut && setupScore == Setup && escortApproach > EscortApproach ||
						escapeCut == EscapeCut && setupScore == Setup && escortApproach == EscortApproach &&
						destinationDistance < Distance;
				}
				else if (requireEscapeCut)
				{
					prefer = escapeCut > EscapeCut ||
						escapeCut == EscapeCut && setupScore > Setup ||
						escapeCut == EscapeCut && setupScore == Setup && destinationDistance < Distance;
				}
				else
				{
					prefer = destinationDistance < Distance ||
						destinationDistance == Distance && escapeCut > EscapeCut;
				}

				// An exact tie keeps the earlier candidate.
				if (!prefer)
				{
					return;
				}

				Distance = destinationDistance;
				EscapeCut = escapeCut;
				Setup = setupScore;
				EscortApproach = escortApproach;
				Destination = destination;
			}
		}
	}
}
