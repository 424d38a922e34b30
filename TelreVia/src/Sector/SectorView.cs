/*
 * Owns how a sector looks. It caches the default fill color, edge color, edge thickness and shared
 * material of the sprite. It toggles the coordinate label, plays one-shot feedback clips and
 * parents ship and planet visuals under the sector. Sector-state and hover requests are passed on
 * to the sector's highlight manager. IsSelected and SectorState are plain properties written by
 * other code and read when the label is refreshed. Awake finds the SectorPrefab and fills the
 * cache, while OnValidate fills only the edge values in the editor.
 */
using TMPro;
using UnityEngine;
using TelreVia.Planet;

namespace TelreVia.Sector
{
    /// <summary>
    /// Incapsula l'aspetto del settore e l'interazione procedurale del materiale.
    /// Questo componente non cambia la logica del gioco: assume che i dati logici siano già corretti.
    /// 
    /// Responsabilità:
    /// - gestione del materiale procedurale e delle proprietà visive;
    /// - esposizione di cache utili a SectorHighlightManager.
    /// 
    /// Le richieste di stato/hover vengono inoltrate a SectorHighlightManager, che
    /// coordina le transizioni e l'uso delle maschere.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SectorPrefab))]
    public class SectorView : MonoBehaviour
    {
        [Header("Coordinate")]
        [SerializeField] private TextMeshProUGUI coordinateText;

        [Header("Audio Effects")]
        [SerializeField] private AudioClip audioClipHover;
        [SerializeField] private AudioClip audioClipSelect;
        [SerializeField] private AudioClip audioClipTarget;
        [SerializeField] private AudioClip audioClipError;
        /// <summary>
        /// All four clips play through this one source with PlayOneShot, so quick clicks overlap
        /// instead of cutting each other off.
        /// </summary>
        [SerializeField] private AudioSource audioSourceSelect;

        private SectorPrefab _sector;
        private GameObject _spaceshipVisual;
        private GameObject _planetVisual;
        /// <summary>
        /// Read from the shader properties _Fill_Color, _Edge_Color and _Edge_thickness of the
        /// sprite's shared material.
        /// </summary>
        private Color _defaultFillColor;
        private Color _defaultEdgeColor;
        private float _defaultThickness;
        private SpriteRenderer _spriteRenderer;
        /// <summary>
        /// Created on first use and handed to other code through PropBlock. This file never applies
        /// it to the renderer.
        /// </summary>
        private MaterialPropertyBlock _propBlock;
        /// <summary>
        /// The material that ResetMaterialToDefault puts back after ApplyTemporaryMaterial has
        /// swapped it out.
        /// </summary>
        private Material _defaultSharedMaterial;
        private bool _coordinateTextEnabled;
        /// <summary>
        /// The default is stored apart from the current flag, so the current value can be changed
        /// and later restored from CoordinateTextEnabledDefault. It stays true until
        /// ConfigureCoordinateText runs.
        /// </summary>
        private bool _coordinateTextEnabledDefault = true;

        // --- State tracking for safe restore ---
        public SectorStateView SectorState { get; set; }
        /// <summary>
        /// Setting this does not refresh the coordinate label. The new value is seen only on the
        /// next RefreshCoordinateText call.
        /// </summary>
        public bool IsSelected { get; set; }

        public Material DefaultSharedMaterial => _defaultSharedMaterial;
        public bool CoordinateTextEnabledDefault => _coordinateTextEnabledDefault;

        /// <summary>
        /// Unlike IsSelected, this setter refreshes the label right away.
        /// </summary>
        public bool CoordinateTextEnabled
        {
            get => _coordinateTextEnabled;
            set
            {
                _coordinateTextEnabled = value;
                RefreshCoordinateText();
            }
        }

        public Color DefaultFillColor => _defaultFillColor;
        public Color DefaultEdgeColor => _defaultEdgeColor;
        public float DefaultThickness => _defaultThickness;

        /// <summary>
        /// Filled lazily and stays null if there is no SpriteRenderer, so every caller checks for
        /// null.
        /// </summary>
        public SpriteRenderer SpriteRenderer
        {
            get
            {
                if (_spriteRenderer == null)
                    _spriteRenderer = GetComponent<SpriteRenderer>();
                return _spriteRenderer;
            }
        }

        public MaterialPropertyBlock PropBlock
        {
            get
            {
                if (_propBlock == null)
                    _propBlock = new MaterialPropertyBlock();
                return _propBlock;
            }
        }

        private void Awake()
        {
            _sector = GetComponent<SectorPrefab>();
            InitializeCache();
        }

        private void OnValidate()
        {
            if (_spriteRenderer == null)
                _spriteRenderer = GetComponent<SpriteRenderer>();
            if (_propBlock == null)
                _propBlock = new MaterialPropertyBlock();

            // Color.clear serves as the "not read yet" marker. Only the edge color and thickness
            // are filled here, while the fill color and default material are left to
            // InitializeCache.
            if (_defaultEdgeColor == Color.clear && _spriteRenderer != null && _spriteRenderer.sharedMaterial != null)
            {
                _defaultEdgeColor = _spriteRenderer.sharedMaterial.GetColor("_Edge_Color");
                _defaultThickness = _spriteRenderer.sharedMaterial.GetFloat("_Edge_thickness");
            }
        }

        public void InitializeCache()
        {
            if (_spriteRenderer == null)
                _spriteRenderer = GetComponent<SpriteRenderer>();

            if (_propBlock == null)
                _propBlock = new MaterialPropertyBlock();

            // Caches whatever shared material is assigned when it is called. If a temporary
            // material is applied at that moment, that material becomes the default.
            if (_spriteRenderer != null && _spriteRenderer.sharedMaterial != null)
            {
                _defaultFillColor = _spriteRenderer.sharedMaterial.GetColor("_Fill_Color");
                _defaultEdgeColor = _spriteRenderer.sharedMaterial.GetColor("_Edge_Color");
                _defaultThickness = _spriteRenderer.sharedMaterial.GetFloat("_Edge_thickness");
                _defaultSharedMaterial = _spriteRenderer.sharedMaterial;
            }
        }

        public void ConfigureCoordinateText(bool enabled)
        {
            _coordinateTextEnabledDefault = enabled;
            _coordinateTextEnabled = enabled;
            RefreshCoordinateText();
        }

        public void RefreshCoordinateText()
        {
            if (_sector == null || coordinateText == null)
                return;

            // With the flag off, the label shows only on an empty sector, with no ship and no
            // celestial body, that is selected, or that is not selected and in the Hovered state.
            // With the flag on, every empty sector shows it whatever its selection. A sector
            // holding a ship or a body never shows it.
            bool isOccupied = _sector.ShipInSector != Ship.ShipType.None;
            bool hasCelestialBody = _sector.CelestialBodyInSector != CelestialBodyType.None;
            bool isSelectedEmpty = IsSelected && !isOccupied && !hasCelestialBody;
            bool isHoveredEmpty = !IsSelected && SectorState == SectorStateView.Hovered && !isOccupied && !hasCelestialBody;

            if (!_coordinateTextEnabled)
            {
                coordinateText.text = _sector.CoordinateScacchistica;
                coordinateText.gameObject.SetActive(isSelectedEmpty || isHoveredEmpty);
                return;
            }

            coordinateText.text = _sector.CoordinateScacchistica;
            coordinateText.gameObject.SetActive(!(isOccupied || hasCelestialBody));
        }

        public void ApplyTemporaryMaterial(Material material)
        {
            if (material == null)
                return;

            SpriteRenderer spriteRenderer = this.SpriteRenderer;
            if (spriteRenderer == null)
                return;

            // Changes only which shared material this renderer points at, so no material instance
            // is created.
            spriteRenderer.sharedMaterial = material;
        }

        public void ResetMaterialToDefault()
        {
            SpriteRenderer spriteRenderer = this.SpriteRenderer;
            if (spriteRenderer == null)
                return;

            // If no default was ever cached, the current material becomes the default. Calling
            // this while a temporary material is applied therefore keeps that material.
            if (_defaultSharedMaterial == null)
                _defaultSharedMaterial = spriteRenderer.sharedMaterial;

            if (_defaultSharedMaterial != null)
                spriteRenderer.sharedMaterial = _defaultSharedMaterial;
        }

        public void PlaySelectSound()
        {
            if (audioSourceSelect != null && audioClipSelect != null)
                audioSourceSelect.PlayOneShot(audioClipSelect);
        }

        public void PlayTargetSound()
        {
            if (audioSourceSelect != null && audioClipTarget != null)
                audioSourceSelect.PlayOneShot(audioClipTarget);
        }

        public void PlayErrorSound()
        {
            if (audioSourceSelect != null && audioClipError != null)
                audioSourceSelect.PlayOneShot(audioClipError);
        }

        public void PlayHoverSound()
        {
            if (audioSourceSelect != null && audioClipHover != null)
                audioSourceSelect.PlayOneShot(audioClipHover);
        }

        /// <summary>
        /// Does nothing when there is no highlight manager. The SectorState property is not written
        /// here.
        /// </summary>
        public void SetSectorState(SectorStateView sectorState)
        {
            if (_sector?.HighlightManager != null)
                _sector.HighlightManager.SetSectorState(_sector, sectorState);
        }

        public void SetHover(bool isHovering)
        {
            if (_sector?.HighlightManager != null)
                _sector.HighlightManager.SetHover(_sector, isHovering);
        }

        public GameObject GetSpaceshipVisual() => _spaceshipVisual;
        public GameObject GetPlanetVisual() => _planetVisual;

        /// <summary>
        /// Passing null only clears the reference. Otherwise the visual is activated, parented
        /// while keeping its local transform and centered on the sector.
        /// </summary>
        public void SetSpaceshipVisual(GameObject gameObject)
        {
            _spaceshipVisual = gameObject;
            if (_spaceshipVisual == null)
                return;

            if (!_spaceshipVisual.activeSelf)
                _spaceshipVisual.SetActive(true);

            _spaceshipVisual.transform.SetParent(this.transform, worldPositionStays: false);
            _spaceshipVisual.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// The visual is stored and parented before the PlanetPrefab check, so it stays attached
        /// even when the method returns false with default planet data.
        /// </summary>
        public bool TryAttachPlanet(GameObject gameObject, out PlanetData planetData)
        {
            _planetVisual = gameObject;
            planetData = default;

            if (_planetVisual == null)
                return false;

            _planetVisual.transform.SetParent(this.transform, worldPositionStays: false);
            _planetVisual.transform.localPosition = Vector3.zero;

            PlanetPrefab planet = _planetVisual.GetComponent<PlanetPrefab>();
            if (planet == null)
                return false;

            // Passes the sector's world position, reduced to 2D, to the planet's orientation
            // method.
            planet.OrientaFacciaIlluminataVersoCentro((Vector2)this.transform.position);
            planetData = new PlanetData
            {
                type = planet.Type,
                canJump = planet.CanJump
            };

            return true;
        }
    }
}
