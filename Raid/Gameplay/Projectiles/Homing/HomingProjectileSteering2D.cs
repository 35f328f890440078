using System;
using Raid.Gameplay.Aiming;

namespace Raid.Gameplay.Projectiles.Homing
{
    /// <summary>
    /// Поворот самонаводящегося projectile к цели: не быстрее turn rate за шаг и не дальше
    /// максимального отклонения от направления запуска.
    /// </summary>
    public static class HomingProjectileSteering2D
    {
        private const double RadiansPerDegree = Math.PI / 180.0;

        /// <summary>
        /// Example: heading 0°, target 90°, 180°/s over 0.1 s turns to 18°; with a 10° deviation
        /// limit from a 0° launch it stops at 10°.
        /// </summary>
        public static AimDirection2D ResolveDirection(
            AimDirection2D initialDirection,
            AimDirection2D currentDirection,
            AimDirection2D targetDirection,
            float turnRateDegreesPerSecond,
            float maximumDeviationDegrees,
            float deltaTime)
        {
            double initial = ToDegrees(initialDirection);
            double current = ToDegrees(currentDirection);
            double maximumTurn = (double)turnRateDegreesPerSecond * deltaTime;
            double turn = Math.Max(-maximumTurn, Math.Min(maximumTurn, SignedDelta(current, ToDegrees(targetDirection))));
            // The deviation is measured from the launch heading, so homing never curls back.
            double deviation = SignedDelta(initial, current + turn);
            deviation = Math.Max(-maximumDeviationDegrees, Math.Min(maximumDeviationDegrees, deviation));
            double angle = (initial + deviation) * RadiansPerDegree;
            return new AimDirection2D((float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        private static double ToDegrees(AimDirection2D direction) =>
            Math.Atan2(direction.Y, direction.X) / RadiansPerDegree;

        /// <summary>
        /// Shortest signed turn from one angle to another, in (-180, 180].
        /// </summary>
        private static double SignedDelta(double from, double to)
        {
            double delta = to - from;
            return delta - 360.0 * Math.Round(delta / 360.0);
        }
    }
}
