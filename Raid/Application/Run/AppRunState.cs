/*
 * Lists the application run states, with Unavailable as the default 0.
 */
namespace Raid.Application.Run
{
    public enum AppRunState
    {
        Unavailable = 0,
        Host = 1,
        Transition = 2,
        Run = 3,
    }
}
