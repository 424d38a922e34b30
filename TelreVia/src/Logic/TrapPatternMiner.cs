/*
 * Mines recurring move patterns from a directory of .spgn game records and builds a text report of
 * them. AnalyzeDirectory parses each file in ordinal name order and passes every decided game to
 * two miners. The miners aggregate candidates by string key in separate dictionaries, and
 * FilterAndSort then keeps those seen at least MinSupport times. Avoid candidates capture the
 * loser's move just before its first qualifying Flagship or Destroyer loss; Apply candidates
 * capture the winner's last few moves before a mate or Mother capture. WriteReportToTemp renders a
 * Report into a timestamped file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using TelreVia.Planet;
using TelreVia.Ship;

namespace TelreVia.Logic
{
	public static class TrapPatternMiner
	{
		/// <summary>
		/// Minimum Seen count a candidate needs to appear in the report.
		/// </summary>
		public const int MinSupport = 3;
		/// <summary>
		/// Sets the apply window to WindowVictimPlies + 2 winner plies, which is three with the
		/// current value.
		/// </summary>
		public const int WindowVictimPlies = 1;

		/// <summary>
		/// Returns an empty report when the directory is blank or missing. Files are sorted
		/// ordinally so results and example lists do not depend on file system enumeration order.
		/// Files that fail to parse are skipped and are not counted in GamesParsed.
		/// </summary>
		public static Report AnalyzeDirectory(string batchDirectory)
		{
			Report report = new Report { BatchDirectory = batchDirectory ?? string.Empty };
			if (string.IsNullOrWhiteSpace(batchDirectory) || !Directory.Exists(batchDirectory))
				return report;

			string[] spgnFiles = Directory.GetFiles(batchDirectory, "*.spgn");
			Array.Sort(spgnFiles, StringComparer.Ordinal);
			Dictionary<string, TrapPatternCandidate> avoidAgg = new Dictionary<string, TrapPatternCandidate>(StringComparer.Ordinal);
			Dictionary<string, TrapPatternCandidate> applyAgg = new Dictionary<string, TrapPatternCandidate>(StringComparer.Ordinal);

			for (int i = 0; i < spgnFiles.Length; i++)
			{
				TelreViaPgnGame game;
				try { game = TelreViaPgnParser.ParseFile(spgnFiles[i]); }
				catch { continue; }

				report.GamesParsed++;
				string fileName = Path.GetFileName(spgnFiles[i]);
				MineAvoidFromGame(game, fileName, avoidAgg);
				MineApplyFromGame(game, fileName, applyAgg);
			}

			report.Avoid.AddRange(FilterAndSort(avoidAgg, "avoid"));
			report.Apply.AddRange(FilterAndSort(applyAgg, "apply"));
			return report;
		}

		/// <summary>
		/// Writes the report to a temp folder under the user profile, creating it if needed, and
		/// returns the path. The name joins the sanitized label (default trap-mine) with a local
		/// timestamp to the second, so two writes with the same label in one second target the same
		/// file.
		/// </summary>
		public static string WriteReportToTemp(Report report, string label = null)
		{
			if (report == null)
				report = new Report();

			string tempRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "temp");
			Directory.CreateDirectory(tempRoot);
			string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
			string safeLabel = TelreViaArchivePaths.SanitizeFileToken(string.IsNullOrWhiteSpace(label) ? "trap-mine" : label);
			string path = Path.Combine(tempRoot, $"TrapBook-mine-{safeLabel}-{stamp}.txt");
			File.WriteAllText(path, report.BuildText(), Encoding.UTF8);
			return path;
		}

		/// <summary>
		/// Records at most one avoid candidate per decided game: the first capture of the loser's
		/// Flagship or Destroyer that has an earlier loser ply. The capturer is the side to move at
		/// the capture ply, so the victim is the other side. A key such as
		/// loseDestroyer:byFlagship:1,0|prev:Flagship:0,-1 gets the Id
		/// avoid-flagship-0m1-hangdestroyer.
		/// </summary>
		private static void MineAvoidFromGame(TelreViaPgnGame game, string fileName, Dictionary<string, TrapPatternCandidate> agg)
		{
			if (game.Winner == null)
				return;

			Faction loser = game.Winner == Faction.Blue ? Faction.Red : Faction.Blue;
			for (int ply = 0; ply < game.Plies.Count; ply++)
			{
				TelreViaPgnPly victimAction = game.Plies[ply];
				if (!victimAction.IsCapture)
					continue;

				if (victimAction.CapturedType != ShipType.Flagship && victimAction.CapturedType != ShipType.Destroyer)
					continue;

				Faction victimFaction = game.SideToMoveAtPly(ply) == Faction.Red ? Faction.Blue : Faction.Red;
				if (victimFaction != loser)
					continue;

				// Walks back to the loser's most recent move before the capture; a capture with
				// none is passed over and the scan continues.
				int previousVictimPly = -1;
				for (int back = ply - 1; back >= 0; back--)
				{
					if (game.SideToMoveAtPly(back) == victimFaction)
					{
						previousVictimPly = back;
						break;
					}
				}

				if (previousVictimPly < 0)
					continue;

				TelreViaPgnPly previousAction = game.Plies[previousVictimPly];
				Vector2Int prevDelta = previousAction.Delta;
				TelreViaPgnPly hangingCapture = victimAction;
				string key =
					$"lose{hangingCapture.CapturedType}:by{hangingCapture.ActorType}:{hangingCapture.Delta.x},{hangingCapture.Delta.y}" +
					$"|prev:{previousAction.ActorType}:{prevDelta.x},{prevDelta.y}";

				if (!agg.TryGetValue(key, out TrapPatternCandidate candidate))
				{
					candidate = new TrapPatternCandidate
					{
						Id = "avoid-" + previousAction.ActorType.ToString().ToLowerInvariant() +
							"-" + Norm(prevDelta.x) + Norm(prevDelta.y) +
							"-hang" + hangingCapture.CapturedType.ToString().ToLowerInvariant(),
						Mode = "avoid",
						Key = key,
						ActorType = previousAction.ActorType.ToString(),
						Dq = prevDelta.x,
						Dr = prevDelta.y,
						Notes = $"Prima perdita {hangingCapture.CapturedType} del perdente: " +
							$"dopo {previousAction.ActorType} Δ({prevDelta.x},{prevDelta.y}) cattura da {hangingCapture.ActorType}."
					};
					agg[key] = candidate;
				}

				// Each occurrence counts as both seen and bad; Examples keeps up to three distinct
				// file names.
				candidate.Seen++;
				candidate.BadOutcomes++;
				if (candidate.Examples.Count < 3 && !candidate.Examples.Contains(fileName))
					candidate.Examples.Add(fileName);
				break;
			}
		}

		/// <summary>
		/// Records one apply candidate per decided game that has a Mate-flagged ply or a Mother
		/// capture, keyed on the winner's plies leading up to the first such ply.
		/// </summary>
		private static void MineApplyFromGame(TelreViaPgnGame game, string fileName, Dictionary<string, TrapPatternCandidate> agg)
		{
			if (game.Winner == null)
				return;

			Faction winner = game.Winner.Value;
			int mateOrKill = -1;
			for (int i = 0; i < game.Plies.Count; i++)
			{
				TelreViaPgnPly ply = game.Plies[i];
				if ((ply.Flags & TelreViaPgnPlyFlags.Mate) != 0 ||
					(ply.IsCapture && ply.CapturedType == ShipType.Mother))
				{
					mateOrKill = i;
					break;
				}
			}

			if (mateOrKill < 0)
				return;

			List<TelreViaPgnPly> sequence = new List<TelreViaPgnPly>();
			// Walks backwards collecting up to three winner plies. A Mate-flagged final ply is
			// left out, while a Mother-capturing one is kept. For example, winner moves at 6, 8,
			// 10 and 12 with a mate at 12 give plies 6, 8 and 10 after the reverse.
			for (int i = mateOrKill; i >= 0 && sequence.Count < WindowVictimPlies + 2; i--)
			{
				if (game.SideToMoveAtPly(i) != winner)
					continue;

				TelreViaPgnPly ply = game.Plies[i];
				if (i == mateOrKill && (ply.Flags & TelreViaPgnPlyFlags.Mate) != 0)
					continue;

				sequence.Add(ply);
			}

			if (sequence.Count == 0)
				return;

			// Back in game order, the tail is the winner's ply closest to the mate or kill, and it
			// supplies the Id, actor and delta.
			sequence.Reverse();
			TelreViaPgnPly tail = sequence[sequence.Count - 1];
			Vector2Int tailDelta = tail.Delta;
			List<string> actors = new List<string>();
			for (int i = 0; i < sequence.Count; i++)
			{
				TelreViaPgnPly ply = sequence[i];
				actors.Add($"{ply.ActorType}:{ply.Delta.x},{ply.Delta.y}");
			}

			string key = "win:" + string.Join("|", actors);
			if (!agg.TryGetValue(key, out TrapPatternCandidate candidate))
			{
				candidate = new TrapPatternCandidate
				{
					Id = "apply-" + tail.ActorType.ToString().ToLowerInvariant() +
						"-" + Norm(tailDelta.x) + Norm(tailDelta.y),
					Mode = "apply",
					Key = key,
					ActorType = tail.ActorType.ToString(),
					Dq = tailDelta.x,
					Dr = tailDelta.y,
					Notes = "Sequenza corta del vincitore verso mate/kill Mother (candidato Apply)."
				};
				agg[key] = candidate;
			}

			candidate.Seen++;
			candidate.GoodOutcomes++;
			if (candidate.Examples.Count < 3 && !candidate.Examples.Contains(fileName))
				candidate.Examples.Add(fileName);
		}

		/// <summary>
		/// Keeps candidates seen at least MinSupport times, stamps them with the given mode, and
		/// sorts them by Seen descending, then by Id ordinally so ties keep a fixed order.
		/// </summary>
		private static List<TrapPatternCandidate> FilterAndSort(Dictionary<string, TrapPatternCandidate> agg, string mode)
		{
			List<TrapPatternCandidate> list = new List<TrapPatternCandidate>();
			foreach (KeyValuePair<string, TrapPatternCandidate> pair in agg)
			{
				TrapPatternCandidate candidate = pair.Value;
				if (candidate.Seen < MinSupport)
					continue;

				candidate.Mode = mode;
				list.Add(candidate);
			}

			list.Sort(delegate(TrapPatternCandidate a, TrapPatternCandidate b)
			{
				int cmp = b.Seen.CompareTo(a.Seen);
				if (cmp != 0)
					return cmp;
				return string.CompareOrdinal(a.Id, b.Id);
			});
			return list;
		}

		/// <summary>
		/// Renders a delta component for Ids, writing negatives with an m prefix: -2 becomes m2, 3
		/// stays 3.
		/// </summary>
		private static string Norm(int v)
		{
			if (v < 0)
				return "m" + (-v).ToString();
			return v.ToString();
		}

		/// <summary>
		/// Result of a mining run: the scanned directory, the number of parsed games, and the
		/// filtered avoid and apply candidates.
		/// </summary>
		public sealed class Report
		{
			public string BatchDirectory;
			public int GamesParsed;
			public readonly List<TrapPatternCandidate> Avoid = new List<TrapPatternCandidate>();
			public readonly List<TrapPatternCandidate> Apply = new List<TrapPatternCandidate>();

			/// <summary>
			/// Lays out a header line, the game count, then each candidate list under its own
			/// heading.
			/// </summary>
			public string BuildText()
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendLine("TrapPatternMiner batch=" + BatchDirectory);
				sb.AppendLine($"games={GamesParsed}");
				sb.AppendLine();
				sb.AppendLine("=== AVOID candidates (trusted=false) ===");
				AppendCandidates(sb, Avoid);
				sb.AppendLine();
				sb.AppendLine("=== APPLY candidates (trusted=false) ===");
				AppendCandidates(sb, Apply);
				return sb.ToString();
			}

			private static void AppendCandidates(StringBuilder sb, List<TrapPatternCandidate> list)
			{
				for (int i = 0; i < list.Count; i++)
				{
					TrapPatternCandidate candidate = list[i];
					sb.AppendLine($"{candidate.Id} seen={candidate.Seen} bad={candidate.BadOutcomes} good={candidate.GoodOutcomes} " +
						$"actor={candidate.ActorType} d=({candidate.Dq},{candidate.Dr}) key={candidate.Key}");
					sb.AppendLine("  notes: " + candidate.Notes);
					if (candidate.Examples.Count > 0)
						sb.AppendLine("  examples: " + string.Join(", ", candidate.Examples));
				}
			}
		}
	}
}
