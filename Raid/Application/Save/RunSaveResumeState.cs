/*
 * Lists the points a saved run resumes at; values start at 1, so 0 names no member.
 */
namespace Raid.Application.Save
{
    public enum RunSaveResumeState
    {
        RoomEntry = 1,
        DeathPending = 2,
        CompletedPending = 3
    }
}
