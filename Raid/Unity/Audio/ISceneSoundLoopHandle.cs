/*
 * Adds world repositioning and disposal to a cue loop handle.
 */
using System;
using Raid.Application.Audio;
using UnityEngine;

namespace Raid.Unity.Audio
{
    public interface ISceneSoundLoopHandle : IAudioCueLoopHandle, IDisposable
    {
        void SetWorldPosition(Vector3 worldPosition);
    }
}
