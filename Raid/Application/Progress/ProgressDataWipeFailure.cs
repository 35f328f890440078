/*
 * Tells which delete step failed, the run data or the meta data.
 */
namespace Raid.Application.Progress
{
    public enum ProgressDataWipeFailure
    {
        RunDeleteFailed = 1,
        MetaDeleteFailed = 2
    }
}
