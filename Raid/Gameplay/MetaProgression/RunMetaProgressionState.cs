/*
 * Holds the running total of Meta Experience earned in the current run's battle phase.
 * AddExperience adds positive amounts only, Restore sets the total directly from a non-negative
 * value, and Clear sets it back to 0.
 */
using System;

namespace Raid.Gameplay.MetaProgression
{
    /// <summary>
    /// Временный счётчик Meta Experience, заработанный в текущей
    /// battle-фазе Run. Сохранение, HUD и применение итоговых модификаторов
    /// сюда не относятся.
    /// </summary>
    public sealed class RunMetaProgressionState
    {
        public long ExperienceEarnedTotal => _experienceEarnedTotal;

        public void AddExperience(long amount)
        {
            if (amount <= 0L)
                throw new ArgumentOutOfRangeException(
                    nameof(amount),
                    amount,
                    "Начисляемый Run Meta Experience должен быть " +
                    "положительным.");

            // On overflow, checked throws before the assignment, so the total keeps its old value.
            // The caller receives InvalidOperationException with the OverflowException as its
            // inner exception.
            try
            {
                _experienceEarnedTotal = checked(
                    _experienceEarnedTotal + amount);
            }
            catch (OverflowException exception)
            {
                throw new InvalidOperationException(
                    "Run Meta Experience достиг предельного значения.",
                    exception);
            }
        }

        /// <summary>
        /// Replaces the total rather than adding to it, so restoring 0 is allowed, while
        /// AddExperience refuses 0.
        /// </summary>
        public void Restore(long experienceEarnedTotal)
        {
            if (experienceEarnedTotal < 0L)
                throw new ArgumentOutOfRangeException(
                    nameof(experienceEarnedTotal),
                    experienceEarnedTotal,
                    "Run Meta Experience не может быть отрицательным.");

            _experienceEarnedTotal = experienceEarnedTotal;
        }

        public void Clear()
        {
            _experienceEarnedTotal = 0L;
        }

        private long _experienceEarnedTotal;
    }
}
