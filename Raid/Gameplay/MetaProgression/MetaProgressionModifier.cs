/*
 * Value types for Meta modifiers: a single id with a float value, and an immutable set holding at
 * most one entry per id. The struct constructor rejects unsupported ids and non-finite values, and
 * for certain ids it also rejects fractional or negative values. The set copies its input into an
 * array for access by index and into a dictionary for lookup by id. The evaluator builds sets from
 * totals, and consumers read them by index or through GetValueOrDefault.
 */
using System;
using Raid.Core.MetaProgression;

namespace Raid.Gameplay.MetaProgression
{
    /// <summary>
    /// Одно контрактно типизированное суммируемое значение. Modifier только
    /// хранит значение; его смысл разрешают отдельные целевые системы.
    /// </summary>
    public readonly struct MetaProgressionModifier
    {
        public MetaProgressionModifier(
            MetaProgressionModifierId id,
            float value)
        {
            // Checks run in this order: supported id, finite value, whole value, non-negative
            // value. The first one that fails throws ArgumentOutOfRangeException. Example:
            // BloodCapacity 2.5 fails the whole-value check, BloodCapacity -1 fails the sign
            // check, and SkillCapacity -1 is accepted.
            EnsureSupportedId(id);
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "Значение Meta-модификатора должно быть конечным.");
            if (RequiresIntegerValue(id) && value != (float)Math.Truncate(value))
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    $"Meta-модификатор '{id}' должен " +
                    "иметь целое значение.");
            if (RequiresNonNegativeValue(id) && value < 0f)
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    $"Meta-модификатор '{id}' не " +
                    "может быть отрицательным.");

            Id = id;
            Value = value;
        }

        public MetaProgressionModifierId Id { get; }
        public float Value { get; }

        /// <summary>
        /// Ids whose totals are turned into ints by the capacity and cost code. Comparing the value
        /// with its truncated form rejects any fraction.
        /// </summary>
        private static bool RequiresIntegerValue(
            MetaProgressionModifierId id)
        {
            return id is
                MetaProgressionModifierId.SkillCapacity or
                MetaProgressionModifierId.BloodCapacity or
                MetaProgressionModifierId.BloodGuardCost;
        }

        /// <summary>
        /// SkillCapacity is absent from this list, so a negative capacity bonus is allowed.
        /// </summary>
        private static bool RequiresNonNegativeValue(
            MetaProgressionModifierId id)
        {
            return id is
                MetaProgressionModifierId.BloodCapacity or
                MetaProgressionModifierId.BloodGuardCost;
        }

        /// <summary>
        /// Accepts fourteen ids. Any other enum value throws, including one outside the declared
        /// members.
        /// </summary>
        private static void EnsureSupportedId(
            MetaProgressionModifierId id)
        {
            bool supported = id is
                MetaProgressionModifierId.MaxHealth or
                MetaProgressionModifierId.RangedDamage or
                MetaProgressionModifierId.RangedHealthCost or
                MetaProgressionModifierId.InvulnerabilityDuration or
                MetaProgressionModifierId.DodgeChance or
                MetaProgressionModifierId.LaserDamage or
                MetaProgressionModifierId.LaserHealthCost or
                MetaProgressionModifierId.SkillCapacity or
                MetaProgressionModifierId.BloodGain or
                MetaProgressionModifierId.BloodCapacity or
                MetaProgressionModifierId.LaserBloodCost or
                MetaProgressionModifierId.DashCooldown or
                MetaProgressionModifierId.BloodGuardCost or
                MetaProgressionModifierId.MovementSpeed;

            if (!supported)
                throw new ArgumentOutOfRangeException(
                    nameof(id),
                    id,
                    "Тип Meta-модификатора не поддерживается.");
        }
    }

    /// <summary>
    /// Read-only collection of modifiers keyed by id, filled once in the constructor.
    /// </summary>
    public sealed class MetaProgressionModifierSet
    {
        public MetaProgressionModifierSet(
            System.Collections.Generic.IReadOnlyList<MetaProgressionModifier>
                modifiers)
        {
            if (modifiers == null)
                throw new ArgumentNullException(nameof(modifiers));

            _modifiers =
                new MetaProgressionModifier[modifiers.Count];
            _valuesById = new System.Collections.Generic.Dictionary<
                MetaProgressionModifierId,
                float>(modifiers.Count);

            for (int i = 0; i < modifiers.Count; i++)
            {
                MetaProgressionModifier modifier = modifiers[i];
                // A repeated id throws ArgumentException, so each id maps to exactly one value.
                // Code that may meet repeats, such as the evaluator, sums them before building a
                // set.
                if (_valuesById.ContainsKey(modifier.Id))
                    throw new ArgumentException(
                        "Набор содержит повторяющийся " +
                        $"Meta Modifier Id '{modifier.Id}'.",
                        nameof(modifiers));

                _modifiers[i] = modifier;
                _valuesById.Add(modifier.Id, modifier.Value);
            }
        }

        public int Count => _modifiers.Length;

        public MetaProgressionModifier GetAt(int index)
        {
            // Casting to uint turns a negative index into a large value, so one comparison rejects
            // both ends of the range.
            if ((uint)index >= (uint)_modifiers.Length)
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс Meta-модификатора находится за " +
                    "пределами набора.");

            return _modifiers[index];
        }

        public bool TryGetValue(
            MetaProgressionModifierId id,
            out float value)
        {
            return _valuesById.TryGetValue(id, out value);
        }

        /// <summary>
        /// A missing id reads as 0, the neutral value for these additive totals, so consumers treat
        /// an absent modifier as no change.
        /// </summary>
        public float GetValueOrDefault(
            MetaProgressionModifierId id)
        {
            return TryGetValue(id, out float value) ? value : 0f;
        }

        /// <summary>
        /// One instance serves every empty result; no member changes a set's contents after
        /// construction.
        /// </summary>
        public static MetaProgressionModifierSet Empty { get; } =
            new MetaProgressionModifierSet(
                System.Array.Empty<MetaProgressionModifier>());

        private readonly MetaProgressionModifier[] _modifiers;
        private readonly System.Collections.Generic.Dictionary<
            MetaProgressionModifierId,
            float> _valuesById;
    }
}
