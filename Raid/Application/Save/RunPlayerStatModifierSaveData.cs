namespace Raid.Application.Save
{
    /// <summary>
    /// DTO модификатора для документа сохранения.
    /// Run-модификаторы являются исходом боя и сохраняются.
    /// </summary>
    public readonly struct RunPlayerStatModifierSaveData
    {
        /// <summary>
        /// Unchecked raw values; the stat id and mode are plain ints, so they may fall outside the
        /// known enum values.
        /// </summary>
        public RunPlayerStatModifierSaveData(
            int statId,
            int mode,
            float value)
        {
            StatId = statId;
            Mode = mode;
            Value = value;
        }

        public int StatId { get; }

        public int Mode { get; }

        public float Value { get; }
    }
}
