// The host's part of the engine: the project's assets (prefabs and ScriptableObjects) built in
// code. Art and sound are blank placeholders; ship stats come from HeadlessShipCatalog.
using System.Collections.Generic;
using TelreVia.Audio;
using TelreVia.Logic;
using TelreVia.Planet;
using TelreVia.Sector;
using TelreVia.Ship;
using TelreVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using static TelreVia.Player.Build;

namespace TelreVia.Player
{
    /// <summary>
    /// Builds every prefab and ScriptableObject once, in its constructor. Field initializers run
    /// before the constructor body, so Sectors, Planets, Ships, Graph and Sounds already exist as
    /// empty assets when the body fills them. Explosion and MatchEndPopup are readonly and can only
    /// be assigned there.
    /// </summary>
    internal sealed class Assets
    {
        public readonly SectorDatabase Sectors = Asset<SectorDatabase>("SectorDatabase");
        public readonly PlanetDatabase Planets = Asset<PlanetDatabase>("PlanetDatabase");
        public readonly ShipUnitDatabase Ships = Asset<ShipUnitDatabase>("ShipUnitDatabase");
        public readonly GraphProperty Graph = Asset<GraphProperty>("GraphProperty");
        public readonly SoundsCollectionSO Sounds = Asset<SoundsCollectionSO>("SoundsCollectionSO");
        /// <summary>
        /// Scenes.BuildHome reads these by index as SFX, SFXEngine, Music and UI, so reordering the
        /// array hands the audio manager the wrong groups.
        /// </summary>
        public readonly AudioMixerGroup[] MixerGroups =
        {
            new AudioMixerGroup { name = "SFX" }, new AudioMixerGroup { name = "SFXEngine" },
            new AudioMixerGroup { name = "Music" }, new AudioMixerGroup { name = "UI" },
        };
        public readonly GameObject Explosion;
        public readonly GameObject MatchEndPopup;

        /// <summary>
        /// One material is shared by all four sector prefabs, so the colours set in the constructor
        /// apply to every sector.
        /// </summary>
        private readonly Material _sectorMaterial = new Material("SectorHex");
        /// <summary>
        /// The collider in SectorPrefabAsset uses the same 0.866 by 1 size, so clicks land where
        /// the hex is drawn; change both together.
        /// </summary>
        private readonly Sprite _hex = new Sprite { name = "Hex", bounds = new Bounds(Vector3.zero, new Vector3(0.866f, 1f, 0f)) };
        private readonly Sprite _square = new Sprite { name = "Blank" };

        public Assets()
        {
            _sectorMaterial.SetColor("_Fill_Color", new Color(0.1f, 0.1f, 0.2f, 1f));
            _sectorMaterial.SetColor("_Edge_Color", new Color(0.3f, 0.3f, 0.5f, 1f));
            _sectorMaterial.SetFloat("_Edge_thickness", 0.05f);

            // Each listed SectorType gets one sector prefab; a type left out of this array gets no
            // prefab in the database.
            var sectors = new List<GameObject>();
            foreach (SectorType type in new[] { SectorType.Neutral, SectorType.StartZone, SectorType.BlackHole, SectorType.Star })
                sectors.Add(SectorPrefabAsset(type));
            Set(Sectors, "Sectors", sectors);

            Set(Planets, "Planets", new List<PlanetPrefab>
            {
                PlanetAsset("Star", CelestialBodyType.Star), PlanetAsset("BlackHole", CelestialBodyType.BlackHole),
                PlanetAsset("Asteroids", CelestialBodyType.Asteroids), PlanetAsset("Planet A", CelestialBodyType.Planet),
                PlanetAsset("Planet B", CelestialBodyType.Planet),
            });

            // A single missile prefab is built before the ship loop because every ship prefab of
            // both factions refers to this same object.
            GameObject missile = Engine.BuildPrefab(() =>
            {
                GameObject go = Go("Missile", null, typeof(SpriteRenderer));
                Effect("Trail", go.transform, "MissileLaunch");
                return go;
            });
            var units = new List<ShipUnitSettings>();
            // Each ship type from HeadlessShipCatalog gets one settings asset. The settings are
            // created and filled before ShipAsset runs because each faction prefab stores a
            // reference to them, so the red and blue prefabs of a type share one settings object
            // and one set of stats.
            foreach (KeyValuePair<ShipType, ShipData> stats in HeadlessShipCatalog.CreateByType())
            {
                var settings = Asset<ShipUnitSettings>("Settings_" + stats.Key);
                Set(settings, "id", stats.Key);
                Set(settings, "shipName", stats.Key.ToString());
                Set(settings, "stats", stats.Value);
                Set(settings, "redPrefab", ShipAsset(settings, stats.Key, Faction.Red, missile));
                Set(settings, "bluePrefab", ShipAsset(settings, stats.Key, Faction.Blue, missile));
                units.Add(settings);
            }
            // The list replaces whatever the database held, so it contains exactly the catalog's
            // ship types.
            Ships.archivioUnita = units;

            Sounds.FlagshipEngine = Sound("FlagshipEngine", SoundSO.AudioTypes.SFXEngine);
            Sounds.WarpEngine = Sound("WarpEngine", SoundSO.AudioTypes.SFXEngine);
            Sounds.DestroyerEngine = Sound("DestroyerEngine", SoundSO.AudioTypes.SFXEngine);
            Sounds.CruiserEngine = Sound("CruiserEngine", SoundSO.AudioTypes.SFXEngine);
            Sounds.BomberEngine = Sound("BomberEngine", SoundSO.AudioTypes.SFXEngine);
            Sounds.MotherEngine = Sound("MotherEngine", SoundSO.AudioTypes.SFXEngine);
            Sounds.DroneEngine = Sound("DroneEngine", SoundSO.AudioTypes.SFXEngine);
            Sounds.HyperSpaceIn = Sound("HyperSpaceIn", SoundSO.AudioTypes.SFX);
            Sounds.HyperSpaceOut = Sound("HyperSpaceOut", SoundSO.AudioTypes.SFX);
            Sounds.BlackHole = Sound("BlackHole", SoundSO.AudioTypes.SFX);
            // Sound always returns a one-element array. These two fields take a single SoundSO, so
            // element 0 is used, while the engine, hyperspace and black hole fields take the whole
            // array.
            Sounds.HoverButton = Sound("HoverButton", SoundSO.AudioTypes.UI)[0];
            Sounds.ClickButton = Sound("ClickButton", SoundSO.AudioTypes.UI)[0];

            Explosion = Engine.BuildPrefab(() =>
            {
                GameObject go = Go("Explosion", null, typeof(ExplosionController));
                Effect("Blast", go.transform, "Explosion");
                return go;
            });
            MatchEndPopup = Engine.BuildPrefab(PopupAsset);
        }

        /// <summary>
        /// The flags follow the type: StartZone and Neutral are team spawns, and Star and BlackHole
        /// can neither attack nor be attacked. For example, Star gives isTeamSpawn false and
        /// canAttackOrAttackable false, Neutral gives true and true, and StartZone gives true and
        /// true.
        /// </summary>
        private GameObject SectorPrefabAsset(SectorType type) => Engine.BuildPrefab(() =>
        {
            GameObject go = Go("Sector " + type, null, typeof(SpriteRenderer), typeof(Collider2D), typeof(SectorPrefab));
            go.layer = 7;
            var sprite = go.GetComponent<SpriteRenderer>();
            sprite.sharedMaterial = _sectorMaterial;
            sprite.sprite = _hex;
            go.GetComponent<Collider2D>().size = new Vector2(0.866f, 1f);
            var sector = go.GetComponent<SectorPrefab>();
            Set(sector, "sectorType", type);
            Set(sector, "isTeamSpawn", type == SectorType.StartZone || type == SectorType.Neutral);
            Set(sector, "canAttackOrAttackable", type != SectorType.Star && type != SectorType.BlackHole);
            var view = go.GetComponent<SectorView>();
            // The select AudioSource sits on the sector object itself. The four clips are made
            // inside this builder, so each sector type gets its own copies.
            Set(view, "audioSourceSelect", go.AddComponent<AudioSource>());
            Set(view, "audioClipHover", Clip("SectorHover", 0.2f));
            Set(view, "audioClipSelect", Clip("SectorSelect", 0.3f));
            Set(view, "audioClipTarget", Clip("SectorTarget", 0.3f));
            Set(view, "audioClipError", Clip("SectorError", 0.3f));
            return go;
        });

        /// <summary>
        /// Returns the PlanetPrefab component rather than the GameObject because that is what the
        /// Planets list holds. Planet A and Planet B differ only by name; both carry
        /// CelestialBodyType.Planet.
        /// </summary>
        private PlanetPrefab PlanetAsset(string name, CelestialBodyType type) => Engine.BuildPrefab(() =>
        {
            GameObject go = Go(name, null, typeof(SpriteRenderer), typeof(PlanetPrefab));
            go.GetComponent<SpriteRenderer>().sprite = _square;
            Set(go.GetComponent<PlanetPrefab>(), "planetData", new PlanetData { type = type });
            return go;
        }).GetComponent<PlanetPrefab>();

        /// <summary>
        /// The object name joins type and faction, so a type T for Blue is named T_Blue and
        /// coloured blue. The effects and engine objects are built as children so they become part
        /// of the prefab, and the engine flame hangs under EnginePivot with no sound.
        /// </summary>
        private GameObject ShipAsset(ShipUnitSettings settings, ShipType type, Faction faction, GameObject missile) => Engine.BuildPrefab(() =>
        {
            GameObject go = Go(type + "_" + faction, null, typeof(SpriteRenderer), typeof(ShipUnitPrefab), typeof(ShipUnitEngine));
            var body = go.GetComponent<SpriteRenderer>();
            body.sprite = _square;
            body.color = faction == Faction.Red ? Color.red : Color.blue;
            GameObject pivot = Go("EnginePivot", go.transform);
            Go("EngineSprite", pivot.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>().sprite = _square;
            var unit = go.GetComponent<ShipUnitPrefab>();
            Set(unit, "settings", settings);
            Set(unit, "shieldEffectPrefab", Effect("Shield", go.transform, "Shield"));
            Set(unit, "closeArmEffectPrefab", Effect("CloseArm", go.transform, "CloseArm"));
            Set(unit, "farArmEffectPrefab", Effect("FarArm", go.transform, "FarArm"));
            Set(unit, "misilPrefab", missile);
            Set(go.GetComponent<ShipUnitEngine>(), "engineParticleEffect", Effect("EngineFlame", pivot.transform, null));
            return go;
        });

        /// <summary>
        /// Makes a child object with a ParticleSystem. A clip name adds an AudioSource holding that
        /// clip; null adds none.
        /// </summary>
        private static ParticleSystem Effect(string name, Transform parent, string clip)
        {
            GameObject go = Go(name, parent, typeof(ParticleSystem));
            if (clip != null) go.AddComponent<AudioSource>().clip = Clip(clip);
            return go.GetComponent<ParticleSystem>();
        }

        /// <summary>
        /// Each call creates a new SoundSO named after the sound, with a clip of the same name, so
        /// no two fields share one asset. UI sounds pass 0.2 to Clip and all others pass 1.5.
        /// </summary>
        private static SoundSO[] Sound(string name, SoundSO.AudioTypes type)
        {
            var sound = Asset<SoundSO>(name);
            sound.AudioType = type;
            sound.Clip = Clip(name, type == SoundSO.AudioTypes.UI ? 0.2f : 1.5f);
            return new[] { sound };
        }

        /// <summary>The match-end popup: a window with title, body and one close button.</summary>
        private static GameObject PopupAsset()
        {
            // The root is 640 by 360, and its children are placed relative to it: texts at y 120
            // and 0, buttons along y -130 and a title bar and close button at y 160. The texts
            // start empty, so Screen.Print lists none of them until something fills them.
            // Screen.FindUi looks pieces up by the names given here.
            GameObject root = Ui("MatchEndPopup", null, 0f, 0f, 640f, 360f, typeof(Image), typeof(MatchEndPopupView));
            UiText("Text (TMP) (3)", root.transform, 0f, 120f, 560f, 60f, "");
            UiText("Text (TMP) (2)", root.transform, 0f, 0f, 560f, 160f, "");
            UiButton("Btn03Cyan", root.transform, 0f, -130f, "");
            Ui("Window001_CyanTitle", root.transform, 0f, 160f, 600f, 16f, typeof(Image));
            UiButton("Btn03Yellow", root.transform, -200f, -130f, "");
            UiButton("Btn_CloseWindow03", root.transform, 290f, 160f, "X", 40f, 40f);
            return root;
        }
    }
}
