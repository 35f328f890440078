using System;
using Raid.Gameplay.Combat;

namespace Raid.Gameplay.Weapons.EnemyRanged
{
    /// <summary>
    /// Цикл дальнего оружия врага: Ready -> Preparing -> выстрел -> BetweenAttacks, а после
    /// последнего патрона магазина Reloading -> Ready. Each shot is its own attack with a new id.
    /// </summary>
    public sealed class EnemyRangedWeaponSim : IEnemyRangedWeaponCycle
    {
        /// <summary>
        /// Timers at or below this count as expired, so float residue cannot add an extra tick.
        /// </summary>
        private const float ExpirationEpsilon = 0.0001f;

        private readonly int _magazineSize;
        private readonly RangedAimCommitTiming _aimCommitTiming;
        private WeaponActionPhase _phase;
        private float _phaseDuration;
        private float _phaseRemaining;
        private int _ammoInMagazine;
        private float _activeMovementMultiplier;
        private ulong _attackSequence;
        private EnemyRangedAttackSnapshot _attackSnapshot;
        private EnemyRangedShotSnapshot _shotSnapshot;

        public EnemyRangedWeaponSim(int magazineSize, RangedAimCommitTiming aimCommitTiming)
        {
            if (magazineSize < 1)
                throw new ArgumentOutOfRangeException(nameof(magazineSize), magazineSize, "Магазин должен содержать хотя бы один выстрел.");

            _magazineSize = magazineSize;
            _aimCommitTiming = aimCommitTiming;
            // Leaves _attackSequence alone, so attack ids never repeat after a reset.
            Reset();
        }

        public EnemyRangedWeaponFrame CurrentFrame => new EnemyRangedWeaponFrame(
            _phase,
            _phaseDuration,
            _phaseRemaining,
            _magazineSize,
            _ammoInMagazine,
            _attackSnapshot,
            _shotSnapshot);

        /// <summary>
        /// The weapon slows its owner only during the wind-up of a shot.
        /// </summary>
        public float CurrentMovementMultiplier =>
            _phase == WeaponActionPhase.Preparing ? _activeMovementMultiplier : 1f;

        public EnemyRangedWeaponFrame FixedTick(EnemyRangedWeaponTickContext context)
        {
            // A shot is reported only on the step that fired it.
            _shotSnapshot = default;

            switch (_phase)
            {
                case WeaponActionPhase.Ready:
                    TryStartAttack(context);
                    break;
                case WeaponActionPhase.Preparing:
                    TickPreparing(context);
                    break;
                case WeaponActionPhase.BetweenAttacks:
                case WeaponActionPhase.Reloading:
                    _phaseRemaining = Math.Max(0f, _phaseRemaining - context.FixedDeltaTime);
                    if (_phaseRemaining <= ExpirationEpsilon)
                    {
                        if (_phase == WeaponActionPhase.Reloading)
                            _ammoInMagazine = _magazineSize;
                        EnterPhase(WeaponActionPhase.Ready, 0f);
                    }

                    break;
                default:
                    throw new InvalidOperationException("Фаза дальнего оружия врага не поддерживается.");
            }

            return CurrentFrame;
        }

        /// <summary>
        /// Drops the current attack, burst and reload progress and refills the magazine.
        /// </summary>
        public void Reset()
        {
            _ammoInMagazine = _magazineSize;
            _activeMovementMultiplier = 1f;
            _attackSnapshot = default;
            _shotSnapshot = default;
            EnterPhase(WeaponActionPhase.Ready, 0f);
        }

        private void TryStartAttack(EnemyRangedWeaponTickContext context)
        {
            if (!context.CanStartAttack
                || !context.AttackRequested
                || !context.TargetEntityId.IsInitialized
                || !context.AimDirection.IsInitialized)
            {
                return;
            }

            EnemyRangedWeaponEffectiveStats stats = context.EffectiveStats;
            var attack = new CreatureAttackPayload(
                CreatureAttackId.FromSourceChannelSequence(
                    context.OwnerEntityId,
                    CreatureAttackChannel.Ranged,
                    GetNextAttackSequence()),
                context.OwnerEntityId,
                CreatureFaction.Enemy,
                context.TargetEntityId,
                stats.Damage,
                stats.BaseKnockbackVelocity,
                hitStunDuration: stats.HitReactionDuration);
            _attackSnapshot = new EnemyRangedAttackSnapshot(
                attack,
                context.AimDirection,
                stats.MaxDistance,
                stats.ProjectileSpawnOffset,
                stats.ProjectileRadius,
                stats.ProjectileLength,
                stats.ProjectileSpeed,
                stats.ProjectileLifetime);
            _activeMovementMultiplier = stats.ActiveMovementMultiplier;

            // Without a wind-up the shot leaves on the step the attack starts.
            if (stats.PreparationDuration <= ExpirationEpsilon)
            {
                Release(context);
                return;
            }

            EnterPhase(WeaponActionPhase.Preparing, stats.PreparationDuration);
        }

        private void TickPreparing(EnemyRangedWeaponTickContext context)
        {
            // OnFire keeps tracking the target through the wind-up; without a fresh aim the last
            // one is kept.
            if (_aimCommitTiming == RangedAimCommitTiming.OnFire && context.AimDirection.IsInitialized)
            {
                _attackSnapshot = _attackSnapshot.WithAimDirection(context.AimDirection);
            }

            _phaseRemaining = Math.Max(0f, _phaseRemaining - context.FixedDeltaTime);
            if (_phaseRemaining > ExpirationEpsilon)
            {
                return;
            }

            // A release the controller no longer allows drops the attack without using a round.
            if (!context.CanReleaseAttack)
            {
                _attackSnapshot = default;
                EnterPhase(WeaponActionPhase.Ready, 0f);
                return;
            }

            Release(context);
        }

        private void Release(EnemyRangedWeaponTickContext context)
        {
            _shotSnapshot = new EnemyRangedShotSnapshot(_attackSnapshot, context.AttackOrigin);
            _attackSnapshot = default;
            _ammoInMagazine--;
            EnemyRangedWeaponEffectiveStats stats = context.EffectiveStats;
            if (_ammoInMagazine > 0)
            {
                EnterPhase(WeaponActionPhase.BetweenAttacks, stats.BetweenShotsDuration);
            }
            else
            {
                EnterPhase(WeaponActionPhase.Reloading, stats.ReloadDuration);
            }
        }

        /// <summary>
        /// A timed phase of zero length passes straight through on the next step.
        /// </summary>
        private void EnterPhase(WeaponActionPhase phase, float duration)
        {
            _phase = phase;
            _phaseDuration = duration;
            _phaseRemaining = duration;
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
