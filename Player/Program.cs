// The Player: the host's part of the engine. It builds the scenes, runs the frames and turns typed
// commands (one a line on standard input) into mouse and keyboard input:
//   click S | dclick S | hover S   mouse over sector S (board label or q,r) or a UI object; click once, twice, or not
//   click | dclick                 click once or twice where the mouse is
//   drag DX DY                     hold the middle button and move the mouse by DX, DY screen pixels
//   button NAME                    point at the UI button NAME and click it
//   key NAME                       press a key for one frame (escape, space, a letter)
//   scroll N                       turn the mouse wheel N notches
//   wait T                         run frames for T seconds (1/60 s a frame)
//   screen                         print the loaded scenes, visible texts and the board
//   quit                           end
using System;
using System.Globalization;
using TelreVia.Ship;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace TelreVia.Player
{
    public static class Program
    {
        private const float Frame = Engine.DefaultFrameSeconds;
        /// <summary>Frames run after an input command, past the game's double-click window.</summary>
        private const float SettleSeconds = 0.5f;
        /// <summary>What the mouse reports for one notch of the wheel.</summary>
        private const float WheelNotch = 120f;
        /// <summary>Frames a drag spreads its movement over.</summary>
        private const int DragFrames = 10;
        private static bool _quit;

        public static int Main(string[] args)
        {
            PlayerOptions options;
            try { options = ParseOptions(args); }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: Player [--red human|ai] [--blue human|ai] [--ollama red|blue] [--ollama-url URL] [--seed N]");
                return 2;
            }

            Engine.QuitRequested += () => _quit = true;
            Scenes.Register(new Assets(), options);
            SceneManager.LoadScene(Scenes.Splash);
            Run(Frame);

            string line;
            while (!_quit && (line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.Out.WriteLine("> " + line);
                try { Execute(line); }
                catch (Exception e) when (e is ArgumentException || e is FormatException)
                {
                    Console.Out.WriteLine("error: " + e.Message);
                }
            }
            Engine.Shutdown();
            return 0;
        }

        private static PlayerOptions ParseOptions(string[] args)
        {
            var options = new PlayerOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException("missing value for " + args[i]);
                i++;
                switch (args[i - 1])
                {
                    case "--red": options.RedHuman = Side(value); break;
                    case "--blue": options.BlueHuman = Side(value); break;
                    case "--ollama": options.Ollama = value == "red" ? Faction.Red : value == "blue" ? Faction.Blue : throw new ArgumentException("--ollama takes red or blue"); break;
                    case "--ollama-url": options.OllamaUrl = value; break;
                    case "--seed": options.Seed = int.Parse(value, CultureInfo.InvariantCulture); break;
                    default: throw new ArgumentException("unknown option " + args[i - 1]);
                }
            }
            return options;
        }

        private static bool Side(string value) =>
            value == "human" ? true : value == "ai" ? false : throw new ArgumentException("a side is human or ai");

        private static void Execute(string line)
        {
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (command)
            {
                case "click": if (arg.Length > 0) PointAt(arg); Click(1); break;
                case "dclick": if (arg.Length > 0) PointAt(arg); Click(2); break;
                case "drag": Drag(arg); break;
                case "hover": PointAt(arg); Run(SettleSeconds); break;
                case "button": PointAtButton(arg); Click(1); break;
                case "key":
                    ButtonControl key = Keyboard.current.Key(arg);
                    InputState.SetButton(key, true);
                    Run(Frame);
                    InputState.SetButton(key, false);
                    Run(SettleSeconds);
                    break;
                case "scroll":
                    InputState.Scroll(new Vector2(0f, WheelNotch * float.Parse(arg, CultureInfo.InvariantCulture)));
                    Run(SettleSeconds);
                    break;
                case "wait": Run(float.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "screen": Screen.Print(Console.Out); break;
                case "quit": _quit = true; break;
                default: throw new ArgumentException("unknown command " + command);
            }
        }

        private static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / Frame));
            for (int i = 0; i < frames && !_quit; i++) Engine.Step(Frame);
        }

        /// <summary>Presses and releases the left button, count times; a UI click goes out on each release.</summary>
        private static void Click(int count)
        {
            for (int i = 0; i < count; i++)
            {
                InputState.SetButton(Mouse.current.leftButton, true);
                Run(Frame);
                InputState.SetButton(Mouse.current.leftButton, false);
                PointerInput.Click();
                Run(Frame);
            }
            Run(SettleSeconds);
        }

        /// <summary>Holds the middle button while the mouse moves by DX, DY screen pixels over a few frames.</summary>
        private static void Drag(string arg)
        {
            string[] d = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (d.Length != 2) throw new ArgumentException("drag takes DX DY");
            var delta = new Vector2(float.Parse(d[0], CultureInfo.InvariantCulture), float.Parse(d[1], CultureInfo.InvariantCulture));
            Vector2 start = Mouse.current.position.ReadValue();
            InputState.SetButton(Mouse.current.middleButton, true);
            Run(Frame);
            for (int i = 1; i <= DragFrames; i++)
            {
                InputState.SetMousePosition(start + delta * ((float)i / DragFrames));
                Run(Frame);
            }
            InputState.SetButton(Mouse.current.middleButton, false);
            Run(SettleSeconds);
        }

        /// <summary>Moves the mouse over a sector (label or q,r) or, failing that, over a UI object by name.</summary>
        private static void PointAt(string target)
        {
            Component sector = Screen.FindSector(target);
            if (sector == null)
            {
                PointAtButton(target);
                return;
            }
            Camera cam = Screen.ActiveCamera() ?? throw new ArgumentException("no active camera");
            Vector2 screen = cam.WorldToScreenPoint(sector.transform.position);
            InputState.SetMousePosition(screen);
            PointerInput.MoveTo(PointerInput.RaycastUI(screen));
            Run(Frame);
        }

        private static void PointAtButton(string name)
        {
            GameObject target = Screen.FindUi(name) ?? throw new ArgumentException("nothing named " + name);
            var rect = (RectTransform)target.transform;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector2 centre = (corners[0] + corners[2]) * 0.5f;
            InputState.SetMousePosition(centre);
            GameObject hit = PointerInput.RaycastUI(centre);
            bool onTarget = hit != null && (hit == target || hit.transform.IsChildOf(target.transform));
            PointerInput.MoveTo(onTarget ? hit : target);
            Run(Frame);
        }
    }
}
