/*
 * Immutable application settings that hold only the audio settings. Equality and hashing both pass
 * through to Audio, so two instances are equal exactly when their audio values match.
 */
using System;

namespace Raid.Application.Settings
{
    public sealed class AppSettings : IEquatable<AppSettings>
    {
        public AppSettings(AudioSettings audio)
        {
            Audio = audio;
        }

        /// <summary>
        /// Each read builds a fresh instance.
        /// </summary>
        public static AppSettings Default => new AppSettings(AudioSettings.Default);

        public AudioSettings Audio { get; }

        public bool Equals(AppSettings other)
        {
            return other != null && Audio.Equals(other.Audio);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AppSettings);
        }

        public override int GetHashCode()
        {
            return Audio.GetHashCode();
        }
    }
}
