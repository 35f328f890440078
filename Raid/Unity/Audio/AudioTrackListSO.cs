/*
 * Indexes cues by track type for lookup. The dictionary is built on first use by TryGet, or
 * eagerly by ValidateConfiguration, and the build validates every cue and rejects an empty list,
 * null entries and two cues of one type. OnValidate drops the dictionary after Inspector edits, so
 * the next lookup rebuilds it from the current array. Because the field is NonSerialized, it also
 * starts empty whenever the asset is loaded.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Audio;
using UnityEngine;

namespace Raid.Unity.Audio
{
    /// <summary>
    /// Статический Unity-owned каталог музыкально-звуковых cue с поиском по типу трека.
    /// </summary>
    [CreateAssetMenu(fileName = "AudioTrackList", menuName = "Raid/Audio/Track List")]
    public sealed class AudioTrackListSO : ScriptableObject
    {
        [SerializeField]
        private AudioTrackCueSO[] _cues = Array.Empty<AudioTrackCueSO>();

        [NonSerialized]
        private Dictionary<AudioTrackType, AudioTrackCueSO> _lookup;

        public int Count => _cues?.Length ?? 0;

        /// <summary>
        /// Throws the same errors a lazy build would, so callers can surface configuration problems
        /// up front instead of at the first lookup.
        /// </summary>
        public void ValidateConfiguration()
        {
            _lookup = BuildLookup();
        }

        public bool Contains(AudioTrackType type)
        {
            return TryGet(type, out _);
        }

        public bool TryGet(AudioTrackType type, out AudioTrackCueSO cue)
        {
            // None is answered before EnsureLookup, so asking for None never triggers a build or
            // its exceptions.
            if (type == AudioTrackType.None)
            {
                cue = null;
                return false;
            }

            // Contains and TryGet can therefore throw InvalidOperationException when a build is
            // needed and the array is invalid.
            EnsureLookup();
            return _lookup.TryGetValue(type, out cue);
        }

        private Dictionary<AudioTrackType, AudioTrackCueSO> BuildLookup()
        {
            AudioTrackCueSO[] cues = _cues ?? Array.Empty<AudioTrackCueSO>();
            if (cues.Length == 0)
            {
                throw new InvalidOperationException($"{nameof(AudioTrackListSO)} '{name}' не содержит track cue.");
            }

            Dictionary<AudioTrackType, AudioTrackCueSO> lookup = new(cues.Length);
            for (int index = 0; index < cues.Length; index++)
            {
                AudioTrackCueSO cue = cues[index];
                if (cue == null)
                {
                    throw new InvalidOperationException($"{nameof(AudioTrackListSO)} '{name}' содержит пустой cue с индексом {index}.");
                }

                cue.ValidateConfiguration();
                // TryAdd keeps the first cue of a type and fails on the second. For example, two
                // Battle cues at indexes 0 and 3 throw when index 3 is reached.
                if (!lookup.TryAdd(cue.Type, cue))
                {
                    throw new InvalidOperationException($"{nameof(AudioTrackListSO)} '{name}' содержит повторный тип '{cue.Type}'.");
                }
            }

            return lookup;
        }

        private void EnsureLookup()
        {
            _lookup ??= BuildLookup();
        }

        private void OnValidate()
        {
            // Clearing instead of rebuilding keeps half-edited data from throwing inside the
            // editor callback.
            _lookup = null;
        }
    }
}
