/*
 * Timings for a repeating weapon cycle: a preparation and active phase per attack, a pause between
 * attacks, a reload, and how many attacks make up one series. EstimatedCycleDuration sums these
 * for a whole series, and Normalize repairs the stored values in place.
 */
using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    [Serializable]
    public sealed class WeaponCycleSettings
    {
        /// <summary>
        /// Serves both as the inspector floor and as the floor Normalize clamps the active duration
        /// up to, so after Normalize the active duration is never below 0.01.
        /// </summary>
        private const float MinimumActiveDuration = 0.01f;
        private const float DefaultPreparationDuration = 0.2f;
        private const float DefaultActiveDuration = 0.25f;
        private const float DefaultBetweenAttacksDuration = 0f;
        private const float DefaultReloadDuration = 0.6f;
        private const int DefaultAttackCapacity = 1;

        [SerializeField]
        [Min(0f)]
        private float _preparationDuration = DefaultPreparationDuration;

        [SerializeField]
        [Min(MinimumActiveDuration)]
        private float _activeDuration = DefaultActiveDuration;

        [SerializeField]
        [Min(0f)]
        private float _betweenAttacksDuration = DefaultBetweenAttacksDuration;

        [SerializeField]
        [Min(0f)]
        private float _reloadDuration = DefaultReloadDuration;

        [SerializeField]
        [Min(1)]
        private int _attackCapacity = DefaultAttackCapacity;

        public float PreparationDuration => _preparationDuration;

        public float ActiveDuration => _activeDuration;

        public float BetweenAttacksDuration => _betweenAttacksDuration;

        public float ReloadDuration => _reloadDuration;

        public int AttackCapacity => _attackCapacity;

        /// <summary>
        /// Полная длительность цикла: prep → active → (next/reload).
        /// </summary>
        public float EstimatedCycleDuration
        {
            get
            {
                // Сначала считаем всю серию в double, а затем одноразово сохраняем результат в float.
                // Так длинные очереди не переполняются во временном выражении.
                double singleAttackOccupation = _preparationDuration + _activeDuration;
                // With preparation 0.2, active 0.25, capacity 3, a 0.1 pause and reload 0.6, the
                // total is 3 × 0.45 + 2 × 0.1 + 0.6 = 2.15. The pause counts capacity minus one
                // times, and that subtraction is done in long so it cannot wrap.
                double total = _attackCapacity * singleAttackOccupation
                    + ((long)_attackCapacity - 1L) * _betweenAttacksDuration
                    + _reloadDuration;
                // Clamps to float.MaxValue instead of letting the cast produce float infinity.
                return total >= float.MaxValue ? float.MaxValue : (float)total;
            }
        }

        public static WeaponCycleSettings CreateDefault() => new();

        internal void Normalize()
        {
            _preparationDuration = NormalizeNonNegativeFinite(_preparationDuration, DefaultPreparationDuration);
            _activeDuration = NormalizePositiveFinite(_activeDuration, DefaultActiveDuration);
            _betweenAttacksDuration = NormalizeNonNegativeFinite(_betweenAttacksDuration, DefaultBetweenAttacksDuration);
            _reloadDuration = NormalizeNonNegativeFinite(_reloadDuration, DefaultReloadDuration);
            // Capacity is floored at 1, so the pause term in EstimatedCycleDuration is never
            // negative after Normalize.
            _attackCapacity = Math.Max(1, _attackCapacity);
        }

        private static float NormalizePositiveFinite(float value, float fallback)
        {
            // Unlike the same-named helpers in the other settings classes, this one raises finite
            // values below 0.01 to 0.01 rather than resetting them: 0 and -2 both become 0.01,
            // while NaN takes the fallback.
            return !IsFinite(value) ? fallback : Mathf.Max(MinimumActiveDuration, value);
        }

        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            return !IsFinite(value) ? fallback : Mathf.Max(0f, value);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
