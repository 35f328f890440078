using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Переводит мировую точку прицеливания в состояние прицела игрока.
    /// </summary>
    public static class PlayerAimCalculator
    {
        /// <summary>
        /// A target within aimDeadZone of the player keeps the previous aim; facing turns only
        /// once the target is more than horizontalFacingDeadZone to one side. Both are in world
        /// units.
        /// </summary>
        public static AimState2D Calculate(
            WorldPosition2D playerPosition,
            WorldPosition2D targetPosition,
            AimState2D previousState,
            float aimDeadZone,
            float horizontalFacingDeadZone)
        {
            float deltaX = targetPosition.X - playerPosition.X;
            float deltaY = targetPosition.Y - playerPosition.Y;
            if ((double)deltaX * deltaX + (double)deltaY * deltaY <= (double)aimDeadZone * aimDeadZone)
            {
                return previousState;
            }

            HorizontalFacing facing = deltaX > horizontalFacingDeadZone
                ? HorizontalFacing.Right
                : deltaX < -horizontalFacingDeadZone
                    ? HorizontalFacing.Left
                    : previousState.HorizontalFacing;
            return new AimState2D(new AimDirection2D(deltaX, deltaY), facing);
        }
    }
}
