/*
 * Holds one card's immutable data: identifier, type, selection weight, stat modifiers, numeric
 * parameters and effect ids. The constructor checks every argument before assigning anything, so a
 * failed construction leaves no partial object. It copies the parameter and effect lists into
 * private arrays that callers read by index or, for parameters, by id. Uninitialized or repeated
 * parameter and effect ids are rejected while copying, which is what lets TryGetParameter stop at
 * its first match.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Неизменяемая расчётная модель Run-карточки, а не её сцена или UI-представление.
    /// </summary>
    public sealed class RunCardDefinition
    {
        /// <summary>
        /// Private copy of the caller's parameter list in the caller's order; adding, removing or
        /// replacing items in the source list later does not reach the card.
        /// </summary>
        private readonly RunCardParameter[] _parameters;
        private readonly CreatureEffectId[] _effectIds;

        public RunCardDefinition(
            RunCardId id,
            RunCardType type,
            float selectionWeight,
            CreatureStatModifierSet statModifiers,
            IReadOnlyList<RunCardParameter> parameters,
            IReadOnlyList<CreatureEffectId> effectIds)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException("Идентификатор карточки должен быть инициализирован.", nameof(id));
            }

            EnsureSupportedType(type);
            // NaN fails every ordered comparison, so it needs its own check; zero is accepted
            // here, but the offer generator leaves zero-weight cards out of every offer.
            if (float.IsNaN(selectionWeight) || float.IsInfinity(selectionWeight) || selectionWeight < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(selectionWeight),
                    selectionWeight,
                    "Вес выбора должен быть конечным и неотрицательным.");
            }

            if (statModifiers is null)
            {
                throw new ArgumentNullException(nameof(statModifiers));
            }

            if (parameters is null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            if (effectIds is null)
            {
                throw new ArgumentNullException(nameof(effectIds));
            }

            Id = id;
            Type = type;
            SelectionWeight = selectionWeight;
            StatModifiers = statModifiers;
            _parameters = CopyParameters(parameters);
            _effectIds = CopyEffectIds(effectIds);
        }

        public RunCardId Id { get; }
        public RunCardType Type { get; }
        public float SelectionWeight { get; }
        public CreatureStatModifierSet StatModifiers { get; }
        public int ParameterCount => _parameters.Length;
        public int EffectCount => _effectIds.Length;

        public RunCardParameter GetParameterAt(int index)
        {
            // Casting to uint turns a negative index into a huge value, so one comparison rejects
            // both ends; e.g. -1 becomes 4294967295.
            if ((uint)index >= (uint)_parameters.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс параметра находится за пределами карточки.");
            }

            return _parameters[index];
        }

        public CreatureEffectId GetEffectIdAt(int index)
        {
            if ((uint)index >= (uint)_effectIds.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс эффекта находится за пределами карточки.");
            }

            return _effectIds[index];
        }

        public bool TryGetParameter(RunCardParameterId parameterId, out float value)
        {
            // Construction rejects uninitialized parameter ids, so such an id can never match and
            // the scan is skipped.
            if (!parameterId.IsInitialized)
            {
                value = 0f;
                return false;
            }

            // Linear scan; ids are unique within a card, so the first match is the only one.
            for (var index = 0; index < _parameters.Length; index++)
            {
                if (_parameters[index].Id != parameterId)
                {
                    continue;
                }

                value = _parameters[index].Value;
                return true;
            }

            value = 0f;
            return false;
        }

        private static RunCardParameter[] CopyParameters(IReadOnlyList<RunCardParameter> parameters)
        {
            // An empty list yields the shared empty array instead of a new allocation.
            if (parameters.Count == 0)
            {
                return Array.Empty<RunCardParameter>();
            }

            var copy = new RunCardParameter[parameters.Count];
            var identifiers = new HashSet<RunCardParameterId>();
            for (var index = 0; index < parameters.Count; index++)
            {
                var parameter = parameters[index];
                if (!parameter.Id.IsInitialized)
                {
                    throw new ArgumentException(
                        "Карточка содержит неинициализированный параметр.",
                        nameof(parameters));
                }

                // HashSet.Add returns false on a repeat, so the second occurrence throws; e.g.
                // [chance, radius, chance] fails at index 2.
                if (!identifiers.Add(parameter.Id))
                {
                    throw new ArgumentException(
                        $"Параметр '{parameter.Id}' повторяется в карточке.",
                        nameof(parameters));
                }

                copy[index] = parameter;
            }

            return copy;
        }

        private static CreatureEffectId[] CopyEffectIds(IReadOnlyList<CreatureEffectId> effectIds)
        {
            if (effectIds.Count == 0)
            {
                return Array.Empty<CreatureEffectId>();
            }

            var copy = new CreatureEffectId[effectIds.Count];
            var identifiers = new HashSet<CreatureEffectId>();
            for (var index = 0; index < effectIds.Count; index++)
            {
                var effectId = effectIds[index];
                if (!effectId.IsInitialized)
                {
                    throw new ArgumentException(
                        "Карточка содержит неинициализированный Effect Id.",
                        nameof(effectIds));
                }

                // Same uniqueness rule as for parameters: the first repeated effect id throws.
                if (!identifiers.Add(effectId))
                {
                    throw new ArgumentException(
                        $"Effect Id '{effectId}' повторяется в карточке.",
                        nameof(effectIds));
                }

                copy[index] = effectId;
            }

            return copy;
        }

        private static void EnsureSupportedType(RunCardType type)
        {
            // Only these four enum values pass; any other integer cast to RunCardType throws.
            if (type != RunCardType.Laser
                && type != RunCardType.Ranged
                && type != RunCardType.Dash
                && type != RunCardType.Utility)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(type),
                    type,
                    "Тип Run-карточки не поддерживается.");
            }
        }
    }
}
