/*
 * Keeps an AudioListener on the same GameObject enabled only while this object's scene is Unity's
 * active scene, and disabled otherwise. The listener's enabled state is recorded once, by the
 * first EnsureInitialStateCaptured call, normally from Awake. Acquiring ownership restores that
 * captured state, so the component never turns on a listener that started disabled. Ownership is
 * re-evaluated in OnEnable and on every activeSceneChanged event, and released in OnDisable.
 * ValidateConfiguration checks the authored setup and throws InvalidOperationException on the
 * first rule that fails.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Unity.SceneFlow
{
    /// <summary>
    /// Enables the Bootstrap-owned AudioListener only while its own scene is the active scene.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AudioListener))]
    public sealed class AppHostAudioOutput : MonoBehaviour
    {
        [SerializeField]
        private AudioListener _audioListener;

        /// <summary>
        /// Once set, later calls never overwrite _audioListenerInitialState, even after a release
        /// has disabled the listener.
        /// </summary>
        private bool _isInitialStateCaptured;
        private bool _audioListenerInitialState;
        /// <summary>
        /// True only between an acquire and the next release; IsOutputEnabled also requires the
        /// listener itself to be enabled.
        /// </summary>
        private bool _ownsOutput;

        /// <summary>
        /// Показывает, является ли этот host текущим владельцем глобального audio output.
        /// </summary>
        public bool OwnsOutput => _ownsOutput;

        /// <summary>
        /// Показывает, что bootstrap audio-output активен именно в текущей активной Unity-сцене.
        /// </summary>
        public bool IsOutputEnabled =>
            _ownsOutput && _audioListener != null && _audioListener.enabled;

        /// <summary>
        /// Проверяет структурные ссылки на Unity-объекты и их изначально включённое состояние.
        /// </summary>
        public void ValidateConfiguration()
        {
            if (_audioListener == null)
            {
                throw new InvalidOperationException("AppHostAudioOutput не содержит ссылку на AudioListener.");
            }

            if (_audioListener.gameObject != gameObject)
            {
                throw new InvalidOperationException("AudioListener должен находиться на том же GameObject, что и AppHostAudioOutput.");
            }

            // Capture runs before the check so the validation reads the authored listener state
            // rather than the value left behind by a release.
            EnsureInitialStateCaptured();
            if (!_audioListenerInitialState)
            {
                throw new InvalidOperationException("AudioListener должен быть включён в исходной конфигурации Bootstrap.");
            }

            if (!enabled)
            {
                throw new InvalidOperationException("AppHostAudioOutput должен быть включён.");
            }
        }

        private void Awake()
        {
            EnsureInitialStateCaptured();
        }

        private void OnEnable()
        {
            EnsureInitialStateCaptured();
            // Removing the handler before adding it ensures repeated OnEnable calls never leave a
            // duplicate subscription.
            SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
            SceneManager.activeSceneChanged += HandleActiveSceneChanged;
            // Syncing immediately covers the case where the scene is already active before any
            // activeSceneChanged event fires.
            SynchronizeOutputOwnership();
        }

        private void OnDisable()
        {
            SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
            // Unsubscribing and releasing together ensure a disabled host neither reacts to scene
            // changes nor keeps the listener running.
            ReleaseOutputOwnership();
        }

        private void HandleActiveSceneChanged(Scene previousScene, Scene currentScene)
        {
            // Ownership requires the new active scene to be valid, loaded and the same scene this
            // GameObject lives in; when a different scene becomes active, the listener is switched
            // off.
            SetOutputOwnership(currentScene.IsValid() && currentScene.isLoaded && currentScene == gameObject.scene);
        }

        private void SynchronizeOutputOwnership()
        {
            Scene activeScene = SceneManager.GetActiveScene();
            SetOutputOwnership(activeScene.IsValid() && activeScene.isLoaded && activeScene == gameObject.scene);
        }

        private void SetOutputOwnership(bool shouldOwnOutput)
        {
            if (shouldOwnOutput)
            {
                AcquireOutputOwnership();
                return;
            }

            ReleaseOutputOwnership();
        }

        private void AcquireOutputOwnership()
        {
            EnsureInitialStateCaptured();
            if (_audioListener != null)
            {
                // Uses the captured state rather than forcing true, so acquire restores exactly
                // what was authored.
                _audioListener.enabled = _audioListenerInitialState;
            }

            _ownsOutput = true;
        }

        private void ReleaseOutputOwnership()
        {
            _ownsOutput = false;
            if (_audioListener != null)
            {
                // Release always disables the listener, whatever its initial state was.
                _audioListener.enabled = false;
            }
        }

        private void EnsureInitialStateCaptured()
        {
            if (_isInitialStateCaptured)
            {
                return;
            }

            _audioListenerInitialState = _audioListener != null && _audioListener.enabled;
            _isInitialStateCaptured = true;
        }

        private void Reset()
        {
            // Editor Reset picks up the AudioListener from this same GameObject, which
            // RequireComponent guarantees exists.
            _audioListener = GetComponent<AudioListener>();
        }
    }
}
