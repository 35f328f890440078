namespace Raid.Content.Gameplay.Effects
{
    /// <summary>
    /// Enumerates tracked Creature Effect stack application behaviour.
    /// </summary>
    public enum CreatureEffectStackingPolicyAuthoring
    {
        /// <summary>
        /// Explicit values persist in assets; changing them alters stacking on already authored
        /// effects.
        /// </summary>
        IgnoreNew = 0,
        RefreshDuration = 1,
        AddStacksAndRefresh = 2
    }
}
