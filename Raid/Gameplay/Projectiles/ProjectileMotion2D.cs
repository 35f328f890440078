/*
 * Describes how a projectile travels in 2D, in one of two shapes. Linear motion has zero gravity
 * and a positive maximum travel distance; ballistic motion has positive gravity and no distance
 * limit. CreateLinear and CreateBallistic check their inputs and give the fields the other kind
 * does not use fixed values. IsInitialized later checks both the shared fields and that
 * kind-specific shape. The private constructor does no checks of its own, so the factories are
 * where the rules are enforced at creation, and initial velocity is derived on each read rather
 * than stored.
 */
using System;

using Raid.Gameplay.Aiming;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Projectiles;

public readonly struct ProjectileMotion2D : IEquatable<ProjectileMotion2D>
{
    private readonly bool _isInitialized;

    private ProjectileMotion2D(
        ProjectileMotionKind2D kind,
        AimDirection2D initialDirection,
        float initialSpeed,
        float gravity,
        bool hasTravelDistanceLimit,
        float maxTravelDistance)
    {
        Kind = kind;
        InitialDirection = initialDirection;
        InitialSpeed = initialSpeed;
        Gravity = gravity;
        HasTravelDistanceLimit = hasTravelDistanceLimit;
        MaxTravelDistance = maxTravelDistance;
        _isInitialized = true;
    }

    public ProjectileMotionKind2D Kind { get; }

    public AimDirection2D InitialDirection { get; }

    public float InitialSpeed { get; }

    public float Gravity { get; }

    /// <summary>
    /// True only for linear motion. Ballistic motion leaves it false and sets MaxTravelDistance to
    /// 0.
    /// </summary>
    public bool HasTravelDistanceLimit { get; }

    public float MaxTravelDistance { get; }

    /// <summary>
    /// Recomputed on every access. For example, direction components (1, 0) with speed 12 give
    /// velocity (12, 0).
    /// </summary>
    public LinearVelocity2D InitialVelocity
    {
        get
        {
            return new LinearVelocity2D(
                InitialDirection.X * InitialSpeed,
                InitialDirection.Y * InitialSpeed);
        }
    }

    public bool IsInitialized
    {
        get
        {
            // Gravity only has to be finite and non-negative here, so both kinds pass this shared
            // check. The switch below then tells them apart by their exact gravity and limit
            // values.
            if (!_isInitialized
                || !InitialDirection.IsInitialized
                || !IsPositiveFinite(InitialSpeed)
                || !IsNonNegativeFinite(Gravity))
            {
                return false;
            }

            switch (Kind)
            {
                // A linear motion with any gravity other than exactly 0, or without a positive
                // distance limit, is invalid.
                case ProjectileMotionKind2D.Linear:
                    return Gravity == 0.0f
                        && HasTravelDistanceLimit
                        && IsPositiveFinite(MaxTravelDistance);
                // MaxTravelDistance must be exactly 0, the value CreateBallistic writes.
                case ProjectileMotionKind2D.Ballistic:
                    return Gravity > 0.0f
                        && !HasTravelDistanceLimit
                        && MaxTravelDistance == 0.0f;
                // Kind values other than the two listed are invalid.
                default:
                    return false;
            }
        }
    }

    public static ProjectileMotion2D CreateLinear(
        AimDirection2D initialDirection,
        float initialSpeed,
        float maxTravelDistance)
    {
        EnsureDirection(initialDirection, nameof(initialDirection));
        EnsurePositiveFinite(initialSpeed, nameof(initialSpeed));
        EnsurePositiveFinite(maxTravelDistance, nameof(maxTravelDistance));

        // Gravity is forced to 0 and the limit flag to true. For example, CreateLinear(dir, 20,
        // 50) yields gravity 0, HasTravelDistanceLimit true and MaxTravelDistance 50.
        return new ProjectileMotion2D(
            ProjectileMotionKind2D.Linear,
            initialDirection,
            initialSpeed,
            0.0f,
            true,
            maxTravelDistance);
    }

    public static ProjectileMotion2D CreateBallistic(
        AimDirection2D initialDirection,
        float initialSpeed,
        float gravity)
    {
        EnsureDirection(initialDirection, nameof(initialDirection));
        EnsurePositiveFinite(initialSpeed, nameof(initialSpeed));
        // Gravity must be strictly positive. A zero value therefore throws here instead of
        // producing a ballistic motion that would fail the Gravity > 0 check in IsInitialized.
        EnsurePositiveFinite(gravity, nameof(gravity));

        return new ProjectileMotion2D(
            ProjectileMotionKind2D.Ballistic,
            initialDirection,
            initialSpeed,
            gravity,
            false,
            0.0f);
    }

    public bool Equals(ProjectileMotion2D other)
    {
        return Kind == other.Kind
            && InitialDirection.Equals(other.InitialDirection)
            && InitialSpeed.Equals(other.InitialSpeed)
            && Gravity.Equals(other.Gravity)
            && HasTravelDistanceLimit == other.HasTravelDistanceLimit
            && MaxTravelDistance.Equals(other.MaxTravelDistance)
            && _isInitialized == other._isInitialized;
    }

    public override bool Equals(object? obj)
    {
        return obj is ProjectileMotion2D other && Equals(other);
    }

    /// <summary>
    /// Hashes the same fields that Equals compares, so equal motions get equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = (int)Kind;
        hash = (hash * 397) ^ InitialDirection.GetHashCode();
        hash = (hash * 397) ^ InitialSpeed.GetHashCode();
        hash = (hash * 397) ^ Gravity.GetHashCode();
        hash = (hash * 397) ^ HasTravelDistanceLimit.GetHashCode();
        hash = (hash * 397) ^ MaxTravelDistance.GetHashCode();
        hash = (hash * 397) ^ _isInitialized.GetHashCode();
        return hash;
    }

    public static bool operator ==(ProjectileMotion2D left, ProjectileMotion2D right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(ProjectileMotion2D left, ProjectileMotion2D right)
    {
        return !left.Equals(right);
    }

    /// <summary>
    /// Shared by both factories, so both reject an uninitialized direction with the same
    /// ArgumentException.
    /// </summary>
    private static void EnsureDirection(AimDirection2D direction, string parameterName)
    {
        if (!direction.IsInitialized)
        {
            throw new ArgumentException(
                "Направление projectile должно быть инициализировано.",
                parameterName);
        }
    }

    private static void EnsurePositiveFinite(float value, string parameterName)
    {
        if (!IsPositiveFinite(value))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Значение должно быть конечным и положительным.");
        }
    }

    private static bool IsPositiveFinite(float value)
    {
        return IsFinite(value) && value > 0.0f;
    }

    private static bool IsNonNegativeFinite(float value)
    {
        return IsFinite(value) && value >= 0.0f;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
