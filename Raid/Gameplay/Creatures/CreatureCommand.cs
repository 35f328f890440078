/*
 * Packages one creature mutation request as an immutable tagged value: a command type plus only
 * the payload that type needs. Callers build commands solely through the static factories, which
 * validate their arguments and then call the private constructor. Each payload property checks
 * that the command was built by a factory and that its type matches, so the payload of one command
 * type cannot be read from another. A default-constructed struct has no valid type and throws on
 * every accessor except IsInitialized.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Creatures
{
    /// <summary>
    /// Describes one deterministic mutation request handled by the creature domain.
    /// </summary>
    public readonly struct CreatureCommand
    {
        private readonly CreatureCommandType _type;
        private readonly CreatureEffectDefinition _effectDefinition;
        private readonly int _effectApplicationCount;
        private readonly int _effectMaximumStacks;
        private readonly CreatureProgressionModifierSources _progressionModifierSources;
        private readonly CreatureHitObservation _hitObservation;
        private readonly float _currentHealth;
        /// <summary>
        /// Only the private constructor sets this to true, so it separates factory-built commands
        /// from default(CreatureCommand), where every field is zeroed.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Fields that do not belong to the chosen type receive null, 0, default or 0f and are
        /// never exposed, because the properties are guarded by EnsureType.
        /// </summary>
        private CreatureCommand(
            CreatureCommandType type,
            CreatureEffectDefinition effectDefinition,
            int effectApplicationCount,
            int effectMaximumStacks,
            CreatureProgressionModifierSources progressionModifierSources,
            CreatureHitObservation hitObservation,
            float currentHealth)
        {
            _type = type;
            _effectDefinition = effectDefinition;
            _effectApplicationCount = effectApplicationCount;
            _effectMaximumStacks = effectMaximumStacks;
            _progressionModifierSources = progressionModifierSources;
            _hitObservation = hitObservation;
            _currentHealth = currentHealth;
            _isInitialized = true;
        }

        /// <summary>
        /// This is the one member that does not throw on a default instance, so callers can test a
        /// command before reading it.
        /// </summary>
        public bool IsInitialized => _isInitialized;
        public CreatureCommandType Type
        {
            get
            {
                EnsureInitialized();
                return _type;
            }
        }

        /// <summary>
        /// This throws InvalidOperationException unless the command came from ApplyEffect;
        /// EffectApplicationCount and EffectMaximumStacks below use the same guard.
        /// </summary>
        public CreatureEffectDefinition EffectDefinition
        {
            get
            {
                EnsureType(CreatureCommandType.ApplyEffect);
                return _effectDefinition;
            }
        }

        public int EffectApplicationCount
        {
            get
            {
                EnsureType(CreatureCommandType.ApplyEffect);
                return _effectApplicationCount;
            }
        }

        public int EffectMaximumStacks
        {
            get
            {
                EnsureType(CreatureCommandType.ApplyEffect);
                return _effectMaximumStacks;
            }
        }

        /// <summary>
        /// Creates an explicit request to restore health to its maximum. No healing payload is supplied.
        /// </summary>
        public static CreatureCommand RestoreHealthToMaximum()
        {
            // Only the Type property is meaningful here, because no payload accessor accepts
            // RestoreHealthToMaximum.
            return new CreatureCommand(CreatureCommandType.RestoreHealthToMaximum, null, 0, 0, null, default, 0f);
        }

        public CreatureProgressionModifierSources ProgressionModifierSources
        {
            get
            {
                EnsureType(CreatureCommandType.ReplaceProgressionModifierSources);
                return _progressionModifierSources;
            }
        }

        public CreatureHitObservation HitObservation
        {
            get
            {
                EnsureType(CreatureCommandType.ResolveHit);
                return _hitObservation;
            }
        }

        public float CurrentHealth
        {
            get
            {
                EnsureType(CreatureCommandType.SetCurrentHealth);
                return _currentHealth;
            }
        }

        /// <summary>
        /// The application count must be at least 1, and the runtime stack cap may narrow the
        /// definition's MaximumStacks but may not exceed it.
        /// </summary>
        public static CreatureCommand ApplyEffect(
            CreatureEffectDefinition definition,
            int applicationCount = 1,
            int? maximumStacks = null)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            if (applicationCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(applicationCount), applicationCount, "Количество применений эффекта должно быть положительным.");
            }

            // For example, with definition.MaximumStacks of 5, a null argument resolves to 5 and
            // an argument of 3 stays 3, while 0 or 6 throws.
            int resolvedMaximumStacks = maximumStacks ?? definition.MaximumStacks;
            if (resolvedMaximumStacks < 1 || resolvedMaximumStacks > definition.MaximumStacks)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumStacks), resolvedMaximumStacks, "Runtime maximum стаков должен находиться в пределах MaximumStacks определения эффекта.");
            }

            return new CreatureCommand(CreatureCommandType.ApplyEffect, definition, applicationCount, resolvedMaximumStacks, null, default, 0f);
        }

        /// <summary>
        /// Creates an authoritative replacement of the progression modifier sources.
        /// </summary>
        public static CreatureCommand ReplaceProgressionModifierSources(
            CreatureProgressionModifierSources sources)
        {
            // The sources object is stored as the reference that was passed in.
            if (sources == null)
            {
                throw new ArgumentNullException(nameof(sources));
            }

            return new CreatureCommand(CreatureCommandType.ReplaceProgressionModifierSources, null, 0, 0, sources, default, 0f);
        }

        /// <summary>
        /// Creates a hit command from an observation supplied by the caller.
        /// </summary>
        public static CreatureCommand ResolveHit(CreatureHitObservation observation)
        {
            // A default CreatureHitObservation reports IsInitialized as false, so an unset
            // observation is rejected here instead of when the hit is resolved.
            if (!observation.IsInitialized)
            {
                throw new ArgumentException("Наблюдение попадания должно быть инициализировано.", nameof(observation));
            }

            return new CreatureCommand(CreatureCommandType.ResolveHit, null, 0, 0, null, observation, 0f);
        }

        /// <summary>
        /// Creates an explicit authoritative set of the internal current health value. The value must be
        /// finite and non-negative; it is not clamped.
        /// </summary>
        public static CreatureCommand SetCurrentHealth(float currentHealth)
        {
            // The explicit IsNaN check is needed because every comparison with NaN is false, so
            // NaN would pass the "< 0f" test alone. Zero is accepted.
            if (float.IsNaN(currentHealth) || float.IsInfinity(currentHealth) || currentHealth < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(currentHealth), currentHealth, "Текущее здоровье должно быть конечным и неотрицательным.");
            }

            // The value is stored exactly as given; no upper bound against maximum health is
            // applied here.
            return new CreatureCommand(CreatureCommandType.SetCurrentHealth, null, 0, 0, null, default, currentHealth);
        }

        /// <summary>
        /// The initialization check comes first because a default instance holds the enum's zero
        /// value in _type. Without that check, the type test could match that value and return
        /// zeroed payload.
        /// </summary>
        private void EnsureType(CreatureCommandType expectedType)
        {
            EnsureInitialized();
            if (_type != expectedType)
            {
                throw new InvalidOperationException(
                    $"Команда типа '{_type}' не содержит данные типа " +
                    $"'{expectedType}'.");
            }
        }

        /// <summary>
        /// This guards the Type getter and, through EnsureType, every payload getter.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("Команда существа не была инициализирована.");
            }
        }
    }
}
