/*
 * Describes one kind of effect: its id, full duration, stacking and persistence policies, stack
 * cap, optional periodic damage and stat modifiers. The two shorter constructors supply
 * ResetOnSceneChange and the default periodic-damage value, then forward to the full constructor.
 * The full constructor validates every argument and throws on bad input. Instances only read a
 * definition; the modifier array is copied and exposed only by index.
 */
using System;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Effects
{
    public sealed class CreatureEffectDefinition
    {
        private readonly CreatureStatModifier[] _modifiers;

        public CreatureEffectDefinition(
            CreatureEffectId id,
            float duration,
            CreatureEffectStackingPolicy stackingPolicy,
            int maximumStacks,
            params CreatureStatModifier[] modifiers)
            : this(
                id,
                duration,
                stackingPolicy,
                maximumStacks,
                CreatureEffectPersistencePolicy.ResetOnSceneChange,
                default,
                modifiers)
        {
        }

        public CreatureEffectDefinition(
            CreatureEffectId id,
            float duration,
            CreatureEffectStackingPolicy stackingPolicy,
            int maximumStacks,
            CreatureEffectPersistencePolicy persistencePolicy,
            params CreatureStatModifier[] modifiers)
            : this(
                id,
                duration,
                stackingPolicy,
                maximumStacks,
                persistencePolicy,
                default,
                modifiers)
        {
        }

        public CreatureEffectDefinition(
            CreatureEffectId id,
            float duration,
            CreatureEffectStackingPolicy stackingPolicy,
            int maximumStacks,
            CreatureEffectPersistencePolicy persistencePolicy,
            CreaturePeriodicDamageDefinition periodicDamage,
            params CreatureStatModifier[] modifiers)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор эффекта должен быть инициализирован.",
                    nameof(id));
            }

            // Duration must be finite and above zero. It is also the value that each refresh
            // restores on an instance.
            EnsurePositiveFinite(duration, nameof(duration));
            EnsureSupportedPolicy(stackingPolicy);
            EnsureSupportedPersistencePolicy(persistencePolicy);

            if (maximumStacks < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumStacks),
                    maximumStacks,
                    "Количество стаков должно быть положительным.");
            }

            // Only AddStacksAndRefresh can gain stacks, so every other policy must use a cap of
            // exactly 1; for example, IgnoreNew with maximumStacks 3 throws.
            if (stackingPolicy !=
                    CreatureEffectStackingPolicy.AddStacksAndRefresh
                && maximumStacks != 1)
            {
                throw new ArgumentException(
                    "Эффект без накопления стаков "
                    + "должен иметь maximumStacks = 1.",
                    nameof(maximumStacks));
            }

            // This check applies only when periodic damage is set. An interval equal to the
            // duration is allowed.
            if (periodicDamage.IsInitialized
                && periodicDamage.Interval > duration)
            {
                throw new ArgumentException(
                    "Интервал периодического урона "
                    + "не должен превышать длительность эффекта.",
                    nameof(periodicDamage));
            }

            Id = id;
            Duration = duration;
            StackingPolicy = stackingPolicy;
            MaximumStacks = maximumStacks;
            PersistencePolicy = persistencePolicy;
            PeriodicDamage = periodicDamage;

            // A null modifier array becomes empty. A non-null one is cloned, so later writes by
            // the caller into the array passed in do not change this definition.
            _modifiers = modifiers == null
                ? Array.Empty<CreatureStatModifier>()
                : (CreatureStatModifier[])modifiers.Clone();
        }

        public CreatureEffectId Id { get; }

        public float Duration { get; }

        public CreatureEffectStackingPolicy StackingPolicy { get; }

        public int MaximumStacks { get; }

        public CreatureEffectPersistencePolicy PersistencePolicy { get; }

        public CreaturePeriodicDamageDefinition PeriodicDamage { get; }

        /// <summary>
        /// Instances read this to skip periodic damage resolution entirely when no periodic damage
        /// is set.
        /// </summary>
        public bool HasPeriodicDamage => PeriodicDamage.IsInitialized;

        public int ModifierCount => _modifiers.Length;

        public CreatureStatModifier GetModifier(int index)
        {
            // The uint cast folds the negative and too-large index checks into one comparison.
            if ((uint)index >= (uint)_modifiers.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс модификатора находится за пределами определения.");
            }

            return _modifiers[index];
        }

        private static void EnsureSupportedPolicy(
            CreatureEffectStackingPolicy policy)
        {
            // Listing the accepted values rejects any other enum value, such as one cast from an
            // out-of-range integer.
            switch (policy)
            {
                case CreatureEffectStackingPolicy.IgnoreNew:
                case CreatureEffectStackingPolicy.RefreshDuration:
                case CreatureEffectStackingPolicy.AddStacksAndRefresh:
                    return;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(policy),
                        policy,
                        "Политика накопления эффекта не поддерживается.");
            }
        }

        private static void EnsureSupportedPersistencePolicy(
            CreatureEffectPersistencePolicy policy)
        {
            switch (policy)
            {
                case CreatureEffectPersistencePolicy.ResetOnSceneChange:
                case CreatureEffectPersistencePolicy.PersistWithinRun:
                    return;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(policy),
                        policy,
                        "Политика переноса эффекта "
                        + "не поддерживается.");
            }
        }

        private static void EnsurePositiveFinite(
            float value,
            string parameterName)
        {
            // Zero is rejected here, unlike the non-negative check used for time steps.
            if (float.IsNaN(value)
                || float.IsInfinity(value)
                || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }
    }
}
