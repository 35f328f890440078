namespace Raid.Application.Save
{
    /// <summary>
    /// Invariant modifier modes accepted by the persisted player effect contract.
    /// </summary>
    public enum RunPlayerStatModifierMode
    {
        Flat = 1,
        PercentAdd = 2,
        Multiplier = 3
    }
}
