/*
 * Groups everything needed to define an enemy: movement tuning, stats, contact attack and the meta
 * experience it rewards. The constructor accepts only sub-definitions that report IsInitialized,
 * which rejects a default value of each, and only a non-negative reward. The struct keeps no
 * initialized flag of its own, so a default(EnemyDefinition) is never checked.
 */
using System;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Definitions
{
    public readonly struct EnemyDefinition : IEquatable<EnemyDefinition>
    {
        public EnemyDefinition(
            CreatureMovementDefinition movement,
            CreatureStatsDefinition stats,
            EnemyContactAttackDefinition contactAttack,
            int metaExperienceReward)
        {
            // An uninitialized sub-definition throws ArgumentException; only the negative reward
            // uses ArgumentOutOfRangeException.
            if (!movement.IsInitialized)
            {
                throw new ArgumentException(
                    "Movement definition должен быть инициализирован.",
                    nameof(movement));
            }

            if (!stats.IsInitialized)
            {
                throw new ArgumentException(
                    "Stats definition должен быть инициализирован.",
                    nameof(stats));
            }

            if (!contactAttack.IsInitialized)
            {
                throw new ArgumentException(
                    "Contact attack definition должен быть инициализирован.",
                    nameof(contactAttack));
            }

            // Zero is allowed and gives an enemy that rewards nothing.
            if (metaExperienceReward < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(metaExperienceReward),
                    metaExperienceReward,
                    "Meta Experience reward не может быть отрицательным.");
            }

            Movement = movement;
            Stats = stats;
            ContactAttack = contactAttack;
            MetaExperienceReward = metaExperienceReward;
        }

        public CreatureMovementDefinition Movement { get; }

        public CreatureStatsDefinition Stats { get; }

        public EnemyContactAttackDefinition ContactAttack { get; }

        public int MetaExperienceReward { get; }

        /// <summary>
        /// Two enemies are equal only if all three nested definitions match exactly, field by
        /// field, and the rewards match.
        /// </summary>
        public bool Equals(EnemyDefinition other)
        {
            return Movement.Equals(other.Movement)
                && Stats.Equals(other.Stats)
                && ContactAttack.Equals(other.ContactAttack)
                && MetaExperienceReward == other.MetaExperienceReward;
        }

        public override bool Equals(object obj)
        {
            return obj is EnemyDefinition definition && Equals(definition);
        }

        /// <summary>
        /// The reward int is XORed in directly as its own hash.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Movement.GetHashCode();
                hashCode = (hashCode * 397) ^ Stats.GetHashCode();
                hashCode = (hashCode * 397) ^ ContactAttack.GetHashCode();
                return (hashCode * 397) ^ MetaExperienceReward;
            }
        }

        public static bool operator ==(
            EnemyDefinition left,
            EnemyDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            EnemyDefinition left,
            EnemyDefinition right)
        {
            return !left.Equals(right);
        }
    }
}
