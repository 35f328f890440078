/*
 * Holds a checked launch for a 2D ballistic shot: direction, speed, gravity, flight time, and the
 * initial velocity derived from direction and speed. Only code in the same assembly can build one,
 * through the internal constructor, which rejects an uninitialized direction and any number that
 * is not finite and positive. A default instance reports IsInitialized false. Equality and hashing
 * cover every stored value, so solutions can be compared or used as keys.
 */
using System;

using Raid.Gameplay.Aiming;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Projectiles;

public readonly struct ProjectileBallisticSolution2D : IEquatable<ProjectileBallisticSolution2D>
{
    private readonly bool _isInitialized;

    internal ProjectileBallisticSolution2D(
        AimDirection2D launchDirection,
        float launchSpeed,
        float gravity,
        float flightTime)
    {
        if (!launchDirection.IsInitialized)
        {
            throw new ArgumentException(
                "Направление запуска должно быть инициализировано.",
                nameof(launchDirection));
        }

        // Each check throws ArgumentOutOfRangeException for NaN, infinity, zero or a negative
        // value, so a gravity of 0 is rejected here.
        EnsurePositiveFinite(launchSpeed, nameof(launchSpeed));
        EnsurePositiveFinite(gravity, nameof(gravity));
        EnsurePositiveFinite(flightTime, nameof(flightTime));

        LaunchDirection = launchDirection;
        LaunchSpeed = launchSpeed;
        // Velocity is computed once, when the solution is built, by scaling the direction by the
        // speed. For example, components (0.6, 0.8) with speed 10 give (6, 8).
        InitialVelocity = new LinearVelocity2D(
            launchDirection.X * launchSpeed,
            launchDirection.Y * launchSpeed);
        Gravity = gravity;
        FlightTime = flightTime;
        _isInitialized = true;
    }

    public AimDirection2D LaunchDirection { get; }

    public float LaunchSpeed { get; }

    public LinearVelocity2D InitialVelocity { get; }

    public float Gravity { get; }

    public float FlightTime { get; }

    /// <summary>
    /// The flag is false for default(ProjectileBallisticSolution2D), which is how a built solution
    /// is told apart from a zeroed one.
    /// </summary>
    public bool IsInitialized =>
        _isInitialized &&
        LaunchDirection.IsInitialized &&
        IsPositiveFinite(LaunchSpeed) &&
        IsPositiveFinite(Gravity) &&
        IsPositiveFinite(FlightTime);

    /// <summary>
    /// float.Equals treats two NaN values as equal, unlike ==.
    /// </summary>
    public bool Equals(ProjectileBallisticSolution2D other)
    {
        return LaunchDirection.Equals(other.LaunchDirection)
            && LaunchSpeed.Equals(other.LaunchSpeed)
            && InitialVelocity.Equals(other.InitialVelocity)
            && Gravity.Equals(other.Gravity)
            && FlightTime.Equals(other.FlightTime)
            && _isInitialized == other._isInitialized;
    }

    public override bool Equals(object? obj)
    {
        return obj is ProjectileBallisticSolution2D other && Equals(other);
    }

    /// <summary>
    /// Mixes the same fields that Equals compares, so equal solutions get equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = LaunchDirection.GetHashCode();
        hash = (hash * 397) ^ LaunchSpeed.GetHashCode();
        hash = (hash * 397) ^ InitialVelocity.GetHashCode();
        hash = (hash * 397) ^ Gravity.GetHashCode();
        hash = (hash * 397) ^ FlightTime.GetHashCode();
        hash = (hash * 397) ^ _isInitialized.GetHashCode();
        return hash;
    }

    public static bool operator ==(
        ProjectileBallisticSolution2D left,
        ProjectileBallisticSolution2D right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(
        ProjectileBallisticSolution2D left,
        ProjectileBallisticSolution2D right)
    {
        return !left.Equals(right);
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
        return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0.0f;
    }
}
