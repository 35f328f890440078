/*
 * Describes active player effects for run saves in three forms. RunPlayerEffectSaveData is an
 * unchecked holder keyed by a string id. RunPlayerEffectSaveDefinitionInfo carries the validated
 * limits of an effect definition. RunPlayerEffectSaveDocument is a validated saved effect keyed by
 * a non-empty Guid, with a flag that tells real instances from default values. The shorter
 * constructors default tick progress to 0 or, for the definition info, leave periodic damage off.
 */
using System;

namespace Raid.Application.Save
{
    public readonly struct RunPlayerEffectSaveData
    {
        /// <summary>
        /// Tick progress defaults to 0.
        /// </summary>
        public RunPlayerEffectSaveData(string effectId, int stackCount, float remainingDuration)
            : this(effectId, stackCount, remainingDuration, 0d)
        {
        }

        public RunPlayerEffectSaveData(
            string effectId,
            int stackCount,
            float remainingDuration,
            double periodicTickProgress)
        {
            // Nothing is validated here: a null or empty id and any numbers are accepted.
            EffectId = effectId;
            StackCount = stackCount;
            RemainingDuration = remainingDuration;
            PeriodicTickProgress = periodicTickProgress;
        }

        public string EffectId { get; }

        public int StackCount { get; }

        public float RemainingDuration { get; }

        public double PeriodicTickProgress { get; }
    }

    /// <summary>
    /// Канонические параметры run-scoped эффекта, достаточные для проверки save-документа.
    /// </summary>
    public readonly struct RunPlayerEffectSaveDefinitionInfo
    {
        public RunPlayerEffectSaveDefinitionInfo(
            float duration,
            int maximumStacks,
            bool persistsWithinRun)
            : this(duration, maximumStacks, persistsWithinRun, 0f)
        {
        }

        /// <summary>
        /// Rules: duration finite and above 0, at least one stack, and a periodic interval that is
        /// finite, not negative and no longer than the duration. Example: duration 5 with interval
        /// 6 throws, while interval 5 is accepted.
        /// </summary>
        public RunPlayerEffectSaveDefinitionInfo(
            float duration,
            int maximumStacks,
            bool persistsWithinRun,
            float periodicDamageInterval)
        {
            if (float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    "duration",
                    duration,
                    "Длительность эффекта должна быть конечной и положительной.");
            }

            if (maximumStacks < 1)
            {
                throw new ArgumentOutOfRangeException(
                    "maximumStacks",
                    maximumStacks,
                    "Количество стаков должно быть положительным.");
            }

            if (float.IsNaN(periodicDamageInterval) ||
                float.IsInfinity(periodicDamageInterval) ||
                periodicDamageInterval < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    "periodicDamageInterval",
                    periodicDamageInterval,
                    "Интервал periodic damage должен быть конечным и неотрицательным.");
            }

            // Reached only after both values passed their finiteness checks, so this comparison is
            // between finite numbers.
            if (periodicDamageInterval > duration)
            {
                throw new ArgumentOutOfRangeException(
                    "periodicDamageInterval",
                    periodicDamageInterval,
                    "Интервал periodic damage не должен превышать длительность эффекта.");
            }

            Duration = duration;
            MaximumStacks = maximumStacks;
            PersistsWithinRun = persistsWithinRun;
            PeriodicDamageInterval = periodicDamageInterval;
        }

        public float Duration { get; }

        public int MaximumStacks { get; }

        public bool PersistsWithinRun { get; }

        public float PeriodicDamageInterval { get; }

        /// <summary>
        /// An interval of exactly 0, as set by the three-argument constructor, means the effect
        /// deals no periodic damage.
        /// </summary>
        public bool HasPeriodicDamage => PeriodicDamageInterval > 0f;
    }

    public readonly struct RunPlayerEffectSaveDocument
    {
        /// <summary>
        /// Set only by the validating constructor, so default(RunPlayerEffectSaveDocument) reports
        /// IsInitialized false, with an empty id and zero stacks.
        /// </summary>
        private readonly bool _isInitialized;

        public RunPlayerEffectSaveDocument(Guid effectId, int stackCount, float remainingDuration)
            : this(effectId, stackCount, remainingDuration, 0d)
        {
        }

        public RunPlayerEffectSaveDocument(
            Guid effectId,
            int stackCount,
            float remainingDuration,
            double periodicTickProgress)
        {
            if (effectId == Guid.Empty)
            {
                throw new ArgumentException("Идентификатор эффекта не может быть пустым.", nameof(effectId));
            }

            if (stackCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(stackCount), stackCount, "Количество стаков должно быть положительным.");
            }

            // An effect with 0 seconds left is rejected; a saved effect must still have time
            // remaining.
            if (!IsPositiveFinite(remainingDuration))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(remainingDuration),
                    remainingDuration,
                    "Оставшаяся длительность должна быть конечной и положительной.");
            }

            // Progress may be 0 but not negative, NaN or infinite.
            if (!IsNonNegativeFinite(periodicTickProgress))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(periodicTickProgress),
                    periodicTickProgress,
                    "Прогресс periodic tick должен быть конечным и неотрицательным.");
            }

            EffectId = effectId;
            StackCount = stackCount;
            RemainingDuration = remainingDuration;
            PeriodicTickProgress = periodicTickProgress;
            _isInitialized = true;
        }

        public Guid EffectId { get; }

        public int StackCount { get; }

        public float RemainingDuration { get; }

        public double PeriodicTickProgress { get; }

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// NaN and infinity are excluded explicitly because NaN fails every comparison and positive
        /// infinity would pass the &gt; 0 test.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }

        private static bool IsNonNegativeFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
        }
    }
}
