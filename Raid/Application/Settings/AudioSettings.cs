/*
 * Immutable set of four volume levels and a mute flag. The constructor clamps each volume into 0
 * to 1 and rejects NaN or infinite values, so every stored volume lies in that range. Equality
 * compares all five values exactly, and the hash combines them in the same order.
 */
using System;

namespace Raid.Application.Settings
{
    public readonly struct AudioSettings : IEquatable<AudioSettings>
    {
        public AudioSettings(
            float masterVolume,
            float musicVolume,
            float sfxVolume,
            float ambienceVolume,
            bool isMuted)
        {
            MasterVolume = NormalizeVolume(masterVolume, nameof(masterVolume));
            MusicVolume = NormalizeVolume(musicVolume, nameof(musicVolume));
            SfxVolume = NormalizeVolume(sfxVolume, nameof(sfxVolume));
            AmbienceVolume = NormalizeVolume(ambienceVolume, nameof(ambienceVolume));
            IsMuted = isMuted;
        }

        public static AudioSettings Default =>
            new AudioSettings(0.4f, 0.5f, 0.5f, 0.5f, false);

        public float MasterVolume { get; }
        public float MusicVolume { get; }
        public float SfxVolume { get; }
        public float AmbienceVolume { get; }
        public bool IsMuted { get; }

        public bool Equals(AudioSettings other)
        {
            return MasterVolume.Equals(other.MasterVolume)
                && MusicVolume.Equals(other.MusicVolume)
                && SfxVolume.Equals(other.SfxVolume)
                && AmbienceVolume.Equals(other.AmbienceVolume)
                && IsMuted == other.IsMuted;
        }

        public override bool Equals(object obj)
        {
            return obj is AudioSettings other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = MasterVolume.GetHashCode();
                // Multiplying by 397 before each XOR makes the hash depend on field order.
                // Unchecked lets the multiply wrap instead of throwing in a checked build.
                hash = (hash * 397) ^ MusicVolume.GetHashCode();
                hash = (hash * 397) ^ SfxVolume.GetHashCode();
                hash = (hash * 397) ^ AmbienceVolume.GetHashCode();
                hash = (hash * 397) ^ IsMuted.GetHashCode();
                return hash;
            }
        }

        private static float NormalizeVolume(float value, string parameterName)
        {
            // Non-finite input throws. Without this check, positive infinity would clamp to 1, and
            // NaN would fail both comparisons below and be stored.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Громкость должна быть конечным числом.");
            }

            // Finite values out of range are clamped, not rejected: for example -0.2 becomes 0 and
            // 1.5 becomes 1.
            if (value < 0f)
            {
                return 0f;
            }

            if (value > 1f)
            {
                return 1f;
            }

            return value;
        }
    }
}
