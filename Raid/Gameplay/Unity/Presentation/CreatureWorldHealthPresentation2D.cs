/*
 * Draws a creature's health as a world-space bar with a main fill and a trailing lag fill, each
 * scaled along x from its authored scale. Initialize validates the hierarchy and settings,
 * captures the base scales, builds a WorldHealthBarLagAnimator and hides the bar.
 * ApplySimulationFrame turns each frame's health into a 0..1 target for the animator. Tick
 * advances the animator and redraws only when it reports a change. The first frame snaps the
 * animator and reveals the bar, and ResetForReuse restores the base scales, hides the bar and
 * drops the animator, after which Initialize must run again.
 */
using System;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Presentation
{
    [DisallowMultipleComponent]
    public sealed class CreatureWorldHealthPresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Each fill renderer sits under its own anchor, and the anchor is what gets scaled, so the
        /// anchor's origin decides which edge of the fill stays fixed as it shrinks.
        /// </summary>
        [Header("Geometry")]
        [SerializeField]
        private SpriteRenderer _background;

        [SerializeField]
        private Transform _lagFillAnchor;

        [SerializeField]
        private SpriteRenderer _lagFill;

        [SerializeField]
        private Transform _mainFillAnchor;

        [SerializeField]
        private SpriteRenderer _mainFill;
        
        [Header("Colors")]
        [SerializeField]
        private Color _backgroundColor = Color.black;
        
        [SerializeField]
        private Color _mainColor = new Color(0.69f, 0.14f, 0.14f);
        
        /// <summary>
        /// Lag fill colour whenever the animator is not in Heal mode; it is also the colour set at
        /// Initialize.
        /// </summary>
        [SerializeField]
        private Color _damageLagColor = Color.white;
        
        /// <summary>
        /// Lag fill colour used only while the animator reports Heal mode.
        /// </summary>
        [SerializeField]
        private Color _healLagColor = new Color(0.27f, 0.82f, 0.41f);

        /// <summary>
        /// These four timings go straight into the animator's constructor at Initialize. The Min
        /// attributes only constrain the inspector; ValidateConfiguration rechecks them at runtime
        /// and also rejects NaN and infinity.
        /// </summary>
        [Header("Animation")]
        [SerializeField]
        [Min(0f)]
        private float _damageDelay = 0.20f;

        [SerializeField]
        [Min(0.001f)]
        private float _damageCatchUpDuration = 0.35f;

        [SerializeField]
        [Min(0f)]
        private float _healDelay = 0.20f;

        [SerializeField]
        [Min(0.001f)]
        private float _healCatchUpDuration = 0.35f;

        private WorldHealthBarLagAnimator _animator;
        
        /// <summary>
        /// Authored local scales of the two anchors, captured at Initialize; fills multiply only
        /// their x, and ResetForReuse writes them back.
        /// </summary>
        private Vector3 _lagBaseScale;
        
        private Vector3 _mainBaseScale;
        
        /// <summary>
        /// Entity the bar belongs to; a frame for any other entity throws.
        /// </summary>
        private EntityId _ownerEntityId;
        
        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Throws on the first misconfiguration without changing state, so it can run on its own
        /// before Initialize. This component must sit strictly below presentationRoot but not under
        /// the owner's FacingRoot. All five references must be assigned, each anchor must sit
        /// strictly below this transform, and each fill strictly below its anchor.
        /// </summary>
        public void ValidateConfiguration(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (presentationRoot == null)
            {
                throw new ArgumentNullException(nameof(presentationRoot));
            }

            // IsChildOf treats a transform as its own child, so the equality test is what demands
            // a strict descendant.
            if (transform == presentationRoot || !transform.IsChildOf(presentationRoot))
            {
                throw new InvalidOperationException(
                    "CreatureWorldHealthPresentation2D должен находиться внутри EntityPresentationRoot.");
            }

            // A null Anchors or FacingRoot simply skips this check.
            if (ownerRuntime.Anchors != null
                && ownerRuntime.Anchors.FacingRoot != null
                && transform.IsChildOf(ownerRuntime.Anchors.FacingRoot))
            {
                throw new InvalidOperationException(
                    "World health presentation не должен находиться внутри FacingRoot.");
            }

            EnsureAssigned(_background, nameof(_background));
            EnsureAssigned(_lagFillAnchor, nameof(_lagFillAnchor));
            EnsureAssigned(_lagFill, nameof(_lagFill));
            EnsureAssigned(_mainFillAnchor, nameof(_mainFillAnchor));
            EnsureAssigned(_mainFill, nameof(_mainFill));
            
            EnsureChildOf(_lagFillAnchor, transform, nameof(_lagFillAnchor));
            EnsureChildOf(_mainFillAnchor, transform, nameof(_mainFillAnchor));
            EnsureChildOf(_lagFill.transform, _lagFillAnchor, nameof(_lagFill));
            EnsureChildOf(_mainFill.transform, _mainFillAnchor, nameof(_mainFill));
            
            EnsureAnimationSettings();
        }

        public void Initialize(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "CreatureWorldHealthPresentation2D уже инициализирован.");
            }

            // Validation runs before any field is written, so a failed Initialize leaves the
            // component uninitialized and retryable.
            ValidateConfiguration(ownerRuntime, presentationRoot);

            if (!ownerRuntime.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Owner Runtime должен быть инициализирован до world health.");
            }

            _ownerEntityId = ownerRuntime.EntityId;
            // Scales are read before any fill is applied, so they are the full-health sizes.
            _lagBaseScale = _lagFillAnchor.localScale;
            _mainBaseScale = _mainFillAnchor.localScale;
            _animator = new WorldHealthBarLagAnimator(
                _damageDelay,
                _damageCatchUpDuration,
                _healDelay,
                _healCatchUpDuration);

            _background.color = _backgroundColor;
            _mainFill.color = _mainColor;
            _lagFill.color = _damageLagColor;

            // The bar stays hidden until the first simulation frame gives it a value.
            SetVisible(false);

            _isInitialized = true;
        }

        public void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            EnsureInitialized();

            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Simulation frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (frame.EntityId != _ownerEntityId)
            {
                throw new InvalidOperationException(
                    "World health получил frame другой сущности.");
            }

            float maxHealth = frame.EffectiveStats.MaxHealth;

            if (!IsPositiveFinite(maxHealth))
            {
                throw new InvalidOperationException(
                    "Maximum health должен быть конечным и положительным.");
            }

            // Example: CurrentHealth 30 with MaxHealth 120 gives 0.25; overheal such as 150/120
            // clamps to 1, and negative health clamps to 0.
            float target01 = Mathf.Clamp01(frame.CombatState.CurrentHealth / maxHealth);

            // The first frame after Initialize jumps straight to the target with no lag animation
            // and shows the bar; later frames only retarget the animator.
            if (!_animator.IsInitialized)
            {
                _animator.SnapTo(target01);
                SetVisible(true);
            }
            else
            {
                _animator.SetTarget(target01);
            }

            ApplyVisualState();
        }

        public void Tick(float deltaTime)
        {
            EnsureInitialized();
            EnsureDeltaTime(deltaTime);

            // Before the first frame there is nothing to animate, and a zero delta cannot advance
            // anything, so both skip the work; negative or non-finite deltas have already thrown.
            if (!_animator.IsInitialized || deltaTime <= 0f)
            {
                return;
            }

            bool changed = _animator.Tick(deltaTime);

            if (!changed)
            {
                return;
            }

            ApplyVisualState();
        }

        /// <summary>
        /// Clears all per-owner state so the component can be initialized again for another owner.
        /// </summary>
        public void ResetForReuse()
        {
            EnsureInitialized();

            _lagFillAnchor.localScale = _lagBaseScale;
            _mainFillAnchor.localScale = _mainBaseScale;

            SetVisible(false);

            // The animator is discarded and rebuilt by the next Initialize, which picks up any
            // changed timing settings.
            _animator.Clear();
            _animator = null;

            _ownerEntityId = default;

            _isInitialized = false;
        }

        /// <summary>
        /// Pushes the animator's current lag and main fractions to the anchors and picks the lag
        /// colour from its mode.
        /// </summary>
        private void ApplyVisualState()
        {
            ApplyFill(
                _lagFillAnchor,
                _lagBaseScale,
                _animator.LagFill01);

            ApplyFill(
                _mainFillAnchor,
                _mainBaseScale,
                _animator.MainFill01);

            _lagFill.color = _animator.Mode == WorldHealthBarLagMode.Heal
                ? _healLagColor
                : _damageLagColor;
        }

        private void SetVisible(bool visible)
        {
            _background.enabled = visible;
            _lagFill.enabled = visible;
            _mainFill.enabled = visible;
        }

        /// <summary>
        /// Only x changes. Example: base scale (2, 0.2, 1) with fill 0.25 gives (0.5, 0.2, 1); fill
        /// values outside 0..1 are clamped first.
        /// </summary>
        private static void ApplyFill(
            Transform anchor,
            Vector3 baseScale,
            float fill01)
        {
            Vector3 scale = baseScale;
            scale.x = baseScale.x * Mathf.Clamp01(fill01);

            anchor.localScale = scale;
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "CreatureWorldHealthPresentation2D не был инициализирован.");
            }
        }

        private void EnsureAnimationSettings()
        {
            EnsureNonNegativeFinite(
                _damageDelay,
                nameof(_damageDelay));

            EnsurePositiveFinite(
                _damageCatchUpDuration,
                nameof(_damageCatchUpDuration));

            EnsureNonNegativeFinite(
                _healDelay,
                nameof(_healDelay));

            EnsurePositiveFinite(
                _healCatchUpDuration,
                nameof(_healCatchUpDuration));
        }

        private static void EnsureAssigned(
            UnityEngine.Object value,
            string fieldName)
        {
            if (value == null)
            {
                throw new InvalidOperationException(
                    $"World health не содержит ссылку '{fieldName}'.");
            }
        }

        /// <summary>
        /// Requires child to be a strict descendant of parent, since IsChildOf also accepts the
        /// transform itself.
        /// </summary>
        private static void EnsureChildOf(
            Transform child,
            Transform parent,
            string fieldName)
        {
            if (child == parent || !child.IsChildOf(parent))
            {
                throw new InvalidOperationException(
                    $"'{fieldName}' находится вне ожидаемой иерархии.");
            }
        }

        private static void EnsureDeltaTime(float value)
        {
            EnsureNonNegativeFinite(value, nameof(value));
        }

        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (!IsFinite(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        private static void EnsurePositiveFinite(
            float value,
            string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
