/*
 * Plays one whole AI-against-AI match with seed 7 through the Player and checks that stdout, two
 * screen dumps, the action log under Home/temp and the archived .spgn all agree. The script
 * presses Play, waits long enough for the match to end, dumps the end board, presses the popup's
 * close button and dumps again. The turn list read from stdout is the reference that the log and
 * the .spgn must both reproduce in order.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TelreVia.Logic;
using Xunit;
using static TelreVia.Tests.PlayerRun;

namespace TelreVia.Tests
{
    /// <summary>One AI-vs-AI match through the Player to its end (~50 s): kills, logs, the end of the match.</summary>
    public class PlayerAiTests
    {
        /// <summary>
        /// Every failed check is reported through run.Fail with the job label, so the message names
        /// which job broke.
        /// </summary>
        private static void Check(PlayerRun run, bool condition, string what) => Assert.True(condition, run.Fail(what));

        [Fact]
        public void J15_J23_J24_AiVsAi_PlaysToTheEnd()
        {
            using PlayerRun run = Start("wait 4.5\nbutton Btn_PlayGame\nwait 420\nscreen\nbutton Btn03Cyan\nscreen\n", "--red ai --blue ai --seed 7", 300);
            string end = run.Screens()[0];

            // J15: every kill explodes and the ship leaves the board.
            Match win = Regex.Match(run.Output, @"^Vittoria della fazione (Red|Blue)", RegexOptions.Multiline);
            // Stdout is cut at the first victory or draw line, so only lines from the play itself
            // are counted and nothing printed by the ending is.
            string play = run.Output.Split("\nVittoria della fazione ")[0].Split("\nPareggio")[0];
            int kills = Regex.Matches(play, @"^Turno \d+: .*esito: bersaglio distrutto", RegexOptions.Multiline).Count;
            // Each fleet starts with 17 ships, as J7 shows, so 34 in all. With 5 kills, at most 29
            // ship lines may remain.
            int ships = Regex.Matches(end, @"^sector .*: (Red|Blue) \w+", RegexOptions.Multiline).Count;
            // The count uses >= rather than ==, so extra explosions are allowed, but every kill
            // needs at least one.
            Check(run, kills > 0 && Regex.Matches(play, "^Sound: Explosion on", RegexOptions.Multiline).Count >= kills, "J15: each kill set off an explosion");
            Check(run, ships <= 34 - kills, "J15: destroyed ships left the board");

            // J24: the outcome on both panels and the popup; its close button goes Home.
            Check(run, win.Success || run.Output.Contains("\nPareggio"), "J24: the match ended");
            string popup = Text(end, "MatchEndOverlayCanvas/MatchEndPopup(Clone)/Text (TMP) (2)");
            if (win.Success)
            {
                // The loser is simply the other side from the one captured in the victory line.
                string winner = win.Groups[1].Value, loser = winner == "Red" ? "Blue" : "Red";
                Check(run, Text(end, $"GameUI/Panel{winner}/ShipTitle") == GameText("panel_victory")
                    && Text(end, $"GameUI/Panel{loser}/ShipTitle") == GameText("panel_defeat"), "J24: both panels tell the outcome");
                Check(run, popup != null && popup.StartsWith(GameText("panel_victory")) && popup.Contains(GameText($"grid_{winner.ToLowerInvariant()}_team")),
                    "J24: the popup names the winner");
                // No winner ship may carry the "(no visual)" note. Every loser ship line must be
                // followed by something other than a state tag or the line end.
                Check(run, !Regex.IsMatch(end, $@": {winner} \w+ \(no visual\)") && !Regex.IsMatch(end, $@": {loser} \w+( \[|$)", RegexOptions.Multiline),
                    "J24: the cinematic blew up the loser's fleet; the winner's stands");
            }
            else
            {
                Check(run, Text(end, "GameUI/PanelRed/ShipTitle") == GameText("panel_draw_title")
                    && Text(end, "GameUI/PanelBlue/ShipTitle") == GameText("panel_draw_title") && popup != null, "J24: both panels and the popup tell the draw");
            }
            Check(run, Text(end, "MatchEndOverlayCanvas/MatchEndPopup(Clone)/Btn03Cyan/Text (TMP)") == GameText("panel_close"), "J24: the popup has its close button");
            // Screens()[1] is the dump taken after pressing Btn03Cyan on the popup.
            Check(run, run.Screens()[1].StartsWith("scenes: Home Scene"), "J24: closing the popup goes to Home Scene");

            // J23: every turn in the action log and in the .spgn, with the result.
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(run.Home, "temp"), "PlayMode-actions-seed7-*.txt").Single());
            // Only the actor type, the first word inside the brackets, is kept for each "Turno n:"
            // line. Stdout is read the same way, so the two comma-joined sequences must be
            // identical.
            string[] turns = Regex.Matches(log, @"^Turno \d+: (?:Red|Blue) \[(\w+)", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
            string stdoutTurns = string.Join(",", Regex.Matches(run.Output, @"^Turno \d+: (?:Red|Blue) \[(\w+)", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
            Check(run, turns.Length > 0 && string.Join(",", turns) == stdoutTurns, "J23: the action log holds every turn played");
            // The log's end line must name the same winner as stdout, or the draw.
            Check(run, Regex.IsMatch(log, @"^# end turn=\d+: " + (win.Success ? "Vittoria " + win.Groups[1].Value : "Pareggio"), RegexOptions.Multiline), "J23: the action log ends with the result");
            // Single() fails the test unless exactly one g0001.spgn exists anywhere under the
            // archive folder.
            string pgnPath = Directory.GetFiles(Path.Combine(run.Home, "TelreVia-Archive"), "g0001.spgn", SearchOption.AllDirectories).Single();
            TelreViaPgnGame game = TelreViaPgnParser.ParseFile(pgnPath);
            int next = 0; // each logged turn, in order, has its ply (the checkmate adds the Mother's own ply)
            // This is a greedy subsequence match. With logged turns Drone,Warp and plies
            // Drone,Mother,Warp, next reaches 2 and the extra ply is skipped.
            foreach (var ply in game.Plies)
                if (next < turns.Length && ply.ActorType.ToString() == turns[next]) next++;
            Check(run, next == turns.Length && game.Plies.Count == int.Parse(game.GetTag("PlyCount")), "J23: the .spgn holds every ply");
            // A draw must leave Winner null while Result is something other than "*", the open
            // result that J20's interrupted match records.
            Check(run, win.Success ? game.Winner?.ToString() == win.Groups[1].Value : game.Winner == null && game.Result != "*", "J23: the .spgn result matches the match");
            Check(run, game.GetTag("Red") == "AI" && game.GetTag("Blue") == "AI", "J23: both sides recorded as AI");
        }
    }
}
