/*
 * Turns AudioTrackType requests into playback through AppAudioTrackPlayerMB. It looks for a cue in
 * an attached scene track list first and in the base list second. One ActiveTrackState per channel
 * holds the cue and its playlist cursor. Initialize must run before Play, the Stop methods or
 * AttachSceneTrackList, and regular Tick calls let a finished clip be followed by the next
 * playlist entry. A scene attaches its list through a lease that carries an increasing owner id;
 * only ambience keeps that id, so releasing the scene stops its ambience while music continues.
 */
using System;
using Raid.Application.Audio;
using UnityEngine;

namespace Raid.Unity.Audio
{
    public sealed class AppAudioTrackService : IAppAudioTrackService, IDisposable
    {
        private readonly AudioTrackListSO _baseTrackList;
        private readonly AppAudioTrackPlayerMB _player;
        private readonly AudioMixerRoutingSO _mixerRouting;

        /// <summary>
        /// The scene list and its owner id change together. Both are set in AttachSceneTrackList
        /// and both are cleared on release, and an owner id of 0 means no scene list is attached.
        /// </summary>
        private AudioTrackListSO _sceneTrackList;
        /// <summary>
        /// Only ever incremented, so the id of a released lease never matches a later scene. The
        /// first lease gets 1 because 0 stands for the base list.
        /// </summary>
        private long _lastSceneOwnerId;
        private long _currentSceneOwnerId;

        /// <summary>
        /// Null while the channel is idle, in which case CurrentMusicType and CurrentAmbienceType
        /// report None.
        /// </summary>
        private ActiveTrackState _musicState;
        private ActiveTrackState _ambienceState;

        private bool _isInitialized;
        private bool _isDisposed;

        public AppAudioTrackService(
            AudioTrackListSO baseTrackList,
            AppAudioTrackPlayerMB player,
            AudioMixerRoutingSO mixerRouting)
        {
            _baseTrackList = baseTrackList ??
                             throw new ArgumentNullException(nameof(baseTrackList));
            _player = player ??
                      throw new ArgumentNullException(nameof(player));
            _mixerRouting = mixerRouting ??
                            throw new ArgumentNullException(nameof(mixerRouting));
        }

        public bool IsInitialized => _isInitialized && !_isDisposed;

        public AudioTrackType CurrentMusicType =>
            _musicState == null
                ? AudioTrackType.None
                : _musicState.Type;

        public AudioTrackType CurrentAmbienceType =>
            _ambienceState == null
                ? AudioTrackType.None
                : _ambienceState.Type;

        public void Initialize()
        {
            EnsureNotDisposed();

            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "AppAudioTrackService уже инициализирован.");
            }

            // The base list must be valid and contain Menu, and the mixer routing must be valid,
            // before the player is touched. A bad configuration therefore throws without rerouting
            // the AudioSources.
            _baseTrackList.ValidateConfiguration();

            if (!_baseTrackList.Contains(AudioTrackType.Menu))
            {
                throw new InvalidOperationException(
                    "Базовый App track list должен содержать Menu.");
            }

            _mixerRouting.ValidateConfiguration();
            // If the player's Initialize throws, for example because it was already initialized,
            // this service stays uninitialized.
            _player.Initialize(_mixerRouting.MusicGroup, _mixerRouting.AmbienceGroup);
            _isInitialized = true;
        }

        public void Tick()
        {
            // While the player is suspended no playlist step is taken, so nothing is advanced
            // until audio resumes.
            if (!_isInitialized || _isDisposed || _player.IsApplicationSuspended)
            {
                return;
            }

            AdvanceMusicIfNeeded();
            AdvanceAmbienceIfNeeded();
        }

        /// <summary>
        /// Returns false when neither list has a cue for the type, and throws for None or an
        /// unknown value.
        /// </summary>
        public bool Play(AudioTrackType type)
        {
            EnsureInitialized();

            if (!TryResolveTrack(type, out var cue, out var ownerId))
            {
                return false;
            }

            // Music is always stored with owner 0, even for a scene cue, so it survives the
            // scene's release. Ambience keeps the scene's id.
            return PlayResolved(type, cue, ResolvePlaybackOwnerId(type, ownerId));
        }

        public void StopMusic()
        {
            EnsureInitialized();
            StopMusicInternal();
        }

        public void StopAmbience()
        {
            EnsureInitialized();
            StopAmbienceInternal();
        }

        /// <summary>
        /// Only one scene list is active at a time. Attaching a new one releases the previous list
        /// and stops the ambience it owned; the old lease stops being current, and its Dispose then
        /// does nothing.
        /// </summary>
        public ISceneAudioTrackLease AttachSceneTrackList(AudioTrackListSO trackList)
        {
            EnsureInitialized();

            if (trackList == null)
            {
                throw new ArgumentNullException(nameof(trackList));
            }

            trackList.ValidateConfiguration();

            // The id is taken before the old list is released, so if the id range is exhausted the
            // exception leaves the current attachment as it was.
            var ownerId = GetNextSceneOwnerId();
            ReleaseCurrentSceneTrackList();

            _sceneTrackList = trackList;
            _currentSceneOwnerId = ownerId;

            return new SceneAudioTrackLease(this, ownerId);
        }

        /// <summary>
        /// Idempotent. Afterwards, outstanding leases report IsCurrent false, and their calls do
        /// nothing because IsCurrentSceneOwner checks _isDisposed and the channel states are null.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            if (_isInitialized)
            {
                StopMusicInternal();
                StopAmbienceInternal();
            }

            _sceneTrackList = null;
            _currentSceneOwnerId = 0;
            _player.Dispose();
            _isInitialized = false;
            _isDisposed = true;
        }

        /// <summary>
        /// Reachable only through a lease, and a lease that is not current plays nothing.
        /// Resolution still falls back to the base list, so a scene can request a type its own list
        /// lacks.
        /// </summary>
        private bool PlayFromScene(long ownerId, AudioTrackType type)
        {
            if (!IsCurrentSceneOwner(ownerId))
            {
                return false;
            }

            if (!TryResolveTrack(type, out var cue, out var resolvedOwnerId))
            {
                return false;
            }

            return PlayResolved(type, cue, ResolvePlaybackOwnerId(type, resolvedOwnerId));
        }

        private void StopMusicFromScene(long ownerId)
        {
            if (!IsCurrentSceneOwner(ownerId))
            {
                return;
            }

            StopMusicInternal();
        }

        /// <summary>
        /// Matches the ambience channel's recorded owner rather than the current scene. Music never
        /// carries a scene id, so StopMusicFromScene uses the current-owner check instead.
        /// </summary>
        private void StopAmbienceFromScene(long ownerId)
        {
            if (_ambienceState != null && _ambienceState.OwnerId == ownerId)
            {
                StopAmbienceInternal();
            }
        }

        /// <summary>
        /// Ambience goes to its own channel, while the four music types share one music channel, so
        /// starting Battle replaces Exploring.
        /// </summary>
        private bool PlayResolved(AudioTrackType type, AudioTrackCueSO cue, long ownerId)
        {
            switch (type)
            {
                case AudioTrackType.Ambience:
                    return PlayAmbience(type, cue, ownerId);

                case AudioTrackType.Menu:
                case AudioTrackType.Exploring:
                case AudioTrackType.Battle:
                case AudioTrackType.PauseMenu:
                    return PlayMusic(type, cue, ownerId);

                case AudioTrackType.None:
                    return false;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(type),
                        type,
                        "Неизвестный тип длительного трека.");
            }
        }

        /// <summary>
        /// Example: Exploring plays and Play(Exploring) arrives with the same cue and owner. If the
        /// clip is still playing it returns true without restarting; if the clip ended, the next
        /// playlist entry plays. If the playlist has no next entry, a fresh state with a new seed
        /// starts from the first track, and a different type or cue always builds a new state.
        /// </summary>
        private bool PlayMusic(AudioTrackType type, AudioTrackCueSO cue, long ownerId)
        {
            if (_musicState != null && _musicState.Matches(type, cue, ownerId))
            {
                if (_player.IsMusicPlaying)
                {
                    return true;
                }

                if (_musicState.TrySelectNextTrack(out var nextTrack))
                {
                    PlayMusicTrack(_musicState, nextTrack);
                    return true;
                }
            }

            // The new state is stored only after the player accepted the clip. An out-of-range cue
            // volume therefore throws and leaves the previous state in place.
            var state = CreateActiveState(type, cue, ownerId);
            var firstTrack = state.SelectFirstTrack();
            PlayMusicTrack(state, firstTrack);
            _musicState = state;
            return true;
        }

        /// <summary>
        /// Same logic as PlayMusic for the ambience channel. Here the owner id can be a scene id,
        /// so the same cue requested under a newer scene counts as a new state.
        /// </summary>
        private bool PlayAmbience(AudioTrackType type, AudioTrackCueSO cue, long ownerId)
        {
            if (_ambienceState != null && _ambienceState.Matches(type, cue, ownerId))
            {
                if (_player.IsAmbiencePlaying)
                {
                    return true;
                }

                if (_ambienceState.TrySelectNextTrack(out var nextTrack))
                {
                    PlayAmbienceTrack(_ambienceState, nextTrack);
                    return true;
                }
            }

            var state = CreateActiveState(type, cue, ownerId);
            var firstTrack = state.SelectFirstTrack();
            PlayAmbienceTrack(state, firstTrack);
            _ambienceState = state;
            return true;
        }

        /// <summary>
        /// When a non-looping clip has ended, the next playlist entry plays. If there is none, the
        /// channel is stopped and its state cleared, so CurrentMusicType becomes None. With
        /// UseSourceLoop the source keeps playing, so no step happens.
        /// </summary>
        private void AdvanceMusicIfNeeded()
        {
            if (_musicState == null || _player.IsMusicPlaying)
            {
                return;
            }

            if (_musicState.TrySelectNextTrack(out var nextTrack))
            {
                PlayMusicTrack(_musicState, nextTrack);
                return;
            }

            StopMusicInternal();
        }

        private void AdvanceAmbienceIfNeeded()
        {
            if (_ambienceState == null || _player.IsAmbiencePlaying)
            {
                return;
            }

            if (_ambienceState.TrySelectNextTrack(out var nextTrack))
            {
                PlayAmbienceTrack(_ambienceState, nextTrack);
                return;
            }

            StopAmbienceInternal();
        }

        /// <summary>
        /// Volume and source loop come from the cue, so every track of a playlist uses the cue's
        /// settings.
        /// </summary>
        private void PlayMusicTrack(ActiveTrackState state, AudioClip track)
        {
            _player.PlayMusic(track, state.Cue.Volume, state.Cue.UseSourceLoop);
        }

        private void PlayAmbienceTrack(ActiveTrackState state, AudioClip track)
        {
            _player.PlayAmbience(track, state.Cue.Volume, state.Cue.UseSourceLoop);
        }

        private ActiveTrackState CreateActiveState(
            AudioTrackType type,
            AudioTrackCueSO cue,
            long ownerId)
        {
            return new ActiveTrackState(type, cue, ownerId, CreateRandomSeed());
        }

        /// <summary>
        /// The scene list wins when it has the type. Example: with a scene list holding only
        /// Battle, Battle resolves to the scene cue with the scene's id, while Menu falls back to
        /// the base list with owner 0.
        /// </summary>
        private bool TryResolveTrack(
            AudioTrackType type,
            out AudioTrackCueSO cue,
            out long ownerId)
        {
            ValidateTrackType(type);

            if (_sceneTrackList != null && _sceneTrackList.TryGet(type, out cue))
            {
                ownerId = _currentSceneOwnerId;
                return true;
            }

            if (_baseTrackList.TryGet(type, out cue))
            {
                ownerId = 0;
                return true;
            }

            ownerId = 0;
            cue = null;

            return false;
        }

        /// <summary>
        /// Music is left untouched; only ambience tied to the outgoing id is stopped.
        /// </summary>
        private void ReleaseCurrentSceneTrackList()
        {
            if (_currentSceneOwnerId == 0)
            {
                return;
            }

            StopTracksOwnedBy(_currentSceneOwnerId);

            _sceneTrackList = null;
            _currentSceneOwnerId = 0;
        }

        /// <summary>
        /// Called from a lease's Dispose. Ids that are not current are ignored, so disposing an old
        /// lease after a newer attach does not detach the newer list.
        /// </summary>
        private void ReleaseSceneTrackList(long ownerId)
        {
            if (_isDisposed || ownerId == 0 || ownerId != _currentSceneOwnerId)
            {
                return;
            }

            StopTracksOwnedBy(ownerId);

            _sceneTrackList = null;
            _currentSceneOwnerId = 0;
        }

        private void StopTracksOwnedBy(long ownerId)
        {
            StopAmbienceFromScene(ownerId);
        }

        private void StopMusicInternal()
        {
            _player.StopMusic();
            _musicState = null;
        }

        private void StopAmbienceInternal()
        {
            _player.StopAmbience();
            _ambienceState = null;
        }

        /// <summary>
        /// Example: after three attaches the counter is 3, so the next lease gets 4. At
        /// long.MaxValue it throws instead of incrementing further.
        /// </summary>
        private long GetNextSceneOwnerId()
        {
            if (_lastSceneOwnerId == long.MaxValue)
            {
                throw new InvalidOperationException(
                    "Исчерпан диапазон scene audio ownership identifiers.");
            }

            _lastSceneOwnerId++;
            return _lastSceneOwnerId;
        }

        private bool IsCurrentSceneOwner(long ownerId)
        {
            return !_isDisposed &&
                   ownerId != 0 &&
                   ownerId == _currentSceneOwnerId;
        }

        /// <summary>
        /// Example: a scene Battle cue resolved with owner 5 is stored as 0, while a scene Ambience
        /// cue keeps 5.
        /// </summary>
        private static long ResolvePlaybackOwnerId(AudioTrackType type, long resolvedOwnerId)
        {
            return type == AudioTrackType.Ambience
                ? resolvedOwnerId
                : 0;
        }

        /// <summary>
        /// Random.Range with int bounds excludes the maximum, so seeds fall in 0..int.MaxValue-1.
        /// Each new ActiveTrackState passes its seed to its playlist state.
        /// </summary>
        private static int CreateRandomSeed()
        {
            return UnityEngine.Random.Range(0, int.MaxValue);
        }

        private static void ValidateTrackType(AudioTrackType type)
        {
            switch (type)
            {
                case AudioTrackType.None:
                    throw new ArgumentException(
                        "Для воспроизведения требуется инициализированный тип трека.",
                        nameof(type));

                case AudioTrackType.Menu:
                case AudioTrackType.Exploring:
                case AudioTrackType.Battle:
                case AudioTrackType.PauseMenu:
                case AudioTrackType.Ambience:
                    break;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(type),
                        type,
                        "Неизвестный тип длительного трека.");
            }
        }

        private void EnsureInitialized()
        {
            EnsureNotDisposed();

            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "AppAudioTrackService ещё не инициализирован.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(AppAudioTrackService));
            }
        }

        /// <summary>
        /// Holds one channel's selection: the requested type, the resolved cue, the owner id and a
        /// playlist cursor built from the cue's track count, order and LoopPlaylist setting.
        /// Indices from the cursor become clips through Cue.GetTrack.
        /// </summary>
        private sealed class ActiveTrackState
        {
            private readonly AudioTrackPlaylistState _playlistState;

            public ActiveTrackState(
                AudioTrackType type,
                AudioTrackCueSO cue,
                long ownerId,
                int randomSeed)
            {
                Type = type;
                Cue = cue ?? throw new ArgumentNullException(nameof(cue));
                OwnerId = ownerId;
                _playlistState = new AudioTrackPlaylistState(
                    cue.TrackCount,
                    cue.Order,
                    cue.LoopPlaylist,
                    randomSeed);
            }

            public AudioTrackType Type { get; }

            public AudioTrackCueSO Cue { get; }

            public long OwnerId { get; }

            public AudioClip SelectFirstTrack()
            {
                var trackIndex = _playlistState.SelectFirst();
                return Cue.GetTrack(trackIndex);
            }

            public bool TrySelectNextTrack(out AudioClip track)
            {
                if (!_playlistState.TrySelectNext(out var trackIndex))
                {
                    track = null;
                    return false;
                }

                track = Cue.GetTrack(trackIndex);
                return true;
            }

            /// <summary>
            /// Compares the cue by reference, so two distinct cue assets with equal content count
            /// as different requests and restart playback.
            /// </summary>
            public bool Matches(AudioTrackType type, AudioTrackCueSO cue, long ownerId)
            {
                return Type == type &&
                       ReferenceEquals(Cue, cue) &&
                       OwnerId == ownerId;
            }
        }

        /// <summary>
        /// Given to a scene, it keeps the service and its id until Dispose. Dispose nulls the
        /// service reference first, so a second Dispose and every later call do nothing.
        /// </summary>
        private sealed class SceneAudioTrackLease : ISceneAudioTrackLease
        {
            private AppAudioTrackService _owner;
            private readonly long _ownerId;

            public SceneAudioTrackLease(AppAudioTrackService owner, long ownerId)
            {
                _owner = owner ??
                         throw new ArgumentNullException(nameof(owner));
                _ownerId = ownerId;
            }

            /// <summary>
            /// False once the service has attached a newer list, released this one or been
            /// disposed.
            /// </summary>
            public bool IsCurrent =>
                _owner != null && _owner.IsCurrentSceneOwner(_ownerId);

            public bool Play(AudioTrackType type)
            {
                return _owner != null && _owner.PlayFromScene(_ownerId, type);
            }

            public void StopMusic()
            {
                _owner?.StopMusicFromScene(_ownerId);
            }

            public void StopAmbience()
            {
                _owner?.StopAmbienceFromScene(_ownerId);
            }

            public void Dispose()
            {
                var owner = _owner;

                if (owner == null)
                {
                    return;
                }

                _owner = null;
                owner.ReleaseSceneTrackList(_ownerId);
            }
        }
    }
}
