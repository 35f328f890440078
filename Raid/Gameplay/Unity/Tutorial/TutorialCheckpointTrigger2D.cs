/*
 * Reports the moment a player-faction creature first enters a trigger collider on this object by
 * raising PlayerReached with the configured checkpoint id. ValidateConfiguration runs in Awake
 * against the object's own scene and can be called again by the scene owner. BindRuntime must come
 * before any report: it creates the collider-to-creature resolver and re-arms the checkpoint.
 * UnbindRuntime disarms it, so trigger contacts are ignored until the next BindRuntime. Within one
 * binding the event fires at most once.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using UnityEngine;
using UnityEngine.SceneManagement;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Tutorial
{
    /// <summary>
    /// Scene-level tutorial checkpoint. A trigger Collider2D on the same object
    /// reports the first player-faction creature once per runtime binding.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TutorialCheckpointTrigger2D : MonoBehaviour
    {
        [SerializeField]
        private Collider2D _trigger;
        [SerializeField]
        private TutorialCheckpointId _checkpointId;

        /// <summary>
        /// Created per binding from the runtime bindings and dropped on unbind; it is only read
        /// while _isRuntimeBound is true, which is what keeps OnTriggerEnter2D from touching a null
        /// resolver.
        /// </summary>
        private CreatureColliderResolver2D _colliderResolver;
        private bool _isRuntimeBound;
        /// <summary>
        /// Latches after the first player report so later entries in the same binding are ignored;
        /// cleared on both bind and unbind.
        /// </summary>
        private bool _wasReached;

        public event Action<TutorialCheckpointId> PlayerReached;
        public TutorialCheckpointId CheckpointId => _checkpointId;
        public bool IsRuntimeBound => _isRuntimeBound;

        private void Awake()
        {
            // Unity calls Awake even when this component is disabled on an active object, so a
            // disabled checkpoint fails here instead of silently never reporting.
            ValidateConfiguration(gameObject.scene);
        }

        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Tutorial-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            // Comparing with the object's own scene rejects a checkpoint that has been moved into
            // another scene, such as the DontDestroyOnLoad scene.
            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"TutorialCheckpointTrigger2D '{name}' должен принадлежать текущей сцене.");
            }

            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"TutorialCheckpointTrigger2D '{name}' должен быть активен.");
            }

            if (_trigger == null)
            {
                throw new InvalidOperationException(
                    $"TutorialCheckpointTrigger2D '{name}' не содержит Collider2D.");
            }

            if (_trigger.gameObject != gameObject)
            {
                throw new InvalidOperationException(
                    $"Collider2D checkpoint '{name}' должен находиться на том же объекте.");
            }

            if (!_trigger.enabled || !_trigger.isTrigger)
            {
                throw new InvalidOperationException(
                    $"Collider2D checkpoint '{name}' должен быть включённым trigger.");
            }

            if (_checkpointId == TutorialCheckpointId.None)
            {
                throw new InvalidOperationException(
                    $"Checkpoint '{name}' не содержит валидный TutorialCheckpointId.");
            }
        }

        public void BindRuntime(GameplayRuntimeBindings runtimeBindings)
        {
            if (_isRuntimeBound)
            {
                throw new InvalidOperationException(
                    $"Checkpoint '{name}' уже связан с runtime.");
            }

            if (runtimeBindings == null)
            {
                throw new ArgumentNullException(nameof(runtimeBindings));
            }

            _colliderResolver = new CreatureColliderResolver2D(runtimeBindings);
            // Resetting here re-arms a checkpoint that was reached during an earlier binding, so
            // each binding gets its own single report.
            _wasReached = false;
            _isRuntimeBound = true;
        }

        public void UnbindRuntime()
        {
            // Unlike BindRuntime, this never throws, so calling it twice or before any bind is
            // harmless, and it allows a later BindRuntime.
            _isRuntimeBound = false;
            _wasReached = false;
            _colliderResolver = null;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            // Contacts that arrive before binding, after the single report, or with a null
            // collider are dropped without resolving anything.
            if (!_isRuntimeBound ||
                _wasReached ||
                other == null)
            {
                return;
            }

            if (!_colliderResolver.TryResolve(
                    other,
                    out EntityId entityId,
                    out CreatureFaction faction))
            {
                return;
            }

            if (faction != CreatureFaction.Player)
            {
                return;
            }

            // The latch is set before the event is raised, so a handler whose work causes another
            // trigger entry cannot make the checkpoint report twice.
            _wasReached = true;
            PlayerReached?.Invoke(_checkpointId);
        }
    }
}
