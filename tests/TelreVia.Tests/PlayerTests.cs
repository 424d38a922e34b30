/*
 * Drives the Player through scripted commands (waits, clicks by sector coordinate, button presses,
 * hovers, keys, scrolls and drags) and checks the resulting stdout, screen dumps, action log and
 * .spgn archive. Each test starts fresh runs with PlayerRun.Start and reads screens in the order
 * the script asked for them, so the indices into Screens() follow the order of "screen" commands.
 * Red is the human side unless Blue is also made human or Red is set to AI. Labels are compared
 * with GameText values, not with literal strings, so the tests follow the game's text tables in
 * either language.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static TelreVia.Tests.PlayerRun;

namespace TelreVia.Tests
{
    /// <summary>
    /// The Player jobs (J1–J21, J25) through the Player's own scenes and command loop: a short
    /// script, then what `screen` and stdout show. Seed 7: Red drones on row -6, Blue on row 6.
    /// </summary>
    public class PlayerTests
    {
        /// <summary>
        /// Only Blue is set to human, because Red is already human in the default setup that HvAi
        /// uses.
        /// </summary>
        private const string HvH = "--blue human --seed 7";
        private const string HvAi = "--seed 7";
        /// <summary>
        /// MenuKeys and MenuButtons are parallel arrays: index i pairs a Home button with its text
        /// key, so both must keep the same length and order.
        /// </summary>
        private static readonly string[] MenuKeys = { "menu_start", "menu_formation", "menu_option", "menu_about", "menu_quit" };
        private static readonly string[] MenuButtons = { "Btn_PlayGame", "Btn_Formation", "Btn_Option", "Btn_AboutUs", "Btn_QuitGame" };

        private static void Check(PlayerRun run, bool condition, string what) => Assert.True(condition, run.Fail(what));

        [Fact]
        public void J1_Splash_GoesHome_AndAKeyOrClickSkipsIt()
        {
            // The first run waits past the splash. The second checks that the splash is still on
            // at 1 s before a key press. The third clicks at 0.5 s.
            using (PlayerRun run = Start("wait 4.5\nscreen\n"))
                Check(run, run.LastScreen.StartsWith("scenes: Home Scene"), "J1: the splash goes on to Home Scene");
            using (PlayerRun run = Start("wait 1\nscreen\nkey space\nscreen\n"))
            {
                Check(run, run.Screens()[0].StartsWith("scenes: Splash Scene"), "J1: the splash is still on at 1 s");
                Check(run, run.Screens()[1].StartsWith("scenes: Home Scene"), "J1: a key skips the video");
            }
            using (PlayerRun run = Start("wait 0.5\nclick\nwait 0.5\nscreen\n"))
                Check(run, run.LastScreen.StartsWith("scenes: Home Scene"), "J1: a click skips the video");
        }

        [Fact]
        public void J2_MainMenu_PlayAboutQuit()
        {
            using (PlayerRun run = Start(OpenBoard + "screen\n"))
                Check(run, run.LastScreen.StartsWith("scenes: Game Grid Scene"), "J2: Play opens Game Grid Scene");
            using (PlayerRun run = Start("wait 4.5\nbutton Btn_AboutUs\nbutton Btn_QuitGame\nscreen\n"))
            {
                Check(run, Regex.IsMatch(run.After("button Btn_AboutUs"), @"^OpenURL: https?://\S+", RegexOptions.Multiline), "J2: About opens the URL");
                // Commands are echoed as "> command". If "> screen" never appears, the process
                // exited before reading the command after Quit.
                Check(run, run.ExitCode == 0 && !run.Output.Contains("> screen"), "J2: Quit ends the Player before the next command");
            }
        }

        [Fact]
        public void J3_MenuButtonSounds()
        {
            using PlayerRun run = Start("wait 4.5\nhover Btn_AboutUs\nbutton Btn_AboutUs\n");
            // Only the output between the hover command and the next echoed button command is
            // inspected, so the click sound cannot leak into the hover check.
            string hover = run.After("hover Btn_AboutUs").Split("> button")[0];
            Check(run, hover.Contains("Sound: HoverButton") && !hover.Contains("ClickButton"), "J3: pointing at a button plays the hover sound only");
            Check(run, run.After("button Btn_AboutUs").Contains("Sound: ClickButton"), "J3: clicking plays the click sound");
        }

        [Fact]
        public void J4_Decorations_RecolourAndTurn()
        {
            // The three dumps are taken before any hover, over the frame, and over another button.
            // The frame line carries a "#" colour only while it is highlighted.
            using (PlayerRun run = Start("wait 4.5\nscreen\nhover Sci-fi-Frame\nscreen\nhover Btn_Option\nscreen\n"))
            {
                var s = run.Screens();
                const string frame = "image Menu/Sci-fi-Frame #";
                Check(run, !s[0].Contains(frame) && s[1].Contains(frame) && !s[2].Contains(frame), "J4: the frame takes its highlight colour under the pointer and gives it back");
                // Angle returns "" when the ring line is missing, so the first condition also
                // proves that the ring is listed.
                string Angle(string screen) => Regex.Match(screen, @"Sci-fi-Circle_Large1 rotated (\d+)").Groups[1].Value;
                Check(run, Angle(s[0]) != "" && Angle(s[0]) != Angle(s[1]), "J4: the rings turn");
            }
            using (PlayerRun run = Start(OpenBoard + "button Btn_RedPausa\nhover Btn_Pause1\nscreen\nhover Btn_Pause2\nscreen\n"))
            {
                var s = run.Screens();
                // A pause label counts as coloured when its text line carries a "#" colour right
                // after its path.
                bool Coloured(string screen, string button) => Regex.IsMatch(screen, $@"^text PauseCanvas/{button}/Text \(TMP\) #", RegexOptions.Multiline);
                Check(run, Coloured(s[0], "Btn_Pause1") && !Coloured(s[1], "Btn_Pause1") && Coloured(s[1], "Btn_Pause2"),
                    "J4: a pause label recolours under the pointer and comes back");
            }
        }

        [Fact]
        public void J5_Language_LabelsSwitchToItalianAndBack()
        {
            using PlayerRun run = Start("wait 4.5\nbutton Btn_Italiano\nscreen\nbutton Btn_English\nscreen\n");
            // Screens()[0] follows the Italian button and Screens()[1] follows the English one.
            // GameText without a language gives the English text.
            for (int i = 0; i < MenuKeys.Length; i++)
            {
                Check(run, Text(run.Screens()[0], $"Menu/{MenuButtons[i]}/Text (TMP)") == GameText(MenuKeys[i], "it"), $"J5: {MenuButtons[i]} in Italian");
                Check(run, Text(run.Screens()[1], $"Menu/{MenuButtons[i]}/Text (TMP)") == GameText(MenuKeys[i]), $"J5: {MenuButtons[i]} back in English");
            }
        }

        [Fact]
        public void J6_HomeLabels_FromGameTexts()
        {
            using PlayerRun run = Start("wait 4.5\nscreen\n");
            for (int i = 0; i < MenuKeys.Length; i++)
                Check(run, Text(run.LastScreen, $"Menu/{MenuButtons[i]}/Text (TMP)") == GameText(MenuKeys[i]), $"J6: {MenuButtons[i]} shows {MenuKeys[i]}");
        }

        [Fact]
        public void J7_J8_J17_J18_BoardOpens_WithFleetsViewPanelsAndFactionLabel()
        {
            using PlayerRun run = Start(OpenBoard + "screen\n", HvAi);
            string s = run.LastScreen;
            // Each side's ship types are sorted, so two mirrored fleets compare equal with
            // SequenceEqual whatever their sector order.
            string[] Fleet(string side) => Regex.Matches(s, $@"^sector .*: {side} (\w+)", RegexOptions.Multiline).Select(m => m.Groups[1].Value).OrderBy(t => t).ToArray();
            Check(run, Fleet("Red").Length == 17 && Fleet("Red").SequenceEqual(Fleet("Blue")) && Fleet("Red").Count(t => t == "Mother") == 1,
                "J7: both fleets stand on the board, mirrored, one Mother each");
            foreach (string body in new[] { "Star", "BlackHole", "Planet", "Asteroids" })
                Check(run, Regex.IsMatch(s, $@"^sector .*: {body}$", RegexOptions.Multiline), "J7: the board holds a " + body);
            // Exactly one camera line means only one camera is active.
            Check(run, Regex.Matches(s, "^camera ", RegexOptions.Multiline).Count == 1 && s.Contains("camera RedCamera "), "J8: Red's camera is the active one");
            Check(run, Text(s, "GameUI/PanelRed/ShipTitle") == GameText("grid_select_unit_title")
                && Text(s, "GameUI/PanelRed/ShipDescription") == GameText("grid_select_unit_body"), "J17: Red's panel prompts to select a unit");
            Check(run, Text(s, "GameUI/PanelBlue/ShipTitle") == GameText("ai_panel_summary_intro")
                && Text(s, "GameUI/PanelBlue/AiReasoningScroll/Viewport/ShipDescription") == GameText("ai_panel_intro_body"), "J17: the AI's panel introduces it");
            Check(run, s.Contains("image GameUI/FactionDisplay #FF0000") && s.Contains("text GameUI/FactionDisplay/FactionText #FF0000: " + GameText("grid_red_team")),
                "J18: the faction label names the red side in red");
            using PlayerRun blue = Start(OpenBoard + "screen\n", "--red ai --blue human --seed 7");
            Check(blue, blue.LastScreen.Contains("camera BlueCamera ") && blue.LastScreen.Contains("FactionText #0000FF"),
                "J8: with Blue the human side, Blue's camera and label are on");
        }

        [Fact]
        public void J9_Hover_HighlightsSectorAndShowsEnemyShip()
        {
            using PlayerRun run = Start(OpenBoard + "hover 0,6\nscreen\n", HvH);
            // SectorLine gives the sector's whole line, or null. Its second word is the token that
            // the panel's SectorCoordinate must show.
            string s = run.LastScreen, sector = SectorLine(s, 0, 6);
            Check(run, sector != null && sector.EndsWith("Blue Drone [Hovered]"), "J9: the sector under the pointer is highlighted");
            Check(run, Text(s, "GameUI/PanelBlue/ShipTitle") == "Drone" && Text(s, "GameUI/PanelBlue/ShipDescription").StartsWith(GameText("panel_target"))
                && Text(s, "GameUI/PanelBlue/SectorCoordinate") == sector.Split(' ')[1], "J9: the enemy ship's data shows on its panel");
        }

        [Fact]
        public void J10_Select_HighlightsMovesAndFillsShipPanel()
        {
            using PlayerRun run = Start(OpenBoard + "click 0,-6\nscreen\n", HvAi);
            string s = run.LastScreen;
            // Reachable cells printed on stdout are stripped of spaces and normalised to "(q,r)",
            // then sorted. For example, "(0, -5) (1, -6)" becomes "(0,-5)" and "(1,-6)". The
            // screen's highlighted sectors are compared with them as a sorted sequence.
            string listed = Regex.Match(run.Output, @"Celle raggiungibili: (.*)").Groups[1].Value.Replace(" ", "");
            var expected = Regex.Matches(listed, @"\((-?\d+),(-?\d+)\)").Select(m => $"({m.Groups[1].Value},{m.Groups[2].Value})").OrderBy(x => x);
            // the pointer, left over the board, may hover one of them
            var shown = Regex.Matches(s, @"^sector \S+ (\(\S+\)) .*\[(Reachable|Hovered)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).OrderBy(x => x);
            Check(run, SectorLine(s, 0, -6)?.EndsWith("Red Drone [Selected]") == true, "J10: the ship's sector is selected");
            // Any() guards against two empty lists passing the equality check.
            Check(run, shown.Any() && shown.SequenceEqual(expected), "J10: exactly the reachable sectors are highlighted");
            Check(run, Text(s, "GameUI/PanelRed/ShipTitle") == "Drone" && Text(s, "GameUI/PanelRed/ShipDescription").StartsWith(GameText("panel_ready"))
                && Text(s, "GameUI/PanelRed/SectorCoordinate") == SectorLine(s, 0, -6).Split(' ')[1], "J10: the ship panel is filled");
        }

        [Fact]
        public void J11_Move_ShipMovesAndTurnPasses()
        {
            using PlayerRun run = Start(OpenBoard + "click 0,-6\nclick 0,-5\nwait 2\nscreen\n", HvH);
            string s = run.LastScreen;
            Check(run, ShipAt(s, 0, -5) == "Red Drone" && ShipAt(s, 0, -6) == null, "J11: the drone moved from 0,-6 to 0,-5");
            // Text gives null when no such line is on screen, which is how a cleared panel is
            // detected.
            Check(run, Text(s, "GameUI/PanelBlue/ShipTitle") == GameText("grid_select_unit_title") && Text(s, "GameUI/PanelRed/ShipTitle") == null,
                "J11: the turn passed: Blue's panel prompts, Red's is cleared");
        }

        /// <summary>Seed 7, both human: the warps meet; Red's warp ends next to Blue's, which then has it as a target.</summary>
        private const string WarpsMeet = OpenBoard + "click 1,-7\nclick 1,-4\nwait 2\nclick -1,7\nclick 1,5\nwait 2\nclick 1,-4\nclick 1,-1\nwait 2\n"
            + "click 1,5\nclick 1,2\nwait 2\nclick 1,-1\nclick 1,1\nwait 2\nclick 1,2\nscreen\n";

        [Fact]
        public void J12_J14_Attack_RemoteAndMeleeResolve_VisualsEndOnSectors()
        {
            // Screens()[0] is the dump that WarpsMeet ends with, taken with Blue's warp selected.
            // Screens()[1] follows the attack and a 6 s wait for its visuals.
            using (PlayerRun run = Start(WarpsMeet + "click 1,1\nwait 6\nscreen\n", HvH))
            {
                var s = run.Screens();
                Check(run, ShipAt(s[0], 1, 1) == "Red Warp" && SectorLine(s[0], 1, 1).EndsWith("[Attackable]"), "J12: the enemy next to the selected warp is attackable");
                Check(run, run.Output.Contains("Blue [Warp] attacco remoto 1,2→1,1"), "J12: a single click fires remotely");
                // A knock-back leaves the attacker on 1,2 and pushes the target one sector
                // further, from 1,1 to 1,0.
                Check(run, ShipAt(s[1], 1, 0) == "Red Warp" && ShipAt(s[1], 1, 1) == null && ShipAt(s[1], 1, 2) == "Blue Warp",
                    "J12: the remote hit knocked the red warp back to 1,0; the attacker stayed");
                Check(run, !Regex.IsMatch(s[1], @"\((visual off sector|no visual)\)"), "J14: after the knock-back every visual is on its sector");
            }
            using (PlayerRun run = Start(WarpsMeet + "dclick 1,1\nwait 6\nscreen\n", HvH))
            {
                string s = run.LastScreen;
                Check(run, run.Output.Contains("Blue [Warp] attacco 1,2→1,1"), "J12: a double click attacks in melee");
                // Exactly one "Red Warp" line must remain, so the destroyed warp is gone and only
                // Red's other warp is left.
                Check(run, ShipAt(s, 1, 1) == "Blue Warp" && ShipAt(s, 1, 2) == null && Regex.Matches(s, "Red Warp").Count == 1,
                    "J12: the melee destroyed the red warp and the attacker took its sector");
                Check(run, !Regex.IsMatch(s, @"\((visual off sector|no visual)\)"), "J14: after the melee every visual is on its sector");
            }
        }

        [Fact]
        public void J13_Formation_MembersHighlighted_WholeFormationMoves()
        {
            using PlayerRun run = Start(OpenBoard + "click 0,-6\ndclick 0,-6\nscreen\nwait 1\ndclick 0,-6\nwait 1\ndclick 0,-6\nwait 1\nscreen\n"
                + "click 0,-5\nwait 3\nscreen\n", HvH);
            var s = run.Screens();
            Check(run, SectorLine(s[0], -1, -6)?.EndsWith("[FormationMember]") == true && SectorLine(s[0], 1, -6)?.EndsWith("[FormationMember]") == true, "J13: the neighbours are formation members");
            Check(run, SectorLine(s[1], -1, -6)?.EndsWith("[FormationMember]") == true, "J13: a double click leaves the formation and the next one forms it again");
            // All three drones must be on row -5 and none left on row -6.
            Check(run, new[] { -1, 0, 1 }.All(q => ShipAt(s[2], q, -5) == "Red Drone" && ShipAt(s[2], q, -6) == null),
                "J13: the leader's move took the whole formation one row forward");
        }

        [Fact]
        public void J16_Camera_ScrollZoomsAndDragPansWithinBounds()
        {
            using PlayerRun run = Start(OpenBoard + "screen\nscroll 3\nscreen\nscroll -300\nwait 1\nscreen\nscroll 500\nwait 1\nscreen\n"
                + "drag 200 0\nscreen\ndrag 50000 0\nscreen\ndrag 50000 0\nscreen\n", HvAi);
            var s = run.Screens();
            float[] size = s.Select(CameraSize).ToArray();
            Check(run, size[1] < size[0], "J16: scrolling in shrinks the view");
            // The 19.9 floor allows float rounding below the limit of 20 that the message names.
            Check(run, size[2] > 19.9f && size[2] <= 20f, "J16: scrolling out stops at the largest size (20)");
            Check(run, size[3] >= 2f && size[3] < 2.1f, "J16: scrolling in stops at the smallest size (2)");
            float[] x = s.Select(CameraX).ToArray();
            Check(run, x[4] < x[3], "J16: dragging right with the middle button pans the view left");
            // Exact equality between the two huge drags shows that the position is clamped, not
            // merely slowed.
            Check(run, x[5] < x[4] && x[6] == x[5], "J16: a large drag stops at the board's bound");
        }

        [Fact]
        public void J19_GridTexts_FromGameTexts_InTheChosenLanguage()
        {
            using PlayerRun run = Start("wait 4.5\nbutton Btn_Italiano\nbutton Btn_PlayGame\nwait 1\nscreen\n", HvAi);
            string s = run.LastScreen;
            Check(run, Text(s, "GameUI/PanelRed/RedFactionLabel") == GameText("grid_red_faction", "it"), "J19: faction label");
            Check(run, Text(s, "GameUI/Btn_RedPausa/Text (TMP)") == GameText("pause_menu", "it"), "J19: menu button label");
            Check(run, Text(s, "GameUI/FactionDisplay/FactionText") == GameText("grid_red_team", "it"), "J19: team label");
            Check(run, Text(s, "GameUI/PanelRed/ShipTitle") == GameText("grid_select_unit_title", "it"), "J19: Text() strings on the panel");
        }

        [Fact]
        public void J20_J21_J23_HumanMove_AiAnswers_EngineSounds_LogAndPgn()
        {
            using PlayerRun run = Start(OpenBoard + "click 0,-6\nclick 0,-5\nwait 6\nscreen\nquit\n", HvAi);
            string s = run.LastScreen;
            // The engine sound must appear between the move click and the next echoed wait.
            Check(run, run.After("click 0,-5").Split("> wait")[0].Contains("Sound: DroneEngine on"), "J20: the moving drone's engine sounds");
            // The pattern captures the actor type from the first Blue turn line, then lazily skips
            // to the first "from→to " pair before any "|". Group 3 is the destination.
            Match ai = Regex.Match(run.Output, @"^Turno 1: Blue \[(\w+)[^\]]*\][^|]*?(\S+)→(\S+) ", RegexOptions.Multiline);
            Check(run, ai.Success, "J21: Blue answered the human move by itself");
            string type = ai.Groups[1].Value, to = ai.Groups[3].Value;
            // The sound name is built from the captured type: a Warp must produce "Sound:
            // WarpEngine on".
            Check(run, run.After("wait 6").Contains($"Sound: {type}Engine on"), "J20: the AI ship's engine sounds");
            // The destination is escaped so that its text is matched literally.
            Check(run, Regex.IsMatch(s, $@"^sector {Regex.Escape(to)} .*Blue {type}", RegexOptions.Multiline), "J21: the AI ship stands on its destination");
            Check(run, Text(s, "GameUI/PanelBlue/ShipTitle")?.Contains(to) == true
                && Text(s, "GameUI/PanelBlue/AiReasoningScroll/Viewport/ShipDescription").Contains(GameText("ai_panel_your_turn")), "J21: Blue's panel narrates the move");

            string log = System.IO.Directory.GetFiles(System.IO.Path.Combine(run.Home, "temp"), "PlayMode-actions-seed7-*.txt").Single();
            string text = System.IO.File.ReadAllText(log);
            Check(run, text.Contains("Turno 0: Red [Drone] movimento 0,-6→0,-5") && text.Contains(ai.Value.Trim()), "J23: the action log holds both turns");
            // After trailing newlines are trimmed, the last line of the log is its end line.
            // Quitting after two turns must record the match as interrupted.
            Check(run, text.TrimEnd().Split('\n').Last().StartsWith("# end turn=2: Partita interrotta"), "J23: quitting mid-match ends the log as interrupted");
            string pgn = System.IO.Directory.GetFiles(System.IO.Path.Combine(run.Home, "TelreVia-Archive"), "g0001.spgn", System.IO.SearchOption.AllDirectories).Single();
            var game = TelreVia.Logic.TelreViaPgnParser.ParseFile(pgn);
            // The plies are checked by actor type and by the exact from and to coordinates of the
            // human move.
            Check(run, game.Plies.Count == 2 && game.Plies[0].ActorType == TelreVia.Ship.ShipType.Drone
                && game.Plies[0].From == new UnityEngine.Vector2Int(0, -6) && game.Plies[0].To == new UnityEngine.Vector2Int(0, -5)
                && game.Plies[1].ActorType.ToString() == type, "J23: the .spgn holds both plies");
            Check(run, game.GetTag("Red") == "Human" && game.GetTag("Blue") == "AI" && game.GetTag("Seed") == "7" && game.Result == "*", "J23: the .spgn tags and open result");
        }

        [Fact]
        public void J25_Pause_StopsTime_Labels_Resume_Manual_Escape_Restart_Quit()
        {
            using PlayerRun run = Start(OpenBoard + "click 0,-6\nclick 0,-5\nbutton Btn_RedPausa\nwait 10\nscreen\nbutton Btn_Site\nbutton Btn_Pause2\nwait 6\nscreen\n"
                + "button Btn_RedPausa\nscreen\nkey escape\nscreen\nbutton Btn_RedPausa\nbutton Btn_Pause1\nwait 1\nscreen\nbutton Btn_RedPausa\nbutton Btn_PauseQuit\nscreen\n", HvAi);
            var s = run.Screens();
            Check(run, s[0].StartsWith("scenes: Game Grid Scene, Pausa Scene") && s[0].Contains("timeScale=0"), "J25: the pause scene is over the game, time stopped");
            // No Blue turn may appear before resume, even after 10 s, while in J20 the AI answers
            // within a 6 s wait.
            Check(run, !run.Output.Split("> button Btn_Pause2")[0].Contains("Turno 1:"), "J25: the AI does not play while paused (10 s)");
            foreach (var (name, key) in new[] { ("PauseTitle", "pause_title"), ("Btn_Pause2/Text (TMP)", "pause_resume"), ("Btn_Pause1/Text (TMP)", "pause_restart"),
                ("Btn_Site/Text (TMP)", "pause_site"), ("Btn_PauseQuit/Text (TMP)", "pause_quit") })
                Check(run, Text(s[0], "PauseCanvas/" + name) == GameText(key), "J25: pause label " + key);
            Check(run, Regex.IsMatch(run.After("button Btn_Site"), @"^OpenURL: https?://\S+", RegexOptions.Multiline), "J25: the manual URL opens");
            // Only the grid scene may be listed as active, time must run again, and Blue's first
            // turn must follow the resume.
            Check(run, s[1].StartsWith("scenes: Game Grid Scene (active") && s[1].Contains("timeScale=1") && run.After("button Btn_Pause2").Contains("Turno 1: Blue"),
                "J25: resume closes the pause and the game goes on");
            Check(run, s[2].Contains("Pausa Scene") && !s[3].Contains("Pausa Scene") && s[3].Contains("timeScale=1"), "J25: escape closes the pause");
            // After restart the drone that moved must be back on 0,-6 and the pause scene must be
            // gone.
            Check(run, ShipAt(s[4], 0, -6) == "Red Drone" && ShipAt(s[4], 0, -5) == null && !s[4].Contains("Pausa Scene"), "J25: restart sets the board up again");
            Check(run, s[5].StartsWith("scenes: Home Scene"), "J25: quit goes back Home");
        }
    }
}
