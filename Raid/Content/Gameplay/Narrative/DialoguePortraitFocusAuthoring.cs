namespace Raid.Content.Gameplay.Narrative
{
    /// <summary>
    /// Selects which dual-portrait slot is focused by a node.
    /// </summary>
    public enum DialoguePortraitFocusAuthoring
    {
        /// <summary>
        /// Zero means no slot is focused, and it is the value a new node gets by default.
        /// </summary>
        None = 0,
        Left = 1,
        Right = 2
    }
}
