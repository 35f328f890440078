using System;
using Raid.Gameplay.Entities;

namespace Raid.Gameplay.MetaProgression
{
    /// <summary>
    /// Immutable request for applying a Meta Experience reward from one completed enemy death.
    /// </summary>
    public readonly struct EnemyMetaExperienceRewardRequest
    {
        /// <summary>
        /// Stays false in a default-created struct, so IsInitialized can tell it apart from one
        /// built through the constructor.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Creates a Meta Experience reward request for a concrete registered enemy death.
        /// </summary>
        /// <param name="enemyEntityId">Registered enemy entity identifier.</param>
        /// <param name="baseExperience">
        /// Positive reward amount copied from <c>EnemyDefinition.MetaExperienceReward</c>,
        /// or the authored baseline enemy reward before Meta modifiers are applied.
        /// </param>
        public EnemyMetaExperienceRewardRequest(EntityId enemyEntityId, int baseExperience)
        {
            // Rejects an uninitialized id so a reward always points at a registered enemy.
            if (!enemyEntityId.IsInitialized)
                throw new ArgumentException(
                    "Идентификатор врага должен быть инициализирован.",
                    nameof(enemyEntityId));

            // Zero and negative amounts are rejected; a request always grants some experience.
            if (baseExperience <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(baseExperience),
                    baseExperience,
                    "Meta Experience reward должен быть положительным.");

            EnemyEntityId = enemyEntityId;
            BaseExperience = baseExperience;
            _isInitialized = true;
        }

        /// <summary>
        /// Identifies the registered enemy whose death produced this reward.
        /// </summary>
        public EntityId EnemyEntityId { get; }

        /// <summary>
        /// Positive enemy-authored experience amount and unmodified caller input.
        /// </summary>
        public int BaseExperience { get; }

        /// <summary>
        /// True after this validated struct has been constructed and not default-created.
        /// </summary>
        public bool IsInitialized => _isInitialized && EnemyEntityId.IsInitialized && BaseExperience > 0;
    }
}
