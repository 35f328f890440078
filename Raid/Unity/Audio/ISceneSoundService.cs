/*
 * Declares scene sound playback that needs activation, then plays cues at world positions once or
 * as a handled loop.
 */
using Raid.Application.Audio;
using UnityEngine;

namespace Raid.Unity.Audio
{
    public interface ISceneSoundService
    {
        bool IsActive { get; }

        void Activate();

        bool PlayAt(AudioCueId cueId, Vector3 worldPosition);

        bool TryPlayLoopAt(
            AudioCueId cueId,
            Vector3 worldPosition,
            out ISceneSoundLoopHandle loopHandle);
    }
}
