/*
 * Plays the board's visual side of committed match results: ship moves, warp teleports, mother
 * gravitational translations, melee and missile attacks, promotions, explosions and black-hole
 * deaths. A committed match reaches HandleMatchCommitted, which starts PlayCommitPresentation.
 * That path defers a mother checkmate self-destruct until the board is idle, runs
 * PlayCommitRoutine, or applies BoardVisualSync directly when movement animation is off.
 * PlayCommitRoutine starts the attacker, attack and formation coroutines in the same frame, waits
 * until the shared activeAnimations counter reaches zero, then plays promotions, syncs the board
 * and waits for explosions. Tracked routines raise the counter when they start and lower it
 * through EndMovementAnimation, while static events let other components hang sounds and effects
 * on each phase.
 */
using UnityEngine;
using System.Collections;
using TelreVia.Ship;
using TelreVia.Sector;

namespace TelreVia.VFX
{
    public class Animations : MonoBehaviour
    {
        /// <summary>
        /// Invoked at the start of every spaghettification run. It is a public static delegate
        /// field rather than an event, so any code can assign it as well as subscribe to it.
        /// </summary>
        public static System.Action OnBlackHole;
        /// <summary>
        /// Sector whose mother checkmate self-destruct is waiting to play.
        /// PresentMotherCheckmateWhenIdle sets it, and it is cleared once the explosions finish or
        /// the component is disabled. ShouldRetainEmptySectorVisual compares against it by
        /// reference.
        /// </summary>
        private SectorPrefab _deferredMotherCheckmateSector;
        /// <summary>
        /// Explosion prefab used for non-black-hole destructions. When it is null, no explosion is
        /// spawned and GetMotherExplosionCompletionDelaySeconds reports zero.
        /// </summary>
        [SerializeField] private GameObject explosionShipVFX;
        [SerializeField] private AudioSource audioSourceSelect;

        [Header("Movement Animation")]
        [SerializeField] private bool enableMovementAnimation = true;
        /// <summary>
        /// Base duration of every ship transfer, teleport and formation collision, and of
        /// promotions. OnValidateMove keeps it at 0.01 seconds or more.
        /// </summary>
        [SerializeField] private float movementDurationSeconds = 0.35f;
        /// <summary>
        /// Wait before each transfer routine begins moving. AnimateShipTransfer replaces it with
        /// zero when forceSynchronousStart is set, for example in mother formation moves.
        /// </summary>
        [SerializeField] private float formationStaggerDelaySeconds = 0.06f;
        /// <summary>
        /// Length of each heading turn in RotateToDirectionRoutine. A value of zero makes ships
        /// snap to the new heading in one step.
        /// </summary>
        [SerializeField] private float preMoveRotationDurationSeconds = 0.08f;

        [Header("Generci VFX")]
        [SerializeField] private bool enableShipDestructionEffects = true;
        /// <summary>
        /// When destruction effects are disabled, this still lets HandleShipDestroyedVisual raise
        /// OnShipDestroyedVisual, so listeners hear about the loss without any explosion.
        /// </summary>
        [SerializeField] private bool emitShipDestroyedEventWhenEffectsDisabled = true;
        /// <summary>
        /// Full explosion delay for a mother at motherExplosionMaxHull. Lower hull values scale it
        /// down proportionally; see GetMotherExplosionCompletionDelaySeconds.
        /// </summary>
        [SerializeField] private float motherExplosionDurationSeconds = 2f;
        [SerializeField] private int motherExplosionMaxHull = 4;
        /// <summary>
        /// Maps linear time to travel progress for MultiStepWarp moves. With these keys a ship
        /// covers 30% of the path in the first 15% of the time, only 40% more across the middle
        /// 70%, and the last 30% in the final 15%. The result is a quick launch, a slow cruise and
        /// a quick arrival.
        /// </summary>
        [SerializeField] private AnimationCurve multiStepWarpCurve = new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 6f),
            new Keyframe(0.15f, 0.3f, 6f, 2f),
            new Keyframe(0.85f, 0.7f, 2f, 6f),
            new Keyframe(1f, 1f, 6f, 0f));

        [Header("Gravitational Translation")]
        [SerializeField] private Material materialGravitational;
        /// <summary>
        /// Particle prefab instantiated as a child of the moving mother during a gravitational
        /// translation, then stopped and destroyed 0.3 seconds after the move ends.
        /// </summary>
        [SerializeField] private ParticleSystem particleSystemGravitational;

        /// <summary>
        /// Portal material shown on a teleport's source sector and on a promotion sector while the
        /// ship disappears.
        /// </summary>
        [SerializeField] private Material materialPortalIn;
        /// <summary>
        /// Portal material shown on a teleport's destination sector and swapped onto a promotion
        /// sector before the ship reappears.
        /// </summary>
        [SerializeField] private Material materialPortalOut;
        [Header("Teleport Effect")]
        [SerializeField] private float teleportPrepDurationSeconds = 0.05f;
        [SerializeField] private float teleportDisappearDurationSeconds = 0.15f;
        [SerializeField] private float teleportDarkIntervalSeconds = 0.02f;
        [SerializeField] private float teleportAppearDurationSeconds = 0.2f;
        /// <summary>
        /// Peak uniform scale reached at 60% of the appear phase before the ship settles back to
        /// its original size. OnValidateMoveTeleport keeps it at 1 or more.
        /// </summary>
        [SerializeField] private float teleportScaleOvershoot = 1.2f;
        /// <summary>
        /// Vertical stretch reached at the end of the needle part of the disappear phase, before
        /// the ship collapses to 1% of its size.
        /// </summary>
        [SerializeField] private float teleportMaxScaleY = 1.5f;
        /// <summary>
        /// Horizontal squeeze paired with teleportMaxScaleY, which turns the ship into a thin
        /// needle. It is clamped to between 0.01 and 1.
        /// </summary>
        [SerializeField] private float teleportNeedleMinScaleX = 0.1f;
        /// <summary>
        /// Half-range of the random per-frame position jitter applied around the source sector
        /// during the prep phase.
        /// </summary>
        [SerializeField] private float teleportTremoloIntensity = 0.03f;

        [Header("Combat Impact")]
        [SerializeField] private float attackImpactRecoilDistance = 0.18f;
        [SerializeField] private float attackImpactDurationSeconds = 0.08f;
        [SerializeField] private float attackImpactReturnDurationSeconds = 0.06f;
        [SerializeField] private float attackKnockbackDurationSeconds = 0.32f;
        /// <summary>
        /// Distance, along the impact direction, at which a melee attacker stops short of the
        /// target's sector centre. With the target at (3,0), the attacker at (0,0) and 0.5, the
        /// approach point is (2.5,0).
        /// </summary>
        [SerializeField] private float closeAttackStopDistanceSectors = 0.5f;
        [SerializeField] private float closeAttackApproachDurationSeconds = 0.12f;
        [SerializeField] private float closeAttackReturnDurationSeconds = 0.12f;
        /// <summary>
        /// Effect prefab attached as a child of a ship being pulled into a black hole, once the
        /// ship has covered half of its initial distance to the singularity.
        /// </summary>
        [SerializeField] private GameObject blackHoleVFX;
        /// <summary>
        /// Progress curve for shield knockback moves in MoveVisualRoutine. These keys reach 45% of
        /// the distance by a quarter of the time and then slow through the middle, giving a sharp
        /// shove followed by a slide.
        /// </summary>
        [SerializeField] private AnimationCurve attackKnockbackImpulseCurve = new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 5f),
            new Keyframe(0.25f, 0.45f, 3f, 3f),
            new Keyframe(0.5f, 0.62f, 1f, 2f),
            new Keyframe(0.8f, 0.9f, 2f, 4f),
            new Keyframe(1f, 1f, 4f, 0f));
        /// <summary>
        /// Hold time of a close strike or a non-missile far attack, between the OnAttackStart and
        /// OnAttackEnd events. It is also the fallback wait when a missile cannot be spawned.
        /// </summary>
        [SerializeField] private float attackDurationSeconds = 4f;

        [Header("Remote Missile")]
        [SerializeField] private float remoteMissileFlightDurationSeconds = 0.6f;
        [SerializeField] private float remoteMissileMinFlightDurationSeconds = 0.22f;
        [SerializeField] private float remoteMissileSpeedSectorsPerSecond = 5.5f;
        /// <summary>
        /// Peak sideways wobble of the missile. It is multiplied by a sine wave and by the
        /// remaining fraction of flight, so the wobble fades to nothing at impact.
        /// </summary>
        [SerializeField] private float remoteMissileOscillationAmplitude = 0.12f;
        [SerializeField] private float remoteMissileOscillationCycles = 2.2f;
        /// <summary>
        /// Distance ahead of the attacker, along the firing direction, at which the missile is
        /// instantiated.
        /// </summary>
        [SerializeField] private float remoteMissileSpawnOffset = 0.35f;
        [SerializeField] private float remoteMissileImpactRecoilDistance = 0.08f;
        [SerializeField] private float remoteMissileImpactRecoilDurationSeconds = 0.06f;

        [SerializeField] private AudioClip audioBlackHole;
        [Header("black Hole")]
        [SerializeField] private float blackHoleSpaghettificationDurationSeconds = 0.45f;
        [SerializeField] private float blackHoleStretchScaleY = 2.8f;
        [SerializeField] private float blackHoleSqueezeScaleX = 0.18f;
        [SerializeField] private float blackHoleFinalScaleMultiplier = 0.05f;
        /// <summary>
        /// Extra rotation added on top of the heading toward the singularity. It grows with the
        /// square of progress, so the spin starts slowly and reaches the full angle at the end.
        /// </summary>
        [SerializeField] private float blackHoleSpiralDegrees = 180f;

        /// <summary>
        /// Raised by HandleShipDestroyedVisual with the ship's sector, visual, type and faction,
        /// whether the ship explodes or is pulled into a black hole.
        /// </summary>
        public static event System.Action<SectorPrefab, GameObject, ShipType, Faction> OnShipDestroyedVisual;
        /// <summary>
        /// Raised by the attack routine with the ship visual and its role: the defender is
        /// announced first, then the attacker as close, far or missile.
        /// </summary>
        public static event System.Action<GameObject, CombatRole> OnAttackStart;
        public static event System.Action<GameObject, CombatRole> OnAttackEnd;

        /// <summary>
        /// Clamps attack timings so each move lasts at least 0.01 seconds and distances are not
        /// negative. An empty knockback curve is replaced with an ease-in-out so knockback moves
        /// still reach their destination.
        /// </summary>
        private void OnValidateAttack()
        {
            attackImpactRecoilDistance = Mathf.Max(0f, attackImpactRecoilDistance);
            attackImpactDurationSeconds = Mathf.Max(0.01f, attackImpactDurationSeconds);
            attackImpactReturnDurationSeconds = Mathf.Max(0.01f, attackImpactReturnDurationSeconds);
            attackKnockbackDurationSeconds = Mathf.Max(0.01f, attackKnockbackDurationSeconds);
            closeAttackStopDistanceSectors = Mathf.Max(0f, closeAttackStopDistanceSectors);
            closeAttackApproachDurationSeconds = Mathf.Max(0.01f, closeAttackApproachDurationSeconds);
            closeAttackReturnDurationSeconds = Mathf.Max(0.01f, closeAttackReturnDurationSeconds);

            if (attackKnockbackImpulseCurve == null || attackKnockbackImpulseCurve.length == 0)
            {
                attackKnockbackImpulseCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            }
        }

        /// <summary>
        /// Starts the attack presentation and returns at once; callers learn it has finished only
        /// through IsAnyAnimationRunning or the completion events. Nothing plays when the target
        /// visual or its sector is null.
        /// </summary>
        public void AnimateAttackImpactAndResolve(GameObject targetShipVisual, SectorPrefab targetSector, SectorPrefab attackerSector, GameObject attackerShipVisual, SectorPrefab knockbackDestination, bool targetDestroyed, bool isRemoteAttack, bool attackerEndsOnTargetSector = false, bool destroyAttackerAfterResolve = false)
        {
            if (targetShipVisual == null || targetSector == null)
            {
                return;
            }

            StartCoroutine(AnimateAttackImpactAndResolveRoutine(targetShipVisual, targetSector, attackerSector, attackerShipVisual, knockbackDestination, targetDestroyed, isRemoteAttack, attackerEndsOnTargetSector, destroyAttackerAfterResolve));
        }

        /// <summary>
        /// Order of a strike: the attacker turns or aims, a melee attacker closes in, the strike is
        /// held or a missile flies, and the target recoils. After that the target is either
        /// destroyed, or knocked back or returned. Facings are then restored, the attacker returns,
        /// and the attacker is destroyed too when requested.
        /// </summary>
        IEnumerator AnimateAttackImpactAndResolveRoutine(
            GameObject targetShipVisual,
            SectorPrefab targetSector,
            SectorPrefab attackerSector,
            GameObject attackerShipVisual,
            SectorPrefab knockbackDestination,
            bool targetDestroyed,
            bool isRemoteAttack,
            bool attackerEndsOnTargetSector = false,
            bool destroyAttackerAfterResolve = false)
        {
            // The counter is raised before the null checks, so every early yield break still
            // passes through the finally block below and keeps the count balanced.
            activeAnimations++;
            try
            {
                if (targetShipVisual == null || targetSector == null || attackerShipVisual == null || attackerSector == null)
                {
                    yield break;
                }

                Vector2 targetInitialFacing = targetShipVisual.transform.up;
                Vector2 attackerInitialFacing = Vector2.zero;
                ShipUnitPrefab attackerShip = attackerShipVisual.GetComponent<ShipUnitPrefab>();
                if (attackerShip == null)
                {
                    yield break;
                }

                // Mothers keep their hull heading and only aim through RotateWeaponsTowards, so
                // attackerInitialFacing stays zero for them. That value is read only in branches
                // that exclude mothers.
                if (attackerShip.ShipType == ShipType.Mother)
                {
                    attackerShip.RotateWeaponsTowards(attackerSector.transform.position, targetSector.transform.position);
                }
                else
                {
                    attackerInitialFacing = attackerShipVisual.transform.up;
                    yield return StartCoroutine(RotateToDirectionRoutine(attackerShipVisual, attackerSector.transform.position, targetSector.transform.position));
                }

                Vector3 targetPosition = targetSector.transform.position;
                ShipUnitPrefab targetShip = targetShipVisual.GetComponent<ShipUnitPrefab>();
                if (targetShip == null)
                {
                    yield break;
                }

                // The impact direction runs from the attacker's sector to the target's sector.
                // When the two coincide it falls back to the knockback direction, and then to the
                // target's current up vector, so Normalize never receives a zero vector.
                Vector2 impactDirection = targetPosition - attackerSector.transform.position;
                // A remote strike on a mother turns the mother to face its attacker, because
                // mothers never recoil or move during the hit.
                if (isRemoteAttack && targetShip.ShipType == ShipType.Mother)
                {
                    yield return StartCoroutine(RotateToDirectionRoutine(targetShipVisual, targetSector.transform.position, attackerSector.transform.position));
                }

                if (impactDirection.sqrMagnitude <= 0.000001f && knockbackDestination != null)
                {
                    impactDirection = knockbackDestination.transform.position - targetPosition;
                }

                if (impactDirection.sqrMagnitude <= 0.000001f)
                {
                    impactDirection = targetShipVisual.transform.up;
                }

                impactDirection.Normalize();

                // Example: target at (3,0,z), attacker at (0,0) and recoil 0.18 give the direction
                // (1,0) and a recoil point of (3.18,0,z).
                Vector3 recoilPosition = targetPosition + (Vector3)(impactDirection * attackImpactRecoilDistance);
                Vector3 attackerOriginalPosition = Vector3.zero;
                bool attackerApproached = false;

                // Melee branch. The defender event fires first. A non-mother attacker then slides
                // to the approach point, keeping its own z, and attackerApproached records that it
                // must move back later.
                if (!isRemoteAttack)
                {
                    OnAttackStart?.Invoke(targetShipVisual, CombatRole.Defender);

                    if (attackerShip.ShipType != ShipType.Mother)
                    {
                        attackerOriginalPosition = attackerShipVisual.transform.position;
                        Vector3 approachPosition = new Vector3(
                            targetPosition.x - impactDirection.x * closeAttackStopDistanceSectors,
                            targetPosition.y - impactDirection.y * closeAttackStopDistanceSectors,
                            attackerOriginalPosition.z);
                        yield return StartCoroutine(MoveVisualRoutine(attackerShipVisual, attackerOriginalPosition, approachPosition, closeAttackApproachDurationSeconds, null));
                        attackerApproached = true;
                    }

                    // Non-mother targets recoil right away in melee; mothers stay in place.
                    if (targetShip.ShipType != ShipType.Mother)
                    {
                        yield return StartCoroutine(MoveVisualRoutine(targetShipVisual, targetPosition, recoilPosition, attackImpactDurationSeconds, null));
                    }
                }
                else
                {
                    OnAttackStart?.Invoke(targetShipVisual, CombatRole.Defender);
                }

                // A remote attack whose visuals are within 1 unit of each other is played as a
                // close strike, with the AttackerClose role, instead of a missile or far shot.
                if (!isRemoteAttack || Vector3.Distance(attackerShipVisual.transform.position, targetShipVisual.transform.position) <= 1f)
                {
                    // The try/finally pairs the end events with the start events however this
                    // block is left, including when the routine exits during the wait.
                    try
                    {
                        OnAttackStart?.Invoke(attackerShipVisual, CombatRole.AttackerClose);
                        yield return new WaitForSeconds(attackDurationSeconds);
                    }
                    finally
                    {
                        OnAttackEnd?.Invoke(attackerShipVisual, CombatRole.AttackerClose);
                        OnAttackEnd?.Invoke(targetShipVisual, CombatRole.Defender);
                    }
                }
                else
                {
                    try
                    {
                        // A missile is fired only when the attacker has a missile prefab and no
                        // far-arm effect. Otherwise the attack is announced as AttackerFar and
                        // simply held for attackDurationSeconds.
                        bool hasMissile = attackerShip != null
                            && !attackerShip.HasFarArmEffect
                            && attackerShip.MissilePrefab != null;
                        if (hasMissile)
                        {
                            OnAttackStart?.Invoke(attackerShipVisual, CombatRole.AttackerMissile);
                            yield return StartCoroutine(AnimateRemoteMissileFallbackRoutine(attackerShipVisual, targetShipVisual, attackerShip.MissilePrefab));
                        }
                        else
                        {
                            OnAttackStart?.Invoke(attackerShipVisual, CombatRole.AttackerFar);
                            yield return new WaitForSeconds(attackDurationSeconds);
                        }

                        // A remote target recoils only after the missile has landed, starting from
                        // wherever it currently sits rather than from the sector centre.
                        if (targetShip.ShipType != ShipType.Mother && targetShipVisual != null)
                        {
                            Vector3 currentTargetPosition = targetShipVisual.transform.position;
                            yield return StartCoroutine(MoveVisualRoutine(targetShipVisual, currentTargetPosition, recoilPosition, attackImpactDurationSeconds, null));
                        }
                    }
                    finally
                    {
                        OnAttackEnd?.Invoke(attackerShipVisual, CombatRole.AttackerFar);
                        OnAttackEnd?.Invoke(targetShipVisual, CombatRole.Defender);
                    }
                }

                // Destroyed target: the attacker finishes its return and turn before any
                // destruction. The routine then waits for all explosions, which keeps the counter
                // above zero so PlayCommitRoutine does not sync the board mid-explosion.
                if (targetDestroyed)
                {
                    if (attackerApproached)
                    {
                        // When attackerEndsOnTargetSector is set, the attacker advances into the
                        // centre of the target's sector instead of backing off to where it
                        // started.
                        Vector3 attackerReturnPosition = attackerEndsOnTargetSector ? targetPosition : attackerOriginalPosition;
                        yield return StartCoroutine(MoveVisualRoutine(attackerShipVisual, attackerShipVisual.transform.position, attackerReturnPosition, closeAttackReturnDurationSeconds, null));
                    }

                    if (attackerShip.ShipType != ShipType.Mother)
                    {
                        Vector2 attackerPosition = attackerShipVisual.transform.position;
                        yield return StartCoroutine(RotateToDirectionRoutine(attackerShipVisual, attackerPosition, attackerPosition + attackerInitialFacing.normalized));
                    }

                    if (destroyAttackerAfterResolve)
                    {
                        // An attacker killed in the same exchange is destroyed on the target
                        // sector, before the target itself.
                        ShipDestroyPresentation.DestroyWithEffects(targetSector, attackerShipVisual, this);
                    }

                    ShipDestroyPresentation.DestroyWithEffects(targetSector, targetShipVisual, this);
                    // The target sector's view stops referencing the destroyed visual.
                    targetSector.View?.SetSpaceshipVisual(null);
                    yield return ExplosionController.WaitUntilIdle();
                    yield break;
                }

                // Surviving non-mother target. If there is a knockback destination, it slides
                // there from the recoil point along the impulse curve. Otherwise it returns to its
                // sector centre over attackImpactReturnDurationSeconds.
                if (targetShip.ShipType != ShipType.Mother)
                {
                    if (knockbackDestination != null)
                    {
                        Vector3 knockbackPosition = knockbackDestination.transform.position;
                        yield return StartCoroutine(MoveVisualRoutine(targetShipVisual, recoilPosition, knockbackPosition, attackKnockbackDurationSeconds, attackKnockbackImpulseCurve));
                    }
                    else
                    {
                        yield return StartCoroutine(MoveVisualRoutine(targetShipVisual, recoilPosition, targetPosition, attackImpactReturnDurationSeconds, null));
                    }
                }

                // After a remote hit, the target turns back to the facing it had when the routine
                // began. RotateToDirectionRoutine does nothing when the heading is already within
                // half a degree.
                if (isRemoteAttack && targetShip.ShipType != ShipType.Mother && targetShipVisual != null)
                {
                    Vector2 targetCurrentPosition = targetShipVisual.transform.position;
                    yield return StartCoroutine(RotateToDirectionRoutine(targetShipVisual, targetCurrentPosition, targetCurrentPosition + targetInitialFacing.normalized));
                }

                if (attackerShip.ShipType != ShipType.Mother)
                {
                    Vector2 attackerPosition = attackerShipVisual.transform.position;
                    yield return StartCoroutine(RotateToDirectionRoutine(attackerShipVisual, attackerPosition, attackerPosition + attackerInitialFacing.normalized));
                }

                if (attackerApproached)
                {
                    Vector3 attackerReturnPosition = attackerEndsOnTargetSector ? targetPosition : attackerOriginalPosition;
                    yield return StartCoroutine(MoveVisualRoutine(attackerShipVisual, attackerShipVisual.transform.position, attackerReturnPosition, closeAttackReturnDurationSeconds, null));
                }

                // With a surviving target, an attacker destroyed by the counterattack explodes
                // after it has returned. The routine waits for that explosion before ending.
                if (destroyAttackerAfterResolve)
                {
                    ShipDestroyPresentation.DestroyWithEffects(targetSector, attackerShipVisual, this);
                    yield return ExplosionController.WaitUntilIdle();
                }
            }
            finally
            {
                EndMovementAnimation(targetShipVisual);
            }
        }

        /// <summary>
        /// Moves a visual from one point to another over at least 0.01 seconds while keeping its
        /// starting z. An optional curve maps the progress, and its output is clamped to [0,1], so
        /// overshooting keys cannot carry the ship past either end. The routine stops quietly if
        /// the visual is destroyed, and snaps exactly to the end point. It does not touch the
        /// animation counter.
        /// </summary>
        IEnumerator MoveVisualRoutine(GameObject shipVisual, Vector3 from, Vector3 to, float durationSeconds, AnimationCurve travelCurve)
        {
            if (shipVisual == null)
            {
                yield break;
            }

            float duration = Mathf.Max(0.01f, durationSeconds);
            float elapsed = 0f;
            float z = shipVisual.transform.position.z;

            while (elapsed < duration)
            {
                if (shipVisual == null)
                {
                    yield break;
                }

                elapsed += Time.deltaTime;
                float linearT = Mathf.Clamp01(elapsed / duration);
                float curvedT = travelCurve != null ? Mathf.Clamp01(travelCurve.Evaluate(linearT)) : linearT;
                Vector3 nextPosition = Vector3.LerpUnclamped(from, to, curvedT);
                shipVisual.transform.position = new Vector3(nextPosition.x, nextPosition.y, z);
                yield return null;
            }

            if (shipVisual != null)
            {
                shipVisual.transform.position = new Vector3(to.x, to.y, z);
            }
        }

        /// <summary>
        /// Keeps the stretch at 1 or more and the squeeze and final shrink between 0.01 and 1, so
        /// the ship never flips or vanishes to zero scale before the end.
        /// </summary>
        private void OnValidateBlackHole()
        {
            blackHoleSpaghettificationDurationSeconds = Mathf.Max(
                0.01f,
                blackHoleSpaghettificationDurationSeconds);
            blackHoleStretchScaleY = Mathf.Max(1f, blackHoleStretchScaleY);
            blackHoleSqueezeScaleX = Mathf.Clamp(blackHoleSqueezeScaleX, 0.01f, 1f);
            blackHoleFinalScaleMultiplier = Mathf.Clamp(blackHoleFinalScaleMultiplier, 0.01f, 1f);
            blackHoleSpiralDegrees = Mathf.Max(0f, blackHoleSpiralDegrees);
        }

        /// <summary>
        /// Tells callers how long a ship's destruction visual will take. Only mothers with effects
        /// enabled get a nonzero delay. A mother in a black-hole sector with a known singularity
        /// target gets the spaghettification time; any other mother gets the hull-scaled explosion
        /// time. These are the same conditions HandleShipDestroyedVisual uses to pick a route.
        /// </summary>
        public float GetShipDestroyedVisualCompletionDelaySeconds(
            SectorPrefab sector,
            ShipType shipType,
            SectorPrefab blackHoleTarget = null,
            ShipData shipData = default)
        {
            if (!enableShipDestructionEffects || shipType != ShipType.Mother)
            {
                return 0f;
            }

            if (sector != null
                && (sector.SectorTypeZone == SectorType.BlackHole
                 || sector.CelestialBodyInSector == Planet.CelestialBodyType.BlackHole)
                && blackHoleTarget != null)
            {
                return Mathf.Max(0f, blackHoleSpaghettificationDurationSeconds);
            }

            return GetMotherExplosionCompletionDelaySeconds(shipData);
        }

        /// <summary>
        /// A hull of 0 or less counts as a full hull, and both values are at least 1. Example: a 2
        /// second duration, hull 2 and max hull 4 give 1 second; hull 6 gives 3 seconds, because
        /// the ratio is not capped.
        /// </summary>
        public float GetMotherExplosionCompletionDelaySeconds(ShipData shipData)
        {
            if (!enableShipDestructionEffects || explosionShipVFX == null)
            {
                return 0f;
            }

            int currentHull = Mathf.Max(1, shipData.shiphull > 0 ? shipData.shiphull : motherExplosionMaxHull);
            int maxHull = Mathf.Max(1, motherExplosionMaxHull);
            return Mathf.Max(0f, motherExplosionDurationSeconds * currentHull / maxHull);
        }

        /// <summary>
        /// Pulls a ship into a singularity with constant acceleration toward it. The acceleration
        /// is chosen so that, starting from rest, the ship would cover the initial distance in
        /// exactly the duration, from d = a·T²/2. At the same time the ship turns, squeezes,
        /// stretches, shrinks and fades. The routine is not counted in activeAnimations, and it
        /// finishes the pending destruction through ShipDestroyPresentation when done.
        /// </summary>
        IEnumerator BlackHoleSpaghettificationRoutine(GameObject shipVisual, Vector3 singularityPosition)
        {
            OnBlackHole?.Invoke();
            Transform shipTransform = shipVisual.transform;
            Vector3 originalScale = shipTransform.localScale;
            float z = shipTransform.position.z;
            float duration = Mathf.Max(0.01f, blackHoleSpaghettificationDurationSeconds);
            Vector2 velocity = Vector2.zero;
            Vector2 singularity2D = singularityPosition;
            float initialDistance = Vector2.Distance(shipTransform.position, singularity2D);
            // Example: a distance of 2 and a duration of 0.45 give an acceleration of about 19.75
            // units/s². The speed cap is about 8.89 units/s, the speed reached at the end under
            // constant acceleration from rest.
            float attractionAcceleration = 2f * initialDistance / (duration * duration);
            float maxAttractionSpeed = attractionAcceleration * duration;
            float vfxTriggerDistance = initialDistance * 0.5f;
            GameObject attachedBlackHoleVfx = null;
            // Renderer colours are captured once, so each frame's fade scales the original alpha
            // instead of compounding the previous frame's fade.
            SpriteRenderer[] renderers = shipVisual.GetComponentsInChildren<SpriteRenderer>(true);
            Color[] initialColors = new Color[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                initialColors[i] = renderers[i].color;
            }
            float elapsed = 0f;

            while (elapsed < duration)
            {
                if (shipVisual == null)
                {
                    yield break;
                }

                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                Vector2 shipPosition = shipTransform.position;
                Vector2 toSingularity = singularity2D - shipPosition;
                // Once the ship sits on the singularity, up is used as the direction, so the
                // heading stays defined and Normalize is never called on a zero vector.
                if (toSingularity.sqrMagnitude < 0.000001f)
                {
                    toSingularity = Vector2.up;
                }
                else
                {
                    toSingularity.Normalize();
                }

                // Subtracting 90 degrees turns the angle measured from the x axis into a z
                // rotation whose up vector points along the direction, which is how ship sprites
                // face.
                float angleDegrees = Mathf.Atan2(toSingularity.y, toSingularity.x) * Mathf.Rad2Deg - 90f;
                float angularT = t * t;
                float spiralDegrees = blackHoleSpiralDegrees * angularT;
                shipTransform.rotation = Quaternion.Euler(0f, 0f, angleDegrees + spiralDegrees);

                float squeezeT = t;
                float stretchT = t;
                float shrinkT = t;
                // All three scale factors follow progress linearly. With the defaults at the end,
                // width is 0.18 × 0.05 = 0.009 and height is 2.8 × 0.05 = 0.14 of the original.
                float scaleX = Mathf.Lerp(1f, blackHoleSqueezeScaleX, squeezeT);
                float scaleY = Mathf.Lerp(1f, blackHoleStretchScaleY, stretchT);
                float shrinkMultiplier = Mathf.Lerp(1f, blackHoleFinalScaleMultiplier, shrinkT);
                shipTransform.localScale = new Vector3(
                    originalScale.x * scaleX * shrinkMultiplier,
                    originalScale.y * scaleY * shrinkMultiplier,
                    originalScale.z);

                velocity += toSingularity * attractionAcceleration * Time.deltaTime;
                if (velocity.magnitude > maxAttractionSpeed)
                {
                    velocity = velocity.normalized * maxAttractionSpeed;
                }

                Vector2 nextPosition = shipPosition + velocity * Time.deltaTime;
                float previousDistance = Vector2.Distance(shipPosition, singularity2D);
                float nextDistance = Vector2.Distance(nextPosition, singularity2D);
                // If a step would carry the ship past the singularity, so that it ends up farther
                // away than before, it is placed exactly on the singularity instead of
                // overshooting.
                if (nextDistance > previousDistance)
                {
                    nextPosition = singularity2D;
                }

                shipTransform.position = new Vector3(nextPosition.x, nextPosition.y, z);
                // The black-hole effect is instantiated only once, as a child of the ship, when
                // the ship is within half of its starting distance.
                if (attachedBlackHoleVfx == null
                    && blackHoleVFX != null
                    && Vector2.Distance(nextPosition, singularity2D) <= vfxTriggerDistance)
                {
                    attachedBlackHoleVfx = Instantiate(
                        blackHoleVFX,
                        shipTransform.position,
                        shipTransform.rotation,
                        shipTransform);
                }

                // Alpha stays full until 55% of the duration, then eases smoothly to zero at the
                // end.
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, t));
                for (int i = 0; i < renderers.Length; i++)
                {
                    Color fadedColor = initialColors[i];
                    fadedColor.a *= fade;
                    renderers[i].color = fadedColor;
                }

                yield return null;
            }

            // Snaps the ship onto the singularity and hands it back to ShipDestroyPresentation to
            // finish the destruction. This is skipped if the visual was already destroyed.
            if (shipVisual != null)
            {
                shipTransform.position = new Vector3(singularity2D.x, singularity2D.y, z);
                ShipDestroyPresentation.CompletePendingAnimatedDestruction(shipVisual);
            }
        }

        /// <summary>
        /// The most recently enabled instance. OnDisable clears it only when it still refers to the
        /// instance being disabled, so disabling a stale copy does not hide the active one.
        /// </summary>
        public static Animations ActiveInstance
        {
            get;
            private set;
        }

        private void OnEnable()
        {
            ActiveInstance = this;
            // Subscribes to committed matches for as long as the component is enabled; OnDisable
            // removes the handler and drops any pending checkmate sector.
            TelreVia.Logic.MatchManager.OnMatchCommitted += HandleMatchCommitted;
        }

        private void OnDisable()
        {
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
            TelreVia.Logic.MatchManager.OnMatchCommitted -= HandleMatchCommitted;
            _deferredMotherCheckmateSector = null;
        }

        /// <summary>
        /// True only for the sector whose mother checkmate self-destruct is still waiting to play,
        /// so its ship visual is kept until the explosion.
        /// </summary>
        public bool ShouldRetainEmptySectorVisual(SectorPrefab sector)
        {
            return sector != null
                && _deferredMotherCheckmateSector != null
                && ReferenceEquals(_deferredMotherCheckmateSector, sector);
        }

        private void HandleMatchCommitted(TelreVia.Logic.MatchCommitContext context)
        {
            // Uncommitted results are ignored. Committed ones get this instance attached to their
            // context before presentation starts.
            if (!context.Result.IsCommitted)
            {
                return;
            }

            StartCoroutine(PlayCommitPresentation(context.WithPresentationAnimations(this)));
        }

        /// <summary>
        /// Three paths. A mother checkmate waits for the board to go idle and then self-destructs.
        /// With animation enabled, the full commit routine runs. Otherwise the board visuals are
        /// synced immediately and only explosions are awaited.
        /// </summary>
        private IEnumerator PlayCommitPresentation(TelreVia.Logic.MatchCommitContext context)
        {
            if (context.Result.IsMotherCheckmate)
            {
                yield return PresentMotherCheckmateWhenIdle(context);
                yield break;
            }

            if (IsMovementAnimationEnabled)
            {
                yield return StartCoroutine(PlayCommitRoutine(context));
            }
            else
            {
                TelreVia.Sector.BoardVisualSync.Apply(context);
                yield return ExplosionController.WaitUntilIdle();
            }
        }

        private IEnumerator PresentMotherCheckmateWhenIdle(TelreVia.Logic.MatchCommitContext context)
        {
            // The mother's visual is taken from the target, then the moving ship, then whatever
            // the clicked sector's view holds. The sector is recorded so its visual is retained
            // while waiting.
            SectorPrefab motherSector = context.ClickedSector as SectorPrefab;
            GameObject motherShipVisual = context.TargetShipVisual
                ?? context.MovingShipVisual
                ?? motherSector?.View?.GetSpaceshipVisual();
            _deferredMotherCheckmateSector = motherSector;

            // Waits a frame and then until no tracked animation runs, so the self-destruct plays
            // after the moves and strikes already under way.
            yield return null;
            yield return new WaitUntil(() => !IsAnyAnimationRunning);

            PresentMotherCheckmateSelfDestruct(motherSector, motherShipVisual);
            yield return ExplosionController.WaitUntilIdle();
            _deferredMotherCheckmateSector = null;
        }

        private void PresentMotherCheckmateSelfDestruct(SectorPrefab motherSector, GameObject motherShipVisual)
        {
            if (motherSector == null)
            {
                return;
            }

            // Falls back to the sector's current visual when no visual was passed. Without any
            // visual there is nothing to destroy.
            GameObject shipVisual = motherShipVisual ?? motherSector.View?.GetSpaceshipVisual();
            if (shipVisual == null)
            {
                return;
            }

            ShipDestroyPresentation.DestroyWithEffects(motherSector, shipVisual, this);
            motherSector.View?.SetSpaceshipVisual(null);
        }

        /// <summary>
        /// True only when the commit carries formation transfers and the clicked moving ship is a
        /// mother. In that case every follower starts in sync and the mother uses a gravitational
        /// translation.
        /// </summary>
        private static bool IsMotherFormationMove(
            TelreVia.Logic.MatchCommitResult commitResult,
            GameObject movingShipVisual,
            bool hasFormationTransfers)
        {
            if (!hasFormationTransfers || movingShipVisual == null)
            {
                return false;
            }

            ShipUnitPrefab movingShip = movingShipVisual.GetComponent<ShipUnitPrefab>();
            return movingShip != null && movingShip.ShipType == ShipType.Mother;
        }

        private void AnimateAttackerTransfer(
            TelreVia.Logic.MatchCommitResult commitResult,
            GameObject movingShipVisual,
            TelreVia.Logic.ILogicSector previousShip,
            bool hasFormationTransfers,
            bool isMotherFormationMove,
            SectorPrefab clickedSector)
        {
            if (clickedSector == null)
            {
                return;
            }

            // The clicked ship visibly moves only on plain movement or when it advanced after an
            // attack, and only when its source is a SectorPrefab. The selection display is
            // refreshed before the transfer starts.
            if (movingShipVisual != null
                && (commitResult.IsMovement
                    || commitResult.AttackerAdvanced)
                && previousShip is SectorPrefab previousSectorPrefab)
            {
                clickedSector.Selection?.RefreshSelectionVisualState(previousSectorPrefab, clickedSector);
                AnimateShipTransfer(movingShipVisual, previousSectorPrefab, clickedSector, hasFormationTransfers, isMotherFormationMove);
            }
        }

        private void AnimateAttackImpact(
            TelreVia.Logic.MatchCommitResult commitResult,
            GameObject targetShipVisual,
            TelreVia.Logic.ILogicSector previousShip,
            GameObject movingShipVisual,
            bool isRemoteAttack,
            SectorPrefab clickedSector)
        {
            if (clickedSector == null || !commitResult.IsAttack || targetShipVisual == null)
            {
                return;
            }

            // A knockback target sector is used only when the result shows a shield knockback
            // transfer.
            SectorPrefab attackerSector = previousShip as SectorPrefab;
            SectorPrefab knockbackDestination = commitResult.ShowsShieldKnockbackTransfer
                ? commitResult.SecondarySector as SectorPrefab
                : null;
            bool immediateTargetDestroyed = commitResult.ShowsTargetDestroyedOnClickedSector;
            bool attackerDestroyedByCounter = false;
            // The attacker counts as destroyed by counterattack when its source sector object
            // appears, by reference, among the sectors cleared during resolution.
            if (previousShip != null && commitResult.ClearedDuringResolution != null)
            {
                for (int i = 0; i < commitResult.ClearedDuringResolution.Count; i++)
                {
                    if (ReferenceEquals(commitResult.ClearedDuringResolution[i], previousShip))
                    {
                        attackerDestroyedByCounter = true;
                        break;
                    }
                }
            }

            AnimateAttackImpactAndResolve(
                targetShipVisual,
                clickedSector,
                attackerSector,
                movingShipVisual,
                knockbackDestination,
                immediateTargetDestroyed,
                isRemoteAttack,
                destroyAttackerAfterResolve: attackerDestroyedByCounter);
        }

        /// <summary>
        /// Starts one coroutine per formation transfer, without waiting. Collision transfers fly in
        /// and explode. Follower melee transfers run a full strike. Plain moves are skipped when
        /// either end is in the final cleared set, and otherwise move together when the formation
        /// is led by a mother.
        /// </summary>
        private void AnimateFormationTransfers(
            TelreVia.Logic.MatchCommitResult commitResult,
            System.Collections.Generic.HashSet<SectorPrefab> finalClearedSectors,
            bool isMotherFormationMove,
            SectorPrefab clickedSector)
        {
            if (commitResult.ShipTransfers == null)
            {
                return;
            }

            foreach (TelreVia.Logic.ShipSectorTransfer transfer in commitResult.ShipTransfers)
            {
                // Transfers whose sectors are not SectorPrefab instances, or whose source holds no
                // visual, have nothing to animate.
                if (!(transfer.SourceSector is SectorPrefab source)
                    || !(transfer.DestinationSector is SectorPrefab destination))
                {
                    continue;
                }

                GameObject transferShipVisual = source.View?.GetSpaceshipVisual();
                if (transferShipVisual == null)
                {
                    continue;
                }

                if (transfer.Kind == TelreVia.Logic.ShipTransferKind.CollisionDestroyOnArrival)
                {
                    clickedSector?.Selection?.RefreshSelectionVisualState(source, destination);
                    AnimateFormationCollisionDestroy(transferShipVisual, source, destination);
                    continue;
                }

                // Follower ship attacks the enemy on its destination sector: show a melee strike on arrival.
                if (transfer.Kind == TelreVia.Logic.ShipTransferKind.FollowerMeleeOnArrival)
                {
                    GameObject targetShipVisual = destination.View?.GetSpaceshipVisual();
                    clickedSector?.Selection?.RefreshSelectionVisualState(source, destination);
                    // The source view stops referencing the follower before the strike starts,
                    // because the follower leaves that sector either way.
                    source.View?.SetSpaceshipVisual(null);
                    if (targetShipVisual == null)
                    {
                        // With no visual on the destination there is no strike to show; a follower
                        // that dies anyway is shown colliding on arrival.
                        if (transfer.AttackerDestroyed)
                        {
                            AnimateFormationCollisionDestroy(transferShipVisual, source, destination);
                        }
                        continue;
                    }
                    SectorPrefab knockbackDestination = transfer.KnockbackDestination as SectorPrefab;
                    AnimateAttackImpactAndResolve(
                        targetShipVisual,
                        destination,
                        source,
                        transferShipVisual,
                        knockbackDestination,
                        transfer.TargetDestroyed,
                        isRemoteAttack: false,
                        attackerEndsOnTargetSector: transfer.AttackerAdvancesIntoTarget,
                        destroyAttackerAfterResolve: transfer.AttackerDestroyed);
                    continue;
                }

                // Sectors that end up cleared are left for BoardVisualSync, which avoids moving a
                // visual that is about to be removed.
                if (finalClearedSectors.Contains(source) || finalClearedSectors.Contains(destination))
                {
                    continue;
                }

                clickedSector?.Selection?.RefreshSelectionVisualState(source, destination);
                AnimateShipTransfer(transferShipVisual, source, destination, isFormationMove: true, forceSynchronousStart: isMotherFormationMove);
            }
        }

        /// <summary>
        /// Plays the main promotion and then each additional one, one after another, each waiting
        /// for the previous to finish. Nothing plays when movement animation is off or the result
        /// has no promotion.
        /// </summary>
        private IEnumerator AnimatePromotionIfNeeded(
            TelreVia.Logic.MatchCommitResult commitResult,
            GameObject movingShipVisual,
            SectorPrefab clickedSector)
        {
            if (!IsMovementAnimationEnabled || !commitResult.HasPromotion)
            {
                yield break;
            }

            if (commitResult.PromotionSector is SectorPrefab promotionSectorPrefab)
            {
                yield return AnimateSinglePromotion(promotionSectorPrefab, movingShipVisual, clickedSector);
            }

            if (commitResult.AdditionalPromotionSectors != null)
            {
                foreach (TelreVia.Logic.ILogicSector additionalSector in commitResult.AdditionalPromotionSectors)
                {
                    if (additionalSector is SectorPrefab additionalSectorPrefab)
                    {
                        yield return AnimateSinglePromotion(additionalSectorPrefab, movingShipVisual, clickedSector);
                    }
                }
            }
        }

        private IEnumerator AnimateSinglePromotion(
            SectorPrefab promotionSectorPrefab,
            GameObject movingShipVisual,
            SectorPrefab clickedSector)
        {
            GameObject promoteVisual = promotionSectorPrefab.View?.GetSpaceshipVisual();
            // If the promotion sector's view has no visual yet but it is the clicked sector, the
            // moving ship's visual is promoted, since it is the one arriving there.
            if (promoteVisual == null && clickedSector != null && promotionSectorPrefab == clickedSector)
            {
                promoteVisual = movingShipVisual;
            }

            if (promoteVisual == null)
            {
                yield break;
            }

            yield return StartCoroutine(AnimatePromoteDroneOnSector(promoteVisual, promotionSectorPrefab, MovementDurationSeconds, 0f));
        }

        /// <summary>
        /// Clamps missile settings. The last line raises the maximum flight time to the minimum
        /// when needed, so the Clamp in the missile routine always gets min ≤ max.
        /// </summary>
        private void OnValidateMissile()
        {
            remoteMissileFlightDurationSeconds = Mathf.Max(0.01f, remoteMissileFlightDurationSeconds);
            remoteMissileMinFlightDurationSeconds = Mathf.Max(0.01f, remoteMissileMinFlightDurationSeconds);
            remoteMissileSpeedSectorsPerSecond = Mathf.Max(0.01f, remoteMissileSpeedSectorsPerSecond);
            remoteMissileOscillationAmplitude = Mathf.Max(0f, remoteMissileOscillationAmplitude);
            remoteMissileOscillationCycles = Mathf.Max(0f, remoteMissileOscillationCycles);
            remoteMissileSpawnOffset = Mathf.Max(0f, remoteMissileSpawnOffset);
            remoteMissileImpactRecoilDistance = Mathf.Max(0f, remoteMissileImpactRecoilDistance);
            remoteMissileImpactRecoilDurationSeconds = Mathf.Max(0.01f, remoteMissileImpactRecoilDurationSeconds);
            remoteMissileFlightDurationSeconds = Mathf.Max(remoteMissileMinFlightDurationSeconds, remoteMissileFlightDurationSeconds);
        }

        IEnumerator AnimateRemoteMissileFallbackRoutine(GameObject attackerShipVisual, GameObject targetShipVisual, GameObject missilePrefab)
        {
            // Without both ships and a prefab, the missile is replaced by the plain hold, so the
            // attack keeps its timing.
            if (attackerShipVisual == null || targetShipVisual == null || missilePrefab == null)
            {
                yield return new WaitForSeconds(attackDurationSeconds);
                yield break;
            }

            Vector3 attackerPosition = attackerShipVisual.transform.position;
            Vector3 targetPosition = targetShipVisual.transform.position;
            Vector2 fireDirection = (Vector2)(targetPosition - attackerPosition);
            if (fireDirection.sqrMagnitude <= 0.000001f)
            {
                fireDirection = attackerShipVisual.transform.up;
            }
            fireDirection.Normalize();

            Vector3 spawnPosition = attackerPosition + (Vector3)(fireDirection * remoteMissileSpawnOffset);
            // The -90 offset orients the missile so its up vector points along the firing
            // direction, the same convention as the ships.
            Quaternion missileRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(fireDirection.y, fireDirection.x) * Mathf.Rad2Deg - 90f);

            GameObject spawnedMissile = Instantiate(missilePrefab, spawnPosition, missileRotation);
            AudioSource missileAudio = spawnedMissile.GetComponentInChildren<AudioSource>();
            if (missileAudio != null)
            {
                missileAudio.Play();
            }
            float missileZ = spawnedMissile.transform.position.z;

            float travelDistance = Vector2.Distance(spawnPosition, targetPosition);
            float speed = Mathf.Max(0.01f, remoteMissileSpeedSectorsPerSecond);
            float travelDuration = travelDistance / speed;
            float duration = Mathf.Clamp(travelDuration, remoteMissileMinFlightDurationSeconds, remoteMissileFlightDurationSeconds);
            float elapsed = 0f;

            Vector2 prevPosition2D = spawnPosition;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float linearT = Mathf.Clamp01(elapsed / duration);

                Vector2 startPosition = spawnPosition;
                // The start point stays fixed while the end point follows the target's live
                // position, so the missile homes in on a target that is recoiling or moving.
                Vector2 liveTargetPosition = targetShipVisual != null ? targetShipVisual.transform.position : targetPosition;
                Vector2 towardTarget = liveTargetPosition - startPosition;
                if (towardTarget.sqrMagnitude <= 0.000001f)
                {
                    towardTarget = fireDirection;
                }
                towardTarget.Normalize();
                Vector2 perpendicular = new Vector2(-towardTarget.y, towardTarget.x);

                // The sine wave runs through remoteMissileOscillationCycles half-turns of π and is
                // damped by (1 − t). With the defaults, halfway through the flight the offset is
                // sin(1.1π) × 0.12 × 0.5 ≈ −0.019 units.
                float oscillationFactor = Mathf.Sin(linearT * Mathf.PI * remoteMissileOscillationCycles) * remoteMissileOscillationAmplitude * (1f - linearT);
                Vector2 basePosition = Vector2.LerpUnclamped(startPosition, liveTargetPosition, linearT);
                Vector2 finalTravelPosition = basePosition + perpendicular * oscillationFactor;

                spawnedMissile.transform.position = new Vector3(finalTravelPosition.x, finalTravelPosition.y, missileZ);

                // The missile's rotation follows the motion it actually made this frame, wobble
                // included, and is left unchanged when it barely moved.
                Vector2 motion = finalTravelPosition - prevPosition2D;
                if (motion.sqrMagnitude > 0.000001f)
                {
                    float angle = Mathf.Atan2(motion.y, motion.x) * Mathf.Rad2Deg - 90f;
                    spawnedMissile.transform.rotation = Quaternion.Euler(0f, 0f, angle);
                }
                prevPosition2D = finalTravelPosition;

                yield return null;
            }

            // Snaps the missile onto the target, plays its impact effects and destroys it. The
            // effects survive because they are detached first.
            if (spawnedMissile != null)
            {
                Vector3 impactPosition = targetShipVisual != null ? targetShipVisual.transform.position : targetPosition;
                spawnedMissile.transform.position = new Vector3(impactPosition.x, impactPosition.y, missileZ);
                PlayMissileImpactParticles(spawnedMissile);
                Destroy(spawnedMissile);
            }
        }

        /// <summary>
        /// Frees each particle system on the missile that is not already playing, keeping its world
        /// position, so destroying the missile does not remove it. It is then activated, its audio
        /// played, and it is destroyed after its duration plus its longest start lifetime, at least
        /// 0.5 seconds. Example: duration 1 and lifetime 0.8 give 1.8 seconds.
        /// </summary>
        void PlayMissileImpactParticles(GameObject missile)
        {
            if (missile == null)
            {
                return;
            }

            ParticleSystem[] effects = missile.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem effect in effects)
            {
                if (effect == null || effect.isPlaying)
                {
                    continue;
                }

                effect.transform.SetParent(null, true);
                GameObject effectObject = effect.gameObject;
                if (!effectObject.activeSelf)
                {
                    effectObject.SetActive(true);
                }

                AudioSource effectAudio = effect.GetComponentInChildren<AudioSource>();
                if (effectAudio != null)
                {
                    effectAudio.Play();
                }

                effect.Play(true);

                ParticleSystem.MainModule main = effect.main;
                float effectDuration = main.duration + main.startLifetime.constantMax;
                Destroy(effectObject, Mathf.Max(0.5f, effectDuration));
            }
        }

        /// <summary>
        /// Stops emission and clears live particles, then destroys the effect object. The null
        /// check is repeated after the delay because the effect may have been destroyed meanwhile.
        /// </summary>
        IEnumerator StopAndDestroyParticleEffectRoutine(ParticleSystem effect, float delaySeconds)
        {
            if (effect == null)
            {
                yield break;
            }

            if (delaySeconds > 0f)
            {
                yield return new WaitForSeconds(delaySeconds);
            }

            if (effect == null)
            {
                yield break;
            }

            effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            Destroy(effect.gameObject);
        }

        /// <summary>
        /// Keeps all teleport phase lengths non-negative, with the disappear and appear phases at
        /// 0.01 seconds or more. Overshoot and stretch stay at least 1, and the needle squeeze
        /// stays between 0.01 and 1.
        /// </summary>
        private void OnValidateMoveTeleport()
        {
            teleportPrepDurationSeconds = Mathf.Max(0f, teleportPrepDurationSeconds);
            teleportDisappearDurationSeconds = Mathf.Max(0.01f, teleportDisappearDurationSeconds);
            teleportDarkIntervalSeconds = Mathf.Max(0f, teleportDarkIntervalSeconds);
            teleportAppearDurationSeconds = Mathf.Max(0.01f, teleportAppearDurationSeconds);
            teleportScaleOvershoot = Mathf.Max(1f, teleportScaleOvershoot);
            teleportMaxScaleY = Mathf.Max(1f, teleportMaxScaleY);
            teleportNeedleMinScaleX = Mathf.Clamp(teleportNeedleMinScaleX, 0.01f, 1f);
            teleportTremoloIntensity = Mathf.Max(0f, teleportTremoloIntensity);
        }

        /// <summary>
        /// Teleports a ship in four phases scaled to the given duration: jitter in place, stretch
        /// into a needle and collapse, stay hidden while jumping to the destination, then grow past
        /// full size and settle. The final scale is restored to the original.
        /// </summary>
        IEnumerator TeleportEffectRoutine(GameObject ship, SectorPrefab startSector, SectorPrefab endSector, float durationSeconds)
        {
            if (ship == null)
            {
                yield break;
            }

            if (startSector == null || endSector == null)
            {
                yield break;
            }

            Vector2 from = startSector.transform.position;
            Vector2 to = endSector.transform.position;
            float z = ship.transform.position.z;
            Transform shipTransform = ship.transform;
            Vector3 originalScale = shipTransform.localScale;
            Vector3 originalPosition = shipTransform.position;

            float totalDuration = Mathf.Max(0.01f, durationSeconds);
            float configuredDuration = teleportPrepDurationSeconds + teleportDisappearDurationSeconds + teleportDarkIntervalSeconds + teleportAppearDurationSeconds;
            // If every phase length is zero, the scale stays 1 instead of dividing by zero.
            float durationScale = configuredDuration > 0.0001f ? totalDuration / configuredDuration : 1f;
            float prepDuration = teleportPrepDurationSeconds * durationScale;
            float disappearDuration = teleportDisappearDurationSeconds * durationScale;
            float darkDuration = teleportDarkIntervalSeconds * durationScale;
            float appearDuration = teleportAppearDurationSeconds * durationScale;

            SpriteRenderer[] renderers = ship.GetComponentsInChildren<SpriteRenderer>(true);

            if (prepDuration > 0f)
            {
                float elapsedPrep = 0f;
                while (elapsedPrep < prepDuration)
                {
                    if (ship == null)
                    {
                        yield break;
                    }

                    elapsedPrep += Time.deltaTime;
                    float jitterX = UnityEngine.Random.Range(-teleportTremoloIntensity, teleportTremoloIntensity);
                    float jitterY = UnityEngine.Random.Range(-teleportTremoloIntensity, teleportTremoloIntensity);
                    shipTransform.position = new Vector3(from.x + jitterX, from.y + jitterY, z);
                    yield return null;
                }
            }

            // Clears the last jitter offset, so the collapse happens exactly on the source centre.
            shipTransform.position = new Vector3(from.x, from.y, z);

            if (disappearDuration > 0f)
            {
                float elapsedDisappear = 0f;
                // The first 55% of the disappear time stretches the ship into a needle; the rest
                // shrinks both axes down to 1% of the original. Example: 0.125 seconds gives a
                // needle phase of about 0.069 seconds.
                float needlePortion = disappearDuration * 0.55f;
                while (elapsedDisappear < disappearDuration)
                {
                    if (ship == null)
                    {
                        yield break;
                    }

                    elapsedDisappear += Time.deltaTime;

                    float scaleX;
                    float scaleY;
                    if (elapsedDisappear <= needlePortion)
                    {
                        float t = Mathf.Clamp01(needlePortion > 0f ? elapsedDisappear / needlePortion : 1f);
                        scaleX = Mathf.Lerp(1f, teleportNeedleMinScaleX, t);
                        scaleY = Mathf.Lerp(1f, teleportMaxScaleY, t);
                    }
                    else
                    {
                        float t = Mathf.Clamp01((elapsedDisappear - needlePortion) / Mathf.Max(0.0001f, disappearDuration - needlePortion));
                        scaleX = Mathf.Lerp(teleportNeedleMinScaleX, 0.01f, t);
                        scaleY = Mathf.Lerp(teleportMaxScaleY, 0.01f, t);
                    }

                    shipTransform.localScale = new Vector3(originalScale.x * scaleX, originalScale.y * scaleY, originalScale.z);
                    shipTransform.position = new Vector3(from.x, from.y, z);
                    yield return null;
                }
            }

            // The ship is hidden at 1% scale and moved to the destination while invisible, so the
            // jump itself is never seen.
            shipTransform.localScale = new Vector3(originalScale.x * 0.01f, originalScale.y * 0.01f, originalScale.z);
            for (int r = 0; r < renderers.Length; r++)
            {
                renderers[r].enabled = false;
            }

            shipTransform.position = new Vector3(to.x, to.y, z);

            if (darkDuration > 0f)
            {
                yield return new WaitForSeconds(darkDuration);
            }

            for (int r = 0; r < renderers.Length; r++)
            {
                renderers[r].enabled = true;
            }

            if (appearDuration > 0f)
            {
                float elapsedAppear = 0f;
                // The ship grows from 1% to the overshoot scale over 60% of the appear time, then
                // shrinks back to 1 over the remaining 40%.
                float growPortion = appearDuration * 0.6f;
                while (elapsedAppear < appearDuration)
                {
                    if (ship == null)
                    {
                        yield break;
                    }

                    elapsedAppear += Time.deltaTime;

                    float scale;
                    if (elapsedAppear <= growPortion)
                    {
                        float t = Mathf.Clamp01(growPortion > 0f ? elapsedAppear / growPortion : 1f);
                        scale = Mathf.Lerp(0.01f, teleportScaleOvershoot, t);
                    }
                    else
                    {
                        float t = Mathf.Clamp01((elapsedAppear - growPortion) / Mathf.Max(0.0001f, appearDuration - growPortion));
                        scale = Mathf.Lerp(teleportScaleOvershoot, 1f, t);
                    }

                    shipTransform.localScale = new Vector3(originalScale.x * scale, originalScale.y * scale, originalScale.z);
                    shipTransform.position = new Vector3(to.x, to.y, z);
                    yield return null;
                }
            }

            if (ship != null)
            {
                shipTransform.localScale = originalScale;
                shipTransform.position = new Vector3(to.x, to.y, z);
            }
            else
            {
                shipTransform.localScale = originalScale;
                shipTransform.position = originalPosition;
            }
        }

        public bool IsMovementAnimationEnabled
        {
            get => enableMovementAnimation;
        }

        public float MovementDurationSeconds
        {
            get => Mathf.Max(0.01f, movementDurationSeconds);
        }

        public float FormationStaggerDelaySeconds
        {
            get => Mathf.Max(0f, formationStaggerDelaySeconds);
        }

        public float PreMoveRotationDurationSeconds
        {
            get => Mathf.Max(0f, preMoveRotationDurationSeconds);
        }

        /// <summary>
        /// True while any tracked routine is still running. PlayCommitRoutine and the checkmate
        /// presentation wait on it.
        /// </summary>
        public bool IsAnyAnimationRunning
        {
            get => activeAnimations > 0;
        }

        /// <summary>
        /// Counts tracked routines in progress: attacks, transfers, teleports, gravitational
        /// translations, formation collisions and promotions. Black-hole pulls and missile flights
        /// are not counted on their own.
        /// </summary>
        private int activeAnimations;

        /// <summary>
        /// Fired when a ship engine animation begins.
        /// </summary>
        public static event System.Action<GameObject> OnImpulseEngine;

        /// <summary>
        /// Fired as soon as the ship visually leaves its source sector.
        /// Subscribers can use the movement profile and durationSeconds to sync FX/sounds with the move.
        /// </summary>
        public static event System.Action<GameObject, MovementAnimationProfile, float> OnMoveStart;

        /// <summary>Fired whenever a tracked animation finishes (before gameplay logic updates the board).</summary>
        public static event System.Action OnMoveStop;

        /// <summary>
        /// Fired when every queued move, attack, and death finishes and the active animation count returns to zero.
        /// </summary>
        public static event System.Action OnAllMovementsCompleted;

        /// <summary>
        /// Keeps movement timings valid, and replaces a missing or empty warp curve with an
        /// ease-in-out so MultiStepWarp moves still reach their destination.
        /// </summary>
        private void OnValidateMove()
        {
            movementDurationSeconds = Mathf.Max(0.01f, movementDurationSeconds);
            formationStaggerDelaySeconds = Mathf.Max(0f, formationStaggerDelaySeconds);
            preMoveRotationDurationSeconds = Mathf.Max(0f, preMoveRotationDurationSeconds);
            if (multiStepWarpCurve == null || multiStepWarpCurve.length == 0)
            {
                multiStepWarpCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            }
        }

        /// <summary>
        /// Called once per tracked routine as it ends. OnMoveStop fires every time. The counter
        /// never goes below zero, and OnAllMovementsCompleted fires when it reaches zero.
        /// </summary>
        private void EndMovementAnimation(GameObject completedShip)
        {
            OnMoveStop?.Invoke();
            activeAnimations = Mathf.Max(0, activeAnimations - 1);

            if (activeAnimations == 0)
                OnAllMovementsCompleted?.Invoke();
        }

        /// <summary>
        /// Public entry for a formation ship that dies on arrival. It returns without animating
        /// when the visual or either sector is null.
        /// </summary>
        public void AnimateFormationCollisionDestroy(GameObject shipVisual, SectorPrefab startSector, SectorPrefab endSector)
        {
            if (shipVisual == null || startSector == null || endSector == null)
            {
                return;
            }

            StartCoroutine(AnimateFormationCollisionDestroyRoutine(shipVisual, startSector, endSector));
        }

        IEnumerator AnimateFormationCollisionDestroyRoutine(GameObject shipVisual, SectorPrefab startSector, SectorPrefab endSector)
        {
            activeAnimations++;
            try
            {
                // The source view drops its reference before the flight, because this ship never
                // stays there.
                startSector.View?.SetSpaceshipVisual(null);

                ShipUnitPrefab ship = shipVisual.GetComponent<ShipUnitPrefab>();
                Vector2 from = startSector.transform.position;
                Vector2 to = endSector.transform.position;
                // Sectors less than 1 unit apart are treated as a single step with linear travel;
                // anything farther uses the warp curve.
                MovementAnimationProfile moveProfile = Vector3.Distance(from, to) < 1f
                    ? MovementAnimationProfile.SingleStepImpulse
                    : MovementAnimationProfile.MultiStepWarp;
                yield return AnimateShipTransferRoutine(
                    shipVisual,
                    startSector,
                    endSector,
                    moveProfile,
                    movementDurationSeconds,
                    formationStaggerDelaySeconds,
                    ship == null || ship.ShipType != ShipType.Mother,
                    true);
                // Explodes the ship on arrival. If the destination holds no ship type afterwards,
                // any visuals left there are cleared as well.
                ShipDestroyPresentation.DestroyWithEffects(endSector, shipVisual, this);
                if (endSector.ShipInSector == ShipType.None)
                {
                    ShipDestroyPresentation.ClearOrphanedSpaceshipVisuals(endSector, this, true);
                }
                yield return ExplosionController.WaitUntilIdle();
            }
            finally
            {
                EndMovementAnimation(shipVisual);
            }
        }

        /// <summary>
        /// Picks the movement style. A mother in a formation move performs a gravitational
        /// translation. A warp ship moving farther than one step, without a forced synchronous
        /// start, teleports. Everything else travels in a straight line, linearly for a single step
        /// and along the warp curve otherwise. Forced synchronous starts also skip the turn toward
        /// the destination.
        /// </summary>
        public void AnimateShipTransfer(GameObject shipVisual, SectorPrefab startSector, SectorPrefab endSector, bool isFormationMove, bool forceSynchronousStart = false)
        {
            ShipUnitPrefab ship = shipVisual.GetComponent<ShipUnitPrefab>();
            Vector2 startPosition = startSector.transform.position;
            Vector2 endPosition = endSector.transform.position;
            bool isSingleStepMove = Vector3.Distance(startPosition, endPosition) < 1f;
            float effectiveStaggerDelay = forceSynchronousStart ? 0f : formationStaggerDelaySeconds;

            if (ship.ShipType == ShipType.Mother &&         isFormationMove)
            {
                // Gravitational Translation only for Mother.
                StartCoroutine(AnimateShipGravitationalTranslationRoutine(shipVisual, startSector, endSector, movementDurationSeconds, effectiveStaggerDelay));
                return;
            }

            if (ship.ShipType == ShipType.Warp && !forceSynchronousStart && !isSingleStepMove)
            {
                StartCoroutine(AnimateShipTeleportRoutine(shipVisual, startSector, endSector, movementDurationSeconds, effectiveStaggerDelay));
                return;
            }

            MovementAnimationProfile moveProfile = isSingleStepMove
                ? MovementAnimationProfile.SingleStepImpulse
                : MovementAnimationProfile.MultiStepWarp;

            StartCoroutine(AnimateShipTransferRoutine(
                shipVisual,
                startSector,
                endSector,
                moveProfile,
                movementDurationSeconds,
                effectiveStaggerDelay,
                EnableFacingDirection: !forceSynchronousStart && ship.ShipType != ShipType.Mother,
                EnableEngine: !forceSynchronousStart));
        }

        IEnumerator AnimateShipTransferRoutine(
            GameObject shipVisual,
            SectorPrefab startSector,
            SectorPrefab endSector,
            MovementAnimationProfile moveProfile,
            float durationSeconds,
            float startDelaySeconds,
            bool EnableFacingDirection,
            bool EnableEngine)
        {
            activeAnimations++;
            try
            {
                // This and the check after the delay let the routine end quietly, while still
                // passing through finally, if the ship or sectors are destroyed before it moves.
                if (shipVisual == null || startSector == null || endSector == null)
                {
                    yield break;
                }

                OnImpulseEngine?.Invoke(shipVisual);

                if (startDelaySeconds > 0f)
                {
                    yield return new WaitForSeconds(startDelaySeconds);
                }

                if (shipVisual == null || startSector == null || endSector == null)
                {
                    yield break;
                }

                Vector2 startPosition = startSector.transform.position;
                Vector2 endPosition = endSector.transform.position;

                OnMoveStart?.Invoke(shipVisual, moveProfile, durationSeconds);

                // Remember the unit's original facing so it can be restored at the destination.
                Vector2 initialFacingDirection = shipVisual.transform.up;

                if (EnableFacingDirection)
                {
                    // The ship turns to face its destination before moving; the routine stops if
                    // the ship is destroyed during the turn.
                    yield return StartCoroutine(RotateToDirectionRoutine(shipVisual, startPosition, endPosition));
                    if (shipVisual == null)
                    {
                        yield break;
                    }
                }

                yield return StartCoroutine(MoveAlongPathRoutine(
                    shipVisual,
                    startPosition,
                    endPosition,
                    moveProfile,
                    durationSeconds));

                if (shipVisual == null)
                {
                    yield break;
                }

                if (EnableFacingDirection)
                {
                    // Restore the facing to what it was before the move (see EnableFacingDirection).
                    Vector2 restoreDirection = initialFacingDirection.normalized;
                    yield return StartCoroutine(RotateToDirectionRoutine(shipVisual, endPosition, endPosition + restoreDirection));
                }
            }
            finally
            {
                EndMovementAnimation(shipVisual);
            }
        }

        /// <summary>
        /// Places the ship on the start point and interpolates to the end over at least 0.01
        /// seconds, keeping its z. Only MultiStepWarp uses the warp curve; every other profile
        /// moves linearly. For MultiStepWarp it also raises OnMoveStart with its own profile and
        /// duration.
        /// </summary>
        IEnumerator MoveAlongPathRoutine(
            GameObject ship,
            Vector2 from,
            Vector2 to,
            MovementAnimationProfile profile,
            float durationSeconds)
        {
            OnImpulseEngine?.Invoke(ship);

            if (profile == MovementAnimationProfile.MultiStepWarp)
            {
                OnMoveStart?.Invoke(ship, profile, durationSeconds);
            }

            float duration = Mathf.Max(0.01f, durationSeconds);
            float elapsed = 0f;
            float z = ship.transform.position.z;

            ship.transform.position = new Vector3(from.x, from.y, z);

            while (elapsed < duration)
            {
                if (ship == null)
                {
                    yield break;
                }

                elapsed += Time.deltaTime;
                float linearT = Mathf.Clamp01(elapsed / duration);
                float easedT = profile == MovementAnimationProfile.MultiStepWarp
                    ? Mathf.Clamp01(multiStepWarpCurve.Evaluate(linearT))
                    : linearT;

                Vector2 nextPosition = Vector2.LerpUnclamped(from, to, easedT);

                ship.transform.position = new Vector3(nextPosition.x, nextPosition.y, z);
                yield return null;
            }

            if (ship != null)
            {
                ship.transform.position = new Vector3(to.x, to.y, z);
            }
        }

        /// <summary>
        /// Unity calls this in the editor when the component loads or an inspector value changes.
        /// It runs each group's clamps so runtime code can rely on positive durations and non-empty
        /// curves.
        /// </summary>
        void OnValidate()
        {
            OnValidateMove();
            OnValidateMoveTeleport();
            OnValidateBlackHole();
            OnValidateAttack();
            OnValidateMissile();
        }

        /// <summary>
        /// Turns a ship so its up vector points from one point to the other. Nothing happens when
        /// the direction is zero or the turn is under half a degree. The target is the current
        /// heading plus the signed angle, so the ship always takes the shorter way. Example: facing
        /// up and turning toward (1,0) gives a signed angle of −90, so a heading of 0 becomes −90.
        /// </summary>
        IEnumerator RotateToDirectionRoutine(GameObject ship, Vector2 from, Vector2 to)
        {
            if (ship == null)
            {
                yield break;
            }

            Vector2 direction = to - from;
            if (direction.sqrMagnitude <= 0.000001f)
            {
                yield break;
            }

            direction.Normalize();

            float startHeadingDegrees = ship.transform.eulerAngles.z;
            float signedAngle = Vector2.SignedAngle(ship.transform.up, direction);
            if (Mathf.Abs(signedAngle) < 0.5f)
            {
                yield break;
            }

            float targetHeadingDegrees = startHeadingDegrees + signedAngle;

            float rotationDuration = PreMoveRotationDurationSeconds;
            if (rotationDuration <= 0f)
            {
                ship.transform.rotation = Quaternion.Euler(0f, 0f, targetHeadingDegrees);
                yield break;
            }

            float elapsed = 0f;
            while (elapsed < rotationDuration)
            {
                if (ship == null)
                {
                    yield break;
                }

                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / rotationDuration);
                float headingDegrees = Mathf.LerpAngle(startHeadingDegrees, targetHeadingDegrees, t);
                ship.transform.rotation = Quaternion.Euler(0f, 0f, headingDegrees);
                yield return null;
            }

            if (ship != null)
            {
                ship.transform.rotation = Quaternion.Euler(0f, 0f, targetHeadingDegrees);
            }
        }

        /// <summary>
        /// Returns true only when a spaghettification coroutine was started; that routine completes
        /// the pending destruction itself. Every other case returns false, including a null visual,
        /// after spawning an explosion when effects and a prefab are available.
        /// </summary>
        public bool HandleShipDestroyedVisual(SectorPrefab sector, GameObject shipVisual, ShipData BaseData, ShipType shipType, Faction shipFaction, SectorPrefab blackHoleTarget = null)
        {
            if (shipVisual == null)
            {
                return false;
            }

            bool isBlackHoleSector = sector != null
                && (sector.SectorTypeZone == SectorType.BlackHole
                 || sector.CelestialBodyInSector == Planet.CelestialBodyType.BlackHole);

            if (enableShipDestructionEffects && isBlackHoleSector && blackHoleTarget != null)
            {
                Vector3 singularityPosition = blackHoleTarget.transform.position;
                StartCoroutine(BlackHoleSpaghettificationRoutine(shipVisual, singularityPosition));
                if (emitShipDestroyedEventWhenEffectsDisabled || enableShipDestructionEffects)
                {
                    OnShipDestroyedVisual?.Invoke(sector, shipVisual, shipType, shipFaction);
                }
                return true;
            }

            if (enableShipDestructionEffects && explosionShipVFX != null)
            {
                SpawnExplosion(shipVisual, BaseData);
            }

            // The event fires whenever effects are on, and when they are off only if the emit flag
            // is set.
            if (enableShipDestructionEffects || emitShipDestroyedEventWhenEffectsDisabled)
            {
                OnShipDestroyedVisual?.Invoke(sector, shipVisual, shipType, shipFaction);
            }

            return false;
        }

        /// <summary>
        /// Spawns the explosion at the ship's position and rotation, and passes the ship's hull to
        /// ConfiguraEsplosione when the prefab carries an ExplosionController.
        /// </summary>
        GameObject SpawnExplosion(GameObject shipVisual, ShipData shipData)
        {
            GameObject explosionInstance = Instantiate(explosionShipVFX, shipVisual.transform.position, shipVisual.transform.rotation);
            if (explosionInstance != null)
            {
                ExplosionController controller = explosionInstance.GetComponent<ExplosionController>();
                if (controller != null)
                {
                    controller.ConfiguraEsplosione(shipData.shiphull);
                }
            }

            return explosionInstance;
        }


        /// <summary>
        /// Promotes a ship in place: it collapses like a teleport, stays hidden while the sector's
        /// portal material changes from in to out, then grows linearly back to full size without
        /// overshoot. The phases scale from the disappear and dark lengths alone. With defaults and
        /// 0.35 seconds the factor is 0.35 / 0.17 ≈ 2.06, giving about 0.31, 0.04 and 0.41 seconds.
        /// </summary>
        public IEnumerator AnimatePromoteDroneOnSector(GameObject shipVisual, SectorPrefab promoteSector, float durationSeconds, float startDelaySeconds)
        {
            activeAnimations++;
            SpriteRenderer promotionSpriteRenderer = null;
            try
            {
                OnImpulseEngine?.Invoke(shipVisual);

                if (startDelaySeconds > 0f)
                {
                    yield return new WaitForSeconds(startDelaySeconds);
                }

                if (shipVisual == null || promoteSector == null)
                {
                    yield break;
                }

                Vector2 promotePosition = promoteSector.transform.position;
                float z = shipVisual.transform.position.z;
                Transform shipTransform = shipVisual.transform;
                Vector3 originalScale = shipTransform.localScale;

                // The sector's renderer is captured once and also acts as the flag for resetting
                // its material in the finally block.
                promotionSpriteRenderer = promoteSector.View?.SpriteRenderer;

                SpriteRenderer[] renderers = shipVisual.GetComponentsInChildren<SpriteRenderer>(true);

                float totalDuration = Mathf.Max(0.01f, durationSeconds);
                float configuredDuration = teleportDisappearDurationSeconds + teleportDarkIntervalSeconds;
                float durationScale = configuredDuration > 0.0001f ? totalDuration / configuredDuration : 1f;
                float disappearDuration = Mathf.Max(0.01f, teleportDisappearDurationSeconds * durationScale);
                float darkDuration = Mathf.Max(0f, teleportDarkIntervalSeconds * durationScale);
                float appearDuration = Mathf.Max(0.01f, teleportAppearDurationSeconds * durationScale);

                if (promotionSpriteRenderer != null && materialPortalIn != null)
                {
                    promoteSector.View?.ApplyTemporaryMaterial(materialPortalIn);
                }

                OnMoveStart?.Invoke(shipVisual, MovementAnimationProfile.Teleport, durationSeconds);

                // Phase 1: Disappear
                float elapsedDisappear = 0f;
                float needlePortion = disappearDuration * 0.55f;
                while (elapsedDisappear < disappearDuration)
                {
                    if (shipVisual == null)
                    {
                        yield break;
                    }

                    elapsedDisappear += Time.deltaTime;

                    float scaleX;
                    float scaleY;
                    if (elapsedDisappear <= needlePortion)
                    {
                        float t = Mathf.Clamp01(needlePortion > 0f ? elapsedDisappear / needlePortion : 1f);
                        scaleX = Mathf.Lerp(1f, teleportNeedleMinScaleX, t);
                        scaleY = Mathf.Lerp(1f, teleportMaxScaleY, t);
                    }
                    else
                    {
                        float t = Mathf.Clamp01((elapsedDisappear - needlePortion) / Mathf.Max(0.0001f, disappearDuration - needlePortion));
                        scaleX = Mathf.Lerp(teleportNeedleMinScaleX, 0.01f, t);
                        scaleY = Mathf.Lerp(teleportMaxScaleY, 0.01f, t);
                    }

                    shipTransform.localScale = new Vector3(originalScale.x * scaleX, originalScale.y * scaleY, originalScale.z);
                    shipTransform.position = new Vector3(promotePosition.x, promotePosition.y, z);
                    yield return null;
                }

                shipTransform.localScale = new Vector3(originalScale.x * 0.01f, originalScale.y * 0.01f, originalScale.z);
                for (int r = 0; r < renderers.Length; r++)
                {
                    renderers[r].enabled = false;
                }

                // Phase 2: Dark interval
                if (darkDuration > 0f)
                {
                    yield return new WaitForSeconds(darkDuration);
                }

                // Promotion overlay swap
                if (promotionSpriteRenderer != null && materialPortalOut != null)
                {
                    promoteSector.View?.ApplyTemporaryMaterial(materialPortalOut);
                    // Wait a single frame for the shader to settle
                    yield return null;
                }

                // Renderers are null-checked here because they could be destroyed during the
                // hidden interval.
                for (int r = 0; r < renderers.Length; r++)
                {
                    if (renderers[r] != null)
                    {
                        renderers[r].enabled = true;
                    }
                }

                // Phase 3: Appear
                float elapsedApp = 0f;
                while (elapsedApp < appearDuration)
                {
                    elapsedApp += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsedApp / appearDuration);
                    
                    float scale = Mathf.Lerp(0.01f, 1f, t);
                    
                    shipTransform.localScale = new Vector3(originalScale.x * scale, originalScale.y * scale, originalScale.z);
                    shipTransform.position = new Vector3(promotePosition.x, promotePosition.y, z);
                    yield return null;
                }

                shipTransform.localScale = originalScale;
            }
            finally
            {
                // Lowers the counter and restores the sector's default material however the
                // promotion ends.
                EndMovementAnimation(shipVisual);
                if (promotionSpriteRenderer != null)
                {
                    promoteSector.View?.ResetMaterialToDefault();
                }
            }
        }

        /// <summary>
        /// Moves a mother in a straight, linear line while both sector sprites wear the
        /// gravitational material and a particle effect follows the ship.
        /// </summary>
        IEnumerator AnimateShipGravitationalTranslationRoutine(
            GameObject shipVisual,
            SectorPrefab startSector,
            SectorPrefab endSector,
            float durationSeconds,
            float startDelaySeconds)
        {
            // The counter is raised before the start delay. The try block begins only after the
            // setup, so the early exit below must end the animation itself to keep the count
            // balanced.
            activeAnimations++;

            if (startDelaySeconds > 0f)
            {
                yield return new WaitForSeconds(startDelaySeconds);
            }

            if (shipVisual == null || startSector == null || endSector == null)
            {
                EndMovementAnimation(null);
                yield break;
            }

            Vector2 from = startSector.transform.position;
            Vector2 to = endSector.transform.position;
            SpriteRenderer sourceSpriteRenderer = startSector.View?.SpriteRenderer;
            SpriteRenderer endSpriteRenderer = endSector.View?.SpriteRenderer;
            bool usingSameSector = startSector == endSector;

            // Particles are parented so we can stop and destroy them after the move
            ParticleSystem gravitationalParticles = null;

            // When the start and end sectors are the same, the material is applied and reset only
            // once.
            if (materialGravitational != null)
            {
                if (sourceSpriteRenderer != null)
                {
                    startSector.View?.ApplyTemporaryMaterial(materialGravitational);
                }

                if (!usingSameSector && endSpriteRenderer != null)
                {
                    endSector.View?.ApplyTemporaryMaterial(materialGravitational);
                }
            }

            if (particleSystemGravitational != null)
            {
                // Particles become a child of the ship at its local origin, so they travel with
                // it.
                gravitationalParticles = Instantiate(
                    particleSystemGravitational,
                    shipVisual.transform.position,
                    Quaternion.identity,
                    shipVisual.transform);
                gravitationalParticles.transform.localPosition = Vector3.zero;
                gravitationalParticles.Play(true);
            }

            try
            {
                OnMoveStart?.Invoke(shipVisual, MovementAnimationProfile.GravitationalTranslation, durationSeconds);
                yield return StartCoroutine(MoveAlongPathRoutine(shipVisual, from, to,
                    MovementAnimationProfile.GravitationalTranslation, durationSeconds));
            }
            finally
            {
                // Ends the animation, lets the particles linger for 0.3 seconds before clearing
                // them, and restores both sector materials.
                EndMovementAnimation(shipVisual);

                if (gravitationalParticles != null)
                {
                    StartCoroutine(StopAndDestroyParticleEffectRoutine(gravitationalParticles, 0.3f));
                }

                if (sourceSpriteRenderer != null)
                {
                    startSector.View?.ResetMaterialToDefault();
                }

                if (!usingSameSector && endSpriteRenderer != null)
                {
                    endSector.View?.ResetMaterialToDefault();
                }
            }
        }

        /// <summary>
        /// Warp teleport between sectors: the source shows the portal-in material and the
        /// destination the portal-out material. The ship turns toward the destination, teleports,
        /// then turns back to its original facing. The inner finally restores the materials and the
        /// outer one lowers the counter.
        /// </summary>
        IEnumerator AnimateShipTeleportRoutine(
            GameObject shipVisual,
            SectorPrefab startSector,
            SectorPrefab endSector,
            float durationSeconds,
            float startDelaySeconds)
        {
            activeAnimations++;
            try
            {
                OnImpulseEngine?.Invoke(shipVisual);

                if (startDelaySeconds > 0f)
                {
                    yield return new WaitForSeconds(startDelaySeconds);
                }

                if (shipVisual == null || startSector == null || endSector == null)
                {
                    yield break;
                }

                Vector2 from = startSector.transform.position;
                Vector2 to = endSector.transform.position;
                SpriteRenderer sourceSpriteRenderer = startSector.View?.SpriteRenderer;
                SpriteRenderer endSpriteRenderer = endSector.View?.SpriteRenderer;
                bool usingSameSector = startSector == endSector;

                if (materialPortalIn != null)
                {
                    if (sourceSpriteRenderer != null)
                    {
                        startSector.View?.ApplyTemporaryMaterial(materialPortalIn);
                    }

                    if (!usingSameSector && endSpriteRenderer != null)
                    {
                        endSector.View?.ApplyTemporaryMaterial(materialPortalOut);
                    }
                }

                try
                {
                    Vector2 shipMovementDirection = shipVisual.transform.up;

                    yield return StartCoroutine(RotateToDirectionRoutine(shipVisual, from, to));
                    if (shipVisual == null)
                    {
                        yield break;
                    }

                    OnMoveStart?.Invoke(shipVisual, MovementAnimationProfile.Teleport, durationSeconds);
                    yield return StartCoroutine(TeleportEffectRoutine(shipVisual, startSector, endSector, durationSeconds));

                    Vector2 restoreDirection = shipMovementDirection.normalized;
                    yield return StartCoroutine(RotateToDirectionRoutine(shipVisual, to, to + restoreDirection));
                }
                finally
                {
                    if (sourceSpriteRenderer != null)
                    {
                        startSector.View?.ResetMaterialToDefault();
                    }

                    if (!usingSameSector && endSpriteRenderer != null)
                    {
                        endSector.View?.ResetMaterialToDefault();
                    }
                }
            }
            finally
            {
                EndMovementAnimation(shipVisual);
            }
        }

        /// <summary>
        /// Drives a committed result. Movement input is locked for the whole routine and unlocked
        /// in finally. The attacker transfer, the attack and the formation transfers all start in
        /// this frame and run in parallel. After they finish come promotions, then the board sync,
        /// then the explosions.
        /// </summary>
        IEnumerator PlayCommitRoutine(TelreVia.Logic.MatchCommitContext context)
        {
            if (context.PresentationAnimations == null)
            {
                context = context.WithPresentationAnimations(this);
            }
            TelreVia.Logic.MatchCommitResult commitResult = context.Result;
            GameObject movingShipVisual = context.MovingShipVisual;
            GameObject targetShipVisual = context.TargetShipVisual;
            TelreVia.Logic.ILogicSector previousShip = context.Source;
            bool isRemoteAttack = context.IsRemoteAttack;
            SectorPrefab clickedSector = context.ClickedSector as SectorPrefab;
            GameManager gameManager = Utils.ResolveGameManager();

            if (gameManager != null)
            {
                gameManager.SetMovementInputLock(true);
            }

            try
            {
                // Sectors that will end up empty after the commit; formation moves touching them
                // are skipped.
                System.Collections.Generic.HashSet<SectorPrefab> finalClearedSectors = TelreVia.Sector.BoardVisualSync.BuildClearedSectorSet(commitResult);

                bool hasFormationTransfers = commitResult.ShipTransfers != null && commitResult.ShipTransfers.Count > 0;
                bool isMotherFormationMove = IsMotherFormationMove(commitResult, movingShipVisual, hasFormationTransfers);

                AnimateAttackerTransfer(
                    commitResult,
                    movingShipVisual,
                    previousShip,
                    hasFormationTransfers,
                    isMotherFormationMove,
                    clickedSector);

                AnimateAttackImpact(
                    commitResult,
                    targetShipVisual,
                    previousShip,
                    movingShipVisual,
                    isRemoteAttack,
                    clickedSector);

                AnimateFormationTransfers(
                    commitResult,
                    finalClearedSectors,
                    isMotherFormationMove,
                    clickedSector);

                // Waits for every routine started above, including ones that wait on their own
                // explosions, before promotions and the board sync.
                yield return new WaitUntil(() => !IsAnyAnimationRunning);

                yield return AnimatePromotionIfNeeded(commitResult, movingShipVisual, clickedSector);

                TelreVia.Sector.BoardVisualSync.Apply(context);

                yield return ExplosionController.WaitUntilIdle();
            }
            finally
            {
                gameManager?.SetMovementInputLock(false);
            }
        }

        /// <summary>
        /// Role passed with OnAttackStart and OnAttackEnd. Close is a melee or short-range strike,
        /// far is a remote attack without a missile, and missile is a remote attack that fires the
        /// attacker's missile prefab.
        /// </summary>
        public enum CombatRole
        {
            AttackerClose = 0,
            AttackerFar = 1,
            AttackerMissile = 2,
            Defender = 3,
        }

        /// <summary>
        /// Movement style passed to OnMoveStart so listeners can match effects to the move.
        /// SingleStepImpulse and MultiStepWarp choose linear or curved travel in
        /// MoveAlongPathRoutine.
        /// </summary>
        public enum MovementAnimationProfile
        {
            SingleStepImpulse = 0,
            MultiStepWarp = 1,
            Teleport = 2,
            GravitationalTranslation = 3,
        }
    }
}
