/*
 * Turns a placed one-way platform into a single-use step trap that dissolves after the player
 * lands on top, switches its collider off, and can later fade back in. Collision callbacks only
 * raise a pending flag, and FixedTick consumes that flag to drive a Ready, Dissolving, Disabled,
 * Restoring cycle on fixed-world time. Any time left over after a phase ends carries into the next
 * phase within the same tick. The dissolve amount is written into the sprite's material through a
 * property block. Short DOTween scale cues play near the end of the dissolve and restore phases
 * and are killed at every phase change, which returns the sprite to a scale captured at bind.
 * BindSceneWorld must succeed before FixedTick, and UnbindSceneWorld reverses it.
 */
using System;
using DG.Tweening;
using Raid.Application.Audio;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Unity.SceneObjects;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Scene;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Raid.Gameplay.Unity.Platforms
{
    /// <summary>
    /// Placed world platform that plays a dissolve-to-nothing feedback after a player step contact
    /// and can restore itself after a configured delay.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(EdgeCollider2D), typeof(PlatformEffector2D))]
    public sealed class DissolvingPlatformRuntime2D : SceneGameplayObject2D, ISceneWorldEntityRuntime,
        ISceneRuntimeFixedTickable, ISceneSoundEmitterOwner
    {
        /// <summary>
        /// Validation requires this collider on the root object, enabled, non-trigger, driven by
        /// the effector and without a Rigidbody2D; it is switched off at full dissolve and back on
        /// at full restore.
        /// </summary>
        [Header("Physics")]
        [SerializeField] private EdgeCollider2D _platformCollider;
        [SerializeField] private PlatformEffector2D _platformEffector;

        [Header("Presentation")]
        [SerializeField] private SpriteRenderer _spriteRenderer;

        [Header("Audio")]
        [SerializeField] private EntitySoundEmitter _soundEmitter;
        /// <summary>
        /// Played once at the start of every dissolve; validation rejects None.
        /// </summary>
        [SerializeField] private AudioCueId _disappearSoundCue = AudioCueId.DissolvingPlatformDisappear;

        [Header("Dissolve")]
        [SerializeField, Min(0f)] private float _dissolveDuration = 0.75f;

        [Header("Restore")]
        [SerializeField] private bool _canRestore = true;
        /// <summary>
        /// Counted in fixed-world seconds while Disabled; zero starts restoring in the same tick
        /// the dissolve completes.
        /// </summary>
        [SerializeField, Min(0f)] private float _restoreDelay = 2f;
        [SerializeField, Min(0f)] private float _restoreDuration = 0.5f;

        [Header("Feedback")]
        [SerializeField, Min(0f)] private float _disappearCueDuration = 0.65f;
        [SerializeField, Min(0f)] private float _restoreCueDuration = 0.45f;
        /// <summary>
        /// Fraction of the base scale used by both cues; validation also rejects values above 0.25
        /// that bypass the inspector range.
        /// </summary>
        [SerializeField, Range(0f, 0.25f)] private float _cueStrength = 0.08f;

        /// <summary>
        /// Resolved once per type; validation requires the sprite's shared material to expose this
        /// property.
        /// </summary>
        private static readonly int DissolveId = Shader.PropertyToID("_Dissolve");

        private GameplayRuntimeBindings _runtimeBindings;
        private CreatureColliderResolver2D _colliderResolver;
        private MaterialPropertyBlock _propertyBlock;
        /// <summary>
        /// Defaults to Ready (value 0), and BindSceneWorld sets Ready explicitly.
        /// </summary>
        private PlatformState _state;
        /// <summary>
        /// Seconds spent in the current phase; every transition resets it to zero.
        /// </summary>
        private float _stateElapsedTime;
        /// <summary>
        /// Set by physics callbacks and cleared by the next FixedTick, so activation always begins
        /// on the deterministic tick and several contacts within one step count once.
        /// </summary>
        private bool _activationPending;
        private bool _isSceneWorldBound;
        /// <summary>
        /// The one cue currently owned by the platform; completion callbacks compare against it so
        /// a killed or replaced sequence cannot reset the scale.
        /// </summary>
        private Sequence _visualCueSequence;
        private Vector3 _baseVisualScale;
        /// <summary>
        /// Guards RestoreBaseVisualScale from writing the default zero vector before a bind or
        /// after an unbind.
        /// </summary>
        private bool _hasBaseVisualScale;
        /// <summary>
        /// These two flags keep each cue to at most one play per phase; OnDisable clears them so an
        /// interrupted cue can start again.
        /// </summary>
        private bool _disappearCueStarted;
        private bool _restoreCueStarted;

        /// <summary>
        /// Typed sound emitter initialized by the application world coordinator.
        /// </summary>
        public EntitySoundEmitter SoundEmitter => _soundEmitter;

        /// <summary>
        /// Whether the authored runtime has been successfully attached to one SceneWorld.
        /// </summary>
        public bool IsSceneWorldBound => _isSceneWorldBound;

        /// <summary>
        /// Binds the validated placed platform to its already valid scene world.
        /// </summary>
        /// <param name="sceneWorld">Already valid scene world owned by the game world adapter.</param>
        /// <param name="runtimeBindings">Already valid scene-local facade used for player collider resolution.</param>
        /// <param name="runtimeInputs">Already valid input sink used by the shared scene binding contract.</param>
        /// <exception cref="ArgumentNullException">Thrown when a required dependency is <see langword="null"/>.</exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown when the platform is already bound, is misconfigured, or its sound emitter is not initialized.
        /// </exception>
        public void BindSceneWorld(SceneWorld sceneWorld, GameplayRuntimeBindings runtimeBindings,
            IGameplayRuntimeInputSink runtimeInputs)
        {
            // Checks run in this order and throw before any field is assigned, so a failed bind
            // leaves the platform unbound and unchanged.
            if (_isSceneWorldBound)
            {
                throw new InvalidOperationException("DissolvingPlatformRuntime2D уже связан с SceneWorld.");
            }

            if (sceneWorld == null)
            {
                throw new ArgumentNullException(nameof(sceneWorld));
            }

            if (runtimeBindings == null)
            {
                throw new ArgumentNullException(nameof(runtimeBindings));
            }

            if (runtimeInputs == null)
            {
                throw new ArgumentNullException(nameof(runtimeInputs));
            }

            ValidateConfiguration(gameObject.scene);
            // The emitter must already be initialized here because BeginDissolving plays through
            // it without further checks.
            if (!_soundEmitter.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Sound emitter dissolving platform должен быть инициализирован coordinator до SceneWorld bind.");
            }

            _runtimeBindings = runtimeBindings;
            // The resolver maps a touching collider to a creature faction for ObservePlayerStep.
            _colliderResolver = new CreatureColliderResolver2D(runtimeBindings);
            EnsurePropertyBlock();
            // Any running cue is killed before the scale is captured, so the sprite's current
            // local scale becomes the reference for every later cue.
            KillVisualCue();
            CaptureBaseVisualScale();
            RestoreBaseVisualScale();
            // Binding always starts a fresh cycle in Ready with no dissolve, whatever state an
            // earlier binding left behind.
            _state = PlatformState.Ready;
            _stateElapsedTime = 0f;
            _activationPending = false;
            _disappearCueStarted = false;
            _restoreCueStarted = false;
            SetDissolve01(0f);
            // Set last so that every earlier throw leaves the platform unbound.
            _isSceneWorldBound = true;
        }

        /// <summary>
        /// Clears transient runtime binding state without destroying authored scene state.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// Thrown when <see cref="BindSceneWorld"/> was not called, or the runtime was already unbound.
        /// </exception>
        public void UnbindSceneWorld()
        {
            // Throws when not bound, so a second unbind is rejected.
            EnsureSceneWorldBound();

            KillVisualCue();
            RestoreBaseVisualScale();
            // Re-enabled here because unbinding during Disabled or Restoring would otherwise leave
            // the platform without collision; _state is left as is and the next bind resets it.
            _platformCollider.enabled = true;
            _isSceneWorldBound = false;
            _activationPending = false;
            _disappearCueStarted = false;
            _restoreCueStarted = false;
            _colliderResolver = null;
            _runtimeBindings = null;
            // Cleared so the next bind captures the scale again; until then RestoreBaseVisualScale
            // does nothing.
            _hasBaseVisualScale = false;
        }

        /// <summary>
        /// Advances the deterministic platform lifecycle by one scene-world fixed step.
        /// </summary>
        /// <param name="fixedDeltaTime">Consumed fixed-world delta in seconds.</param>
        /// <exception cref="InvalidOperationException">
        /// Thrown when platform is not bound or delta is negative or non-finite.
        /// </exception>
        public void FixedTick(float fixedDeltaTime)
        {
            EnsureSceneWorldBound();
            // Negative, NaN or infinite deltas throw before any state changes.
            EnsureNonNegativeFinite(fixedDeltaTime, nameof(fixedDeltaTime));

            // A pending step is acted on only in Ready, and the same tick's delta then advances
            // the new dissolve. For example, with a 0.75 s dissolve and a 0.02 s tick, the first
            // tick ends at a dissolve value of about 0.027.
            if (_state == PlatformState.Ready)
            {
                if (!_activationPending)
                {
                    return;
                }

                _activationPending = false;
                BeginDissolving();
            }
            else
            {
                // Activation is dropped while the platform is busy. A later creature step starts the next cycle.
                _activationPending = false;
            }

            // Reached only when the platform is outside Ready or has just left it, because Ready
            // with nothing pending returns above.
            AdvanceState(fixedDeltaTime);
        }

        /// <summary>
        /// Validates collider, presentation and sound references for this placed authored platform.
        /// </summary>
        /// <param name="expectedScene">Scene that owns this platform.</param>
        /// <exception cref="InvalidOperationException">Thrown when configuration is invalid.</exception>
        protected override void ValidateSceneObjectConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_platformCollider == null)
            {
                throw new InvalidOperationException("DissolvingPlatformRuntime2D не содержит EdgeCollider2D.");
            }

            // The collider and the effector must sit on this object's own transform rather than on
            // a child.
            if (_platformCollider.transform != transform)
            {
                throw new InvalidOperationException(
                    "EdgeCollider2D dissolving platform должен находиться на корневом GameObject.");
            }

            if (_platformCollider.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "EdgeCollider2D dissolving platform должен принадлежать ожидаемой сцене.");
            }

            if (!_platformCollider.enabled)
            {
                throw new InvalidOperationException(
                    "EdgeCollider2D dissolving platform должен быть включён.");
            }

            if (_platformCollider.isTrigger)
            {
                throw new InvalidOperationException(
                    "EdgeCollider2D dissolving platform не должен быть trigger.");
            }

            // Without usedByEffector the PlatformEffector2D would not apply its one-way rule to
            // this edge.
            if (!_platformCollider.usedByEffector)
            {
                throw new InvalidOperationException(
                    "EdgeCollider2D dissolving platform должен использовать PlatformEffector2D.");
            }

            // The platform must be static geometry, so any Rigidbody2D attached to the collider is
            // rejected.
            if (_platformCollider.attachedRigidbody != null)
            {
                throw new InvalidOperationException(
                    "Dissolving platform не должна содержать Rigidbody2D.");
            }

            if (_platformEffector == null)
            {
                throw new InvalidOperationException("DissolvingPlatformRuntime2D не содержит PlatformEffector2D.");
            }

            if (_platformEffector.transform != transform)
            {
                throw new InvalidOperationException(
                    "PlatformEffector2D dissolving platform должен находиться на корневом GameObject.");
            }

            if (!_platformEffector.enabled)
            {
                throw new InvalidOperationException(
                    "PlatformEffector2D dissolving platform должен быть включён.");
            }

            if (!_platformEffector.useOneWay)
            {
                throw new InvalidOperationException(
                    "Dissolving platform должна сохранять one-way поведение.");
            }

            if (_spriteRenderer == null)
            {
                throw new InvalidOperationException("DissolvingPlatformRuntime2D не содержит SpriteRenderer.");
            }

            if (_spriteRenderer.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "SpriteRenderer dissolving platform должен принадлежать ожидаемой сцене.");
            }

            // The renderer may be on the root or on any descendant; the cues scale that renderer's
            // own transform.
            if (_spriteRenderer.transform != transform && !_spriteRenderer.transform.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    "SpriteRenderer dissolving platform должен находиться в её иерархии.");
            }

            if (!_spriteRenderer.enabled || !_spriteRenderer.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "SpriteRenderer dissolving platform должен быть активен и включён.");
            }

            // The shared material is only checked; per-instance dissolve values go through the
            // property block, so the material asset is not changed.
            Material sharedMaterial = _spriteRenderer.sharedMaterial;
            if (sharedMaterial == null)
            {
                throw new InvalidOperationException("Dissolving platform требует назначенный material.");
            }

            if (!sharedMaterial.HasProperty(DissolveId))
            {
                throw new InvalidOperationException(
                    "Material dissolving platform не содержит shader property '_Dissolve'.");
            }

            // The required layer comes from GameplayPhysicsLayers by name and must match this
            // object's layer exactly.
            int expectedLayer = GameplayPhysicsLayers.GetRequiredLayer("OneWayPlatform");
            if (gameObject.layer != expectedLayer)
            {
                throw new InvalidOperationException(
                    "Dissolving platform должна находиться на layer 'OneWayPlatform'.");
            }

            if (_soundEmitter == null)
            {
                throw new InvalidOperationException("DissolvingPlatformRuntime2D не содержит sound emitter.");
            }

            // The emitter checks its own configuration against this scene and root transform.
            _soundEmitter.ValidateConfiguration(expectedScene, transform);

            if (_disappearSoundCue == AudioCueId.None)
            {
                throw new InvalidOperationException("Dissolving platform не содержит Disappear Sound Cue.");
            }

            // Every timing and strength field must be finite and non-negative, which lets the
            // phase code treat a value of zero as an instant transition.
            EnsureNonNegativeFinite(_dissolveDuration, nameof(_dissolveDuration));
            EnsureNonNegativeFinite(_restoreDelay, nameof(_restoreDelay));
            EnsureNonNegativeFinite(_restoreDuration, nameof(_restoreDuration));
            EnsureNonNegativeFinite(_disappearCueDuration, nameof(_disappearCueDuration));
            EnsureNonNegativeFinite(_restoreCueDuration, nameof(_restoreCueDuration));
            EnsureNonNegativeFinite(_cueStrength, nameof(_cueStrength));
            if (_cueStrength > 0.25f)
            {
                throw new InvalidOperationException(
                    "Сила visual cue dissolving platform должна быть в диапазоне от 0 до 0.25.");
            }
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            ObservePlayerStep(collision);
        }

        /// <summary>
        /// Stay contacts are observed as well, so a player already standing on the platform when it
        /// returns to Ready starts the next cycle without landing again.
        /// </summary>
        private void OnCollisionStay2D(Collision2D collision)
        {
            ObservePlayerStep(collision);
        }

        /// <summary>
        /// Disabling cancels any pending step and any running cue. Phase and elapsed time are kept,
        /// and the cue flag of the interrupted phase is cleared so the cue can start again once
        /// ticking resumes inside its window.
        /// </summary>
        private void OnDisable()
        {
            _activationPending = false;
            KillVisualCue();
            RestoreBaseVisualScale();
            if (_state == PlatformState.Dissolving)
            {
                _disappearCueStarted = false;
            }

            if (_state == PlatformState.Restoring)
            {
                _restoreCueStarted = false;
            }
        }

        private void ObservePlayerStep(Collision2D collision)
        {
            // Contacts are ignored while unbound, outside Ready, or once a step is already
            // pending.
            if (!_isSceneWorldBound || _state != PlatformState.Ready || _activationPending || collision == null)
            {
                return;
            }

            if (!TryGetOtherCollider(collision, out Collider2D otherCollider))
            {
                return;
            }

            // The contact counts only when the resolver recognises the collider and reports the
            // Player faction; other creatures never trigger the platform.
            if (!_colliderResolver.TryResolve(otherCollider, out _, out CreatureFaction faction) ||
                faction != CreatureFaction.Player)
            {
                return;
            }

            if (!HasTopContact(collision, otherCollider))
            {
                return;
            }

            _activationPending = true;
        }

        /// <summary>
        /// Handles either orientation of the collision pair and returns false when neither side is
        /// the platform's edge collider.
        /// </summary>
        private bool TryGetOtherCollider(Collision2D collision, out Collider2D otherCollider)
        {
            otherCollider = null;
            if (collision.collider == _platformCollider)
            {
                otherCollider = collision.otherCollider;
                return otherCollider != null;
            }

            if (collision.otherCollider == _platformCollider)
            {
                otherCollider = collision.collider;
                return otherCollider != null;
            }

            return false;
        }

        /// <summary>
        /// Looks for an enabled contact between exactly these two colliders whose normal points up
        /// toward the player.
        /// </summary>
        private bool HasTopContact(Collision2D collision, Collider2D playerCollider)
        {
            Bounds playerBounds = playerCollider.bounds;
            const float minimumUpwardNormalY = 0.65f;

            for (int contactIndex = 0; contactIndex < collision.contactCount; contactIndex++)
            {
                ContactPoint2D contact = collision.GetContact(contactIndex);
                if (!contact.enabled)
                {
                    continue;
                }

                bool pairMatches =
                    (contact.collider == _platformCollider && contact.otherCollider == playerCollider) ||
                    (contact.collider == playerCollider && contact.otherCollider == _platformCollider);
                if (!pairMatches)
                {
                    continue;
                }

                // The normal is flipped when needed so it points from the contact toward the
                // player's bounds centre. The test therefore does not depend on which collider
                // Unity listed first, and a player below the platform yields a downward normal
                // that fails.
                Vector2 normal = contact.normal;
                Vector2 towardPlayer = new Vector2(playerBounds.center.x - contact.point.x,
                    playerBounds.center.y - contact.point.y);
                if (Vector2.Dot(normal, towardPlayer) < 0f)
                {
                    normal = -normal;
                }

                // Contacts that lean more sideways than vertical are skipped. For example, a
                // normal of (0.6, 0.8) counts as a top contact, while (0.8, 0.6) does not.
                if (Mathf.Abs(normal.x) > Mathf.Abs(normal.y))
                {
                    continue;
                }

                if (normal.y >= minimumUpwardNormalY)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts each dissolve from a clean visual state: no cue, base scale, zero dissolve. The
        /// disappear sound plays exactly once per cycle.
        /// </summary>
        private void BeginDissolving()
        {
            KillVisualCue();
            RestoreBaseVisualScale();
            _disappearCueStarted = false;
            _restoreCueStarted = false;

            _state = PlatformState.Dissolving;
            _stateElapsedTime = 0f;

            SetDissolve01(0f);
            _soundEmitter.Play(_disappearSoundCue);
            // The cue starts at once only when the dissolve is no longer than the cue window. With
            // the defaults of 0.75 s and 0.65 s it starts later, once elapsed time reaches 0.10 s.
            TryStartDisappearCue();
        }

        /// <summary>
        /// Spends one tick's delta across consecutive phases. For example, with 0.74 s of a 0.75 s
        /// dissolve elapsed and a 0.02 s tick, 0.01 s finishes the dissolve and the remaining 0.01
        /// s counts toward the restore delay.
        /// </summary>
        private void AdvanceState(float fixedDeltaTime)
        {
            float remainingDeltaTime = fixedDeltaTime;
            // A full cycle needs at most three transitions because Restoring always ends the tick,
            // so this limit only bounds the loop. Even with every duration at zero, the platform
            // returns to Ready at most once per tick.
            const int maximumStateTransitionsPerStep = 4;

            for (int transitionIndex = 0; transitionIndex < maximumStateTransitionsPerStep; transitionIndex++)
            {
                switch (_state)
                {
                    case PlatformState.Ready:
                        return;

                    case PlatformState.Dissolving:
                        if (!AdvanceDissolving(ref remainingDeltaTime))
                        {
                            return;
                        }

                        break;

                    case PlatformState.Disabled:
                        if (!AdvanceDisabled(ref remainingDeltaTime))
                        {
                            return;
                        }

                        break;

                    case PlatformState.Restoring:
                        AdvanceRestoring(ref remainingDeltaTime);
                        return;

                    default:
                        throw new InvalidOperationException(
                            "Обнаружено неподдерживаемое состояние dissolving platform.");
                }
            }
        }

        /// <summary>
        /// Returns true only when the phase has ended, which lets AdvanceState continue with the
        /// leftover delta. Progress is elapsed divided by duration, and SetDissolve01 clamps it.
        /// </summary>
        private bool AdvanceDissolving(ref float remainingDeltaTime)
        {
            if (_dissolveDuration <= 0f)
            {
                CompleteDissolve();
                return true;
            }

            float stateRemainingTime = Mathf.Max(0f, _dissolveDuration - _stateElapsedTime);
            float consumedDeltaTime = Mathf.Min(remainingDeltaTime, stateRemainingTime);
            _stateElapsedTime += consumedDeltaTime;
            remainingDeltaTime -= consumedDeltaTime;
            SetDissolve01(_stateElapsedTime / _dissolveDuration);
            TryStartDisappearCue();

            if (_stateElapsedTime < _dissolveDuration)
            {
                return false;
            }

            CompleteDissolve();
            return true;
        }

        /// <summary>
        /// The cue is killed and the dissolve is forced to 1 before the collider is switched off,
        /// so the platform looks fully gone at the moment it stops colliding.
        /// </summary>
        private void CompleteDissolve()
        {
            KillVisualCue();
            RestoreBaseVisualScale();
            SetDissolve01(1f);
            // Clears any ignore flag on the player–platform pair, so the collider does not come
            // back still ignoring the player.
            RestorePlayerCollisionPair();
            _platformCollider.enabled = false;
            _state = PlatformState.Disabled;
            _stateElapsedTime = 0f;
        }

        /// <summary>
        /// Returns false while waiting, or indefinitely when restoring is disabled; in that case
        /// the unconsumed delta is simply dropped.
        /// </summary>
        private bool AdvanceDisabled(ref float remainingDeltaTime)
        {
            if (!_canRestore)
            {
                return false;
            }

            if (_restoreDelay <= 0f)
            {
                BeginRestoring();
                return true;
            }

            float stateRemainingTime = Mathf.Max(0f, _restoreDelay - _stateElapsedTime);
            float consumedDeltaTime = Mathf.Min(remainingDeltaTime, stateRemainingTime);
            _stateElapsedTime += consumedDeltaTime;
            remainingDeltaTime -= consumedDeltaTime;

            if (_stateElapsedTime < _restoreDelay)
            {
                return false;
            }

            BeginRestoring();
            return true;
        }

        /// <summary>
        /// Restoring begins fully dissolved. The collider stays off for the whole fade-in and is
        /// switched on only by CompleteRestore.
        /// </summary>
        private void BeginRestoring()
        {
            KillVisualCue();
            RestoreBaseVisualScale();
            _restoreCueStarted = false;
            _state = PlatformState.Restoring;
            _stateElapsedTime = 0f;
            SetDissolve01(1f);
            TryStartRestoreCue();
        }

        /// <summary>
        /// Has no return value because Restoring always ends the tick, both when it completes and
        /// when it is still running.
        /// </summary>
        private void AdvanceRestoring(ref float remainingDeltaTime)
        {
            if (_restoreDuration <= 0f)
            {
                CompleteRestore();
                return;
            }

            float stateRemainingTime = Mathf.Max(0f, _restoreDuration - _stateElapsedTime);
            float consumedDeltaTime = Mathf.Min(remainingDeltaTime, stateRemainingTime);
            _stateElapsedTime += consumedDeltaTime;
            remainingDeltaTime -= consumedDeltaTime;

            // The dissolve runs backward from 1 to 0. For example, with 0.2 s of a 0.5 s restore
            // elapsed, the dissolve value is 0.6.
            float transitionProgress = _stateElapsedTime / _restoreDuration;
            SetDissolve01(1f - transitionProgress);
            TryStartRestoreCue();

            if (_stateElapsedTime < _restoreDuration)
            {
                return;
            }

            CompleteRestore();
        }

        /// <summary>
        /// Re-enables collision and resets both cue flags. A player already standing in the
        /// platform's area can then trigger the next cycle through the stay callback.
        /// </summary>
        private void CompleteRestore()
        {
            KillVisualCue();
            RestoreBaseVisualScale();
            SetDissolve01(0f);
            _platformCollider.enabled = true;
            _state = PlatformState.Ready;
            _stateElapsedTime = 0f;
            _disappearCueStarted = false;
            _restoreCueStarted = false;
        }

        /// <summary>
        /// Does nothing without a bound player, a player root collider, or an ignore flag already
        /// set on the pair.
        /// </summary>
        private void RestorePlayerCollisionPair()
        {
            if (_runtimeBindings == null || !_runtimeBindings.HasPlayer || _platformCollider == null)
            {
                return;
            }

            Collider2D playerCollider = _runtimeBindings.Player.RootCollider;
            if (playerCollider == null)
            {
                return;
            }

            if (!Physics2D.GetIgnoreCollision(playerCollider, _platformCollider))
            {
                return;
            }

            Physics2D.IgnoreCollision(playerCollider, _platformCollider, false);
        }

        /// <summary>
        /// The renderer's existing block is read back before _Dissolve is written, so other
        /// per-renderer overrides kept in the block survive; input outside 0 to 1 is clamped.
        /// </summary>
        private void SetDissolve01(float dissolve01)
        {
            EnsurePropertyBlock();

            float clampedDissolve = Mathf.Clamp01(dissolve01);
            _propertyBlock.Clear();
            _spriteRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetFloat(DissolveId, clampedDissolve);
            _spriteRenderer.SetPropertyBlock(_propertyBlock);
        }

        /// <summary>
        /// Created lazily and reused, so SetDissolve01 allocates no new block on each tick.
        /// </summary>
        private void EnsurePropertyBlock()
        {
            if (_propertyBlock == null)
            {
                _propertyBlock = new MaterialPropertyBlock();
            }
        }

        private void EnsureSceneWorldBound()
        {
            if (!_isSceneWorldBound)
            {
                throw new InvalidOperationException("DissolvingPlatformRuntime2D не связан с SceneWorld.");
            }
        }

        /// <summary>
        /// Used both for authored fields and for the tick delta, and throws
        /// InvalidOperationException in both cases.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string fieldName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new InvalidOperationException(
                    "Параметр '" + fieldName + "' dissolving platform должен быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// Waits until the phase's remaining time is within the cue window, then plays the cue for
        /// exactly that remaining time. For example, with a 0.75 s dissolve, a 0.65 s window and
        /// 0.02 s ticks, it starts when elapsed reaches about 0.10 s. If one tick jumps past the
        /// end of the phase, the remaining time is zero and the cue is skipped.
        /// </summary>
        private void TryStartDisappearCue()
        {
            if (_disappearCueStarted || _state != PlatformState.Dissolving)
            {
                return;
            }

            float cueDuration = Mathf.Min(_disappearCueDuration, _dissolveDuration);
            if (cueDuration <= 0f || _cueStrength <= 0f)
            {
                return;
            }

            // The sequence runs on DOTween's own clock rather than on FixedTick, so its length is
            // only aimed at the phase's end; CompleteDissolve kills it if it is still running.
            float remainingStateTime = Mathf.Max(0f, _dissolveDuration - _stateElapsedTime);
            if (remainingStateTime > cueDuration || remainingStateTime <= 0f)
            {
                return;
            }

            _disappearCueStarted = true;
            PlayDisappearCue(remainingStateTime);
        }

        private void TryStartRestoreCue()
        {
            if (_restoreCueStarted || _state != PlatformState.Restoring)
            {
                return;
            }

            float cueDuration = Mathf.Min(_restoreCueDuration, _restoreDuration);
            if (cueDuration <= 0f || _cueStrength <= 0f)
            {
                return;
            }

            float remainingStateTime = Mathf.Max(0f, _restoreDuration - _stateElapsedTime);
            if (remainingStateTime > cueDuration || remainingStateTime <= 0f)
            {
                return;
            }

            _restoreCueStarted = true;
            PlayRestoreCue(remainingStateTime);
        }

        /// <summary>
        /// Four equal legs squash the sprite wider and flatter twice, the second time more
        /// strongly. With strength 0.08 and a base scale of (1, 1, 1), the targets are (1.052,
        /// 0.948, 1), then the base, then (1.08, 0.92, 1), then the base.
        /// </summary>
        private void PlayDisappearCue(float duration)
        {
            KillVisualCue();
            RestoreBaseVisualScale();

            float leg = duration * 0.25f;
            Vector3 firstTargetScale = CreateVisualScale(1f + _cueStrength * 0.65f, 1f - _cueStrength * 0.65f);
            Vector3 secondTargetScale = CreateVisualScale(1f + _cueStrength, 1f - _cueStrength);

            Sequence sequence = DOTween.Sequence();
            sequence.Append(_spriteRenderer.transform.DOScale(firstTargetScale, leg).SetEase(Ease.InOutSine));
            sequence.Append(_spriteRenderer.transform.DOScale(_baseVisualScale, leg).SetEase(Ease.InOutSine));
            sequence.Append(_spriteRenderer.transform.DOScale(secondTargetScale, leg).SetEase(Ease.InOutSine));
            sequence.Append(_spriteRenderer.transform.DOScale(_baseVisualScale, leg).SetEase(Ease.InOutSine));
            // A sequence that was killed or replaced no longer matches the field, so its late
            // completion cannot reset the scale or clear a newer cue.
            sequence.OnComplete(() =>
            {
                if (_visualCueSequence != sequence)
                {
                    return;
                }

                RestoreBaseVisualScale();
                _visualCueSequence = null;
            });
            _visualCueSequence = sequence;
        }

        /// <summary>
        /// Three equal legs shrink the sprite uniformly, overshoot, and then settle. With strength
        /// 0.08 the targets are 0.964 times the base, then 1.08 times the base, then the base.
        /// </summary>
        private void PlayRestoreCue(float duration)
        {
            KillVisualCue();
            RestoreBaseVisualScale();

            float leg = duration / 3f;
            Vector3 squashScale = CreateVisualScale(1f - _cueStrength * 0.45f, 1f - _cueStrength * 0.45f);
            Vector3 overshootScale = CreateVisualScale(1f + _cueStrength, 1f + _cueStrength);

            Sequence sequence = DOTween.Sequence();
            sequence.Append(_spriteRenderer.transform.DOScale(squashScale, leg).SetEase(Ease.InOutSine));
            sequence.Append(_spriteRenderer.transform.DOScale(overshootScale, leg).SetEase(Ease.OutCubic));
            sequence.Append(_spriteRenderer.transform.DOScale(_baseVisualScale, leg).SetEase(Ease.InOutSine));
            sequence.OnComplete(() =>
            {
                if (_visualCueSequence != sequence)
                {
                    return;
                }

                RestoreBaseVisualScale();
                _visualCueSequence = null;
            });
            _visualCueSequence = sequence;
        }

        private void CaptureBaseVisualScale()
        {
            _baseVisualScale = _spriteRenderer.transform.localScale;
            _hasBaseVisualScale = true;
        }

        /// <summary>
        /// Multiplies only x and y, leaving the base z untouched.
        /// </summary>
        private Vector3 CreateVisualScale(float horizontalMultiplier, float verticalMultiplier)
        {
            return new Vector3(
                _baseVisualScale.x * horizontalMultiplier,
                _baseVisualScale.y * verticalMultiplier,
                _baseVisualScale.z);
        }

        private void RestoreBaseVisualScale()
        {
            if (!_hasBaseVisualScale || _spriteRenderer == null)
            {
                return;
            }

            _spriteRenderer.transform.localScale = _baseVisualScale;
        }

        /// <summary>
        /// Killing does not fire OnComplete, so every caller restores the base scale itself right
        /// after this call.
        /// </summary>
        private void KillVisualCue()
        {
            if (_visualCueSequence == null)
            {
                return;
            }

            _visualCueSequence.Kill();
            _visualCueSequence = null;
        }

        /// <summary>
        /// Values follow the cycle order. Only BeginDissolving leaves Ready, and only
        /// CompleteRestore returns to it.
        /// </summary>
        private enum PlatformState
        {
            Ready = 0,
            Dissolving = 1,
            Disabled = 2,
            Restoring = 3
        }
    }
}
