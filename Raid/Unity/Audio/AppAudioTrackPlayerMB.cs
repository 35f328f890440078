/*
 * Drives two separate AudioSources, one for music and one for ambience. A track service calls
 * Initialize once, then PlayMusic, PlayAmbience and the Stop methods. Unity's OnApplicationPause
 * and OnApplicationFocus callbacks set pause and focus flags, and RefreshApplicationSuspension
 * turns them into a single suspended state. On suspension, whatever is audible is paused and
 * marked for resume. Those resume marks also let IsMusicPlaying and IsAmbiencePlaying report a
 * suspended track as still playing. Dispose stops both sources, detaches their mixer groups and
 * makes later Initialize or Play calls throw.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Raid.Unity.Audio
{
    /// <summary>
    /// Both sources are serialized references. ValidateConfiguration checks them against the
    /// application root, and Initialize checks them again for null and for being the same source.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AppAudioTrackPlayerMB : MonoBehaviour, IDisposable
    {
        [SerializeField]
        private AudioSource _musicSource;

        [SerializeField]
        private AudioSource _ambienceSource;

        /// <summary>
        /// The suspended state is paused OR unfocused. The two causes are kept apart so that
        /// clearing one while the other still holds does not resume audio early.
        /// </summary>
        private bool _isApplicationPaused;
        private bool _isApplicationUnfocused;
        private bool _isApplicationSuspended;
        /// <summary>
        /// True only while suspended, for a source that was audible when suspension began or was
        /// started during it. Play, Initialize, the Stop methods and ResumePlayback all leave it
        /// false outside suspension.
        /// </summary>
        private bool _resumeMusicAfterSuspension;
        private bool _resumeAmbienceAfterSuspension;
        private bool _isInitialized;
        private bool _isDisposed;

        public bool IsInitialized => _isInitialized;
        public bool IsApplicationSuspended => _isApplicationSuspended;

        /// <summary>
        /// True when the source really plays, or when suspension paused it and it is marked to
        /// resume. Callers that poll this to detect a finished track therefore do not skip a track
        /// that is only suspended.
        /// </summary>
        public bool IsMusicPlaying => IsSourceLogicallyPlaying(_musicSource, _resumeMusicAfterSuspension);

        public bool IsAmbiencePlaying => IsSourceLogicallyPlaying(_ambienceSource, _resumeAmbienceAfterSuspension);

        public void ValidateConfiguration(Transform applicationRoot)
        {
            if (applicationRoot == null)
            {
                throw new ArgumentNullException(nameof(applicationRoot));
            }

            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "AppAudioTrackPlayerMB должен быть включён и находиться в активной иерархии.");
            }

            ValidateSource(_musicSource, nameof(_musicSource), applicationRoot);
            ValidateSource(_ambienceSource, nameof(_ambienceSource), applicationRoot);

            // A single shared AudioSource would let music and ambience overwrite each other's
            // clip. This is rejected here and again at Initialize.
            if (_musicSource == _ambienceSource)
            {
                throw new InvalidOperationException(
                    "Music и Ambience должны использовать разные AudioSource.");
            }
        }

        /// <summary>
        /// Allowed exactly once, and a second call throws. Only the sources' presence and
        /// distinctness are rechecked here, not their place under the application root.
        /// </summary>
        public void Initialize(AudioMixerGroup musicGroup, AudioMixerGroup ambienceGroup)
        {
            EnsureNotDisposed();

            if (_isInitialized)
            {
                throw new InvalidOperationException("AppAudioTrackPlayerMB уже инициализирован.");
            }

            if (musicGroup == null)
            {
                throw new ArgumentNullException(nameof(musicGroup));
            }

            if (ambienceGroup == null)
            {
                throw new ArgumentNullException(nameof(ambienceGroup));
            }

            ValidateRuntimeSources();

            // Each source is reset to a stopped, non-looping state at full source volume and
            // routed to its mixer group. This way playOnAwake, loop or spatial settings from the
            // Inspector do not carry into playback.
            PrepareSource(_musicSource, musicGroup);
            PrepareSource(_ambienceSource, ambienceGroup);

            _resumeMusicAfterSuspension = false;
            _resumeAmbienceAfterSuspension = false;
            _isInitialized = true;
        }

        public void PlayMusic(AudioClip clip, float volume, bool loop)
        {
            EnsureInitialized();

            // Play returns true only while suspended, so the flag marks a clip that was just
            // started and paused at once, for ResumePlayback to unpause.
            _resumeMusicAfterSuspension = Play(_musicSource, clip, volume, loop);
        }

        public void PlayAmbience(AudioClip clip, float volume, bool loop)
        {
            EnsureInitialized();

            _resumeAmbienceAfterSuspension = Play(_ambienceSource, clip, volume, loop);
        }

        /// <summary>
        /// Works before Initialize and after Dispose, since Stop ignores a null source. Clearing
        /// the resume flag means a stop issued during suspension is not undone when the app
        /// returns.
        /// </summary>
        public void StopMusic()
        {
            _resumeMusicAfterSuspension = false;
            Stop(_musicSource);
        }

        public void StopAmbience()
        {
            _resumeAmbienceAfterSuspension = false;
            Stop(_ambienceSource);
        }

        /// <summary>
        /// Idempotent. It stops and unroutes both sources but keeps the serialized references.
        /// Afterwards the pause and focus callbacks return early, and Initialize or Play throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            StopMusic();
            StopAmbience();

            if (_musicSource != null)
            {
                _musicSource.outputAudioMixerGroup = null;
            }

            if (_ambienceSource != null)
            {
                _ambienceSource.outputAudioMixerGroup = null;
            }

            _isApplicationPaused = false;
            _isApplicationUnfocused = false;
            _isApplicationSuspended = false;
            _isInitialized = false;
            _isDisposed = true;
        }

        private void OnApplicationPause(bool isPaused)
        {
            if (_isDisposed)
            {
                return;
            }

            _isApplicationPaused = isPaused;
            RefreshApplicationSuspension();
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (_isDisposed)
            {
                return;
            }

            // Focus loss counts only when Application.runInBackground is off. With it on, an
            // unfocused window keeps playing and only OnApplicationPause suspends audio.
            _isApplicationUnfocused = !hasFocus && !UnityEngine.Application.runInBackground;
            RefreshApplicationSuspension();
        }

        private void RefreshApplicationSuspension()
        {
            // Acts only on changes. Example: pause, then focus loss, suspends once; regaining
            // focus while still paused changes nothing; ResumePlayback runs only when both causes
            // are clear.
            var shouldSuspend = _isApplicationPaused || _isApplicationUnfocused;

            if (shouldSuspend == _isApplicationSuspended)
            {
                return;
            }

            if (shouldSuspend)
            {
                SuspendPlayback();
            }
            else
            {
                ResumePlayback();
            }
        }

        private void SuspendPlayback()
        {
            _isApplicationSuspended = true;

            // Before Initialize nothing has been started, so the state is marked suspended with
            // nothing to resume.
            if (!_isInitialized)
            {
                _resumeMusicAfterSuspension = false;
                _resumeAmbienceAfterSuspension = false;
                return;
            }

            // Only a source that is audible now is paused and marked. A stopped or finished source
            // is left alone, so resume does not restart it.
            _resumeMusicAfterSuspension = PauseIfPlaying(_musicSource);
            _resumeAmbienceAfterSuspension = PauseIfPlaying(_ambienceSource);
        }

        private void ResumePlayback()
        {
            // Flags are cleared and suspension is left even when not initialized, so the player
            // always leaves the suspended state here.
            if (_isInitialized)
            {
                UnPauseIfRequested(_musicSource, _resumeMusicAfterSuspension);
                UnPauseIfRequested(_ambienceSource, _resumeAmbienceAfterSuspension);
            }

            _resumeMusicAfterSuspension = false;
            _resumeAmbienceAfterSuspension = false;
            _isApplicationSuspended = false;
        }

        /// <summary>
        /// Restarts the source with the given clip on every call, even if that clip is already
        /// playing. It returns whether the clip had to be paused at once because the app is
        /// suspended, and the caller stores that as the resume flag.
        /// </summary>
        private bool Play(AudioSource source, AudioClip clip, float volume, bool loop)
        {
            if (clip == null)
            {
                throw new ArgumentNullException(nameof(clip));
            }

            // Checked before the source is touched, so an invalid volume throws and leaves the
            // current clip playing.
            ValidateVolume(volume);

            source.Stop();
            source.clip = clip;
            source.loop = loop;
            source.volume = volume;
            source.Play();

            if (!_isApplicationSuspended)
            {
                return false;
            }

            // Starting and then pausing keeps the new clip loaded, so UnPause in ResumePlayback
            // can continue it.
            source.Pause();
            return true;
        }

        private static bool PauseIfPlaying(AudioSource source)
        {
            if (source == null || !source.isPlaying)
            {
                return false;
            }

            source.Pause();
            return true;
        }

        private static void UnPauseIfRequested(AudioSource source, bool isRequested)
        {
            // Stop clears the clip, so a source stopped during suspension is skipped even if its
            // flag was still set.
            if (!isRequested || source == null || source.clip == null)
            {
                return;
            }

            source.UnPause();
        }

        /// <summary>
        /// Example: music paused by suspension with its resume flag true has isPlaying false, but
        /// this returns true. After ResumePlayback clears the flag, the result follows isPlaying
        /// again.
        /// </summary>
        private bool IsSourceLogicallyPlaying(AudioSource source, bool resumeAfterSuspension)
        {
            if (source == null)
            {
                return false;
            }

            if (source.isPlaying)
            {
                return true;
            }

            return _isApplicationSuspended && resumeAfterSuspension;
        }

        /// <summary>
        /// Clears the clip and loop as well as stopping, which leaves a stopped source with a null
        /// clip for UnPauseIfRequested to detect.
        /// </summary>
        private static void Stop(AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            source.Stop();
            source.clip = null;
            source.loop = false;
        }

        private static void PrepareSource(AudioSource source, AudioMixerGroup outputGroup)
        {
            source.Stop();
            source.clip = null;
            source.playOnAwake = false;
            source.loop = false;
            source.volume = 1f;
            // A spatialBlend of 0 makes the source fully 2D, and a dopplerLevel of 0 removes pitch
            // shift from movement. Listener position then does not affect music or ambience.
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            source.outputAudioMixerGroup = outputGroup;
        }

        /// <summary>
        /// Passes a source placed on the root object itself or on any descendant of it. A source on
        /// an object outside that hierarchy throws.
        /// </summary>
        private static void ValidateSource(
            AudioSource source,
            string fieldName,
            Transform applicationRoot)
        {
            if (source == null)
            {
                throw new InvalidOperationException(
                    $"AppAudioTrackPlayerMB не содержит ссылку '{fieldName}'.");
            }

            var sourceTransform = source.transform;

            if (sourceTransform != applicationRoot &&
                !sourceTransform.IsChildOf(applicationRoot))
            {
                throw new InvalidOperationException(
                    $"AudioSource '{fieldName}' должен принадлежать Application prefab.");
            }

            if (!source.enabled || !source.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"AudioSource '{fieldName}' должен быть включён и находиться в активной иерархии.");
            }
        }

        /// <summary>
        /// The lighter check used by Initialize: presence and distinctness only, because Initialize
        /// does not receive the application root.
        /// </summary>
        private void ValidateRuntimeSources()
        {
            if (_musicSource == null || _ambienceSource == null)
            {
                throw new InvalidOperationException(
                    "AppAudioTrackPlayerMB содержит неполную конфигурацию AudioSource.");
            }

            if (_musicSource == _ambienceSource)
            {
                throw new InvalidOperationException(
                    "Music и Ambience должны использовать разные AudioSource.");
            }
        }

        /// <summary>
        /// NaN fails every comparison, so it gets its own test. Example: 0 and 1 pass, while -0.01
        /// or 1.01 throw ArgumentOutOfRangeException.
        /// </summary>
        private static void ValidateVolume(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 1f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "Громкость должна находиться в диапазоне 0..1.");
            }
        }

        /// <summary>
        /// Disposal is checked first, so a disposed player throws ObjectDisposedException rather
        /// than a not-initialized error, even though Dispose clears _isInitialized.
        /// </summary>
        private void EnsureInitialized()
        {
            EnsureNotDisposed();

            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "AppAudioTrackPlayerMB ещё не инициализирован.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(AppAudioTrackPlayerMB));
            }
        }
    }
}
