/*
 * Lists serialization failures in both directions, including an empty payload and an invalid
 * document.
 */
namespace Raid.Application.Save
{
    public enum RunSaveSerializationFailure
    {
        InvalidDocument = 1,
        EmptyPayload = 2,
        InvalidPayload = 3,
        SerializationFailed = 4,
        DeserializationFailed = 5
    }
}
