/*
 * Holds a creature's current health and its remaining invulnerability time as an immutable value;
 * every operation checks its inputs and returns a new state instead of changing this one.
 * CreateFull or CreateRestored builds the first state from effective stats. ApplyDamage,
 * TrySpendHealth, SpendHealth, Heal, SetCurrentHealth and ClampHealth change health, while
 * BeginInvulnerability and Tick manage the timer. Every instance method throws
 * InvalidOperationException on an uninitialized state, such as a default one. Once health is zero,
 * damage, spending and healing return the state unchanged, and SetCurrentHealth is the only
 * instance method that can raise health from zero.
 */
using System;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Combat
{
    /// <summary>
    /// Unity-free immutable health and invulnerability state of a creature.
    /// </summary>
    public readonly struct CreatureCombatState
    {
        /// <summary>
        /// Tick treats a remainder at or below this as expired, so a tiny positive leftover never
        /// keeps IsInvulnerable true. For example, 0.2 minus 0.19995 leaves 0.00005, which snaps to
        /// 0.
        /// </summary>
        private const float ExpirationEpsilon = 0.0001f;

        /// <summary>
        /// False in default(CreatureCombatState), because only the private constructor sets it and
        /// every factory and method passes true.
        /// </summary>
        private readonly bool _isInitialized;

        private CreatureCombatState(float currentHealth, float invulnerabilityRemaining, bool isInitialized)
        {
            CurrentHealth = currentHealth;
            InvulnerabilityRemaining = invulnerabilityRemaining;
            _isInitialized = isInitialized;
        }

        public float CurrentHealth { get; }
        public float InvulnerabilityRemaining { get; }
        /// <summary>
        /// A default instance reports false here, which also makes IsAlive and IsInvulnerable
        /// false.
        /// </summary>
        public bool IsInitialized => _isInitialized && IsNonNegativeFinite(CurrentHealth) && IsNonNegativeFinite(InvulnerabilityRemaining);
        public bool IsAlive => IsInitialized && CurrentHealth > 0f;
        public bool IsInvulnerable => IsInitialized && InvulnerabilityRemaining > 0f;

        /// <summary>
        /// Starts at the stats' MaxHealth with no invulnerability. Uninitialized stats throw
        /// ArgumentException.
        /// </summary>
        public static CreatureCombatState CreateFull(CreatureEffectiveStats effectiveStats)
        {
            if (!effectiveStats.IsInitialized)
            {
                throw new ArgumentException("Итоговые статы должны быть инициализированы.", nameof(effectiveStats));
            }

            return new CreatureCombatState(effectiveStats.MaxHealth, 0f, true);
        }

        /// <summary>
        /// Replaces the timer rather than extending it: calling this with 0.5 while 2 seconds
        /// remain leaves 0.5. Health is kept as is, and a dead state is accepted.
        /// </summary>
        public CreatureCombatState BeginInvulnerability(float duration)
        {
            EnsureInitialized();
            EnsureNonNegativeFinite(duration, nameof(duration));
            return new CreatureCombatState(CurrentHealth, duration, true);
        }

        /// <summary>
        /// Применяет входящий урон и начинает кулдаун получения урона только
        /// для обычного, фактически снизившего живое существо.
        /// </summary>
        public CreatureCombatState ApplyDamage(
            float amount,
            float invulnerabilityDuration,
            CreatureDamagePolicy damagePolicy = CreatureDamagePolicy.Standard)
        {
            EnsureInitialized();
            EnsureNonNegativeFinite(amount, nameof(amount));
            EnsureNonNegativeFinite(invulnerabilityDuration, nameof(invulnerabilityDuration));
            EnsureDamagePolicy(damagePolicy);

            // Returns the same state when the target is already dead, when the amount is zero, or
            // when a Standard hit lands during invulnerability. Unavoidable hits bypass only the
            // invulnerability check.
            if (!IsAlive || amount <= 0f || (damagePolicy == CreatureDamagePolicy.Standard && IsInvulnerable))
            {
                return this;
            }

            // Damage at or above current health lands exactly on 0 instead of going negative. For
            // example, 30 damage on 20 HP gives 0, and 5 damage on 20 HP gives 15.
            float health = amount >= CurrentHealth ? 0f : CurrentHealth - amount;
            float invulnerability;
            // A kill clears the timer. An Unavoidable hit keeps whatever timer was running and
            // does not start a new one. A Standard hit replaces the timer with
            // invulnerabilityDuration, so 15 HP left with a duration of 0.5 gives 0.5 seconds.
            if (health <= 0f)
            {
                invulnerability = 0f;
            }
            else if (damagePolicy == CreatureDamagePolicy.Unavoidable)
            {
                invulnerability = InvulnerabilityRemaining;
            }
            else
            {
                invulnerability = invulnerabilityDuration;
            }

            return new CreatureCombatState(health, invulnerability, true);
        }

        /// <summary>
        /// Restores saved current health for a creature currently in the runtime
        /// room, clamping it to the supplied effective maximum health. Invulnerability
        /// is short-lived combat feedback and is intentionally reset on load.
        /// </summary>
        public static CreatureCombatState CreateRestored(CreatureEffectiveStats effectiveStats, float currentHealth)
        {
            if (!effectiveStats.IsInitialized)
            {
                throw new ArgumentException("Итоговые статы должны быть инициализированы.", nameof(effectiveStats));
            }

            EnsureNonNegativeFinite(currentHealth, nameof(currentHealth));
            // Clamps only from above: a saved 150 with MaxHealth 100 restores 100, and a saved 0
            // restores a dead state.
            return new CreatureCombatState(
                currentHealth > effectiveStats.MaxHealth ? effectiveStats.MaxHealth : currentHealth,
                0f,
                true);
        }

        /// <summary>
        /// Применяет восстановленное значение HP; короткий кулдаун урона
        /// очищается только при нулевом HP.
        /// </summary>
        public CreatureCombatState SetCurrentHealth(float currentHealth, float maximumHealth)
        {
            EnsureInitialized();
            EnsureNonNegativeFinite(currentHealth, nameof(currentHealth));
            EnsurePositiveFinite(maximumHealth, nameof(maximumHealth));

            // Clamps to maximumHealth. A result of zero clears the timer, and any positive result
            // keeps the existing timer, so setting 40 HP with 0.3 s remaining keeps 0.3.
            float health = currentHealth > maximumHealth ? maximumHealth : currentHealth;
            return new CreatureCombatState(health, health > 0f ? InvulnerabilityRemaining : 0f, true);
        }

        /// <summary>
        /// Атомарно расходует здоровье только если HP после траты останется не
        /// ниже отдельного порога. Порог не делает существо неуязвимым и не
        /// лечит его, поэтому он не создаёт кулдаун получения урона.
        /// </summary>
        public bool TrySpendHealth(
            float amount,
            float minimumRemainingHealth,
            out CreatureCombatState nextState)
        {
            EnsureInitialized();
            EnsureNonNegativeFinite(amount, nameof(amount));
            EnsureNonNegativeFinite(minimumRemainingHealth, nameof(minimumRemainingHealth));
            // A dead creature cannot pay, so the call fails and nextState is the unchanged state.
            if (!IsAlive)
            {
                nextState = this;
                return false;
            }

            // A zero cost always succeeds with the same state, even if health is already below the
            // threshold.
            if (amount <= 0f)
            {
                nextState = this;
                return true;
            }

            // The subtraction runs in double and is compared before narrowing back to float. With
            // 50 HP, cost 30 and minimum 20, 20 HP remains and the spend succeeds, while minimum
            // 21 fails. With minimum 0, spending exactly all remaining health succeeds and leaves
            // a dead state.
            double remainingHealth = (double)CurrentHealth - amount;
            if (remainingHealth < minimumRemainingHealth)
            {
                nextState = this;
                return false;
            }

            nextState = new CreatureCombatState(
                (float)remainingHealth,
                InvulnerabilityRemaining,
                true);
            return true;
        }

        /// <summary>
        /// Тратит здоровье, оставляя существу не меньше 1 HP. Цена должна
        /// быть посчитана отдельными проверенными правилами трат; это не то же
        /// самое, что получение урона, и кулдаун неуязвимости не начинается.
        /// </summary>
        public CreatureCombatState SpendHealth(float amount)
        {
            EnsureInitialized();
            EnsureNonNegativeFinite(amount, nameof(amount));
            if (!IsAlive || amount <= 0f)
            {
                return this;
            }

            // Floors the result at 1 HP: 10 HP minus 25 gives 1. The invulnerability timer carries
            // over unchanged.
            return new CreatureCombatState(
                (float)Math.Max(1d, (double)CurrentHealth - amount),
                InvulnerabilityRemaining,
                true);
        }

        /// <summary>
        /// Restores immutable current health up to maximum health. Healing does not clear
        /// an existing short invulnerability timer and cannot resurrect a dead creature.
        /// </summary>
        public CreatureCombatState Heal(float amount, float maximumHealth)
        {
            EnsureInitialized();
            EnsureNonNegativeFinite(amount, nameof(amount));
            EnsurePositiveFinite(maximumHealth, nameof(maximumHealth));

            // Returns the same state for a dead creature, a zero amount, or health already at or
            // above maximumHealth. In the last case, health above a lowered maximum is kept rather
            // than clamped.
            if (!IsAlive || amount <= 0f || CurrentHealth >= maximumHealth)
            {
                return this;
            }

            // Clamp the double result back to maximum before converting.
            double expandedHealth = (double)CurrentHealth + amount;
            // Any sum at or above maximumHealth is replaced by it, so 80 HP healed by 50 with a
            // maximum of 100 gives 100, and healed by 10 gives 90.
            if (double.IsNaN(expandedHealth) ||
                double.IsInfinity(expandedHealth) ||
                expandedHealth >= maximumHealth)
            {
                expandedHealth = maximumHealth;
            }

            var health = (float)expandedHealth;
            if (!IsFinite(health))
            {
                health = maximumHealth;
            }

            return new CreatureCombatState(health, InvulnerabilityRemaining, true);
        }

        public CreatureCombatState Tick(float deltaTime)
        {
            EnsureInitialized();
            EnsureNonNegativeFinite(deltaTime, nameof(deltaTime));

            // A call with no active timer or with zero deltaTime returns the same state. Health is
            // never changed here.
            if (!IsInvulnerable || deltaTime <= 0f)
            {
                return this;
            }

            float remaining = InvulnerabilityRemaining - deltaTime;
            if (remaining <= ExpirationEpsilon)
            {
                remaining = 0f;
            }

            return new CreatureCombatState(CurrentHealth, remaining, true);
        }

        private static void EnsureDamagePolicy(CreatureDamagePolicy damagePolicy)
        {
            if (damagePolicy != CreatureDamagePolicy.Standard &&
                damagePolicy != CreatureDamagePolicy.Unavoidable)
            {
                throw new ArgumentOutOfRangeException(nameof(damagePolicy), damagePolicy, "Политика урона не поддерживается.");
            }
        }

        /// <summary>
        /// Lowers health to a new maximum, for example 120 HP under a maximum of 100 becomes 100.
        /// This method never raises health and keeps the timer running.
        /// </summary>
        public CreatureCombatState ClampHealth(float maximumHealth)
        {
            EnsureInitialized();
            EnsurePositiveFinite(maximumHealth, nameof(maximumHealth));

            return new CreatureCombatState(
                CurrentHealth > maximumHealth ? maximumHealth : CurrentHealth,
                InvulnerabilityRemaining,
                true);
        }

        /// <summary>
        /// Every instance method runs this first, so an uninitialized state throws before any
        /// argument is checked.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("Боевое состояние существа не было инициализировано.");
            }
        }

        /// <summary>
        /// Used for maximum health arguments, where zero throws, unlike current health values,
        /// which may be zero.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и положительным.");
            }
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsNonNegativeFinite(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть конечным и неотрицательным.");
            }
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return IsFinite(value) && value >= 0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
