/*
 * Bundles one ranged-weapon frame with the summoner's engaged flag and current aggro radius into a
 * single immutable value. The constructor rejects a weapon frame that is not initialized and any
 * radius that is not finite and positive. None is the default value, which reports IsInitialized
 * as false.
 */
using System;
using Raid.Gameplay.Weapons.EnemyRanged;

namespace Raid.Gameplay.Enemies.Summoner
{
    public readonly struct EnemySummonerFrame : IEquatable<EnemySummonerFrame>
    {
        private readonly bool _isInitialized;

        public EnemySummonerFrame(
            EnemyRangedWeaponFrame weaponFrame,
            bool isEngaged,
            float currentAggroRadius)
        {
            // The weapon frame's own IsInitialized decides this, so a default weapon frame cannot
            // be wrapped into a valid summoner frame.
            if (!weaponFrame.IsInitialized)
            {
                throw new ArgumentException(
                    "Summoner weapon frame должен быть инициализирован.",
                    nameof(weaponFrame));
            }

            if (!IsPositiveFinite(currentAggroRadius))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(currentAggroRadius),
                    currentAggroRadius,
                    "Summoner aggro radius должен быть конечным и положительным.");
            }

            WeaponFrame = weaponFrame;
            IsEngaged = isEngaged;
            CurrentAggroRadius = currentAggroRadius;
            _isInitialized = true;
        }

        /// <summary>
        /// All fields are zero or false here. With no initialized weapon frame and a radius of 0,
        /// IsInitialized is false.
        /// </summary>
        public static EnemySummonerFrame None => default;

        public EnemyRangedWeaponFrame WeaponFrame { get; }

        public bool IsEngaged { get; }

        public float CurrentAggroRadius { get; }

        /// <summary>
        /// Passes straight through to the weapon frame, so its value comes from
        /// EnemyRangedWeaponFrame.HasShot.
        /// </summary>
        public bool HasShot => WeaponFrame.HasShot;

        /// <summary>
        /// Requires the local flag, an initialized weapon frame and a positive finite radius
        /// together.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized
            && WeaponFrame.IsInitialized
            && IsPositiveFinite(CurrentAggroRadius);

        public bool Equals(EnemySummonerFrame other)
        {
            // Whether two frames match depends partly on EnemyRangedWeaponFrame.Equals, while the
            // radius is compared exactly.
            return WeaponFrame.Equals(other.WeaponFrame)
                && IsEngaged == other.IsEngaged
                && CurrentAggroRadius.Equals(other.CurrentAggroRadius)
                && _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is EnemySummonerFrame other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes in the same four values that Equals compares, so equal frames hash alike.
                int hash = WeaponFrame.GetHashCode();
                hash = (hash * 397) ^ IsEngaged.GetHashCode();
                hash = (hash * 397) ^ CurrentAggroRadius.GetHashCode();
                hash = (hash * 397) ^ _isInitialized.GetHashCode();
                return hash;
            }
        }

        private static bool IsPositiveFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0.0f;
        }
    }
}
