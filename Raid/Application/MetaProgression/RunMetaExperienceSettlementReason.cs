/*
 * Lists why run experience is settled; values start at 1, so 0 names no member.
 */
namespace Raid.Application.MetaProgression
{
    public enum RunMetaExperienceSettlementReason
    {
        Death = 1,
        ManualRestart = 2,
        Completed = 3
    }
}
