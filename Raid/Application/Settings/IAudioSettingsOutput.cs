/*
 * Declares where audio settings are applied, through a single Apply call.
 */
namespace Raid.Application.Settings
{
    public interface IAudioSettingsOutput
    {
        void Apply(AudioSettings settings);
    }
}
