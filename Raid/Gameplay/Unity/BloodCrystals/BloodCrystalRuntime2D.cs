/*
 * Drives one pooled blood crystal through its rental: it rests as a 2D physics object in the
 * world, then either fades out in place or travels across the screen to the HUD health bar before
 * it goes back to the pool. The pool must call CapturePoolDefaults once. After that each rental
 * runs Activate, then some number of phase calls, then ResetForPool. Each call that comes from
 * outside carries the rent generation issued by Activate, so a callback from an earlier rental is
 * rejected. Pickup starts from the contact trigger and is reported through PickupRequested; the
 * listener then either rejects it or starts the HUD flight. HUD movement is computed in screen
 * pixels and converted back to world space at a fixed camera depth.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.BloodCrystals
{
    /// <summary>
    /// The root object must hold the Rigidbody2D, and both the world collider and the pickup
    /// trigger must be attached to that body. ValidateConfiguration enforces this.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class BloodCrystalRuntime2D : MonoBehaviour
    {
        /// <summary>
        /// Extra scale added at the top of the lift pulse, where sin(pi) peaks at time 0.5, giving
        /// 1.08 times the captured scale.
        /// </summary>
        private const float LiftScalePulse = 0.08f;
        /// <summary>
        /// Peak scale multiplier reached early in the absorb animation before the crystal shrinks
        /// to zero.
        /// </summary>
        private const float AbsorbScalePulseMultiplier = 1.12f;
        /// <summary>
        /// Share of absorb progress spent growing to the peak scale; the remaining 0.75 is spent
        /// shrinking.
        /// </summary>
        private const float AbsorbScalePulsePortion = 0.25f;
        /// <summary>
        /// Share of absorb progress during which alpha stays at 1; fading uses the remaining 0.65.
        /// </summary>
        private const float AbsorbFadeDelayPortion = 0.35f;

        /// <summary>
        /// Raised with this runtime, its current rent generation and the picker's entity id once a
        /// contact pickup begins. The listener must later call ResolveRejectedPickup or
        /// BeginHudPresentation with that generation.
        /// </summary>
        internal event Action<BloodCrystalRuntime2D, ulong, EntityId> PickupRequested;
        /// <summary>
        /// Seconds accumulated since BeginWorldFadeOut; divided by the snapshot's
        /// WorldFadeOutDuration to get fade progress.
        /// </summary>
        private float _worldFadeElapsedTime;
        /// <summary>
        /// Projected depth at or below this value counts as being at or behind the camera plane,
        /// and HUD presentation refuses to start there.
        /// </summary>
        private const float MinimumCameraDepth = 0.0001f;

        [SerializeField] private Rigidbody2D _rigidbody;
        [SerializeField] private Collider2D _worldCollider;
        [SerializeField] private Collider2D _pickupTrigger;
        [SerializeField] private SpriteRenderer _spriteRenderer;
        /// <summary>
        /// Must include the Player and PlayerDash layers; colliders on other layers never trigger a
        /// pickup request.
        /// </summary>
        [SerializeField] private LayerMask _pickupTargetLayers;

        /// <summary>
        /// The fields from here to _initialSortingOrder hold the prefab state captured once by
        /// CapturePoolDefaults and written back by RestoreMutableDefaults at every activation and
        /// pool return.
        /// </summary>
        private Vector3 _initialLocalPosition;
        private Quaternion _initialLocalRotation;
        private Vector3 _initialLocalScale;
        private int _initialLayer;
        private float _initialGravityScale;
        private bool _initialRigidbodySimulated;
        private bool _initialWorldColliderEnabled;
        private bool _initialPickupTriggerEnabled;
        private bool _initialSpriteRendererEnabled;
        private Color _initialSpriteColor;
        private bool _initialSpriteFlipX;
        private bool _initialSpriteFlipY;
        private int _initialSortingLayerId;
        private int _initialSortingOrder;
        /// <summary>
        /// Set once and never cleared, so defaults are captured only from the untouched prefab
        /// state and not from a state left by a rental.
        /// </summary>
        private bool _poolDefaultsCaptured;

        private BloodCrystalId _id;
        private BloodCrystalDropSnapshot _dropSnapshot;
        /// <summary>
        /// Starts at its default value, which must be Returned for the first Activate to pass its
        /// check, since nothing else sets the phase before it.
        /// </summary>
        private BloodCrystalRuntimePhase _phase;
        /// <summary>
        /// Holds the picker only while the phase is PendingPickup; it is cleared on rejection, on
        /// failed submit and when HUD presentation begins.
        /// </summary>
        private EntityId _pendingPickerEntityId;
        /// <summary>
        /// Zero means not rented. Activate sets it to a non-zero value, and EnsureGeneration
        /// rejects zero outright.
        /// </summary>
        private ulong _rentGeneration;
        /// <summary>
        /// Last generation issued. ResetForPool leaves it alone, so generations keep rising across
        /// rentals: the first rental gets 1, the next 2, and so on, which lets a late call from
        /// rental 1 fail against rental 2.
        /// </summary>
        private ulong _nextRentGeneration;

        /// <summary>
        /// First camera used for projection during a HUD presentation; any later tick with a
        /// different camera instance throws.
        /// </summary>
        private Camera _hudCamera;
        private Vector2 _hudScreenPosition;
        /// <summary>
        /// Camera-space depth of the crystal at the moment of first projection, reused for every
        /// screen-to-world conversion so the crystal keeps a constant distance from the camera.
        /// </summary>
        private float _hudCameraDepth;
        /// <summary>
        /// False until the first projection of a HUD presentation; ClearHudPresentationState resets
        /// it so each presentation projects afresh.
        /// </summary>
        private bool _hasHudProjection;
        /// <summary>
        /// Screen position at which the current HUD phase started; lift and absorb offset or
        /// interpolate from it.
        /// </summary>
        private Vector2 _hudPhaseStartScreenPosition;
        private float _hudPhaseElapsedTime;
        /// <summary>
        /// Flight duration in seconds, derived from start distance divided by flight speed; zero
        /// outside an initialized flight.
        /// </summary>
        private float _hudFlightDuration;
        /// <summary>
        /// Tells the current HUD phase whether its start position and timers are set;
        /// TransitionHudPhase clears it for the next phase.
        /// </summary>
        private bool _hudPhaseInitialized;

        /// <summary>
        /// Every phase other than Returned counts as active, including PendingPickup and the
        /// presentation phases.
        /// </summary>
        public bool IsActive => _phase != BloodCrystalRuntimePhase.Returned;

        public BloodCrystalId Id => _id;

        public BloodCrystalDropSnapshot DropSnapshot => _dropSnapshot;

        public BloodCrystalRuntimePhase Phase => _phase;

        public ulong RentGeneration => _rentGeneration;

        internal EntityId PendingPickerEntityId => _pendingPickerEntityId;

        internal bool IsWorldFadeActive => _phase == BloodCrystalRuntimePhase.WorldFadeOut;

        /// <summary>
        /// These three phases are the ones in which screen-space positioning is allowed.
        /// </summary>
        internal bool IsHudPresentationActive =>
            _phase == BloodCrystalRuntimePhase.HudLift ||
            _phase == BloodCrystalRuntimePhase.FlyingToHud ||
            _phase == BloodCrystalRuntimePhase.HudAbsorb;

        internal bool IsPresentationActive => IsWorldFadeActive || IsHudPresentationActive;

        /// <summary>
        /// Checks that the serialized references are present, point to distinct colliders owned by
        /// the root body, have the expected trigger flags and enabled states, and that the body is
        /// a simulated Dynamic body. The enabled states matter because they become the captured
        /// defaults that every activation restores. Throws InvalidOperationException on the first
        /// failed check.
        /// </summary>
        public void ValidateConfiguration()
        {
            if (_rigidbody == null)
            {
                throw new InvalidOperationException(
                    "BloodCrystalRuntime2D не содержит Rigidbody2D.");
            }

            if (_worldCollider == null)
            {
                throw new InvalidOperationException(
                    "BloodCrystalRuntime2D не содержит world Collider2D.");
            }

            if (_pickupTrigger == null)
            {
                throw new InvalidOperationException(
                    "BloodCrystalRuntime2D не содержит pickup trigger.");
            }

            if (_spriteRenderer == null)
            {
                throw new InvalidOperationException(
                    "BloodCrystalRuntime2D не содержит SpriteRenderer.");
            }

            // One collider must touch the world solidly while the other only detects overlaps, so
            // the same component cannot serve both roles.
            if (_worldCollider == _pickupTrigger)
            {
                throw new InvalidOperationException(
                    "World collider и pickup trigger должны быть разными Collider2D.");
            }

            if (_rigidbody.gameObject != gameObject)
            {
                throw new InvalidOperationException(
                    "Rigidbody2D кровяного кристалла должен находиться на runtime root.");
            }

            if (_worldCollider.attachedRigidbody != _rigidbody)
            {
                throw new InvalidOperationException(
                    "World Collider2D должен принадлежать runtime Rigidbody2D.");
            }

            if (_pickupTrigger.attachedRigidbody != _rigidbody)
            {
                throw new InvalidOperationException(
                    "Pickup trigger должен принадлежать runtime Rigidbody2D.");
            }

            if (_worldCollider.isTrigger)
            {
                throw new InvalidOperationException(
                    "World Collider2D не должен быть trigger.");
            }

            if (!_pickupTrigger.isTrigger)
            {
                throw new InvalidOperationException(
                    "Pickup Collider2D должен быть trigger.");
            }

            // World collider and pickup trigger are turned off during presentation and turned on
            // again from the captured defaults, so they must start enabled.
            if (!_worldCollider.enabled)
            {
                throw new InvalidOperationException(
                    "World Collider2D должен быть включён в prefab-конфигурации.");
            }

            if (!_pickupTrigger.enabled)
            {
                throw new InvalidOperationException(
                    "Pickup trigger должен быть включён в prefab-конфигурации.");
            }

            if (_rigidbody.bodyType != RigidbodyType2D.Dynamic)
            {
                throw new InvalidOperationException(
                    "Rigidbody2D кровяного кристалла должен быть Dynamic.");
            }

            if (!_rigidbody.simulated)
            {
                throw new InvalidOperationException(
                    "Rigidbody2D кровяного кристалла должен участвовать в Physics2D.");
            }

            // An empty mask would match no layer, so no pickup could ever be requested.
            if (_pickupTargetLayers.value == 0)
            {
                throw new InvalidOperationException(
                    "Pickup Target Layers не должен быть пустым.");
            }

            // GetRequiredLayer is expected to resolve the named physics layers; the mask must
            // contain both of them.
            int playerLayer =
                GameplayPhysicsLayers.GetRequiredLayer(
                    "Player");
            int playerDashLayer =
                GameplayPhysicsLayers.GetRequiredLayer(
                    "PlayerDash");

            if (!GameplayPhysicsLayers.Contains(_pickupTargetLayers, playerLayer))
            {
                throw new InvalidOperationException(
                    "Pickup Target Layers должен содержать Player.");
            }

            if (!GameplayPhysicsLayers.Contains(
                    _pickupTargetLayers,
                    playerDashLayer))
            {
                throw new InvalidOperationException(
                    "Pickup Target Layers должен содержать PlayerDash.");
            }
        }

        /// <summary>
        /// Validates the configuration and records the prefab's transform, physics, collider and
        /// sprite state. Later calls return at once, so calling it again after a rental has changed
        /// the object does not overwrite the stored defaults.
        /// </summary>
        internal void CapturePoolDefaults()
        {
            if (_poolDefaultsCaptured)
            {
                return;
            }

            ValidateConfiguration();

            _initialLocalPosition = transform.localPosition;
            _initialLocalRotation = transform.localRotation;
            _initialLocalScale = transform.localScale;
            _initialLayer = gameObject.layer;

            _initialGravityScale = _rigidbody.gravityScale;
            _initialRigidbodySimulated = _rigidbody.simulated;
            _initialWorldColliderEnabled = _worldCollider.enabled;
            _initialPickupTriggerEnabled = _pickupTrigger.enabled;

            _initialSpriteRendererEnabled = _spriteRenderer.enabled;
            _initialSpriteColor = _spriteRenderer.color;
            _initialSpriteFlipX = _spriteRenderer.flipX;
            _initialSpriteFlipY = _spriteRenderer.flipY;
            _initialSortingLayerId = _spriteRenderer.sortingLayerID;
            _initialSortingOrder = _spriteRenderer.sortingOrder;

            _poolDefaultsCaptured = true;
        }

        /// <summary>
        /// Starts a rental from the Returned phase. It undoes anything a previous rental changed,
        /// issues a new generation, stores the id and snapshot, places the body at the spawn point
        /// with the requested velocity and enters the World phase. Throws if defaults were not
        /// captured, if the runtime is already rented, if the request is not initialized, or if
        /// generations are used up.
        /// </summary>
        internal void Activate(in BloodCrystalSpawnRequest request)
        {
            EnsurePoolDefaultsCaptured();

            if (_phase != BloodCrystalRuntimePhase.Returned)
            {
                throw new InvalidOperationException(
                    "Blood crystal runtime уже находится в активной аренде.");
            }

            if (!request.IsInitialized)
            {
                throw new ArgumentException(
                    "Spawn request должен быть инициализирован.",
                    nameof(request));
            }

            // Checked before incrementing, so the highest generation handed out is ulong.MaxValue
            // and the counter never wraps back to zero.
            if (_nextRentGeneration == ulong.MaxValue)
            {
                throw new InvalidOperationException(
                    "Исчерпана последовательность rent generation кристалла.");
            }

            // Must come before the physics values are set: it turns simulation and colliders back
            // on after a presentation had turned them off, and only then are the new velocity and
            // position applied.
            RestoreMutableDefaults();

            // With a counter at 4, this rental gets generation 5, which callers must pass back to
            // every later call.
            _nextRentGeneration++;
            _rentGeneration = _nextRentGeneration;
            _id = request.Id;
            _dropSnapshot = request.DropSnapshot;
            _pendingPickerEntityId = default;
            _worldFadeElapsedTime = 0f;
            ClearHudPresentationState();

            // Spawn position and velocity are copied as 2D values; z is forced to 0 on the
            // transform below.
            Vector2 world =
                new Vector2(request.SpawnPosition.X, request.SpawnPosition.Y);

            Vector2 velocity =
                new Vector2(
                    request.InitialVelocity.X,
                    request.InitialVelocity.Y);

            transform.position =
                new Vector3(world.x, world.y, 0.0f);
            transform.rotation = Quaternion.identity;

            // The body's position is set as well as the transform, so physics starts from the
            // spawn point and not from a stale body pose.
            _rigidbody.position = world;
            _rigidbody.rotation = 0.0f;
            _rigidbody.linearVelocity = velocity;
            _rigidbody.angularVelocity = 0.0f;

            _phase = BloodCrystalRuntimePhase.World;
            // Overrides the trigger state that RestoreMutableDefaults just restored, turning it
            // off for crystals whose policy is not Contact.
            ApplyWorldPickupTriggerState();

            // Undoes the Sleep from ResetForPool so the body moves with its initial velocity at
            // once.
            _rigidbody.WakeUp();
        }

        /// <summary>
        /// Turns the pickup trigger on only for an initialized Contact-policy snapshot, and only if
        /// the prefab had it enabled; automatically collected crystals never use it.
        /// </summary>
        private void ApplyWorldPickupTriggerState()
        {
            _pickupTrigger.enabled =
                _initialPickupTriggerEnabled &&
                _dropSnapshot.IsInitialized &&
                _dropSnapshot.PickupPolicy == BloodCrystalPickupPolicy.Contact;
        }

        /// <summary>
        /// Returns a crystal from PendingPickup to World after the listener declined the pickup.
        /// Turning the trigger back on lets OnTriggerStay2D request again while the player still
        /// overlaps it.
        /// </summary>
        internal void ResolveRejectedPickup(ulong expectedGeneration)
        {
            EnsureGeneration(expectedGeneration);

            if (_phase != BloodCrystalRuntimePhase.PendingPickup)
            {
                throw new InvalidOperationException(
                    "Rejected pickup можно применить только к PendingPickup runtime.");
            }

            _pendingPickerEntityId = default;
            _phase = BloodCrystalRuntimePhase.World;
            ApplyWorldPickupTriggerState();
        }

        /// <summary>
        /// Starts the HUD flight for a contact pickup; valid only from PendingPickup and only for
        /// Contact policy, with the generation matching.
        /// </summary>
        internal void BeginHudPresentation(ulong expectedGeneration)
        {
            EnsureGeneration(expectedGeneration);

            if (_phase != BloodCrystalRuntimePhase.PendingPickup)
            {
                throw new InvalidOperationException(
                    "Contact HUD presentation можно начать только из PendingPickup.");
            }

            if (_dropSnapshot.PickupPolicy !=
                BloodCrystalPickupPolicy.Contact)
            {
                throw new InvalidOperationException(
                    "Contact HUD presentation получена для automatic blood crystal.");
            }

            BeginHudPresentationCore();
        }

        /// <summary>
        /// Starts the HUD flight for an automatically collected crystal straight from World; no
        /// pickup request or pending phase is involved.
        /// </summary>
        internal void BeginAutomaticHudPresentation(ulong expectedGeneration)
        {
            EnsureGeneration(expectedGeneration);

            if (_phase != BloodCrystalRuntimePhase.World)
            {
                throw new InvalidOperationException(
                    "Automatic HUD presentation можно начать только из World.");
            }

            if (_dropSnapshot.PickupPolicy !=
                BloodCrystalPickupPolicy.AutomaticPlayer)
            {
                throw new InvalidOperationException(
                    "Automatic HUD presentation получена для contact blood crystal.");
            }

            BeginHudPresentationCore();
        }

        /// <summary>
        /// Shared entry into HudLift. It checks the snapshot's presentation values, then takes the
        /// crystal out of physics so that transform writes from screen-space code are not undone by
        /// the simulation.
        /// </summary>
        private void BeginHudPresentationCore()
        {
            EnsurePresentationParameters();

            _pendingPickerEntityId = default;

            // Velocities are zeroed and gravity removed before simulation is switched off, so
            // nothing carries over if simulation is switched on again.
            _rigidbody.linearVelocity = Vector2.zero;
            _rigidbody.angularVelocity = 0.0f;
            _rigidbody.gravityScale = 0f;
            _worldCollider.enabled = false;
            _pickupTrigger.enabled = false;
            _rigidbody.simulated = false;
            // Clears any earlier projection so the first tick projects from the crystal's current
            // world position and camera.
            ClearHudPresentationState();
            RestorePresentationVisualDefaults();
            _phase = BloodCrystalRuntimePhase.HudLift;
        }

        /// <summary>
        /// Advances the HUD presentation by one frame and returns true only on the frame the absorb
        /// animation completes; lift and flight always return false. hudTargetCenter is the health
        /// bar point given in screen pixels, and hasHudTarget false makes flight and absorb hold
        /// their current screen position.
        /// </summary>
        internal bool TickHudPresentation(
            float deltaTime,
            Camera camera,
            bool hasHudTarget,
            ScreenPoint hudTargetCenter)
        {
            EnsureHudPresentationPhase();
            EnsureDeltaTime(deltaTime);

            if (camera == null)
            {
                throw new ArgumentNullException(nameof(camera));
            }

            // Called before the phase switch so that, on the first tick, the projection and
            // _hudScreenPosition exist before the lift phase reads them as its start point.
            GetHudPresentationScreenPosition(camera);
            Vector2 target =
                new Vector2(hudTargetCenter.X, hudTargetCenter.Y);

            switch (_phase)
            {
                case BloodCrystalRuntimePhase.HudLift:
                    TickHudLift(deltaTime, camera);
                    return false;

                case BloodCrystalRuntimePhase.FlyingToHud:
                    TickHudFlight(
                        deltaTime,
                        camera,
                        hasHudTarget,
                        target);
                    return false;

                // Only this branch can report completion, so the caller learns when the crystal
                // may be returned.
                case BloodCrystalRuntimePhase.HudAbsorb:
                    return TickHudAbsorb(
                        deltaTime,
                        camera,
                        hasHudTarget,
                        target);

                default:
                    throw new InvalidOperationException(
                        $"Неизвестная HUD presentation-фаза " +
                        $"кристалла: {_phase}.");
            }
        }

        /// <summary>
        /// Clears rental identity and presentation state, restores the captured prefab state, puts
        /// the body to sleep and marks the runtime Returned. _nextRentGeneration is kept, so the
        /// next Activate still issues a fresh generation.
        /// </summary>
        internal void ResetForPool()
        {
            EnsurePoolDefaultsCaptured();

            _id = default;
            _dropSnapshot = default;
            _pendingPickerEntityId = default;
            _rentGeneration = 0;
            _worldFadeElapsedTime = 0f;
            ClearHudPresentationState();

            RestoreMutableDefaults();

            _rigidbody.linearVelocity = Vector2.zero;
            _rigidbody.angularVelocity = 0.0f;
            _rigidbody.rotation = 0.0f;
            _rigidbody.Sleep();

            _phase = BloodCrystalRuntimePhase.Returned;
        }

        /// <summary>
        /// Both enter and stay route to the same check, so a player already inside the trigger when
        /// it turns back on, as after a rejected pickup, can still pick the crystal up.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D other)
        {
            TryRequestPickup(other);
        }

        private void OnTriggerStay2D(Collider2D other)
        {
            TryRequestPickup(other);
        }

        /// <summary>
        /// Requests a contact pickup when a collider on a target layer belongs to an initialized
        /// PlayerRuntime. State moves to PendingPickup and the trigger turns off before the event
        /// is raised. Further enter or stay callbacks then return at the phase check, so only one
        /// request is made per World period.
        /// </summary>
        private void TryRequestPickup(Collider2D other)
        {
            // Phase and policy are checked first because trigger callbacks can still arrive for a
            // crystal that is pending, presenting or set to automatic pickup.
            if (_phase != BloodCrystalRuntimePhase.World ||
                other == null)
            {
                return;
            }

            if (_dropSnapshot.PickupPolicy !=
                BloodCrystalPickupPolicy.Contact)
            {
                return;
            }

            if (!GameplayPhysicsLayers.Contains(
                    _pickupTargetLayers,
                    other.gameObject.layer))
            {
                return;
            }

            PlayerRuntime player =
                ResolvePlayerRuntime(other);

            if (player == null ||
                !player.IsInitialized)
            {
                return;
            }

            // A crystal in World with no id or generation cannot be reported, so this throws
            // instead of silently skipping the request.
            if (!_id.IsInitialized ||
                _rentGeneration == 0)
            {
                throw new InvalidOperationException(
                    "Активный blood crystal runtime не содержит корректную identity.");
            }

            // State is set before the event so a listener that calls back at once, for example
            // into BeginHudPresentation, finds the crystal already in PendingPickup.
            _pendingPickerEntityId = player.EntityId;
            _pickupTrigger.enabled = false;
            _phase = BloodCrystalRuntimePhase.PendingPickup;

            // The delegate is copied to a local, so the null check and the invocation use the same
            // handler list.
            var action = PickupRequested;

            if (action == null)
            {
                RestoreWorldAfterFailedSubmit();
                throw new InvalidOperationException(
                    "Blood crystal runtime не связан с pickup observation boundary.");
            }

            // If a handler throws, the crystal is put back into World with its trigger restored
            // and the exception is rethrown, so a failed submit does not leave the crystal stuck
            // in PendingPickup.
            try
            {
                action(
                    this,
                    _rentGeneration,
                    player.EntityId);
            }
            catch
            {
                RestoreWorldAfterFailedSubmit();
                throw;
            }
        }

        /// <summary>
        /// Raises the crystal straight up on screen with an ease-out curve while its scale pulses,
        /// then hands over to FlyingToHud once the lift duration has passed.
        /// </summary>
        private void TickHudLift(
            float deltaTime,
            Camera camera)
        {
            InitializeHudPhaseIfNeeded();

            _hudPhaseElapsedTime += deltaTime;

            // HudLiftDuration is checked to be positive when presentation begins, so this division
            // is defined; with a duration of 0.5 s and 0.25 s elapsed, time is 0.5.
            float time =
                Mathf.Clamp01(
                    _hudPhaseElapsedTime /
                    _dropSnapshot.HudLiftDuration);

            float eased = EaseOutQuad(time);
            // Continuing that example, EaseOutQuad(0.5) is 0.75, so the crystal sits 75 percent of
            // HudLiftDistancePixels above its start point; screen y grows upward.
            Vector2 position =
                _hudPhaseStartScreenPosition +
                Vector2.up *
                (_dropSnapshot.HudLiftDistancePixels * eased);

            // The pulse is 1 at both ends and 1.08 at time 0.5.
            float pulse =
                1.0f +
                Mathf.Sin(time * Mathf.PI) * LiftScalePulse;
            SetHudVisualScale(pulse);
            SetHudPresentationScreenPosition(camera, position);

            // The transition happens on the same tick that clamped time reaches 1, after the final
            // position has been applied.
            if (time < 1.0f)
            {
                return;
            }

            RestorePresentationVisualDefaults();
            TransitionHudPhase(BloodCrystalRuntimePhase.FlyingToHud);
        }

        /// <summary>
        /// Moves the crystal in an arc from its start point to a point to the right of the health
        /// bar, with a duration fixed by the start distance and the flight speed. It moves on to
        /// HudAbsorb when the time runs out or when the crystal comes within the arrival distance.
        /// </summary>
        private void TickHudFlight(
            float deltaTime,
            Camera camera,
            bool hasHealthBarTarget,
            Vector2 healthBarRightCenter)
        {
            // Without a target the crystal stays at its last screen position, and flight time does
            // not advance until a target appears.
            if (!hasHealthBarTarget)
            {
                SetHudPresentationScreenPosition(
                    camera,
                    _hudScreenPosition);
                return;
            }

            Vector2 approachTarget =
                CreateHudApproachTarget(healthBarRightCenter);

            // Start point and duration are taken on the first tick that has a target, so the
            // distance is measured from wherever the crystal is at that moment.
            if (!_hudPhaseInitialized)
            {
                _hudPhaseStartScreenPosition = _hudScreenPosition;

                float startingDistance =
                    Vector2.Distance(
                        _hudPhaseStartScreenPosition,
                        approachTarget);

                // A crystal that is already close enough skips the flight entirely and enters
                // absorb on this tick.
                if (startingDistance <=
                    _dropSnapshot.HudArrivalDistancePixels)
                {
                    TransitionHudPhase(BloodCrystalRuntimePhase.HudAbsorb);
                    return;
                }

                // For example, 300 px at 600 px per second gives a 0.5 s flight. Speed is
                // positive, and the distance is above the non-negative arrival threshold, so the
                // result should be positive; the check below still guards against a non-finite or
                // zero quotient.
                _hudFlightDuration =
                    startingDistance /
                    _dropSnapshot.HudFlightSpeedPixelsPerSecond;

                if (!IsPositiveFinite(_hudFlightDuration))
                {
                    throw new InvalidOperationException(
                        "Расчётная длительность HUD-flight некорректна.");
                }

                _hudPhaseElapsedTime = 0f;
                _hudPhaseInitialized = true;
            }

            // Elapsed time was zeroed just above on the first tick, so that tick still advances by
            // its own deltaTime.
            _hudPhaseElapsedTime += deltaTime;

            float rawProgress =
                Mathf.Clamp01(
                    _hudPhaseElapsedTime / _hudFlightDuration);

            float progress = EaseOutQuad(rawProgress);
            Vector2 position =
                Vector2.Lerp(
                    _hudPhaseStartScreenPosition,
                    approachTarget,
                    progress);

            // A parabola that is 0 at both ends and 1 at eased progress 0.5, so the arc reaches
            // its full height halfway through the eased path and lands exactly on the target.
            float arcLift =
                4.0f * progress * (1.0f - progress);
            position.y +=
                _dropSnapshot.HudFlightArcHeightPixels * arcLift;

            SetHudPresentationScreenPosition(camera, position);

            float distance =
                Vector2.Distance(position, approachTarget);

            // Either condition ends the flight; the distance test uses the arc-shifted position,
            // so the flight can end a little before the timer runs out.
            if (rawProgress >= 1.0f ||
                distance <= _dropSnapshot.HudArrivalDistancePixels)
            {
                RestorePresentationVisualDefaults();
                TransitionHudPhase(BloodCrystalRuntimePhase.HudAbsorb);
            }
        }

        /// <summary>
        /// Flight ends at a point HudApproachOffsetFromHealthBarPixels to the right of the health
        /// bar's right-center point.
        /// </summary>
        private Vector2 CreateHudApproachTarget(
            Vector2 healthBarRightCenter)
        {
            return healthBarRightCenter +
                Vector2.right *
                _dropSnapshot.HudApproachOffsetFromHealthBarPixels;
        }

        /// <summary>
        /// Slides the crystal from where the flight ended to the absorb point beside the health bar
        /// and shrinks and fades it over the final part of the phase. Returns true when the absorb
        /// duration has elapsed.
        /// </summary>
        private bool TickHudAbsorb(
            float deltaTime,
            Camera camera,
            bool hasHealthBarTarget,
            Vector2 healthBarRightCenter)
        {
            // As in flight, a missing target freezes the crystal and stops the absorb timer.
            if (!hasHealthBarTarget)
            {
                SetHudPresentationScreenPosition(
                    camera,
                    _hudScreenPosition);
                return false;
            }

            // TransitionHudPhase left the phase uninitialized, so the first tick with a target
            // records the start point and zeroes the timer.
            InitializeHudPhaseIfNeeded();

            _hudPhaseElapsedTime += deltaTime;

            float rawProgress =
                Mathf.Clamp01(
                    _hudPhaseElapsedTime /
                    _dropSnapshot.HudAbsorbDuration);

            float easedProgress = EaseOutQuad(rawProgress);

            Vector2 target =
                healthBarRightCenter +
                Vector2.right *
                _dropSnapshot.HudAbsorbOffsetFromHealthBarPixels;

            Vector2 position =
                Vector2.Lerp(
                    _hudPhaseStartScreenPosition,
                    target,
                    easedProgress);

            SetHudPresentationScreenPosition(camera, position);

            // Scale and alpha stay at 1 until raw progress reaches 0.72 and then run from 0 to 1
            // over the rest; raw progress 0.86 maps to 0.5.
            float absorbProgress =
                Mathf.InverseLerp(
                    0.72f,
                    1.0f,
                    rawProgress);

            float scale =
                CalculateAbsorbScale(absorbProgress);
            float alpha =
                CalculateAbsorbAlpha(absorbProgress);

            SetHudVisualScale(scale);
            SetVisualAlpha(alpha);

            // The crystal ends at scale 0 and alpha 0 on the tick that returns true.
            return rawProgress >= 1.0f;
        }

        /// <summary>
        /// Records the current screen position as the phase start and zeroes the timers, once per
        /// phase; it is used by lift and absorb, while flight sets up its own start.
        /// </summary>
        private void InitializeHudPhaseIfNeeded()
        {
            if (_hudPhaseInitialized)
            {
                return;
            }

            _hudPhaseStartScreenPosition = _hudScreenPosition;
            _hudPhaseElapsedTime = 0f;
            _hudFlightDuration = 0f;
            _hudPhaseInitialized = true;
        }

        /// <summary>
        /// Projects the crystal into screen space once per presentation and caches the position and
        /// depth. Later calls return the cached screen position without projecting again, and they
        /// throw if the camera instance changes.
        /// </summary>
        private Vector2 GetHudPresentationScreenPosition(Camera camera)
        {
            if (camera == null)
            {
                throw new ArgumentNullException(nameof(camera));
            }

            // The cache is filled only here; SetHudPresentationScreenPosition updates the cached
            // position afterwards.
            if (!_hasHudProjection)
            {
                Vector3 projected =
                    camera.WorldToScreenPoint(transform.position);

                EnsureFinite(
                    projected,
                    "Screen position кристалла");

                // A depth at or near zero means the crystal is at or behind the camera plane,
                // where converting screen points back to world points would not give a usable
                // position.
                if (projected.z <= MinimumCameraDepth)
                {
                    throw new InvalidOperationException(
                        "Blood crystal HUD presentation находится позади output camera.");
                }

                _hudCamera = camera;
                _hudCameraDepth = projected.z;
                _hudScreenPosition =
                    new Vector2(projected.x, projected.y);
                _hasHudProjection = true;
            }
            else if (!ReferenceEquals(_hudCamera, camera))
            {
                throw new InvalidOperationException(
                    "Output camera HUD presentation была изменена во время одной аренды.");
            }

            return _hudScreenPosition;
        }

        /// <summary>
        /// Converts a screen point back to world space at the depth captured on first projection
        /// and moves the transform there. It also caches the point, so the next phase or tick
        /// starts from exactly this screen position.
        /// </summary>
        private void SetHudPresentationScreenPosition(
            Camera camera,
            Vector2 screenPosition)
        {
            EnsureHudPresentationPhase();
            GetHudPresentationScreenPosition(camera);

            EnsureFinite(
                screenPosition,
                nameof(screenPosition));

            // Depth is held constant instead of re-projected, so the crystal follows a flat path
            // at a fixed distance in front of the camera.
            Vector3 worldPosition =
                camera.ScreenToWorldPoint(
                    new Vector3(
                        screenPosition.x,
                        screenPosition.y,
                        _hudCameraDepth));

            EnsureFinite(
                worldPosition,
                "World position HUD presentation");

            transform.position = worldPosition;
            _hudScreenPosition = screenPosition;
        }

        /// <summary>
        /// Moves forward only to FlyingToHud or HudAbsorb, starting the new phase from the current
        /// screen point with zeroed timers. The cleared flag makes the next phase run its own setup
        /// on its first tick.
        /// </summary>
        private void TransitionHudPhase(
            BloodCrystalRuntimePhase nextPhase)
        {
            if (nextPhase != BloodCrystalRuntimePhase.FlyingToHud &&
                nextPhase != BloodCrystalRuntimePhase.HudAbsorb)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(nextPhase),
                    nextPhase,
                    "Недопустимая следующая HUD presentation-фаза.");
            }

            _phase = nextPhase;
            _hudPhaseStartScreenPosition = _hudScreenPosition;
            _hudPhaseElapsedTime = 0f;
            _hudFlightDuration = 0f;
            _hudPhaseInitialized = false;
        }

        /// <summary>
        /// Undoes the state change that TryRequestPickup made before raising the event, putting the
        /// crystal back into World with the trigger state that its policy allows.
        /// </summary>
        private void RestoreWorldAfterFailedSubmit()
        {
            _pendingPickerEntityId = default;
            _phase = BloodCrystalRuntimePhase.World;
            ApplyWorldPickupTriggerState();
        }

        /// <summary>
        /// Looks up PlayerRuntime on the object that holds the collider's attached rigidbody, so a
        /// collider on a child of the player still resolves; a collider with no rigidbody yields
        /// null and is ignored.
        /// </summary>
        private static PlayerRuntime ResolvePlayerRuntime(
            Collider2D collider)
        {
            Rigidbody2D body =
                collider.attachedRigidbody;

            if (body == null)
            {
                return null;
            }

            return body.GetComponent<PlayerRuntime>();
        }

        /// <summary>
        /// Writes back every value captured by CapturePoolDefaults, undoing layer, transform,
        /// physics, collider and sprite changes made during a rental.
        /// </summary>
        private void RestoreMutableDefaults()
        {
            gameObject.layer = _initialLayer;
            transform.localPosition = _initialLocalPosition;
            transform.localRotation = _initialLocalRotation;
            transform.localScale = _initialLocalScale;

            _rigidbody.gravityScale = _initialGravityScale;
            _rigidbody.simulated = _initialRigidbodySimulated;
            _worldCollider.enabled = _initialWorldColliderEnabled;
            _pickupTrigger.enabled = _initialPickupTriggerEnabled;

            _spriteRenderer.enabled = _initialSpriteRendererEnabled;
            _spriteRenderer.color = _initialSpriteColor;
            _spriteRenderer.flipX = _initialSpriteFlipX;
            _spriteRenderer.flipY = _initialSpriteFlipY;
            _spriteRenderer.sortingLayerID = _initialSortingLayerId;
            _spriteRenderer.sortingOrder = _initialSortingOrder;
        }

        /// <summary>
        /// Resets only scale and color, so that each phase starts its own scale and alpha animation
        /// from the prefab's look.
        /// </summary>
        private void RestorePresentationVisualDefaults()
        {
            transform.localScale = _initialLocalScale;
            _spriteRenderer.color = _initialSpriteColor;
        }

        /// <summary>
        /// Scales uniformly from the captured scale; zero is accepted so absorb can shrink the
        /// crystal to nothing.
        /// </summary>
        private void SetHudVisualScale(float multiplier)
        {
            if (!IsNonNegativeFinite(multiplier))
            {
                throw new ArgumentOutOfRangeException(nameof(multiplier));
            }

            transform.localScale = _initialLocalScale * multiplier;
        }

        /// <summary>
        /// Keeps the captured RGB and sets alpha to the captured alpha times the clamped
        /// multiplier, so a prefab with alpha 0.8 and a multiplier of 0.5 ends at 0.4.
        /// </summary>
        private void SetVisualAlpha(float multiplier)
        {
            if (!IsNonNegativeFinite(multiplier))
            {
                throw new ArgumentOutOfRangeException(nameof(multiplier));
            }

            Color color = _initialSpriteColor;
            color.a =
                _initialSpriteColor.a * Mathf.Clamp01(multiplier);
            _spriteRenderer.color = color;
        }

        /// <summary>
        /// Clears the projection, camera binding and per-phase timing, so the next presentation
        /// starts with a fresh projection.
        /// </summary>
        private void ClearHudPresentationState()
        {
            _hudCamera = null;
            _hudScreenPosition = Vector2.zero;
            _hudCameraDepth = 0f;
            _hasHudProjection = false;
            _hudPhaseStartScreenPosition = Vector2.zero;
            _hudPhaseElapsedTime = 0f;
            _hudFlightDuration = 0f;
            _hudPhaseInitialized = false;
        }

        /// <summary>
        /// Zero never matches, because zero marks a runtime that is not rented.
        /// </summary>
        private void EnsureGeneration(ulong expectedGeneration)
        {
            if (expectedGeneration == 0 ||
                _rentGeneration != expectedGeneration)
            {
                throw new InvalidOperationException(
                    "Blood crystal runtime получил событие устаревшего поколения.");
            }
        }

        /// <summary>
        /// Used by screen-space writes, so moving the crystal by screen position is rejected in
        /// World, PendingPickup, WorldFadeOut and Returned.
        /// </summary>
        private void EnsureHudPresentationPhase()
        {
            if (!IsHudPresentationActive)
            {
                throw new InvalidOperationException(
                    "Screen-space операция доступна только во время HUD presentation.");
            }
        }

        /// <summary>
        /// Activate and ResetForPool depend on the captured defaults, so both fail if
        /// CapturePoolDefaults has not been called.
        /// </summary>
        private void EnsurePoolDefaultsCaptured()
        {
            if (!_poolDefaultsCaptured)
            {
                throw new InvalidOperationException(
                    "Pool defaults кровяного кристалла не были зафиксированы.");
            }
        }

        /// <summary>
        /// Durations and flight speed must be strictly positive because they are used as divisors;
        /// distances, offsets and arc height may be zero. It runs when fade or HUD presentation
        /// begins, so the ticks can divide without further checks.
        /// </summary>
        private void EnsurePresentationParameters()
        {
            if (!_dropSnapshot.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Blood crystal runtime не содержит инициализированный drop snapshot.");
            }

            if (!IsPositiveFinite(_dropSnapshot.WorldFadeOutDuration) ||
                !IsPositiveFinite(_dropSnapshot.HudLiftDuration) ||
                !IsNonNegativeFinite(_dropSnapshot.HudLiftDistancePixels) ||
                !IsPositiveFinite(_dropSnapshot.HudFlightSpeedPixelsPerSecond) ||
                !IsNonNegativeFinite(_dropSnapshot.HudFlightArcHeightPixels) ||
                !IsNonNegativeFinite(_dropSnapshot.HudApproachOffsetFromHealthBarPixels) ||
                !IsNonNegativeFinite(_dropSnapshot.HudAbsorbOffsetFromHealthBarPixels) ||
                !IsNonNegativeFinite(_dropSnapshot.HudArrivalDistancePixels) ||
                !IsPositiveFinite(_dropSnapshot.HudAbsorbDuration))
            {
                throw new InvalidOperationException(
                    "Blood crystal drop snapshot содержит некорректные presentation-параметры.");
            }
        }

        /// <summary>
        /// Zero is allowed, so a paused frame advances nothing; negative, NaN and infinite values
        /// throw.
        /// </summary>
        private static void EnsureDeltaTime(float deltaTime)
        {
            if (!IsNonNegativeFinite(deltaTime))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(deltaTime),
                    deltaTime,
                    "Delta time должен быть конечным неотрицательным числом.");
            }
        }

        /// <summary>
        /// Maps absorb progress 0..1 to a scale multiplier: it eases out from 1 up to 1.12 over the
        /// first quarter, then eases in down to 0. At 0.5, the remaining progress is 0.333, its
        /// cube is 0.037, and the scale is about 1.078.
        /// </summary>
        private static float CalculateAbsorbScale(float progress)
        {
            progress = Mathf.Clamp01(progress);

            if (progress <= AbsorbScalePulsePortion)
            {
                float localProgress =
                    progress / AbsorbScalePulsePortion;

                return Mathf.Lerp(
                    1.0f,
                    AbsorbScalePulseMultiplier,
                    EaseOutQuad(localProgress));
            }

            // 0.75 is the portion of progress left after the pulse, so remaining progress runs
            // from 0 to 1.
            float remainingProgress =
                (progress - AbsorbScalePulsePortion) /
                0.75f;

            return Mathf.Lerp(
                AbsorbScalePulseMultiplier,
                0.0f,
                EaseInCubic(remainingProgress));
        }

        /// <summary>
        /// Maps absorb progress to alpha: full until 0.35, then falls with an ease-in curve to 0 at
        /// 1. At 0.5, local progress is 0.231 and alpha is about 0.947.
        /// </summary>
        private static float CalculateAbsorbAlpha(float progress)
        {
            progress = Mathf.Clamp01(progress);

            if (progress <= AbsorbFadeDelayPortion)
            {
                return 1.0f;
            }

            // 0.65 is the portion of progress left after the fade delay, so local progress runs
            // from 0 to 1.
            float localProgress =
                (progress - AbsorbFadeDelayPortion) /
                0.65f;

            return 1.0f -
                (EaseInQuad(localProgress));
        }

        /// <summary>
        /// Fast at the start and slow at the end: 0.5 maps to 0.75. Input is clamped, so values
        /// outside 0..1 are held at the ends.
        /// </summary>
        private static float EaseOutQuad(float value)
        {
            value = Mathf.Clamp01(value);
            float remaining = 1.0f - value;
            return 1.0f -
                (remaining * remaining);
        }

        /// <summary>
        /// Slow at the start: 0.5 maps to 0.25.
        /// </summary>
        private static float EaseInQuad(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value;
        }

        /// <summary>
        /// Slower still at the start: 0.5 maps to 0.125.
        /// </summary>
        private static float EaseInCubic(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * value;
        }

        /// <summary>
        /// Screen positions passed in are reported as bad arguments, while the Vector3 overload
        /// reports a bad internal result.
        /// </summary>
        private static void EnsureFinite(
            Vector2 value,
            string parameterName)
        {
            if (!IsFinite(value.x) ||
                !IsFinite(value.y))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Координаты должны быть конечными числами.");
            }
        }

        /// <summary>
        /// Checks projection and unprojection results, which can turn non-finite with degenerate
        /// camera settings.
        /// </summary>
        private static void EnsureFinite(
            Vector3 value,
            string description)
        {
            if (!IsFinite(value.x) ||
                !IsFinite(value.y) ||
                !IsFinite(value.z))
            {
                throw new InvalidOperationException(
                    $"{description} содержит неконечные координаты.");
            }
        }

        /// <summary>
        /// Rejects zero as well as NaN and infinity, which makes these values usable as divisors.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0.0f;
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return IsFinite(value) && value >= 0.0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) &&
                   !float.IsInfinity(value);
        }

        /// <summary>
        /// Ends a World crystal without a pickup. It stops and disables physics and colliders as in
        /// HUD presentation, but stays where it is in world space and only fades. Valid only from
        /// World with a matching generation.
        /// </summary>
        internal void BeginWorldFadeOut(ulong expectedGeneration)
        {
            EnsureGeneration(expectedGeneration);

            if (_phase != BloodCrystalRuntimePhase.World)
            {
                throw new InvalidOperationException(
                    "World fade можно начать только для активного world-кристалла.");
            }

            EnsurePresentationParameters();

            _rigidbody.linearVelocity = Vector2.zero;
            _rigidbody.angularVelocity = 0.0f;
            _rigidbody.gravityScale = 0.0f;
            _worldCollider.enabled = false;
            _pickupTrigger.enabled = false;
            // Simulation is switched off last, after the velocities are cleared and the colliders
            // disabled, so the crystal stops moving and stops interacting during the fade.
            _rigidbody.simulated = false;
            RestorePresentationVisualDefaults();
            _worldFadeElapsedTime = 0f;
            _phase = BloodCrystalRuntimePhase.WorldFadeOut;
        }

        /// <summary>
        /// Advances the fade and returns true on the tick that the fade duration is reached, which
        /// tells the caller the crystal can be returned.
        /// </summary>
        internal bool TickWorldFadeOut(float deltaTime)
        {
            if (!IsWorldFadeActive)
            {
                throw new InvalidOperationException(
                    "World fade tick доступен только в фазе WorldFadeOut.");
            }

            EnsureDeltaTime(deltaTime);

            _worldFadeElapsedTime += deltaTime;

            float progress =
                Mathf.Clamp01(
                    _worldFadeElapsedTime /
                    _dropSnapshot.WorldFadeOutDuration);

            // Alpha falls fast at first: at half the duration, progress 0.5 eases to 0.75, so
            // alpha is 0.25 of the prefab alpha.
            float alpha = 1.0f - EaseOutQuad(progress);
            SetVisualAlpha(alpha);

            return progress >= 1.0f;
        }
    }
}
