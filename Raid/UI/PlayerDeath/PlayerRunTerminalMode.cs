/*
 * Terminal modes of a player run start at 1, so the default zero value matches no member.
 */
namespace Raid.UI.PlayerDeath
{
    public enum PlayerRunTerminalMode
    {
        Death = 1,
        Completed = 2,
        ManualRestart = 3
    }
}
