/*
 * Immutable, validated stat modifier. The constructor rejects unknown stat ids, unknown modes,
 * non-finite values and negative multipliers, then marks the instance initialized. A default value
 * of the struct bypasses the constructor and reports IsInitialized false, which is how the player
 * document detects unset entries.
 */
using System;

namespace Raid.Application.Save
{
    /// <summary>
    /// Проверенный модификатор внутри Run-документа.
    /// </summary>
    public readonly struct RunPlayerStatModifierSaveDocument
    {
        /// <summary>
        /// Set only by the constructor; it is false in default(RunPlayerStatModifierSaveDocument)
        /// and in zero-filled arrays.
        /// </summary>
        private readonly bool _isInitialized;

        public RunPlayerStatModifierSaveDocument(
            RunPlayerStatId statId,
            RunPlayerStatModifierMode mode,
            float value)
        {
            // Validation order is stat id, then mode, then value, so the first bad argument
            // decides the exception.
            EnsureKnownStatId(statId);
            EnsureKnownMode(mode);

            if (!IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "Значение модификатора должно быть конечным.");
            }

            // Only Multiplier must be non-negative; Flat and PercentAdd accept any finite value,
            // including negatives.
            if (mode == RunPlayerStatModifierMode.Multiplier &&
                value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "Multiplier должен быть неотрицательным.");
            }

            // Properties are assigned only after all checks pass.
            StatId = statId;
            Mode = mode;
            Value = value;
            _isInitialized = true;
        }

        public RunPlayerStatId StatId { get; }

        public RunPlayerStatModifierMode Mode { get; }

        public float Value { get; }

        public bool IsInitialized => _isInitialized;

        private static void EnsureKnownStatId(RunPlayerStatId statId)
        {
            // Accepts the whole range between MaxHealth and KillShieldDuration, so this depends
            // on the enum values being contiguous and in that order.
            if (statId >= RunPlayerStatId.MaxHealth &&
                statId <= RunPlayerStatId.KillShieldDuration)
            {
                return;
            }

            throw new ArgumentOutOfRangeException(
                nameof(statId),
                statId,
                "Неизвестная характеристика игрока.");
        }

        private static void EnsureKnownMode(
            RunPlayerStatModifierMode mode)
        {
            // Any other value cast into the enum, such as an out-of-range integer, is rejected.
            if (mode == RunPlayerStatModifierMode.Flat ||
                mode == RunPlayerStatModifierMode.Multiplier ||
                mode == RunPlayerStatModifierMode.PercentAdd)
            {
                return;
            }

            throw new ArgumentOutOfRangeException(
                nameof(mode),
                mode,
                "Неизвестный режим модификатора.");
        }

        /// <summary>
        /// Rejects NaN and both infinities; a large finite value such as 1e30f is still accepted.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
