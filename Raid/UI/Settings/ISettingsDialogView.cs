/*
 * Settings dialog view: it raises events for audio changes, defaults, progress wipe, apply and
 * cancel, and receives its displayed state through ApplyState.
 */
using System;
using Raid.Application.Settings;

namespace Raid.UI.Settings
{
    public interface ISettingsDialogView
    {
        event Action<AudioSettings> AudioChanged;

        event Action DefaultsRequested;

        event Action WipeProgressRequested;

        event Action ApplyRequested;

        event Action CancelRequested;

        void ApplyState(
            SettingsDialogViewState state);
    }
}
