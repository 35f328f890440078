/*
 * Identifies a scene transition by a positive 64-bit number, and the ids can be ordered. Zero or
 * negative input is rejected, so only the default value holds 0 and is uninitialized. Value throws
 * on that default. CompareTo, equality and ToString read the raw number, so they also work on a
 * default id.
 */
namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Идентификатор перехода между сценами.
    /// </summary>
    public readonly struct SceneTransitionId : System.IEquatable<SceneTransitionId>, System.IComparable<SceneTransitionId>
    {
        private readonly long _value;

        public SceneTransitionId(long value)
        {
            // Rejecting 0 keeps the default value distinct from every constructed id.
            if (value <= 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(value), "Идентификатор перехода должен быть положительным.");
            }

            _value = value;
        }

        /// <summary>
        /// Признак инициализации.
        /// </summary>
        public bool IsInitialized => _value > 0;

        /// <summary>
        /// Числовое значение идентификатора.
        /// </summary>
        public long Value
        {
            get
            {
                EnsureInitialized();
                return _value;
            }
        }

        /// <summary>
        /// This compares raw numbers, so a default id (0) sorts before every valid id, and id 2
        /// sorts before id 10.
        /// </summary>
        public int CompareTo(SceneTransitionId other)
        {
            return _value.CompareTo(other._value);
        }

        public bool Equals(SceneTransitionId other)
        {
            return _value == other._value;
        }

        public override bool Equals(object obj)
        {
            return obj is SceneTransitionId id && Equals(id);
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        public override string ToString()
        {
            // A default id prints as an empty string rather than "0", so it cannot be confused
            // with a real number.
            return IsInitialized ? _value.ToString() : string.Empty;
        }

        public static bool operator ==(SceneTransitionId left, SceneTransitionId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SceneTransitionId left, SceneTransitionId right)
        {
            return !left.Equals(right);
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new System.InvalidOperationException("Идентификатор перехода не был инициализирован.");
            }
        }
    }
}
