/*
 * Holds one mixer and four mixer groups for music, effects, ambience and interface sound, and
 * checks that they form a consistent routing setup. ValidateConfiguration checks the mixer first
 * and then each group in a fixed order. It throws InvalidOperationException at the first missing
 * reference or at a group that belongs to another mixer, so one call reports at most one problem.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Raid.Unity.Audio
{
    /// <summary>
    /// Unity-owned маршруты категорий в targeted AudioMixer. Параметры и persistence не входят в ответственность.
    /// </summary>
    [CreateAssetMenu(fileName = "RaidAudioMixerRouting", menuName = "Raid/Audio/Mixer Routing")]
    public sealed class AudioMixerRoutingSO : ScriptableObject
    {
        [SerializeField]
        private AudioMixer _mixer;

        [SerializeField]
        private AudioMixerGroup _musicGroup;

        [SerializeField]
        private AudioMixerGroup _sfxGroup;

        [SerializeField]
        private AudioMixerGroup _ambienceGroup;

        [SerializeField]
        private AudioMixerGroup _uiGroup;

        public AudioMixer Mixer => _mixer;

        public AudioMixerGroup MusicGroup => _musicGroup;

        public AudioMixerGroup SfxGroup => _sfxGroup;

        public AudioMixerGroup AmbienceGroup => _ambienceGroup;

        public AudioMixerGroup UiGroup => _uiGroup;

        public void ValidateConfiguration()
        {
            // The mixer is checked before the groups because ValidateGroup compares each group's
            // owner with _mixer.
            if (_mixer == null)
            {
                throw new InvalidOperationException($"{nameof(AudioMixerRoutingSO)} не содержит AudioMixer.");
            }

            ValidateGroup(_musicGroup, nameof(_musicGroup));
            ValidateGroup(_sfxGroup, nameof(_sfxGroup));
            ValidateGroup(_ambienceGroup, nameof(_ambienceGroup));
            ValidateGroup(_uiGroup, nameof(_uiGroup));
        }

        private void ValidateGroup(AudioMixerGroup group, string fieldName)
        {
            if (group == null)
            {
                throw new InvalidOperationException($"{nameof(AudioMixerRoutingSO)} не содержит группу '{fieldName}'.");
            }

            // A group taken from a different mixer asset is still non-null, so its owner is
            // compared explicitly with the configured mixer.
            if (group.audioMixer != _mixer)
            {
                throw new InvalidOperationException($"Группа '{fieldName}' принадлежит другому AudioMixer.");
            }
        }
    }
}
