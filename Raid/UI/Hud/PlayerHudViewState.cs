/*
 * Validates and packages the player's health, two weapon slot states, three effect states and two
 * laser flags into immutable value snapshots for the HUD. The constructors of PlayerHudViewState
 * and PlayerWeaponHudViewState reject non-finite or out-of-range input. PlayerHudViewState also
 * requires every nested state to be initialized, so a built snapshot is internally consistent. A
 * private flag, set only by the constructors, separates built snapshots from default values.
 * IsInitialized also re-checks the stored values, so a zeroed struct never passes as valid.
 */
using System;

namespace Raid.UI.Hud
{
    /// <summary>
    /// Готовый UI-снимок боевого состояния игрока. Здесь нет ссылок на core-состояния,
    /// UI Toolkit, Sprite или Material: HUD работает только с этими примитивами.
    /// </summary>
    public readonly struct PlayerHudViewState
    {
        /// <summary>
        /// Tolerance that lets current health exceed the maximum by float noise: 100.00005 against
        /// a maximum of 100 is accepted.
        /// </summary>
        private const float ComparisonEpsilon = 0.0001f;

        /// <summary>
        /// Stays false in default(PlayerHudViewState), which is how a zeroed struct is told apart
        /// from one built by the constructor.
        /// </summary>
        private readonly bool _isInitialized;

        public PlayerHudViewState(
            float currentHealth,
            float maximumHealth,
            PlayerWeaponHudViewState laserWeapon,
            PlayerWeaponHudViewState rangedWeapon,
            PlayerEffectHudViewState burnEffect,
            PlayerEffectHudViewState bloodEffect,
            PlayerEffectHudViewState freezeEffect,
            bool hasLaserDamageTick,
            bool isLaserBloodReady)
        {
            // Maximum is checked first because the health comparison and the later Health01
            // division both rely on it being positive and finite.
            EnsurePositiveFinite(maximumHealth, nameof(maximumHealth));
            EnsureNonNegativeFinite(currentHealth, nameof(currentHealth));
            if (currentHealth > maximumHealth + ComparisonEpsilon)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(currentHealth),
                    currentHealth,
                    "Текущее здоровье не может превышать максимальное.");
            }

            // Nested states are checked through their own IsInitialized, so a default weapon or
            // effect state cannot be wrapped into a valid snapshot.
            if (!laserWeapon.IsInitialized)
            {
                throw new ArgumentException(
                    "Laser HUD state должен быть инициализирован.",
                    nameof(laserWeapon));
            }

            if (!rangedWeapon.IsInitialized)
            {
                throw new ArgumentException(
                    "Ranged HUD state должен быть инициализирован.",
                    nameof(rangedWeapon));
            }

            if (!burnEffect.IsInitialized ||
                !bloodEffect.IsInitialized ||
                !freezeEffect.IsInitialized)
            {
                throw new ArgumentException("Effect HUD states должны быть инициализированы.");
            }

            CurrentHealth = currentHealth;
            MaximumHealth = maximumHealth;
            LaserWeapon = laserWeapon;
            RangedWeapon = rangedWeapon;
            BurnEffect = burnEffect;
            BloodEffect = bloodEffect;
            FreezeEffect = freezeEffect;
            HasLaserDamageTick = hasLaserDamageTick;
            IsLaserBloodReady = isLaserBloodReady;
            _isInitialized = true;
        }

        public float CurrentHealth { get; }
        public float MaximumHealth { get; }
        public PlayerWeaponHudViewState LaserWeapon { get; }
        public PlayerWeaponHudViewState RangedWeapon { get; }
        public PlayerEffectHudViewState BurnEffect { get; }
        public PlayerEffectHudViewState BloodEffect { get; }
        public PlayerEffectHudViewState FreezeEffect { get; }

        public bool HasLaserDamageTick { get; }

        public bool IsLaserBloodReady { get; }

        /// Нормализованное здоровье для радиального круга.
        public float Health01
        {
            get
            {
                EnsureInitialized();
                // Clamping absorbs the epsilon overshoot allowed above: 50 of 200 gives 0.25, and
                // 100.00005 of 100 gives 1. EnsureInitialized runs first, so a default snapshot
                // with maximum 0 throws instead of dividing by zero.
                return Math.Clamp(CurrentHealth / MaximumHealth, 0f, 1f);
            }
        }

        /// <summary>
        /// Recomputes the constructor's rules rather than trusting the flag alone, so it holds the
        /// same invariants the constructor enforced.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            IsNonNegativeFinite(CurrentHealth) &&
            IsPositiveFinite(MaximumHealth) &&
            CurrentHealth <= MaximumHealth + ComparisonEpsilon &&
            LaserWeapon.IsInitialized &&
            RangedWeapon.IsInitialized &&
            BurnEffect.IsInitialized &&
            BloodEffect.IsInitialized &&
            FreezeEffect.IsInitialized;

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("Player HUD state не был инициализирован.");
            }
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsPositiveFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        private static bool IsPositiveFinite(float value) => IsFinite(value) && value > 0f;

        private static bool IsNonNegativeFinite(float value) => IsFinite(value) && value >= 0f;

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// Cooldown progress, readiness and health damage multiplier for one weapon slot, with the same
    /// guard against default values.
    /// </summary>
    public readonly struct PlayerWeaponHudViewState
    {
        private readonly bool _isInitialized;

        public PlayerWeaponHudViewState(
            float cooldownRemaining01,
            bool isReady,
            float healthDamageMultiplier)
        {
            // Remaining cooldown is a 0..1 fraction; NaN and infinities are rejected explicitly
            // alongside the bounds.
            if (!IsNormalizedFinite(cooldownRemaining01))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(cooldownRemaining01),
                    cooldownRemaining01,
                    "Оставшийся cooldown должен быть конечным значением от 0 до 1.");
            }

            // The multiplier must be at least 1, so a default value with multiplier 0 also fails
            // IsInitialized.
            if (!IsDamageMultiplier(healthDamageMultiplier))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(healthDamageMultiplier),
                    healthDamageMultiplier,
                    "Множитель урона должен быть конечным и не меньше единицы.");
            }

            CooldownRemaining01 = cooldownRemaining01;
            IsReady = isReady;
            HealthDamageMultiplier = healthDamageMultiplier;
            _isInitialized = true;
        }

        public float CooldownRemaining01 { get; }
        public bool IsReady { get; }
        public float HealthDamageMultiplier { get; }

        public bool IsInitialized =>
            _isInitialized &&
            IsNormalizedFinite(CooldownRemaining01) &&
            IsDamageMultiplier(HealthDamageMultiplier);

        /// <summary>
        /// Idle slot: no cooldown left, ready, and neutral multiplier 1; a new value is built on
        /// each access.
        /// </summary>
        public static PlayerWeaponHudViewState Ready => new(0f, true, 1f);

        private static bool IsNormalizedFinite(float value)
        {
            return !float.IsNaN(value) &&
                   !float.IsInfinity(value) &&
                   value >= 0f &&
                   value <= 1f;
        }

        private static bool IsDamageMultiplier(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 1f;
        }
    }
}
