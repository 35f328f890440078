using System;
using Raid.Gameplay.Aiming;

namespace Raid.Gameplay.Weapons.PlayerLaser
{
    /// <summary>
    /// Направление луча и его текущая угловая скорость в градусах в секунду; положительная
    /// скорость поворачивает против часовой стрелки.
    /// </summary>
    public readonly struct PlayerLaserAimState
    {
        internal PlayerLaserAimState(AimDirection2D direction, float angularVelocity)
        {
            if (!direction.IsInitialized)
                throw new ArgumentException("Направление луча должно быть инициализировано.", nameof(direction));

            Direction = direction;
            AngularVelocity = angularVelocity;
        }

        public AimDirection2D Direction { get; }

        public float AngularVelocity { get; }

        /// <summary>
        /// Луч сразу смотрит в заданном направлении и не поворачивается.
        /// </summary>
        public static PlayerLaserAimState Snap(AimDirection2D direction)
        {
            return new PlayerLaserAimState(direction, 0f);
        }
    }
}
