/*
 * Stores the totals of eight weapon, ability and blood-related Meta modifiers and applies them to
 * base values passed in by callers. ReplaceModifiers reads those ids from a summed set, validates
 * them all, then writes every field. Each Resolve method combines one stored value with its base.
 * Until ReplaceModifiers is first called every field is 0, so scaled values equal their base,
 * blood capacity gets no bonus and the guard cost is 0. Float results keep their fractions, while
 * blood gain and laser blood cost are rounded up to whole numbers.
 */
using System;

namespace Raid.Gameplay.MetaProgression
{
    /// <summary>
    /// Явный адаптер итоговых значений Meta-модификаторов к входам систем
    /// оружия и способностей игрока. Класс хранит только результат разрешения
    /// и не вычисляет пользовательские эффекты напрямую.
    /// </summary>
    public sealed class PlayerWeaponMetaProgressionRules
    {
        public void ReplaceModifiers(MetaProgressionModifierSet modifiers)
        {
            if (modifiers == null)
                throw new ArgumentNullException(nameof(modifiers));

            // Ids missing from the set read as 0 through GetValueOrDefault.
            float rangedHealthCostModifier = modifiers.GetValueOrDefault(
                MetaProgressionModifierId.RangedHealthCost);
            float laserDamageModifier = modifiers.GetValueOrDefault(
                MetaProgressionModifierId.LaserDamage);
            float laserHealthCostModifier = modifiers.GetValueOrDefault(
                MetaProgressionModifierId.LaserHealthCost);
            float bloodGainModifier = modifiers.GetValueOrDefault(
                MetaProgressionModifierId.BloodGain);
            float bloodCapacityModifier = modifiers.GetValueOrDefault(
                MetaProgressionModifierId.BloodCapacity);
            float laserBloodCostModifier = modifiers.GetValueOrDefault(
                MetaProgressionModifierId.LaserBloodCost);
            float dashCooldownModifier = modifiers.GetValueOrDefault(
                MetaProgressionModifierId.DashCooldown);
            float bloodGuardCost = modifiers.GetValueOrDefault(
                MetaProgressionModifierId.BloodGuardCost);

            // All eight values are checked before any field is written, so a set that fails a
            // check leaves the stored modifiers as they were.
            EnsureValidMultiplierModifier(
                rangedHealthCostModifier,
                MetaProgressionModifierId.RangedHealthCost);
            EnsureValidMultiplierModifier(
                laserDamageModifier,
                MetaProgressionModifierId.LaserDamage);
            EnsureValidMultiplierModifier(
                laserHealthCostModifier,
                MetaProgressionModifierId.LaserHealthCost);
            EnsureValidMultiplierModifier(
                bloodGainModifier,
                MetaProgressionModifierId.BloodGain);
            EnsureValidMultiplierModifier(
                laserBloodCostModifier,
                MetaProgressionModifierId.LaserBloodCost);
            EnsureValidMultiplierModifier(
                dashCooldownModifier,
                MetaProgressionModifierId.DashCooldown);
            // BloodCapacity is added to a base and BloodGuardCost is used as the cost itself, not
            // as a multiplier, so both must be non-negative whole numbers.
            EnsureNonNegativeIntegerModifier(
                bloodCapacityModifier,
                MetaProgressionModifierId.BloodCapacity);
            EnsureNonNegativeIntegerModifier(
                bloodGuardCost,
                MetaProgressionModifierId.BloodGuardCost);

            _rangedHealthCostModifier = rangedHealthCostModifier;
            _laserDamageModifier = laserDamageModifier;
            _laserHealthCostModifier = laserHealthCostModifier;
            _bloodGainModifier = bloodGainModifier;
            _bloodCapacityModifier = bloodCapacityModifier;
            _laserBloodCostModifier = laserBloodCostModifier;
            _dashCooldownModifier = dashCooldownModifier;
            // Unlike the other fields this keeps the final cost as an int; checked makes a value
            // beyond int range throw OverflowException.
            _bloodGuardCost = checked((int)bloodGuardCost);
        }

        /// <summary>
        /// A modifier m scales the base by (1 + m): a base cost of 10 with m = -0.2 gives 8.
        /// </summary>
        public float ResolveRangedHealthCost(
            float baseHealthCost)
        {
            return ResolveNonNegativeValue(
                baseHealthCost,
                _rangedHealthCostModifier,
                nameof(baseHealthCost));
        }

        public float ResolveLaserDamage(
            float baseDamage)
        {
            return ResolveNonNegativeValue(
                baseDamage,
                _laserDamageModifier,
                nameof(baseDamage));
        }

        public float ResolveLaserHealthCost(
            float baseHealthCost)
        {
            return ResolveNonNegativeValue(
                baseHealthCost,
                _laserHealthCostModifier,
                nameof(baseHealthCost));
        }

        /// <summary>
        /// Blood gain is scaled by (1 + modifier) and rounded up. A base of 0 returns 0 at once. A
        /// result at or below zero, as with a modifier of -1, also returns 0. Example: base 3 with
        /// 0.5 gives 4.5 and returns 5.
        /// </summary>
        public int ResolveBloodGain(int baseBloodGain)
        {
            if (baseBloodGain < 0)
                throw new ArgumentOutOfRangeException(
                    nameof(baseBloodGain),
                    baseBloodGain,
                    "Blood gain не может быть отрицательным.");
            if (baseBloodGain == 0)
                return 0;

            // The double product only screens out non-finite or oversized results before the final
            // calculation.
            double resolved = baseBloodGain *
                (1d + _bloodGainModifier);
            if (double.IsNaN(resolved) ||
                double.IsInfinity(resolved))
                throw new InvalidOperationException(
                    "Meta-модификатор Blood Gain сформировал " +
                    "неконечное значение.");
            if (resolved <= 0d)
                return 0;

            double ceiling = Math.Ceiling(resolved);
            if (ceiling > int.MaxValue)
                throw new InvalidOperationException(
                    "Meta-модификатор Blood Gain сформировал " +
                    "слишком большое значение.");

            // The final value uses decimal because the float modifier carries binary error when
            // held as a double. With base 10 and a modifier of 0.1f, the double product is
            // slightly above 11 and would round up to 12. (decimal)0.1f is exactly 0.1, so the
            // result is 11.
            return (int)Math.Ceiling(baseBloodGain *
                (1m + (decimal)_bloodGainModifier));
        }

        /// <summary>
        /// Adds the whole-number BloodCapacity bonus to a base of at least 1; checked makes int
        /// overflow throw.
        /// </summary>
        public int ResolveBloodCapacity(
            int baseCapacity)
        {
            if (baseCapacity < 1)
                throw new ArgumentOutOfRangeException(
                    nameof(baseCapacity),
                    baseCapacity,
                    "Базовая Blood capacity должна быть " +
                    "положительной.");

            int bonus = checked((int)_bloodCapacityModifier);
            return checked(baseCapacity + bonus);
        }

        /// <summary>
        /// Uses the same scaling and rounding as blood gain, but the result never falls below 1.
        /// Base 4 with -0.5 gives 2; with -0.9 it gives 0.4, which returns 1.
        /// </summary>
        public int ResolveLaserBloodCost(int baseBloodCost)
        {
            if (baseBloodCost < 1)
                throw new ArgumentOutOfRangeException(
                    nameof(baseBloodCost),
                    baseBloodCost,
                    "Базовая Blood-стоимость должна быть " +
                    "положительной.");

            double resolved = baseBloodCost *
                (1d + _laserBloodCostModifier);
            if (double.IsNaN(resolved) ||
                double.IsInfinity(resolved))
                throw new InvalidOperationException(
                    "Meta-модификатор Laser Blood Cost " +
                    "сформировал неконечное значение.");
            if (resolved <= 1d)
                return 1;

            double ceiling = Math.Ceiling(resolved);
            if (ceiling > int.MaxValue)
                throw new InvalidOperationException(
                    "Meta-модификатор Laser Blood Cost " +
                    "сформировал слишком большое значение.");

            // The final value uses decimal for the same reason as in ResolveBloodGain.
            return (int)Math.Ceiling(baseBloodCost *
                (1m + (decimal)_laserBloodCostModifier));
        }

        public float ResolveDashCooldown(
            float baseCooldown)
        {
            return ResolveNonNegativeValue(
                baseCooldown,
                _dashCooldownModifier,
                nameof(baseCooldown));
        }

        /// <summary>
        /// Returns the summed BloodGuardCost as is, since there is no base value to scale.
        /// </summary>
        public int ResolveBloodGuardCost()
        {
            return _bloodGuardCost;
        }

        /// <summary>
        /// Shared by the float resolvers. A negative or non-finite base throws
        /// ArgumentOutOfRangeException; an invalid multiplier or a result outside float range
        /// throws InvalidOperationException. The product is taken in double, so the float range
        /// test runs before the value is narrowed.
        /// </summary>
        private static float ResolveNonNegativeValue(
            float baseValue,
            float modifier,
            string parameterName)
        {
            EnsureNonNegativeFinite(baseValue, parameterName);

            double multiplier = 1d + modifier;
            if (double.IsNaN(multiplier) ||
                double.IsInfinity(multiplier) ||
                multiplier < 0d)
                throw new InvalidOperationException(
                    "Meta-модификатор сформировал некорректный " +
                    "multiplier.");

            double resolved = baseValue * multiplier;
            if (double.IsNaN(resolved) ||
                double.IsInfinity(resolved) ||
                resolved < 0d ||
                resolved > float.MaxValue)
                throw new InvalidOperationException(
                    "Meta-модификатор сформировал неподдерживаемое " +
                    "итоговое значение.");

            return (float)resolved;
        }

        /// <summary>
        /// Accepts any finite modifier of -1 or more, because the multiplier is 1 + modifier: -1
        /// gives a multiplier of 0, while -1.5 throws.
        /// </summary>
        private static void EnsureValidMultiplierModifier(
            float modifier,
            MetaProgressionModifierId id)
        {
            if (float.IsNaN(modifier) ||
                float.IsInfinity(modifier) ||
                1d + modifier < 0d)
                throw new InvalidOperationException(
                    $"Meta-модификатор '{id}' " +
                    "формирует отрицательный multiplier.");
        }

        private static void EnsureNonNegativeIntegerModifier(
            float modifier,
            MetaProgressionModifierId id)
        {
            if (float.IsNaN(modifier) ||
                float.IsInfinity(modifier) ||
                modifier < 0f ||
                modifier != (float)Math.Truncate(modifier))
                throw new InvalidOperationException(
                    $"Meta-модификатор '{id}' должен " +
                    "быть целым и неотрицательным.");
        }

        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0f)
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
        }

        private float _rangedHealthCostModifier;
        private float _laserDamageModifier;
        private float _laserHealthCostModifier;
        private float _bloodGainModifier;
        private float _bloodCapacityModifier;
        private float _laserBloodCostModifier;
        private float _dashCooldownModifier;
        private int _bloodGuardCost;
    }
}
