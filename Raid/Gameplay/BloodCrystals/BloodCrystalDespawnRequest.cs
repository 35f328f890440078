/*
 * Wraps a crystal id in a request that is only built from an initialized id. A default value keeps
 * the private flag false, so IsInitialized reports false even without any check by callers.
 */
using System;

namespace Raid.Gameplay.BloodCrystals
{
    public readonly struct BloodCrystalDespawnRequest
    {
        private readonly bool _isInitialized;

        public BloodCrystalDespawnRequest(BloodCrystalId id)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException("Идентификатор кристалла должен быть инициализирован.", nameof(id));
            }

            Id = id;
            _isInitialized = true;
        }

        public BloodCrystalId Id { get; }
        public bool IsInitialized => _isInitialized && Id.IsInitialized;
    }
}
