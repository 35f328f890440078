/*
 * Records that a given entity was found by a spatial query over a crystal, carrying only the two
 * ids. The constructor rejects uninitialized ids. IsInitialized re-checks the flag and both ids,
 * so a default value reads as uninitialized.
 */
using System;

namespace Raid.Gameplay.BloodCrystals
{
    /// <summary>
    /// Observation-only факт, что live mobile объект входил в пространственный запрос.
    /// </summary>
    public readonly struct BloodCrystalPickupObservation
    {
        private readonly bool _isInitialized;

        public BloodCrystalPickupObservation(
            BloodCrystalId crystalId,
            Raid.Gameplay.Entities.EntityId pickerEntityId)
        {
            if (!crystalId.IsInitialized)
            {
                throw new ArgumentException("Идентификатор кристалла должен быть инициализирован.", nameof(crystalId));
            }

            if (!pickerEntityId.IsInitialized)
            {
                throw new ArgumentException("Идентификатор получателя должен быть инициализирован.", nameof(pickerEntityId));
            }

            CrystalId = crystalId;
            PickerEntityId = pickerEntityId;
            _isInitialized = true;
        }

        public BloodCrystalId CrystalId { get; }
        public Raid.Gameplay.Entities.EntityId PickerEntityId { get; }
        public bool IsInitialized => _isInitialized
            && CrystalId.IsInitialized
            && PickerEntityId.IsInitialized;
    }
}
