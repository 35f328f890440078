/*
 * A serializable bundle of scene-side audio settings: a runtime root transform, a track list, SFX
 * voice pool sizes and default spatial parameters. ValidateConfiguration checks these in a fixed
 * order and throws on the first problem. The root must exist, belong to the expected scene and be
 * active in the hierarchy. The track list must validate and contain Exploring. The numbers must
 * form a valid prewarm and limit pair and a valid distance range. These numeric rules match the
 * argument checks in AudioVoicePool, so values that pass here also pass there.
 */
using System;
using Raid.Application.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Unity.Audio
{
    /// <summary>
    /// Scene-owned root, track list и bounded voice parameters.
    /// </summary>
    [Serializable]
    public sealed class SceneAudioRefs
    {
        [SerializeField]
        private Transform _runtimeRoot;

        [SerializeField]
        private AudioTrackListSO _trackList;

        [Header("SFX Voices")]
        [SerializeField, Min(0)]
        private int _sfxPrewarmCount = 16;

        /// <summary>
        /// With the defaults, 16 voices exist up front and at most 64 ever play at once.
        /// </summary>
        [SerializeField, Min(1)]
        private int _sfxHardLimit = 64;

        [Header("SFX Spatial")]
        [SerializeField, Range(0f, 1f)]
        private float _spatialBlend = 1f;

        [SerializeField, Min(0.01f)]
        private float _minimumDistance = 1f;

        [SerializeField, Min(0.01f)]
        private float _maximumDistance = 10f;

        public Transform RuntimeRoot => _runtimeRoot;

        public AudioTrackListSO TrackList => _trackList;

        public int SfxPrewarmCount => _sfxPrewarmCount;

        public int SfxHardLimit => _sfxHardLimit;

        public float SpatialBlend => _spatialBlend;

        public float MinimumDistance => _minimumDistance;

        public float MaximumDistance => _maximumDistance;

        public void ValidateConfiguration(Scene expectedScene)
        {
            // A default Scene value is not valid, so callers must pass a real loaded scene.
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException("Ожидаемая Unity-сцена должна быть валидной.", nameof(expectedScene));
            }

            if (_runtimeRoot == null)
            {
                throw new InvalidOperationException("SceneAudioRefs не содержит runtime root.");
            }

            // Any other scene fails here, including another scene loaded alongside the expected
            // one.
            if (_runtimeRoot.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException("Scene audio runtime root должен принадлежать ожидаемой Unity-сцене.");
            }

            // This is false if the root or any of its parents is inactive.
            if (!_runtimeRoot.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("Scene audio runtime root должен находиться в активной иерархии.");
            }

            if (_trackList == null)
            {
                throw new InvalidOperationException("SceneAudioRefs не содержит AudioTrackListSO.");
            }

            // Validating first builds the list's lookup and checks every cue, so Contains reads a
            // freshly built dictionary.
            _trackList.ValidateConfiguration();
            if (!_trackList.Contains(AudioTrackType.Exploring))
            {
                throw new InvalidOperationException($"Scene track list '{_trackList.name}' должен содержать {nameof(AudioTrackType.Exploring)}.");
            }

            // Min attributes only limit Inspector input, so values set any other way are checked
            // again here.
            if (_sfxPrewarmCount < 0)
            {
                throw new InvalidOperationException("SFX prewarm count не может быть отрицательным.");
            }

            // Prewarm 16 with limit 64 passes, while prewarm 20 with limit 16 throws.
            if (_sfxHardLimit <= 0 || _sfxPrewarmCount > _sfxHardLimit)
            {
                throw new InvalidOperationException("SFX hard limit должен быть положительным и не меньше prewarm.");
            }

            ValidateRange(_spatialBlend, 0f, 1f, nameof(_spatialBlend));
            ValidatePositiveFinite(_minimumDistance, nameof(_minimumDistance));
            ValidatePositiveFinite(_maximumDistance, nameof(_maximumDistance));
            if (_maximumDistance < _minimumDistance)
            {
                throw new InvalidOperationException("Максимальная дистанция SFX не может быть меньше минимальной.");
            }
        }

        /// <summary>
        /// These helpers follow the ones in AudioVoicePool but throw InvalidOperationException,
        /// because the values are configuration fields rather than method arguments.
        /// </summary>
        private static void ValidateRange(float value, float minimum, float maximum, string fieldName)
        {
            if (!IsFinite(value) || value < minimum || value > maximum)
            {
                throw new InvalidOperationException($"Поле '{fieldName}' должно находиться в диапазоне {minimum}..{maximum}.");
            }
        }

        private static void ValidatePositiveFinite(float value, string fieldName)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                throw new InvalidOperationException($"Поле '{fieldName}' должно быть положительным конечным числом.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
