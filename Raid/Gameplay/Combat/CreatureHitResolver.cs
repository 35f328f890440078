/*
 * Resolves one observed hit on a creature into a CreatureHitResolution and packs hit records into
 * immutable per-frame snapshots. Resolve first throws on invalid arguments. It then runs a fixed
 * chain of game-level checks (target mismatch, self or friendly faction, dead target, empty
 * attack, dodge, invulnerability), and each failing check returns an unchanged-state result
 * through CreateRejected. A hit that passes is scaled by ResolveIncomingDamage, applied through
 * ApplyDamage, and paired with knockback and stun reduced by resistances. CreatureImpactEvent
 * merges an observation with its resolution, and CreatureImpactFrame.CreateSnapshot copies
 * validated events into a read-only frame.
 */
using System;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Combat
{
    /// <summary>
    /// Holds no state; dodge rolls are hashed from the attack and target ids, so replaying the same
    /// hit gives the same dodge decision.
    /// </summary>
    public static class CreatureHitResolver
    {
        // FNV-1a обеспечивает платформенно-независимое детерминированное смешение бит seed.
        private const uint FnvOffsetBasis = 0x811C9DC5u;
        private const uint FnvPrime = 0x01000193u;
        /// <summary>
        /// Scales a 24-bit integer into [0, 1); the top value 16,777,215 maps just below 1.
        /// </summary>
        private const float UInt24ToUnit = 1f / 16_777_216f;

        public static CreatureHitResolution Resolve(
            Entities.EntityId targetEntityId,
            CreatureFaction targetFaction,
            CreatureCombatState combatState,
            CreatureEffectiveStats effectiveStats,
            CreatureHitObservation feedback)
        {
            // Bad arguments throw, while the game-level mismatches further down return a rejected
            // resolution, so callers must handle both paths.
            if (!targetEntityId.IsInitialized)
            {
                throw new ArgumentException("Идентификатор цели должен быть инициализирован.", nameof(targetEntityId));
            }

            if (!CreatureFactionRelations.IsDefined(targetFaction))
            {
                throw new ArgumentOutOfRangeException(nameof(targetFaction), targetFaction, "Фракция цели не поддерживается.");
            }

            if (!combatState.IsInitialized)
            {
                throw new ArgumentException("Боевое состояние должно быть инициализировано.", nameof(combatState));
            }

            if (!effectiveStats.IsInitialized)
            {
                throw new ArgumentException("Итоговые статы должны быть инициализированы.", nameof(effectiveStats));
            }

            if (!feedback.IsInitialized)
            {
                throw new ArgumentException("Feedback попадания должен быть инициализирован.", nameof(feedback));
            }

            CreatureAttackPayload attack = feedback.Attack;
            // The observation must be addressed to this target; a mismatch becomes WrongTarget
            // rather than an exception.
            if (feedback.TargetEntityId != targetEntityId)
            {
                return CreateRejected(targetEntityId, combatState, feedback, CreatureHitOutcome.WrongTarget);
            }

            // An attack that names an intended target cannot land on any other entity.
            if (attack.HasIntendedTarget && attack.IntendedTargetId != targetEntityId)
            {
                return CreateRejected(targetEntityId, combatState, feedback, CreatureHitOutcome.WrongTarget);
            }

            // Self-hits are checked before faction relations, so they are Friendly even when the
            // factions could damage each other.
            if (attack.HasSourceEntity && attack.SourceEntityId == targetEntityId)
            {
                return CreateRejected(targetEntityId, combatState, feedback, CreatureHitOutcome.Friendly);
            }

            if (!CreatureFactionRelations.CanDamage(attack.SourceFaction, targetFaction))
            {
                return CreateRejected(targetEntityId, combatState, feedback, CreatureHitOutcome.Friendly);
            }

            if (!combatState.IsAlive)
            {
                return CreateRejected(targetEntityId, combatState, feedback, CreatureHitOutcome.DeadTarget);
            }

            // A zero-damage attack still proceeds when it carries an applied effect; only attacks
            // with neither damage nor effect become NoDamage.
            bool hasDamage = attack.OutgoingDamage > 0f;
            if (!hasDamage && !attack.HasAppliedEffect)
            {
                return CreateRejected(targetEntityId, combatState, feedback, CreatureHitOutcome.NoDamage);
            }

            // Dodge is tested before invulnerability, so an invulnerable target that wins the roll
            // reports Dodged, not Invulnerable.
            if (ShouldDodge(attack.AttackId, targetEntityId, effectiveStats.DodgeChance))
            {
                return CreateRejected(targetEntityId, combatState, feedback, CreatureHitOutcome.Dodged);
            }

            // Invulnerability blocks only damaging hits under the Standard policy; effect-only
            // hits and other damage policies pass through.
            if (hasDamage && combatState.IsInvulnerable && attack.DamagePolicy == CreatureDamagePolicy.Standard)
            {
                return CreateRejected(targetEntityId, combatState, feedback, CreatureHitOutcome.Invulnerable);
            }

            // incomingDamage can be zero, for example for an effect-only hit or a zero
            // DamageTakenMultiplier; the state is then left unchanged, but the hit still counts as
            // Applied.
            float incomingDamage = ResolveIncomingDamage(attack.OutgoingDamage, attack.AttackId, effectiveStats);
            CreatureCombatState nextState = incomingDamage > 0f
                ? combatState.ApplyDamage(incomingDamage, effectiveStats.InvulnerabilityDuration, attack.DamagePolicy)
                : combatState;

            // Resistances subtract from 1. KnockbackResistance 0.25 with BaseKnockbackVelocity 8
            // gives speed 6, and HitReactionResistance 0.5 with HitStunDuration 0.4 gives 0.2.
            float knockbackMultiplier = 1f - effectiveStats.KnockbackResistance;
            float knockbackSpeed = attack.BaseKnockbackVelocity * knockbackMultiplier;
            float reactionMultiplier = 1f - effectiveStats.HitReactionResistance;
            float stunDuration = attack.HitStunDuration * reactionMultiplier;
            // The impulse is the hit direction scaled by knockback speed; direction (1, 0) at
            // speed 6 yields (6, 0).
            var velocityImpulse = new Space.LinearVelocity2D(
                feedback.HitDirection.X * knockbackSpeed,
                feedback.HitDirection.Y * knockbackSpeed);

            // Reports the actual drop in CurrentHealth produced by ApplyDamage rather than
            // incomingDamage itself.
            float appliedDamage = combatState.CurrentHealth - nextState.CurrentHealth;
            // DidDie is true only for an alive-to-dead transition within this single hit.
            bool didDie = combatState.IsAlive && nextState.IsAlive == false;
            return new CreatureHitResolution(attack.AttackId,
                attack.SourceEntityId,
                targetEntityId,
                CreatureHitOutcome.Applied,
                appliedDamage,
                velocityImpulse,
                stunDuration,
                combatState,
                nextState,
                didDie,
                lethalProtectionApplied: false);
        }

        /// <summary>
        /// Multiplies in double precision and clamps to float.MaxValue, so large products cannot
        /// become infinity. Example: 10 outgoing damage, DamageTakenMultiplier 1.5, and a ranged
        /// channel with RangedDamageTakenMultiplier 0.5 give 7.5.
        /// </summary>
        private static float ResolveIncomingDamage(
            float outgoingDamage,
            CreatureAttackId attackId,
            CreatureEffectiveStats effectiveStats)
        {
            // Non-positive damage or a non-positive multiplier returns zero, so a negative
            // multiplier never turns a hit into healing.
            if (outgoingDamage <= 0f || effectiveStats.DamageTakenMultiplier <= 0f)
            {
                return 0f;
            }

            double damage = (double)outgoingDamage * effectiveStats.DamageTakenMultiplier;
            // The ranged multiplier applies only when the id yields a channel and that channel is
            // Ranged; otherwise only the general multiplier is used.
            if (attackId.TryGetChannel(out CreatureAttackChannel channel)
                && channel == CreatureAttackChannel.Ranged)
            {
                damage *= effectiveStats.RangedDamageTakenMultiplier;
            }

            return damage >= float.MaxValue
                ? float.MaxValue
                : (float)damage;
        }

        /// <summary>
        /// Уклонение выбирается детерминированно от стабильных key атаки и цели. Это исключает
        /// зависимость от порядка перечисления provider-а или накопления pseudo-random состояния.
        /// </summary>
        private static bool ShouldDodge(
            CreatureAttackId attackId,
            Entities.EntityId targetEntityId,
            float dodgeChance)
        {
            // Chances at or below 0 and at or above 1 skip hashing, so the extremes are exact.
            if (dodgeChance <= 0f)
            {
                return false;
            }

            if (dodgeChance >= 1f)
            {
                return true;
            }

            // One FNV-1a pass runs over the attack id value's ToByteArray bytes and then over the
            // target id's four bytes from low to high, which fixes the byte order by shifts rather
            // than by platform layout.
            uint hash = FnvOffsetBasis;
            byte[] attackIdBytes = attackId.Value.ToByteArray();
            for (int i = 0; i < attackIdBytes.Length; i++)
            {
                hash = Mix(hash, attackIdBytes[i]);
            }

            uint target = targetEntityId.Value;
            hash = Mix(hash, (byte)target);
            hash = Mix(hash, (byte)(target >> 8));
            hash = Mix(hash, (byte)(target >> 16));
            hash = Mix(hash, (byte)(target >> 24));

            // The upper 24 bits of the hash form the sample. With dodgeChance 0.25, the hit is
            // dodged when the sample falls below 0.25.
            float sample = (hash >> 8) * UInt24ToUnit;
            return sample < dodgeChance;
        }

        /// <summary>
        /// One FNV-1a step: xor in the byte, then multiply by the prime with 32-bit wraparound.
        /// </summary>
        private static uint Mix(uint hash, byte value)
        {
            return (hash ^ value) * FnvPrime;
        }

        /// <summary>
        /// A rejected result keeps the attack ids and outcome, with zero damage, zero impulse and
        /// zero reaction time. It passes the same state as both before and after, so callers see no
        /// change.
        /// </summary>
        private static CreatureHitResolution CreateRejected(
            Entities.EntityId targetEntityId,
            CreatureCombatState combatState,
            CreatureHitObservation feedback,
            CreatureHitOutcome outcome)
        {
            return new CreatureHitResolution(feedback.Attack.AttackId,
                feedback.Attack.SourceEntityId,
                targetEntityId,
                outcome,
                appliedDamage: 0f,
                default(Space.LinearVelocity2D),
                effectiveHitReactionDuration: 0f,
                combatState,
                combatState,
                didDie: false,
                lethalProtectionApplied: false);
        }
    }

    /// <summary>
    /// Combines the attack, target and direction from an observation with the damage, impulse and
    /// death result from its resolution.
    /// </summary>
    public readonly struct CreatureImpactEvent
    {
        private readonly bool _isInitialized;

        internal CreatureImpactEvent(
            CreatureHitObservation observation,
            CreatureHitResolution resolution)
        {
            AttackId = observation.Attack.AttackId;
            SourceEntityId = observation.Attack.SourceEntityId;
            TargetEntityId = observation.TargetEntityId;
            AppliedDamage = resolution.AppliedDamage;
            HitDirection = observation.HitDirection;
            VelocityImpulse = resolution.VelocityImpulse;
            IsCritical = observation.Attack.IsCritical;
            DidDie = resolution.DidDie;
            LethalProtectionApplied = resolution.LethalProtectionApplied;
            BloodCrystalDrop = observation.Attack.BloodCrystalDrop;
            _isInitialized = true;
        }

        public CreatureAttackId AttackId { get; }
        public Entities.EntityId SourceEntityId { get; }
        public Entities.EntityId TargetEntityId { get; }
        public float AppliedDamage { get; }
        public CreatureHitDirection2D HitDirection { get; }
        public Space.LinearVelocity2D VelocityImpulse { get; }
        public bool IsCritical { get; }
        public bool DidDie { get; }
        public bool LethalProtectionApplied { get; }
        public BloodCrystals.BloodCrystalDropSnapshot BloodCrystalDrop { get; }

        /// <summary>
        /// A drop exists only when the attack carried an initialized drop snapshot.
        /// </summary>
        public bool HasBloodCrystalDrop => BloodCrystalDrop.IsInitialized;

        /// <summary>
        /// A default value fails because the flag stays false; the source id is not part of this
        /// check.
        /// </summary>
        public bool IsInitialized => _isInitialized
            && AttackId.IsInitialized
            && TargetEntityId.IsInitialized
            && HitDirection.IsInitialized;
    }

    /// <summary>
    /// Read-only batch of one frame's impact events plus periodic damage. A default value has null
    /// events, and Count and GetAt throw for it.
    /// </summary>
    public readonly struct CreatureImpactFrame
    {
        /// <summary>
        /// A single shared zero-length array, so Empty allocates no new event storage.
        /// </summary>
        private static readonly CreatureImpactEvent[] EmptyEvents = Array.Empty<CreatureImpactEvent>();
        private readonly CreatureImpactEvent[] _events;

        private CreatureImpactFrame(
            CreatureImpactEvent[] events,
            float periodicDamage,
            bool didDieFromPeriodicDamage)
        {
            _events = events ?? throw new ArgumentNullException(nameof(events));
            PeriodicDamage = periodicDamage;
            DidDieFromPeriodicDamage = didDieFromPeriodicDamage;
        }

        public static CreatureImpactFrame Empty => new CreatureImpactFrame(
            EmptyEvents,
            periodicDamage: 0f,
            didDieFromPeriodicDamage: false);
        public bool IsInitialized => _events != null;
        public float PeriodicDamage { get; }
        public bool DidDieFromPeriodicDamage { get; }
        public int Count
        {
            get
            {
                EnsureInitialized();
                return _events.Length;
            }
        }

        public CreatureImpactEvent GetAt(int index)
        {
            EnsureInitialized();
            // The unsigned cast turns a negative index into a large value, so one comparison
            // rejects both negatives and indexes past the end.
            if ((uint)index >= (uint)_events.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "Индекс impact event находится за пределами frame.");
            }

            return _events[index];
        }

        internal static CreatureImpactFrame CreateSnapshot(
            System.Collections.Generic.IReadOnlyList<CreatureImpactEvent> events)
        {
            return CreateSnapshot(events, periodicDamage: 0f, didDieFromPeriodicDamage: false);
        }

        /// <summary>
        /// Validates the periodic values, then copies the list into a private array, so later
        /// changes to the caller's list do not alter the frame.
        /// </summary>
        internal static CreatureImpactFrame CreateSnapshot(
            System.Collections.Generic.IReadOnlyList<CreatureImpactEvent> events,
            float periodicDamage,
            bool didDieFromPeriodicDamage)
        {
            if (events == null)
            {
                throw new ArgumentNullException(nameof(events));
            }

            EnsureNonNegativeFinite(periodicDamage, nameof(periodicDamage));
            // A lethal periodic flag needs positive periodic damage; passing true with 0 throws.
            if (didDieFromPeriodicDamage && periodicDamage <= 0f)
            {
                throw new ArgumentException(
                    "Lethal periodic signal должен содержать положительный урон.",
                    nameof(didDieFromPeriodicDamage));
            }

            // No events and no periodic damage collapse to Empty.
            if (events.Count == 0 && periodicDamage <= 0f && !didDieFromPeriodicDamage)
            {
                return Empty;
            }

            var array = new CreatureImpactEvent[events.Count];
            for (int i = 0; i < events.Count; i++)
            {
                CreatureImpactEvent item = events[i];
                // Each event is checked while copying, so a frame never holds an uninitialized
                // event.
                if (!item.IsInitialized)
                {
                    throw new ArgumentException("Impact frame содержит неинициализированное событие.", nameof(events));
                }

                array[i] = item;
            }

            return new CreatureImpactFrame(array, periodicDamage, didDieFromPeriodicDamage);
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("Impact frame не был инициализирован.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            // NaN, either infinity and negative values all throw; zero is allowed.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
            }
        }
    }
}
