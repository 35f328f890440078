/*
 * Holds an immutable snapshot of everything the settings dialog draws: its visibility, busy and
 * permission flags, its audio values and a status message with an error flag.
 */
using Raid.Application.Settings;

namespace Raid.UI.Settings
{
    /// <summary>
    /// Визуальное состояние диалога настроек.
    /// </summary>
    public readonly struct SettingsDialogViewState
    {
        public SettingsDialogViewState(bool isVisible, bool isBusy, bool canApply, bool canWipeProgress, AudioSettings audio, string statusMessage, bool isStatusError)
        {
            IsVisible = isVisible;
            IsBusy = isBusy;
            CanApply = canApply;
            CanWipeProgress = canWipeProgress;
            Audio = audio;
            // The message is trimmed and null becomes empty, so a whitespace-only message ends up
            // hidden.
            StatusMessage = statusMessage?.Trim() ?? string.Empty;
            IsStatusError = isStatusError;
        }

        public bool IsVisible { get; }

        public bool IsBusy { get; }

        public bool CanApply { get; }

        public bool CanWipeProgress { get; }

        public AudioSettings Audio { get; }

        public string StatusMessage { get; }

        public bool IsStatusError { get; }
    }
}
