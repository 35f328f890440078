/*
 * A sound cue asset: its id, bus, playback mode, clip variants, volume, pitch, pitch jitter and
 * cooldown. ValidateConfiguration enforces the rules for these values in code, and
 * AudioCueRegistrySO runs it on every entry while building its lookup.
 */
using System;
using Raid.Application.Audio;
using UnityEngine;

namespace Raid.Unity.Audio
{
    [CreateAssetMenu(
        fileName = "AudioCue",
        menuName = "Raid/Audio/Audio Cue")]
    public sealed class AudioCueDefinitionSO : ScriptableObject
    {
        private const float MinimumPitch = 0.1f;
        private const float MaximumPitch = 3f;

        [SerializeField]
        private AudioCueId _cueId;

        [SerializeField]
        private AudioCueBus _bus = AudioCueBus.Ui;

        [SerializeField]
        private AudioCuePlaybackMode _playbackMode;

        /// <summary>
        /// VariantCount and GetVariant also treat a null array as having no variants.
        /// </summary>
        [SerializeField]
        private AudioClip[] _variants = Array.Empty<AudioClip>();

        [SerializeField]
        [Range(0f, 1f)]
        private float _volume = 1f;

        [SerializeField]
        [Range(MinimumPitch, MaximumPitch)]
        private float _basePitch = 1f;

        /// <summary>
        /// A symmetric spread around _basePitch. With base 1 and jitter 0.2 the span is 0.8..1.2,
        /// which ValidateConfiguration requires to stay within 0.1..3.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float _pitchJitter;

        [SerializeField]
        [Min(0f)]
        private float _cooldownSeconds;

        public AudioCueId CueId => _cueId;

        public AudioCueBus Bus => _bus;

        public AudioCuePlaybackMode PlaybackMode => _playbackMode;

        public int VariantCount => _variants?.Length ?? 0;

        public float Volume => _volume;

        public float BasePitch => _basePitch;

        public float PitchJitter => _pitchJitter;

        public float CooldownSeconds => _cooldownSeconds;

        /// <summary>
        /// Throws for a negative index or one at or past VariantCount, including when the array is
        /// null.
        /// </summary>
        public AudioClip GetVariant(int index)
        {
            if (_variants == null || index < 0 || index >= _variants.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс варианта cue находится вне допустимого диапазона.");
            }

            return _variants[index];
        }

        /// <summary>
        /// Range and Min attributes only constrain Inspector editing, so each limit is checked
        /// again here, and values set by other means fail.
        /// </summary>
        public void ValidateConfiguration()
        {
            if (_cueId == AudioCueId.None)
            {
                throw new InvalidOperationException(
                    "AudioCueDefinitionSO не содержит AudioCueId.");
            }

            if (_bus == AudioCueBus.None)
            {
                throw new InvalidOperationException(
                    $"Cue '{_cueId}' не содержит audio bus.");
            }

            // Rejects a serialized integer that matches no named AudioCuePlaybackMode member.
            if (!Enum.IsDefined(typeof(AudioCuePlaybackMode), _playbackMode))
            {
                throw new InvalidOperationException(
                    $"Cue '{_cueId}' содержит " +
                    $"неподдерживаемый Playback Mode '{_playbackMode}'.");
            }

            var variants = _variants ?? Array.Empty<AudioClip>();

            if (variants.Length == 0)
            {
                throw new InvalidOperationException(
                    $"Cue '{_cueId}' не содержит " +
                    "вариантов AudioClip.");
            }

            // Example: variants [A, B, A] fail at index 2 as a repeated clip, and [A, null] fails
            // at index 1 as empty.
            var uniqueClips = new System.Collections.Generic.HashSet<AudioClip>();

            for (var index = 0; index < variants.Length; index++)
            {
                var clip = variants[index];

                if (clip == null)
                {
                    throw new InvalidOperationException(
                        $"Cue '{_cueId}' содержит пустой " +
                        $"AudioClip с индексом {index}.");
                }

                if (!uniqueClips.Add(clip))
                {
                    throw new InvalidOperationException(
                        $"Cue '{_cueId}' содержит " +
                        "повторяющийся AudioClip.");
                }
            }

            ValidateRange(_volume, 0f, 1f, nameof(_volume));
            ValidateRange(
                _basePitch,
                MinimumPitch,
                MaximumPitch,
                nameof(_basePitch));
            ValidateNonNegative(_pitchJitter, nameof(_pitchJitter));
            ValidateNonNegative(_cooldownSeconds, nameof(_cooldownSeconds));

            // Both fields can pass alone and still fail together. Example: base 0.3 with jitter
            // 0.25 reaches 0.05, below 0.1, and base 2.8 with jitter 0.3 reaches 3.1, above 3.
            if (_basePitch - _pitchJitter < MinimumPitch ||
                _basePitch + _pitchJitter > MaximumPitch)
            {
                throw new InvalidOperationException(
                    $"Pitch диапазон cue '{_cueId}' " +
                    "должен оставаться внутри " +
                    $"{MinimumPitch}..{MaximumPitch}.");
            }
        }

        private static void ValidateRange(
            float value,
            float minimum,
            float maximum,
            string fieldName)
        {
            // NaN fails every comparison, so it needs its own test. In ValidateNonNegative below,
            // positive infinity would also pass the sign check without the IsInfinity test.
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < minimum ||
                value > maximum)
            {
                throw new InvalidOperationException(
                    $"Поле '{fieldName}' должно находиться " +
                    $"в диапазоне {minimum}..{maximum}.");
            }
        }

        private static void ValidateNonNegative(float value, string fieldName)
        {
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0f)
            {
                throw new InvalidOperationException(
                    $"Поле '{fieldName}' должно быть " +
                    "неотрицательным конечным числом.");
            }
        }
    }
}
