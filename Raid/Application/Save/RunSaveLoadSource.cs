/*
 * Declares the kinds of run save load failure, and which file, primary or backup, a load came
 * from.
 */
namespace Raid.Application.Save
{
    public enum RunSaveLoadFailure
    {
        NotFound = 1,
        NoValidSave = 2,
        StoreFailure = 3
    }

    public enum RunSaveLoadSource
    {
        Primary = 1,
        Backup = 2
    }
}
