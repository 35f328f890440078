/*
 * Declares one read that turns the player position and the previous aim state into an aim
 * observation.
 */
using Raid.Gameplay.Aiming;
using Raid.Core.Space;

namespace Raid.Gameplay.Player
{
    public interface IPlayerAimSource
    {
        PlayerAimObservation Read(WorldPosition2D playerPosition, AimState2D previousState);
    }
}
