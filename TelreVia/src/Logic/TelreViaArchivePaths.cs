/*
 * Builds and searches the on-disk archive tree under the user profile. The tree has a root folder,
 * a folder per day, a timestamped folder per batch run, and numbered game files inside each batch.
 * CreateBatchDirectory makes a new batch folder from a sanitized event label and the local time.
 * FindLatestBatchDirectory scans the tree for the batch with the newest .spgn activity.
 * GameFileName and SanitizeFileToken produce names that are valid on the file system.
 */
using System;
using System.IO;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Persistent PGN archive layout under the user profile.
    /// Example: <c>~/TelreVia-Archive/2026-05-21/RedChaos-AvoidBlue-120000/g0001.spgn</c>
    /// </summary>
    public static class TelreViaArchivePaths
    {
        /// <summary>
        /// Recomputed on each access from the user profile folder.
        /// </summary>
        public static string DefaultDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "TelreVia-Archive");

        public static string CreateBatchDirectory(string eventLabel, DateTime? now = null)
        {
            // The optional now parameter lets callers fix the timestamp; otherwise local time is
            // used.
            DateTime at = now ?? DateTime.Now;
            string safeEvent = SanitizeFileToken(string.IsNullOrWhiteSpace(eventLabel) ? "batch" : eventLabel);
            string day = at.ToString("yyyy-MM-dd");
            string time = at.ToString("HHmmss");
            // For example, label "Red Chaos" at 12:00:00 gives a batch folder "Red-Chaos-120000"
            // inside that day's folder.
            string dir = Path.Combine(DefaultDirectory, day, safeEvent + "-" + time);
            // Creates missing parent folders too, and does not fail if the folder exists; two
            // calls in the same second with the same label return the same folder.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Most recently written batch folder that contains at least one <c>.spgn</c>.</summary>
        public static string FindLatestBatchDirectory()
        {
            string root = DefaultDirectory;
            // Returns null when the archive root has never been created.
            if (!Directory.Exists(root))
            {
                return null;
            }

            string best = null;
            DateTime bestTime = DateTime.MinValue;

            // Scans exactly two levels, root/day/batch; files placed anywhere else are not
            // considered.
            foreach (string dayDir in Directory.GetDirectories(root))
            {
                foreach (string batchDir in Directory.GetDirectories(dayDir))
                {
                    string[] files = Directory.GetFiles(batchDir, "*.spgn");
                    if (files == null || files.Length == 0)
                    {
                        continue;
                    }

                    // A batch's time is the latest of its folder write time and each .spgn file's
                    // write time, all in UTC.
                    DateTime t = Directory.GetLastWriteTimeUtc(batchDir);
                    for (int i = 0; i < files.Length; i++)
                    {
                        DateTime ft = File.GetLastWriteTimeUtc(files[i]);
                        if (ft > t)
                        {
                            t = ft;
                        }
                    }

                    // On equal times the first batch found is kept.
                    if (best == null || t > bestTime)
                    {
                        best = batchDir;
                        bestTime = t;
                    }
                }
            }

            return best;
        }

        public static string GameFileName(int gameIndex1Based)
        {
            // Indices below 1 are clamped to 1; for example, 7 gives "g0007.spgn" and 0 gives
            // "g0001.spgn", while values above 9999 simply use more digits.
            int n = Math.Max(1, gameIndex1Based);
            return string.Format("g{0:D4}.spgn", n);
        }

        public static string SanitizeFileToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                // Null or empty input becomes "batch".
                return "batch";
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            char[] outChars = new char[token.Length];
            for (int i = 0; i < token.Length; i++)
            {
                char c = token[i];
                // Spaces and any platform-invalid file-name character become '-', and the length
                // is kept; for example, "Red Chaos" becomes "Red-Chaos".
                bool bad = c == ' ';
                if (!bad)
                {
                    for (int j = 0; j < invalid.Length; j++)
                    {
                        if (c == invalid[j])
                        {
                            bad = true;
                            break;
                        }
                    }
                }

                outChars[i] = bad ? '-' : c;
            }

            return new string(outChars);
        }
    }
}
