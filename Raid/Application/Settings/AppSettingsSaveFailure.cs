/*
 * Reasons that saving app settings can fail, numbered from 1.
 */
namespace Raid.Application.Settings
{
    public enum AppSettingsSaveFailure
    {
        SerializationFailed = 1,
        AccessDenied = 2,
        IoFailure = 3
    }
}
