/*
 * Holds authored settings for world-space Blood Crystals as a Unity ScriptableObject asset created
 * from the asset menu: a type identifier, healing, an optional pickup effect with its stack count,
 * the pickup mode, lifetime and pickup delay, ejection speeds, and timings and pixel distances for
 * the HUD flight. Each serialized field starts at a named default and is exposed through a
 * read-only property. OnValidate, which Unity calls in the editor when the asset loads or an
 * inspector value changes, rewrites the fields into consistent ranges. It uses two normalize
 * helpers that fall back to the defaults on NaN or infinity.
 */
using Raid.Content.Gameplay.Effects;
using UnityEngine;

namespace Raid.Content.Gameplay.BloodCrystals
{
    /// <summary>
    /// Enumerates every pickup rule supported by Blood Crystals.
    /// </summary>
    public enum BloodCrystalPickupMode
    {
        /// <summary>
        /// Requires the affected player to make contact with the spawned
        /// Blood Crystal.
        /// </summary>
        Contact = 0,

        /// <summary>
        /// Automatically collects the Blood Crystal when the affected player
        /// is eligible, without requiring contact.
        /// </summary>
        AutomaticPlayer = 1
    }

    /// <summary>
    /// Stores authored identity, consumption, lifetime, ejection and
    /// presentation settings for world-space Blood Crystals.
    /// </summary>
    [CreateAssetMenu(
        fileName = "BloodCrystalProfile",
        menuName = "Raid/Gameplay/Blood Crystal Profile")]
    public sealed class BloodCrystalSettingsSO : ScriptableObject
    {
        /// <summary>
        /// Smallest value the inspector accepts for strictly positive fields, and the gap
        /// OnValidate keeps between pickup delay and world lifetime; with the default lifetime of 8
        /// the delay is capped at 7.99.
        /// </summary>
        private const float MinimumPositiveValue = 0.01f;
        /// <summary>
        /// Serves as the default stack count, the inspector floor for that field, the lower clamp
        /// bound in OnValidate and the value forced when no pickup effect is assigned.
        /// </summary>
        private const int DefaultEffectStackCount = 1;
        /// <summary>
        /// Fallback identifier written back by OnValidate when the authored type id is null, empty
        /// or only whitespace.
        /// </summary>
        private const string DefaultTypeId = "blood.default";
        /// <summary>
        /// The remaining defaults are the initial field values of a new asset and the fallbacks
        /// OnValidate restores when a field is non-finite or, for strictly positive fields, zero or
        /// negative.
        /// </summary>
        private const float DefaultHealAmount = 10.0f;
        private const float DefaultWorldLifetime = 8.0f;
        private const float DefaultPickupDelay = 0.25f;
        private const float DefaultMinimumHorizontalEjectionSpeed = 1.5f;
        private const float DefaultMaximumHorizontalEjectionSpeed = 3.0f;
        private const float DefaultVerticalEjectionSpeed = 4.0f;
        private const float DefaultHudLiftDuration = 0.15f;
        private const float DefaultHudLiftDistancePixels = 32.0f;
        private const float DefaultHudFlightSpeedPixelsPerSecond = 900.0f;
        private const float DefaultHudFlightArcHeightPixels = 60.0f;
        private const float DefaultHudArrivalDistancePixels = 12.0f;
        private const float DefaultHudAbsorbDuration = 0.13f;
        private const float DefaultWorldFadeOutDuration = 0.45f;
        private const float DefaultHudApproachOffsetFromHealthBarPixels = 20.0f;
        private const float DefaultHudAbsorbOffsetFromHealthBarPixels = 4.0f;

        [Header("Identity")]
        [SerializeField] private string _typeId = DefaultTypeId;

        [Header("Gameplay")]
        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _healAmount = DefaultHealAmount;

        /// <summary>
        /// The Min attribute only limits inspector input; OnValidate also clamps this count to the
        /// assigned effect's MaximumStacks and resets it to 1 when no effect is set.
        /// </summary>
        [SerializeField]
        [Min(DefaultEffectStackCount)]
        private int _effectStackCount = DefaultEffectStackCount;

        /// <summary>
        /// Optional; a null reference is valid and makes OnValidate reset the stack count to 1.
        /// </summary>
        [SerializeField] private CreatureEffectDefinitionSO _pickupEffect;

        /// <summary>
        /// A C# enum field can hold any int, so OnValidate replaces values outside the two named
        /// members with Contact.
        /// </summary>
        [SerializeField]
        private BloodCrystalPickupMode _pickupMode = BloodCrystalPickupMode.Contact;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _worldLifetime = DefaultWorldLifetime;

        /// <summary>
        /// Zero is accepted; OnValidate caps this delay at WorldLifetime minus 0.01 so it stays
        /// below the lifetime.
        /// </summary>
        [SerializeField]
        [Min(0.0f)]
        private float _pickupDelay = DefaultPickupDelay;

        /// <summary>
        /// The minimum and maximum horizontal speeds form a range; OnValidate raises the maximum to
        /// the minimum when it is smaller, so an authored 3 and 2 become 3 and 3.
        /// </summary>
        [Header("Ejection")]
        [SerializeField]
        [Min(0.0f)]
        private float _minimumHorizontalEjectionSpeed =
            DefaultMinimumHorizontalEjectionSpeed;

        [SerializeField]
        [Min(0.0f)]
        private float _maximumHorizontalEjectionSpeed =
            DefaultMaximumHorizontalEjectionSpeed;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _verticalEjectionSpeed = DefaultVerticalEjectionSpeed;

        [Header("World Presentation")]
        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _worldFadeOutDuration = DefaultWorldFadeOutDuration;

        [Header("HUD Presentation")]
        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _hudLiftDuration = DefaultHudLiftDuration;

        [SerializeField]
        [Min(0.0f)]
        private float _hudLiftDistancePixels = DefaultHudLiftDistancePixels;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _hudFlightSpeedPixelsPerSecond =
            DefaultHudFlightSpeedPixelsPerSecond;

        [SerializeField]
        [Min(0.0f)]
        private float _hudFlightArcHeightPixels = DefaultHudFlightArcHeightPixels;

        /// <summary>
        /// Both health-bar offsets accept zero; finite negative values are clamped to 0 rather than
        /// replaced by the default.
        /// </summary>
        [SerializeField]
        [Min(0.0f)]
        private float _hudApproachOffsetFromHealthBarPixels =
            DefaultHudApproachOffsetFromHealthBarPixels;

        [SerializeField]
        [Min(0.0f)]
        private float _hudAbsorbOffsetFromHealthBarPixels =
            DefaultHudAbsorbOffsetFromHealthBarPixels;

        [SerializeField]
        [Min(0.0f)]
        private float _hudArrivalDistancePixels =
            DefaultHudArrivalDistancePixels;

        [SerializeField]
        [Min(MinimumPositiveValue)]
        private float _hudAbsorbDuration = DefaultHudAbsorbDuration;

        /// <summary>
        /// Gets the authored pickup mode. Validation maps unknown values to
        /// contact collection.
        /// </summary>
        public BloodCrystalPickupMode PickupMode => _pickupMode;

        /// <summary>
        /// Gets the trimmed authored Blood Crystal type identifier.
        /// </summary>
        public string TypeId => _typeId;

        /// <summary>
        /// Gets the configured positive healing amount.
        /// </summary>
        public float HealAmount => _healAmount;

        /// <summary>
        /// Gets the optional Creature Effect applied on pickup.
        /// </summary>
        public CreatureEffectDefinitionSO PickupEffect => _pickupEffect;

        /// <summary>
        /// Gets the positive effect stack quantity.
        /// Values above the applied definition's stack limit are clamped to
        /// that maximum.
        /// </summary>
        public int EffectStackCount => _effectStackCount;

        /// <summary>
        /// Gets the positive duration after spawn before the world crystal
        /// despawns.
        /// </summary>
        public float WorldLifetime => _worldLifetime;

        /// <summary>
        /// Gets the non-negative collection-enable delay.
        /// Validation keeps this strictly below WorldLifetime.
        /// </summary>
        public float PickupDelay => _pickupDelay;

        /// <summary>
        /// Gets the non-negative minimum physical horizontal selector speed.
        /// </summary>
        public float MinimumHorizontalEjectionSpeed =>
            _minimumHorizontalEjectionSpeed;

        /// <summary>
        /// Gets the non-negative selector maximum. Validation additionally
        /// guarantees MaximumHorizontalEjectionSpeed >= MinimumHorizontalEjectionSpeed.
        /// </summary>
        public float MaximumHorizontalEjectionSpeed =>
            _maximumHorizontalEjectionSpeed;

        /// <summary>
        /// Gets the strictly positive physical upward ejection speed.
        /// </summary>
        public float VerticalEjectionSpeed => _verticalEjectionSpeed;

        /// <summary>
        /// Strictly positive after validation, falling back to 0.15 on zero, negative or non-finite
        /// input.
        /// </summary>
        public float HudLiftDuration => _hudLiftDuration;

        /// <summary>
        /// Non-negative after validation; negative input becomes 0 and non-finite input becomes 32.
        /// </summary>
        public float HudLiftDistancePixels => _hudLiftDistancePixels;

        /// <summary>
        /// Strictly positive after validation, falling back to 900 on zero, negative or non-finite
        /// input.
        /// </summary>
        public float HudFlightSpeedPixelsPerSecond =>
            _hudFlightSpeedPixelsPerSecond;

        /// <summary>
        /// Non-negative after validation; non-finite input falls back to 60.
        /// </summary>
        public float HudFlightArcHeightPixels => _hudFlightArcHeightPixels;

        /// <summary>
        /// Non-negative after validation; non-finite input falls back to 12.
        /// </summary>
        public float HudArrivalDistancePixels => _hudArrivalDistancePixels;

        /// <summary>
        /// Strictly positive after validation, falling back to 0.13.
        /// </summary>
        public float HudAbsorbDuration => _hudAbsorbDuration;

        /// <summary>
        /// Gets the strictly positive world-sprite fade duration.
        /// </summary>
        public float WorldFadeOutDuration => _worldFadeOutDuration;

        /// <summary>
        /// Gets the non-negative additional traveling Blood Crystal overlap
        /// offset from the affected player's visible health bar per axis.
        /// </summary>
        public float HudApproachOffsetFromHealthBarPixels =>
            _hudApproachOffsetFromHealthBarPixels;

        /// <summary>
        /// Gets the non-negative additional absorbed Blood Crystal render
        /// offset from its arrival-snapped health-bar pose per axis.
        /// </summary>
        public float HudAbsorbOffsetFromHealthBarPixels =>
            _hudAbsorbOffsetFromHealthBarPixels;

        /// <summary>
        /// Order matters here: the lifetime is normalized before it bounds the pickup delay, and
        /// both horizontal speeds are normalized before they are compared.
        /// </summary>
        private void OnValidate()
        {
            // Blank identifiers get the default; otherwise surrounding whitespace is removed, so "
            // blood.x " becomes "blood.x".
            if (string.IsNullOrWhiteSpace(_typeId))
            {
                _typeId = DefaultTypeId;
            }
            else
            {
                _typeId = _typeId.Trim();
            }

            _healAmount = NormalizePositiveFinite(
                _healAmount,
                DefaultHealAmount);

            if (_pickupEffect == null)
            {
                _effectStackCount = DefaultEffectStackCount;
            }
            else
            {

                // Mathf.Max keeps the upper bound at least 1, matching the lower bound, so an
                // effect with MaximumStacks 0 yields limit 1 and a count of 5 becomes 1; with
                // MaximumStacks 3 the same count becomes 3.
                int appliedStackLimit = Mathf.Max(
                    1,
                    _pickupEffect.MaximumStacks);
                _effectStackCount = Mathf.Clamp(
                    _effectStackCount,
                    DefaultEffectStackCount,
                    appliedStackLimit);
            }

            if (_pickupMode != BloodCrystalPickupMode.Contact
                && _pickupMode != BloodCrystalPickupMode.AutomaticPlayer)
            {
                _pickupMode = BloodCrystalPickupMode.Contact;
            }

            _worldLifetime = NormalizePositiveFinite(
                _worldLifetime,
                DefaultWorldLifetime);
            _pickupDelay = NormalizeNonNegativeFinite(
                _pickupDelay,
                DefaultPickupDelay);
            // Lifetime minus 0.01, floored at 0: lifetime 8 allows up to 7.99, while a lifetime of
            // 0.005, positive but below the inspector minimum, allows only 0.
            float maximumPickupDelay = Mathf.Max(
                0.0f,
                _worldLifetime - MinimumPositiveValue);
            _pickupDelay = Mathf.Min(_pickupDelay, maximumPickupDelay);
            _minimumHorizontalEjectionSpeed = NormalizeNonNegativeFinite(
                _minimumHorizontalEjectionSpeed,
                DefaultMinimumHorizontalEjectionSpeed);
            _maximumHorizontalEjectionSpeed = NormalizeNonNegativeFinite(
                _maximumHorizontalEjectionSpeed,
                DefaultMaximumHorizontalEjectionSpeed);
            _worldFadeOutDuration = NormalizePositiveFinite(
                _worldFadeOutDuration,
                DefaultWorldFadeOutDuration);
            _hudApproachOffsetFromHealthBarPixels =
                NormalizeNonNegativeFinite(
                    _hudApproachOffsetFromHealthBarPixels,
                    DefaultHudApproachOffsetFromHealthBarPixels);
            _hudAbsorbOffsetFromHealthBarPixels =
                NormalizeNonNegativeFinite(
                    _hudAbsorbOffsetFromHealthBarPixels,
                    DefaultHudAbsorbOffsetFromHealthBarPixels);

            // Runs after both speeds are normalized, so the comparison never sees NaN.
            if (_maximumHorizontalEjectionSpeed
                < _minimumHorizontalEjectionSpeed)
            {
                _maximumHorizontalEjectionSpeed =
                    _minimumHorizontalEjectionSpeed;
            }

            _verticalEjectionSpeed = NormalizePositiveFinite(
                _verticalEjectionSpeed,
                DefaultVerticalEjectionSpeed);
            _hudLiftDuration = NormalizePositiveFinite(
                _hudLiftDuration,
                DefaultHudLiftDuration);
            _hudLiftDistancePixels = NormalizeNonNegativeFinite(
                _hudLiftDistancePixels,
                DefaultHudLiftDistancePixels);
            _hudFlightSpeedPixelsPerSecond = NormalizePositiveFinite(
                _hudFlightSpeedPixelsPerSecond,
                DefaultHudFlightSpeedPixelsPerSecond);
            _hudFlightArcHeightPixels = NormalizeNonNegativeFinite(
                _hudFlightArcHeightPixels,
                DefaultHudFlightArcHeightPixels);
            _hudArrivalDistancePixels = NormalizeNonNegativeFinite(
                _hudArrivalDistancePixels,
                DefaultHudArrivalDistancePixels);
            _hudAbsorbDuration = NormalizePositiveFinite(
                _hudAbsorbDuration,
                DefaultHudAbsorbDuration);
        }

        /// <summary>
        /// Replaces NaN, infinities, zero and negatives with the fallback; for example a heal
        /// amount of -2 becomes 10.
        /// </summary>
        private static float NormalizePositiveFinite(float value, float fallback)
        {
            if (!IsFinite(value) || value <= 0.0f)
            {
                return fallback;
            }

            return value;
        }

        /// <summary>
        /// Unlike the positive variant, only non-finite values take the fallback; finite negatives
        /// are clamped to 0, so -5 becomes 0 while NaN becomes the default.
        /// </summary>
        private static float NormalizeNonNegativeFinite(float value, float fallback)
        {
            if (!IsFinite(value))
            {
                return fallback;
            }

            return Mathf.Max(0.0f, value);
        }

        /// <summary>
        /// True for every value except NaN and positive or negative infinity.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
