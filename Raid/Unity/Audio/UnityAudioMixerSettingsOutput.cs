/*
 * Pushes application audio settings into the exposed parameters of the routed AudioMixer,
 * converting each linear volume to decibels. Apply writes the channel parameters first and the
 * master last. Any parameter the mixer does not expose throws.
 */
using Raid.Application.Settings;
using System;
using UnityEngine;
using ApplicationAudioSettings = Raid.Application.Settings.AudioSettings;

namespace Raid.Unity.Audio
{
    public sealed class UnityAudioMixerSettingsOutput : IAudioSettingsOutput
    {
        /// <summary>
        /// These names must match the exposed parameter names in the mixer asset, or SetParameter
        /// throws.
        /// </summary>
        private const string MasterParameter = "MasterVolumeDb";
        private const string MusicParameter = "MusicVolumeDb";
        private const string SfxParameter = "SfxVolumeDb";
        private const string AmbienceParameter = "AmbienceVolumeDb";
        private const string UiParameter = "UiVolumeDb";
        private const float MinimumDecibels = -80f;
        private const float MinimumLinearVolume = 0.0001f;

        private readonly AudioMixerRoutingSO _routing;

        public UnityAudioMixerSettingsOutput(AudioMixerRoutingSO routing)
        {
            _routing = routing ?? throw new ArgumentNullException(nameof(routing));
            _routing.ValidateConfiguration();
        }

        public void Apply(ApplicationAudioSettings settings)
        {
            SetParameter(MusicParameter, ToDecibels(settings.MusicVolume));
            SetParameter(SfxParameter, ToDecibels(settings.SfxVolume));
            SetParameter(AmbienceParameter, ToDecibels(settings.AmbienceVolume));
            SetParameter(UiParameter, ToDecibels(settings.SfxVolume));
            // Muting lowers only master to -80 dB, while the channel parameters still receive
            // their own levels.
            SetParameter(
                MasterParameter,
                settings.IsMuted
                    ? MinimumDecibels
                    : ToDecibels(settings.MasterVolume));
        }

        private void SetParameter(string parameterName, float value)
        {
            // AudioMixer.SetFloat returns false when the name is not an exposed parameter, which
            // is turned into an exception here.
            if (_routing.Mixer.SetFloat(parameterName, value))
            {
                return;
            }

            throw new InvalidOperationException(
                "AudioMixer не содержит exposed parameter '" +
                parameterName + "'.");
        }

        /// <summary>
        /// For example, 0.5 gives 20 * log10(0.5), about -6.02 dB, and 1 gives 0 dB. A value of 2
        /// is clamped from +6.02 to 0. Anything at or below 0.0001, including zero and negatives,
        /// returns -80 before Log10 is called.
        /// </summary>
        private static float ToDecibels(float linearVolume)
        {
            if (linearVolume <= MinimumLinearVolume)
            {
                return MinimumDecibels;
            }

            return Mathf.Clamp(
                20f * Mathf.Log10(linearVolume),
                MinimumDecibels,
                0f);
        }
    }
}
