/*
 * Describes one cue: a track type, a play order, an ordered array of clips, a playlist loop flag
 * and a volume, all set in the Inspector. ValidateConfiguration rejects a cue with type None, an
 * order other than Sequential or Shuffle, an empty clip array, a null or repeated clip, or a
 * volume outside 0..1, and AudioTrackListSO calls it for every cue it indexes. GetTrack gives
 * bounds-checked access by index. UseSourceLoop tells a player when a single clip can loop on the
 * source itself.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Audio;
using UnityEngine;

namespace Raid.Unity.Audio
{
    /// <summary>
    /// Один музыкально-звуковой cue: тип трека, порядок воспроизведения, набор AudioClip,
    /// зацикливание плейлиста и громкость.
    /// </summary>
    [CreateAssetMenu(fileName = "AudioTrackCue", menuName = "Raid/Audio/Track Cue")]
    public sealed class AudioTrackCueSO : ScriptableObject
    {
        [SerializeField]
        private AudioTrackType _type;

        [SerializeField]
        private AudioTrackOrder _order;

        [SerializeField]
        private AudioClip[] _tracks = Array.Empty<AudioClip>();

        [SerializeField]
        private bool _loopPlaylist = true;

        [SerializeField, Range(0f, 1f)]
        private float _volume = 1f;

        public AudioTrackType Type => _type;

        public AudioTrackOrder Order => _order;

        public bool LoopPlaylist => _loopPlaylist;

        public float Volume => _volume;

        /// <summary>
        /// A null array counts as zero tracks instead of throwing.
        /// </summary>
        public int TrackCount => _tracks?.Length ?? 0;

        /// <summary>
        /// True only for a looping playlist of exactly one clip: loop on with 1 clip gives true,
        /// and loop on with 3 clips gives false.
        /// </summary>
        public bool UseSourceLoop => _loopPlaylist && TrackCount == 1;

        public AudioClip GetTrack(int index)
        {
            AudioClip[] tracks = _tracks ?? Array.Empty<AudioClip>();
            // With 3 clips the valid indexes are 0..2, and index 3 or -1 throws
            // ArgumentOutOfRangeException with the offending value.
            if (index < 0 || index >= tracks.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "Индекс трека находится вне допустимого диапазона.");
            }

            return tracks[index];
        }

        public void ValidateConfiguration()
        {
            if (_type == AudioTrackType.None)
            {
                throw new InvalidOperationException($"{nameof(AudioTrackCueSO)} '{name}' не содержит AudioTrackType.");
            }

            ValidateOrder(_order);

            AudioClip[] tracks = _tracks ?? Array.Empty<AudioClip>();
            if (tracks.Length == 0)
            {
                throw new InvalidOperationException($"Track cue '{name}' не содержит AudioClip.");
            }

            // The set rejects the same clip asset listed twice, wherever the two entries sit in
            // the array.
            HashSet<AudioClip> seenClips = new();
            for (int index = 0; index < tracks.Length; index++)
            {
                AudioClip clip = tracks[index];
                if (clip == null)
                {
                    throw new InvalidOperationException($"Track cue '{name}' содержит пустой AudioClip с индексом {index}.");
                }

                if (!seenClips.Add(clip))
                {
                    throw new InvalidOperationException($"Track cue '{name}' содержит повторяющийся AudioClip.");
                }
            }

            // Range only limits editing in the Inspector, so the value is checked again here. NaN
            // fails both comparisons, which is why IsFinite is tested explicitly.
            if (!IsFinite(_volume) || _volume < 0f || _volume > 1f)
            {
                throw new InvalidOperationException($"Громкость track cue '{name}' должна находиться в диапазоне 0..1.");
            }
        }

        private static void ValidateOrder(AudioTrackOrder order)
        {
            // Any value that is not listed, such as an integer cast into AudioTrackOrder, falls to
            // default and throws.
            switch (order)
            {
                case AudioTrackOrder.Sequential:
                case AudioTrackOrder.Shuffle:
                    return;
                default:
                    throw new InvalidOperationException($"Неизвестный порядок track cue '{order}'.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
