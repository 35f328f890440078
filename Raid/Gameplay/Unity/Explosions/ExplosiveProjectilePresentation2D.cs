/*
 * Animates one explosive in two phases. During the fuse warning, the bomb sprite and a circle
 * sized to the blast radius pulse at a rising rate, grow redder and grow stronger. During
 * detonation, a flash grows and fades while a shockwave expands and fades. Each phase is a linear
 * DOTween tween that moves a 0–1 progress value, and the matching Apply method rebuilds every
 * color and scale from that value on each update. CaptureDefaults validates the setup and records
 * the starting colors, scales and bomb renderer state once; every public method captures them on
 * first use and later restores from them. PlayDetonation throws if it runs again before
 * PlayFuseWarning, PrepareDetonation or ResetForReuse clears its started flag.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace Raid.Gameplay.Unity.Explosions
{
    [DisallowMultipleComponent]
    public sealed class ExplosiveProjectilePresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Below this threshold the detonation duration counts as instant and a sprite side counts
        /// as zero size.
        /// </summary>
        private const float MinimumPositiveValue = 0.0001f;
        /// <summary>
        /// This is the relative tolerance for square sprite bounds. For sides of 1.0 and 0.985 the
        /// difference is 0.015 of the larger side and passes; for 1.0 and 0.97 it is 0.03 and
        /// fails.
        /// </summary>
        private const float CircularSpriteTolerance = 0.02f;

        [Header("Fuse References")]
        [SerializeField] private Transform _bombVisual;
        [SerializeField] private SpriteRenderer _bombRenderer;
        [SerializeField] private Transform _radiusVisual;
        [SerializeField] private SpriteRenderer _radiusRenderer;

        [Header("Detonation References")]
        [SerializeField] private Transform _detonationVisual;
        [SerializeField] private Transform _detonationFlashVisual;
        [SerializeField] private SpriteRenderer _detonationFlashRenderer;
        [SerializeField] private Transform _detonationShockwaveVisual;
        [SerializeField] private SpriteRenderer _detonationShockwaveRenderer;

        [Header("Warning Color")]
        [SerializeField] private Color _warningBombColor = new(1f, 0.18f, 0.18f, 1f);
        [SerializeField] private Color _warningRadiusColor = new(1f, 0.12f, 0.12f, 1f);

        [Header("Warning Timing")]
        [SerializeField, Range(0.05f, 0.75f)] private float _finalWarningPortion = 0.25f;
        /// <summary>
        /// The pulse frequency, in cycles per second, rises from this minimum to the maximum as the
        /// square of fuse progress (see EvaluatePulse).
        /// </summary>
        [SerializeField, Min(0.01f)] private float _minimumPulseFrequency = 1f;
        [SerializeField, Min(0.01f)] private float _maximumPulseFrequency = 7.5f;

        [Header("Bomb Pulse")]
        [SerializeField, Min(1f)] private float _bombMaximumScale = 1.18f;

        [Header("Radius Pulse")]
        [SerializeField, Range(1f, 1.15f)] private float _radiusMaximumScale = 1.04f;
        /// <summary>
        /// Base alpha of the radius circle runs from this minimum to the maximum as warning
        /// intensity grows.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float _minimumRadiusAlpha = 0.06f;
        [SerializeField, Range(0f, 1f)] private float _maximumRadiusAlpha = 0.38f;

        [Header("Detonation")]
        [SerializeField, Min(0f)] private float _detonationDuration = 0.18f;
        [SerializeField] private Color _detonationFlashColor = new(1f, 0.42f, 0.24f, 1f);
        [SerializeField, Range(0f, 1f)] private float _detonationFlashAlpha = 0.95f;
        /// <summary>
        /// Flash and shockwave scales are multiples of the explosion diameter, not of the sprite's
        /// own scale.
        /// </summary>
        [SerializeField, Min(0.01f)] private float _detonationFlashStartScale = 0.2f;
        [SerializeField, Min(0.01f)] private float _detonationFlashPeakScale = 0.85f;
        [SerializeField] private Color _detonationShockwaveColor = new(1f, 0.16f, 0.1f, 1f);
        [SerializeField, Range(0f, 1f)] private float _detonationShockwaveAlpha = 0.42f;
        [SerializeField, Min(0.01f)] private float _detonationShockwaveStartScale = 0.7f;
        [SerializeField, Min(0.01f)] private float _detonationShockwaveEndScale = 1.08f;

        /// <summary>
        /// Each tween handle is null whenever no tween of that kind is running.
        /// </summary>
        private Tween _warningTween;
        private Tween _detonationTween;

        private Color _initialBombColor;
        private Color _initialRadiusColor;
        private Color _initialDetonationFlashColor;
        private Color _initialDetonationShockwaveColor;

        private Vector3 _initialBombScale;
        private Vector3 _initialRadiusScale;
        private Vector3 _initialDetonationFlashScale;
        private Vector3 _initialDetonationShockwaveScale;
        /// <summary>
        /// This scale makes the radius sprite span the explosion diameter, and warning pulses
        /// multiply it.
        /// </summary>
        private Vector3 _radiusBaseScale;

        private bool _initialBombRendererEnabled;
        private float _warningProgress;
        /// <summary>
        /// Read by EvaluatePulse; it is zero outside a fuse warning, which turns the pulse off.
        /// </summary>
        private float _activeFuseDuration;
        private float _detonationProgress;
        private float _detonationExplosionRadius;
        /// <summary>
        /// Stays true after completion and is cleared only by PlayFuseWarning, PrepareDetonation or
        /// ResetForReuse.
        /// </summary>
        private bool _detonationStarted;
        private bool _detonationCompleted;
        private bool _defaultsCaptured;

        public bool IsDetonationCompleted => _detonationCompleted;

        public void ValidateConfiguration()
        {
            EnsureReference(_bombVisual, nameof(_bombVisual));
            EnsureReference(_bombRenderer, nameof(_bombRenderer));
            EnsureReference(_radiusVisual, nameof(_radiusVisual));
            EnsureReference(_radiusRenderer, nameof(_radiusRenderer));
            EnsureReference(_detonationVisual, nameof(_detonationVisual));
            EnsureReference(_detonationFlashVisual, nameof(_detonationFlashVisual));
            EnsureReference(_detonationFlashRenderer, nameof(_detonationFlashRenderer));
            EnsureReference(_detonationShockwaveVisual, nameof(_detonationShockwaveVisual));
            EnsureReference(_detonationShockwaveRenderer, nameof(_detonationShockwaveRenderer));

            // Each visual is sized through its own transform scale, so each renderer must sit on
            // that exact transform.
            if (_radiusRenderer.transform != _radiusVisual)
                throw new InvalidOperationException("Radius Renderer должен находиться на Radius Visual.");

            if (_detonationFlashRenderer.transform != _detonationFlashVisual)
                throw new InvalidOperationException("Detonation Flash Renderer должен находиться на Detonation Flash Visual.");

            if (_detonationShockwaveRenderer.transform != _detonationShockwaveVisual)
                throw new InvalidOperationException("Detonation Shockwave Renderer должен находиться на Detonation Shockwave Visual.");

            // The detonation root is toggled active and inactive, so it must belong to this
            // object's hierarchy.
            if (!_detonationVisual.IsChildOf(transform))
                throw new InvalidOperationException("Detonation Visual должен находиться в иерархии explosive runtime.");

            // CalculateDiameterScale fits the larger sprite side and applies one uniform X/Y
            // scale, so only near-square sprites match the radius on both axes.
            ValidateCircularSprite(_radiusRenderer.sprite, "Radius");
            ValidateCircularSprite(_detonationFlashRenderer.sprite, "Detonation Flash");
            ValidateCircularSprite(_detonationShockwaveRenderer.sprite, "Detonation Shockwave");

            // The inspector Range attribute does not bind values set from code, so the open range
            // is checked again here.
            if (_finalWarningPortion <= 0f || _finalWarningPortion >= 1f)
                throw new InvalidOperationException("Final Warning Portion должен находиться внутри диапазона (0, 1).");

            EnsurePositiveFinite(_minimumPulseFrequency, nameof(_minimumPulseFrequency));
            EnsurePositiveFinite(_maximumPulseFrequency, nameof(_maximumPulseFrequency));

            // Equal frequencies are allowed and give a constant pulse rate.
            if (_maximumPulseFrequency < _minimumPulseFrequency)
                throw new InvalidOperationException("Maximum Pulse Frequency должен быть не меньше Minimum Pulse Frequency.");

            EnsureMinimumOne(_bombMaximumScale, nameof(_bombMaximumScale));
            EnsureMinimumOne(_radiusMaximumScale, nameof(_radiusMaximumScale));

            // Zero is allowed here, unlike the other values, and means an instant detonation.
            EnsureNonNegativeFinite(_detonationDuration, nameof(_detonationDuration));
            EnsurePositiveFinite(_detonationFlashStartScale, nameof(_detonationFlashStartScale));
            EnsurePositiveFinite(_detonationFlashPeakScale, nameof(_detonationFlashPeakScale));

            if (_detonationFlashPeakScale < _detonationFlashStartScale)
                throw new InvalidOperationException("Detonation Flash Peak Scale должен быть не меньше Start Scale.");

            EnsurePositiveFinite(_detonationShockwaveStartScale, nameof(_detonationShockwaveStartScale));
            EnsurePositiveFinite(_detonationShockwaveEndScale, nameof(_detonationShockwaveEndScale));

            if (_detonationShockwaveEndScale < _detonationShockwaveStartScale)
                throw new InvalidOperationException("Detonation Shockwave End Scale должен быть не меньше Start Scale.");
        }

        public void CaptureDefaults()
        {
            // Only the first call records values, so the defaults are the colors and scales from
            // before any animation changed them.
            if (_defaultsCaptured)
                return;

            // Validating first ensures that none of the renderers or transforms read below is
            // missing.
            ValidateConfiguration();

            _initialBombColor = _bombRenderer.color;
            _initialRadiusColor = _radiusRenderer.color;
            _initialDetonationFlashColor = _detonationFlashRenderer.color;
            _initialDetonationShockwaveColor = _detonationShockwaveRenderer.color;

            _initialBombScale = _bombVisual.localScale;
            _initialRadiusScale = _radiusVisual.localScale;
            _initialDetonationFlashScale = _detonationFlashVisual.localScale;
            _initialDetonationShockwaveScale = _detonationShockwaveVisual.localScale;
            _initialBombRendererEnabled = _bombRenderer.enabled;
            _radiusBaseScale = _initialRadiusScale;

            _defaultsCaptured = true;
        }

        public void PlayFuseWarning(float fuseDuration, float explosionRadius)
        {
            EnsureDefaultsCaptured();
            EnsurePositiveFinite(fuseDuration, nameof(fuseDuration));
            EnsurePositiveFinite(explosionRadius, nameof(explosionRadius));

            // Both tweens are killed so that an earlier tween cannot keep writing progress over
            // the new warning.
            KillWarningTween();
            KillDetonationTween();

            ResetDetonationVisual();

            _detonationStarted = false;
            _detonationCompleted = false;
            _activeFuseDuration = fuseDuration;
            _warningProgress = 0f;

            _bombRenderer.enabled = _initialBombRendererEnabled;
            // For example, an explosion radius of 1.5 and sprite bounds of 1 unit give a scale of
            // (3, 3, z), with z kept from the captured scale.
            _radiusBaseScale = CalculateDiameterScale(
                _radiusRenderer.sprite,
                explosionRadius * 2f,
                _initialRadiusScale.z);
            _radiusRenderer.enabled = true;

            // The start state is applied right away so that the first frame does not show leftover
            // colors or scales.
            ApplyWarningState(0f);

            _warningTween = DOTween.To(
                    () => _warningProgress,
                    value =>
                    {
                        _warningProgress = value;
                        ApplyWarningState(value);
                    },
                    1f,
                    fuseDuration)
                .SetEase(Ease.Linear)
                .SetTarget(this)
                .OnComplete(() =>
                {
                    // The end state is applied explicitly and the handle is cleared, so
                    // KillWarningTween has nothing to stop.
                    _warningProgress = 1f;
                    ApplyWarningState(1f);
                    _warningTween = null;
                });
        }

        /// <summary>
        /// Stops the fuse warning, restores the bomb and radius to their captured look with both
        /// renderers hidden, resets the detonation visuals, and clears the started flag so
        /// PlayDetonation may run.
        /// </summary>
        public void PrepareDetonation()
        {
            EnsureDefaultsCaptured();
            KillWarningTween();
            KillDetonationTween();

            _warningProgress = 0f;
            _activeFuseDuration = 0f;

            _bombRenderer.color = _initialBombColor;
            _bombVisual.localScale = _initialBombScale;
            _bombRenderer.enabled = false;

            _radiusRenderer.color = _initialRadiusColor;
            _radiusVisual.localScale = _initialRadiusScale;
            _radiusRenderer.enabled = false;

            ResetDetonationVisual();

            _detonationStarted = false;
            _detonationCompleted = false;
        }

        public void PlayDetonation(float explosionRadius)
        {
            EnsureDefaultsCaptured();
            EnsurePositiveFinite(explosionRadius, nameof(explosionRadius));

            // CompleteDetonation leaves this flag set, so a finished detonation also blocks a
            // second play until a reset.
            if (_detonationStarted)
                throw new InvalidOperationException("Detonation presentation уже запущен.");

            KillDetonationTween();

            _detonationStarted = true;
            _detonationCompleted = false;
            _detonationProgress = 0f;
            _detonationExplosionRadius = explosionRadius;

            _detonationVisual.gameObject.SetActive(true);
            _detonationFlashRenderer.enabled = true;
            _detonationShockwaveRenderer.enabled = true;

            // Frame zero is applied before any tween step, so the flash and shockwave appear at
            // their start sizes immediately.
            ApplyDetonationState(0f);

            // On this path the detonation completes synchronously, so IsDetonationCompleted is
            // already true when the method returns.
            if (_detonationDuration <= MinimumPositiveValue)
            {
                CompleteDetonation();
                return;
            }

            _detonationTween = DOTween.To(
                    () => _detonationProgress,
                    value =>
                    {
                        _detonationProgress = value;
                        ApplyDetonationState(value);
                    },
                    1f,
                    _detonationDuration)
                .SetEase(Ease.Linear)
                .SetTarget(this)
                .OnComplete(() =>
                {
                    // The handle is cleared first so that nothing inside CompleteDetonation sees a
                    // finished tween as live.
                    _detonationTween = null;
                    CompleteDetonation();
                });
        }

        /// <summary>
        /// Returns every field and visual to the captured defaults. The bomb renderer gets its
        /// captured enabled state back, but the radius renderer is always disabled until the next
        /// PlayFuseWarning.
        /// </summary>
        public void ResetForReuse()
        {
            EnsureDefaultsCaptured();

            KillWarningTween();
            KillDetonationTween();

            _warningProgress = 0f;
            _activeFuseDuration = 0f;
            _detonationProgress = 0f;
            _detonationExplosionRadius = 0f;
            _detonationStarted = false;
            _detonationCompleted = false;

            _bombRenderer.color = _initialBombColor;
            _bombRenderer.enabled = _initialBombRendererEnabled;
            _bombVisual.localScale = _initialBombScale;

            _radiusRenderer.color = _initialRadiusColor;
            _radiusVisual.localScale = _initialRadiusScale;
            _radiusBaseScale = _initialRadiusScale;
            _radiusRenderer.enabled = false;

            ResetDetonationVisual();
        }

        /// <summary>
        /// Killing the tweens here means a detonation in progress does not reach
        /// CompleteDetonation, so IsDetonationCompleted stays false.
        /// </summary>
        private void OnDisable()
        {
            KillWarningTween();
            KillDetonationTween();
        }

        private void OnDestroy()
        {
            KillWarningTween();
            KillDetonationTween();
        }

        private void ApplyWarningState(float progress)
        {
            var normalizedProgress = Mathf.Clamp01(progress);
            // Stays 0 until progress reaches 1 minus the final portion, then rises linearly to 1.
            // With a portion of 0.25, progress 0.875 gives 0.5.
            var finalPhase = Mathf.InverseLerp(1f - _finalWarningPortion, 1f, normalizedProgress);
            var finalPhaseSmooth = Smooth01(finalPhase);
            // Intensity blends a slow curve with the final-phase ramp. At progress 0.5 it is about
            // 0.5^1.65 × 0.72 ≈ 0.23. At progress 1 it is 0.72 + 0.48 = 1.2, which is clamped to
            // 1.
            var intensity = Mathf.Clamp01(Mathf.Pow(normalizedProgress, 1.65f) * 0.72f + finalPhaseSmooth * 0.48f);
            var pulseEnvelope = EvaluatePulse(normalizedProgress);
            // Pulses are faint at first: at intensity 0 the pulse reaches only 8% of full
            // strength.
            var pulseStrength = Mathf.Lerp(0.08f, 1f, intensity);
            var pulseWave = pulseEnvelope * pulseStrength;
            // Color follows intensity, with a pulse flicker worth 4% of pulseWave early and up to
            // 16% in the final phase.
            var colorPulse = Mathf.Clamp01(intensity + pulseWave * Mathf.Lerp(0.04f, 0.16f, finalPhaseSmooth));

            _bombRenderer.color = Color.Lerp(_initialBombColor, _warningBombColor, colorPulse);

            var bombPulseScale = Mathf.Lerp(1f, _bombMaximumScale, pulseWave);
            _bombVisual.localScale = MultiplyXY(_initialBombScale, bombPulseScale);

            var radiusColor = Color.Lerp(_initialRadiusColor, _warningRadiusColor, colorPulse);
            var baseRadiusAlpha = Mathf.Lerp(_minimumRadiusAlpha, _maximumRadiusAlpha, intensity);
            // Alpha swings between 58% and 100% of the base alpha. It uses the raw envelope, so
            // the circle still breathes visibly while pulseWave is weak.
            radiusColor.a = baseRadiusAlpha * Mathf.Lerp(0.58f, 1f, pulseEnvelope);
            _radiusRenderer.color = radiusColor;

            // The radius pulse is cut to a quarter before the final phase and reaches full
            // strength only as the final phase completes.
            var radiusPulseWave = pulseWave * Mathf.Lerp(0.25f, 1f, finalPhaseSmooth);
            var radiusPulseScale = Mathf.Lerp(1f, _radiusMaximumScale, radiusPulseWave);
            _radiusVisual.localScale = MultiplyXY(_radiusBaseScale, radiusPulseScale);
        }

        private void ApplyDetonationState(float progress)
        {
            var normalizedProgress = Mathf.Clamp01(progress);
            // The shockwave eases out over the whole duration, while the flash uses only the first
            // 58% of it.
            var shockwaveProgress = EaseOutCubic(normalizedProgress);

            // At progress 0.29, flashPhase is 0.5 and EaseOutCubic gives 0.875. From progress 0.58
            // on, the flash sits at its peak scale.
            var flashPhase = Mathf.Clamp01(normalizedProgress / 0.58f);
            var flashProgress = EaseOutCubic(flashPhase);
            var diameter = _detonationExplosionRadius * 2f;

            var flashDiameter = diameter * Mathf.Lerp(
                _detonationFlashStartScale,
                _detonationFlashPeakScale,
                flashProgress);

            _detonationFlashVisual.localScale = CalculateDiameterScale(
                _detonationFlashRenderer.sprite,
                flashDiameter,
                _initialDetonationFlashScale.z);

            var flashColor = _detonationFlashColor;
            // Flash alpha reaches zero when flashPhase reaches 1, so the flash is invisible for
            // the last 42% of the duration.
            flashColor.a = _detonationFlashAlpha * (1f - Smooth01(flashPhase));
            _detonationFlashRenderer.color = flashColor;

            var shockwaveDiameter = diameter * Mathf.Lerp(
                _detonationShockwaveStartScale,
                _detonationShockwaveEndScale,
                shockwaveProgress);

            _detonationShockwaveVisual.localScale = CalculateDiameterScale(
                _detonationShockwaveRenderer.sprite,
                shockwaveDiameter,
                _initialDetonationShockwaveScale.z);

            var shockwaveColor = _detonationShockwaveColor;
            // Shockwave alpha fades across the full duration and is zero at progress 1.
            shockwaveColor.a = _detonationShockwaveAlpha * (1f - Smooth01(normalizedProgress));
            _detonationShockwaveRenderer.color = shockwaveColor;
        }

        private float EvaluatePulse(float progress)
        {
            // The zero set by PrepareDetonation and ResetForReuse makes any stray call return no
            // pulse.
            if (_activeFuseDuration <= 0f)
                return 0f;

            var frequencyDelta = _maximumPulseFrequency - _minimumPulseFrequency;
            var progressCubed = progress * progress * progress;
            // Phase is the time integral of the frequency fmin + (fmax − fmin)·p², taken over the
            // fuse duration. With the defaults at p = 0.5, the instantaneous rate is 1 + 6.5 ×
            // 0.25 = 2.625 Hz. The −π/2 offset makes the sine start at −1, so the envelope starts
            // at 0.
            var phase = _activeFuseDuration *
                (_minimumPulseFrequency * progress + frequencyDelta * progressCubed / 3f) *
                Mathf.PI * 2f - Mathf.PI * 0.5f;

            // Maps the sine from −1..1 to a 0..1 envelope.
            return 0.5f + Mathf.Sin(phase) * 0.5f;
        }

        /// <summary>
        /// Applies the final frame, then hides both renderers and the detonation root before
        /// raising the completed flag.
        /// </summary>
        private void CompleteDetonation()
        {
            _detonationProgress = 1f;
            ApplyDetonationState(1f);

            _detonationFlashRenderer.enabled = false;
            _detonationShockwaveRenderer.enabled = false;
            _detonationVisual.gameObject.SetActive(false);

            _detonationCompleted = true;
        }

        /// <summary>
        /// Restores the captured colors and scales and leaves the detonation root inactive with
        /// both renderers off.
        /// </summary>
        private void ResetDetonationVisual()
        {
            _detonationFlashRenderer.color = _initialDetonationFlashColor;
            _detonationShockwaveRenderer.color = _initialDetonationShockwaveColor;

            _detonationFlashVisual.localScale = _initialDetonationFlashScale;
            _detonationShockwaveVisual.localScale = _initialDetonationShockwaveScale;

            _detonationFlashRenderer.enabled = false;
            _detonationShockwaveRenderer.enabled = false;
            _detonationVisual.gameObject.SetActive(false);
        }

        private void EnsureDefaultsCaptured()
        {
            if (!_defaultsCaptured)
                CaptureDefaults();
        }

        private void KillWarningTween()
        {
            if (_warningTween == null)
                return;

            if (_warningTween.IsActive())
                _warningTween.Kill();

            _warningTween = null;
        }

        private void KillDetonationTween()
        {
            if (_detonationTween == null)
                return;

            if (_detonationTween.IsActive())
                _detonationTween.Kill();

            _detonationTween = null;
        }

        /// <summary>
        /// Returns the uniform scale that makes the sprite's larger side equal targetDiameter. For
        /// example, a sprite 2 units wide and a diameter of 3 give 1.5. Z is taken from the caller
        /// unchanged.
        /// </summary>
        private static Vector3 CalculateDiameterScale(Sprite sprite, float targetDiameter, float zScale)
        {
            var bounds = sprite.bounds.size;
            var baseDiameter = Mathf.Max(Mathf.Abs(bounds.x), Mathf.Abs(bounds.y));

            if (baseDiameter <= MinimumPositiveValue)
                throw new InvalidOperationException("Presentation sprite имеет нулевой или почти нулевой размер.");

            var scale = targetDiameter / baseDiameter;
            return new Vector3(scale, scale, zScale);
        }

        private static void ValidateCircularSprite(Sprite sprite, string label)
        {
            if (sprite == null)
                throw new InvalidOperationException($"{label} Renderer должен содержать sprite.");

            var bounds = sprite.bounds.size;
            var width = Mathf.Abs(bounds.x);
            var height = Mathf.Abs(bounds.y);

            if (width <= MinimumPositiveValue || height <= MinimumPositiveValue)
                throw new InvalidOperationException($"{label} sprite должен иметь ненулевой размер.");

            var maximum = Mathf.Max(width, height);
            if (Mathf.Abs(width - height) / maximum > CircularSpriteTolerance)
                throw new InvalidOperationException($"{label} sprite должен иметь квадратные bounds.");
        }

        /// <summary>
        /// Smoothstep, 3x² − 2x³. For example, 0.25 becomes 0.15625 and 0.5 stays 0.5.
        /// </summary>
        private static float Smooth01(float value)
        {
            var clamped = Mathf.Clamp01(value);
            return clamped * clamped * (3f - 2f * clamped);
        }

        /// <summary>
        /// 1 − (1 − x)³ starts fast and flattens near 1. For example, 0.5 becomes 0.875.
        /// </summary>
        private static float EaseOutCubic(float value)
        {
            var clamped = Mathf.Clamp01(value);
            var inverse = 1f - clamped;
            return 1f - inverse * inverse * inverse;
        }

        private static Vector3 MultiplyXY(Vector3 source, float multiplier)
        {
            return new Vector3(source.x * multiplier, source.y * multiplier, source.z);
        }

        private static void EnsureReference(UnityEngine.Object value, string fieldName)
        {
            if (value == null)
                throw new InvalidOperationException($"ExplosiveProjectilePresentation2D не содержит {fieldName}.");
        }

        private static void EnsureMinimumOne(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 1f)
                throw new InvalidOperationException($"{parameterName} должен быть конечным и не меньше 1.");
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            // This throws ArgumentOutOfRangeException even when it checks a serialized field
            // rather than an argument.
            if (!IsFinite(value) || value <= 0f)
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным.");
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 0f)
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и неотрицательным.");
        }

        /// <summary>
        /// Comparisons with NaN are false, so without this check NaN would pass tests such as value
        /// &lt;= 0f.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
