/*
 * Holds validated balance data for an enemy throwing weapon. The constructor checks the three arc
 * heights first, then builds an inner ranged definition that always commits aim on fire, and
 * finally stores the heights beside it. Most properties forward to that inner definition.
 * `IsInitialized` re-checks the same rules, so a `default` instance reports false instead of
 * throwing. Equality and hashing combine the inner definition with all three heights.
 */
using System;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Weapons.EnemyRanged;

namespace Raid.Gameplay.Weapons.EnemyThrower
{
    /// <summary>
    /// Иммутабельные баланс-данные оружия вражеского метателя.
    /// Переиспользует общие параметры ranged-оружия (урон, перезарядка, magazine) и добавляет
    /// границы высоты баллистической дуги: минимальную, предпочтительную и максимальную.
    /// <see cref="IsInitialized"/> ложится false, если прокинута любая out-of-range комбинация.
    /// </summary>
    public readonly struct EnemyThrowerWeaponDefinition : IEquatable<EnemyThrowerWeaponDefinition>
    {
        /// <summary>
        /// Composed ranged definition that owns damage, timing, magazine and projectile data; in a
        /// `default` struct it is also `default`, which `IsInitialized` relies on.
        /// </summary>
        private readonly EnemyRangedWeaponDefinition _rangedDefinition;
        private readonly float _minimumArcHeight;
        private readonly float _preferredArcHeight;
        private readonly float _maximumArcHeight;

        public EnemyThrowerWeaponDefinition(
            float baseDamage,
            float preparationDuration,
            float betweenShotsDuration,
            int magazineSize,
            float reloadDuration,
            float maxDistance,
            float projectileRadius,
            float projectileLength,
            float projectileSpeed,
            float minimumArcHeight,
            float preferredArcHeight,
            float maximumArcHeight,
            float projectileLifetime,
            float baseKnockbackVelocity,
            float hitReactionDuration,
            float activeMovementMultiplier = 1f,
            ProjectileInterceptionCapabilities interceptionCapabilities
                = ProjectileInterceptionCapabilities.None)
        {
            // Each height is checked on its own before the ordering tests, because a NaN would
            // make both `<` comparisons false and pass them unnoticed.
            EnsurePositiveFinite(minimumArcHeight, nameof(minimumArcHeight));
            EnsurePositiveFinite(preferredArcHeight, nameof(preferredArcHeight));
            EnsurePositiveFinite(maximumArcHeight, nameof(maximumArcHeight));
            // Equal heights are allowed: 2, 2, 3 passes, while 3, 2, 4 throws here for
            // `preferredArcHeight`.
            if (preferredArcHeight < minimumArcHeight)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(preferredArcHeight),
                    preferredArcHeight,
                    "Предпочтительная высота дуги не может быть меньше минимальной.");
            }

            // For example 1, 3, 2 passes the previous check but throws here for
            // `maximumArcHeight`.
            if (maximumArcHeight < preferredArcHeight)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumArcHeight),
                    maximumArcHeight,
                    "Максимальная высота дуги не может быть меньше предпочтительной.");
            }

            // Метатель всегда фиксирует прицел в момент броска (RangedAimCommitTiming.OnFire).
            _rangedDefinition = new EnemyRangedWeaponDefinition(
                baseDamage,
                preparationDuration,
                betweenShotsDuration,
                magazineSize,
                reloadDuration,
                maxDistance,
                0f,
                projectileRadius,
                projectileLength,
                projectileSpeed,
                projectileLifetime,
                baseKnockbackVelocity,
                hitReactionDuration,
                RangedAimCommitTiming.OnFire,
                activeMovementMultiplier,
                interceptionCapabilities);
            // The heights are assigned only after the inner constructor returns, so if any ranged
            // parameter is rejected there, no instance is produced.
            _minimumArcHeight = minimumArcHeight;
            _preferredArcHeight = preferredArcHeight;
            _maximumArcHeight = maximumArcHeight;
        }

        public ProjectileInterceptionCapabilities InterceptionCapabilities
            => _rangedDefinition.InterceptionCapabilities;

        public float BaseDamage => _rangedDefinition.BaseDamage;

        public float PreparationDuration => _rangedDefinition.PreparationDuration;

        public float BetweenShotsDuration => _rangedDefinition.BetweenShotsDuration;

        public int MagazineSize => _rangedDefinition.MagazineSize;

        public float ReloadDuration => _rangedDefinition.ReloadDuration;

        public float MaxDistance => _rangedDefinition.MaxDistance;

        public float ProjectileRadius => _rangedDefinition.ProjectileRadius;

        public float ProjectileLength => _rangedDefinition.ProjectileLength;

        public float ProjectileSpeed => _rangedDefinition.ProjectileSpeed;

        public float MinimumArcHeight => _minimumArcHeight;

        public float PreferredArcHeight => _preferredArcHeight;

        public float MaximumArcHeight => _maximumArcHeight;

        public float ProjectileLifetime => _rangedDefinition.ProjectileLifetime;

        public float BaseKnockbackVelocity => _rangedDefinition.BaseKnockbackVelocity;

        public float HitReactionDuration => _rangedDefinition.HitReactionDuration;

        public float ActiveMovementMultiplier => _rangedDefinition.ActiveMovementMultiplier;

        /// <summary>
        /// For `default(EnemyThrowerWeaponDefinition)` every height is 0 and fails
        /// `IsPositiveFinite`, so this is false. The `OnFire` test mirrors the timing that the
        /// constructor always passes.
        /// </summary>
        public bool IsInitialized => _rangedDefinition.IsInitialized
            && _rangedDefinition.AimCommitTiming == RangedAimCommitTiming.OnFire
            && IsPositiveFinite(_minimumArcHeight)
            && IsPositiveFinite(_preferredArcHeight)
            && IsPositiveFinite(_maximumArcHeight)
            && _minimumArcHeight <= _preferredArcHeight
            && _preferredArcHeight <= _maximumArcHeight;

        /// <summary>
        /// Exposes the composed ranged definition inside the assembly; it carries the `OnFire`
        /// timing and shared ranged values but no arc heights.
        /// </summary>
        internal EnemyRangedWeaponDefinition RangedDefinition => _rangedDefinition;

        public bool Equals(EnemyThrowerWeaponDefinition other)
        {
            // `float.Equals` treats two NaN values as equal, unlike `==`, so equality stays
            // reflexive even on unvalidated data.
            return _rangedDefinition.Equals(other._rangedDefinition)
                && _minimumArcHeight.Equals(other._minimumArcHeight)
                && _preferredArcHeight.Equals(other._preferredArcHeight)
                && _maximumArcHeight.Equals(other._maximumArcHeight);
        }

        public override bool Equals(object obj)
        {
            return obj is EnemyThrowerWeaponDefinition other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Multiply-by-397 and XOR mixing of the inner hash and the three heights; in the
            // default unchecked context an overflow wraps instead of throwing.
            return ((((_rangedDefinition.GetHashCode() * 397)
                                ^ _minimumArcHeight.GetHashCode()) * 397
                            ^ _preferredArcHeight.GetHashCode()) * 397
                        ^ _maximumArcHeight.GetHashCode());
        }

        /// <summary>
        /// Delegates to the typed `Equals`, so comparing two values does not box them.
        /// </summary>
        public static bool operator ==(
            EnemyThrowerWeaponDefinition left,
            EnemyThrowerWeaponDefinition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            EnemyThrowerWeaponDefinition left,
            EnemyThrowerWeaponDefinition right)
        {
            return !left.Equals(right);
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        /// <summary>
        /// Rejects NaN, both infinities, zero and negatives; 0.5 passes, 0 fails.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }
    }
}
