/*
 * Lists application settings load outcomes, with NotLoaded as the default 0.
 */
namespace Raid.Application.Settings
{
    public enum AppSettingsLoadStatus
    {
        NotLoaded = 0,
        Loaded = 1,
        Missing = 2,
        Invalid = 3,
        ReadFailure = 4
    }
}
