namespace Raid.Application.Save
{
    /// <summary>
    /// Validates a persisted card definition identifier in its target slot.
    /// </summary>
    public interface IRunPlayerCardSaveCatalog
    {
        /// <summary>
        /// A card identifier can be valid in one slot and not in another.
        /// </summary>
        bool CanEquip(string cardId, int slotIndex);
    }
}
