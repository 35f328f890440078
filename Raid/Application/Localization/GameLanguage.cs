/*
 * Lists the supported languages, stored as a byte with English as the default 0.
 */
namespace Raid.Application.Localization
{
    public enum GameLanguage : byte
    {
        English = 0,
        Russian = 1,
    }
}
