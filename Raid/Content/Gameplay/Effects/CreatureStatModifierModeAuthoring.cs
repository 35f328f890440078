namespace Raid.Content.Gameplay.Effects
{
    /// <summary>
    /// Enumerates the calculation scopes available to authored creature-stat
    /// modifiers.
    /// </summary>
    public enum CreatureStatModifierModeAuthoring
    {
        /// <summary>
        /// Explicit values are stored in assets; renumbering changes existing modifiers'
        /// calculation mode.
        /// </summary>
        Flat = 0,
        PercentAdd = 1,
        Multiplier = 2
    }
}
