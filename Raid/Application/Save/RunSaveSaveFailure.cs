/*
 * Lists run save failures, split between serialization and store errors.
 */
namespace Raid.Application.Save
{
    public enum RunSaveSaveFailure
    {
        SerializationFailed = 1,
        StoreFailure = 2
    }
}
