/*
 * Freezes every tuning value of an initialized crystal profile into one read-only value: crystal
 * type, heal amount, granted effect, world lifetime and fade, pickup delay and policy, ejection
 * speeds, and the timings and pixel offsets of the flight to the HUD. The constructor rejects an
 * uninitialized profile, while FromProfile maps the same input to the default None value instead
 * of throwing. IsInitialized does not rely on the construction flag alone and re-checks the copied
 * type id, effect grant and pickup policy. Equality and hashing cover every stored value plus that
 * flag, so snapshots compare and hash purely by value.
 */
using System;
using Raid.Gameplay.Effects;


namespace Raid.Gameplay.BloodCrystals;


/// <summary>
/// Неизменяемый снимок параметров кристалла, скопированный из инициализированного
/// <see cref="BloodCrystalProfileDefinition"/>: тип, лечение, выдаваемый эффект,
/// время жизни, политика подбора и параметры полёта к HUD.
/// </summary>
public readonly struct BloodCrystalDropSnapshot : IEquatable<BloodCrystalDropSnapshot>
{
    /// <summary>
    /// Set to true only by the constructor and false in default, which is how None is told apart
    /// from a built snapshot.
    /// </summary>
    private readonly bool _isInitialized;

    /// <summary>
    /// Копирует все параметры профиля в снимок. Профиль должен быть инициализирован.
    /// </summary>
    public BloodCrystalDropSnapshot(BloodCrystalProfileDefinition profile)
    {
        // Fails fast here, whereas FromProfile checks the same flag first and returns None
        // instead.
        if (!profile.IsInitialized)
        {
            throw new ArgumentException(
                "Профиль кристалла должен быть инициализирован.",
                nameof(profile));
        }

        TypeId = profile.TypeId;
        HealAmount = profile.HealAmount;
        EffectGrant = profile.EffectGrant;
        WorldLifetime = profile.WorldLifetime;
        PickupDelay = profile.PickupDelay;
        PickupPolicy = profile.PickupPolicy;
        MinimumHorizontalEjectionSpeed = profile.MinimumHorizontalEjectionSpeed;
        MaximumHorizontalEjectionSpeed = profile.MaximumHorizontalEjectionSpeed;
        VerticalEjectionSpeed = profile.VerticalEjectionSpeed;
        HudLiftDuration = profile.HudLiftDuration;
        HudLiftDistancePixels = profile.HudLiftDistancePixels;
        HudFlightSpeedPixelsPerSecond = profile.HudFlightSpeedPixelsPerSecond;
        HudFlightArcHeightPixels = profile.HudFlightArcHeightPixels;
        HudArrivalDistancePixels = profile.HudArrivalDistancePixels;
        HudAbsorbDuration = profile.HudAbsorbDuration;
        WorldFadeOutDuration = profile.WorldFadeOutDuration;
        HudApproachOffsetFromHealthBarPixels = profile.HudApproachOffsetFromHealthBarPixels;
        HudAbsorbOffsetFromHealthBarPixels = profile.HudAbsorbOffsetFromHealthBarPixels;
        // Set last, after all values are copied; a default snapshot never runs this line, so its
        // flag stays false.
        _isInitialized = true;
    }


    /// <summary>
    /// All values are zero and the flag is false, so IsInitialized is false and EffectGrant is the
    /// empty grant.
    /// </summary>
    public static BloodCrystalDropSnapshot None => default;


    /// <summary>
    /// Создаёт снимок из профиля; для неинициализированного профиля возвращает <see cref="None"/>.
    /// </summary>
    public static BloodCrystalDropSnapshot FromProfile(BloodCrystalProfileDefinition profile)
    {
        // The flag is checked before calling the constructor, so this path never throws for an
        // uninitialized profile.
        return profile.IsInitialized ? new BloodCrystalDropSnapshot(profile) : None;
    }


    public BloodCrystalTypeId TypeId { get; }

    public float HealAmount { get; }

    public BloodCrystalEffectGrantDefinition EffectGrant { get; }

    public float WorldLifetime { get; }

    public float WorldFadeOutDuration { get; }

    public float HudApproachOffsetFromHealthBarPixels { get; }

    public float HudAbsorbOffsetFromHealthBarPixels { get; }

    public float PickupDelay { get; }

    public BloodCrystalPickupPolicy PickupPolicy { get; }

    public float MinimumHorizontalEjectionSpeed { get; }

    public float MaximumHorizontalEjectionSpeed { get; }

    public float VerticalEjectionSpeed { get; }

    public float HudLiftDuration { get; }

    public float HudLiftDistancePixels { get; }

    public float HudFlightSpeedPixelsPerSecond { get; }

    public float HudFlightArcHeightPixels { get; }

    public float HudArrivalDistancePixels { get; }

    public float HudAbsorbDuration { get; }


    /// <summary>
    /// True only when the snapshot came from the constructor and the copied values pass their own
    /// checks. A default type id, an effect grant whose stack count does not fit its effect, or any
    /// pickup policy other than Contact or AutomaticPlayer makes it false even after successful
    /// construction.
    /// </summary>
    public bool IsInitialized => _isInitialized
        && TypeId.IsInitialized
        && EffectGrant.IsValid
        && IsSupportedPickupPolicy(PickupPolicy);


    /// <summary>
    /// Uses float.Equals rather than ==, so two NaN values compare equal; EffectGrant compares only
    /// by effect id and stack count. The construction flag is compared too, so None differs from a
    /// constructed snapshot even if every copied value were zero.
    /// </summary>
    public bool Equals(BloodCrystalDropSnapshot other) =>
        TypeId.Equals(other.TypeId) &&
        HealAmount.Equals(other.HealAmount) &&
        EffectGrant.Equals(other.EffectGrant) &&
        WorldLifetime.Equals(other.WorldLifetime) &&
        PickupDelay.Equals(other.PickupDelay) &&
        PickupPolicy == other.PickupPolicy &&
        MinimumHorizontalEjectionSpeed.Equals(other.MinimumHorizontalEjectionSpeed) &&
        MaximumHorizontalEjectionSpeed.Equals(other.MaximumHorizontalEjectionSpeed) &&
        VerticalEjectionSpeed.Equals(other.VerticalEjectionSpeed) &&
        HudLiftDuration.Equals(other.HudLiftDuration) &&
        HudLiftDistancePixels.Equals(other.HudLiftDistancePixels) &&
        HudFlightSpeedPixelsPerSecond.Equals(other.HudFlightSpeedPixelsPerSecond) &&
        HudFlightArcHeightPixels.Equals(other.HudFlightArcHeightPixels) &&
        HudArrivalDistancePixels.Equals(other.HudArrivalDistancePixels) &&
        HudAbsorbDuration.Equals(other.HudAbsorbDuration) &&
        WorldFadeOutDuration.Equals(other.WorldFadeOutDuration) &&
        HudApproachOffsetFromHealthBarPixels.Equals(other.HudApproachOffsetFromHealthBarPixels) &&
        HudAbsorbOffsetFromHealthBarPixels.Equals(other.HudAbsorbOffsetFromHealthBarPixels) &&
        _isInitialized == other._isInitialized;


    public override bool Equals(object obj) => obj is BloodCrystalDropSnapshot other && Equals(other);


    public override int GetHashCode()
    {
        // Folds each value into the hash in turn by multiplying by 397 and xoring; overflow wraps
        // in the default unchecked context. Every value that Equals compares is included, in the
        // same order, ending with the construction flag.
        int hash = TypeId.GetHashCode();
        hash = (hash * 397) ^ HealAmount.GetHashCode();
        hash = (hash * 397) ^ EffectGrant.GetHashCode();
        hash = (hash * 397) ^ WorldLifetime.GetHashCode();
        hash = (hash * 397) ^ PickupDelay.GetHashCode();
        hash = (hash * 397) ^ PickupPolicy.GetHashCode();
        hash = (hash * 397) ^ MinimumHorizontalEjectionSpeed.GetHashCode();
        hash = (hash * 397) ^ MaximumHorizontalEjectionSpeed.GetHashCode();
        hash = (hash * 397) ^ VerticalEjectionSpeed.GetHashCode();
        hash = (hash * 397) ^ HudLiftDuration.GetHashCode();
        hash = (hash * 397) ^ HudLiftDistancePixels.GetHashCode();
        hash = (hash * 397) ^ HudFlightSpeedPixelsPerSecond.GetHashCode();
        hash = (hash * 397) ^ HudFlightArcHeightPixels.GetHashCode();
        hash = (hash * 397) ^ HudArrivalDistancePixels.GetHashCode();
        hash = (hash * 397) ^ HudAbsorbDuration.GetHashCode();
        hash = (hash * 397) ^ WorldFadeOutDuration.GetHashCode();
        hash = (hash * 397) ^ HudApproachOffsetFromHealthBarPixels.GetHashCode();
        hash = (hash * 397) ^ HudAbsorbOffsetFromHealthBarPixels.GetHashCode();
        return (hash * 397) ^ _isInitialized.GetHashCode();
    }

    /// <summary>
    /// Допустимы только подбор касанием и автоматический подбор игроком.
    /// </summary>
    private static bool IsSupportedPickupPolicy(BloodCrystalPickupPolicy pickupPolicy) =>
        pickupPolicy == BloodCrystalPickupPolicy.Contact || pickupPolicy == BloodCrystalPickupPolicy.AutomaticPlayer;


    /// <summary>
    /// Both operators delegate to Equals and follow the same value-wise rules.
    /// </summary>
    public static bool operator ==(BloodCrystalDropSnapshot left, BloodCrystalDropSnapshot right) => left.Equals(right);

    public static bool operator !=(BloodCrystalDropSnapshot left, BloodCrystalDropSnapshot right) => !left.Equals(right);
}
