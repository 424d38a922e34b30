/*
 * Wraps a ship instance built from a ShipUnitSettings asset and switches its shield, close-weapon
 * and far-weapon particle effects. Awake turns all three effects off. While enabled, the component
 * listens to the static Animations attack start and end events, ignores other ships, and maps the
 * combat role to the matching effect. Initialize must be called after spawning to set the faction,
 * ShipName and GameObject name; until then ShipName is null.
 */
using UnityEngine;
using TelreVia.VFX;

namespace  TelreVia.Ship
{
    public class ShipUnitPrefab : MonoBehaviour
    {
        [SerializeField] private ShipUnitSettings settings;
        [SerializeField] private ParticleSystem shieldEffectPrefab;
        [SerializeField] private ParticleSystem closeArmEffectPrefab;
        [SerializeField] private ParticleSystem farArmEffectPrefab;
        [SerializeField] private GameObject misilPrefab;
   
        private Faction _playerFaction;

        public string ShipName { get; private set; }
        public ShipData BaseData => settings.BaseData;
        public Faction PlayerFaction => _playerFaction;
        /// <summary>
        /// Uses Unity's object-to-bool conversion: true when a far-weapon effect is assigned and
        /// not destroyed.
        /// </summary>
        public bool HasFarArmEffect => farArmEffectPrefab;
        public GameObject MissilePrefab => misilPrefab;
        /// <summary>
        /// Falls back to ShipType.None when no settings asset is referenced.
        /// </summary>
        public ShipType ShipType => settings?.Id ?? ShipType.None;

        private void Awake()
        {
            DeactivateShieldEffect();
            DeactivateCloseArmEffect();
            DeactivateFarArmEffect();
        }

        private void OnEnable()
        {
            Animations.OnAttackStart += HandleAttackStart;
            Animations.OnAttackEnd += HandleAttackEnd;
        }

        private void OnDisable()
        {
            Animations.OnAttackStart -= HandleAttackStart;
            Animations.OnAttackEnd -= HandleAttackEnd;
        }
        private void HandleAttackStart(GameObject ship, Animations.CombatRole role)
        {
            if (ship != gameObject) return;

            // Far and missile attackers share the far effect. Roles not listed here do nothing.
            switch (role)
            {
                case Animations.CombatRole.AttackerClose:
                    ActivateCloseArmEffect();
                    break;
                case Animations.CombatRole.Defender:
                    ActivateShieldEffect();
                    break;
                case Animations.CombatRole.AttackerFar:
                case Animations.CombatRole.AttackerMissile:
                    ActivateFarArmEffect();
                    break;
            }
        }

        private void HandleAttackEnd(GameObject ship, Animations.CombatRole role)
        {
            if (ship != gameObject) return;

            // Mirrors HandleAttackStart so that each effect turned on for a role is turned off by
            // the end event for the same role.
            switch (role)
            {
                case Animations.CombatRole.AttackerClose:
                    DeactivateCloseArmEffect();
                    break;
                case Animations.CombatRole.Defender:
                    DeactivateShieldEffect();
                    break;
                case Animations.CombatRole.AttackerFar:
                case Animations.CombatRole.AttackerMissile:
                    DeactivateFarArmEffect();
                    break;
            }
        }

        public void Initialize(Faction playerFaction)
        {
            this._playerFaction = playerFaction;
            ShipName = settings.ShipName;
            // Produces names such as "<ShipName>_Red", using the faction enum's text.
            gameObject.name = ($"{settings.ShipName}_{_playerFaction}");
        }

        public void ActivateShieldEffect()
        {
            VFXHelper.SetParticleEffectActiveAudio(shieldEffectPrefab, true);
        }

        public void DeactivateShieldEffect()
        {
            VFXHelper.SetParticleEffectActiveAudio(shieldEffectPrefab, false);
        }

        public void ActivateCloseArmEffect()
        {
            VFXHelper.SetParticleEffectActiveAudio(closeArmEffectPrefab, true);
        }

        public void DeactivateCloseArmEffect()
        {
            VFXHelper.SetParticleEffectActiveAudio(closeArmEffectPrefab, false);
        }

        public void ActivateFarArmEffect()
        {
            VFXHelper.SetParticleEffectActiveAudio(farArmEffectPrefab, true);
        }

        public void DeactivateFarArmEffect()
        {
            VFXHelper.SetParticleEffectActiveAudio(farArmEffectPrefab, false);
        }

        /// <summary>
        /// Both rotations are evaluated before the ||, so each weapon effect is always aimed. The
        /// result is true if at least one of them rotated.
        /// </summary>
        public bool RotateWeaponsTowards(Vector2 from, Vector2 to)
        {
            bool rotatedClose = VFXHelper.RotateEffectTowards(closeArmEffectPrefab, from, to);
            bool rotatedFar = VFXHelper.RotateEffectTowards(farArmEffectPrefab, from, to);
            return rotatedClose || rotatedFar;
        }

    }


}
