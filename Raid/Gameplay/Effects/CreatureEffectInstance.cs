/*
 * Tracks one active effect on a creature: its current stack count, remaining time and progress
 * toward the next periodic damage tick, against an unchanging definition. Tick spends time,
 * resolves whole damage ticks scaled by stacks and returns that damage, snapping tiny leftover
 * time to zero. ApplyRepeatedApplication follows the definition's stacking policy, and
 * FillModifierBuffer scales each stat modifier by the stack count. The snapshot constructor and
 * CaptureSnapshot carry state across scenes, while the collection removes instances whose stacks
 * reach zero or whose time runs out.
 */
using System;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Effects
{
    public sealed class CreatureEffectInstance
    {
        /// <summary>
        /// Remaining time at or below this after a step counts as fully spent, so float rounding
        /// cannot keep an effect alive for a sliver of time.
        /// </summary>
        private const float ExpirationEpsilon = 0.0001f;

        /// <summary>
        /// Time accumulated since the last completed damage tick, held in double. After each
        /// resolution it lies in the range from 0 up to but not including one interval. Refreshes
        /// do not reset it, and it is carried in snapshots.
        /// </summary>
        private double _periodicTickProgress;

        public CreatureEffectInstance(
            CreatureEffectDefinition definition)
        {
            Definition = definition
                ?? throw new ArgumentNullException(nameof(definition));

            StackCount = 1;
            RemainingDuration = definition.Duration;
            _periodicTickProgress = 0d;
        }

        internal CreatureEffectInstance(
            CreatureEffectDefinition definition,
            CreatureEffectInstanceSnapshot snapshot)
        {
            Definition = definition
                ?? throw new ArgumentNullException(nameof(definition));

            if (!snapshot.IsInitialized)
            {
                throw new ArgumentException(
                    "Snapshot эффекта должен быть инициализирован.",
                    nameof(snapshot));
            }

            if (snapshot.EffectId != definition.Id)
            {
                throw new ArgumentException(
                    "Snapshot относится к другому определению эффекта.",
                    nameof(snapshot));
            }

            // Snapshot values are checked against the definition as it is now. Stacks must be
            // within its cap and remaining time within its duration. Tick progress must be below
            // its interval, or exactly zero when the definition has no periodic damage.
            if (snapshot.StackCount > definition.MaximumStacks)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(snapshot),
                    snapshot.StackCount,
                    "Количество стаков snapshot превышает максимум определения.");
            }

            if (snapshot.RemainingDuration > definition.Duration)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(snapshot),
                    snapshot.RemainingDuration,
                    "Оставшаяся длительность snapshot "
                    + "превышает длительность определения.");
            }

            if (definition.HasPeriodicDamage)
            {
                if (snapshot.PeriodicTickProgress
                    >= definition.PeriodicDamage.Interval)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(snapshot),
                        snapshot.PeriodicTickProgress,
                        "Прогресс periodic tick snapshot "
                        + "должен быть меньше интервала периодического урона.");
                }
            }
            else if (snapshot.PeriodicTickProgress != 0d)
            {
                throw new ArgumentException(
                    "Snapshot эффекта без periodic damage "
                    + "не должен содержать прогресс periodic tick.",
                    nameof(snapshot));
            }

            StackCount = snapshot.StackCount;
            RemainingDuration = snapshot.RemainingDuration;
            _periodicTickProgress = snapshot.PeriodicTickProgress;
        }

        public CreatureEffectDefinition Definition { get; }

        public CreatureEffectId Id => Definition.Id;

        public int StackCount { get; private set; }

        public float RemainingDuration { get; private set; }

        /// <summary>
        /// Only running out of time expires an instance; dropping to zero stacks does not.
        /// </summary>
        public bool IsExpired => RemainingDuration <= 0f;

        internal float Tick(float deltaTime)
        {
            EnsureNonNegativeFinite(deltaTime, nameof(deltaTime));

            if (IsExpired || deltaTime <= 0f)
            {
                return 0f;
            }

            // Active time is capped at the remaining duration, so no damage is resolved for time
            // after expiry. For example, remaining 0.50005 and delta 0.5 would leave 0.00005,
            // which is within the epsilon, so the full 0.50005 is used and the effect ends at
            // exactly zero.
            float activeDeltaTime = Math.Min(
                deltaTime,
                RemainingDuration);
            float newRemainingDuration = RemainingDuration - activeDeltaTime;
            if (newRemainingDuration <= ExpirationEpsilon)
            {
                activeDeltaTime = RemainingDuration;
                newRemainingDuration = 0f;
            }

            float totalDamage = ResolvePeriodicDamage(activeDeltaTime);
            RemainingDuration = newRemainingDuration;
            return totalDamage;
        }

        internal void ApplyRepeatedApplication(int maximumStacks)
        {
            if (maximumStacks < 1
                || maximumStacks > Definition.MaximumStacks)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumStacks),
                    maximumStacks,
                    "Runtime maximum стаков "
                    + "должен находиться в пределах MaximumStacks "
                    + "определения эффекта.");
            }

            // IgnoreNew leaves the instance unchanged. RefreshDuration only resets the remaining
            // time. AddStacksAndRefresh adds one stack while below the cap and refreshes even when
            // already at the cap. None of them reset periodic tick progress.
            switch (Definition.StackingPolicy)
            {
                case CreatureEffectStackingPolicy.IgnoreNew:
                    return;

                case CreatureEffectStackingPolicy.RefreshDuration:
                    RefreshDuration();
                    return;

                case CreatureEffectStackingPolicy.AddStacksAndRefresh:
                    if (StackCount < maximumStacks)
                    {
                        StackCount++;
                    }

                    RefreshDuration();
                    return;

                default:
                    throw new InvalidOperationException(
                        "Определение содержит неподдерживаемую политику накопления.");
            }
        }

        /// <summary>
        /// This may bring the count to zero. The instance then stays unexpired, and removing it is
        /// left to the collection.
        /// </summary>
        internal void ConsumeStacks(int stackCount)
        {
            if (stackCount < 1
                || stackCount > StackCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(stackCount),
                    stackCount,
                    "Количество расходуемых стаков должно находиться "
                    + "в пределах текущего StackCount.");
            }

            StackCount -= stackCount;
        }

        internal void FillModifierBuffer(
            CreatureStatModifierBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            if (IsExpired)
            {
                return;
            }

            for (int i = 0; i < Definition.ModifierCount; i++)
            {
                CreatureStatModifier modifier =
                    Definition.GetModifier(i);

                float stackedValue = GetStackedValue(modifier);

                buffer.Add(
                    modifier.StatId,
                    modifier.Mode,
                    stackedValue);
            }
        }

        /// <summary>
        /// Only an instance that has not expired can be captured, since a snapshot requires a
        /// positive remaining duration.
        /// </summary>
        internal CreatureEffectInstanceSnapshot CaptureSnapshot()
        {
            if (IsExpired)
            {
                throw new InvalidOperationException(
                    "Истёкший эффект нельзя сохранить в snapshot.");
            }

            return new CreatureEffectInstanceSnapshot(
                Id,
                StackCount,
                RemainingDuration,
                _periodicTickProgress);
        }

        private float ResolvePeriodicDamage(
            float activeDeltaTime)
        {
            if (!Definition.HasPeriodicDamage)
            {
                return 0f;
            }

            CreaturePeriodicDamageDefinition damage =
                Definition.PeriodicDamage;
            double interval = damage.Interval;

            _periodicTickProgress += activeDeltaTime;

            // The epsilon scales with the interval and is at least 1e-9, so progress that falls a
            // rounding error short of a whole interval still completes that tick.
            double epsilon = Math.Max(
                1e-9d,
                interval * 1e-6d);

            // Example: interval 1, progress 0.4 and activeDeltaTime 1.7 give progress 2.1. The
            // floor of 2.100001 is 2 ticks, and 0.1 carries over to the next step.
            double completedTicksValue = Math.Floor(
                (_periodicTickProgress + epsilon) / interval);

            if (completedTicksValue <= 0d)
            {
                return 0f;
            }

            _periodicTickProgress -= completedTicksValue * interval;
            // Counting a tick early through the epsilon can leave progress slightly below zero;
            // for example, 0.9999999 minus 1 gives -0.0000001, which is snapped to zero.
            if (_periodicTickProgress < 0d
                && _periodicTickProgress >= -epsilon)
            {
                _periodicTickProgress = 0d;
            }

            // Each completed tick deals DamagePerTick once per current stack; for example, 2 ticks
            // of 3 damage at 4 stacks give 24. Large totals are clamped to float.MaxValue.
            double totalValue =
                completedTicksValue
                * damage.DamagePerTick
                * StackCount;

            if (totalValue >= float.MaxValue)
            {
                return float.MaxValue;
            }

            return (float)totalValue;
        }

        /// <summary>
        /// Only the remaining time is reset; stacks and tick progress stay as they are.
        /// </summary>
        private void RefreshDuration()
        {
            RemainingDuration = Definition.Duration;
        }

        private float GetStackedValue(
            CreatureStatModifier modifier)
        {
            // Flat and PercentAdd values grow linearly with stacks, while Multiplier compounds.
            // For example, a value of 1.1 at 3 stacks gives 1.1 × 1.1 × 1.1 = 1.331.
            switch (modifier.Mode)
            {
                case CreatureStatModifierMode.Flat:
                case CreatureStatModifierMode.PercentAdd:
                    return EnsureFiniteResult(
                        modifier.Value * StackCount,
                        modifier);

                case CreatureStatModifierMode.Multiplier:
                    float result = 1f;

                    for (int i = 0; i < StackCount; i++)
                    {
                        result *= modifier.Value;
                    }

                    return EnsureFiniteResult(result, modifier);

                default:
                    throw new InvalidOperationException(
                        "Эффект содержит неподдерживаемый режим модификатора.");
            }
        }

        private float EnsureFiniteResult(
            float value,
            CreatureStatModifier modifier)
        {
            // A result that overflows to infinity, such as a large multiplier compounded over many
            // stacks, throws instead of reaching the buffer.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new InvalidOperationException(
                    $"Эффект '{Id}' сформировал "
                    + "неконечное значение для "
                    + $"стата '{modifier.StatId}'.");
            }

            return value;
        }

        private static void EnsureNonNegativeFinite(
            float value,
            string parameterName)
        {
            if (float.IsNaN(value)
                || float.IsInfinity(value)
                || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным "
                    + "и неотрицательным.");
            }
        }
    }
}
