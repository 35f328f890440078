/*
 * Lists run save store failures; NotFound sits apart from access and I/O errors.
 */
namespace Raid.Application.Save
{
    public enum RunSaveStoreFailure
    {
        NotFound = 1,
        AccessDenied = 2,
        IoFailure = 3
    }
}
