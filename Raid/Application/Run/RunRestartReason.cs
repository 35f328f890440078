/*
 * Lists why a run restarts; values start at 1 and there is no default member.
 */
namespace Raid.Application.Run
{
    public enum RunRestartReason
    {
        Manual = 1,
        Death = 2,
        Completed = 3
    }
}
