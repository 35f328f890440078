/*
 * Keeps one looping cue playing through an EntitySoundEmitter and moves it with that emitter.
 * EnsurePlaying can be called repeatedly. It drops a handle that has gone inactive, starts a new
 * loop when none is held, and moves the active loop to the emitter's WorldPosition. Stop,
 * ResetForReuse, OnDisable and OnDestroy each release the held handle.
 */
using System;
using Raid.Application.Audio;
using Raid.Unity.Audio;
using UnityEngine;

namespace Raid.Gameplay.Unity.Audio
{
    [DisallowMultipleComponent]
    public sealed class SceneLoopSoundPresentation2D : MonoBehaviour
    {
        [SerializeField]
        private AudioCueId _loopCue;

        /// <summary>
        /// Null while no loop is held. This component disposes it on every release path.
        /// </summary>
        private ISceneSoundLoopHandle _loopHandle;

        public void ValidateConfiguration(Transform ownerRoot)
        {
            if (ownerRoot == null)
            {
                throw new ArgumentNullException(nameof(ownerRoot));
            }

            if (transform != ownerRoot &&
                !transform.IsChildOf(ownerRoot))
            {
                throw new InvalidOperationException(
                    "SceneLoopSoundPresentation2D должен находиться на owner root или в его дочерней иерархии.");
            }

            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "SceneLoopSoundPresentation2D должен находиться в активной иерархии.");
            }

            if (_loopCue == AudioCueId.None)
            {
                throw new InvalidOperationException(
                    "SceneLoopSoundPresentation2D не содержит Loop Cue.");
            }
        }

        public void EnsurePlaying(EntitySoundEmitter soundEmitter)
        {
            if (soundEmitter == null)
            {
                throw new ArgumentNullException(nameof(soundEmitter));
            }

            if (!soundEmitter.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Entity Sound Emitter должен быть инициализирован до запуска loop.");
            }

            // A handle that has stopped on its own is disposed and forgotten, so the next block
            // can start a fresh loop in the same call.
            if (_loopHandle != null &&
                !_loopHandle.IsActive)
            {
                _loopHandle.Dispose();
                _loopHandle = null;
            }

            if (_loopHandle == null)
            {
                if (!soundEmitter.TryPlayLoop(
                        _loopCue,
                        out ISceneSoundLoopHandle loopHandle))
                {
                    // A refused start leaves the handle null, so the next EnsurePlaying call tries
                    // again.
                    return;
                }

                _loopHandle = loopHandle;
            }

            if (_loopHandle.IsActive)
            {
                _loopHandle.SetWorldPosition(
                    soundEmitter.WorldPosition);
            }
        }

        public void Stop()
        {
            // The field is cleared before Dispose, so it is already null even if Dispose throws.
            ISceneSoundLoopHandle loopHandle = _loopHandle;
            _loopHandle = null;

            loopHandle?.Dispose();
        }

        public void ResetForReuse()
        {
            Stop();
        }

        private void OnDisable()
        {
            Stop();
        }

        private void OnDestroy()
        {
            Stop();
        }
    }
}
