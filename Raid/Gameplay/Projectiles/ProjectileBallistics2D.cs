using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Projectiles;

/// <summary>
/// Аналитическая баллистика projectile: положение и скорость на дуге под постоянной гравитацией
/// и решение запуска по высоте дуги. Gravity is a positive downward magnitude; zero gravity gives
/// straight-line motion.
/// </summary>
public static class ProjectileBallistics2D
{
    /// <summary>
    /// origin + v·t − (0, g·t²/2). Example: origin (0, 0), velocity (4, 10), gravity 10 and time 1
    /// give (4, 5).
    /// </summary>
    public static WorldPosition2D EvaluatePosition(
        WorldPosition2D origin,
        LinearVelocity2D initialVelocity,
        float gravity,
        float time)
    {
        return new WorldPosition2D(
            origin.X + initialVelocity.X * time,
            origin.Y + initialVelocity.Y * time - 0.5f * gravity * time * time);
    }

    public static LinearVelocity2D EvaluateVelocity(
        LinearVelocity2D initialVelocity,
        float gravity,
        float time)
    {
        return new LinearVelocity2D(initialVelocity.X, initialVelocity.Y - gravity * time);
    }

    /// <summary>
    /// Solves the arc whose apex rises arcHeight above the higher end point for a fixed launch
    /// speed; gravity follows from it. Returns false when no finite arc exists.
    /// </summary>
    public static bool TrySolveLaunchWithArcHeight(
        WorldPosition2D origin,
        WorldPosition2D target,
        float launchSpeed,
        float arcHeight,
        out ProjectileBallisticSolution2D solution)
    {
        solution = default;
        if (!IsPositiveFinite(launchSpeed)
            || !TryResolveArc(origin, target, arcHeight, out double rise, out double fall, out double horizontal))
        {
            return false;
        }

        // With unit gravity the flight takes sqrt(2·rise) + sqrt(2·fall); every time scales with
        // 1/sqrt(g) and every speed with sqrt(g), so g follows from the requested speed.
        double unitFlightTime = Math.Sqrt(2d * rise) + Math.Sqrt(2d * fall);
        double unitSpeedSquared = horizontal * horizontal / (unitFlightTime * unitFlightTime) + 2d * rise;
        return TryCreate(origin, target, (double)launchSpeed * launchSpeed / unitSpeedSquared, rise, fall, out solution);
    }

    /// <summary>
    /// Solves the arc whose apex rises arcHeight above the higher end point under the given
    /// gravity; the launch speed follows from it. Returns false when no finite arc exists.
    /// </summary>
    public static bool TrySolveLaunchWithArcHeightAndGravity(
        WorldPosition2D origin,
        WorldPosition2D target,
        float gravity,
        float arcHeight,
        out ProjectileBallisticSolution2D solution)
    {
        solution = default;
        if (!IsPositiveFinite(gravity)
            || !TryResolveArc(origin, target, arcHeight, out double rise, out double fall, out _))
        {
            return false;
        }

        return TryCreate(origin, target, gravity, rise, fall, out solution);
    }

    /// <summary>
    /// Rise is the climb from the origin to the apex, fall the drop from the apex to the target.
    /// </summary>
    private static bool TryResolveArc(
        WorldPosition2D origin,
        WorldPosition2D target,
        float arcHeight,
        out double rise,
        out double fall,
        out double horizontal)
    {
        double apexY = Math.Max(origin.Y, target.Y) + (double)arcHeight;
        rise = apexY - origin.Y;
        fall = apexY - target.Y;
        horizontal = (double)target.X - origin.X;
        return IsPositiveFinite(arcHeight) && IsFinite(rise) && IsFinite(fall) && IsFinite(horizontal);
    }

    private static bool TryCreate(
        WorldPosition2D origin,
        WorldPosition2D target,
        double gravity,
        double rise,
        double fall,
        out ProjectileBallisticSolution2D solution)
    {
        solution = default;
        double verticalSpeed = Math.Sqrt(2d * gravity * rise);
        double flightTime = verticalSpeed / gravity + Math.Sqrt(2d * fall / gravity);
        double horizontalSpeed = ((double)target.X - origin.X) / flightTime;
        double launchSpeed = Math.Sqrt(horizontalSpeed * horizontalSpeed + verticalSpeed * verticalSpeed);
        if (!IsPositiveFinite(gravity) || !IsPositiveFinite(flightTime) || !IsPositiveFinite(launchSpeed)
            || gravity > float.MaxValue || launchSpeed > float.MaxValue || flightTime > float.MaxValue)
        {
            return false;
        }

        solution = new ProjectileBallisticSolution2D(
            new AimDirection2D((float)horizontalSpeed, (float)verticalSpeed),
            (float)launchSpeed,
            (float)gravity,
            (float)flightTime);
        return true;
    }

    private static bool IsPositiveFinite(double value) => IsFinite(value) && value > 0d;

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
