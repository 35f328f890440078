/*
 * Checks and stores the settings of one outgoing creature attack so later hit handling can read
 * them without checking them again. Both constructors lead into the full one. It throws on an
 * uninitialized attack id, a faction that CreatureFactionRelations does not list, a negative or
 * non-finite damage, knockback or stun value, an unsupported damage policy, or a blood crystal
 * drop on an attack that is not from the player. IsInitialized repeats those checks on the stored
 * values, so a default-constructed instance, which skips the constructor, reports false.
 */
using System;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Effects;

namespace Raid.Gameplay.Combat
{
    /// <summary>
    /// Unity-free immutable description of one outgoing creature attack.
    /// </summary>
    public readonly struct CreatureAttackPayload
    {
        /// <summary>
        /// Stays false in default(CreatureAttackPayload) because only the validating constructor
        /// sets it, and IsInitialized uses it to tell a built payload from a zeroed one.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Overload for attacks with no intended target. It passes a default EntityId as
        /// intendedTargetId and forwards every other argument unchanged, so the same validation
        /// runs.
        /// </summary>
        public CreatureAttackPayload(
            CreatureAttackId attackId,
            EntityId sourceEntityId,
            CreatureFaction sourceFaction,
            float outgoingDamage,
            float baseKnockbackVelocity,
            bool isCritical = false,
            float hitStunDuration = 0f,
            BloodCrystalDropSnapshot bloodCrystalDrop = default,
            CreatureDamagePolicy damagePolicy = CreatureDamagePolicy.Standard,
            CreatureEffectDefinition appliedEffect = null)
            : this(
                attackId,
                sourceEntityId,
                sourceFaction,
                default,
                outgoingDamage,
                baseKnockbackVelocity,
                isCritical,
                hitStunDuration,
                bloodCrystalDrop,
                damagePolicy,
                appliedEffect)
        {
        }

        /// <summary>
        /// The source entity id and the intended target id are not validated. Either may be left
        /// unset, and HasSourceEntity and HasIntendedTarget report which were supplied.
        /// appliedEffect may be null.
        /// </summary>
        public CreatureAttackPayload(
            CreatureAttackId attackId,
            EntityId sourceEntityId,
            CreatureFaction sourceFaction,
            EntityId intendedTargetId,
            float outgoingDamage,
            float baseKnockbackVelocity,
            bool isCritical = false,
            float hitStunDuration = 0f,
            BloodCrystalDropSnapshot bloodCrystalDrop = default,
            CreatureDamagePolicy damagePolicy = CreatureDamagePolicy.Standard,
            CreatureEffectDefinition appliedEffect = null)
        {
            if (!attackId.IsInitialized)
            {
                throw new ArgumentException("Идентификатор атаки должен быть инициализирован.", nameof(attackId));
            }

            // Faction support comes from CreatureFactionRelations.IsDefined, so an enum value it
            // does not list is rejected here before it can reach CanDamage.
            if (!CreatureFactionRelations.IsDefined(sourceFaction))
            {
                throw new ArgumentOutOfRangeException(nameof(sourceFaction), sourceFaction, "Фракция источника атаки не поддерживается.");
            }

            // Zero is accepted for all three values. For example, outgoingDamage 0 passes, while
            // -1, NaN or positive infinity throws ArgumentOutOfRangeException naming the offending
            // parameter.
            EnsureNonNegativeFinite(outgoingDamage, nameof(outgoingDamage));
            EnsureNonNegativeFinite(baseKnockbackVelocity, nameof(baseKnockbackVelocity));
            EnsureNonNegativeFinite(hitStunDuration, nameof(hitStunDuration));
            // Only Standard and Unavoidable pass. Any other integer cast into CreatureDamagePolicy
            // throws.
            if (!IsDefinedDamagePolicy(damagePolicy))
            {
                throw new ArgumentOutOfRangeException(nameof(damagePolicy), damagePolicy, "Политика урона не поддерживается.");
            }

            // A snapshot whose IsInitialized is false passes for every faction. An initialized
            // drop is allowed only when the source faction is Player, for example a Player attack
            // with a drop passes and an Enemy attack with the same drop throws.
            if (bloodCrystalDrop.IsInitialized && sourceFaction != CreatureFaction.Player)
            {
                throw new ArgumentException("Drop кровяного кристалла допускается только для атаки игрока.", nameof(bloodCrystalDrop));
            }

            AttackId = attackId;
            SourceEntityId = sourceEntityId;
            SourceFaction = sourceFaction;
            IntendedTargetId = intendedTargetId;
            OutgoingDamage = outgoingDamage;
            BaseKnockbackVelocity = baseKnockbackVelocity;
            IsCritical = isCritical;
            HitStunDuration = hitStunDuration;
            BloodCrystalDrop = bloodCrystalDrop;
            DamagePolicy = damagePolicy;
            AppliedEffect = appliedEffect;
            _isInitialized = true;
        }

        public CreatureAttackId AttackId { get; }
        public EntityId SourceEntityId { get; }
        public CreatureFaction SourceFaction { get; }
        public EntityId IntendedTargetId { get; }
        public float OutgoingDamage { get; }
        public float BaseKnockbackVelocity { get; }
        public bool IsCritical { get; }
        public float HitStunDuration { get; }
        public BloodCrystalDropSnapshot BloodCrystalDrop { get; }
        public CreatureDamagePolicy DamagePolicy { get; }
        public CreatureEffectDefinition AppliedEffect { get; }
        /// <summary>
        /// These presence flags read the initialization of the stored id or snapshot, or the null
        /// state of the effect reference, rather than separate booleans.
        /// </summary>
        public bool HasSourceEntity => SourceEntityId.IsInitialized;
        public bool HasIntendedTarget => IntendedTargetId.IsInitialized;
        public bool HasBloodCrystalDrop => BloodCrystalDrop.IsInitialized;
        public bool HasAppliedEffect => AppliedEffect != null;
        /// <summary>
        /// Rechecks every constructor rule on the stored fields, so default(CreatureAttackPayload)
        /// reports false. SourceEntityId, IntendedTargetId and AppliedEffect are not part of this
        /// check.
        /// </summary>
        public bool IsInitialized => _isInitialized
            && AttackId.IsInitialized
            && CreatureFactionRelations.IsDefined(SourceFaction)
            && IsNonNegativeFinite(OutgoingDamage)
            && IsNonNegativeFinite(BaseKnockbackVelocity)
            && IsNonNegativeFinite(HitStunDuration)
            && IsDefinedDamagePolicy(DamagePolicy)
            && (!HasBloodCrystalDrop || SourceFaction == CreatureFaction.Player);

        /// <summary>
        /// Accepts exactly Standard and Unavoidable, the same two policies that
        /// CreatureCombatState.ApplyDamage accepts.
        /// </summary>
        private static bool IsDefinedDamagePolicy(CreatureDamagePolicy damagePolicy)
        {
            return damagePolicy == CreatureDamagePolicy.Standard ||
                damagePolicy == CreatureDamagePolicy.Unavoidable;
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Параметр атаки должен быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// NaN and both infinities fail. Every finite value from 0 upward passes, including
        /// negative zero, because -0f &gt;= 0f holds.
        /// </summary>
        private static bool IsNonNegativeFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
        }
    }
}
