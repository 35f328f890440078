/*
 * Names the two run save files, primary and backup, which reads choose between.
 */
namespace Raid.Application.Save
{
    public enum RunSaveFileKind
    {
        Primary = 1,
        Backup = 2
    }
}
