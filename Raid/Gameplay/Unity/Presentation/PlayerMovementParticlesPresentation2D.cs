/*
 * Emits particles by hand for the player's 2D body: a trail while running on the ground, a burst
 * split to both sides when a jump is requested on the ground, and a landing burst scaled by the
 * last airborne fall speed. Initialize must come first; it runs ValidateConfiguration, binds the
 * component to one entity id, clears the particle system and resets tracking state.
 * ApplySimulationFrame is then fed one frame at a time and compares each frame with grounded state
 * and x position stored from the previous one. ResetForReuse stops and clears everything and
 * returns to the uninitialized state, so Initialize can run again. Every particle goes through
 * EmitParticle with explicit position, velocity and size.
 */
using System;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;

namespace Raid.Gameplay.Unity.Presentation
{
    [DisallowMultipleComponent]
    public sealed class PlayerMovementParticlesPresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on run particles emitted in one ApplySimulationFrame call, so a large jump
        /// in position in one frame does not release a long string at once; moving 2.0 units with a
        /// 0.5 emission distance would earn 4 particles but emits 3.
        /// </summary>
        private const int MaximumRunEmissionsPerFrame = 3;

        [Header("Particles")]
        [SerializeField] private ParticleSystem _particles;

        [Header("Running")]
        [SerializeField, Min(0.0f)] private float _minimumRunSpeed = 1.0f;
        /// <summary>
        /// Ground distance travelled in one direction per run particle; validated as positive so
        /// each pass of the emission loop in ApplyRunning removes a nonzero amount from the
        /// accumulator.
        /// </summary>
        [SerializeField, Min(0.01f)] private float _runEmissionDistance = 0.5f;
        /// <summary>
        /// Run particles spawn this far along x behind the transform, on the side opposite the
        /// movement direction.
        /// </summary>
        [SerializeField, Min(0.0f)] private float _runBackwardOffset = 0.12f;
        /// <summary>
        /// Base horizontal speed of a run particle, applied away from the movement direction; the
        /// vertical speed below is applied upward.
        /// </summary>
        [SerializeField, Min(0.0f)] private float _runHorizontalSpeed = 1.15f;
        [SerializeField, Min(0.0f)] private float _runVerticalSpeed = 0.55f;
        /// <summary>
        /// Multiplies _baseParticleSize for run particles, before size randomness is applied.
        /// </summary>
        [SerializeField, Min(0.01f)] private float _runSizeMultiplier = 0.75f;

        [Header("Jump")]
        [SerializeField, Min(1)] private int _jumpParticleCount = 5;
        [SerializeField, Min(0.0f)] private float _jumpHorizontalSpeed = 1.4f;
        [SerializeField, Min(0.0f)] private float _jumpVerticalSpeed = 0.75f;
        [SerializeField, Min(0.01f)] private float _jumpSizeMultiplier = 1.0f;

        [Header("Landing")]
        [SerializeField, Min(1)] private int _minimumLandingParticleCount = 5;
        [SerializeField, Min(1)] private int _maximumLandingParticleCount = 10;
        /// <summary>
        /// Fall speeds at which landing strength is 0 and 1; ValidateConfiguration requires hard to
        /// be greater than soft, which keeps the InverseLerp range in EmitLanding non-empty.
        /// </summary>
        [SerializeField, Min(0.0f)] private float _softLandingFallSpeed = 8.0f;
        [SerializeField, Min(0.01f)] private float _hardLandingFallSpeed = 20.0f;
        [SerializeField, Min(0.0f)] private float _landingHorizontalSpeed = 1.8f;
        [SerializeField, Min(0.0f)] private float _landingVerticalSpeed = 0.8f;
        /// <summary>
        /// Velocity and size multipliers reached at full landing strength; both are at least 1, so
        /// harder landings never produce slower or smaller particles than soft ones.
        /// </summary>
        [SerializeField, Min(1.0f)] private float _hardLandingVelocityMultiplier = 1.45f;
        [SerializeField, Min(1.0f)] private float _hardLandingSizeMultiplier = 1.35f;

        [Header("Variation")]
        [SerializeField, Min(0.01f)] private float _baseParticleSize = 0.1f;
        /// <summary>
        /// Fraction of random spread for size: 0.18 scales each particle size by a uniform factor
        /// in [0.82, 1.18]; velocity randomness works the same way.
        /// </summary>
        [SerializeField, Range(0.0f, 1.0f)] private float _sizeRandomness = 0.18f;
        [SerializeField, Range(0.0f, 1.0f)] private float _velocityRandomness = 0.2f;
        /// <summary>
        /// Maximum random offset of a spawn position: x moves either way, y only upward.
        /// </summary>
        [SerializeField, Min(0.0f)] private float _positionJitter = 0.025f;

        /// <summary>
        /// Entity id taken from the owner in Initialize; frames carrying any other id make
        /// ApplySimulationFrame throw.
        /// </summary>
        private Entities.EntityId _expectedEntityId;
        /// <summary>
        /// False after Initialize or ResetForReuse; the first frame then only records a baseline
        /// and emits nothing.
        /// </summary>
        private bool _hasPreviousFrame;
        private bool _wasGrounded;
        private float _previousPositionX;
        /// <summary>
        /// Vertical velocity from the latest airborne frame, read as fall speed on landing; kept at
        /// zero while grounded.
        /// </summary>
        private float _lastAirVerticalSpeed;
        /// <summary>
        /// Distance run in the current direction that has not yet been turned into run particles.
        /// </summary>
        private float _runDistanceAccumulator;
        /// <summary>
        /// Direction of the last run step as -1 or 1, or 0 when not running, so a reversal can
        /// discard the accumulated distance.
        /// </summary>
        private int _lastRunDirection;
        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Throws on the first invalid setting and changes no state. The owner must be a
        /// PlayerRuntime, this component must be a strict descendant of presentationRoot, and the
        /// ParticleSystem must sit on this same GameObject. Numeric settings must be finite and
        /// within their ranges, and the system must simulate in world space, with Play On Awake,
        /// Stop Action, Emission and Shape all off, because particles are emitted manually at
        /// explicit positions.
        /// </summary>
        public void ValidateConfiguration(PhysicsEntityRuntime ownerRuntime, Transform presentationRoot)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (ownerRuntime is not PlayerRuntime)
            {
                throw new InvalidOperationException(
                    "PlayerMovementParticlesPresentation2D может использоваться только Player.");
            }

            if (presentationRoot == null)
            {
                throw new ArgumentNullException(nameof(presentationRoot));
            }

            // The equality test is needed because IsChildOf also returns true when a transform is
            // compared with itself.
            if (transform == presentationRoot || !transform.IsChildOf(presentationRoot))
            {
                throw new InvalidOperationException(
                    "PlayerMovementParticlesPresentation2D должен находиться внутри Entity Presentation root.");
            }

            if (_particles == null)
            {
                throw new InvalidOperationException(
                    "Movement particle presentation не содержит ParticleSystem.");
            }

            // Particles are emitted at this transform's position, so the system has to share it.
            if (_particles.transform != transform)
            {
                throw new InvalidOperationException(
                    "Movement ParticleSystem должен находиться на том же GameObject, что и presentation.");
            }

            EnsureNonNegativeFinite(_minimumRunSpeed, nameof(_minimumRunSpeed));
            EnsurePositiveFinite(_runEmissionDistance, nameof(_runEmissionDistance));
            EnsureNonNegativeFinite(_runBackwardOffset, nameof(_runBackwardOffset));
            EnsureNonNegativeFinite(_runHorizontalSpeed, nameof(_runHorizontalSpeed));
            EnsureNonNegativeFinite(_runVerticalSpeed, nameof(_runVerticalSpeed));
            EnsurePositiveFinite(_runSizeMultiplier, nameof(_runSizeMultiplier));

            if (_jumpParticleCount < 1)
            {
                throw new InvalidOperationException(
                    "Jump Particle Count должен быть не меньше единицы.");
            }

            EnsureNonNegativeFinite(_jumpHorizontalSpeed, nameof(_jumpHorizontalSpeed));
            EnsureNonNegativeFinite(_jumpVerticalSpeed, nameof(_jumpVerticalSpeed));
            EnsurePositiveFinite(_jumpSizeMultiplier, nameof(_jumpSizeMultiplier));

            if (_minimumLandingParticleCount < 1)
            {
                throw new InvalidOperationException(
                    "Minimum Landing Particle Count должен быть не меньше единицы.");
            }

            if (_maximumLandingParticleCount < _minimumLandingParticleCount)
            {
                throw new InvalidOperationException(
                    "Maximum Landing Particle Count не должен быть меньше minimum.");
            }

            EnsureNonNegativeFinite(_softLandingFallSpeed, nameof(_softLandingFallSpeed));
            EnsurePositiveFinite(_hardLandingFallSpeed, nameof(_hardLandingFallSpeed));

            if (_hardLandingFallSpeed <= _softLandingFallSpeed)
            {
                throw new InvalidOperationException(
                    "Hard Landing Fall Speed должен быть больше Soft Landing Fall Speed.");
            }

            EnsureNonNegativeFinite(_landingHorizontalSpeed, nameof(_landingHorizontalSpeed));
            EnsureNonNegativeFinite(_landingVerticalSpeed, nameof(_landingVerticalSpeed));

            if (!IsFinite(_hardLandingVelocityMultiplier) ||
                _hardLandingVelocityMultiplier < 1.0f)
            {
                throw new InvalidOperationException(
                    "Hard Landing Velocity Multiplier должен быть конечным и не меньше 1.");
            }

            if (!IsFinite(_hardLandingSizeMultiplier) ||
                _hardLandingSizeMultiplier < 1.0f)
            {
                throw new InvalidOperationException(
                    "Hard Landing Size Multiplier должен быть конечным и не меньше 1.");
            }

            EnsurePositiveFinite(_baseParticleSize, nameof(_baseParticleSize));
            EnsureUnitInterval(_sizeRandomness, nameof(_sizeRandomness));
            EnsureUnitInterval(_velocityRandomness, nameof(_velocityRandomness));
            EnsureNonNegativeFinite(_positionJitter, nameof(_positionJitter));

            // World simulation space keeps emitted particles where they were spawned instead of
            // moving with the player's transform.
            ParticleSystem.MainModule mainModule = _particles.main;

            if (mainModule.simulationSpace != ParticleSystemSimulationSpace.World)
            {
                throw new InvalidOperationException(
                    "Movement ParticleSystem должен использовать Simulation Space = World.");
            }

            if (mainModule.playOnAwake)
            {
                throw new InvalidOperationException(
                    "Movement ParticleSystem не должен использовать Play On Awake.");
            }

            if (mainModule.stopAction != ParticleSystemStopAction.None)
            {
                throw new InvalidOperationException(
                    "Movement ParticleSystem должен использовать Stop Action = None.");
            }

            if (_particles.emission.enabled)
            {
                throw new InvalidOperationException(
                    "Movement ParticleSystem должен иметь отключённый Emission module. Частицы создаются вручную.");
            }

            if (_particles.shape.enabled)
            {
                throw new InvalidOperationException(
                    "Movement ParticleSystem должен иметь отключённый Shape module.");
            }
        }

        /// <summary>
        /// Validation runs before the owner's IsInitialized is read, which guards that access
        /// against a null owner. A second call without ResetForReuse in between throws.
        /// </summary>
        public void Initialize(PhysicsEntityRuntime ownerRuntime, Transform presentationRoot)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "PlayerMovementParticlesPresentation2D уже инициализирован.");
            }

            ValidateConfiguration(ownerRuntime, presentationRoot);

            if (!ownerRuntime.IsInitialized)
            {
                throw new InvalidOperationException(
                    "PlayerRuntime должен быть инициализирован до movement particle presentation.");
            }

            _expectedEntityId = ownerRuntime.EntityId;
            // Removes any particles left alive so a fresh binding starts with an empty system.
            _particles.Stop(withChildren: false, ParticleSystemStopBehavior.StopEmittingAndClear);

            ResetTrackingState();

            _isInitialized = true;
        }

        /// <summary>
        /// Per frame the order is: landing check, jump check, running, then storing this frame's
        /// grounded state, position and air speed for the next call. The steps before the store
        /// depend on values saved by the previous call.
        /// </summary>
        public void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            EnsureInitialized();

            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Simulation frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (frame.EntityId != _expectedEntityId)
            {
                throw new InvalidOperationException(
                    "Movement particle presentation получил frame другой сущности.");
            }

            if (frame.Faction != Raid.Gameplay.Combat.CreatureFaction.Player)
            {
                throw new InvalidOperationException(
                    "Movement particle presentation получил frame не Player faction.");
            }

            bool isGrounded = frame.BodyState.Contacts.IsGrounded;
            float positionX = frame.BodyState.Position2D.X;
            float horizontalSpeed = frame.BodyState.LinearVelocity2D.X;
            float verticalSpeed = frame.BodyState.LinearVelocity2D.Y;

            // The first frame, or a frame carrying a body placement request, becomes a new
            // baseline instead of being compared with the previous frame, so the change in
            // position or grounded state across it produces no landing, jump or run particles.
            if (!_hasPreviousFrame || frame.HasBodyPlacementRequest)
            {
                CaptureInitialState(isGrounded, positionX, verticalSpeed);
                return;
            }

            // Landing means airborne last frame and grounded now. Fall speed is the negated last
            // airborne vertical speed, clamped at zero: a last air velocity.y of -12 gives 12, and
            // an upward one gives 0, which is minimum strength.
            if (!_wasGrounded && isGrounded)
            {
                EmitLanding(Mathf.Max(0.0f, -_lastAirVerticalSpeed));
            }

            // The jump burst comes from the grounded flag and the jump intent of this frame, not
            // from a measured upward velocity, and a frame with an active dash gets no burst.
            if (isGrounded &&
                frame.MotionIntent.JumpRequested &&
                !frame.MotionIntent.IsDashActive)
            {
                EmitJump();
            }

            // ApplyRunning reads _wasGrounded and _previousPositionX, so it must run before they
            // are overwritten below.
            ApplyRunning(frame, isGrounded, positionX, horizontalSpeed);

            if (!isGrounded)
            {
                _lastAirVerticalSpeed = verticalSpeed;
            }
            else
            {
                _lastAirVerticalSpeed = 0.0f;
            }

            _wasGrounded = isGrounded;
            _previousPositionX = positionX;
        }

        /// <summary>
        /// Must follow a successful Initialize, otherwise it throws. It leaves the system stopped
        /// and empty and drops the entity binding.
        /// </summary>
        public void ResetForReuse()
        {
            EnsureInitialized();

            _particles.Stop(withChildren: false, ParticleSystemStopBehavior.StopEmittingAndClear);
            _expectedEntityId = default;
            ResetTrackingState();
            _isInitialized = false;
        }

        private void ApplyRunning(
            CreatureSimulationFrame frame,
            bool isGrounded,
            float positionX,
            float horizontalSpeed)
        {
            // Being grounded both now and in the previous frame is required, so the frame of a
            // landing emits no run particle. The check also uses the absolute horizontal speed, so
            // either direction counts.
            bool isRunning = isGrounded &&
                             _wasGrounded &&
                             !frame.MotionIntent.IsDashActive &&
                             frame.MotionIntent.IsHorizontalMovementRequested &&
                             Mathf.Abs(horizontalSpeed) >= _minimumRunSpeed;

            if (!isRunning)
            {
                ResetRunningState();
                return;
            }

            float positionDelta = positionX - _previousPositionX;

            // A frame with practically no movement leaves both the accumulator and the direction
            // unchanged instead of resetting them.
            if (Mathf.Approximately(positionDelta, 0.0f))
            {
                return;
            }

            int movementDirection = positionDelta > 0.0f ? 1 : -1;

            // A reversal drops the partial distance gathered in the old direction, so the next
            // particle needs a full emission distance in the new one.
            if (_lastRunDirection != 0 && _lastRunDirection != movementDirection)
            {
                _runDistanceAccumulator = 0.0f;
            }

            _lastRunDirection = movementDirection;
            _runDistanceAccumulator += Mathf.Abs(positionDelta);

            int emittedParticleCount = 0;

            // Each pass spends one emission distance. With a distance of 0.5, a stored 0.3 plus a
            // step of 0.4 gives 0.7, so one particle is emitted and 0.2 carries over.
            while (_runDistanceAccumulator >= _runEmissionDistance &&
                   emittedParticleCount < MaximumRunEmissionsPerFrame)
            {
                _runDistanceAccumulator -= _runEmissionDistance;
                EmitRunParticle(movementDirection);
                emittedParticleCount++;
            }

            // Once the cap is reached, the carry-over is clamped to one emission distance. For
            // example, 2.2 accumulated with a distance of 0.5 leaves 0.7 after three emissions and
            // is clamped to 0.5, so the next frame with any movement emits at least once.
            if (emittedParticleCount >= MaximumRunEmissionsPerFrame)
            {
                _runDistanceAccumulator = Mathf.Min(
                    _runDistanceAccumulator,
                    _runEmissionDistance);
            }
        }

        /// <summary>
        /// Spawns one particle behind the body and sends it backward and upward, with speeds and
        /// size randomized separately.
        /// </summary>
        private void EmitRunParticle(int movementDirection)
        {
            Vector3 position = transform.position;
            position.x -= movementDirection * _runBackwardOffset;
            position = ApplyPositionJitter(position);

            float horizontalSpeed = RandomizeMagnitude(
                _runHorizontalSpeed,
                _velocityRandomness);

            float verticalSpeed = RandomizeMagnitude(
                _runVerticalSpeed,
                _velocityRandomness);

            Vector3 velocity = new Vector3(
                -movementDirection * horizontalSpeed,
                verticalSpeed,
                0.0f);

            float size = RandomizeMagnitude(
                _baseParticleSize * _runSizeMultiplier,
                _sizeRandomness);

            EmitParticle(position, velocity, size);
        }

        /// <summary>
        /// All particles start from the same origin, but each one gets its own jitter, speeds and
        /// size.
        /// </summary>
        private void EmitJump()
        {
            Vector3 origin = transform.position;

            for (int particleIndex = 0; particleIndex < _jumpParticleCount; particleIndex++)
            {
                float side = ResolveBurstSide(particleIndex, _jumpParticleCount);

                float horizontalSpeed = RandomizeMagnitude(
                    _jumpHorizontalSpeed,
                    _velocityRandomness);

                float verticalSpeed = RandomizeMagnitude(
                    _jumpVerticalSpeed,
                    _velocityRandomness);

                Vector3 velocity = new Vector3(
                    side * horizontalSpeed,
                    verticalSpeed,
                    0.0f);

                float size = RandomizeMagnitude(
                    _baseParticleSize * _jumpSizeMultiplier,
                    _sizeRandomness);

                EmitParticle(
                    ApplyPositionJitter(origin),
                    velocity,
                    size);
            }
        }

        /// <summary>
        /// Example with soft 8, hard 20 and a fall speed of 14: strength is 0.5, the count is
        /// RoundToInt(7.5) = 8 with the default 5 to 10 range, velocity scales by 1.225 and size by
        /// 1.175. InverseLerp clamps, so falls below soft use the minimum and falls above hard use
        /// the maximum.
        /// </summary>
        private void EmitLanding(float fallSpeed)
        {
            float landingStrength = Mathf.InverseLerp(
                _softLandingFallSpeed,
                _hardLandingFallSpeed,
                fallSpeed);

            int particleCount = Mathf.RoundToInt(
                Mathf.Lerp(
                    _minimumLandingParticleCount,
                    _maximumLandingParticleCount,
                    landingStrength));

            float velocityStrength = Mathf.Lerp(
                1.0f,
                _hardLandingVelocityMultiplier,
                landingStrength);

            float sizeStrength = Mathf.Lerp(
                1.0f,
                _hardLandingSizeMultiplier,
                landingStrength);

            Vector3 origin = transform.position;

            for (int particleIndex = 0; particleIndex < particleCount; particleIndex++)
            {
                float side = ResolveBurstSide(particleIndex, particleCount);

                float horizontalSpeed = RandomizeMagnitude(
                    _landingHorizontalSpeed * velocityStrength,
                    _velocityRandomness);

                float verticalSpeed = RandomizeMagnitude(
                    _landingVerticalSpeed * velocityStrength,
                    _velocityRandomness);

                Vector3 velocity = new Vector3(
                    side * horizontalSpeed,
                    verticalSpeed,
                    0.0f);

                float size = RandomizeMagnitude(
                    _baseParticleSize * sizeStrength,
                    _sizeRandomness);

                EmitParticle(
                    ApplyPositionJitter(origin),
                    velocity,
                    size);
            }
        }

        /// <summary>
        /// Starts the system when it is stopped, as it is after Initialize or ResetForReuse. With
        /// Emission off, playing adds no particles on its own, so only the Emit call below creates
        /// one.
        /// </summary>
        private void EmitParticle(Vector3 position, Vector3 velocity, float size)
        {
            if (!_particles.isPlaying)
            {
                _particles.Play(withChildren: false);
            }

            // Only position, velocity and start size are overridden; all other particle properties
            // come from the system's own settings.
            ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams
            {
                position = position,
                velocity = velocity,
                startSize = size
            };

            _particles.Emit(emitParams, 1);
        }

        /// <summary>
        /// Returns the position unchanged when jitter is zero, so no random values are drawn in
        /// that case.
        /// </summary>
        private Vector3 ApplyPositionJitter(Vector3 position)
        {
            if (_positionJitter <= 0.0f)
            {
                return position;
            }

            position.x += UnityEngine.Random.Range(-_positionJitter, _positionJitter);
            position.y += UnityEngine.Random.Range(0.0f, _positionJitter);

            return position;
        }

        /// <summary>
        /// Integer division puts the first half of the particles on the left; an odd count puts the
        /// extra particle on the right. A count of 5 gives indices 0 and 1 left and 2 to 4 right,
        /// and a count of 1 sends its only particle right.
        /// </summary>
        private static float ResolveBurstSide(int particleIndex, int particleCount)
        {
            return particleIndex < particleCount / 2 ? -1.0f : 1.0f;
        }

        /// <summary>
        /// Scales the value by a uniform factor in [1 - randomness, 1 + randomness]; 1.15 with 0.2
        /// gives a result in [0.92, 1.38]. Randomness is validated to at most 1, so the factor is
        /// never negative.
        /// </summary>
        private static float RandomizeMagnitude(float value, float randomness)
        {
            if (randomness <= 0.0f)
            {
                return value;
            }

            float minimum = 1.0f - randomness;
            float maximum = 1.0f + randomness;

            return value * UnityEngine.Random.Range(minimum, maximum);
        }

        /// <summary>
        /// Records a baseline with no air speed when grounded, and clears running so the next real
        /// frame starts a run from zero.
        /// </summary>
        private void CaptureInitialState(bool isGrounded, float positionX, float verticalSpeed)
        {
            _hasPreviousFrame = true;
            _wasGrounded = isGrounded;
            _previousPositionX = positionX;
            _lastAirVerticalSpeed = isGrounded ? 0.0f : verticalSpeed;
            ResetRunningState();
        }

        private void ResetRunningState()
        {
            _runDistanceAccumulator = 0.0f;
            _lastRunDirection = 0;
        }

        /// <summary>
        /// Returns every piece of per-frame history to its starting values, so the next applied
        /// frame is treated as the first.
        /// </summary>
        private void ResetTrackingState()
        {
            _hasPreviousFrame = false;
            _wasGrounded = false;
            _previousPositionX = 0.0f;
            _lastAirVerticalSpeed = 0.0f;
            ResetRunningState();
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "PlayerMovementParticlesPresentation2D не был инициализирован.");
            }
        }

        /// <summary>
        /// The validators below all throw InvalidOperationException naming the field; NaN and
        /// infinities fail every check through IsFinite.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string fieldName)
        {
            if (!IsFinite(value) || value <= 0.0f)
            {
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' должен быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string fieldName)
        {
            if (!IsFinite(value) || value < 0.0f)
            {
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' должен быть конечным и неотрицательным.");
            }
        }

        private static void EnsureUnitInterval(float value, string fieldName)
        {
            if (!IsFinite(value) || value < 0.0f || value > 1.0f)
            {
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' должен находиться в диапазоне [0, 1].");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
