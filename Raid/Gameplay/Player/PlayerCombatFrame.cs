using System;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Неизменяемый снимок обстоятельств текущей боевой механики игрока для одного попадания и одного кадра.
    /// </summary>
    public readonly struct PlayerCombatFrame : IEquatable<PlayerCombatFrame>
    {
        /// <summary>
        /// Set only by the validating constructor, so default(PlayerCombatFrame) and None stay
        /// uninitialised even though every other field is also zeroed.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Создаёт кадр с оружием, готовым к выстрелу.
        /// </summary>
        public PlayerCombatFrame(float rangedHealthDamageMultiplier)
            : this(rangedHealthDamageMultiplier, PlayerWeaponRecoveryState.Ready)
        {
        }

        /// <summary>
        /// Создаёт явный снимок текущей механики урона и состояния оружия.
        /// </summary>
        public PlayerCombatFrame(
            float rangedHealthDamageMultiplier,
            PlayerWeaponRecoveryState weaponRecovery)
        {
            EnsureDamageMultiplier(
                rangedHealthDamageMultiplier,
                nameof(rangedHealthDamageMultiplier));

            // A default recovery state would make the frame report IsInitialized as false even
            // though the constructor set the flag.
            if (!weaponRecovery.IsInitialized)
            {
                throw new ArgumentException(
                    "Weapon recovery должен быть инициализирован.", nameof(weaponRecovery));
            }

            RangedHealthDamageMultiplier = rangedHealthDamageMultiplier;
            WeaponRecovery = weaponRecovery;
            _isInitialized = true;
        }

        /// <summary>
        /// Кадр по умолчанию, не являющийся инициализированным.
        /// </summary>
        public static PlayerCombatFrame None => default;

        /// <summary>
        /// Множитель урона по здоровью дистанционного попадания.
        /// </summary>
        public float RangedHealthDamageMultiplier { get; }

        /// <summary>
        /// Состояние восстановления оружия после предыдущего выстрела.
        /// </summary>
        public PlayerWeaponRecoveryState WeaponRecovery { get; }

        /// <summary>
        /// Значения по умолчанию не считаются сделанным выбором механики атаки.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            IsDamageMultiplier(RangedHealthDamageMultiplier) &&
            WeaponRecovery.IsInitialized;

        /// <inheritdoc />
        public bool Equals(PlayerCombatFrame other)
        {
            // The flag is compared too, so a constructed frame never equals None. float.Equals
            // treats NaN as equal to NaN, which keeps equality reflexive.
            return RangedHealthDamageMultiplier.Equals(other.RangedHealthDamageMultiplier) &&
                   WeaponRecovery.Equals(other.WeaponRecovery) &&
                   _isInitialized.Equals(other._isInitialized);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is PlayerCombatFrame frame && Equals(frame);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Multiply-and-XOR hash over the same three fields as Equals, so equal frames hash
            // equally. Overflow wraps in C#'s default unchecked context.
            return (((RangedHealthDamageMultiplier.GetHashCode() * 397) ^
                     WeaponRecovery.GetHashCode()) * 397) ^ _isInitialized.GetHashCode();
        }

        /// <summary>
        /// Проверяет равенство кадров.
        /// </summary>
        public static bool operator ==(PlayerCombatFrame left, PlayerCombatFrame right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Проверяет неравенство кадров.
        /// </summary>
        public static bool operator !=(PlayerCombatFrame left, PlayerCombatFrame right)
        {
            return !left.Equals(right);
        }

        private static void EnsureDamageMultiplier(float value, string parameterName)
        {
            if (!IsDamageMultiplier(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Множитель урона должен быть конечным и не меньше единицы.");
            }
        }

        private static bool IsDamageMultiplier(float value)
        {
            // Accepts only finite values of at least 1, e.g. 1f or 2.5f. It rejects 0.5f, NaN and
            // infinity, so a ranged hit never lowers health damage.
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 1f;
        }
    }
}
