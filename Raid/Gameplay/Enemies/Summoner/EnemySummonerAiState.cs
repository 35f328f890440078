/*
 * An immutable snapshot of the summoner's aggro status: whether it is engaged and the radius
 * currently in effect. The constructor requires a finite positive radius and sets a private flag,
 * so a constructed state can be told apart from default(EnemySummonerAiState). Equality and
 * hashing cover the flag as well as both public values.
 */
using System;

namespace Raid.Gameplay.Enemies.Summoner
{
    public readonly struct EnemySummonerAiState : IEquatable<EnemySummonerAiState>
    {
        /// <summary>
        /// Set only by the constructor. A default instance leaves it false with radius 0, and
        /// IsInitialized then reports false.
        /// </summary>
        private readonly bool _isInitialized;

        public EnemySummonerAiState(bool isEngaged, float currentAggroRadius)
        {
            if (!IsPositiveFinite(currentAggroRadius))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(currentAggroRadius),
                    currentAggroRadius,
                    "Текущий радиус агро должен быть конечным и положительным.");
            }

            IsEngaged = isEngaged;
            CurrentAggroRadius = currentAggroRadius;
            _isInitialized = true;
        }

        public bool IsEngaged { get; }

        public float CurrentAggroRadius { get; }

        /// <summary>
        /// The radius check repeats the constructor's rule, so the flag alone is not the only thing
        /// that decides the result.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized && IsPositiveFinite(CurrentAggroRadius);

        /// <summary>
        /// The radius is compared exactly. The hidden flag takes part, so equality matches the full
        /// field set used by GetHashCode.
        /// </summary>
        public bool Equals(EnemySummonerAiState other)
        {
            return IsEngaged == other.IsEngaged &&
                   CurrentAggroRadius.Equals(other.CurrentAggroRadius) &&
                   _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is EnemySummonerAiState other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = IsEngaged.GetHashCode();
                hashCode = (hashCode * 397) ^ CurrentAggroRadius.GetHashCode();
                hashCode = (hashCode * 397) ^ _isInitialized.GetHashCode();
                return hashCode;
            }
        }

        private static bool IsPositiveFinite(float value)
        {
            return !float.IsNaN(value)
                && !float.IsInfinity(value)
                && value > 0.0f;
        }
    }
}
