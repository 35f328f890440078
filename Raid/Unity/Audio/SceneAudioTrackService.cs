/*
 * Binds one scene's track list to the application-wide track service while that scene is the
 * active one. The constructor validates the list and requires the app service to be initialized
 * already. Initialize subscribes to SceneManager.activeSceneChanged and syncs with the current
 * active scene. When the owner scene becomes active, a lease is attached and Exploring starts, and
 * when another scene becomes active the lease is disposed. Play, StopMusic and StopAmbience
 * require Initialize and forward to the current lease, while Dispose unsubscribes and drops the
 * lease.
 */
using System;
using Raid.Application.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Unity.Audio
{
    public sealed class SceneAudioTrackService : ISceneAudioTrackService, IDisposable
    {
        private readonly Scene _ownerScene;
        private readonly AudioTrackListSO _trackList;
        private readonly IAppAudioTrackService _appAudioTrackService;
        /// <summary>
        /// Non-null only while the owner scene is, or was last seen as, the active scene.
        /// </summary>
        private ISceneAudioTrackLease _trackListLease;
        private bool _isInitialized;
        private bool _isDisposed;

        public SceneAudioTrackService(
            Scene ownerScene,
            AudioTrackListSO trackList,
            IAppAudioTrackService appAudioTrackService)
        {
            if (!ownerScene.IsValid())
            {
                throw new ArgumentException("Владелец scene audio должен быть валидной Unity-сценой.", nameof(ownerScene));
            }

            _ownerScene = ownerScene;
            _trackList = trackList ?? throw new ArgumentNullException(nameof(trackList));
            _appAudioTrackService = appAudioTrackService ?? throw new ArgumentNullException(nameof(appAudioTrackService));
            _trackList.ValidateConfiguration();
            if (!_trackList.Contains(AudioTrackType.Exploring))
            {
                throw new InvalidOperationException($"Scene track list '{_trackList.name}' должен содержать {nameof(AudioTrackType.Exploring)}.");
            }

            if (!_appAudioTrackService.IsInitialized)
            {
                throw new InvalidOperationException($"{nameof(IAppAudioTrackService)} должен быть инициализирован до построения Scene Scope.");
            }
        }

        /// <summary>
        /// Holding a lease is not enough: its IsCurrent must also be true, and Activate uses the
        /// same test to decide whether to attach again.
        /// </summary>
        public bool IsActive => !_isDisposed && _trackListLease != null && _trackListLease.IsCurrent;

        public void Initialize()
        {
            EnsureNotDisposed();
            if (_isInitialized)
            {
                throw new InvalidOperationException($"{nameof(SceneAudioTrackService)} уже инициализирован.");
            }

            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            // The flag is set after subscribing and before the first sync. If that sync throws
            // because Exploring fails to start, the service stays initialized and subscribed, and
            // a second Initialize throws.
            _isInitialized = true;
            SynchronizeActiveScene(SceneManager.GetActiveScene());
        }

        public bool Play(AudioTrackType type)
        {
            EnsureInitialized();
            // The type is validated before the active check, so Battle or None throws even while
            // the owner scene is inactive. An allowed type while inactive returns false.
            ValidateSceneTrackType(type);
            if (!IsActive)
            {
                return false;
            }

            return _trackListLease.Play(type);
        }

        public void StopMusic()
        {
            EnsureInitialized();
            // Does nothing when no lease is held.
            _trackListLease?.StopMusic();
        }

        public void StopAmbience()
        {
            EnsureInitialized();
            _trackListLease?.StopAmbience();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // The handler is attached only by Initialize, so it is detached only when Initialize
            // ran.
            if (_isInitialized)
            {
                SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            }

            Deactivate();
            _isInitialized = false;
            _isDisposed = true;
        }

        private void OnActiveSceneChanged(Scene previousScene, Scene activeScene)
        {
            SynchronizeActiveScene(activeScene);
        }

        private void SynchronizeActiveScene(Scene activeScene)
        {
            if (activeScene == _ownerScene)
            {
                Activate();
                return;
            }

            Deactivate();
        }

        private void Activate()
        {
            // A current lease is kept, so repeated activation events do not call Play again.
            if (_trackListLease != null && _trackListLease.IsCurrent)
            {
                return;
            }

            // A stale lease is disposed before a new one is attached, so at most one lease is held
            // at a time.
            _trackListLease?.Dispose();
            _trackListLease = _appAudioTrackService.AttachSceneTrackList(_trackList);
            try
            {
                if (!_trackListLease.Play(AudioTrackType.Exploring))
                {
                    throw new InvalidOperationException($"Не удалось запустить {nameof(AudioTrackType.Exploring)} для scene track list '{_trackList.name}'.");
                }
            }
            catch
            {
                _trackListLease.Dispose();
                _trackListLease = null;
                throw;
            }
        }

        private void Deactivate()
        {
            _trackListLease?.Dispose();
            _trackListLease = null;
        }

        private static void ValidateSceneTrackType(AudioTrackType type)
        {
            switch (type)
            {
                case AudioTrackType.Exploring:
                    return;

                // Battle is rejected here even when the list contains it; scene code may only
                // request Exploring.
                case AudioTrackType.Battle:
                    throw new InvalidOperationException(
                        $"Scene audio не должно напрямую запрашивать App-owned тип '{type}'.");

                case AudioTrackType.None:
                    throw new ArgumentException("Scene audio требует инициализированный тип трека.", nameof(type));

                // Integer values outside the listed cases throw ArgumentOutOfRangeException.
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Неизвестный тип scene audio track.");
            }
        }

        private void EnsureInitialized()
        {
            // The disposed check comes first because Dispose also clears _isInitialized. Calls
            // after Dispose therefore throw ObjectDisposedException, not the not-initialized
            // error.
            EnsureNotDisposed();
            if (!_isInitialized)
            {
                throw new InvalidOperationException($"{nameof(SceneAudioTrackService)} ещё не инициализирован.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(SceneAudioTrackService));
            }
        }
    }
}
