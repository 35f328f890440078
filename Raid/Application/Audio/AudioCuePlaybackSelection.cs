namespace Raid.Application.Audio
{
    /// <summary>
    /// Выбранный вариант cue и pitch одного воспроизведения.
    /// </summary>
    public readonly struct AudioCuePlaybackSelection
    {
        public AudioCuePlaybackSelection(int variantIndex, float pitch)
        {
            VariantIndex = variantIndex;
            Pitch = pitch;
        }

        public int VariantIndex { get; }

        public float Pitch { get; }
    }
}
