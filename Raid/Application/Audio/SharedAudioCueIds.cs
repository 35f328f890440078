namespace Raid.Application.Audio
{
    /// <summary>
    /// Cues that several screens play for the same moment, so they sound alike.
    /// </summary>
    public static class SharedAudioCueIds
    {
        public const AudioCueId RunCardSelectionOpened = AudioCueId.UiOpen;
        public const AudioCueId RunCardSelectionClosed = AudioCueId.UiClose;
        public const AudioCueId RunCardSelected = AudioCueId.UiProgression;
    }
}
