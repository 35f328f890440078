namespace Raid.Content.Gameplay.RunProgression
{
    /// <summary>
    /// Identifies the run role of an authored card.
    /// </summary>
    public enum RunCardTypeAuthoring
    {
        /// <summary>
        /// Explicit values are serialized in card assets; keep them stable when adding types.
        /// </summary>
        Laser = 0,
        Ranged = 1,
        Dash = 2,
        Utility = 3
    }
}
