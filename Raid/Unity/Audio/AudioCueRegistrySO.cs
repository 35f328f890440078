/*
 * Maps each AudioCueId to its AudioCueDefinitionSO through a dictionary built lazily from the
 * serialized array. Building validates every entry and rejects null entries and repeated ids, so
 * the first TryGet after load can throw on bad data.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Audio;
using UnityEngine;

namespace Raid.Unity.Audio
{
    [CreateAssetMenu(
        fileName = "AudioCueRegistry",
        menuName = "Raid/Audio/Audio Cue Registry")]
    public sealed class AudioCueRegistrySO : ScriptableObject
    {
        [SerializeField]
        private AudioCueDefinitionSO[] _cues =
            Array.Empty<AudioCueDefinitionSO>();

        /// <summary>
        /// Null means the map is not built yet. OnEnable resets it so the next lookup rebuilds it
        /// from the current serialized array.
        /// </summary>
        private Dictionary<AudioCueId, AudioCueDefinitionSO> _cueMap;

        /// <summary>
        /// Forces a full rebuild even when a cache already exists.
        /// </summary>
        public void ValidateConfiguration()
        {
            RebuildCache();
        }

        public bool TryGet(
            AudioCueId cueId,
            out AudioCueDefinitionSO cue)
        {
            // The cache is built before the None check, so even TryGet(None) validates the whole
            // registry on first use.
            EnsureCache();

            if (cueId == AudioCueId.None)
            {
                cue = null;
                return false;
            }

            return _cueMap.TryGetValue(cueId, out cue);
        }

        private void OnEnable()
        {
            _cueMap = null;
        }

        private void EnsureCache()
        {
            if (_cueMap == null)
            {
                RebuildCache();
            }
        }

        private void RebuildCache()
        {
            // Built into a local map and assigned only at the end. An exception therefore leaves
            // the previous map, or null so the next call retries.
            var newCueMap =
                new Dictionary<AudioCueId, AudioCueDefinitionSO>();

            var cues = _cues ?? Array.Empty<AudioCueDefinitionSO>();

            for (var index = 0; index < cues.Length; index++)
            {
                var cue = cues[index];

                if (cue == null)
                {
                    throw new InvalidOperationException(
                        "AudioCueRegistrySO содержит пустую запись " +
                        $"с индексом {index}.");
                }

                cue.ValidateConfiguration();

                if (newCueMap.ContainsKey(cue.CueId))
                {
                    throw new InvalidOperationException(
                        $"Audio cue '{cue.CueId}' " +
                        "зарегистрирован повторно.");
                }

                newCueMap.Add(cue.CueId, cue);
            }

            _cueMap = newCueMap;
        }
    }
}
