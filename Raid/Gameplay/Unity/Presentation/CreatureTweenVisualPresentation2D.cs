/*
 * Drives the hit flash, hit scale pulse, dash transparency and invulnerability pulse of an
 * entity's sprites from per-frame simulation data, using DOTween. Initialize validates the setup,
 * records the owner's entity id and snapshots the rest scales and sprite alphas;
 * ApplySimulationFrame then reads each frame's impact events, dash flag and remaining
 * invulnerability, and starts or stops the matching tweens. Flash and invulnerability values reach
 * the sprites through one reused MaterialPropertyBlock written per renderer, dash changes the
 * SpriteRenderer color alpha, and hits scale the listed transforms. ResetForReuse returns
 * everything to rest and clears initialization so Initialize can run again for another entity.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;
using UnityEngine.Serialization;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Runtime VFX конкретной сущности. Любой урон запускает <c>strong → ОБЩИЙ белый → red</c>.
    /// Урон только перезапускает общий цепочку; время &quot;белого&quot; одно на все источники урона.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CreatureTweenVisualPresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Applied damage must exceed this to count as a hit, so an impact of 0.00005 damage
        /// produces no flash, while 0.001 does.
        /// </summary>
        private const float DamageEpsilon = 0.0001f;

        /// <summary>
        /// These four shader property names must exist on every source renderer's material;
        /// ValidateVisualMaterials throws otherwise, so renaming one here requires the same rename
        /// in the shader.
        /// </summary>
        private const string HitFlashColorPropertyName = "_HitFlashColor";
        private const string HitFlashStrengthPropertyName = "_HitFlashStrength";
        private const string InvulnerabilityColorPropertyName = "_InvulnerabilityColor";
        private const string InvulnerabilityStrengthPropertyName = "_InvulnerabilityStrength";

        /// <summary>
        /// Property ids are resolved once per type and reused for every property block write.
        /// </summary>
        private static readonly int HitFlashColorPropertyId =
            Shader.PropertyToID(HitFlashColorPropertyName);

        private static readonly int HitFlashStrengthPropertyId =
            Shader.PropertyToID(HitFlashStrengthPropertyName);

        private static readonly int InvulnerabilityColorPropertyId =
            Shader.PropertyToID(InvulnerabilityColorPropertyName);

        private static readonly int InvulnerabilityStrengthPropertyId =
            Shader.PropertyToID(InvulnerabilityStrengthPropertyName);

        /// <summary>
        /// White with zero alpha: because flash alpha is sent to the shader as strength, this color
        /// means a flash strength of 0, the rest state.
        /// </summary>
        private static readonly Color TransparentFlashColor = new Color(1f, 1f, 1f, 0f);

        /// <summary>
        /// Renderers whose property blocks receive the flash and invulnerability values and whose
        /// color alpha is scaled during a dash; entries must be non-null, unique and under the
        /// owner's transform.
        /// </summary>
        [Header("Flash")]
        [SerializeField]
        private SpriteRenderer[] _sourceRenderers = Array.Empty<SpriteRenderer>();

        /// <summary>
        /// Transforms scaled during a hit; each scale is its captured rest scale times the phase
        /// multiplier, so values do not compound across restarted hits.
        /// </summary>
        [Header("Scale")]
        [SerializeField]
        private Transform[] _scaleTargets = Array.Empty<Transform>();

        /// <summary>
        /// For every flash color in the hit chain, alpha is the shader strength and must stay in
        /// 0..1; RGB only has to be finite.
        /// </summary>
        [Header("Strong Hit")]
        [SerializeField]
        private Color _strongRedColor = new Color(1f, 0.08f, 0.08f, 0.72f);

        [SerializeField]
        [Min(0f)]
        private float _strongRedDuration = 0.045f;

        /// <summary>
        /// Scale multipliers are relative to the rest scale: 1.04 makes a target with rest scale
        /// (2, 2, 1) tween toward (2.08, 2.08, 1.04).
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        private float _strongRedScale = 1.04f;

        [Header("White Snap")]
        [SerializeField]
        private Color _whiteColor = new Color(1f, 1f, 1f, 0.82f);

        /// <summary>
        /// With the defaults the whole hit chain lasts 0.045 + 0.045 + 0.055 + 0.075 = 0.22
        /// seconds.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float _whiteDuration = 0.045f;

        [SerializeField]
        [Min(0.01f)]
        private float _whiteScale = 0.97f;

        [Header("Red Echo")]
        [SerializeField]
        private Color _weakRedColor = new Color(1f, 0.16f, 0.16f, 0.30f);

        [SerializeField]
        [Min(0f)]
        private float _weakRedDuration = 0.055f;

        [SerializeField]
        [Min(0.01f)]
        private float _weakRedScale = 1.02f;

        [Header("Restore")]
        [SerializeField]
        [Min(0f)]
        private float _restoreDuration = 0.075f;

        /// <summary>
        /// Dash and invulnerability settings are validated, and their frame data read, only while
        /// their flag is set.
        /// </summary>
        [Header("Dash")]
        [SerializeField]
        private bool _usesDashAlpha;

        /// <summary>
        /// Multiplies each renderer's captured rest alpha during a dash: a rest alpha of 0.9
        /// becomes 0.63 with the default 0.7.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        private float _dashAlphaMultiplier = 0.7f;

        [SerializeField]
        [Min(0f)]
        private float _dashEnterDuration = 0.06f;

        [SerializeField]
        [Min(0f)]
        private float _dashExitDuration = 0.08f;

        [Header("Invulnerability")]
        [FormerlySerializedAs("_usesInvulnerabilityAlpha")]
        [SerializeField]
        private bool _usesInvulnerabilityVisual;

        [SerializeField]
        private Color _invulnerabilityColor = new Color(0.05f, 0.05f, 0.05f, 1f);

        [SerializeField]
        [Range(0f, 1f)]
        private float _invulnerabilityStrength = 0.45f;

        /// <summary>
        /// Time to rise from 0 to _invulnerabilityStrength; the yoyo loop takes the same time to
        /// fall back, so one full pulse is 0.15 seconds with the default.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float _invulnerabilityPulseHalfDuration = 0.075f;

        /// <summary>
        /// Shared scratch block: it is cleared and refilled from each renderer before writing, so
        /// one instance serves all renderers.
        /// </summary>
        private MaterialPropertyBlock _propertyBlock;
        /// <summary>
        /// Parallel to _scaleTargets and _sourceRenderers by index; filled in Initialize and
        /// compared by length before restoring.
        /// </summary>
        private Vector3[] _baseScales = Array.Empty<Vector3>();
        private float[] _baseSourceAlphas = Array.Empty<float>();

        private Tween _dashAlphaTween;
        /// <summary>
        /// False until the first dash state is applied, so the first frame always applies its dash
        /// flag even if it matches the default _isDashActive.
        /// </summary>
        private bool _hasDashState;
        private bool _isDashActive;
        private float _currentDashAlphaMultiplier = 1f;

        /// <summary>
        /// Tween getters read these current values, so a restarted tween begins from whatever is on
        /// screen instead of jumping.
        /// </summary>
        private Color _currentFlashColor = TransparentFlashColor;
        private float _currentInvulnerabilityStrength;
        private Tween _invulnerabilityVisualTween;
        private bool _isInvulnerabilityActive;

        /// <summary>
        /// Frames and impact events must carry this id; a mismatch throws rather than animating the
        /// wrong entity.
        /// </summary>
        private EntityId _ownerEntityId;
        /// <summary>
        /// Only the latest hit chain is tracked; starting a new one kills the old one first.
        /// </summary>
        private Sequence _hitSequence;

        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Throws on the first invalid setting and changes no state, so it can be called without
        /// initializing; Initialize calls it first.
        /// </summary>
        public void ValidateConfiguration(PhysicsEntityRuntime ownerRuntime, Transform presentationRoot)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (presentationRoot == null)
            {
                throw new ArgumentNullException(nameof(presentationRoot));
            }

            // The component must sit on the presentation root itself, not on a child or parent of
            // it.
            if (transform != presentationRoot)
            {
                throw new InvalidOperationException(
                    "CreatureTweenVisualPresentation2D должен находиться на корне Entity Presentation."
                );
            }

            // Renderers are validated before materials because the material check dereferences
            // each renderer without a null test.
            ValidateSourceRenderers(ownerRuntime);
            ValidateVisualMaterials();
            ValidateScaleTargets(ownerRuntime);

            EnsureColor(_strongRedColor, nameof(_strongRedColor));
            EnsureColor(_whiteColor, nameof(_whiteColor));
            EnsureColor(_weakRedColor, nameof(_weakRedColor));

            EnsureNonNegativeFinite(_strongRedDuration, nameof(_strongRedDuration));
            EnsureNonNegativeFinite(_whiteDuration, nameof(_whiteDuration));
            EnsureNonNegativeFinite(_weakRedDuration, nameof(_weakRedDuration));
            EnsureNonNegativeFinite(_restoreDuration, nameof(_restoreDuration));

            if (_usesDashAlpha)
            {
                EnsureUnitInterval(_dashAlphaMultiplier, nameof(_dashAlphaMultiplier));
                EnsureNonNegativeFinite(_dashEnterDuration, nameof(_dashEnterDuration));
                EnsureNonNegativeFinite(_dashExitDuration, nameof(_dashExitDuration));
            }

            if (_usesInvulnerabilityVisual)
            {
                EnsureColor(_invulnerabilityColor, nameof(_invulnerabilityColor));
                EnsureUnitInterval(_invulnerabilityStrength, nameof(_invulnerabilityStrength));
                EnsurePositiveFinite(
                    _invulnerabilityPulseHalfDuration,
                    nameof(_invulnerabilityPulseHalfDuration)
                );
            }

            // Scale multipliers are checked whether or not dash or invulnerability are enabled,
            // since every hit uses them.
            EnsurePositiveFinite(_strongRedScale, nameof(_strongRedScale));
            EnsurePositiveFinite(_whiteScale, nameof(_whiteScale));
            EnsurePositiveFinite(_weakRedScale, nameof(_weakRedScale));
        }

        /// <summary>
        /// Throws if already initialized; ResetForReuse must run before initializing again.
        /// </summary>
        public void Initialize(PhysicsEntityRuntime ownerRuntime, Transform presentationRoot)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "CreatureTweenVisualPresentation2D уже инициализирован."
                );
            }

            ValidateConfiguration(ownerRuntime, presentationRoot);

            // The owner must be initialized before this call because its EntityId is read next.
            if (!ownerRuntime.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Owner Runtime должен быть инициализирован до tween presentation."
                );
            }

            _ownerEntityId = ownerRuntime.EntityId;

            // Current scales and alphas become the rest values, so the sprites and targets must
            // already be at rest here; after ResetForReuse they are.
            CaptureBaseScales();
            CaptureBaseSourceAlphas();

            EnsurePropertyBlock();

            _currentDashAlphaMultiplier = 1f;
            _currentInvulnerabilityStrength = 0f;

            _hasDashState = false;
            _isDashActive = false;
            _isInvulnerabilityActive = false;

            // Writes the rest state back and pushes zero flash and zero invulnerability into every
            // renderer's property block, clearing leftovers from an earlier use of the same
            // renderers.
            RestoreBaseScales();
            RestoreBaseSourceAlphas();
            SetFlashColor(TransparentFlashColor);
            SetInvulnerabilityStrength(0f);

            _isInitialized = true;
        }

        /// <summary>
        /// Expects one call per simulation frame after Initialize; throws for an uninitialized
        /// frame, another entity's frame or invalid damage values.
        /// </summary>
        public void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            EnsureInitialized();

            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Simulation frame должен быть инициализирован.",
                    nameof(frame)
                );
            }

            if (frame.EntityId != _ownerEntityId)
            {
                throw new InvalidOperationException(
                    "Tween presentation получил frame другой сущности."
                );
            }

            CreatureImpactFrame impactFrame = frame.ImpactFrame;

            bool hasDamageWithoutDeath = false;
            bool hasDeath = false;

            // Scans every impact event before acting, so several hits in one frame start a single
            // chain and a death anywhere in the frame wins.
            for (int index = 0; index < impactFrame.Count; index++)
            {
                CreatureImpactEvent impactEvent = impactFrame.GetAt(index);

                if (impactEvent.TargetEntityId != _ownerEntityId)
                {
                    throw new InvalidOperationException(
                        "Impact event относится к другой сущности."
                    );
                }

                float appliedDamage = impactEvent.AppliedDamage;

                if (!IsFinite(appliedDamage) || appliedDamage < 0f)
                {
                    throw new InvalidOperationException(
                        "Applied damage должен быть конечным и неотрицательным."
                    );
                }

                // A death event with no damage still sets only hasDeath; an event with damage and
                // death sets both, and the death branch below takes priority.
                if (appliedDamage > DamageEpsilon)
                {
                    hasDamageWithoutDeath = true;
                }

                if (impactEvent.DidDie)
                {
                    hasDeath = true;
                }
            }

            // Death stops any running hit chain and snaps to rest instead of playing a new flash;
            // damage without death restarts the chain.
            if (hasDeath)
            {
                StopHitFeedback();
            }
            else if (hasDamageWithoutDeath)
            {
                PlayHit();
            }

            // Dash and invulnerability are updated after hit handling and work on separate data,
            // so they run regardless of what the impacts did.
            if (_usesDashAlpha)
            {
                ApplyDashState(frame.MotionIntent.IsDashActive);
            }

            if (_usesInvulnerabilityVisual)
            {
                ApplyInvulnerabilityState(frame.CombatState.InvulnerabilityRemaining);
            }
        }

        /// <summary>
        /// Kills all tweens and restores rest scales, alphas, flash and invulnerability before
        /// clearing the id and initialization flag; calling it again without Initialize throws.
        /// </summary>
        public void ResetForReuse()
        {
            EnsureInitialized();

            KillDashAlphaTween();
            KillInvulnerabilityVisualTween();

            StopHitFeedback();
            SetInvulnerabilityStrength(0f);
            RestoreBaseSourceAlphas();

            _hasDashState = false;
            _isDashActive = false;
            _isInvulnerabilityActive = false;

            _ownerEntityId = default;
            _isInitialized = false;
        }

        /// <summary>
        /// Builds four phases in order, strong red, white, weak red, then back to transparent at
        /// scale 1, each tweening flash color and all target scales together.
        /// </summary>
        private void PlayHit()
        {
            // Killing the previous chain without completion means its OnComplete does not run; the
            // new chain continues from the current flash color and scales.
            KillHitSequence();

            Sequence sequence = DOTween.Sequence();
            sequence.SetTarget(this);

            AppendPhase(
                sequence,
                _strongRedColor,
                _strongRedScale,
                _strongRedDuration,
                Ease.OutCubic
            );

            AppendPhase(
                sequence,
                _whiteColor,
                _whiteScale,
                _whiteDuration,
                Ease.InOutCubic
            );

            AppendPhase(
                sequence,
                _weakRedColor,
                _weakRedScale,
                _weakRedDuration,
                Ease.InOutCubic
            );

            AppendPhase(
                sequence,
                TransparentFlashColor,
                1f,
                _restoreDuration,
                Ease.InOutCubic
            );

            // The identity check keeps a completed chain from resetting visuals or clearing
            // _hitSequence once a newer chain has replaced it.
            sequence.OnComplete(() =>
            {
                if (_hitSequence != sequence)
                {
                    return;
                }

                // Snaps exact rest values at the end so eased tweens leave no residual offset.
                RestoreBaseScales();
                SetFlashColor(TransparentFlashColor);
                _hitSequence = null;
            });

            _hitSequence = sequence;
        }

        /// <summary>
        /// Appends one flash color tween to the sequence and joins one scale tween per target, so
        /// all of them start together and the phase lasts as long as duration.
        /// </summary>
        private void AppendPhase(
            Sequence sequence,
            Color flashColor,
            float scaleMultiplier,
            float duration,
            Ease ease
        )
        {
            // The getter reads _currentFlashColor, so each phase starts from the color the
            // previous phase reached.
            Tween flashTween = DOTween
                .To(
                    () => _currentFlashColor,
                    SetFlashColor,
                    flashColor,
                    duration
                )
                .SetEase(ease);

            sequence.Append(flashTween);

            for (int index = 0; index < _scaleTargets.Length; index++)
            {
                Transform scaleTarget = _scaleTargets[index];
                // Targets are based on the captured rest scale, not the current scale, so
                // interrupted hits never grow or shrink the sprite over time.
                Vector3 targetScale = _baseScales[index] * scaleMultiplier;

                sequence.Join(
                    scaleTarget
                        .DOScale(targetScale, duration)
                        .SetEase(ease)
                );
            }
        }

        /// <summary>
        /// Immediate stop used on death and on reset: no tween runs, so scales and flash return to
        /// rest in the same frame.
        /// </summary>
        private void StopHitFeedback()
        {
            KillHitSequence();
            RestoreBaseScales();
            SetFlashColor(TransparentFlashColor);
        }

        private void EnsurePropertyBlock()
        {
            if (_propertyBlock != null)
            {
                return;
            }

            _propertyBlock = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Stores the value first, because it is also the getter source for the next flash tween.
        /// </summary>
        private void SetFlashColor(Color color)
        {
            _currentFlashColor = color;
            ApplyCurrentFlashColor();
        }

        private void ApplyCurrentFlashColor()
        {
            EnsurePropertyBlock();

            // The color's alpha becomes the strength, and the color is sent opaque: a white phase
            // with alpha 0.82 sends color (1, 1, 1, 1) with strength 0.82.
            Color shaderColor = _currentFlashColor;
            float strength = Mathf.Clamp01(shaderColor.a);
            shaderColor.a = 1f;

            for (int index = 0; index < _sourceRenderers.Length; index++)
            {
                SpriteRenderer sourceRenderer = _sourceRenderers[index];

                if (sourceRenderer == null)
                {
                    continue;
                }

                // Reading the renderer's existing block after clearing keeps the invulnerability
                // properties written earlier, so only the flash properties change.
                _propertyBlock.Clear();

                sourceRenderer.GetPropertyBlock(_propertyBlock);
                _propertyBlock.SetColor(HitFlashColorPropertyId, shaderColor);
                _propertyBlock.SetFloat(HitFlashStrengthPropertyId, strength);
                sourceRenderer.SetPropertyBlock(_propertyBlock);
            }
        }

        /// <summary>
        /// Acts only on transitions: starting when remaining time turns positive and stopping when
        /// it reaches zero; a steady state returns without touching the tween.
        /// </summary>
        private void ApplyInvulnerabilityState(float remainingDuration)
        {
            if (!IsFinite(remainingDuration) || remainingDuration < 0f)
            {
                throw new InvalidOperationException(
                    "Оставшаяся длительность неуязвимости должна быть конечной и неотрицательной."
                );
            }

            // Any positive remaining time counts as active, however small; the length of the
            // remaining time does not shape the pulse.
            bool shouldBeActive = remainingDuration > 0f;

            if (!shouldBeActive)
            {
                if (!_isInvulnerabilityActive)
                {
                    return;
                }

                _isInvulnerabilityActive = false;
                KillInvulnerabilityVisualTween();
                SetInvulnerabilityStrength(0f);
                return;
            }

            if (_isInvulnerabilityActive)
            {
                return;
            }

            _isInvulnerabilityActive = true;
            StartInvulnerabilityVisualTween();
        }

        private void StartInvulnerabilityVisualTween()
        {
            // Starting from zero strength means each new invulnerability period begins with the
            // pulse at its low point.
            KillInvulnerabilityVisualTween();
            SetInvulnerabilityStrength(0f);

            // Loops forever between 0 and _invulnerabilityStrength until
            // ApplyInvulnerabilityState, ResetForReuse or OnDestroy kills it.
            _invulnerabilityVisualTween = DOTween
                .To(
                    () => _currentInvulnerabilityStrength,
                    SetInvulnerabilityStrength,
                    _invulnerabilityStrength,
                    _invulnerabilityPulseHalfDuration
                )
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetTarget(this);
        }

        private void SetInvulnerabilityStrength(float strength)
        {
            _currentInvulnerabilityStrength = Mathf.Clamp01(strength);
            ApplyCurrentInvulnerabilityVisual();
        }

        private void ApplyCurrentInvulnerabilityVisual()
        {
            EnsurePropertyBlock();

            // The shader color is sent opaque; pulse intensity comes only from
            // _currentInvulnerabilityStrength.
            Color shaderColor = _invulnerabilityColor;
            shaderColor.a = 1f;

            for (int index = 0; index < _sourceRenderers.Length; index++)
            {
                SpriteRenderer sourceRenderer = _sourceRenderers[index];

                if (sourceRenderer == null)
                {
                    continue;
                }

                // As with the flash, the renderer's current block is read first so the flash
                // properties survive this write.
                _propertyBlock.Clear();

                sourceRenderer.GetPropertyBlock(_propertyBlock);
                _propertyBlock.SetColor(
                    InvulnerabilityColorPropertyId,
                    shaderColor
                );
                _propertyBlock.SetFloat(
                    InvulnerabilityStrengthPropertyId,
                    _currentInvulnerabilityStrength
                );

                sourceRenderer.SetPropertyBlock(_propertyBlock);
            }
        }

        /// <summary>
        /// Reallocates to the current target count, so RestoreBaseScales later matches lengths
        /// unless _scaleTargets is replaced.
        /// </summary>
        private void CaptureBaseScales()
        {
            _baseScales = new Vector3[_scaleTargets.Length];

            for (int index = 0; index < _scaleTargets.Length; index++)
            {
                _baseScales[index] = _scaleTargets[index].localScale;
            }
        }

        /// <summary>
        /// Does nothing when the captured array and the target array differ in length, for example
        /// while _baseScales is still empty, and skips null targets.
        /// </summary>
        private void RestoreBaseScales()
        {
            if (_baseScales.Length != _scaleTargets.Length)
            {
                return;
            }

            for (int index = 0; index < _scaleTargets.Length; index++)
            {
                Transform scaleTarget = _scaleTargets[index];

                if (scaleTarget == null)
                {
                    continue;
                }

                scaleTarget.localScale = _baseScales[index];
            }
        }

        private void CaptureBaseSourceAlphas()
        {
            _baseSourceAlphas = new float[_sourceRenderers.Length];

            for (int index = 0; index < _sourceRenderers.Length; index++)
            {
                _baseSourceAlphas[index] = _sourceRenderers[index].color.a;
            }
        }

        /// <summary>
        /// Also resets the dash multiplier to 1, so a later dash tween starts from fully visible.
        /// </summary>
        private void RestoreBaseSourceAlphas()
        {
            if (_baseSourceAlphas.Length != _sourceRenderers.Length)
            {
                return;
            }

            _currentDashAlphaMultiplier = 1f;

            for (int index = 0; index < _sourceRenderers.Length; index++)
            {
                SpriteRenderer sourceRenderer = _sourceRenderers[index];

                if (sourceRenderer == null)
                {
                    continue;
                }

                // Only alpha is restored; RGB of the renderer color is left as found.
                Color color = sourceRenderer.color;
                color.a = _baseSourceAlphas[index];
                sourceRenderer.color = color;
            }
        }

        /// <summary>
        /// Ignores repeated calls with the same flag once a state is recorded; each change kills
        /// the running tween and starts a new one from the current multiplier.
        /// </summary>
        private void ApplyDashState(bool isDashActive)
        {
            if (_hasDashState && _isDashActive == isDashActive)
            {
                return;
            }

            _hasDashState = true;
            _isDashActive = isDashActive;

            KillDashAlphaTween();

            float targetMultiplier = isDashActive ? _dashAlphaMultiplier : 1f;
            float duration = isDashActive ? _dashEnterDuration : _dashExitDuration;

            // A zero duration sets the multiplier at once instead of creating a tween.
            if (duration <= 0f)
            {
                SetDashAlphaMultiplier(targetMultiplier);
                return;
            }

            Tween tween = DOTween
                .To(
                    () => _currentDashAlphaMultiplier,
                    SetDashAlphaMultiplier,
                    targetMultiplier,
                    duration
                )
                .SetEase(Ease.InOutCubic)
                .SetTarget(this);

            // Clears the field only if it still holds this tween, so a completion never discards a
            // newer dash tween.
            tween.OnComplete(() =>
            {
                if (_dashAlphaTween != tween)
                {
                    return;
                }

                _dashAlphaTween = null;
            });

            _dashAlphaTween = tween;
        }

        private void SetDashAlphaMultiplier(float multiplier)
        {
            _currentDashAlphaMultiplier = Mathf.Clamp01(multiplier);
            ApplyCurrentSourceAlphas();
        }

        /// <summary>
        /// Alpha is always rest alpha times the multiplier, never the current alpha times it, so
        /// repeated dashes do not fade the sprite further.
        /// </summary>
        private void ApplyCurrentSourceAlphas()
        {
            for (int index = 0; index < _sourceRenderers.Length; index++)
            {
                SpriteRenderer sourceRenderer = _sourceRenderers[index];

                if (sourceRenderer == null)
                {
                    continue;
                }

                Color color = sourceRenderer.color;
                color.a =
                    _baseSourceAlphas[index]
                    * _currentDashAlphaMultiplier;

                sourceRenderer.color = color;
            }
        }

        private void KillInvulnerabilityVisualTween()
        {
            if (_invulnerabilityVisualTween == null)
            {
                return;
            }

            // Kill(false) stops the tween without jumping to its end value, so visuals stay where
            // they were until the caller sets them.
            _invulnerabilityVisualTween.Kill(false);
            _invulnerabilityVisualTween = null;
        }

        private void KillDashAlphaTween()
        {
            if (_dashAlphaTween == null)
            {
                return;
            }

            _dashAlphaTween.Kill(false);
            _dashAlphaTween = null;
        }

        private void KillHitSequence()
        {
            if (_hitSequence == null)
            {
                return;
            }

            _hitSequence.Kill(false);
            _hitSequence = null;
        }

        /// <summary>
        /// Requires a non-empty array of unique, non-null renderers, each on the owner's transform
        /// or one of its descendants.
        /// </summary>
        private void ValidateSourceRenderers(PhysicsEntityRuntime ownerRuntime)
        {
            if (_sourceRenderers == null || _sourceRenderers.Length == 0)
            {
                throw new InvalidOperationException(
                    "Tween presentation не содержит source SpriteRenderer."
                );
            }

            HashSet<SpriteRenderer> uniqueRenderers = new HashSet<SpriteRenderer>();

            for (int index = 0; index < _sourceRenderers.Length; index++)
            {
                SpriteRenderer sourceRenderer = _sourceRenderers[index];

                if (sourceRenderer == null)
                {
                    throw new InvalidOperationException(
                        "Source SpriteRenderer не должен быть null."
                    );
                }

                if (!uniqueRenderers.Add(sourceRenderer))
                {
                    throw new InvalidOperationException(
                        $"SpriteRenderer '{sourceRenderer.name}' добавлен более одного раза."
                    );
                }

                Transform rendererTransform = sourceRenderer.transform;

                if (
                    rendererTransform != ownerRuntime.transform
                    && !rendererTransform.IsChildOf(ownerRuntime.transform)
                )
                {
                    throw new InvalidOperationException(
                        $"SpriteRenderer '{sourceRenderer.name}' не принадлежит текущей сущности."
                    );
                }

            }
        }

        /// <summary>
        /// Every renderer's shared material must expose all four shader properties, even when dash
        /// or invulnerability visuals are disabled.
        /// </summary>
        private void ValidateVisualMaterials()
        {
            for (int index = 0; index < _sourceRenderers.Length; index++)
            {
                SpriteRenderer sourceRenderer = _sourceRenderers[index];
                Material material = sourceRenderer.sharedMaterial;

                if (material == null)
                {
                    throw new InvalidOperationException(
                        $"SpriteRenderer '{sourceRenderer.name}' не содержит material."
                    );
                }

                ValidateMaterialProperty(
                    sourceRenderer,
                    material,
                    HitFlashColorPropertyId,
                    HitFlashColorPropertyName
                );

                ValidateMaterialProperty(
                    sourceRenderer,
                    material,
                    HitFlashStrengthPropertyId,
                    HitFlashStrengthPropertyName
                );

                ValidateMaterialProperty(
                    sourceRenderer,
                    material,
                    InvulnerabilityColorPropertyId,
                    InvulnerabilityColorPropertyName
                );

                ValidateMaterialProperty(
                    sourceRenderer,
                    material,
                    InvulnerabilityStrengthPropertyId,
                    InvulnerabilityStrengthPropertyName
                );
            }
        }

        private static void ValidateMaterialProperty(
            SpriteRenderer renderer,
            Material material,
            int propertyId,
            string propertyName
        )
        {
            if (material.HasProperty(propertyId))
            {
                return;
            }

            throw new InvalidOperationException(
                $"Material '{material.name}' у SpriteRenderer '{renderer.name}' " +
                $"не содержит shader property '{propertyName}'."
            );
        }

        /// <summary>
        /// Requires a non-empty array of unique, non-null transforms inside the owner's hierarchy.
        /// </summary>
        private void ValidateScaleTargets(PhysicsEntityRuntime ownerRuntime)
        {
            if (_scaleTargets == null || _scaleTargets.Length == 0)
            {
                throw new InvalidOperationException(
                    "Tween presentation не содержит visual scale targets."
                );
            }

            // The anchors component is optional; without it the anchor check below is skipped.
            CreatureAnchors2D anchors =
                ownerRuntime.GetComponent<CreatureAnchors2D>();

            HashSet<Transform> uniqueTargets = new HashSet<Transform>();

            for (int index = 0; index < _scaleTargets.Length; index++)
            {
                Transform scaleTarget = _scaleTargets[index];

                if (scaleTarget == null)
                {
                    throw new InvalidOperationException(
                        "Visual scale target не должен быть null."
                    );
                }

                if (!uniqueTargets.Add(scaleTarget))
                {
                    throw new InvalidOperationException(
                        $"Scale target '{scaleTarget.name}' добавлен более одного раза."
                    );
                }

                if (
                    scaleTarget != ownerRuntime.transform
                    && !scaleTarget.IsChildOf(ownerRuntime.transform)
                )
                {
                    throw new InvalidOperationException(
                        $"Scale target '{scaleTarget.name}' не принадлежит текущей сущности."
                    );
                }

                if (anchors != null)
                {
                    // The owner's FacingRoot and WeaponMount are rejected as scale targets.
                    bool isGameplayAnchor =
                        scaleTarget == anchors.FacingRoot
                        || scaleTarget == anchors.WeaponMount;

                    if (isGameplayAnchor)
                    {
                        throw new InvalidOperationException(
                            $"Scale target '{scaleTarget.name}' является gameplay anchor " +
                            "и не должен использовать hit scale."
                        );
                    }

                }
            }
        }

        /// <summary>
        /// Alpha is bounded to 0..1 because it is used as shader strength; RGB may exceed 1 as long
        /// as it is finite.
        /// </summary>
        private static void EnsureColor(Color color, string fieldName)
        {
            if (
                !IsFinite(color.r)
                || !IsFinite(color.g)
                || !IsFinite(color.b)
                || !IsFinite(color.a)
                || color.a < 0f
                || color.a > 1f
            )
            {
                throw new InvalidOperationException(
                    $"{fieldName} содержит некорректный цвет."
                );
            }
        }

        private static void EnsureNonNegativeFinite(float value, string fieldName)
        {
            if (!IsFinite(value) || value < 0f)
            {
                throw new InvalidOperationException(
                    $"{fieldName} должен быть конечным и неотрицательным."
                );
            }
        }

        private static void EnsurePositiveFinite(float value, string fieldName)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                throw new InvalidOperationException(
                    $"{fieldName} должен быть конечным и положительным."
                );
            }
        }

        private static void EnsureUnitInterval(float value, string fieldName)
        {
            if (!IsFinite(value) || value < 0f || value > 1f)
            {
                throw new InvalidOperationException(
                    $"{fieldName} должен быть в диапазоне от 0 до 1."
                );
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities; used by every range check above and by damage
        /// validation.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private void EnsureInitialized()
        {
            if (_isInitialized)
            {
                return;
            }

            throw new InvalidOperationException(
                "CreatureTweenVisualPresentation2D не был инициализирован."
            );
        }

        /// <summary>
        /// Kills all three tweens so no setter keeps writing to this component or its renderers
        /// after destruction.
        /// </summary>
        private void OnDestroy()
        {
            KillHitSequence();
            KillDashAlphaTween();
            KillInvulnerabilityVisualTween();
        }
    }
}
