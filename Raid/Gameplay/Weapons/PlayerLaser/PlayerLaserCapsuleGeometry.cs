using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;

namespace Raid.Gameplay.Weapons.PlayerLaser
{
    /// <summary>
    /// Капсула луча от точки оружия вдоль направления прицела. Center is its midpoint, Length its
    /// full extent and Thickness its width. None is the default, which reports IsInitialized false.
    /// </summary>
    public readonly struct PlayerLaserCapsuleGeometry
    {
        private const float DegreesPerRadian = 57.295776f;

        public PlayerLaserCapsuleGeometry(
            WorldPosition2D origin,
            AimDirection2D direction,
            float length,
            float thickness)
        {
            if (!direction.IsInitialized)
                throw new ArgumentException("Направление луча должно быть инициализировано.", nameof(direction));
            if (float.IsNaN(length) || float.IsInfinity(length) || length <= 0f)
                throw new ArgumentOutOfRangeException(nameof(length), length, "Длина луча должна быть конечной и положительной.");
            if (float.IsNaN(thickness) || float.IsInfinity(thickness) || thickness <= 0f)
                throw new ArgumentOutOfRangeException(nameof(thickness), thickness, "Толщина луча должна быть конечной и положительной.");

            Origin = origin;
            Direction = direction;
            Length = length;
            Thickness = thickness;
        }

        public static PlayerLaserCapsuleGeometry None => default;

        public WorldPosition2D Origin { get; }
        public AimDirection2D Direction { get; }
        public float Length { get; }
        public float Thickness { get; }

        /// <summary>
        /// Midpoint of the beam: origin (0, 0), direction (1, 0) and length 10 give (5, 0).
        /// </summary>
        public WorldPosition2D Center => new WorldPosition2D(
            Origin.X + Direction.X * Length * 0.5f,
            Origin.Y + Direction.Y * Length * 0.5f);

        /// <summary>
        /// World angle of the beam axis; (0, 1) gives 90.
        /// </summary>
        public float AngleDegrees => (float)Math.Atan2(Direction.Y, Direction.X) * DegreesPerRadian;

        public bool IsInitialized => Direction.IsInitialized && Length > 0f && Thickness > 0f;
    }
}
