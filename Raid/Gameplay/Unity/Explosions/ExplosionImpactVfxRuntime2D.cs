/*
 * Plays a one-shot 2D explosion impact. Play places the object, scales the sprite and point light
 * to the given radius, seeds the shader, restarts the particle fragments and starts a timer that
 * Update advances each frame. Each tick turns elapsed time into a 0..1 progress, which drives the
 * shader's _Progress value and a light curve that rises to a peak and then fades. When progress
 * reaches 1, Complete hides the sprite and light, clears the playing flag and raises
 * PlaybackCompleted. ResetForReuse returns the object to its idle state, and Play throws if it is
 * called while already playing.
 */
using System;
using Raid.Core.Space;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Raid.Gameplay.Unity.Explosions;

[DisallowMultipleComponent]
public sealed class ExplosionImpactVfxRuntime2D : MonoBehaviour
{
    /// <summary>
    /// Property IDs are looked up once. The renderer's material must expose all three, which
    /// ValidateConfiguration checks.
    /// </summary>
    private static readonly int ProgressShaderPropertyId = Shader.PropertyToID("_Progress");
    private static readonly int SeedShaderPropertyId = Shader.PropertyToID("_Seed");
    private static readonly int OpacityShaderPropertyId = Shader.PropertyToID("_Opacity");

    [Header("Visual")]
    [SerializeField]
    private Transform _visual = default!;

    [SerializeField]
    private SpriteRenderer _renderer = default!;

    [Header("Fragments")]
    [SerializeField]
    private ParticleSystem _fragments = default!;

    [Header("Timing")]
    [SerializeField]
    [Min(0.01f)]
    private float _duration = 0.35f;

    [Header("Light")]
    [SerializeField]
    private Light2D _flashLight = default!;

    [SerializeField]
    [Min(0f)]
    private float _lightPeakIntensity = 4f;

    [SerializeField]
    [Range(0.01f, 0.45f)]
    private float _lightPeakProgress = 0.08f;

    [SerializeField]
    [Range(0.1f, 0.9f)]
    private float _lightEndProgress = 0.42f;

    [SerializeField]
    [Range(0f, 1f)]
    private float _lightInnerRadiusRatio = 0.18f;

    /// <summary>
    /// Created lazily by EnsurePropertyBlock and reused for every write, so per-instance shader
    /// values go to the renderer instead of into the shared material.
    /// </summary>
    private MaterialPropertyBlock? _propertyBlock;
    /// <summary>
    /// Tick clamps this to _duration, so progress never exceeds 1.
    /// </summary>
    private float _elapsedTime;
    private bool _isPlaying;

    /// <summary>
    /// Raised after the playing flag is cleared, so a handler can call Play or ResetForReuse on the
    /// instance it receives.
    /// </summary>
    public event Action<ExplosionImpactVfxRuntime2D>? PlaybackCompleted;

    public bool IsPlaying => _isPlaying;

    /// <summary>
    /// Validation runs first, so every later step can use the serialized references and the sprite
    /// without null checks. The transform's z coordinate is kept. A zero, negative, NaN or infinite
    /// radius throws ArgumentOutOfRangeException before anything is changed.
    /// </summary>
    public void Play(WorldPosition2D position, float radius)
    {
        if (_isPlaying)
            throw new InvalidOperationException("Explosion VFX уже проигрывается.");

        ValidateConfiguration();
        EnsurePositiveFinite(radius, nameof(radius));
        transform.position = new Vector3(position.X, position.Y, transform.position.z);
        ApplyVisualRadius(radius);
        PrepareShader(CreateSeed(position));
        PrepareLight(radius);
        RestartFragments();
        _elapsedTime = 0f;
        _isPlaying = true;
        _renderer.enabled = true;
        ApplyProgress(0f);
        ApplyLightProgress(0f);
    }

    /// <summary>
    /// Each reference is null-checked here because Awake calls this before any validation. A prefab
    /// with a missing reference still goes idle instead of throwing. PlaybackCompleted is not
    /// raised.
    /// </summary>
    public void ResetForReuse()
    {
        _elapsedTime = 0f;
        _isPlaying = false;
        if (_fragments != null)
            _fragments.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (_renderer != null)
        {
            _renderer.enabled = false;
            ApplyProgress(0f);
        }

        if (_flashLight != null)
        {
            _flashLight.intensity = 0f;
            _flashLight.enabled = false;
        }
    }

    /// <summary>
    /// Public so the setup can be checked without playing. References are checked before their
    /// members are read. The rule that the peak comes before the end keeps both divisors in
    /// ApplyLightProgress positive.
    /// </summary>
    public void ValidateConfiguration()
    {
        if (_visual == null)
            throw new InvalidOperationException(
                "ExplosionImpactVfxRuntime2D не содержит Visual."
            );
        if (_renderer == null)
            throw new InvalidOperationException(
                "ExplosionImpactVfxRuntime2D не содержит SpriteRenderer."
            );
        if (_fragments == null)
            throw new InvalidOperationException(
                "ExplosionImpactVfxRuntime2D не содержит ParticleSystem."
            );
        if (_flashLight == null)
            throw new InvalidOperationException(
                "ExplosionImpactVfxRuntime2D не содержит Light2D."
            );
        if (_renderer.sprite == null)
            throw new InvalidOperationException(
                "Explosion SpriteRenderer требует квадратный Full Rect sprite."
            );
        var material = _renderer.sharedMaterial;
        if (material == null)
            throw new InvalidOperationException(
                "Explosion SpriteRenderer требует material."
            );
        EnsureShaderProperty(material, ProgressShaderPropertyId, "_Progress");
        EnsureShaderProperty(material, SeedShaderPropertyId, "_Seed");
        EnsureShaderProperty(material, OpacityShaderPropertyId, "_Opacity");
        if (_flashLight.lightType != Light2D.LightType.Point)
            throw new InvalidOperationException(
                "Explosion Light2D должен иметь тип Point."
            );

        EnsurePositiveFinite(_duration, nameof(_duration));
        EnsureNonNegativeFinite(_lightPeakIntensity, nameof(_lightPeakIntensity));
        if (_lightPeakProgress <= 0f || _lightPeakProgress >= _lightEndProgress)
            throw new InvalidOperationException(
                "Light Peak Progress должен быть больше 0 и меньше Light End Progress."
            );
    }

    /// <summary>
    /// Every instance starts hidden, with the light off and progress at 0, until Play is called.
    /// </summary>
    private void Awake()
    {
        EnsurePropertyBlock();
        ResetForReuse();
    }

    /// <summary>
    /// Uses scaled Time.deltaTime, so playback halts while the time scale is 0.
    /// </summary>
    private void Update()
    {
        if (!_isPlaying)
            return;

        Tick(Time.deltaTime);
    }

    /// <summary>
    /// Example with the default 0.35 s duration: elapsed 0.30 plus a 0.10 s frame is clamped to
    /// 0.35, so progress becomes 1. The final values are applied and Complete runs in the same
    /// frame. A negative or non-finite delta throws.
    /// </summary>
    private void Tick(float deltaTime)
    {
        EnsureNonNegativeFinite(deltaTime, nameof(deltaTime));
        _elapsedTime = Mathf.Min(_duration, _elapsedTime + deltaTime);
        var progress = _elapsedTime / _duration;
        ApplyProgress(progress);
        ApplyLightProgress(progress);
        if (_elapsedTime < _duration)
            return;

        Complete();
    }

    /// <summary>
    /// Writes progress 1 once more, then hides the sprite and light before the flag is cleared and
    /// the event fires.
    /// </summary>
    private void Complete()
    {
        ApplyProgress(1f);
        _renderer.enabled = false;
        _flashLight.intensity = 0f;
        _flashLight.enabled = false;
        _isPlaying = false;
        PlaybackCompleted?.Invoke(this);
    }

    /// <summary>
    /// Reads the renderer's current block first so values set on it elsewhere are kept, then
    /// overwrites seed, progress and opacity.
    /// </summary>
    private void PrepareShader(float seed)
    {
        EnsurePropertyBlock();
        _renderer.GetPropertyBlock(_propertyBlock!);
        _propertyBlock!.SetFloat(SeedShaderPropertyId, seed);
        _propertyBlock.SetFloat(ProgressShaderPropertyId, 0f);
        _propertyBlock.SetFloat(OpacityShaderPropertyId, 1f);
        _renderer.SetPropertyBlock(_propertyBlock);
    }

    /// <summary>
    /// The clamp keeps the shader input within 0..1 for any caller.
    /// </summary>
    private void ApplyProgress(float progress)
    {
        EnsurePropertyBlock();
        _renderer.GetPropertyBlock(_propertyBlock!);
        _propertyBlock!.SetFloat(
            ProgressShaderPropertyId,
            Mathf.Clamp01(progress)
        );
        _renderer.SetPropertyBlock(_propertyBlock);
    }

    /// <summary>
    /// Scales only x and y so the sprite's width matches the diameter. A 1 by 1 unit sprite at
    /// radius 2 gets scale 4; a 2 by 2 sprite gets scale 2.
    /// </summary>
    private void ApplyVisualRadius(float radius)
    {
        var localSize = (Vector2)_renderer.sprite!.bounds.size;
        var diameter = radius * 2f;
        var localScale = _visual.localScale;
        localScale.x = diameter / localSize.x;
        localScale.y = diameter / localSize.y;
        _visual.localScale = localScale;
    }

    /// <summary>
    /// The outer radius equals the explosion radius and the inner radius is a fraction of it:
    /// radius 2 with ratio 0.18 gives 0.36. Intensity starts at 0 and is left to the curve.
    /// </summary>
    private void PrepareLight(float radius)
    {
        _flashLight.pointLightOuterRadius = radius;
        _flashLight.pointLightInnerRadius = radius * _lightInnerRadiusRatio;
        _flashLight.intensity = 0f;
        _flashLight.enabled = true;
    }

    /// <summary>
    /// Three phases over progress: a smooth rise to the peak, a smooth fall to 0 by
    /// _lightEndProgress, then 0. With the defaults (peak 4 at 0.08, end 0.42), progress 0.04 gives
    /// SmoothStep(0, 4, 0.5) = 2. Progress 0.25 maps to (0.25 - 0.08) / 0.34 = 0.5, which lerps 4
    /// toward 0 to give 2. Progress 0.5 gives 0.
    /// </summary>
    private void ApplyLightProgress(float progress)
    {
        var intensity =
            progress <= _lightPeakProgress
                ? Mathf.SmoothStep(
                    0f,
                    _lightPeakIntensity,
                    progress / _lightPeakProgress
                )
            : progress < _lightEndProgress
                ? Mathf.Lerp(
                    _lightPeakIntensity,
                    0f,
                    Mathf.SmoothStep(
                        0f,
                        1f,
                        (progress - _lightPeakProgress)
                            / (_lightEndProgress - _lightPeakProgress)
                    )
                )
            : 0f;
        _flashLight.intensity = intensity;
    }

    /// <summary>
    /// Stopping with clear before playing removes particles left from an earlier run. The true
    /// arguments apply both calls to child systems as well.
    /// </summary>
    private void RestartFragments()
    {
        _fragments.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        _fragments.Play(true);
    }

    /// <summary>
    /// Lets the shader helpers work even when called before Awake.
    /// </summary>
    private void EnsurePropertyBlock()
    {
        if (_propertyBlock == null)
            _propertyBlock = new MaterialPropertyBlock();
    }

    /// <summary>
    /// Mixes the position and Time.frameCount through a sine, then wraps the result into [0, 100)
    /// with Mathf.Repeat. The same point gets different seeds in different frames but the same seed
    /// within one frame.
    /// </summary>
    private static float CreateSeed(WorldPosition2D position)
    {
        var noise = Mathf.Sin(
            position.X * 12.9898f
            + position.Y * 78.233f
            + Time.frameCount * 0.173f
        );
        return Mathf.Repeat(noise * 43758.5453f, 100f);
    }

    /// <summary>
    /// Checks the shared material itself, so a missing property fails during validation.
    /// </summary>
    private static void EnsureShaderProperty(
        Material material,
        int propertyId,
        string propertyName
    )
    {
        if (!material.HasProperty(propertyId))
            throw new InvalidOperationException(
                $"Explosion material не содержит shader property '{propertyName}'."
            );
    }

    private static void EnsurePositiveFinite(float value, string parameterName)
    {
        if (!IsFinite(value) || value <= 0f)
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Значение должно быть конечным и положительным."
            );
    }

    private static void EnsureNonNegativeFinite(float value, string parameterName)
    {
        if (!IsFinite(value) || value < 0f)
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Значение должно быть конечным и неотрицательным."
            );
    }

    /// <summary>
    /// NaN and both infinities fail; both range checks rely on this.
    /// </summary>
    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);
}
