/*
 * Applies a lighting override while any player-faction collider is inside this object's trigger
 * collider. It needs two separate bindings: the scene world, which supplies the resolver that
 * decides whether a collider belongs to the player, and an initialized SceneLightingService, which
 * issues the override. Trigger callbacks track the ids of overlapping player colliders; the first
 * one acquires an override with the configured or scene default profile at the configured
 * priority, and the last one leaving releases it. Unbinding either side or disabling the component
 * releases the override and forgets all overlaps.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.SceneObjects;
using Raid.Unity.Lighting;
using UnityEngine;

namespace Raid.Gameplay.Unity.Lighting
{
    [DisallowMultipleComponent]
    public sealed class SceneLightingTrigger2D :
        SceneGameplayObject2D,
        ISceneWorldEntityRuntime,
        ISceneLightingServiceConsumer
    {
        [Header("Trigger")]
        [SerializeField] private Collider2D _trigger;

        [Header("Lighting")]
        [SerializeField] private SceneLightingTriggerTargetMode _targetMode;
        [SerializeField] private GlobalLightingProfileSO _profile;
        [SerializeField] private int _priority;

        /// <summary>
        /// Holds only colliders already resolved as player; its count decides when the override is
        /// acquired and released.
        /// </summary>
        private readonly HashSet<UnityEngine.EntityId> _overlappingPlayerColliderIds = new();

        private CreatureColliderResolver2D _colliderResolver;
        private SceneLightingService _lightingService;
        /// <summary>
        /// The default value means no override is held; IsValid tells the two apart.
        /// </summary>
        private SceneLightingOverrideHandle _overrideHandle;
        private bool _isSceneWorldBound;
        private bool _isSceneLightingServiceBound;

        public bool IsSceneWorldBound => _isSceneWorldBound;
        public bool IsSceneLightingServiceBound => _isSceneLightingServiceBound;

        public void BindSceneWorld(
            SceneWorld sceneWorld,
            GameplayRuntimeBindings runtimeBindings,
            IGameplayRuntimeInputSink runtimeInputs)
        {
            if (_isSceneWorldBound)
            {
                throw new InvalidOperationException(
                    "SceneLightingTrigger2D уже связан с SceneWorld.");
            }

            if (sceneWorld == null)
            {
                throw new ArgumentNullException(nameof(sceneWorld));
            }

            if (runtimeBindings == null)
            {
                throw new ArgumentNullException(nameof(runtimeBindings));
            }

            if (runtimeInputs == null)
            {
                throw new ArgumentNullException(nameof(runtimeInputs));
            }

            ValidateConfiguration(gameObject.scene);
            ClearActiveState();

            _colliderResolver = new CreatureColliderResolver2D(runtimeBindings);
            _isSceneWorldBound = true;
        }

        public void UnbindSceneWorld()
        {
            if (!_isSceneWorldBound)
            {
                throw new InvalidOperationException(
                    "SceneLightingTrigger2D не связан с SceneWorld.");
            }

            ClearActiveState();
            _isSceneWorldBound = false;
            // With no resolver, TryResolvePlayer rejects every new collider until the next bind.
            _colliderResolver = null;
        }

        public void BindSceneLightingService(SceneLightingService lightingService)
        {
            if (_isSceneLightingServiceBound)
            {
                throw new InvalidOperationException(
                    "SceneLightingTrigger2D уже связан с lighting service.");
            }

            if (lightingService == null)
            {
                throw new ArgumentNullException(nameof(lightingService));
            }

            // Requiring an initialized service means the first overlap can call AcquireOverride
            // without failing for lack of initialization.
            if (!lightingService.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Lighting service должен быть инициализирован до binding trigger.");
            }

            _lightingService = lightingService;
            _isSceneLightingServiceBound = true;
        }

        public void UnbindSceneLightingService()
        {
            if (!_isSceneLightingServiceBound)
            {
                throw new InvalidOperationException(
                    "SceneLightingTrigger2D не связан с lighting service.");
            }

            // Cleared while _lightingService is still set, because DeactivateOverrideIfNeeded
            // needs it to hand the handle back.
            ClearActiveState();
            _isSceneLightingServiceBound = false;
            _lightingService = null;
        }

        protected override void ValidateSceneObjectConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_trigger == null)
            {
                throw new InvalidOperationException(
                    "SceneLightingTrigger2D не содержит trigger collider.");
            }

            // Unity sends trigger messages to scripts on the collider's GameObject, so this keeps
            // the callbacks below reaching this component.
            if (_trigger.transform != transform)
            {
                throw new InvalidOperationException(
                    "Collider lighting trigger должен находиться на корневом GameObject.");
            }

            if (_trigger.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Collider lighting trigger должен принадлежать ожидаемой сцене.");
            }

            if (!_trigger.enabled)
            {
                throw new InvalidOperationException(
                    "Collider lighting trigger должен быть включён.");
            }

            if (!_trigger.isTrigger)
            {
                throw new InvalidOperationException(
                    "Collider lighting trigger должен работать как trigger.");
            }

            // Rejects serialized integer values that match no enum member.
            if (!Enum.IsDefined(typeof(SceneLightingTriggerTargetMode), _targetMode))
            {
                throw new InvalidOperationException(
                    "SceneLightingTrigger2D содержит неизвестный target mode.");
            }

            // SceneDefault mode needs no profile of its own, since the service's default profile
            // is used at activation.
            if (_targetMode == SceneLightingTriggerTargetMode.Profile)
            {
                if (_profile == null)
                {
                    throw new InvalidOperationException(
                        "SceneLightingTrigger2D не содержит lighting profile.");
                }

                _profile.ValidateConfiguration();
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            RegisterPlayerCollider(other);
        }

        private void OnTriggerStay2D(Collider2D other)
        {
            // Runs every physics step; for ids already known it only retries activation, so an
            // overlap that began before the lighting service was bound takes effect once it is.
            RegisterPlayerCollider(other);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            // A plain reference check rather than Unity's overloaded null comparison, so a
            // collider Unity reports as destroyed is not filtered out before its id is removed.
            if (ReferenceEquals(other, null))
            {
                return;
            }

            if (!_overlappingPlayerColliderIds.Remove(other.GetEntityId()))
            {
                return;
            }

            // Other player colliders still overlap, so the override stays.
            if (_overlappingPlayerColliderIds.Count > 0)
            {
                return;
            }

            DeactivateOverrideIfNeeded();
        }

        private void OnDisable()
        {
            // The overlap set is emptied, so after re-enabling the override returns only when
            // enter or stay events register a player again.
            ClearActiveState();
        }

        private void RegisterPlayerCollider(Collider2D collider)
        {
            if (collider == null)
            {
                return;
            }

            var colliderEntityId = collider.GetEntityId();

            // Known ids skip the resolver, which keeps the repeated stay calls cheap.
            if (_overlappingPlayerColliderIds.Contains(colliderEntityId))
            {
                ActivateOverrideIfNeeded();
                return;
            }

            if (!TryResolvePlayer(collider))
            {
                return;
            }

            if (!_overlappingPlayerColliderIds.Add(colliderEntityId))
            {
                return;
            }

            // Only the first player collider acquires; e.g. with A inside, B entering makes the
            // count 2 and returns here.
            if (_overlappingPlayerColliderIds.Count != 1)
            {
                return;
            }

            try
            {
                ActivateOverrideIfNeeded();
            }
            catch
            {
                // Dropping the id on failure lets a later stay event resolve the collider again
                // and retry acquiring.
                _overlappingPlayerColliderIds.Remove(colliderEntityId);
                throw;
            }
        }

        private bool TryResolvePlayer(Collider2D collider)
        {
            if (!_isSceneWorldBound || collider == null || _colliderResolver == null)
            {
                return false;
            }

            if (!_colliderResolver.TryResolve(collider, out _, out var faction))
            {
                return false;
            }

            return faction == CreatureFaction.Player;
        }

        private void ActivateOverrideIfNeeded()
        {
            if (_overrideHandle.IsValid)
            {
                return;
            }

            if (!_isSceneLightingServiceBound ||
                _lightingService == null ||
                !_lightingService.IsInitialized)
            {
                return;
            }

            var targetProfile = GetTargetProfile();
            _overrideHandle = _lightingService.AcquireOverride(targetProfile, _priority);
        }

        private void DeactivateOverrideIfNeeded()
        {
            if (!_overrideHandle.IsValid)
            {
                return;
            }

            var overrideHandle = _overrideHandle;
            // The handle is cleared before release, so a throwing release or a service no longer
            // initialized still leaves no stale handle.
            _overrideHandle = default;

            if (_lightingService == null || !_lightingService.IsInitialized)
            {
                return;
            }

            _lightingService.ReleaseOverride(overrideHandle);
        }

        private GlobalLightingProfileSO GetTargetProfile()
        {
            // SceneDefault still goes through the override list, so at a higher priority it brings
            // back the default profile over other active overrides.
            return _targetMode switch
            {
                SceneLightingTriggerTargetMode.Profile => _profile,
                SceneLightingTriggerTargetMode.SceneDefault => _lightingService.DefaultProfile,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(_targetMode),
                    _targetMode,
                    "Неизвестный target mode.")
            };
        }

        private void ClearActiveState()
        {
            // Released first, so if release throws the overlap set is left as it was.
            DeactivateOverrideIfNeeded();
            _overlappingPlayerColliderIds.Clear();
        }
    }
}
