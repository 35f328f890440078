using System;

namespace Raid.Gameplay.Observations
{
    /// <summary>
    /// Наблюдение за наличием боковой опоры под телом.
    /// </summary>
    public readonly struct GroundSupportObservation : IEquatable<GroundSupportObservation>
    {
        /// <summary>
        /// This flag separates a default value, meaning no observation, from a constructed one
        /// reporting no support on either side. In both cases the two support flags are false.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Создаёт наблюдение за боковой опорой.
        /// </summary>
        public GroundSupportObservation(
            bool hasSupportLeft,
            bool hasSupportRight)
        {
            HasSupportLeft = hasSupportLeft;
            HasSupportRight = hasSupportRight;
            _isInitialized = true;
        }

        /// <summary>
        /// Есть ли опора слева.
        /// </summary>
        public bool HasSupportLeft { get; }

        /// <summary>
        /// Есть ли опора справа.
        /// </summary>
        public bool HasSupportRight { get; }

        /// <summary>
        /// Есть ли опора слева и справа одновременно.
        /// </summary>
        public bool HasSupportOnBothSides =>
            HasSupportLeft && HasSupportRight;

        /// <summary>
        /// Инициализировано ли значение опоры.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Because the flag is compared, default and new(false, false) are unequal even though both
        /// report no support.
        /// </summary>
        public bool Equals(GroundSupportObservation other)
        {
            return HasSupportLeft == other.HasSupportLeft &&
                   HasSupportRight == other.HasSupportRight &&
                   _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is GroundSupportObservation other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hash covers the same three fields as Equals.
                int hash = HasSupportLeft.GetHashCode();
                hash = hash * 397 ^ HasSupportRight.GetHashCode();
                return hash * 397 ^ _isInitialized.GetHashCode();
            }
        }

        public static bool operator ==(
            GroundSupportObservation left,
            GroundSupportObservation right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(
            GroundSupportObservation left,
            GroundSupportObservation right)
        {
            return !left.Equals(right);
        }
    }
}
