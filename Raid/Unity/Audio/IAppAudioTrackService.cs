/*
 * Declares the app-wide music and ambience track service, which plays by track type and stops each
 * channel separately. It also leases a scene's track list, and the lease offers the same calls and
 * reports whether it is current.
 */
using System;
using Raid.Application.Audio;
using UnityEngine;

namespace Raid.Unity.Audio
{
    public interface IAppAudioTrackService
    {
        bool IsInitialized { get; }

        AudioTrackType CurrentMusicType { get; }

        AudioTrackType CurrentAmbienceType { get; }

        void Initialize();

        bool Play(AudioTrackType type);

        void StopMusic();

        void StopAmbience();

        ISceneAudioTrackLease AttachSceneTrackList(AudioTrackListSO trackList);
    }

    public interface ISceneAudioTrackLease : IDisposable
    {
        bool IsCurrent { get; }

        bool Play(AudioTrackType type);

        void StopMusic();

        void StopAmbience();
    }
}
