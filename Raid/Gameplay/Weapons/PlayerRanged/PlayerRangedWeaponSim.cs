using System;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Combat;

namespace Raid.Gameplay.Weapons.PlayerRanged
{
    /// <summary>
    /// Дальнее оружие игрока: атака оплачивается здоровьем и фиксируется при старте подготовки,
    /// выстрел уходит по её окончании. Recovery after the shot is kept by the owner, which reads
    /// RecoveryDuration from the frame that fired.
    /// </summary>
    public sealed class PlayerRangedWeaponSim
    {
        /// <summary>
        /// Timers at or below this count as expired, so float residue cannot add an extra tick.
        /// </summary>
        private const float ExpirationEpsilon = 0.0001f;

        private readonly RangedAimCommitTiming _aimCommitTiming;
        private readonly IPlayerAttackCommitResolver _commitResolver;
        private readonly PlayerRangedRunCardRules _rangedRunCardRules;
        private readonly PlayerAttackRunCardRules _attackRunCardRules;
        private WeaponActionPhase _phase;
        private float _preparationDuration;
        private float _preparationRemaining;
        private float _activeMovementMultiplier;
        private ulong _attackSequence;
        private PlayerRangedAttackSnapshot _attackSnapshot;
        private PlayerRangedShotSnapshot _shotSnapshot;
        private float _shotRecoveryDuration;

        /// <summary>
        /// Run card rules are optional; without them the shot uses the weapon's own cost, damage
        /// and no follow-up.
        /// </summary>
        internal PlayerRangedWeaponSim(
            RangedAimCommitTiming aimCommitTiming,
            IPlayerAttackCommitResolver commitResolver,
            PlayerRangedRunCardRules rangedRunCardRules,
            PlayerAttackRunCardRules attackRunCardRules)
        {
            _aimCommitTiming = aimCommitTiming;
            _commitResolver = commitResolver ?? throw new ArgumentNullException(nameof(commitResolver));
            _rangedRunCardRules = rangedRunCardRules;
            _attackRunCardRules = attackRunCardRules;
            // Leaves _attackSequence alone, so attack ids never repeat after a reset.
            Reset();
        }

        public PlayerRangedWeaponFrame CurrentFrame => new PlayerRangedWeaponFrame(
            _phase,
            _preparationDuration,
            _preparationRemaining,
            _attackSnapshot,
            _shotSnapshot,
            _shotRecoveryDuration);

        public float CurrentMovementMultiplier =>
            _phase == WeaponActionPhase.Preparing ? _activeMovementMultiplier : 1f;

        public PlayerRangedWeaponFrame FixedTick(PlayerRangedWeaponTickContext context)
        {
            // A shot and its recovery are reported only on the step that fired.
            _shotSnapshot = default;
            _shotRecoveryDuration = 0f;

            if (_phase == WeaponActionPhase.Ready)
            {
                if (context.CanStartAttack && context.Input.RequestsAttack)
                {
                    CommitAttack(context);
                }
            }
            else
            {
                _preparationRemaining = Math.Max(0f, _preparationRemaining - context.FixedDeltaTime);
                if (_preparationRemaining <= ExpirationEpsilon)
                {
                    Fire(context);
                }
            }

            return CurrentFrame;
        }

        /// <summary>
        /// Drops a committed attack without firing it; its health cost stays spent.
        /// </summary>
        public void Reset()
        {
            _phase = WeaponActionPhase.Ready;
            _preparationDuration = 0f;
            _preparationRemaining = 0f;
            _activeMovementMultiplier = 1f;
            _attackSnapshot = default;
            _shotSnapshot = default;
            _shotRecoveryDuration = 0f;
        }

        private void CommitAttack(PlayerRangedWeaponTickContext context)
        {
            PlayerRangedWeaponEffectiveStats stats = context.EffectiveStats;
            float healthCost = _attackRunCardRules != null
                ? _attackRunCardRules.WeaponMetaProgressionRules.ResolveRangedHealthCost(stats.HealthCost)
                : stats.HealthCost;
            // The cost is paid here, so the damage multiplier sees the health left after it.
            float damage = _commitResolver.ResolveOutgoingDamage(
                healthCost,
                stats.Damage,
                stats.MaximumHealthDamageMultiplier);
            CreatureAttackId attackId = CreatureAttackId.FromSourceChannelSequence(
                context.OwnerEntityId,
                CreatureAttackChannel.Ranged,
                GetNextAttackSequence());
            PlayerAttackRunCardResolution resolution = _attackRunCardRules != null
                ? _attackRunCardRules.Resolve(attackId, damage)
                : new PlayerAttackRunCardResolution(damage, false);
            var attack = new CreatureAttackPayload(
                attackId,
                context.OwnerEntityId,
                CreatureFaction.Player,
                resolution.OutgoingDamage,
                stats.BaseKnockbackVelocity,
                resolution.IsCritical,
                stats.HitReactionDuration,
                BloodCrystalDropSnapshot.FromProfile(stats.BloodCrystalProfile),
                CreatureDamagePolicy.Standard,
                _rangedRunCardRules?.ResolveAppliedEffect());
            _attackSnapshot = new PlayerRangedAttackSnapshot(
                attack,
                context.AimDirection,
                stats.MaxDistance,
                stats.ProjectileSpawnOffset,
                stats.ProjectileRadius,
                stats.ProjectileLength,
                stats.ProjectileSpeed,
                stats.ProjectileLifetime);
            _activeMovementMultiplier = stats.ActiveMovementMultiplier;
            _phase = WeaponActionPhase.Preparing;
            _preparationDuration = stats.PreparationDuration;
            _preparationRemaining = stats.PreparationDuration;

            // Without a wind-up the shot leaves on the step it was committed.
            if (_preparationRemaining <= ExpirationEpsilon)
            {
                Fire(context);
            }
        }

        private void Fire(PlayerRangedWeaponTickContext context)
        {
            PlayerRangedAttackSnapshot attackSnapshot = _aimCommitTiming == RangedAimCommitTiming.OnFire
                ? _attackSnapshot.WithAimDirection(context.AimDirection)
                : _attackSnapshot;
            _shotSnapshot = new PlayerRangedShotSnapshot(
                attackSnapshot,
                context.WeaponOrigin,
                _rangedRunCardRules != null
                    ? _rangedRunCardRules.ResolveImpactFollowUp(attackSnapshot.Attack)
                    : default);
            _shotRecoveryDuration = context.EffectiveStats.RecoveryDuration;
            _phase = WeaponActionPhase.Ready;
            _preparationDuration = 0f;
            _preparationRemaining = 0f;
            _attackSnapshot = default;
        }

        private ulong GetNextAttackSequence()
        {
            if (_attackSequence == ulong.MaxValue)
            {
                throw new InvalidOperationException("Ranged attack sequence исчерпан.");
            }

            _attackSequence++;
            return _attackSequence;
        }
    }
}
