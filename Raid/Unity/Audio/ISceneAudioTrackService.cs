/*
 * Declares scene-level track playback by type, with separate music and ambience stops.
 */
using Raid.Application.Audio;

namespace Raid.Unity.Audio
{
    public interface ISceneAudioTrackService
    {
        bool IsActive { get; }

        bool Play(AudioTrackType type);

        void StopMusic();

        void StopAmbience();
    }
}
