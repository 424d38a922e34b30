using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace TelreVia.Tests
{
    /// <summary>
    /// One run of the Player (Player.dll next to the tests) as a child process: a fresh HOME, the
    /// command script on stdin (then closed), stdout back. Dispose deletes the HOME folder.
    /// </summary>
    internal sealed class PlayerRun : IDisposable
    {
        /// <summary>The splash ends by itself after ~4 s; then Home, then Play opens the board.</summary>
        public const string OpenBoard = "wait 4.5\nbutton Btn_PlayGame\nwait 1\n";

        public string Output { get; private set; }
        public string Home { get; }
        public int ExitCode { get; private set; }

        private PlayerRun(string home) => Home = home;

        public static PlayerRun Start(string script, string args = "", int timeoutSeconds = 120)
        {
            string home = Path.Combine(Path.GetTempPath(), "telrevia-player-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            var run = new PlayerRun(home);
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (string a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) info.ArgumentList.Add(a);
            info.Environment["HOME"] = home;
            info.Environment["USERPROFILE"] = home;

            var output = new StringBuilder();
            using (var process = new Process { StartInfo = info })
            {
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine("stderr: " + e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                try
                {
                    process.StandardInput.Write(script.Replace("\r", ""));
                    process.StandardInput.Close();
                }
                catch (IOException) { } // the Player ended before reading all of it (quit)
                if (!process.WaitForExit(timeoutSeconds * 1000))
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit();
                    lock (output) run.Output = output.ToString();
                    run.Dispose();
                    throw new TimeoutException($"Player did not end within {timeoutSeconds} s:\n{Tail(run.Output)}");
                }
                process.WaitForExit(); // drains the output readers
                run.ExitCode = process.ExitCode;
            }
            lock (output) run.Output = output.ToString();
            return run;
        }

        /// <summary>The text each `screen` command printed, in order.</summary>
        public List<string> Screens()
        {
            var screens = new List<string>();
            foreach (string block in Output.Split("> screen\n").Skip(1))
            {
                int next = block.IndexOf("\n> ", StringComparison.Ordinal);
                screens.Add(next < 0 ? block : block.Substring(0, next + 1));
            }
            return screens;
        }

        public string LastScreen => Screens().Last();

        /// <summary>What stdout printed after the echo of the command that starts with prefix.</summary>
        public string After(string commandPrefix)
        {
            int i = Output.IndexOf("> " + commandPrefix, StringComparison.Ordinal);
            Assert.True(i >= 0, "command not run: " + commandPrefix);
            return Output.Substring(i);
        }

        /// <summary>The "sector …" line of q,r on a screen, or null.</summary>
        public static string SectorLine(string screen, int q, int r) =>
            screen.Split('\n').FirstOrDefault(l => l.StartsWith("sector ") && l.Contains($" ({q},{r}) "));

        /// <summary>"Red Drone" etc. on q,r, or null when the sector holds no ship.</summary>
        public static string ShipAt(string screen, int q, int r)
        {
            string line = SectorLine(screen, q, r);
            Match m = line == null ? Match.Empty : Regex.Match(line, @": (Red|Blue) (\w+)");
            return m.Success ? m.Groups[1].Value + " " + m.Groups[2].Value : null;
        }

        /// <summary>The text shown by the object at path (e.g. GameUI/PanelRed/ShipTitle), or null.</summary>
        public static string Text(string screen, string path)
        {
            Match m = Regex.Match(screen, "^text " + Regex.Escape(path) + "(?: #[0-9A-F]{6})?: (.*)$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : null;
        }

        public static float CameraSize(string screen) =>
            float.Parse(Regex.Match(screen, @"^camera \S+ size=(-?[0-9.]+)", RegexOptions.Multiline).Groups[1].Value,
                System.Globalization.CultureInfo.InvariantCulture);

        public static float CameraX(string screen) =>
            float.Parse(Regex.Match(screen, @"^camera .* at \((-?[0-9.]+),", RegexOptions.Multiline).Groups[1].Value,
                System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A GameTexts entry as shipped with the game (column en or it), "\n" kept as the screen shows it.</summary>
        public static string GameText(string key, string locale = "en")
        {
            string[] rows = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Localization", "GameTexts.tsv"));
            int column = Array.IndexOf(rows[0].Split('\t'), locale);
            string row = rows.First(l => l.StartsWith(key + "\t", StringComparison.Ordinal));
            return row.Split('\t')[column].Replace("\\n", " | ");
        }

        public string Fail(string what) => what + "\n--- Player output (tail) ---\n" + Tail(Output);

        private static string Tail(string text) => text.Length <= 6000 ? text : text.Substring(text.Length - 6000);

        public void Dispose()
        {
            try { Directory.Delete(Home, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
