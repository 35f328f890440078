// Stand-in for UnityEngine.AudioSource and AudioListener: a source plays its clip (nothing is heard)
// and counts as playing until the clip's length has passed in unscaled time at its pitch, or until
// stopped or paused; a looping source plays until stopped. The listener is a plain component.
namespace UnityEngine
{
    /// <summary>
    /// Only Linear is named; 0, the default rolloffMode in this stub, is Logarithmic in Unity,
    /// which also has Custom.
    /// </summary>
    public enum AudioRolloffMode
    {
        Linear = 1
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private bool _paused;
        private float _position;
        private float _lastReadAt;

        public AudioClip clip { get; set; }

        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public AudioRolloffMode rolloffMode { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public bool isPlaying
        {
            get
            {
                Advance();
                return _playing && !_paused;
            }
        }

        public void Play()
        {
            _playing = clip != null && isActiveAndEnabled;
            _paused = false;
            _position = 0f;
            _lastReadAt = Time.unscaledTime;
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
            _position = 0f;
        }

        public void Pause()
        {
            Advance();
            _paused = true;
        }

        public void UnPause()
        {
            _lastReadAt = Time.unscaledTime;
            _paused = false;
        }

        private void Advance()
        {
            if (!_playing || _paused)
            {
                return;
            }

            _position += (Time.unscaledTime - _lastReadAt) * Mathf.Abs(pitch);
            _lastReadAt = Time.unscaledTime;
            if (!loop && (clip == null || _position >= clip.length))
            {
                _playing = false;
            }
        }
    }

    public sealed class AudioClip : Object
    {
        private AudioClip()
        {
        }

        public float length { get; private set; }

        /// <summary>
        /// Channels, frequency and stream are not kept here, only the name and the length in
        /// seconds, so 44100 samples at 22050 Hz give 2 s.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }
}
