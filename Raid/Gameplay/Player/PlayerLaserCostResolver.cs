/*
 * Pays the health cost of the player's laser through CreatureRuntime, and uses stacks of a
 * configured blood effect when an effect id is set.
 */
using System;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Weapons.PlayerLaser;

namespace Raid.Gameplay.Player
{
    internal sealed class PlayerLaserCostResolver : IPlayerLaserCostResolver
    {
        private readonly CreatureRuntime _creatureRuntime;
        private readonly CreatureEffectId _bloodEffectId;

        public PlayerLaserCostResolver(
            CreatureRuntime creatureRuntime,
            CreatureEffectId bloodEffectId)
        {
            _creatureRuntime = creatureRuntime ??
                               throw new ArgumentNullException(nameof(creatureRuntime));
            _bloodEffectId = bloodEffectId;
        }

        public bool TrySpendBloodThenHealth(
            float healthCost,
            int bloodStacksForFullCost,
            float minimumRemainingHealth)
        {
            // With an uninitialized effect id, the cost is paid from health alone and
            // bloodStacksForFullCost is ignored.
            if (!_bloodEffectId.IsInitialized)
            {
                return _creatureRuntime.TrySpendHealth(
                    healthCost,
                    minimumRemainingHealth);
            }

            // Otherwise the effect id, the stack count for the full cost, the health cost and the
            // health floor go to the runtime, and its success flag is returned unchanged.
            return _creatureRuntime.TrySpendEffectStacksThenHealth(
                _bloodEffectId,
                bloodStacksForFullCost,
                healthCost,
                minimumRemainingHealth);
        }
    }
}
