/*
 * Describes one change to a single creature stat: the target stat id, a mode of Flat, PercentAdd
 * or Multiplier, and an amount. The constructor passes the stat id to CreatureStatCatalog.GetIndex
 * and discards the result, then checks the mode and the value, throwing
 * ArgumentOutOfRangeException when either fails. A constructed modifier therefore carries one of
 * the three listed modes and a finite value. Modifiers compare and hash by all three fields.
 */
namespace Raid.Gameplay.Stats
{
    public readonly struct CreatureStatModifier : System.IEquatable<CreatureStatModifier>
    {
        public CreatureStatModifier(
            CreatureStatId statId,
            CreatureStatModifierMode mode,
            float value)
        {
            CreatureStatCatalog.GetIndex(statId);
            EnsureSupportedMode(mode);
            EnsureFinite(value, nameof(value));

            // Only the Multiplier mode is bounded below. A Multiplier of 0 is accepted and -0.5
            // throws, while a Flat or PercentAdd value of -0.5 passes.
            if (mode == CreatureStatModifierMode.Multiplier &&
                value < 0f)
            {
                throw new System.ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "Multiplier должен быть неотрицательным.");
            }

            StatId = statId;
            Mode = mode;
            Value = value;
        }

        public CreatureStatId StatId { get; }

        public CreatureStatModifierMode Mode { get; }

        public float Value { get; }

        public bool Equals(CreatureStatModifier other)
        {
            return StatId == other.StatId &&
                Mode == other.Mode &&
                Value.Equals(other.Value);
        }

        public override bool Equals(object obj)
        {
            return obj is CreatureStatModifier modifier && Equals(modifier);
        }

        /// <summary>
        /// Seeds the hash with the stat id as an int, then folds in the mode and the value using
        /// the same multiply-by-397 and XOR step as the stats structs. Unchecked lets overflow
        /// wrap.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (int)StatId;

                hashCode = (hashCode * 397) ^ (int)Mode;
                hashCode = (hashCode * 397) ^ Value.GetHashCode();

                return hashCode;
            }
        }

        public static bool operator ==(
            CreatureStatModifier left,
            CreatureStatModifier right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            CreatureStatModifier left,
            CreatureStatModifier right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Because the accepted modes are listed explicitly, any other value cast into the enum,
        /// such as (CreatureStatModifierMode)99, is rejected. A new mode can't be constructed until
        /// it is added here.
        /// </summary>
        private static void EnsureSupportedMode(
            CreatureStatModifierMode mode)
        {
            switch (mode)
            {
                case CreatureStatModifierMode.Flat:
                case CreatureStatModifierMode.PercentAdd:
                case CreatureStatModifierMode.Multiplier:
                    break;

                default:
                    throw new System.ArgumentOutOfRangeException(
                        nameof(mode),
                        mode,
                        "Режим модификатора не поддерживается.");
            }
        }

        /// <summary>
        /// Checks finiteness only. The sign rule depends on the mode and is applied in the
        /// constructor.
        /// </summary>
        private static void EnsureFinite(
            float value,
            string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new System.ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным.");
            }
        }
    }
}
