/*
 * Drives one local Light2D from a preset, rewriting its color and intensity each tick according to
 * the preset's constant, flicker or pulse mode. InitializeSceneRuntime validates the setup,
 * captures the light's authored color and intensity, derives per-entity noise and phase offsets,
 * and applies the first state. Tick then advances elapsed time and applies the state again.
 * ResetSceneRuntime puts the captured values back and clears the initialized flag, so
 * initialization can run again afterwards.
 */
using System;
using Raid.Gameplay.Unity.SceneObjects;
using Raid.Unity.Lighting;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Raid.Gameplay.Unity.Lighting
{
    [DisallowMultipleComponent]
    public sealed class SceneLightRuntime2D : SceneGameplayObject2D, ISceneRuntimeInitializable, ISceneRuntimeTickable
    {
        /// <summary>
        /// Pulse phase and frequency are counted in cycles, so the sine argument is scaled by this
        /// to get radians.
        /// </summary>
        private const float FullCircleRadians = Mathf.PI * 2f;

        [SerializeField] private Light2D _light;
        [SerializeField] private SceneLightPresetSO _preset;

        private Color _authoredColor;
        private float _authoredIntensity;
        private float _elapsedTime;
        private float _noiseOffset;
        private float _pulsePhase01;
        private bool _isSceneRuntimeInitialized;

        public bool IsSceneRuntimeInitialized => _isSceneRuntimeInitialized;

        public void InitializeSceneRuntime()
        {
            if (_isSceneRuntimeInitialized)
            {
                throw new InvalidOperationException("SceneLightRuntime2D уже runtime-инициализирован.");
            }

            ValidateConfiguration(gameObject.scene);

            // Captured after validation so ResetSceneRuntime can restore the values the light had
            // before the preset took over.
            _authoredColor = _light.color;
            _authoredIntensity = _light.intensity;
            _elapsedTime = 0f;
            InitializePhaseOffsets();

            _isSceneRuntimeInitialized = true;
            ApplyLightState();
        }

        public void Tick(float deltaTime)
        {
            EnsureSceneRuntimeInitialized();

            _elapsedTime += deltaTime;
            ApplyLightState();
        }

        public void ResetSceneRuntime()
        {
            if (!_isSceneRuntimeInitialized)
            {
                return;
            }

            // The light may already be gone at teardown; the flag is still cleared below, so a
            // later InitializeSceneRuntime is allowed.
            if (_light != null)
            {
                _light.color = _authoredColor;
                _light.intensity = _authoredIntensity;
            }

            _elapsedTime = 0f;
            _isSceneRuntimeInitialized = false;
        }

        protected override void ValidateSceneObjectConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_light == null)
            {
                throw new InvalidOperationException("SceneLightRuntime2D не содержит ссылку на Light2D.");
            }

            if (_preset == null)
            {
                throw new InvalidOperationException("SceneLightRuntime2D не содержит light preset.");
            }

            if (_light.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException("Light2D должен принадлежать той же Unity-сцене, что и scene light runtime.");
            }

            if (_light.transform != transform && !_light.transform.IsChildOf(transform))
            {
                throw new InvalidOperationException("Light2D должен находиться на scene light runtime или в его дочерней иерархии.");
            }

            if (!_light.enabled || !_light.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("Light2D должен быть включён и находиться в активной иерархии.");
            }

            // The scene's global Light2D is driven by SceneLightingService instead.
            if (_light.lightType == Light2D.LightType.Global)
            {
                throw new InvalidOperationException("SceneLightRuntime2D предназначен только для локальных Light2D.");
            }

            _preset.ValidateConfiguration();
        }

        private void ApplyLightState()
        {
            // The preset color replaces the authored color outright; only intensity is animated.
            _light.color = _preset.Color;

            var intensityMultiplier = EvaluateIntensityMultiplier();
            // Clamped because an amplitude above 1 can push the multiplier below zero, e.g.
            // amplitude 1.5 at a sine of -1 gives 1 - 1.5 = -0.5, so intensity becomes 0.
            _light.intensity = Mathf.Max(0f, _preset.Intensity * intensityMultiplier);
        }

        private float EvaluateIntensityMultiplier()
        {
            return _preset.AnimationMode switch
            {
                SceneLightAnimationMode.Constant => 1f,
                SceneLightAnimationMode.Flicker => EvaluateFlickerMultiplier(),
                SceneLightAnimationMode.Pulse => EvaluatePulseMultiplier(),
                _ => throw new ArgumentOutOfRangeException(nameof(_preset.AnimationMode), _preset.AnimationMode, "Неизвестный режим динамики света.")
            };
        }

        private float EvaluateFlickerMultiplier()
        {
            var noise = Mathf.PerlinNoise(_noiseOffset, _elapsedTime * _preset.FlickerFrequency);
            // Maps noise from about 0..1 to about -1..1 so the flicker swings both ways; e.g.
            // noise 0.25 with amplitude 0.4 gives 1 + (-0.5 × 0.4) = 0.8.
            var centeredNoise = (noise * 2f) - 1f;
            return 1f + (centeredNoise * _preset.FlickerAmplitude);
        }

        private float EvaluatePulseMultiplier()
        {
            // Example: phase 0.25 at elapsed 0 gives sin(0.5π) = 1, so the multiplier is 1 +
            // amplitude; with frequency 2 the wave repeats every 0.5 seconds.
            var wave = Mathf.Sin((_pulsePhase01 + (_elapsedTime * _preset.PulseFrequency)) * FullCircleRadians);
            return 1f + (wave * _preset.PulseAmplitude);
        }

        private void InitializePhaseOffsets()
        {
            // Unchecked so multiplication overflow wraps instead of throwing; the seed depends
            // only on the entity id's hash, so lights sharing a preset still start at different
            // points.
            var seed = unchecked((GetEntityId().GetHashCode() ^ (int)0xA3C59AC3) * (int)0x9E3779B9);
            seed ^= (int)((uint)seed >> 16);

            // The low 24 bits over their maximum give a value in 0..1 that a float holds exactly,
            // putting the noise offset in 17..529.
            _noiseOffset = 17f + ((float)(seed & 0x00FFFFFF) / 0x00FFFFFF) * 512f;

            seed = unchecked(seed * (int)0x85EBCA77);
            // A further mix of the same seed gives a pulse phase in 0..1 that differs from the
            // noise offset's bits.
            _pulsePhase01 = (float)((seed ^ (int)((uint)seed >> 13)) & 0x00FFFFFF) / 0x00FFFFFF;
        }

        private void EnsureSceneRuntimeInitialized()
        {
            if (!_isSceneRuntimeInitialized)
            {
                throw new InvalidOperationException("SceneLightRuntime2D не runtime-инициализирован.");
            }
        }
    }
}
