namespace Raid.Content.Gameplay.MetaProgression
{
    /// <summary>
    /// Identifies the authored Meta Card hierarchy branches.
    /// </summary>
    public enum MetaCardBranchAuthoring
    {
        /// <summary>
        /// Explicit values are serialized; renumbering moves existing cards into other branches.
        /// </summary>
        Health = 0,
        Ranged = 1,
        Laser = 2,
        SkillCapacity = 3,
        Utility = 4
    }
}
