/*
 * Records how one attack resolved against one target: the damage actually applied, the knockback
 * impulse, the hit reaction time, and the target's combat state before and after the hit.
 * Instances are built only from within the assembly. WithLethalProtection rewrites an applied,
 * killing hit so the target survives with a supplied live state. It recomputes the damage from the
 * two health values and clears the death flag.
 */
using System;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Combat
{
    /// <summary>
    /// Immutable result of one creature attack hit.
    /// </summary>
    public readonly struct CreatureHitResolution
    {
        /// <summary>
        /// Stores every value as given without validation, so keeping the fields consistent rests
        /// on the internal callers.
        /// </summary>
        internal CreatureHitResolution(
            CreatureAttackId attackId,
            EntityId sourceEntityId,
            EntityId targetEntityId,
            CreatureHitOutcome outcome,
            float appliedDamage,
            LinearVelocity2D velocityImpulse,
            float effectiveHitReactionDuration,
            CreatureCombatState previousCombatState,
            CreatureCombatState currentCombatState,
            bool didDie,
            bool lethalProtectionApplied = false)
        {
            AttackId = attackId;
            SourceEntityId = sourceEntityId;
            TargetEntityId = targetEntityId;
            Outcome = outcome;
            AppliedDamage = appliedDamage;
            VelocityImpulse = velocityImpulse;
            EffectiveHitReactionDuration = effectiveHitReactionDuration;
            PreviousCombatState = previousCombatState;
            CurrentCombatState = currentCombatState;
            DidDie = didDie;
            LethalProtectionApplied = lethalProtectionApplied;
        }

        public CreatureAttackId AttackId { get; }
        public EntityId SourceEntityId { get; }
        public EntityId TargetEntityId { get; }
        public CreatureHitOutcome Outcome { get; }
        public float AppliedDamage { get; }
        public LinearVelocity2D VelocityImpulse { get; }
        public float EffectiveHitReactionDuration { get; }
        public CreatureCombatState PreviousCombatState { get; }
        public CreatureCombatState CurrentCombatState { get; }
        public bool DidDie { get; }
        public bool LethalProtectionApplied { get; }
        /// <summary>
        /// Only the Applied outcome counts; every other outcome value reports false.
        /// </summary>
        public bool WasApplied => Outcome == CreatureHitOutcome.Applied;

        internal CreatureHitResolution WithLethalProtection(CreatureCombatState protectedCombatState)
        {
            // Only an applied hit that killed can be protected. Any other outcome, or a non-lethal
            // hit, throws InvalidOperationException.
            if (!WasApplied || !DidDie)
            {
                throw new InvalidOperationException("Lethal protection допускается только для применённого смертельного попадания.");
            }

            // The replacement state must be alive, so a protected result never records a death.
            if (!protectedCombatState.IsAlive)
            {
                throw new ArgumentException("Защищённое combat state должно оставаться живым.", nameof(protectedCombatState));
            }

            // The damage becomes the health actually lost against the previous state, floored at
            // 0. Going from 40 HP to a protected 1 HP gives 39, and this replaces the original
            // AppliedDamage.
            var appliedDamage = Math.Max(
                0f,
                PreviousCombatState.CurrentHealth - protectedCombatState.CurrentHealth);
            // Outcome, impulse, reaction duration and previous state are copied as they are.
            // didDie becomes false and lethalProtectionApplied becomes true.
            return new CreatureHitResolution(
                AttackId,
                SourceEntityId,
                TargetEntityId,
                Outcome,
                appliedDamage,
                VelocityImpulse,
                EffectiveHitReactionDuration,
                PreviousCombatState,
                protectedCombatState,
                didDie: false,
                lethalProtectionApplied: true);
        }
    }
}
