/*
 * Holds and validates the display state of one HUD player-effect slot: whether the effect is
 * active, how much of its duration remains as a 0–1 fraction, and its current and maximum stack
 * counts. The constructor rejects any invalid combination, so every instance built through it is
 * consistent. Stack01 and ShouldShowStackCount are computed from the stored values when read. A
 * default-constructed value skips the constructor, leaving MaximumStacks at 0 and IsInitialized
 * false, so readers can use IsInitialized to tell it apart from a validated state.
 */
using System;

namespace Raid.UI.Hud
{
    /// <summary>
    /// Immutable visual state of one HUD player-effect slot.
    /// 
    /// Remaining01 is a normalized visual duration value.
    /// StackCount and MaximumStacks communicate exact maximum stacking.
    /// </summary>
    public readonly struct PlayerEffectHudViewState
    {
        /// <summary>
        /// Checks run in order and the first failure throws. NaN and infinities are caught before
        /// the range test. An inactive effect may hold any stack count from 0 up to maximumStacks,
        /// while an active one needs at least one stack.
        /// </summary>
        public PlayerEffectHudViewState(
            bool isActive,
            float remaining01,
            int stackCount,
            int maximumStacks)
        {
            if (!float.IsFinite(remaining01))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(remaining01),
                    remaining01,
                    "Нормализованная оставшаяся длительность эффекта должна быть конечным числом.");
            }

            if (remaining01 < 0.0f || remaining01 > 1.0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(remaining01),
                    remaining01,
                    "Нормализованная оставшаяся длительность эффекта должна находиться в диапазоне [0, 1].");
            }

            if (stackCount < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(stackCount),
                    stackCount,
                    "Количество стаков эффекта не может быть отрицательным.");
            }

            if (maximumStacks < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumStacks),
                    maximumStacks,
                    "Максимальное количество стаков эффекта должно быть не меньше единицы.");
            }

            if (isActive && stackCount < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(stackCount),
                    stackCount,
                    "Активный эффект должен содержать хотя бы один стак.");
            }

            if (stackCount > maximumStacks)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(stackCount),
                    stackCount,
                    "Количество стаков эффекта не может превышать максимальное количество стаков.");
            }

            IsActive = isActive;
            Remaining01 = remaining01;
            StackCount = stackCount;
            MaximumStacks = maximumStacks;
            IsInitialized = true;
        }

        /// <summary>
        /// Exact normalized stack ratio.
        /// </summary>
        public float Stack01
        {
            get
            {
                // The constructor requires MaximumStacks of at least 1, so this branch is reached
                // only by a default value, where it avoids dividing by zero.
                if (MaximumStacks <= 0)
                    return 0.0f;

                // For example, 3 stacks out of a maximum of 5 gives 0.6.
                return (float)StackCount / (float)MaximumStacks;
            }
        }
        public bool IsActive { get; }
        public float Remaining01 { get; }
        public int StackCount { get; }
        public int MaximumStacks { get; }
        public bool IsInitialized { get; }

        /// <summary>
        /// A non-stacking effect (maximum 1) never shows a count, and neither does an inactive one.
        /// </summary>
        public bool ShouldShowStackCount =>
            IsActive && MaximumStacks > 1;
    }
}
