/*
 * Plays scene sounds from a point inside one entity's transform hierarchy. Initialize checks the
 * emitter's layout against its own scene through ValidateConfiguration, which calls
 * ValidateStructure first, and only then stores the sound service. Play and TryPlayLoop pass each
 * cue to that service at WorldPosition. WorldPosition is the serialized emission point, or this
 * component's own transform when none is set. ResetForReuse clears the service so the component
 * can be initialized again, and it throws if Initialize has not run.
 */
using System;
using Raid.Application.Audio;
using Raid.Unity.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.Audio
{
    [DisallowMultipleComponent]
    public sealed class EntitySoundEmitter : MonoBehaviour
    {
        /// <summary>
        /// Optional. When it is empty, sounds come from this component's transform; when it is set,
        /// it must be the entity root or lie below it, in the same scene.
        /// </summary>
        [SerializeField]
        private Transform _emissionPoint;

        /// <summary>
        /// Set only by Initialize and cleared by ResetForReuse. Play and TryPlayLoop throw while it
        /// is null.
        /// </summary>
        private ISceneSoundService _soundService;
        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Reads the transform on every call, so an emission point that moves is followed without
        /// any cached value.
        /// </summary>
        public Vector3 WorldPosition
            => ResolveEmissionPoint().position;

        /// <summary>
        /// The checks run in order, so a null root throws ArgumentNullException from
        /// ValidateStructure before any scene comparison reads it.
        /// </summary>
        public void ValidateConfiguration(
            UnityEngine.SceneManagement.Scene expectedScene,
            Transform entityRoot)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            ValidateStructure(entityRoot);

            if (entityRoot.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Корень сущности должен принадлежать ожидаемой Unity-сцене.");
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "EntitySoundEmitter должен принадлежать ожидаемой Unity-сцене.");
            }

            // A disabled component or an inactive hierarchy fails here even when the scene and
            // structure checks pass.
            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "EntitySoundEmitter должен быть включён и находиться в активной иерархии.");
            }

            if (_emissionPoint != null &&
                _emissionPoint.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Emission point должен принадлежать той же Unity-сцене, что и сущность.");
            }
        }

        public void Initialize(
            ISceneSoundService soundService,
            Transform entityRoot)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "EntitySoundEmitter уже инициализирован.");
            }

            if (soundService == null)
            {
                throw new ArgumentNullException(
                    nameof(soundService));
            }

            // Because the emitter's own scene is passed, the scene checks only require the root
            // and the emission point to share it.
            ValidateConfiguration(
                gameObject.scene,
                entityRoot);

            _soundService = soundService;
            _isInitialized = true;
        }

        public bool Play(AudioCueId cueId)
        {
            EnsureInitialized();

            return _soundService.PlayAt(
                cueId,
                WorldPosition);
        }

        public bool TryPlayLoop(
            AudioCueId cueId,
            out ISceneSoundLoopHandle loopHandle)
        {
            EnsureInitialized();

            return _soundService.TryPlayLoopAt(
                cueId,
                WorldPosition,
                out loopHandle);
        }

        public void ResetForReuse()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "EntitySoundEmitter не был инициализирован.");
            }

            _soundService = null;
            _isInitialized = false;
        }

        internal void ValidateStructure(Transform entityRoot)
        {
            if (entityRoot == null)
            {
                throw new ArgumentNullException(
                    nameof(entityRoot));
            }

            // The emitter must be a strict descendant, so placing it on the root itself is
            // rejected. The emission point below may be the root.
            if (transform == entityRoot ||
                !transform.IsChildOf(entityRoot))
            {
                throw new InvalidOperationException(
                    "EntitySoundEmitter должен находиться в дочерней иерархии сущности.");
            }

            // With no emission point, the emitter's own transform is used, and the check above has
            // already covered it.
            if (_emissionPoint == null)
            {
                return;
            }

            if (_emissionPoint != entityRoot &&
                !_emissionPoint.IsChildOf(entityRoot))
            {
                throw new InvalidOperationException(
                    "Emission point должен находиться внутри иерархии той же сущности.");
            }
        }

        private Transform ResolveEmissionPoint()
        {
            return _emissionPoint != null
                ? _emissionPoint
                : transform;
        }

        private void EnsureInitialized()
        {
            // Both flags are checked, so a service cleared by ResetForReuse cannot be reached.
            if (!_isInitialized || _soundService == null)
            {
                throw new InvalidOperationException(
                    "EntitySoundEmitter ещё не инициализирован.");
            }
        }
    }
}
