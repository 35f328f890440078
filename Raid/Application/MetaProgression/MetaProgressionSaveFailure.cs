/*
 * Lists meta progression save failures; values start at 1, so 0 names no member.
 */
namespace Raid.Application.MetaProgression
{
    public enum MetaProgressionSaveFailure
    {
        SerializationFailed = 1,
        AccessDenied = 2,
        IoFailure = 3
    }
}
