/*
 * Runs an enemy melee swing as a timed state machine that FixedTick advances. In Ready, a swing
 * starts only when it is allowed, requested and aimed at an initialized target. StartAttack then
 * builds a payload with the next sequence id, stores the stats and snapshot, and enters Preparing,
 * or Active when preparation is too short. In any other phase, each tick subtracts the elapsed
 * time, and Advance moves to the next phase once the remaining time expires. Damage geometry
 * exists only during Active. The stats taken when a swing starts drive that whole swing.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Weapons.EnemyMelee
{
    /// <summary>
    /// Цикл ближнего оружия врага: Ready -> Preparing -> Active (взмах с геометрией урона) ->
    /// Recovering -> Ready. Phases of zero length are skipped, since a frame needs a positive
    /// duration for every timed phase.
    /// </summary>
    public sealed class EnemyMeleeWeaponSim
    {
        /// <summary>
        /// A remaining time at or below this counts as expired, and a preparation or recovery
        /// duration at or below it is treated as zero.
        /// </summary>
        private const float ExpirationEpsilon = 0.0001f;

        private WeaponActionPhase _phase = WeaponActionPhase.Ready;
        private float _phaseDuration;
        private float _phaseRemaining;
        /// <summary>
        /// Reset does not clear this counter, so each swing of this weapon gets a new sequence
        /// number; the first swing uses 1.
        /// </summary>
        private ulong _attackSequence;
        /// <summary>
        /// Stored when a swing starts; Advance and CurrentMovementMultiplier read these values, not
        /// the stats passed on later ticks.
        /// </summary>
        private EnemyMeleeWeaponEffectiveStats _stats;
        private EnemyMeleeAttackSnapshot _attackSnapshot;
        private EnemyMeleeDamageGeometry _damageGeometry;

        public EnemyMeleeWeaponFrame CurrentFrame => new EnemyMeleeWeaponFrame(
            _phase,
            _phaseDuration,
            _phaseRemaining,
            _attackSnapshot,
            _damageGeometry);

        /// <summary>
        /// The Ready and Recovering phases do not slow movement.
        /// </summary>
        public float CurrentMovementMultiplier =>
            _phase == WeaponActionPhase.Preparing ? _stats.PreparationMovementMultiplier
            : _phase == WeaponActionPhase.Active ? _stats.ActiveMovementMultiplier
            : 1f;

        /// <summary>
        /// Facing of the committed swing, which the body keeps until the swing ends.
        /// </summary>
        public bool TryGetCommittedFacing(out HorizontalFacing facing)
        {
            // The snapshot holds the facing from the start of the swing and is reset to default
            // when the weapon returns to Ready.
            facing = _attackSnapshot.Facing;
            return _attackSnapshot.IsInitialized;
        }

        /// <summary>
        /// A swing starts only with a known target; once started it runs to its end whatever the
        /// later inputs are.
        /// </summary>
        public EnemyMeleeWeaponFrame FixedTick(
            float fixedDeltaTime,
            EntityId ownerEntityId,
            EntityId targetEntityId,
            WorldPosition2D attackOrigin,
            HorizontalFacing facing,
            bool canStartAttack,
            bool attackRequested,
            EnemyMeleeWeaponEffectiveStats stats)
        {
            // On the tick a swing starts, no time is subtracted, so the first phase loses its
            // first fixedDeltaTime on the next tick.
            if (_phase == WeaponActionPhase.Ready)
            {
                if (canStartAttack && attackRequested && targetEntityId.IsInitialized)
                {
                    StartAttack(ownerEntityId, targetEntityId, facing, stats);
                }
            }
            else
            {
                // Leftover time is not carried over, and at most one phase change happens per
                // tick. Example: with 0.05 left and a delta of 0.1, Preparing ends and Active
                // starts with its full duration.
                _phaseRemaining = Math.Max(0f, _phaseRemaining - fixedDeltaTime);
                if (_phaseRemaining <= ExpirationEpsilon)
                {
                    Advance();
                }
            }

            // Progress through Active runs from 0 to 1 and is clamped to that range. Example: an
            // Active duration of 0.2 with 0.15 remaining gives 1 - 0.75 = 0.25.
            _damageGeometry = _phase == WeaponActionPhase.Active
                ? _attackSnapshot.CreateDamageGeometry(
                    attackOrigin,
                    Math.Min(1f, Math.Max(0f, 1f - _phaseRemaining / _phaseDuration)))
                : EnemyMeleeDamageGeometry.None;
            return CurrentFrame;
        }

        public void Reset()
        {
            // Clears the snapshot and geometry before returning to Ready with no time left.
            _attackSnapshot = default;
            _damageGeometry = EnemyMeleeDamageGeometry.None;
            EnterPhase(WeaponActionPhase.Ready, 0f);
        }

        private void StartAttack(
            EntityId ownerEntityId,
            EntityId targetEntityId,
            HorizontalFacing facing,
            EnemyMeleeWeaponEffectiveStats stats)
        {
            // Stops before the counter would wrap, which would repeat attack ids.
            if (_attackSequence == ulong.MaxValue)
            {
                throw new InvalidOperationException("Melee attack sequence исчерпан.");
            }

            // Incremented before use, so no attack uses sequence 0.
            _attackSequence++;
            var attack = new CreatureAttackPayload(
                CreatureAttackId.FromSourceChannelSequence(ownerEntityId, CreatureAttackChannel.Melee, _attackSequence),
                ownerEntityId,
                CreatureFaction.Enemy,
                targetEntityId,
                stats.Damage,
                stats.BaseKnockbackVelocity,
                hitStunDuration: stats.HitReactionDuration);
            _stats = stats;
            _attackSnapshot = new EnemyMeleeAttackSnapshot(attack, facing, stats.Sweep, stats.KnockbackAngleDegrees);
            // With no preparation time, the swing goes straight into Active.
            if (stats.PreparationDuration > ExpirationEpsilon)
            {
                EnterPhase(WeaponActionPhase.Preparing, stats.PreparationDuration);
                return;
            }

            EnterPhase(WeaponActionPhase.Active, stats.ActiveDuration);
        }

        /// <summary>
        /// Preparing leads to Active. Active leads to Recovering, or straight back to Ready when
        /// recovery is too short. Recovering leads to Ready.
        /// </summary>
        private void Advance()
        {
            if (_phase == WeaponActionPhase.Preparing)
            {
                EnterPhase(WeaponActionPhase.Active, _stats.ActiveDuration);
            }
            else if (_phase == WeaponActionPhase.Active && _stats.RecoveryDuration > ExpirationEpsilon)
            {
                EnterPhase(WeaponActionPhase.Recovering, _stats.RecoveryDuration);
            }
            else
            {
                Reset();
            }
        }

        /// <summary>
        /// The phase length and the time remaining start equal, which gives a progress of 0 at the
        /// start of the phase.
        /// </summary>
        private void EnterPhase(WeaponActionPhase phase, float duration)
        {
            _phase = phase;
            _phaseDuration = duration;
            _phaseRemaining = duration;
        }
    }
}
