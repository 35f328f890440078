/*
 * Lists run save availability states; values start at 1, so there is no default member.
 */
namespace Raid.Application.Save
{
    public enum RunSaveAvailability
    {
        Missing = 1,
        AvailablePrimary = 2,
        AvailableBackup = 3,
        Invalid = 4,
        ReadFailure = 5
    }
}
