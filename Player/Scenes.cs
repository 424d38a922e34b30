// The host's part of the engine: the four scenes, built in code with the objects and inspector
// values a scene file would hold (see ../shared/scenes.md in the project notes).
using System.Collections.Generic;
using TelreVia.Audio;
using TelreVia.Grid;
using TelreVia.Localization;
using TelreVia.Logic;
using TelreVia.OllamaAI;
using TelreVia.Ship;
using TelreVia.UI;
using TelreVia.VFX;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;
using UnityEngine.Video;
using static TelreVia.Player.Build;

namespace TelreVia.Player
{
    /// <summary>
    /// Holds the start-up choices for a match. By default Red is human, Blue is not, and no side is
    /// driven through Ollama. Seed 0 counts as unset for the simulation seed but is still passed on
    /// as the board layout seed.
    /// </summary>
    internal sealed class PlayerOptions
    {
        public bool RedHuman = true;
        public bool BlueHuman;
        public Faction Ollama = Faction.None;
        /// <summary>
        /// The default endpoint is the chat path on loopback port 11434, the same port and path
        /// that the server in stubs/OllamaServer answers by default.
        /// </summary>
        public string OllamaUrl = "http://127.0.0.1:11434/api/chat";
        public int Seed;
    }

    /// <summary>
    /// The scene names serve as keys for Engine.RegisterScene and as the next-scene values handed
    /// to SplashManager and MainMenuController, so both sides always use the same constants.
    /// </summary>
    internal static class Scenes
    {
        public const string Splash = "Splash Scene";
        public const string Home = "Home Scene";
        public const string GameGrid = "Game Grid Scene";
        public const string Pause = "Pausa Scene";

        /// <summary>
        /// The builders are registered as closures, so each scene build uses the Assets instance
        /// and options given here. The locale selector is added on every call, so calling Register
        /// twice adds it twice.
        /// </summary>
        public static void Register(Assets assets, PlayerOptions options)
        {
            // The localization settings asset's startup selector.
            LocalizationSettings.StartupLocaleSelectors.Add(new PreviewSystemLocaleSelector());
            Engine.RegisterScene(Splash, BuildSplash);
            Engine.RegisterScene(Home, () => BuildHome(assets));
            Engine.RegisterScene(GameGrid, () => BuildGameGrid(assets, options));
            Engine.RegisterScene(Pause, BuildPause);
        }

        /// <summary>
        /// The splash object carries its own VideoPlayer and hands it to SplashManager, with Home
        /// as the scene to go to next.
        /// </summary>
        private static void BuildSplash()
        {
            GameObject go = Go("Splash", null, typeof(VideoPlayer), typeof(SplashManager));
            Set(go.GetComponent<SplashManager>(), "logoVideoPlayer", go.GetComponent<VideoPlayer>());
            Set(go.GetComponent<SplashManager>(), "nextSceneName", Home);
        }

        private static void BuildHome(Assets assets)
        {
            // The audio manager is created in the Home scene. It gets the shared sound collection
            // and the four mixer groups by index, in the order Assets lists them.
            GameObject audio = Go("Audio", null, typeof(AudioManager));
            var audioManager = audio.GetComponent<AudioManager>();
            Set(audioManager, "_soundsCollectionSO", assets.Sounds);
            Set(audioManager, "_sfxMixerGroup", assets.MixerGroups[0]);
            Set(audioManager, "_sfxEngineMixerGroup", assets.MixerGroups[1]);
            Set(audioManager, "_musicMixerGroup", assets.MixerGroups[2]);
            Set(audioManager, "_UIMixerGroup", assets.MixerGroups[3]);

            GameObject menu = UiCanvas("Menu");
            menu.AddComponent<MainMenuController>();
            Set(menu.GetComponent<MainMenuController>(), "sceneToLoad", GameGrid);
            Transform t = menu.transform;
            UiText("Title", t, 960f, 980f, 800f, 80f, "TelreVia");
            // Play is wired to the menu controller's OnClickPlayGame, whose sceneToLoad was set to
            // the Game Grid scene just above, and it is the button given UIButtonAudioLink.
            Button play = UiButton("Btn_PlayGame", t, 960f, 700f, "Play");
            play.gameObject.AddComponent<UIButtonAudioLink>();
            play.onClick.AddListener(menu.GetComponent<MainMenuController>().OnClickPlayGame);
            Button formation = UiButton("Btn_Formation", t, 960f, 620f, "Formation");
            Button option = UiButton("Btn_Option", t, 960f, 540f, "Options");
            Button about = UiButton("Btn_AboutUs", t, 960f, 460f, "About");
            Button quit = UiButton("Btn_QuitGame", t, 960f, 380f, "Quit");

            // The localization manager gets the buttons' label texts through Label, which also
            // finds a label on an inactive child. GameTexts is passed as its default table.
            var home = menu.AddComponent<HomeLocalizationManager>();
            Set(home, "menuStart", Label(play));
            Set(home, "menuFormation", Label(formation));
            Set(home, "menuOption", Label(option));
            Set(home, "menuAbout", Label(about));
            Set(home, "menuQuit", Label(quit));
            Set(home, "defaultTable", (TableReference)"GameTexts");

            var languages = menu.AddComponent<LanguageSelector>();
            // ChangeLanguage gets 0 from the English button and 1 from the Italiano button. The
            // lambdas capture the selector component added to this canvas.
            UiButton("Btn_English", t, 1700f, 120f, "English", 180f).onClick.AddListener(() => languages.ChangeLanguage(0));
            UiButton("Btn_Italiano", t, 1700f, 50f, "Italiano", 180f).onClick.AddListener(() => languages.ChangeLanguage(1));

            Ui("Sci-fi-Circle_Large1", t, 960f, 540f, 900f, 900f, typeof(Image));
            Ui("Sci-fi-Circle_Large2", t, 960f, 540f, 1000f, 1000f, typeof(Image));
            // Screen.Print lists images only when they are tinted or turned by more than half a
            // degree. These white circles and the frame therefore appear there only once something
            // turns or recolours them.
            Ui("Sci-fi-Circle_Small", t, 960f, 980f, 160f, 160f, typeof(Image), typeof(UI.SciFiJustRotate));
            GameObject frame = Ui("Sci-fi-Frame", t, 200f, 980f, 240f, 100f, typeof(Image), typeof(SciFiImageColorControl));
            var colors = frame.GetComponent<SciFiImageColorControl>();
            colors.theImage = frame.GetComponent<Image>();
            colors.normalColor = Color.white;
            colors.highlightColor = Color.cyan;
        }

        private static void BuildGameGrid(Assets assets, PlayerOptions options)
        {
            Camera red = Go("RedCamera", null, typeof(Camera)).GetComponent<Camera>();
            Camera blue = Go("BlueCamera", null, typeof(Camera)).GetComponent<Camera>();
            // Both cameras start at the same position and orthographic size. Only Blue is then
            // turned 180 degrees about z, so Blue's view shows the board upside down compared with
            // Red's.
            foreach (Camera cam in new[] { red, blue })
            {
                cam.transform.position = new Vector3(0f, 0f, -10f);
                cam.orthographicSize = 8f;
            }
            blue.transform.rotation = Quaternion.Euler(0f, 0f, 180f);

            GameObject rig = Go("CameraRig", null, typeof(Camera), typeof(GameManager), typeof(GridSectorInput),
                typeof(CameraShake), typeof(MainCameraZoom), typeof(Animations));
            Set(rig.GetComponent<GameManager>(), "redCamera", red);
            Set(rig.GetComponent<GameManager>(), "blueCamera", blue);
            // The view is the human side's; with Red not played by a human, Blue's when it is.
            bool redHuman = options.RedHuman && options.Ollama != Faction.Red;
            bool blueHuman = options.BlueHuman && options.Ollama != Faction.Blue;
            // For example, RedHuman true with Ollama set to Red makes redHuman false; with
            // BlueHuman false the view stays Red. RedHuman false and BlueHuman true with no Ollama
            // side gives Blue.
            Set(rig.GetComponent<GameManager>(), "currentPlayerFaction", !redHuman && blueHuman ? Faction.Blue : Faction.Red);
            Set(rig.GetComponent<Animations>(), "explosionShipVFX", assets.Explosion);

            GameObject board = Go("Board", null, typeof(GridGenerator), typeof(SectorHighlightManager));
            var grid = board.GetComponent<GridGenerator>();
            Set(grid, "sectorDatabase", assets.Sectors);
            Set(grid, "planetDatabase", assets.Planets);
            Set(grid, "shipDatabase", assets.Ships);
            // layoutSeed takes Seed even when it is 0, unlike randomSeed below.
            Set(grid, "layoutSeed", options.Seed);
            Set(board.GetComponent<SectorHighlightManager>(), "graphProperty", assets.Graph);

            GameObject ui = UiCanvas("GameUI");
            var uiManager = ui.AddComponent<UIGameManager>();
            // The two side panels differ only in their x position (220 and 1700) and their label.
            uiManager.panelRedFaction = Panel("PanelRed", ui.transform, 220f, "Red Faction");
            uiManager.panelBlueFaction = Panel("PanelBlue", ui.transform, 1700f, "Blue Faction");
            Set(uiManager, "matchEndPopupPrefab", assets.MatchEndPopup);
            GameObject factionDisplay = Ui("FactionDisplay", ui.transform, 960f, 1040f, 300f, 50f, typeof(Image), typeof(FactionUIDisplay));
            Set(factionDisplay.GetComponent<FactionUIDisplay>(), "factionImage", factionDisplay.GetComponent<Image>());
            Set(factionDisplay.GetComponent<FactionUIDisplay>(), "factionText", UiText("FactionText", factionDisplay.transform, 0f, 0f, 280f, 40f, ""));
            ui.AddComponent<GameGridLocalizationManager>();
            UiButton("Btn_RedPausa", ui.transform, 120f, 40f, "Menu", 200f);
            UiButton("Btn_BluePausa", ui.transform, 1800f, 40f, "Menu", 200f);
            ui.AddComponent<HumanPauseMenuButton>();

            GameObject match = Go("Match", null, typeof(PlayModeSimulationConfig), typeof(MatchSetupConfig),
                typeof(RuntimeMatchAiDriver), typeof(MatchPgnArchiveHost));
            var setup = match.GetComponent<MatchSetupConfig>();
            // The setup gets the adjusted flags, so a side handed to Ollama is never marked human
            // even if the options said so.
            Set(setup, "redIsHuman", redHuman);
            Set(setup, "blueIsHuman", blueHuman);
            Set(setup, "aiConfig", match.GetComponent<PlayModeSimulationConfig>());
            if (options.Seed != 0) Set(match.GetComponent<PlayModeSimulationConfig>(), "randomSeed", options.Seed);
            // When an Ollama side is chosen, a fresh settings asset is made on every build of this
            // scene and pointed at OllamaUrl. The new driver is given to its own field and to
            // RuntimeMatchAiDriver. With Faction.None, neither object exists.
            if (options.Ollama != Faction.None)
            {
                var settings = Asset<OllamaAiSettings>("OllamaAiSettings");
                settings.chatEndpointUrl = options.OllamaUrl;
                var ollama = match.AddComponent<OllamaMatchDriver>();
                Set(ollama, "_settings", settings);
                Set(ollama, "_ollamaFaction", options.Ollama);
                Set(match.GetComponent<RuntimeMatchAiDriver>(), "_ollamaDriver", ollama);
            }
        }

        /// <summary>A side panel: ship title and description, sector coordinate and description.</summary>
        private static UIActionPanelManager Panel(string name, Transform parent, float x, string factionLabel)
        {
            // Children sit at fixed offsets down the panel, from y 420 to -300. The label name
            // drops "Panel", so PanelRed gets RedFactionLabel. The four other texts start empty
            // and are handed to the manager.
            GameObject panel = Ui(name, parent, x, 540f, 420f, 900f, typeof(Image), typeof(UIActionPanelManager));
            var manager = panel.GetComponent<UIActionPanelManager>();
            UiText(name.Replace("Panel", "") + "FactionLabel", panel.transform, 0f, 420f, 400f, 40f, factionLabel);
            Set(manager, "ShipTitle", UiText("ShipTitle", panel.transform, 0f, 360f, 400f, 60f, ""));
            Set(manager, "ShipDescription", UiText("ShipDescription", panel.transform, 0f, 100f, 400f, 420f, ""));
            Set(manager, "sectorCoordinate", UiText("SectorCoordinate", panel.transform, 0f, -160f, 400f, 40f, ""));
            Set(manager, "SectorDescription", UiText("SectorDescription", panel.transform, 0f, -300f, 400f, 240f, ""));
            return manager;
        }

        private static void BuildPause()
        {
            GameObject canvas = UiCanvas("PauseCanvas", 5000);
            Transform t = canvas.transform;
            UiText("PauseTitle", t, 960f, 860f, 600f, 80f, "Pause");
            // Each pause button shows its own object name as text, listed top to bottom from y 700
            // to 460, and its label gets a colour control with a yellow highlight.
            foreach (var (name, y) in new List<(string, float)>
            {
                ("Btn_Pause2", 700f), ("Btn_Pause1", 620f), ("Btn_Site", 540f), ("Btn_PauseQuit", 460f),
            })
            {
                Button button = UiButton(name, t, 960f, y, name);
                var highlight = Label(button).gameObject.AddComponent<PauseTMTextColorControl>();
                highlight.highlightColor = Color.yellow;
            }
            UiButton("Btn_ClosePage", t, 1300f, 860f, "X", 60f, 60f);
        }

        /// <summary>
        /// includeInactive is true, so a label on an inactive child is still found. A button
        /// without any TextMeshProUGUI gives null.
        /// </summary>
        private static TextMeshProUGUI Label(Button button) => button.GetComponentInChildren<TextMeshProUGUI>(true);
    }
}
