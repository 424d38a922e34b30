/*
 * Checks the game's Ollama integration against a local OllamaServer process that the tests launch
 * with dotnet on a free loopback port. The server logs each request together with the action index
 * it returned. One test calls the chat and generate clients directly, drives their coroutines by
 * hand, and checks that each parsed reply equals the index in the server log. The Player tests run
 * Blue on Ollama and compare its output with the legal-action list rebuilt on an identically
 * seeded board; with no server listening, they check the fallback to HeadlessAiTurnSolver instead.
 * Each test starts and disposes its own server, so log lines never carry over between tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using TelreVia.Logic;
using TelreVia.OllamaAI;
using TelreVia.Ship;
using Xunit;
using static TelreVia.Tests.PlayerRun;

namespace TelreVia.Tests
{
    /// <summary>
    /// J22 / H10: the game's Ollama clients and the Player's Ollama side against the stand-in
    /// server (stubs/OllamaServer, built with the solution) on a free loopback port.
    /// </summary>
    public class OllamaTests
    {
        /// <summary>
        /// Binds a listener to port 0 so the OS assigns an unused loopback port, reads that port
        /// and releases it. The port is then used by the server, or, in the fallback test, left
        /// with nothing listening.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs a coroutine outside the engine: each yielded AsyncOperation is waited until done.</summary>
        private static void Drive(IEnumerator routine)
        {
            // Each nested enumerator is pushed onto the stack and runs to completion before its
            // parent resumes, as nested coroutines do. Any other yielded value just advances on
            // the next pass.
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            // A single clock spans the whole routine, so the 30-second limit covers all of its
            // requests together.
            var clock = Stopwatch.StartNew();
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
                else if (top.Current is UnityEngine.AsyncOperation op)
                    while (!op.isDone)
                    {
                        Assert.True(clock.Elapsed.TotalSeconds < 30, "request still pending after 30 s");
                        Thread.Sleep(5);
                    }
            }
        }

        [Fact]
        public void H10_ChatAndGenerateRequests_GetTheServersIndex()
        {
            using var server = OllamaServer.Start(FreePort());
            MatchManager match = HeadlessBoardFactory.CreateStandard(layoutSeed: 7).Match;
            // Both endpoints point at the same server. The client timeout of 20 seconds is below
            // Drive's 30-second limit.
            var settings = new OllamaAiSettings { chatEndpointUrl = server.Url + "/api/chat", endpointUrl = server.Url + "/api/generate", timeoutSeconds = 20f };
            string reply = null, error = null;

            // Build returns the turn message and, through the out parameter, the numbered list of
            // legal actions that a reply index refers to.
            string turn = OllamaTurnMessageBuilder.Build(match, Faction.Red, 0, out List<OllamaLegalAction> chatActions);
            var history = new List<OllamaChatMessage> { OllamaChatMessage.System(OllamaSystemPromptBuilder.Build("Red")), OllamaChatMessage.User(turn) };
            Drive(OllamaChatClient.SendChatRequest(settings, history, r => reply = r, e => error = e));
            Assert.True(error == null, "chat: " + error);
            // TryParseIndex must find an index below chatActions.Count.
            Assert.True(OllamaMoveParser.TryParseIndex(reply, chatActions.Count, out int index), "chat reply: " + reply);
            // Answer blocks until the server has logged its reply to the chat POST, then returns
            // the index it sent.
            Assert.Equal(server.Answer("POST /api/chat"), index);

            // The reply is cleared so a leftover chat reply cannot satisfy the generate check. The
            // error is already null, as asserted above.
            reply = null;
            string prompt = OllamaPromptBuilder.Build(match, Faction.Red, out List<OllamaLegalAction> actions);
            Drive(OllamaClient.SendRequest(settings, prompt, r => reply = r, e => error = e));
            Assert.True(error == null, "generate: " + error);
            Assert.True(OllamaMoveParser.TryParseIndex(reply, actions.Count, out index), "generate reply: " + reply);
            Assert.Equal(server.Answer("POST /api/generate"), index);
        }

        [Fact]
        public void J22_OllamaSide_PlaysTheServersMove()
        {
            using var server = OllamaServer.Start(FreePort());
            using PlayerRun run = Start(OpenBoard + "click 0,-6\nclick 0,-5\nwait 120\nscreen\n", $"--seed 7 --ollama blue --ollama-url {server.Url}/api/chat");
            // n is the index the server returned to the Player's chat request.
            int n = server.Answer("POST /api/chat");
            // The list the server numbered: Blue's legal actions after Red's 0,-6 → 0,-5 on the same seeded board.
            HeadlessBoardFactory.Board board = HeadlessBoardFactory.CreateStandard(layoutSeed: 7);
            // These two clicks replay Red's scripted move 0,-6 → 0,-5, so Blue's legal actions
            // here match the ones the Player sent.
            board.Match.HandleSectorClick(board.GridMap[new UnityEngine.Vector2Int(0, -6)], true, false);
            board.Match.HandleSectorClick(board.GridMap[new UnityEngine.Vector2Int(0, -5)], true, false);
            string label = OllamaPromptBuilder.BuildLegalActions(board.Match, Faction.Blue)[n].Label;
            // Group 1 is the chosen index, group 2 the whole action text compared with the label,
            // group 3 the ship type word, and groups 4 and 5 the destination q and r.
            Match chosen = Regex.Match(run.Output, @"\[OllamaMatchDriver\] Scelta indice (\d+): ((\w+)@\S+ → (-?\d+),(-?\d+).*)");
            Assert.True(chosen.Success && chosen.Groups[1].Value == n.ToString() && chosen.Groups[2].Value == label,
                run.Fail($"J22: Blue plays the server's index {n}: {label}"));
            // ShipAt reads the last screen dump at the chosen destination, which must show a Blue
            // ship of the chosen type.
            string ship = ShipAt(run.LastScreen, int.Parse(chosen.Groups[4].Value), int.Parse(chosen.Groups[5].Value));
            Assert.True(ship == "Blue " + chosen.Groups[3].Value, run.Fail("J22: the chosen ship stands on the chosen sector"));
        }

        [Fact]
        public void J22_ServerDown_FallsBackToTheAi()
        {
            using PlayerRun run = Start(OpenBoard + "click 0,-6\nclick 0,-5\nwait 60\nscreen\n", $"--seed 7 --ollama blue --ollama-url http://127.0.0.1:{FreePort()}/api/chat");
            // Only output after the wait 60 script line is searched.
            string after = run.After("wait 60");
            int error = after.IndexOf("[OllamaMatchDriver] Ollama errore", StringComparison.Ordinal);
            int fallback = after.IndexOf("[OllamaMatchDriver] Fallback → HeadlessAiTurnSolver.", StringComparison.Ordinal);
            Assert.True(error >= 0 && fallback > error, run.Fail("J22: the failed request falls back to the AI"));
            // A line starting with "Turno 1: Blue " after the fallback shows that Blue's turn was
            // played. The absence of "Scelta indice" shows that no Ollama index was applied.
            Assert.True(Regex.IsMatch(after.Substring(fallback), @"^Turno 1: Blue ", RegexOptions.Multiline) && !after.Contains("Scelta indice"),
                run.Fail("J22: the fallback played Blue's turn"));
        }

        /// <summary>The stand-in server as a child process; its log lines are kept.</summary>
        private sealed class OllamaServer : IDisposable
        {
            private readonly Process _process;
            /// <summary>
            /// Guarded by a lock, because OutputDataReceived adds lines on a different thread while
            /// the test reads them.
            /// </summary>
            private readonly List<string> _lines = new List<string>();
            public string Url { get; }

            private OllamaServer(Process process, int port)
            {
                _process = process;
                Url = "http://127.0.0.1:" + port;
            }

            /// <summary>
            /// Runs dotnet with the server DLL and the port, collects stdout asynchronously, and
            /// returns only after the server has printed its listening line.
            /// </summary>
            public static OllamaServer Start(int port)
            {
                var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
                info.ArgumentList.Add(ServerDll());
                info.ArgumentList.Add(port.ToString());
                var server = new OllamaServer(new Process { StartInfo = info }, port);
                // The handler is attached before Start and BeginOutputReadLine so no early line is
                // missed. A null Data marks the end of the stream and is dropped.
                server._process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (server._lines) server._lines.Add(e.Data); };
                server._process.Start();
                server._process.BeginOutputReadLine();
                server.WaitFor(l => l.StartsWith("OllamaServer listening"), "the server to listen on " + port);
                return server;
            }

            /// <summary>The index of the first reply to requests whose log line starts with prefix ("… -> N").</summary>
            public int Answer(string prefix) =>
                int.Parse(Regex.Match(WaitFor(l => l.StartsWith(prefix) && l.Contains(" -> "), "a reply to " + prefix), @" -> (\d+)$").Groups[1].Value);

            /// <summary>
            /// Polls every 20 ms for up to 15 s and returns the earliest logged line that matches,
            /// so Answer always reads the first reply. It fails at once if the server process has
            /// exited, and on timeout it throws with the whole log.
            /// </summary>
            private string WaitFor(Func<string, bool> match, string what)
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < 15)
                {
                    lock (_lines)
                    {
                        string line = _lines.FirstOrDefault(match);
                        if (line != null) return line;
                    }
                    Assert.False(_process.HasExited, "the Ollama stand-in ended: " + string.Join("\n", _lines));
                    Thread.Sleep(20);
                }
                lock (_lines) throw new TimeoutException($"waited for {what}; server log:\n{string.Join("\n", _lines)}");
            }

            /// <summary>stubs/OllamaServer's build output, found from the repository root above the tests.</summary>
            private static string ServerDll()
            {
                // The test output directory's last two folder names, for example
                // bin/Debug/<framework>, are reused to find the server's build folder with the
                // same names under stubs/OllamaServer/bin.
                var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
                string relative = Path.Combine("stubs", "OllamaServer", "bin", output.Parent.Name, output.Name, "OllamaServer.dll");
                // Walks up from the output directory to the first ancestor that holds TelreVia.sln
                // and resolves the DLL from there.
                for (DirectoryInfo dir = output; dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "TelreVia.sln")))
                    {
                        string dll = Path.Combine(dir.FullName, relative);
                        Assert.True(File.Exists(dll), dll + " is missing: build the solution (dotnet build TelreVia.sln)");
                        return dll;
                    }
                throw new FileNotFoundException("TelreVia.sln not found above " + output.FullName);
            }

            public void Dispose()
            {
                // Kill throws InvalidOperationException when the process has already exited. That
                // case is ignored so Dispose still releases the process handle, and the wait for
                // exit is bounded at 5 s.
                try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
                _process.Dispose();
            }
        }
    }
}
