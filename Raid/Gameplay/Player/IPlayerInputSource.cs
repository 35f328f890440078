/*
 * Declares a parameterless read that yields one player input command.
 */
namespace Raid.Gameplay.Player
{
    public interface IPlayerInputSource
    {
        PlayerInputCommand Read();
    }
}
