/*
 * Holds a creature's serialized health, outgoing damage multipliers, invulnerability time and two
 * resistance fractions, and repairs them in place. CreatePlayerDefault keeps the field
 * initializers, while CreateEnemyDefault overrides only the two resistances. Both Normalize entry
 * points call one Normalize that swaps NaN or infinite values for a fallback. It clamps finite
 * ones: health to at least 0.01, multipliers and duration to at least 0, and resistances to 0..1.
 * The player and enemy variants differ only in the resistance fallbacks.
 */
using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>
    /// Authoring data for a creature's health, damage multipliers, invulnerability,
    /// knockback, and hit-reaction resistance.
    /// </summary>
    [Serializable]
    public sealed class CreatureStatsSettings
    {
        /// <summary>
        /// Floor for max health, shared by the Min attribute and NormalizePositiveFinite, so a
        /// health of 0 or less becomes 0.01.
        /// </summary>
        private const float MinimumPositiveValue = 0.01f;
        private const float DefaultMaxHealth = 100f;
        private const float DefaultDamageMultiplier = 1f;
        private const float DefaultInvulnerabilityDuration = 0.25f;
        /// <summary>
        /// Only knockback resistance has different player and enemy defaults; both hit-reaction
        /// defaults are 0.
        /// </summary>
        private const float DefaultPlayerKnockbackResistance = 0.5f;
        private const float DefaultEnemyKnockbackResistance = 0f;
        private const float DefaultPlayerHitReactionResistance = 0f;
        private const float DefaultEnemyHitReactionResistance = 0f;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _maxHealth = DefaultMaxHealth;

        [SerializeField]
        [Min(0f)]
        private float _generalDamageMultiplier = DefaultDamageMultiplier;

        [SerializeField]
        [Min(0f)]
        private float _meleeDamageMultiplier = DefaultDamageMultiplier;

        [SerializeField]
        [Min(0f)]
        private float _rangedDamageMultiplier = DefaultDamageMultiplier;

        [SerializeField]
        [Min(0f)]
        private float _invulnerabilityDuration = DefaultInvulnerabilityDuration;

        /// <summary>
        /// The initializer is the player value 0.5, which CreateEnemyDefault replaces with 0 for
        /// enemies.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        private float _knockbackResistance = DefaultPlayerKnockbackResistance;

        /// <summary>
        /// No initializer, so it starts at the float default 0, which matches both hit-reaction
        /// default constants.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        private float _hitReactionResistance;

        /// <summary>
        /// Gets maximum health.
        /// </summary>
        public float MaxHealth => _maxHealth;

        /// <summary>
        /// Gets the general outgoing damage multiplier.
        /// </summary>
        public float GeneralDamageMultiplier => _generalDamageMultiplier;

        /// <summary>
        /// Gets the melee outgoing damage multiplier.
        /// </summary>
        public float MeleeDamageMultiplier => _meleeDamageMultiplier;

        /// <summary>
        /// Gets the ranged outgoing damage multiplier.
        /// </summary>
        public float RangedDamageMultiplier => _rangedDamageMultiplier;

        /// <summary>
        /// Gets invulnerability duration in seconds after successful damage.
        /// </summary>
        public float InvulnerabilityDuration => _invulnerabilityDuration;

        /// <summary>
        /// Gets knockback resistance from 0 to 1, where 1 fully resists knockback.
        /// </summary>
        public float KnockbackResistance => _knockbackResistance;

        /// <summary>
        /// Gets hit-reaction resistance from 0 to 1, where 1 fully resists hit-reaction movement lock and recovery.
        /// </summary>
        public float HitReactionResistance => _hitReactionResistance;

        /// <summary>
        /// Creates default settings for the player definition.
        /// </summary>
        public static CreatureStatsSettings CreatePlayerDefault()
        {
            return new CreatureStatsSettings();
        }

        /// <summary>
        /// Creates default settings for enemy definitions.
        /// </summary>
        public static CreatureStatsSettings CreateEnemyDefault()
        {
            // Sets private fields through an object initializer, which is allowed inside the
            // class; health, damage multipliers and invulnerability keep the shared defaults.
            return new CreatureStatsSettings
            {
                _knockbackResistance = DefaultEnemyKnockbackResistance,
                _hitReactionResistance = DefaultEnemyHitReactionResistance
            };
        }

        /// <summary>
        /// Resistance fallbacks apply only to NaN or infinite values; a finite out-of-range value
        /// is clamped, so an authored 1.3 becomes 1 rather than the default.
        /// </summary>
        internal void NormalizePlayerDefaults()
        {
            Normalize(DefaultPlayerKnockbackResistance, DefaultPlayerHitReactionResistance);
        }

        internal void NormalizeEnemyDefaults()
        {
            Normalize(DefaultEnemyKnockbackResistance, DefaultEnemyHitReactionResistance);
        }

        /// <summary>
        /// All three damage multipliers share the fallback 1, so a NaN multiplier becomes 1 while a
        /// negative one is clamped to 0.
        /// </summary>
        private void Normalize(float defaultKnockbackResistance, float defaultHitReactionResistance)
        {
            _maxHealth = NormalizePositiveFinite(_maxHealth, DefaultMaxHealth);
            _generalDamageMultiplier = NormalizeNonNegativeFinite(_generalDamageMultiplier, DefaultDamageMultiplier);
            _meleeDamageMultiplier = NormalizeNonNegativeFinite(_meleeDamageMultiplier, DefaultDamageMultiplier);
            _rangedDamageMultiplier = NormalizeNonNegativeFinite(_rangedDamageMultiplier, DefaultDamageMultiplier);
            _invulnerabilityDuration = NormalizeNonNegativeFinite(
                _invulnerabilityDuration,
                DefaultInvulnerabilityDuration);
            _knockbackResistance = NormalizeUnitInterval(_knockbackResistance, defaultKnockbackResistance);
            _hitReactionResistance = NormalizeUnitInterval(_hitReactionResistance, defaultHitReactionResistance);
        }

        /// <summary>
        /// Returns the fallback for non-finite input, otherwise at least 0.01: -20 gives 0.01 and
        /// 250 stays 250.
        /// </summary>
        private static float NormalizePositiveFinite(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(MinimumPositiveValue, value);
        }

        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(0f, value);
        }

        private static float NormalizeUnitInterval(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Clamp01(value);
        }

        /// <summary>
        /// Rejects NaN and both infinities; every other float counts as finite.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
