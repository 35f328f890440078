using System;
using Raid.Gameplay.Aiming;

namespace Raid.Gameplay.Weapons.PlayerLaser
{
    /// <summary>
    /// Поворачивает активный луч к цели с ограниченной скоростью, разгоном и торможением.
    /// </summary>
    public static class PlayerLaserAimCalculator
    {
        private const double RadiansPerDegree = Math.PI / 180.0;

        /// <summary>
        /// The beam speeds up towards the target at turnAcceleration, never beyond
        /// maximumTurnSpeed, and slows at turnDeceleration so it stops on the target instead of
        /// swinging past it. Angles are in degrees, speeds in degrees per second.
        /// </summary>
        public static PlayerLaserAimState Calculate(
            PlayerLaserAimState state,
            AimDirection2D targetDirection,
            float maximumTurnSpeed,
            float turnAcceleration,
            float turnDeceleration,
            float fixedDeltaTime)
        {
            if (!targetDirection.IsInitialized)
                throw new ArgumentException("Целевое направление должно быть инициализировано.", nameof(targetDirection));

            double current = Math.Atan2(state.Direction.Y, state.Direction.X) / RadiansPerDegree;
            double target = Math.Atan2(targetDirection.Y, targetDirection.X) / RadiansPerDegree;
            // Shortest signed turn in (-180, 180]: from 170 to -170 is +20, not -340.
            double remaining = target - current;
            remaining -= 360.0 * Math.Round(remaining / 360.0);

            // The fastest speed from which the beam can still stop on the target.
            double desiredSpeed = Math.Sign(remaining)
                * Math.Min(maximumTurnSpeed, Math.Sqrt(2.0 * turnDeceleration * Math.Abs(remaining)));
            double speed = state.AngularVelocity;
            // Speeding up in the same direction uses acceleration; slowing or reversing uses
            // deceleration.
            bool speedsUp = Math.Sign(speed) != -Math.Sign(desiredSpeed) && Math.Abs(desiredSpeed) > Math.Abs(speed);
            double maximumChange = (speedsUp ? turnAcceleration : turnDeceleration) * fixedDeltaTime;
            speed += Math.Max(-maximumChange, Math.Min(maximumChange, desiredSpeed - speed));

            double step = speed * fixedDeltaTime;
            // Reaching or passing the target this step lands exactly on it and stops the turn.
            if (Math.Abs(step) >= Math.Abs(remaining) && Math.Sign(step) == Math.Sign(remaining))
            {
                return new PlayerLaserAimState(targetDirection, 0f);
            }

            double angle = (current + step) * RadiansPerDegree;
            return new PlayerLaserAimState(
                new AimDirection2D((float)Math.Cos(angle), (float)Math.Sin(angle)),
                (float)speed);
        }
    }
}
