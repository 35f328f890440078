/*
 * Carries the state of one live effect instance between scenes without a reference to its
 * definition: its id, stack count, remaining time and periodic tick progress. The constructors
 * enforce the same rules that IsInitialized tests, so only a default struct value reports false,
 * and the collection relies on this to reject empty entries. The three-argument constructor sets
 * tick progress to zero, which is the only progress accepted for effects without periodic damage.
 */
using System;

namespace Raid.Gameplay.Effects
{
    public readonly struct CreatureEffectInstanceSnapshot
    {
        public CreatureEffectInstanceSnapshot(
            CreatureEffectId effectId,
            int stackCount,
            float remainingDuration)
            : this(
                effectId,
                stackCount,
                remainingDuration,
                0d)
        {
        }

        public CreatureEffectInstanceSnapshot(
            CreatureEffectId effectId,
            int stackCount,
            float remainingDuration,
            double periodicTickProgress)
        {
            if (!effectId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор эффекта должен быть инициализирован.",
                    nameof(effectId));
            }

            if (stackCount < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(stackCount),
                    stackCount,
                    "Количество стаков должно быть положительным.");
            }

            // Remaining time must be above zero, which matches CaptureSnapshot refusing expired
            // instances.
            if (!IsPositiveFinite(remainingDuration))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(remainingDuration),
                    remainingDuration,
                    "Оставшаяся длительность должна быть конечной "
                    + "и положительной.");
            }

            if (!IsNonNegativeFinite(periodicTickProgress))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(periodicTickProgress),
                    periodicTickProgress,
                    "Прогресс periodic tick должен быть конечным "
                    + "и неотрицательным.");
            }

            EffectId = effectId;
            StackCount = stackCount;
            RemainingDuration = remainingDuration;
            PeriodicTickProgress = periodicTickProgress;
        }

        public CreatureEffectId EffectId { get; }

        public int StackCount { get; }

        public float RemainingDuration { get; }

        public double PeriodicTickProgress { get; }

        /// <summary>
        /// A default value has StackCount 0 and so fails this test whatever its other fields hold.
        /// </summary>
        public bool IsInitialized =>
            EffectId.IsInitialized
            && StackCount >= 1
            && IsPositiveFinite(RemainingDuration)
            && IsNonNegativeFinite(PeriodicTickProgress);

        private static bool IsPositiveFinite(float value)
        {
            return !float.IsNaN(value)
                && !float.IsInfinity(value)
                && value > 0f;
        }

        private static bool IsNonNegativeFinite(double value)
        {
            return !double.IsNaN(value)
                && !double.IsInfinity(value)
                && value >= 0d;
        }
    }
}
