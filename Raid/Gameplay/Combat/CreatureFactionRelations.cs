/*
 * Decides which combat factions may damage which, and defines the set of factions the combat types
 * accept. IsDefined is the shared membership test that CreatureAttackPayload also uses to validate
 * its source. The same file declares the hit observation type, which bundles an attack payload, a
 * target entity id and a hit direction, and rejects any of the three that is uninitialized.
 */
using System;

namespace Raid.Gameplay.Combat
{
    /// <summary>
    /// Unity-free directional damage matrix for creature combat factions.
    /// </summary>
    public static class CreatureFactionRelations
    {
        /// <summary>
        /// Direction matters. Player and Enemy each damage the other and Neutral but not their own
        /// faction, while Neutral damages all three, including Neutral. So CanDamage(Enemy, Player)
        /// is true and CanDamage(Player, Player) is false.
        /// </summary>
        public static bool CanDamage(CreatureFaction source, CreatureFaction target)
        {
            EnsureDefined(source, nameof(source));
            EnsureDefined(target, nameof(target));

            switch (source)
            {
                case CreatureFaction.Player:
                    return target == CreatureFaction.Enemy || target == CreatureFaction.Neutral;

                case CreatureFaction.Enemy:
                    return target == CreatureFaction.Player || target == CreatureFaction.Neutral;

                case CreatureFaction.Neutral:
                    return true;

                // Reached only if IsDefined accepts a faction that has no case in this switch.
                default:
                    throw new ArgumentOutOfRangeException(nameof(source), source, "Фракция существа не поддерживается.");
            }
        }

        /// <summary>
        /// Only these three values pass; any other integer cast into CreatureFaction fails.
        /// </summary>
        public static bool IsDefined(CreatureFaction faction)
        {
            return faction == CreatureFaction.Neutral ||
                faction == CreatureFaction.Player ||
                faction == CreatureFaction.Enemy;
        }

        private static void EnsureDefined(CreatureFaction faction, string parameterName)
        {
            if (!IsDefined(faction))
            {
                throw new ArgumentOutOfRangeException(parameterName, faction, "Фракция существа не поддерживается.");
            }
        }
    }

    /// <summary>
    /// Unity-free raw observation supplied by the runtime attack-hit detector.
    /// </summary>
    public readonly struct CreatureHitObservation
    {
        private readonly bool _isInitialized;

        /// <summary>
        /// Unlike the payload's own target id, the target id and the direction must both be
        /// initialized here. The payload must also report IsInitialized, so a default payload
        /// throws ArgumentException.
        /// </summary>
        public CreatureHitObservation(
            CreatureAttackPayload attack,
            Entities.EntityId targetEntityId,
            CreatureHitDirection2D hitDirection)
        {
            if (!attack.IsInitialized)
            {
                throw new ArgumentException("Payload атаки должен быть инициализирован.", nameof(attack));
            }

            if (!targetEntityId.IsInitialized)
            {
                throw new ArgumentException("Идентификатор цели должен быть инициализирован.", nameof(targetEntityId));
            }

            if (!hitDirection.IsInitialized)
            {
                throw new ArgumentException("Направление попадания должно быть инициализировано.", nameof(hitDirection));
            }

            Attack = attack;
            TargetEntityId = targetEntityId;
            HitDirection = hitDirection;
            _isInitialized = true;
        }

        public CreatureAttackPayload Attack { get; }
        public Entities.EntityId TargetEntityId { get; }
        public CreatureHitDirection2D HitDirection { get; }
        /// <summary>
        /// Rechecks all three parts as well as the flag, so default(CreatureHitObservation) reports
        /// false.
        /// </summary>
        public bool IsInitialized => _isInitialized && Attack.IsInitialized && TargetEntityId.IsInitialized && HitDirection.IsInitialized;
    }
}
