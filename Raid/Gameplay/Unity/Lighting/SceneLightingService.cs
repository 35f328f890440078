/*
 * Owns the scene's global Light2D and sets it from a default profile or from the strongest of a
 * set of overrides. Callers construct it from SceneLightingRefs, call Initialize once, call Tick
 * every frame, acquire and release overrides through handles, and Dispose at the end. Each acquire
 * or release selects the winning profile again; when the winner changes, the light either jumps to
 * it or blends over the profile's transition duration in Tick. Dispose restores the color and
 * intensity the light had before Initialize.
 */
using System;
using System.Collections.Generic;
using Raid.Unity.Lighting;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Raid.Gameplay.Unity.Lighting
{
    public sealed class SceneLightingService : IDisposable
    {
        private readonly SceneLightingRefs _refs;
        private readonly Light2D _globalLight;
        private readonly GlobalLightingProfileSO _defaultProfile;
        /// <summary>
        /// Kept in insertion order; selection scans the whole list, so an entry's position does not
        /// affect precedence.
        /// </summary>
        private readonly List<LightingOverrideEntry> _activeOverrides = new();

        private Color _authoredColor;
        private float _authoredIntensity;
        private Color _transitionStartColor;
        private float _transitionStartIntensity;
        private Color _targetColor;
        private float _targetIntensity;
        private float _transitionDuration;
        private float _transitionElapsed;
        /// <summary>
        /// Compared by reference to skip starting a transition when the winner is unchanged.
        /// </summary>
        private GlobalLightingProfileSO _activeTargetProfile;
        private int _nextOverrideId;
        /// <summary>
        /// Grows with each acquire and breaks priority ties, so the most recent override wins.
        /// </summary>
        private long _nextActivationOrder;
        private bool _hasAuthoredState;
        private bool _isTransitioning;
        private bool _isInitialized;
        private bool _isDisposed;

        public bool IsInitialized => _isInitialized && !_isDisposed;
        public GlobalLightingProfileSO DefaultProfile => _defaultProfile;

        public SceneLightingService(SceneLightingRefs refs)
        {
            _refs = refs ?? throw new ArgumentNullException(nameof(refs));
            _globalLight = refs.GlobalLight ?? throw new ArgumentException(
                "Scene lighting refs не содержит Global Light 2D.",
                nameof(refs));
            _defaultProfile = refs.DefaultProfile ?? throw new ArgumentException(
                "Scene lighting refs не содержит default lighting profile.",
                nameof(refs));
        }

        public void Initialize()
        {
            EnsureNotDisposed();

            if (_isInitialized)
            {
                throw new InvalidOperationException("SceneLightingService уже инициализирован.");
            }

            // Validation comes before any capture, so a bad setup throws with nothing changed and
            // _isInitialized still false.
            _refs.ValidateConfiguration(_globalLight.gameObject.scene);

            _authoredColor = _globalLight.color;
            _authoredIntensity = _globalLight.intensity;
            _hasAuthoredState = true;
            _activeOverrides.Clear();
            _nextOverrideId = 0;
            _nextActivationOrder = 0;
            // Set to the default first, so a later refresh with no overrides sees no change and
            // starts no transition.
            _activeTargetProfile = _defaultProfile;

            ApplyImmediate(_defaultProfile);
            _isInitialized = true;
        }

        public void Tick(float deltaTime)
        {
            EnsureInitialized();
            EnsureDeltaTime(deltaTime, nameof(deltaTime));

            // A zero delta is valid but moves nothing, so it returns before any light writes.
            if (!_isTransitioning || deltaTime <= 0f)
            {
                return;
            }

            // Clamped so normalized time never exceeds 1. Example: duration 2 and elapsed 0.5 give
            // 0.25, which SmoothStep eases to 0.15625, about 16% of the way to the target.
            _transitionElapsed = Mathf.Min(_transitionElapsed + deltaTime, _transitionDuration);

            // Transitions start only with positive durations, so this guard only keeps the
            // division defined.
            var normalizedTime = _transitionDuration <= 0f
                ? 1f
                : _transitionElapsed / _transitionDuration;
            var smoothedTime = Mathf.SmoothStep(0f, 1f, normalizedTime);

            _globalLight.color = Color.Lerp(
                _transitionStartColor,
                _targetColor,
                smoothedTime);

            _globalLight.intensity = Mathf.Lerp(
                _transitionStartIntensity,
                _targetIntensity,
                smoothedTime);

            if (_transitionElapsed < _transitionDuration)
            {
                return;
            }

            // Written exactly at the end so the light lands on the target values without
            // interpolation error.
            _globalLight.color = _targetColor;
            _globalLight.intensity = _targetIntensity;
            _isTransitioning = false;
        }

        public SceneLightingOverrideHandle AcquireOverride(
            GlobalLightingProfileSO profile,
            int priority)
        {
            EnsureInitialized();

            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            profile.ValidateConfiguration();

            // checked makes counter overflow throw instead of wrapping and reusing an id; the
            // first issued id is 1. The counters stay advanced even if the refresh below fails.
            var overrideId = checked(_nextOverrideId + 1);
            var activationOrder = checked(_nextActivationOrder + 1);
            _nextOverrideId = overrideId;
            _nextActivationOrder = activationOrder;

            var handle = new SceneLightingOverrideHandle(overrideId);
            var entry = new LightingOverrideEntry(
                handle,
                profile,
                priority,
                activationOrder);

            _activeOverrides.Add(entry);

            try
            {
                RefreshActiveTarget();
            }
            catch
            {
                // The entry just appended is last in the list, so removing the last item undoes
                // the add before rethrowing.
                _activeOverrides.RemoveAt(_activeOverrides.Count - 1);
                throw;
            }

            return handle;
        }

        public void ReleaseOverride(SceneLightingOverrideHandle handle)
        {
            EnsureInitialized();

            if (!handle.IsValid)
            {
                throw new ArgumentException(
                    "Lighting override handle должен быть валидным.",
                    nameof(handle));
            }

            // A handle that was already released is not found and throws below.
            var index = FindOverrideIndex(handle);

            if (index < 0)
            {
                throw new InvalidOperationException(
                    "Lighting override с указанным handle не зарегистрирован.");
            }

            _activeOverrides.RemoveAt(index);
            // Releasing an override that was not winning leaves the target unchanged, so no
            // transition starts.
            RefreshActiveTarget();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // Set first so repeat calls return early; afterwards Initialize, Tick, AcquireOverride
            // and ReleaseOverride all throw ObjectDisposedException.
            _isDisposed = true;
            _activeOverrides.Clear();
            _activeTargetProfile = null;

            // Authored values exist only if Initialize reached its capture step.
            if (_hasAuthoredState && _globalLight != null)
            {
                _globalLight.color = _authoredColor;
                _globalLight.intensity = _authoredIntensity;
            }

            _isTransitioning = false;
            _isInitialized = false;
            _hasAuthoredState = false;
            _nextOverrideId = 0;
            _nextActivationOrder = 0;
        }

        private void RefreshActiveTarget()
        {
            var targetProfile = SelectActiveTargetProfile();

            // Example: with a blend toward profile A in flight, acquiring a lower-priority
            // override keeps A as winner and the running blend continues untouched.
            if (ReferenceEquals(targetProfile, _activeTargetProfile))
            {
                return;
            }

            _activeTargetProfile = targetProfile;
            TransitionToProfile(targetProfile);
        }

        private GlobalLightingProfileSO SelectActiveTargetProfile()
        {
            if (_activeOverrides.Count == 0)
            {
                return _defaultProfile;
            }

            var strongestOverride = _activeOverrides[0];

            for (var index = 1; index < _activeOverrides.Count; index++)
            {
                var candidate = _activeOverrides[index];

                if (HasHigherPrecedence(candidate, strongestOverride))
                {
                    strongestOverride = candidate;
                }
            }

            return strongestOverride.Profile;
        }

        private void TransitionToProfile(GlobalLightingProfileSO profile)
        {
            profile.ValidateConfiguration();

            if (profile.TransitionDuration <= 0f)
            {
                ApplyImmediate(profile);
                return;
            }

            // Starts from the light's current values, so an interrupted transition blends on from
            // wherever it stopped instead of jumping.
            _transitionStartColor = _globalLight.color;
            _transitionStartIntensity = _globalLight.intensity;
            _targetColor = profile.Color;
            _targetIntensity = profile.Intensity;
            _transitionDuration = profile.TransitionDuration;
            _transitionElapsed = 0f;
            _isTransitioning = true;
        }

        private void ApplyImmediate(GlobalLightingProfileSO profile)
        {
            profile.ValidateConfiguration();

            _globalLight.color = profile.Color;
            _globalLight.intensity = profile.Intensity;
            // Targets are updated and any running transition is cancelled, so a later Tick cannot
            // pull the light back toward an older target.
            _targetColor = profile.Color;
            _targetIntensity = profile.Intensity;
            _transitionDuration = 0f;
            _transitionElapsed = 0f;
            _isTransitioning = false;
        }

        private int FindOverrideIndex(SceneLightingOverrideHandle handle)
        {
            for (var index = 0; index < _activeOverrides.Count; index++)
            {
                if (_activeOverrides[index].Handle == handle)
                {
                    return index;
                }
            }

            return -1;
        }

        private static bool HasHigherPrecedence(
            in LightingOverrideEntry candidate,
            in LightingOverrideEntry current)
        {
            // Higher priority wins; on equal priority the later activation wins. Example: A
            // (priority 5, order 1), B (5, 2) and C (3, 3) select B.
            if (candidate.Priority != current.Priority)
            {
                return candidate.Priority > current.Priority;
            }

            return candidate.ActivationOrder > current.ActivationOrder;
        }

        private void EnsureInitialized()
        {
            EnsureNotDisposed();

            if (!_isInitialized)
            {
                throw new InvalidOperationException("SceneLightingService не инициализирован.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(SceneLightingService));
            }
        }

        private static void EnsureDeltaTime(float deltaTime, string parameterName)
        {
            // Zero passes; NaN, infinities and negatives throw before any state changes.
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    deltaTime,
                    "Delta time должен быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// Immutable record of one override: the handle identifies it for release, while priority
        /// and activation order rank it.
        /// </summary>
        private readonly struct LightingOverrideEntry
        {
            public SceneLightingOverrideHandle Handle { get; }
            public GlobalLightingProfileSO Profile { get; }
            public int Priority { get; }
            public long ActivationOrder { get; }

            public LightingOverrideEntry(
                SceneLightingOverrideHandle handle,
                GlobalLightingProfileSO profile,
                int priority,
                long activationOrder)
            {
                Handle = handle;
                Profile = profile;
                Priority = priority;
                ActivationOrder = activationOrder;
            }
        }
    }
}
