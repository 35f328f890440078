// Stand-in for UnityEngine.Audio.AudioMixer and AudioMixerGroup: a mixer asset whose exposed
// parameters (the serialized _exposedParameters names) can be set and read; SetFloat on a name that is
// not exposed returns false. A group knows its mixer.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : ScriptableObject
    {
        [SerializeField]
        private string[] _exposedParameters = Array.Empty<string>();

        private readonly Dictionary<string, float> _values = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            if (Array.IndexOf(_exposedParameters, name) < 0)
            {
                return false;
            }

            _values[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            _values.TryGetValue(name, out value);
            return Array.IndexOf(_exposedParameters, name) >= 0;
        }
    }

    public class AudioMixerGroup : ScriptableObject
    {
        [SerializeField]
        private AudioMixer _audioMixer;

        public AudioMixer audioMixer => _audioMixer;
    }
}
